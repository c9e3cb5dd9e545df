using System;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A control's role in bridges: items dragged with a link from a Source control to a Destination
    /// control keep the destination following the source. The named kinds are a control's set of roles.
    /// </summary>
    [Flags]
    public enum AceBridgeType
    {
        None = 0,
        Source = 1,
        Destination = 2,
        Standard = Source | Destination,
        All = Source | Destination,
        Master = Source,
        Sender = Source,
        ExternalChooser = Source,
        CorePush = Source | Destination,
        Hot = Source | Destination,
        HOST = Source | Destination,
        Client = Destination,
        Follow = Destination,
        CommandSink = Destination,
        Messages = Destination,
        Browser = Destination,
        Companies = Source | Destination,
        Queries = Destination,
        ServerToControl = Destination,
        Simple = Destination,
        StaySubscribed = Destination
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class AceBridgeAttribute : Attribute
    {
        public AceBridgeAttribute(AceBridgeType type)
        {
            Type = type;
        }

        public AceBridgeType Type { get; private set; }

        /// <summary>The attribute of the control's class, or null for no control or none declared.</summary>
        public static AceBridgeAttribute GetAttribute(object control)
        {
            if (control == null)
                return null;
            return Attribute.GetCustomAttribute(control.GetType(), typeof(AceBridgeAttribute)) as AceBridgeAttribute;
        }
    }
}
