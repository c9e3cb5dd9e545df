/*
 * Update state of a record: None, Upd, New or Del. Only those four carry [EnumMember], so the
 * unmarked aliases take no part in the data contract.
 */
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Runtime.Serialization;


namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public enum UpdStatus
    {
        [EnumMember]
        None,
        [EnumMember]
        Upd,
        [EnumMember]
        New,
        [EnumMember]
        Del,
        unknown = None,
        Modified = Upd,
        Added = New,
        Deleted = Del,
        delete = Del
    };

}
