/*
 * Two data-contract enums with implicit values counting up from 0 in declaration order. The
 * serializer writes member names, so renaming a member changes what is sent.
 */
using System.Linq;
using System.Runtime.Serialization;

using Misc;

using Lanralin.Core;
using Lanralin.Core.Test;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public enum StanceType
    {
        [EnumMember]
        None,
        [EnumMember]
        RelativeWithEmphasis,
        [EnumMember]
        Relative,
        [EnumMember]
        AbsoluteWithEmphasis,
        [EnumMember]
        Absolute,
        [EnumMember]
        Lookup
    }

    [DataContract(Namespace = "")]
    public enum StanceValue
    {
        [EnumMember]
        None,
        [EnumMember]
        Up,
        [EnumMember]
        Down,
        [EnumMember]
        StrongUp,
        [EnumMember]
        StrongDown
    }
}
