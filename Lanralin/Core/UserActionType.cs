/*
 * Lists user actions on groups, elements, storages and fields. Values are implicit: None is 0 and
 * each later member adds one. The enum itself has no DataContract attribute.
 */
using System.Runtime.Serialization;

namespace Lanralin.Core
{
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
        DeleteGroup,

        // the actions the storage forms and the user-data providers (StoragesProvider, YahooProvider) name
        [EnumMember]
        Add,
        [EnumMember]
        Edit,
        [EnumMember]
        AddEntity,
        [EnumMember]
        EditEntity,
        [EnumMember]
        CreateStorage,
        [EnumMember]
        CreateUserStorage,
        [EnumMember]
        ChangeStorage,
        [EnumMember]
        SaveStorage,
        [EnumMember]
        SaveAs,
        [EnumMember]
        RemoveStorage,
        [EnumMember]
        AddField,
        [EnumMember]
        AddNewEditableField,
        [EnumMember]
        EditFieldProperties,
        /// <summary>
        /// RemoveField is the last member, with value 21.
        /// </summary>
        [EnumMember]
        RemoveField
    }

}
