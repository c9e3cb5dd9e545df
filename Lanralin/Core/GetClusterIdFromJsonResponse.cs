/*
 * Returns a cluster id with an Error text that starts empty.
 */
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    public class GetClusterIdFromJsonResponse
    {
        [DataMember]
        public string ClusterId;
        [DataMember]
        public string Error = string.Empty;
    }
}
