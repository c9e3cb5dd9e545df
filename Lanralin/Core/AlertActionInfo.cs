/*
 * Holds one action attached to an alert: a kind name, an output value and any extra string
 * properties. Instances are built directly or read from an Action XML element, and GetAsXmlElement
 * writes that same shape back. Props is excluded from XML serialization and is not a data member,
 * so data-contract serialization carries only KindName and OutputVal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using FensaVio;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class AlertActionInfo
    {
        public AlertActionInfo(String kind, String outputVal, Dictionary<String, String> props)
        {
            KindName = kind;
            OutputVal = outputVal;
            // Stores the caller's dictionary itself, so the caller's later changes to it show
            // through here.
            Props = props; 
        }
        #region Construction from XML
        /// <summary>
        /// Kind and Output map to properties and every other attribute goes into Props. Props stays
        /// null when no other attribute exists. Well-formed XML cannot repeat an attribute name, so
        /// Add never meets a duplicate key.
        /// </summary>
        public AlertActionInfo(XmlElement el)
        {
            /*
             * <Action Kind="תצוגת הודעות" Output="False" Email="..."/>
             */
            foreach (XmlAttribute attr in el.Attributes)
            {
                if (attr.Name == "Kind")
                {
                    KindName = attr.Value;
                }
                else if (attr.Name == "Output")
                {
                    OutputVal = attr.Value;
                }
                else
                {
                    if (Props == null) Props = new Dictionary<string, string>();
                    Props.Add(attr.Name, attr.Value);
                }
            }
        }
        #endregion

        #region Properties
        [DataMember]
        public String KindName { get; private set; }
        [DataMember]
        public String OutputVal { get; internal set; }

        [XmlIgnore]
        public Dictionary<String, String> Props { get; private set; }
        #endregion
        #region XML output
        /// <summary>
        /// Props are written after Kind and Output. SetAttribute replaces an existing attribute, so
        /// a Props key named Kind or Output would overwrite those values.
        /// </summary>
        public XmlElement GetAsXmlElement(XmlDocument doc)
        {
            XmlElement actEl = doc.CreateElement("Action");

            actEl.SetAttribute("Kind", KindName);
            actEl.SetAttribute("Output", OutputVal);
            if (Props != null)
            {
                foreach (KeyValuePair<String, String> pair in Props)
                    actEl.SetAttribute(pair.Key, pair.Value);
            }

            return actEl;
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Compares kind, output and Props. AlertBase.Equals calls this for each action pair in
        /// order.
        /// </summary>
        public override bool Equals(object obj)
        {
            AlertActionInfo actInfo = obj as AlertActionInfo;
            if (actInfo == null)
                return false;

            // KindName and OutputVal may be null; a null matches only another null.
            if (!String.Equals(KindName, actInfo.KindName)) return false;
            if (!String.Equals(OutputVal, actInfo.OutputVal)) return false;
            if (! Props.EqualsTo(actInfo.Props)) return false;

            return true;
        }
        #endregion
    }
}
