/*
 * Holds per-symbol message data: each entry has a symbol, a count and its message ids, and the
 * result maps string keys to those entries alongside an error text.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Lanralin.Message
{
    [DataContract(Namespace = "")]
    public class LanralinSeurityMessage
    {
        [DataMember] public string Symbol { get; set; }
        [DataMember] public int Count { get; set; }
        [DataMember] public List<int> MessageIds { get; set; }
    }
    [DataContract(Namespace = "")]
    public class LanralinSecurityMessageResult
    {
        [DataMember]
        public string Error { get; set; }

        [DataMember]
        public Dictionary<string, LanralinSeurityMessage> SecuritysInfo { get; set; }
       

    }
}
