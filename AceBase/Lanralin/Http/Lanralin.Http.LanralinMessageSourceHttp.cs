/*
 * Builds LanralinMessageSource objects from the dictionaries and lists that a JSON reader produces
 * for source replies. ParseMsgSrcesFromDicList walks a list and hands each entry to
 * ParseMsgSrceFromDic, which reads each known key and checks the runtime type of its value before
 * using it. TryParseEnum and ParseImageData convert the message type and image fields. A source
 * that cannot be built comes back as null, and the list method drops it.
 */
using System;
using System.Collections.Generic;
using Lanralin.Message;

namespace Lanralin.Http
{
    /// <summary>
    /// Turns loosely typed JSON dictionaries into LanralinMessageSource objects.
    /// </summary>
    public class LanralinMessageSourceHttp
    {
        // Parse from Dictionary<string,object> what is comning from JSON
        public static LanralinMessageSource ParseMsgSrceFromDic(Dictionary<string, object> dic)
        {
            // ParseMsgSrcesFromDicList also sends null here for list entries that are not
            // dictionaries, so returning null is what drops them.
            if (dic == null)
            {
                return null;
            }
            try
            {
                object objVal;
                // ID
                int id;
                // Id is the one required field and must be boxed as a long; a missing Id or one of
                // another type rejects the whole source.
                if (dic.TryGetValue("Id", out objVal) && objVal is long)
                {
                    id = (int)(long)objVal;
                }
                else
                {
                    return null;
                }
                // Caption
                string caption = null;
                // Caption is optional and stays null when it is missing or not a string.
                if (dic.TryGetValue("Caption", out objVal) && objVal is string)
                {
                    caption = (string)objVal;
                }
                // Image Data ***
                object imageData = null;
                // ImageData is kept whatever its type; ParseImageData decides later whether it is
                // usable.
                if (dic.TryGetValue("ImageData", out objVal))
                {
                    imageData = objVal;
                }
                // IsDefault
                bool isDefault = false;
                if (dic.TryGetValue("IsDefault", out objVal) && objVal is bool)
                {
                    isDefault = (bool)objVal;
                }
                // Message Type
                LanralinMessageType messageType = LanralinMessageType.RSS;
                // A missing MessageType keeps RSS. A value that TryParseEnum rejects has already
                // had messageType overwritten with default(TEnum), so RSS is set again here.
                if ((dic.TryGetValue("MessageType", out objVal) && !TryParseEnum(objVal, out messageType)))
                {
                    messageType = LanralinMessageType.RSS;
                } 
                // Url
                string url = "";
                if (dic.TryGetValue("Url", out objVal) && objVal is string)
                {
                    url = (string)objVal;
                }

                // Caption may be null here. It is unescaped only when present and passed on
                // as null otherwise.
                var src = new LanralinMessageSource(messageType, id, caption == null ? null : Uri.UnescapeDataString(caption)) 
                    {
                        IsDefault = isDefault, 
                        Url = url, 
                        ImageData = ParseImageData(imageData)
                    };

                return src;
            }
            catch
            {
                // Any exception while reading or building the source is logged and turned into
                // null, so one bad source never breaks the caller.
                AceLogger.WriteError("fail to parse LanralinMessageSource");
                return null;
            }
        }

        // Parse from List<Dictionary<string,object>> what is comning from JSON
        public static List<LanralinMessageSource> ParseMsgSrcesFromDicList(List<object> list)
        {
            // A null list gives null rather than an empty list, so callers can tell a missing
            // reply from one with no sources.
            if (list == null)
            {
                return null;
            }
            var res = new List<LanralinMessageSource>();
            for (int i = 0; i < list.Count; i++)
            {
               // Entries that fail to parse are skipped, so the result can be shorter than the
               // input; for example, three entries with one lacking Id give two sources.
               var ms = ParseMsgSrceFromDic(list[i] as Dictionary<string, object>);
               if(ms!=null)
               { 
                    res.Add(ms);
               }
            }

            return res;
        }
        
        /// <summary>
        /// Returns true for a boxed int, for a boxed long narrowed to int, and for any value whose
        /// text names an enum member or holds a number. Numeric input succeeds even when no member
        /// has that value, because neither Enum.ToObject nor Enum.TryParse checks for one.
        /// </summary>
        public static bool TryParseEnum<TEnum>(object obj, out TEnum enumVal) where TEnum : struct
        {
            enumVal = default(TEnum);
            
            if (obj == null)
            {
                return false;
            }
            
            if (obj is int)
            {
                int intVal = (int)obj;
                enumVal = (TEnum)Enum.ToObject(typeof(TEnum), intVal);
                return true;
            }

            if (obj is long)
            {
                int intVal = (int)(long)obj;
                enumVal = (TEnum)Enum.ToObject(typeof(TEnum), intVal);
                return true;
            }

            // ignoreCase is true, so "rss" and "Rss" both match the RSS member.
            if (Enum.TryParse<TEnum>((obj ?? "").ToString(), true, out enumVal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a list of numbers or a string, where each element must fit a byte from 0 to 255
        /// or the whole result becomes null. For example, a list [12, 255] gives {12, 255}, while
        /// [12, 256] gives null. Input of any other type also gives null.
        /// </summary>
        public static byte[] ParseImageData(object obj)
        {
            if (obj == null)
            {
                return null;
            }
            List<Byte> list = null;
            if (obj is List<object>)
            {
                List<object> objList = obj as List<object>;
                list = new List<byte>();
                for (int i = 0; i < objList.Count; i++)
                {
                    byte b;
                    if (!Byte.TryParse(objList[i].ToString(), out b))
                    {
                        list = null;
                        break;
                    }
                    list.Add(b);
                }
            }

            // For a string, each character's code is the byte, so "AB" gives {65, 66}, and any
            // character above code 255 makes the result null.
            if (obj is string)
            {
                string objStr = obj as string;
                list = new List<byte>();
                for (int i = 0; i < objStr.Length; i++)
                {
                    int charCode = objStr[i];
                    byte b;
                    if (!Byte.TryParse(charCode.ToString(), out b))
                    {
                        list = null;
                        break;
                    }
                    list.Add(b);
                }
            }

            // An empty list or empty string gives an empty array, not null.
            return list?.ToArray();

        }



    }


}
