using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// Values run in declared order from zero, so inserting a member shifts the numbers of all
    /// later ones.
    /// </summary>
    public enum UserActionType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        NewGroup,
        [EnumMember]
        NewElement,
        [EnumMember]
        AddElementToGroup,
        [EnumMember]
        EditGroup,

        [DataMember]
        EditElement,

        [DataMember]
        RemoveElement,

        [DataMember]
        DeleteGroup
    }

}
