/*
 * Carries a set of cluster ids, with its text conversion handled by CustomJsonTypeConverter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    [System.ComponentModel.TypeConverter(typeof(CustomJsonTypeConverter<MultiClusterIdRequest>))]
    public class MultiClusterIdRequest
    {
        [DataMember]
        public string[] Clusters;
        public MultiClusterIdRequest() { }
        public MultiClusterIdRequest(List<string> clusters) 
        {
            if (clusters == null)
                return;
            Clusters = clusters.ToArray();
        }
        /// <summary>
        /// Both constructors copy the input into a new array, so later changes to the caller's list
        /// or array do not reach Clusters. Null input leaves Clusters null.
        /// </summary>
        public MultiClusterIdRequest(string[] clusters)
        {
            if (clusters == null)
                return;
            Clusters = new string[clusters.Length];
            clusters.CopyTo(Clusters, 0);
        }
    }
}
