/*
 * ClusterResponse pairs a cluster id with its cell array, and MultiClusterResponse gathers several
 * of them with an Error text that starts empty.
 */
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class ClusterResponse
    {
        [DataMember]
        public string ClusterId;
        [DataMember]
        public CellArrayResponse Response;
    }

    [DataContract(Namespace = "")]
    public class MultiClusterResponse
    {
        [DataMember]
        public ClusterResponse[] Response;
        [DataMember]
        public string Error = "";
    }
}
