/*
 * Holds one entry of a report's field tree: whether the node opens, closes or is a leaf, its
 * depth, the field name and an optional caption override. An entry is filled either from one line
 * of a .fld text file or from a FieldView XML element. GetXmlElement writes the same four
 * attributes that LoadFromElement reads, so an entry can be saved to XML and read back.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace Lanralin.Core
{
    public class FieldView
    {
        NodePosition m_NodePosition;
        Int32 m_Depth;
        string m_FieldName;
        string m_CaptionOverrideValue;

        public FieldView()
        {
            // Only the node position gets a value here: depth stays 0 and the name and caption
            // stay null until they are set.
            m_NodePosition = NodePosition.Leaf;
        }

        public FieldView(string fieldViewString)
        {
            LoadFromFldFileLine(fieldViewString);
        }
        public FieldView(XmlElement xmlElement)
        {
            LoadFromElement(xmlElement);
        }
        public void LoadFromFldFileLine(string line)
        {
            // Optional sign, then one or more carets giving the depth, then the name, then a
            // semicolon and the caption. The greedy name group splits at the last semicolon.
            // Example: "-^^Amount;Total" gives Open, depth 2, name "Amount", caption "Total".
            string pattern = @"^\s*([-+]?)(\^+)(.+);([^;]*)$";
            Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
            Match m = r.Match(line);
            if (m.Success)
            {
                // Group 1 can only be "", "+" or "-", so the default branch only guards the
                // switch.
                switch (m.Groups[1].Value)
                {
                    case "":
                        m_NodePosition = NodePosition.Leaf;
                        break;
                    case "+":
                        m_NodePosition = NodePosition.Close;
                        break;
                    case "-":
                        m_NodePosition = NodePosition.Open;
                        break;
                    default:
                        m_NodePosition = NodePosition.Leaf;
                        break;
                }
                m_Depth = m.Groups[2].Value.Length;
                m_FieldName = m.Groups[3].Value;
                // An empty caption leaves the field as it was, null on a new instance or the
                // earlier caption if the instance is reloaded.
                if (m.Groups[4].Value != String.Empty)
                {
                    m_CaptionOverrideValue = m.Groups[4].Value;
                }
            }
            else
            {
                throw new ArgumentException(String.Format("error: Trying to load field view data from a badly formattes field line: {0}",line));
            }
        }
        public XmlElement GetXmlElement(XmlDocument doc)
        {
            XmlElement res = doc.CreateElement("FieldView");
            XmlAttribute a;
            a = doc.CreateAttribute("NodePosition");
            a.Value = m_NodePosition.ToString();
            res.Attributes.Append(a);
            a = doc.CreateAttribute("Depth");
            a.Value = m_Depth.ToString();
            res.Attributes.Append(a);
            a = doc.CreateAttribute("FieldName");
            // FieldName.ToString() throws if the name was never set, so an entry from the default
            // constructor needs FieldName assigned first.
            a.Value = FieldName.ToString();
            res.Attributes.Append(a);
            a = doc.CreateAttribute("CaptionOverrideValue");
            a.Value = m_CaptionOverrideValue;
            res.Attributes.Append(a);
            return res;
        }
        /// <summary>
        /// The element name must be exactly "FieldView" (case-sensitive). All four attributes must
        /// be present, or reading one throws. NodePosition must be an enum member name, and Depth
        /// must be an integer.
        /// </summary>
        public void LoadFromElement(XmlElement xmlElement)
        {
            if (xmlElement == null)
            {
                throw new ArgumentNullException("xmlElement");
            }
            if (string.Compare(xmlElement.Name,"FieldView")!=0)
            {
                throw new Exception(String.Format("error: Bad XmlElement name: {0}", xmlElement.Name));
            }
            m_NodePosition = (NodePosition) Enum.Parse(typeof (NodePosition),xmlElement.Attributes["NodePosition"].Value);
            m_Depth = Int32.Parse(xmlElement.Attributes["Depth"].Value);
            m_FieldName = xmlElement.Attributes["FieldName"].Value;
            m_CaptionOverrideValue = xmlElement.Attributes["CaptionOverrideValue"].Value;
        }
        public NodePosition NodePosition
        {
            get
            {
                return m_NodePosition;
            }
        }
        public Int32 Depth
        {
            get
            {
                return m_Depth;
            }
        }

        public string FieldName
        {
            get
            {
                return m_FieldName;
            }
            set
            {
                m_FieldName = value;
            }
        }
        public string CaptionOverrideValue
        {
            get
            {
                return m_CaptionOverrideValue;
            }
        }
    }
}
