/*
 * Wraps a reply of messages together with an error text and a LanralinRssResultKind.
 * ErrorRequestId is a constant, so it is not part of the serialized data.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Lanralin.Message
{
    [DataContract(Namespace = "")]
    public class LanralinMessagesResult
    {
        [DataMember]
        public string Error { get; set; }
        [DataMember]
        public LanralinRssResultKind Kind { get; set; }
        [DataMember]
        public List<LanralinMessage> Messages { get; set; }
        public const string ErrorRequestId = "!error!RssReqId";
    }

}
