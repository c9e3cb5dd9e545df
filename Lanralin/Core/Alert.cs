/*
 * Alert models one alert instance built from an AlertTemplateInfo, adding to AlertBase the check
 * scheduling, parameter list, cluster settings and cached previous cell values. LoadXml reads an
 * "Alert" element and GetAsXmlElement writes one with the same attribute names, so the two must
 * change together. Several attributes are written only when they differ from a default, and
 * LoadXml keeps the instance's existing values when those attributes are absent. CopyTo copies
 * either everything or only runtime data, and both the copy constructor and Clone go through it.
 */
using System.Collections.Generic;
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class Alert : AlertBase, ICloneable
    {
        /// <summary>
        /// Backing store for PrevCellsValues. It has no DataMember and GetAsXmlElement does not
        /// write it, so it lives only in memory and passes between instances only through CopyTo in
        /// data-only mode.
        /// </summary>
        Dictionary<string, object> m_PrevCellsValues = new Dictionary<string, object>();
        /// <summary>
        /// A template with ChangeMode gets ChecksInterval 0, which LoadXml treats as immediate; any
        /// other template gets 10. The alert starts immediate, with zero distance, a false
        /// condition value and NextCheckTime at DateTime.MinValue.
        /// </summary>
        public Alert(AlertTemplateInfo templateInfo, int id, string itemId)
            : base(templateInfo.Name, id, itemId)
        {
            TemplateInfo = templateInfo;
            ValueDistance = 0;
            AlertImmediate = true;
            CondVal = false;
            ChecksInterval = templateInfo.ChangeMode ? 0 : 10;
            NextCheckTime = DateTime.MinValue;
            UpdStatus = UpdStatus.None;
            IsClusterAlert = templateInfo.IsCluster;
        }

        /// <summary>
        /// CopyTo in full mode also copies UpdStatus, so resetting it afterwards gives the copy a
        /// clean status. The copy's ParamsList is a new list, but it holds the same AlertParameter
        /// objects as al.
        /// </summary>
        public Alert(Alert al)
        {
            al.CopyTo(this);
            UpdStatus = UpdStatus.None;
        }

        /// <summary>
        /// Leaves every property at its default, so ParamsList, ActionsList and AndAlertsIds stay
        /// null until LoadXml or a caller fills them.
        /// </summary>
        public Alert()
        { }

        [DataMember]
        public AlertTemplateInfo TemplateInfo { get; set; }
        [DataMember]
        public bool AlertImmediate { get; set; }
        [DataMember]
        public int ChecksInterval { get; set; }
        [DataMember]
        public DateTime? NextCheckTime { get; set; }
        [DataMember]
        public double ValueDistance { get; set; }
        [DataMember]
        public bool? CondVal { get; set; }
        [DataMember]
        public List<AlertParameter> ParamsList { get; set; }
        [DataMember]
        public string ClusterCondition { get; set; }
        [DataMember]
        public List<int> AndAlertsIds { get; set; }
        [DataMember]
        public UpdStatus UpdStatus { get; set; }
        [DataMember]
        public string ItemCaption { get; set; }
        [DataMember]
        public bool IsClusterAlert { get; set; }
        [XmlIgnore]
        public Dictionary<string, object> PrevCellsValues
        {
            get
            {
                return m_PrevCellsValues;
            }
            set
            {
                m_PrevCellsValues = value;
            }
        }

        /// <summary>
        /// Id, Template and Item are required: a missing one throws on .Value, and a non-numeric Id
        /// throws from XmlConvert. Absent optional attributes leave the current property values
        /// untouched, and most malformed ones are replaced by a fallback value. Returns true
        /// whenever it does not throw.
        /// </summary>
        public bool LoadXml(XmlElement el)
        {
            XmlAttributeCollection attrs = el.Attributes;
            Id = XmlConvert.ToInt32(attrs["Id"].Value);
            // TemplateId is stored lowercased, so any lookup against it must use lowercase text.
            TemplateId = attrs["Template"].Value.ToLower();
            ItemId = attrs["Item"].Value;
            if (attrs["CreateTime"] != null)
            {
                DateTime time = DateTime.Now;
                // A CreateTime that does not parse is logged and replaced by the current time
                // rather than failing the load.
                if (!DateTime.TryParse(attrs["CreateTime"].Value, out time))
                {
                    AceLogger.WriteError("Alerts file: Bad attibute [CreateTime] type  in alert id {0} - set to now", Id);
                    time = DateTime.Now;
                }
                Created = time;
            }

            if (attrs["ClusterCondition"] != null)
                ClusterCondition = attrs["ClusterCondition"].Value;

            if (attrs["IsClusterAlert"] != null)
            {
                bool res;
                // A malformed IsClusterAlert silently becomes false, without a log entry.
                if (!bool.TryParse(attrs["IsClusterAlert"].Value, out res))
                    res = false;
                IsClusterAlert = res;
            }

            if (attrs["UpdStatus"] != null)
            {
                UpdStatus us = UpdStatus.None;
                // When Enum.TryParse fails it assigns default(UpdStatus) to us, so that is the
                // value stored.
                if (!Enum.TryParse<UpdStatus>(attrs["UpdStatus"].Value, out us))
                {
                    AceLogger.WriteError("Alerts file: Bad attibute [UpdStatus] in alert id {0}.set to none", Id);
                }

                UpdStatus = us;
            }

            // Unlike the other optional attributes, OccurredTime is read with DateTime.Parse, so a
            // malformed non-empty value throws FormatException out of LoadXml. An empty value is
            // skipped.
            if (attrs["OccurredTime"] != null && !string.IsNullOrEmpty(attrs["OccurredTime"].Value))
            {
                OccurTime = DateTime.Parse(attrs["OccurredTime"].Value);
            }
            // The attribute is spelled "AlertImmidate" both here and in GetAsXmlElement; both
            // places must keep the same spelling for saved files to load.
            if (attrs["AlertImmidate"] != null)
            {
                bool val = false;
                if (!bool.TryParse(attrs["AlertImmidate"].Value, out val))
                {
                    AceLogger.WriteError("Alerts file: Bad attibute [AlertImmidate]  type in alert id {0} - set to false", Id);
                }

                AlertImmediate = val;
            }
            if (attrs["ChecksInterval"] != null)
            {
                int val = 0;
                if (!int.TryParse(attrs["ChecksInterval"].Value, out val))
                {
                    AceLogger.WriteError("Alerts file: Bad attibute [ChecksInterval]  type in alert id {0} - set to 0", Id);
                }

                ChecksInterval = val;
            }

            // An interval of zero always forces immediate mode, even if AlertImmidate said False.
            // Example: with ChecksInterval absent, an instance from the parameterless constructor
            // keeps 0, so AlertImmediate ends up true.
            if (ChecksInterval == 0)
                AlertImmediate = true;

            // Existing parameters are kept and new ones are appended, so loading twice into the
            // same instance duplicates entries.
            if (ParamsList == null)
            {
                ParamsList = new List<AlertParameter>();
            }

            XmlNodeList childNodes = el.ChildNodes;
            foreach (XmlNode node in childNodes)
            {
                // Child elements other than Params and Actions are ignored.
                switch (node.Name)
                {
                    case "Params":
                        {
                            foreach (XmlNode pEl in node.ChildNodes)
                            {
                                AlertParameter p = new AlertParameter(pEl as XmlElement);
                                ParamsList.Add(p);
                            }
                        }
                        break;
                    case "Actions":
                        {
                            foreach (XmlNode aEl in node.ChildNodes)
                            {
                                // ActionsList is created only when Actions has at least one child.
                                // An empty Actions element therefore leaves ActionsList as it was,
                                // which is null on a fresh instance.
                                if (ActionsList == null)
                                {
                                    ActionsList = new List<AlertActionInfo>();
                                }

                                AlertActionInfo a = new AlertActionInfo(aEl as XmlElement);
                                ActionsList.Add(a);
                            }
                        }
                        break;
                }
            }
            // Parameters end up in ascending Id order, whatever their order in the document.
            // Equals compares parameters by position, so this ordering matters for comparing
            // loaded alerts.
            if (ParamsList.Count > 1)
                ParamsList.Sort((t1, t2) => { return t1.Id.CompareTo(t2.Id); });
            return true;
        }

        /// <summary>
        /// Some attributes are omitted: UpdStatus when None, AlertImmidate when false, and
        /// ChecksInterval when zero. LoadXml then keeps its own values for them. Example:
        /// AlertImmediate false with ChecksInterval 0 writes neither attribute, and reloading
        /// forces AlertImmediate back to true. An XmlException is rethrown as AceException naming
        /// the alert Id; other exceptions pass through.
        /// </summary>
        public XmlElement GetAsXmlElement(XmlDocument doc)
        {
            try
            {
                XmlElement el = doc.CreateElement("Alert");
                el.SetAttribute("Id", Id.ToString());
                el.SetAttribute("Template", TemplateId);
                el.SetAttribute("Item", ItemId);
                // A null ClusterCondition is written as empty text and reads back as "" rather
                // than null, which Equals counts as a difference.
                el.SetAttribute("ClusterCondition", ClusterCondition == null ? "" : ClusterCondition);
                el.SetAttribute("IsClusterAlert", IsClusterAlert.ToString());
                el.SetAttribute("CreateTime", Created.ToString());
                if (UpdStatus != UpdStatus.None)
                    el.SetAttribute("UpdStatus", UpdStatus.ToString());
                if (OccurTime.HasValue)
                {
                    el.SetAttribute("OccurredTime", OccurTime.ToString());
                }
                if (AlertImmediate)
                    el.SetAttribute("AlertImmidate", AlertImmediate.ToString());
                if (ChecksInterval != 0)
                    el.SetAttribute("ChecksInterval", ChecksInterval.ToString());
                // Params is written even when the list is empty; LoadXml treats an absent Params
                // and an empty one the same way.
                if (ParamsList != null)
                {
                    XmlElement pr = doc.CreateElement("Params");
                    foreach (AlertParameter param in ParamsList)
                    {
                        pr.AppendChild(param.GetAsXmlElement(doc));
                    }
                    el.AppendChild(pr);
                }
                if (ActionsList != null)
                {
                    XmlElement ar = doc.CreateElement("Actions");
                    foreach (AlertActionInfo a in ActionsList)
                    {
                        ar.AppendChild(a.GetAsXmlElement(doc));
                    }
                    el.AppendChild(ar);
                }

                return el;
            }
            catch (XmlException e)
            {
                throw new AceException(String.Format("Cannot save alert {0}: {1}", Id, e.Message));
            }
        }

        /// <summary>
        /// The base part is copied first, in the base's default mode, whatever onlyData says. If al
        /// is not an Alert, copying stops there. CondVal, Message and the two cluster settings are
        /// copied in both modes.
        /// </summary>
        public override void CopyTo(AlertBase al, bool onlyData = false)
        {
            base.CopyTo(al);
            Alert a = al as Alert;
            if (a == null)
                return;
            a.CondVal = CondVal;
            a.Message = Message;
            a.ClusterCondition = ClusterCondition;
            a.IsClusterAlert = IsClusterAlert;
            // Data-only mode merges runtime values into an alert of matching shape. Previous cell
            // values are added to al's dictionary, and Dictionary.Add throws ArgumentException on
            // a key al already holds. Parameters are copied pairwise by index, so al.ParamsList
            // needs at least as many entries as this one.
            if (onlyData)
            {
                //paste only data
                if (PrevCellsValues != null && PrevCellsValues.Count > 0)
                {
                    foreach (KeyValuePair<string, object> kvp in PrevCellsValues)
                    {
                        a.PrevCellsValues.Add(kvp.Key, kvp.Value);
                    }
                }
                for (int i = 0; i < ParamsList.Count; i++)
                {
                    ParamsList[i].CopyTo(a.ParamsList[i]);
                }
            }
            else
            {
                // Full mode copies configuration. ParamsList becomes a new list of the same
                // parameter objects, PrevCellsValues is not copied, and a null AndAlertsIds leaves
                // al's existing list in place.
                a.TemplateInfo = TemplateInfo;
                a.ValueDistance = ValueDistance;
                a.ChecksInterval = ChecksInterval;
                a.AlertImmediate = AlertImmediate;
                a.NextCheckTime = NextCheckTime;
                a.ParamsList = new List<AlertParameter>(ParamsList);
                if (AndAlertsIds != null)
                    a.AndAlertsIds = new List<int>(AndAlertsIds);
                a.UpdStatus = UpdStatus;
            }
        }

        /// <summary>
        /// Besides base equality, ItemId, ClusterCondition and IsClusterAlert must match.
        /// Parameters and AndAlertsIds must be equal in the same order, and a null AndAlertsIds
        /// matches only null. Scheduling fields, TemplateInfo, CondVal and UpdStatus are not
        /// compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
                return false;
            Alert other = obj as Alert;
            if (other == null)
                return false;
            if (!ItemId.Equals(other.ItemId))
                return false;
            if (ClusterCondition != other.ClusterCondition)
                return false;
            if (IsClusterAlert != other.IsClusterAlert)
                return false;
            if (ParamsList.Count != other.ParamsList.Count)
                return false;
            for (int i = 0; i < ParamsList.Count; i++)
            {
                if (!ParamsList[i].Equals(other.ParamsList[i]))
                    return false;
            }
            if ((AndAlertsIds == null) != (other.AndAlertsIds == null))
                return false;
            if (AndAlertsIds != null && other.AndAlertsIds != null)
            {
                if (AndAlertsIds.Count != other.AndAlertsIds.Count)
                    return false;
                for (int i = 0; i < AndAlertsIds.Count; i++)
                {
                    if (AndAlertsIds[i] != other.AndAlertsIds[i])
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Goes through the copy constructor, so the clone's UpdStatus is always None.
        /// </summary>
        public object Clone()
        {
            return new Alert(this);
        }
    }
}
