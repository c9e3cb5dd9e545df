/*
 * Format strings are kept raw for serialization and compiled into a LanralinFormat that renders
 * values and parses text; strings that IsExt accepts are kept but never compiled. Shared defaults
 * cover numbers, percentages, integers, dates and plain strings. GetDefault, TryParseOldFormatter
 * and GetDataType map between CLR types, legacy format names and these strings.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// Wraps a format string, held in serializable form, together with its compiled LanralinFormat.
    /// Changing FormatString recompiles it.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Formatter
    {
        private LanralinFormat m_Formatter;
        private string m_FormatString;

        [XmlIgnore]
        public static Formatter DefaultNumber = new Formatter("#,0.##;-#,0.##;#");

        [XmlIgnore]
        public static Formatter DefaultPercent = new Formatter("+0.00%;-0.00%;#");

        [XmlIgnore]
        public static Formatter DefaultInteger = new Formatter("#,###");

        [XmlIgnore]
        public static Formatter DefaultDate = new Formatter("dd-MM-yyyy");

        [XmlIgnore]
        public static Formatter DefaultString = new Formatter("");

        public Formatter()
        {

        }

        public Formatter(string fmt)
        {
            FormatString = fmt;
        }

        [DataMember]
        public string FormatString
        {
            get
            {
                return m_FormatString;
            }
            set
            {
                // The raw value is kept, so FormatString and Equals see the original text.
                // Deserialization also comes through this setter, which rebuilds m_Formatter.
                m_FormatString = value;
                if (value == null || IsExt(value))
                {
                    m_Formatter = null;
                    return;
                }

                // Convert '9' into '#' to be compatible with older .Net formatting
                string fixedStr = value.Replace('9', '#');
                // For example, "999.99" stays the FormatString but is compiled as "###.##".
                m_Formatter = new LanralinFormat(fixedStr);
            }
        }

        public static bool IsExt(string fmt)
        {
            return fmt != null && fmt == (rx_i)"^(ext)?url$";
        }

        [XmlIgnore]
        public bool IsLink
        {
            get
            {
                return FormatString != null && FormatString == (rx_i)"url$";
            }
        }

        /// <summary>
        /// Null or empty input returns true with fmt null. Matching is by lowercase prefix and
        /// returns the shared defaults, e.g. "Integer32" gives DefaultInteger. Unknown names return
        /// false.
        /// </summary>
        public static bool TryParseOldFormatter(string str, out Formatter fmt)
        {
            fmt = null;
            if (string.IsNullOrEmpty(str))
                return true;
            var strl = str.ToLower();
            if (strl.StartsWith("number"))
                fmt = Formatter.DefaultNumber;
            else if (strl.StartsWith("percent"))
                fmt = Formatter.DefaultPercent;
            else if (strl.StartsWith("numberwithsymbol"))
                fmt = Formatter.DefaultNumber;
            else if (strl.StartsWith("integer"))
                fmt = Formatter.DefaultInteger;
            else if (strl.StartsWith("datetime"))
                fmt = Formatter.DefaultDate;
            else if (strl.StartsWith("general"))
                fmt = Formatter.DefaultString;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Switches on the full type name: float, double and decimal share DefaultNumber, and only
        /// Int32 gets DefaultInteger. Other types, such as Int64, get a new Formatter with a null
        /// FormatString, whose ToString falls back to v.ToString().
        /// </summary>
        public static Formatter GetDefault(Type t)
        {
            if (t == null)
                throw new ArgumentNullException();
            switch (t.ToString())
            {
                case "System.Single":
                case "System.Double":
                case "System.Decimal":
                    return Formatter.DefaultNumber;
                case "System.Int32":
                    return Formatter.DefaultInteger;
                case "System.DateTime":
                    return Formatter.DefaultDate;
                default:
                    return new Formatter();
            }

        }

        public Type GetDataType()
        {
            if (FormatString == null)
                return null;
            if (FormatString == string.Empty)
                return typeof(string);
            if (IsExt(FormatString))
                return typeof(string);
            var fl = FormatString.ToLower();
            Type t = null;
            // Decides by the first lowercased character: "dd-MM-yyyy" starts with 'd' and gives
            // DateTime, and "#,###" gives double. An unlisted start, such as '+' in
            // DefaultPercent, also falls to double.
            switch (fl[0])
            {
                case '#':
                case '0':
                    t = typeof(double);
                    break;
                case 'd':
                case 'h':
                case 'm':
                case 't':
                case 'y':
                    t = typeof(DateTime);
                    break;
                default:
                    t = typeof(double);
                    break;
            }
            return t;
        }

        public override string ToString()
        {
            return FormatString;
        }

        /// <summary>
        /// Checks run in order: null is shown as the NotAvailable text, any CoreError as its own
        /// text, a boxed double NaN as "NaN", and without a compiled formatter the value's own
        /// ToString. Only after these does LanralinFormat render the value.
        /// </summary>
        public string ToString(object v, Type type, int width = 0)
        {
            if (v == null)
                v = CoreResult.NotAvailable;
            if (v is CoreError)
                return v.ToString();
            if (v is double && double.IsNaN((double)v))
                return "NaN";
            if (m_Formatter == null || m_FormatString == null || IsExt(this.FormatString))
                return v.ToString();
            if (width == 0)
                width = int.MaxValue;
            return m_Formatter.ApplyTo(width, v);
        }

        public bool TryParse(string sval, out double f)
        {
            // f stays NaN when there is no compiled formatter, as with a null or IsExt string.
            f = double.NaN;
            if (m_Formatter == null)
                return false;
            return m_Formatter.TryParse(sval, out f);
        }

        public override bool Equals(object obj)
        {
            var o = obj as Formatter;
            if (o == null)
                return false;
            // Compares raw strings, so "999" and "###" are different Formatters even though both
            // compile the same.
            return (FormatString == null && o.FormatString == null) ||
                   (FormatString != null && FormatString.Equals(o.FormatString));
        }

        public override int GetHashCode()
        {
            // A null FormatString hashes to 0, matching Equals, which treats two null strings as
            // equal.
            int hc = 0;
            if (FormatString != null)
                hc = FormatString.GetHashCode();
            return hc;
        }
    }
}
