/*
 * Defines two data-contract enums, a stance kind and a stance direction. They sit in the empty XML
 * namespace, and because every member carries EnumMember without a Value, each is serialized by
 * its member name.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Lanralin.Core
{
    [DataContract( Namespace = "" )]
    public enum StanceType
    {
        /// <summary>
        /// None is 0, so an unset field defaults to it; later members count up implicitly, making
        /// Lookup 5.
        /// </summary>
        [EnumMember]
        None = 0,
        [EnumMember]
        RelativeWithEmphasis,
        [EnumMember]
        Relative,
        [EnumMember]
        AbsoluteWithEmphasis,
        [EnumMember]
        Absolute,
        [EnumMember]
        Lookup,
        // the names the server's GetStanceValue and the field loaders of the M2k and XData providers use
        [EnumMember]
        LastPct,
        [EnumMember]
        OpenPct,
        [EnumMember]
        UpDown,
        [EnumMember]
        CompareWithField,
        [EnumMember]
        ReverseSign,
        /// <summary>
        /// Unknown is 11. Inserting a member above it shifts the integer of each later member,
        /// though serialized names stay.
        /// </summary>
        [EnumMember]
        Unknown
    }

    [DataContract( Namespace = "" )]
    public enum StanceValue
    {
        [EnumMember]
        None = 0,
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
