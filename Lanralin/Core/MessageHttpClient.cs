/*
 * Fetches, over HTTP, the symbols that have messages for a user, and converts the JSON reply into
 * LanralinSecurityMessageResult. GetHttpRequest builds the URL from a base, a topic and a query
 * string, and returns the body text or an error string. GetSecuritiesWithMessages parses that text
 * with fastJSON into the wrapper types at the end of the file. ToLanralinSecurityMessageResult
 * then converts each loosely typed Key/Value entry into a typed message record keyed by symbol.
 */
using Lanralin;
using FensaVio;
using Lanralin.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Lanralin.Core
{
    public class MessageHttpClient
    {
        public MessageHttpClient()
        {
        }

        public MessageHttpClient(string url)
        {
            RssUrl = url;
        }

        /// <summary>
        /// Only the url constructor or internal code sets it; the instance overload of
        /// GetSecuritiesWithMessages reads it.
        /// </summary>
        public string RssUrl
        {
            get;
            internal set;
        }

        /// <summary>
        /// Returns one of three outcomes: a result with Error set when the request fails, null when
        /// parsing throws, or the converted result.
        /// </summary>
        public static global::Lanralin.Message.LanralinSecurityMessageResult GetSecuritiesWithMessages(string rssurl, int userId, int daysBack, string proxy =null)
        {
            const string topic = "GetSecuritiesWithMessages";
            // For userId 42 and daysBack 7, this gives "u=42&d=7", and the request goes to
            // "<rssurl>/GetSecuritiesWithMessages?u=42&d=7".
            string postdata = string.Format("u={0}&d={1}", userId, daysBack);
            string err;
            string resp = MessageHttpClient.GetHttpRequest(rssurl, topic, postdata, out err, false, proxy);
            if (!string.IsNullOrEmpty(err))
            {
                return new global::Lanralin.Message.LanralinSecurityMessageResult() { Error = err };
            }
            LanralinSecurityMessageResultFromHttp Result = null;
            try
            {
                // The wrapper's single property matches the reply's top-level key, and its content
                // carries the error and the entries.
                Result = fastJSON.json.ToObject<LanralinSecurityMessageResultFromHttp>(resp);
            }
            catch(Exception ex)
            {
                AceLogger.WriteException(ex, "fail to parse Source");
                return null;
            }
            return Result.GetSecuritiesWithMessagesResult.ToLanralinSecurityMessageResult();
        }

        public global::Lanralin.Message.LanralinSecurityMessageResult GetSecuritiesWithMessages(int userId, int daysBack)
        {
            // No proxy is passed here.
            return GetSecuritiesWithMessages(RssUrl, userId, daysBack);
        }

        /// <summary>
        /// Reports failure through err and a null return instead of throwing, so callers must check
        /// err first.
        /// </summary>
        public static string GetHttpRequest(string fullUrl, string topic, string postdata, out string err, bool jsonData =false, string proxy = null)
        {
            err = null;
            if (string.IsNullOrEmpty(fullUrl))
            {
                err = "!error!http!empty url";
                return null;
            }
            if(!string.IsNullOrEmpty(topic))
                fullUrl = fullUrl + "/" + topic;
            if(!string.IsNullOrEmpty(postdata))
                fullUrl = fullUrl + "?" + postdata;

            try
            {
                HttpWebRequest httpWebRequest = Http.GetHttpWebRequest(fullUrl);
                if (httpWebRequest == null)
                {
                    err = "Error not found " + fullUrl;
                    return null;
                }

                // StreamReader defaults to UTF-8 and detects a byte-order mark, then reads the
                // whole body as one string.
                StreamReader sr = new StreamReader(httpWebRequest.GetResponse().GetResponseStream());
                string data = sr.ReadToEnd();
                sr.Close();
                return data;
            }
            catch (Exception exc)
            {
                // GetResponse throws WebException for error status codes as well, so HTTP errors
                // also arrive here and set err.
                AceLogger.WriteException(exc);
                err = "Error Exception " + exc.Message;
                return null;
            }
        }

    }

    /// <summary>
    /// These wrappers mirror the reply's JSON shape for deserialization, with an empty namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class LanralinSecurityMessageResultFromHttp
    {
        [DataMember]
        public LanralinSecurityMessageResultJson GetSecuritiesWithMessagesResult { get; set; }
    }

    [DataContract(Namespace = "")]
    public class LanralinSecurityMessageResultJson
    {
        [DataMember]
        public string Error { get; set; }
        /// <summary>
        /// Entries stay untyped, each expected as a dictionary with Key and Value members, and are
        /// converted by hand below.
        /// </summary>
        [DataMember]
        public List<object> SecuritysInfo { get; set; }

        public global::Lanralin.Message.LanralinSecurityMessageResult ToLanralinSecurityMessageResult()
        {
            global::Lanralin.Message.LanralinSecurityMessageResult Result = new global::Lanralin.Message.LanralinSecurityMessageResult();
            Result.Error = Error;
            Result.SecuritysInfo = new Dictionary<string, global::Lanralin.Message.LanralinSeurityMessage>();

            // A null list yields an empty dictionary, not an error.
            for (int i=0; SecuritysInfo != null && i<SecuritysInfo.Count; i++)
            {
                Dictionary<string, object> dictSourceVals = SecuritysInfo[i] as Dictionary<string, object>;
                // Entries without both Key and Value are skipped silently.
                if(dictSourceVals.ContainsKey("Key") && dictSourceVals.ContainsKey("Value"))
                {
                    string key = dictSourceVals["Key"].ToString();
                    Dictionary<string, object> securityMessages = dictSourceVals["Value"] as Dictionary<string, object>;
                    try
                    {
                        global::Lanralin.Message.LanralinSeurityMessage LanralinSeurityMessage = new global::Lanralin.Message.LanralinSeurityMessage();
                        if(securityMessages.ContainsKey("Count"))
                            LanralinSeurityMessage.Count = (int)(long)securityMessages["Count"];
                        if(securityMessages.ContainsKey("Symbol"))
                            LanralinSeurityMessage.Symbol = (string)securityMessages["Symbol"];
                        if(securityMessages.ContainsKey("MessageIds"))
                        {
                            List<object> msgids = securityMessages["MessageIds"] as List<object>;
                            LanralinSeurityMessage.MessageIds = new List<int>();
                            for (int j = 0; j < msgids.Count; j++)
                            {
                                LanralinSeurityMessage.MessageIds.Add((int)(long)msgids[j]);
                            }
                        }
                        // The record is stored only after every member has been read, so a failing
                        // entry never leaves a partial record, and a repeated key overwrites the
                        // earlier one.
                        Result.SecuritysInfo[key] = LanralinSeurityMessage;
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }


            return Result;
        }

    }

}
