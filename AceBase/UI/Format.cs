/*
 * Supplies the format strings offered for displayed values and maps a format to its caption.
 * DateTimeFormatter matches a date/time pattern against a built-in table of three groups, or keeps
 * it as a user-defined string, and can give the pattern back. FormatsManager fills three lists
 * (numeric, date/time and extended) once, from its static constructor. It reads them from a user
 * XML file and falls back to built-in defaults, then answers caption lookups and per-type lookups
 * from those lists. FormatItem pairs a caption with its format string.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Pairs a mode, whose value minus one selects a group of DateTimeFmt, with Index, the position
    /// inside that group; Index starts at -1 and is clamped when read.
    /// </summary>
    internal class DateTimeFormatter {
        
        private DateTimeFormatMode m_Mode;

        internal DateTimeFormatMode Mode {
            get { return m_Mode; }
            set { m_Mode = value; }
        }

        private string m_UserFormat;

        internal string UserFormat {
            get { return m_UserFormat; }
            set { m_UserFormat = value; }
        }

        private int Index {
            get;
            set;
        }

        public DateTimeFormatter()
        {
            Index = -1;
        }

        /// <summary>
        /// None throws, and UserDefine returns UserFormat unchanged. Otherwise both indexes are
        /// clamped: a mode value beyond the table uses the last group, and Index is pulled into
        /// range and written back. So a fresh formatter with mode value 2 returns "dd/MM/yyyy" and
        /// keeps Index at 0.
        /// </summary>
        internal string GetFormatString(){
            if (Mode == DateTimeFormatMode.None)
                throw new ArgumentException();
            if (Mode == DateTimeFormatMode.UserDefine)
                return UserFormat;
            int i = (int)Mode - 1;
            if ( i >= DateTimeFmt.Length)
                i = DateTimeFmt.Length - 1;
            string[] fmt = DateTimeFmt[i];
            if (Index >= fmt.Length)
                Index = fmt.Length - 1;
            if (Index < 0)
                Index = 0;
            return fmt[Index];
        }

        /// <summary>
        /// Groups in mode order: times, then dates, then combined date and time; the
        /// backslash-escaped spaces are literal spaces in .NET custom format strings.
        /// </summary>
        static string[][] DateTimeFmt =
        {
            new string[]{"HH:mm:ss","HH:mm","hh:mm\\ tt","hh:mm:ss\\ tt", "mm:ss" },
            new string[]{"dd/MM/yyyy","dd/MM/yy","dd.MM.yy","dd.MM.yyyy" },
            new string[]{"G","F","dd/MM/yyyy\\ hh:mm\\ tt", "dd/MM/yyyy\\ HH:mm", "dd/MM/yyyy\\ hh:mm:ss\\ tt" },
        };

        /// <summary>
        /// Returns null for null or empty input. The same whitespace-pattern transform is applied
        /// to the input and to each table entry before comparing, and the first match in group and
        /// position order wins: "HH:mm" gives mode value 1 with Index 1. Anything unmatched becomes
        /// UserDefine and holds the untransformed input.
        /// </summary>
        internal static DateTimeFormatter Parse(string format)
        {
            if (String.IsNullOrEmpty(format))
                return null ;
            DateTimeFormatter e = new DateTimeFormatter() ;
            string f = format + (rx)@"\s+" / "";
            for (int i = 0; i < DateTimeFmt.Length; i++)
            {
                DateTimeFormatMode m = (DateTimeFormatMode)(i + 1);
                for (int j = 0; j < DateTimeFmt[i].Length;j++ )
                {
                    if ((DateTimeFmt[i][j] + (rx)@"\s+" / "").Equals( f))
                    {
                        e.Mode = m;
                        e.Index = j;
                        return e ;
                    }
                }
            }
            e.Mode = DateTimeFormatMode.UserDefine;
            e.UserFormat = format;
            return e ;
        }

        /// <summary>
        /// Uses group 0 unless kind equals the literal below, which selects group 1. The combined
        /// date-and-time group is always appended, so the result has 10 entries for group 0 and 9
        /// for group 1.
        /// </summary>
        internal static string[] GetAvailableFormatString( string kind)
        {
            int which = 0;
            if (kind == "תאריך")
                which = 1;
            string[] res = new string[DateTimeFmt[which].Length + DateTimeFmt[2].Length];
            DateTimeFmt[which].CopyTo(res, 0);
            DateTimeFmt[2].CopyTo(res, DateTimeFmt[which].Length);
            return res;
        }
    }


    public static class FormatsManager
    {
        static string[] m_DefaultNumericFormatItems = { "#.####", "#,#.####", "#.00", "#.0", "+0.00%;-0.00%;0", "+#.#;-#.#;#", "#.#;(#.#);#", "#,#," };
        static string[] m_DefaultDtFormatItems = { "dd-MM-yyyy", "dd/MM/yyyy", "dd/MM/yy", "d/M/y", "HH:mm:ss", "HH:mm", "HHmm", "Hmm" };

        /// <summary>
        /// Filled once by the static constructor and shared by every caller; GetAvailableFormats
        /// hands out these same list instances.
        /// </summary>
        static List<FormatItem> m_NumericFormatItems;
        static List<FormatItem> m_DtFormatItems;
        static List<FormatItem> m_ExtFormatItems;

        static FormatsManager() {LoadFormats();
        }

        /// <summary>
        /// Returns true only when the file was read and contains both numeric and date/time
        /// formats; missing extended formats fall back to the defaults without failing. A false
        /// return can leave the numeric list already set from the file, but the caller then
        /// replaces every list with defaults.
        /// </summary>
        static bool LoadFormats(string fileName) {
            Logger.WriteInfo("Loading formats from file {0}", fileName);
            XmlDocument doc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, fileName)) {
                Logger.WriteWarning("cant find formats file {0}. Using defaults",
                    fileName);
                return false;
            }
            XmlNodeList nl = doc.SelectNodes("AceFormats/NumericFormats/Format");
            if (nl == null || nl.Count == 0) {
                Logger.WriteWarning("cant find numeric formats in file {0}. Using defaults",
                    fileName);
                return false;
            }
            SetFormats(nl, out m_NumericFormatItems);
            nl = doc.SelectNodes("AceFormats/DtFormats/Format");
            if (nl == null || nl.Count == 0) {
                Logger.WriteWarning("cant find dt formats in file {0}. Using defaults",
                    fileName);
                return false;
            }
            SetFormats(nl, out m_DtFormatItems);
            nl = doc.SelectNodes("AceFormats/ExtFormats/Format");
            if (nl == null || nl.Count == 0) {
                Logger.WriteWarning("cant find ext formats in file {0}. Using defaults",
                    fileName);
                m_ExtFormatItems = GetDefaultExtFormats();
            }
            else {
                SetFormats(nl, out m_ExtFormatItems);
            }
            return true;
        }

        static List<FormatItem> GetDefaultExtFormats() {
            return new List<FormatItem>() {
                                            new FormatItem("לינק", "url"), 
                                            new FormatItem("לינק חיצוני", "exturl"), 
                };
        }

        /// <summary>
        /// Nodes that are not elements are skipped. For an element without a Display attribute,
        /// GetAttribute returns an empty string, so the Format value becomes the caption.
        /// </summary>
        static void SetFormats(XmlNodeList nodes, out List<FormatItem> formats) {
            formats = new List<FormatItem>();
            foreach (var item in nodes) {
                XmlElement formatEl = item as XmlElement;
                if (formatEl != null) {
                    string format = formatEl.GetAttribute("Format");
                    string display = formatEl.GetAttribute("Display");
                    if (String.IsNullOrEmpty(display))
                        display = format;
                    formats.Add(new FormatItem(display, format));
                }
            }
        }

        /// <summary>
        /// When loading fails, each default string becomes both caption and format of its item.
        /// </summary>
        static void LoadFormats()
        {
            if(!LoadFormats("AceFormats.ace"))
            {
                m_NumericFormatItems = new List<FormatItem>();
                foreach(string format in m_DefaultNumericFormatItems)
                {
                    m_NumericFormatItems.Add( new FormatItem( format, format ) );
                }
                m_DtFormatItems = new List<FormatItem>();
                foreach(string format in m_DefaultDtFormatItems)
                {
                    m_DtFormatItems.Add( new FormatItem( format, format ) );
                }
                m_ExtFormatItems = GetDefaultExtFormats();
            }
            else
            {
                Logger.WriteInfo("Loaded {0} numeric formats and {1} dt formats", m_NumericFormatItems.Count, m_DtFormatItems.Count);
            }
        }

        /// <summary>
        /// Searches the numeric list, then date/time, then extended, and returns the first caption
        /// whose format matches exactly; an unknown format is returned unchanged as its own
        /// caption.
        /// </summary>
        static public string GetFormatCaption(string format)
        {
            foreach (FormatItem item in m_NumericFormatItems)
            {
                if (item.Format == format)
                {
                    return item.Caption;
                }
            }
            foreach (FormatItem item in m_DtFormatItems)
            {
                if (item.Format == format)
                {
                    return item.Caption;
                }
            }
            foreach (FormatItem item in m_ExtFormatItems) {
                if (item.Format == format) {
                    return item.Caption;
                }
            }
            return format;
        }

        /// <summary>
        /// Null and string get the extended list, DateTime gets the date/time list, and every other
        /// type, including non-numeric ones, gets the numeric list.
        /// </summary>
        public static IEnumerable<FormatItem> GetAvailableFormats(Type t)
        {
            if (t == null || t == typeof(string)) {
                return m_ExtFormatItems;
            }
            if (t == typeof(DateTime))
            {
                return m_DtFormatItems;
            }
            return m_NumericFormatItems;
        }

    }

    public class FormatItem
    {
        public string Caption;
        public string Format;

        public FormatItem(string caption, string format )
        {
            Caption = caption;
            Format = format;
        }

        /// <summary>
        /// Controls that display items through ToString show the caption rather than the format.
        /// </summary>
        public override string ToString()
        {
            return Caption;
        }

    }
}
