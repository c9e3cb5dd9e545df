/*
 * Returns a ClusterJson with its Query text and an Error text that starts empty.
 */
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class GetClusterJsonResponse
    {
        [DataMember]
        public ClusterJson ClusterJson;
        [DataMember]
        public string Query;
        [DataMember]
        public string Error = string.Empty;
    }
}
