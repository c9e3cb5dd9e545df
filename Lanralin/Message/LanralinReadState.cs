/*
 * Enumerates the read-state filters All, Read and Unread as serializable enum members.
 */
using System.Runtime.Serialization;

namespace Lanralin.Message
{
    [DataContract(Namespace = "")]
    public enum LanralinReadState
    {
        [EnumMember]
        All,
        [EnumMember]
        Read,
        [EnumMember]
        Unread
    }
}
