/*
 * One filter condition made of a Field, an op text and two constant operands; the lowercase member
 * names are serialized as written.
 */
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class SimpleFilterObject
    {
        [DataMember]
        public Field field { get; set; }
        [DataMember]
        public string op { get; set; }
        [DataMember]
        public object const1 { get; set; }
        [DataMember]
        public object const2 { get; set; }
    }
}
