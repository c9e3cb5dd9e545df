using System;
using System.Xml;

namespace Lanralin.Core
{
    /// <summary>
    /// A field of the financial statements: its database column (DBField), the core symbol it is
    /// served under, its report section, captions, value and percentage formats, the company kind
    /// it is limited to, and whether it holds balance values and accumulates over the year.
    /// Stored as the attributes of a Field element (SAFields.xml), or as a text line of the same
    /// values separated by ';' in that order.
    /// </summary>
    public class DPField
    {
        public string DBField;
        public string Symbol;
        public string Section;
        public string Caption;
        public string Header;
        public FormatType ValFmt = FormatType.FMT_DEF_VAL;
        public FormatType PercFmt = FormatType.FMT_DEF_PERC;
        public string CompKind;
        public bool IsBalField = true;
        public bool IsAccField;

        /// <summary>A ratio (the relative format): shown as it is, never restated.</summary>
        public bool IsRelField
        {
            get { return ValFmt == FormatType.FMT_DEF_REL; }
        }

        /// <summary>An amount (a value format), which restating multiplies.</summary>
        public bool IsValField
        {
            get
            {
                return ValFmt <= FormatType.FMT_VAL2DIGITS_N || ValFmt == FormatType.FMT_VAL_SIGN
                    || ValFmt == FormatType.FMT_VAL1DIGIT_SIGN || ValFmt == FormatType.FMT_DEF_VAL;
            }
        }

        /// <summary>
        /// DBField;Symbol;Section;Caption;Header;ValFmt;PercFmt;CompKind;IsBalField;IsAccField, the
        /// values after Section optional; with calculateCaptions an empty caption is made from the
        /// column name.
        /// </summary>
        public void LoadFromTxtFileLine(string line, bool calculateCaptions)
        {
            string[] v = line.Split(';');
            DBField = v[0].Trim();
            Symbol = Value(v, 1) ?? DBField.ToLower();
            Section = Value(v, 2);
            Caption = Value(v, 3);
            Header = Value(v, 4);
            if (Value(v, 5) != null)
                ValFmt = (FormatType)Enum.Parse(typeof(FormatType), Value(v, 5));
            if (Value(v, 6) != null)
                PercFmt = (FormatType)Enum.Parse(typeof(FormatType), Value(v, 6));
            CompKind = Value(v, 7);
            if (Value(v, 8) != null)
                IsBalField = bool.Parse(Value(v, 8));
            if (Value(v, 9) != null)
                IsAccField = bool.Parse(Value(v, 9));
            if (calculateCaptions && string.IsNullOrEmpty(Caption))
                Caption = DBField.Replace('_', ' ');
        }

        static string Value(string[] v, int i)
        {
            return i < v.Length && v[i].Trim().Length > 0 ? v[i].Trim() : null;
        }

        public XmlElement GetXmlElement(XmlDocument doc)
        {
            XmlElement el = doc.CreateElement("Field");
            el.SetAttribute("DBField", DBField);
            el.SetAttribute("Symbol", Symbol);
            el.SetAttribute("Section", Section ?? "");
            el.SetAttribute("Caption", Caption ?? "");
            if (!string.IsNullOrEmpty(Header))
                el.SetAttribute("Header", Header);
            el.SetAttribute("ValFmt", ValFmt.ToString());
            el.SetAttribute("PercFmt", PercFmt.ToString());
            if (!string.IsNullOrEmpty(CompKind))
                el.SetAttribute("CompKind", CompKind);
            el.SetAttribute("IsBalField", IsBalField.ToString());
            el.SetAttribute("IsAccField", IsAccField.ToString());
            return el;
        }

        public void LoadFromElement(XmlElement el)
        {
            if (el == null)
                throw new ArgumentNullException("el");
            DBField = el.GetAttribute("DBField");
            Symbol = el.HasAttribute("Symbol") ? el.GetAttribute("Symbol") : DBField.ToLower();
            Section = el.GetAttribute("Section");
            Caption = el.GetAttribute("Caption");
            Header = el.HasAttribute("Header") ? el.GetAttribute("Header") : null;
            if (el.HasAttribute("ValFmt"))
                ValFmt = (FormatType)Enum.Parse(typeof(FormatType), el.GetAttribute("ValFmt"));
            if (el.HasAttribute("PercFmt"))
                PercFmt = (FormatType)Enum.Parse(typeof(FormatType), el.GetAttribute("PercFmt"));
            CompKind = el.HasAttribute("CompKind") ? el.GetAttribute("CompKind") : null;
            if (el.HasAttribute("IsBalField"))
                IsBalField = bool.Parse(el.GetAttribute("IsBalField"));
            if (el.HasAttribute("IsAccField"))
                IsAccField = bool.Parse(el.GetAttribute("IsAccField"));
        }
    }
}
