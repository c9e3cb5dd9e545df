using System.Collections.Generic;

namespace Lanralin.Core
{
    /// <summary>
    /// Static SA formatter class.
    /// <list type="table">
    ///		<listheader>
    ///			<term>Date</term>
    ///		</listheader>
    ///		<item>
    ///			<term>27/05/08</term>
    ///			<description>First implementation.</description>
    ///		</item>
    ///		<item>
    ///			<term>02/05/13</term>
    ///			<description>Added a method to detect the best formatter for the passed value.</description>
    ///		</item>
    /// </list>
    /// </summary>
    public static class SAFormatters
    {
        #region Fields

        /// <summary>
        /// The dictionary of the framework formatters.
        /// </summary>
        static Dictionary<FormatType, Formatter> m_Dictionary = null;

        /// <summary>
        /// Default SA value formatter.
        /// </summary>
        static Formatter m_ValFmt = new Formatter("#,0.##;-#,0.##;#");

        /// <summary>
        /// Default SA value formatter.
        /// </summary>
        static Formatter m_Val1DigitFmt = new Formatter("#,0.#;-#,0.#;#");

        /// <summary>
        /// Default SA value formatter.
        /// </summary>
        static Formatter m_Val2DigitsFmt = new Formatter("#,0.##;-#,0.##;#");

        /// <summary>
        /// Default SA value formatter.
        /// </summary>
        static Formatter m_Val2DigitsNFmt = new Formatter("#,0.00;-#,0.00;#");

        /// <summary>
        /// Default SA percentage formatter.
        /// </summary>
        static Formatter m_PercFmt = new Formatter("+0%;-0%;#");

        /// <summary>
        /// Default SA percentage formatter.
        /// </summary>
        static Formatter m_Perc1DigitFmt = new Formatter("+0.#%;-0.#%;#");

        /// <summary>
        /// Default SA percentage formatter.
        /// </summary>
        static Formatter m_Perc2DigitsFmt = new Formatter("+0.##%;-0.##%;#");

        /// <summary>
        /// Default SA percentage formatter.
        /// </summary>
        static Formatter m_Perc2DigitsNFmt = new Formatter("+0.00%;-0.00%;#");

        /// <summary>
        /// Default SA value formatter.
        /// </summary>
        static Formatter m_ValSignFmt = new Formatter("#,0.##;-#,0.##;#");

        /// <summary>
        /// Default SA value formatter.
        /// </summary>
        static Formatter m_Val1DigitSignFmt = new Formatter("+#,0.#;-#,0.#;#");

        /// <summary>
        /// Default SA string formatter.
        /// </summary>
        static Formatter m_StringFmt = new Formatter("");

        /// <summary>
        /// Default SA date formatter.
        /// </summary>
        static Formatter m_DateFmt = new Formatter("dd-MM-yy");

        /// <summary>
        /// Default value formatter.
        /// </summary>
        static Formatter m_DefaultValFmt = m_Val2DigitsFmt;

        /// <summary>
        /// Default percentage formatter.
        /// </summary>
        static Formatter m_DefaultPercFmt = m_Perc2DigitsFmt;

        /// <summary>
        /// Default value formatter.
        /// </summary>
        static Formatter m_DefaultRelFmt = m_Val2DigitsFmt;

        /// <summary>
        /// Locking object.
        /// </summary>
        static object m_DictionaryLock = new object();

        #endregion Fields

        #region Methods

        /// <summary>
        /// Formats the passed <paramref name="value"/> with the best valid SA formatter.
        /// </summary>
        /// <param name="value">The value to be formatted.</param>
        /// <returns>The string representation of the value.</returns>
        public static string FormatValue(object value)
        {
            // Null values give an empty string rather than an exception.
            if (value == null)
            {
                return string.Empty;
            }
            else if (value is int)
            {
                // Read as a .NET custom format, this pattern has positive, negative and zero
                // sections. For example, 1234 gives "1,234", -5 gives "-5", and zero gives an
                // empty result because its section is only "#".
                return m_ValFmt.ToString(value, typeof(int));
            }
            else if (value is System.DateTime)
            {
                // The date is always shown as two-digit day, month and year, whatever the
                // culture's date order.
                return m_DateFmt.ToString(value, typeof(System.DateTime));
            }
            else if (value is double)
            {
                // Doubles use the default value format, which is the two-digit instance. For
                // example, 1234.567 gives "1,234.57". A boxed int never matches "is double", so
                // the int branch above does not overlap with this one.
                return m_DefaultValFmt.ToString(value, typeof(double));
            }
            else if (value is string)
            {
                return m_StringFmt.ToString(value, typeof(string));
            }
            else
            {
                // Other types, such as decimal, long or float, fall back to their own ToString and
                // skip every SA pattern.
                return value.ToString();
            }
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// The list of all the SA formatters in the system.
        /// Key is the name (FormatType code) of the formatter.
        /// </summary>
        public static Dictionary<FormatType, Formatter> Dictionary
        {
            get
            {
                // Every read takes the lock, not only the first build, so no thread can copy the
                // table while another is still filling it.
                lock (m_DictionaryLock)
                {
                    if (m_Dictionary == null)
                    {
                        if (m_Dictionary == null)
                        {
                            // The table is built once and never changed afterwards. Add throws on
                            // a repeated key, so each FormatType may appear only once below.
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
                            // The three default keys map to the same instances already added under
                            // the two-digit value and percentage keys, so either key returns the
                            // same object.
                            m_Dictionary.Add(FormatType.FMT_DEF_VAL, m_DefaultValFmt);
                            m_Dictionary.Add(FormatType.FMT_DEF_PERC, m_DefaultPercFmt);
                            m_Dictionary.Add(FormatType.FMT_DEF_REL, m_DefaultRelFmt);
                        }
                        // A new dictionary is built on every call, so callers can add or remove
                        // entries without touching the shared table. The Formatter objects inside
                        // are the same shared instances, not copies.
                        return new Dictionary<FormatType, Formatter>(m_Dictionary);
                    }
                    else
                    {
                        // Copy for the same reason as above: the shared table is never handed out
                        // directly.
                        return new Dictionary<FormatType, Formatter>(m_Dictionary);
                    }
                }
            }
        }

        #endregion Properties
    }
}
