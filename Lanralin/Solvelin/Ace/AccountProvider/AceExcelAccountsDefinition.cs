/*
 * Reads an XML definitions file that maps spreadsheet column names to value names for accounts and
 * items, and exposes the parsed settings as properties. Load fills everything from the root
 * element's attributes and from its Account/Column and Item/Column children; it is called either
 * directly or by the one-argument constructor. Item columns also feed a case-insensitive table of
 * caption, format and stance keyed by column Value, which GetFieldName, GetFieldFormatter and
 * GetFieldStance query. FileName is assigned only after every step succeeds, so a null FileName
 * after construction means loading failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.AccountProvider
{
    public class AceExcelAccountsDefinition
    {
        String m_AccountIdColumn;
        String m_ItemIdColumn;

        /// <summary>
        /// Both flags start as true, and Load sets them back to true when the attribute is missing
        /// or is not a valid boolean.
        /// </summary>
        bool m_SupportISIN = true;
        bool m_TrimValues = true;

		public string FileName { get; set; }
		public string ExcelFileName { get; set; }
        public TimeSpan CheckInterval { get; set; }
        public bool SupportISIN
        {
            get { return (m_SupportISIN); }
        }
        public bool TrimValues
        {
            get { return (m_TrimValues); }
        }
        public string Sheet { get; set; }
        public int StartRow { get; set; }
        public int EndRow { get; set; }
        
        /// <summary>
        /// Stays 100 when the MaxAccounts attribute is absent.
        /// </summary>
        int m_MaxAccounts = 100;
        public int MaxAccounts
        {
            get { return (m_MaxAccounts); }
        }

        Dictionary<String, String> m_AccountPropsDictionary = new Dictionary<string, string>();
        public Dictionary<String, String> AccountPropsDictionary
        {
            get { return (m_AccountPropsDictionary); }
        }

        Dictionary<String, String> m_FieldsDictionary = new Dictionary<string, string>();
        public Dictionary<String, String> FieldsDictionary
        {
            get { return (m_FieldsDictionary); }
        }

		/// <summary>
		/// Keyed by column Value with ordinal, case-insensitive comparison; each tuple holds
		/// caption, format and stance, in that order.
		/// </summary>
		Dictionary<String, Tuple<String, String, String>> m_FieldsInfo = new Dictionary<string, Tuple<string, string, string>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Dictionary.Add throws on a repeated symbol. Inside Load that exception reaches the
		/// catch, and Load returns false.
		/// </summary>
		private void AddFieldInfo(String symbol, String name, String format, String stance)
		{
			m_FieldsInfo.Add(symbol, Tuple.Create(name, format, stance));
		}

		/// <summary>
		/// An unknown symbol gives null, and a known symbol with an empty caption gives back the
		/// symbol itself, so a column with Value Price and no Caption returns Price.
		/// </summary>
		public String GetFieldName(String symbol)
		{
			Tuple<String, String, String> val;
			if (!m_FieldsInfo.TryGetValue(symbol, out val))
			{
				return (null);
			}
			if (!(String.IsNullOrEmpty(val.Item1)))
			{
				return (val.Item1);
			}
			return (symbol);
		}

		/// <summary>
		/// Returns null both for an unknown symbol and for a column whose Format was empty, so the
		/// two cases look the same to a caller.
		/// </summary>
		public String GetFieldFormatter(String symbol)
		{
			Tuple<String, String, String> val;
			if (!m_FieldsInfo.TryGetValue(symbol, out val))
			{
				return (null);
			}
			if (!(String.IsNullOrEmpty(val.Item2)))
			{
				return (val.Item2);
			}
			return (null);
		}

		/// <summary>
		/// Follows the same null rule as GetFieldFormatter, applied to the Stance entry.
		/// </summary>
		public String GetFieldStance(String symbol)
		{
			Tuple<String, String, String> val;
			if (!m_FieldsInfo.TryGetValue(symbol, out val))
			{
				return (null);
			}
			if (!(String.IsNullOrEmpty(val.Item3)))
			{
				return (val.Item3);
			}
			return (null);
		}

		public String AccountIdColumn
        {
            get { return (m_AccountIdColumn); }
        }
        public String ItemIdColumn
        {
            get { return (m_ItemIdColumn); }
        }

        public AceExcelAccountsDefinition()
        {
        }
        public AceExcelAccountsDefinition(String fileName)
        {
            // The result of Load is discarded here; check FileName to see whether loading
            // succeeded.
            Load(fileName);
        }

        public bool Load(String fileName)
        {
            XmlDocument doc = new XmlDocument();
            // A read failure is only logged, and the method returns false before any property
            // changes.
            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, fileName))
            {
                Logger.WriteWarning("XmlAccountManager: cant read from definitions file '{0}'", fileName);
                return (false);
            }

            try
            {
                XmlElement root = doc.DocumentElement;

                ExcelFileName = root.GetAttribute("ExcelFileName");

                // CheckInterval takes precedence. The CheckMinutes attribute is read only when
                // CheckInterval is empty, and it gets an m suffix, so 30 becomes 30m.
                string checkInterval = root.GetAttribute("CheckInterval");
                if (string.IsNullOrEmpty(checkInterval))
                {
                    checkInterval = root.GetAttribute("CheckMinutes");
                    if (!string.IsNullOrEmpty(checkInterval))
                    {
                        checkInterval += "m";
                    }
                }

                string timePart = checkInterval;
                string spanPart = "m";
                // The pattern requires digits, optional spaces and a unit of h, m or s, optionally
                // followed by s. Without a match, timePart keeps the whole string and spanPart
                // stays m, so a bare 15 parses as 15 minutes.
                if (checkInterval == (rx_i)@"^(\d+)\s*([hms]s?)$")
                {
                    timePart = rx.D1;
                    spanPart = rx.D2.ToLower();
                }
                int val = 0;
                if (timePart != "" && int.TryParse(timePart, out val))
                {
                    // Any spanPart other than h, s or ms is read as minutes. For example, spanPart
                    // h with val 2 gives two hours.
                    switch (spanPart)
                    {
                        case "h":
                            CheckInterval = TimeSpan.FromHours(val);
                            break;
                        case "s":
                            CheckInterval = TimeSpan.FromSeconds(val);
                            break;
                        case "ms":
                            CheckInterval = TimeSpan.FromMilliseconds(val);
                            break;
                        case "m":
                        default:
                            CheckInterval = TimeSpan.FromMinutes(val);
                            break;
                    }
                }
                else
                {
                    // An empty or non-numeric interval becomes TimeSpan.MaxValue.
                    CheckInterval = TimeSpan.MaxValue;
                }

                // An absent attribute keeps the default of 100. A non-numeric one leaves 0,
                // because int.TryParse writes 0 to its out argument when parsing fails.
                string maxAccountsStr = root.GetAttribute("MaxAccounts");
                if (!string.IsNullOrEmpty(maxAccountsStr))
                    int.TryParse(maxAccountsStr, out m_MaxAccounts);
                string supportISIN = root.GetAttribute("ISIN");
                if (string.IsNullOrEmpty(supportISIN) || !bool.TryParse(supportISIN, out m_SupportISIN))
                {
                    m_SupportISIN = true;
                }
                string trimValues = root.GetAttribute("TrimValues");
                if (string.IsNullOrEmpty(trimValues) || !bool.TryParse(trimValues, out m_TrimValues))
                {
                    m_TrimValues = true;
                }

                Sheet = root.GetAttribute("Sheet");

                // int.Parse throws on non-numeric text, and the catch turns that into a false
                // return. An absent attribute leaves the previous value.
                string str = root.GetAttribute("StartRow");
                if (str != "")
                {
                    StartRow = int.Parse(str);
                }
                str = root.GetAttribute("EndRow");
                if (str != "")
                {
                    EndRow = int.Parse(str);
                }

                String path = "/AceExcelAccounts";
                // Columns are found only when the root element is named AceExcelAccounts, even
                // though the attributes above are read from whatever the root element is.
                XmlNodeList nodes = doc.SelectNodes(path + "/Account/Column");
                foreach (XmlNode node in nodes)
                {
                    XmlElement e = node as XmlElement;
                    // Names are lower-cased before being used as keys, so a later column with the
                    // same name overwrites the earlier entry. The last column whose Value is
                    // exactly Id becomes the id column.
                    string name = e.GetAttribute("Name").ToLower();
                    string value = e.GetAttribute("Value");
                    if (value == "Id")
                    {
                        m_AccountIdColumn = name;
                    }
                    m_AccountPropsDictionary[name] = value;
                }
                nodes = doc.SelectNodes(path + "/Item/Column");
                foreach (XmlNode node in nodes)
                {
                    XmlElement e = node as XmlElement;
                    string name = e.GetAttribute("Name").ToLower();
                    string value = e.GetAttribute("Value");
                    string caption = e.GetAttribute("Caption");
					string format = e.GetAttribute("Format");
					string stance = e.GetAttribute("Stance");
					if (value == "Id")
                    {
                        m_ItemIdColumn = name;
                    }
                    m_FieldsDictionary[name] = value;
					// Nothing in Load clears these collections, so entries from an earlier Load
					// remain.
					AddFieldInfo(value, caption, format, stance);
				}

				this.FileName = fileName; // store if loaded OK and all fields set

                return (true);
            }
            catch (Exception ex)
            {
                // Properties assigned before the failure keep their new values, while FileName
                // stays unchanged.
                AceLogger.WriteError("error loading xml definitions file '{0}': {1}", fileName, ex.Message);
                return (false);
            }
        }
    }
}
