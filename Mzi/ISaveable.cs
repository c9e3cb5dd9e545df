/*
 * XML persistence contract: build an element, optionally under a SaveableOption mode, or load
 * state back from one, with a DoSave flag and a Serializing event.
 */
using System.Xml;

namespace Solvelin.Ace
{
    public interface ISaveable
    {
        bool DoSave { get; }

        XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption);
        XmlElement GetXmlElement(XmlDocument doc);
        event System.EventHandler Serializing;
        void LoadFromElement(XmlElement xmlElement);
    }

    public enum SaveableOption
    {
        Default,
        IdentityOnly,
        Explicit,
    }
}
