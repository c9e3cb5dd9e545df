/*
 * Holds one entry of a hierarchical field list: an open, close or leaf marker, a nesting depth, a
 * field name and an optional caption override. An instance is filled either from a text line of a
 * .fld file or from a FieldView XML element. GetXmlElement writes the same four values back as
 * attributes in the form LoadFromElement reads. Only FieldName can be changed after loading.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace Solvelin.Ace.UI
{
    public class FieldView
    {
        private NodePosition m_NodePosition;
        private int m_Depth;
        private string m_FieldName;
        private string m_CaptionOverrideValue;

        public FieldView()
        {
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

        // **************************************
        // Load From Fld File Line
        // **************************************
        public void LoadFromFldFileLine(string line)
        {
            Regex lineParser;
            // Matches an optional + or - marker, one or more ^ characters, then the field name and
            // caption split at the last semicolon, since the caption part cannot contain one. For
            // example "-^^Amount;Total" gives Open, depth 2, name "Amount", caption "Total". A
            // line with no ^ or no semicolon fails to match and throws below.
            lineParser = new Regex(@"^\s*([-+]?)(\^+)(.+);([^;]*)$", RegexOptions.IgnoreCase);

            Match RepLine = lineParser.Match(line);
            if (RepLine.Success == true)
            {
                // A + marks the node as Close, a - marks it as Open, and no marker means Leaf.
                switch (RepLine.Groups[1].Value)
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
                // Depth is the count of ^ characters, so a parsed line always has a depth of at
                // least 1.
                m_Depth = RepLine.Groups[2].Value.Length;
                m_FieldName = RepLine.Groups[3].Value;
                // An empty caption after the semicolon leaves any earlier caption in place, unlike
                // LoadFromElement, which always overwrites it.
                if (RepLine.Groups[4].Value != "")
                {
                    m_CaptionOverrideValue = RepLine.Groups[4].Value;
                }
            }
            else
            {
                throw new ArgumentException(string.Format("error: Trying to load field view data from a badly formattes field line: {0}", line));
            }
        }

        // **************************************
        // XML stuff
        // **************************************
        public XmlElement GetXmlElement(XmlDocument doc)
        {
            XmlElement fldViewElement;
            XmlAttribute fldViewAttribute;

            // NodePosition is written as its enum name and Depth as a decimal string, which is the
            // form LoadFromElement parses.
            fldViewElement = doc.CreateElement("FieldView");

            fldViewAttribute = doc.CreateAttribute("NodePosition");
            fldViewAttribute.Value = m_NodePosition.ToString();
            fldViewElement.Attributes.Append(fldViewAttribute);

            fldViewAttribute = doc.CreateAttribute("Depth");
            fldViewAttribute.Value = m_Depth.ToString();
            fldViewElement.Attributes.Append(fldViewAttribute);

            fldViewAttribute = doc.CreateAttribute("FieldName");
            fldViewAttribute.Value = FieldName.ToString();
            fldViewElement.Attributes.Append(fldViewAttribute);

            fldViewAttribute = doc.CreateAttribute("CaptionOverrideValue");
            fldViewAttribute.Value = m_CaptionOverrideValue;
            fldViewElement.Attributes.Append(fldViewAttribute);

            return fldViewElement;
        }

        public void LoadFromElement(XmlElement xmlElement)
        {
            if (xmlElement == null)
            {
                throw new ArgumentNullException("xmlElement");
            }

            // The comparison is case-sensitive, so only an element named exactly FieldView is
            // accepted.
            if (string.Compare(xmlElement.Name, "FieldView") != 0)
            {
                throw new Exception(string.Format("error: Bad XmlElement name: {0}", xmlElement.Name));
            }

            // All four attributes must be present, because a missing one gives a null lookup and
            // reading its Value throws. NodePosition must be an enum name or numeric value that
            // Enum.Parse accepts.
            m_NodePosition = (NodePosition)Enum.Parse(typeof(NodePosition), xmlElement.Attributes["NodePosition"].Value);
            m_Depth = int.Parse(xmlElement.Attributes["Depth"].Value);
            m_FieldName = xmlElement.Attributes["FieldName"].Value;
            m_CaptionOverrideValue = xmlElement.Attributes["CaptionOverrideValue"].Value;
        }

        // **************************************
        // Properties
        // **************************************

        public NodePosition NodePosition
        {
            get { return m_NodePosition; }
        }
        public int Depth
        {
            get { return m_Depth; }
        }
        public string FieldName
        {
            get { return m_FieldName; }
            set { m_FieldName = value; }
        }
        public string CaptionOverrideValue
        {
            get { return m_CaptionOverrideValue; }
        }
    }
}
