/*
 * Converts a security-messages reply into a LanralinSecurityMessageResult keyed by each entry's
 * Key. SecuritysInfo arrives as a list of loosely typed dictionaries, each holding a Key and a
 * Value dictionary with optional Count, Symbol and MessageIds. An entry that fails to convert is
 * left out without affecting the others.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanralin.Core;
using Lanralin.CoreClient.Http;
using Lanralin.Message;

namespace Lanralin.Http
{
    public class LanralinSecurityMessageResultHttp
    {
        [DataMember]
        public string Error { get; set; }
        
        [DataMember]
        public List<object> SecuritysInfo { get; set; }

        public LanralinSecurityMessageResult ToLanralinSecurityMessageResult()
        {
            LanralinSecurityMessageResult res = new LanralinSecurityMessageResult();
            res.Error = Error;
            res.SecuritysInfo = new Dictionary<string, LanralinSeurityMessage>();

            // A null SecuritysInfo or a non-dictionary entry is skipped here, because this loop sits
            // outside the per-entry try.
            for (int i = 0; SecuritysInfo != null && i < SecuritysInfo.Count; i++)
            {
                var sec =SecuritysInfo[i] as Dictionary<string, object>;
                
                if (sec != null && sec.ContainsKey("Key") && sec.ContainsKey("Value"))
                {
                    // Key is converted with ToString, so a numeric key becomes its text form.
                    string key =   sec["Key"].ToString();
                    // value is null when Value is not a dictionary; the exception this causes
                    // inside the try drops only this entry.
                    var value  =   sec["Value"] as Dictionary<string, object>;

                    try
                    {
                        var mesg      = new LanralinSeurityMessage();

                        if (value.ContainsKey("Count"))
                        {
                            // Count must be boxed as a long; any other type throws
                            // InvalidCastException and the entry is skipped.
                            mesg.Count    = (int)(long)value["Count"];
                        }

                        if (value.ContainsKey("Symbol"))
                        {
                            mesg.Symbol   = (String)value["Symbol"];
                        }

                        if (value.ContainsKey("MessageIds"))
                        {
                            var lstObj   = value["MessageIds"] as List<object>;
                            mesg.MessageIds = new List<int>();

                            for (int j = 0; j < lstObj.Count; j++)
                            {
                                // Every id must also be a boxed long, and a single bad id discards
                                // the whole entry, not just that id.
                                mesg.MessageIds.Add((int)(long)lstObj[j]);
                            }
                        }




                        // Indexer assignment means that a repeated Key keeps the last entry that
                        // converted successfully.
                        res.SecuritysInfo[key] = mesg;
                    }
                    catch (System.Exception)
                    {                   
                    }
                }
            }


            return res;
        }

    }



}
