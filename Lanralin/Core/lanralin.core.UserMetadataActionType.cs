using System.Runtime.Serialization;

using Misc;

using Lanralin.Core;
using Lanralin.Core.Test;

namespace Lanralin.Core
{
    /// <summary>
    /// User action
    /// </summary>
    public enum UserActionType
    {
        /// <summary>
        /// The numbers are explicit, so reordering members keeps their values stable.
        /// </summary>
        [EnumMember]
        None = 0,
        /// <summary>
        /// new group
        /// </summary>
        [EnumMember]
        NewGroup = 1,
        /// <summary>
        /// new element (inside current group data)
        /// </summary>
        [EnumMember]
        NewElement = 2,
        /// <summary>
        /// append new element (by append to current group data)
        /// </summary>
        [EnumMember]
        AddElementToGroup = 3,
        /// <summary>
        /// edit group
        /// </summary>
        [EnumMember]
        EditGroup = 4,
        /// <summary>
        /// edit element (inside current group data)
        /// </summary>
        [DataMember]
        EditElement = 5,
        /// <summary>
        /// remove element
        /// </summary>
        [DataMember]
        RemoveElement = 6,
        /// <summary>
        /// delete group
        /// </summary>
        [DataMember]
        DeleteGroup = 7
    }
}
