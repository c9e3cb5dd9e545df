/*
 * Holds one shared formatter for each numeric, percent, text and date pattern and exposes them in
 * two ways. FormatValue picks a formatter from the runtime type of a value. The Dictionary
 * property maps each FormatType to its formatter. The map is built once, under a lock, on first
 * access, and every read returns a new copy, so callers can add or remove entries without touching
 * the shared map; the Formatter objects inside it stay shared.
 */
using System;
using System.Collections.Generic;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    public static class SAFormatters
    {
        static Formatter m_ValFmt = new Formatter("#,0.##;-#,0.##;#");
        static Formatter m_Val1DigitFmt = new Formatter("#,0.#;-#,0.#;#");
        static Formatter m_Val2DigitsFmt = new Formatter("#,0.##;-#,0.##;#");
        static Formatter m_Val2DigitsNFmt = new Formatter("#,0.00;-#,0.00;#");
        static Formatter m_PercFmt = new Formatter("+0%;-0%;#");
        static Formatter m_Perc1DigitFmt = new Formatter("+0.#%;-0.#%;#");
        static Formatter m_Perc2DigitsFmt = new Formatter("+0.##%;-0.##%;#");
        static Formatter m_Perc2DigitsNFmt = new Formatter("+0.00%;-0.00%;#");
        static Formatter m_ValSignFmt = new Formatter("#,0.##;-#,0.##;#");
        static Formatter m_Val1DigitSignFmt = new Formatter("+#,0.#;-#,0.#;#");
        static Formatter m_StringFmt = new Formatter("");
        static Formatter m_DateFmt = new Formatter("dd-MM-yy");

        /// <summary>
        /// These defaults are aliases of instances declared above. Static fields initialize in
        /// textual order, so moving these lines above their targets would leave them null.
        /// </summary>
        static Formatter m_DefaultValFmt = m_Val2DigitsFmt;
        static Formatter m_DefaultPercFmt = m_Perc2DigitsFmt;
        static Formatter m_DefaultRelFmt = m_Val2DigitsFmt;

        /// <summary>
        /// Type tests are exact on the boxed value: an int, DateTime, double or string gets its own
        /// formatter. Other numbers, such as long, decimal or float, fall through to plain
        /// ToString. A null value yields an empty string.
        /// </summary>
        public static string FormatValue(Object value)
        {
            if (value == null)
            {
                return String.Empty;
            }

            if (value is int)
            {
                return m_ValFmt.ToString(value, typeof(int), 80);
            }
            else if (value is DateTime)
            {
                return m_DateFmt.ToString(value, typeof(DateTime), 80);
            }
            else if (value is double)
            {
                // Doubles use the default value formatter, which is the same instance as the
                // two-digit one.
                return m_DefaultValFmt.ToString(value, typeof(double), 80);
            }
            else if (value is string)
            {
                return m_StringFmt.ToString(value, typeof(string), 80);
            }

            return value.ToString();
        }

        static object m_DictionaryLock = new object();
        static Dictionary<FormatType, Formatter> m_Dictionary = null;

        /// <summary>
        /// Building inside the lock stops a second concurrent first caller from adding the same
        /// keys again, which Dictionary.Add would reject with an exception.
        /// </summary>
        public static Dictionary<FormatType, Formatter> Dictionary 
        {
            get
            {
                lock (m_DictionaryLock)
                {
                    if (m_Dictionary == null)
                    {
                        if (m_Dictionary == null)
                        {
                            m_Dictionary = new Dictionary<FormatType, Formatter>();

                            m_Dictionary.Add(FormatType.FMT_VAL, m_ValFmt);
                            m_Dictionary.Add(FormatType.FMT_VAL1DIGIT, m_Val1DigitFmt);
                            m_Dictionary.Add(FormatType.FMT_VAL2DIGITS, m_Val2DigitsFmt);
                            m_Dictionary.Add(FormatType.FMT_VAL2DIGITS_N, m_Val2DigitsNFmt);
                            m_Dictionary.Add(FormatType.FMT_PERC, m_PercFmt);
                            m_Dictionary.Add(FormatType.FMT_PERC1DIGIT, m_Perc1DigitFmt);
                            m_Dictionary.Add(FormatType.FMT_PERC2DIGITS, m_Perc2DigitsFmt);
                            m_Dictionary.Add(FormatType.FMT_PERC2DIGITS_N, m_Perc2DigitsNFmt);
                            m_Dictionary.Add(FormatType.FMT_VAL_SIGN, m_ValSignFmt);
                            m_Dictionary.Add(FormatType.FMT_VAL1DIGIT_SIGN, m_Val1DigitSignFmt);
                            m_Dictionary.Add(FormatType.FMT_STR, m_StringFmt);
                            m_Dictionary.Add(FormatType.FMT_DATE, m_DateFmt);
                            // The three default keys map to the same instances as FMT_VAL2DIGITS
                            // and FMT_PERC2DIGITS, so both keys of each pair return one object.
                            m_Dictionary.Add(FormatType.FMT_DEF_VAL, m_DefaultValFmt);
                            m_Dictionary.Add(FormatType.FMT_DEF_PERC, m_DefaultPercFmt);
                            m_Dictionary.Add(FormatType.FMT_DEF_REL, m_DefaultRelFmt);
                        }

                        // Each call allocates and fills a new dictionary of fifteen entries.
                        return new Dictionary<FormatType, Formatter>(m_Dictionary);
                    }
                    else
                    {
                        return new Dictionary<FormatType, Formatter>(m_Dictionary);
                    }
                }
            }
        }
    }
}
