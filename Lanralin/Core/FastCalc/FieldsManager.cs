/*
 * Loads field definitions from an XML file into a symbol-keyed dictionary and answers lookups from
 * it. Initialize calls LoadFields, which turns each child element of the root into a FastField via
 * CreateFieldInfo. The new dictionary is swapped in only when the file loaded. GetFieldInfo and
 * GetFields read the dictionary, so a successful Initialize must come first, or they hit a null
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using FensaVio;

namespace Lanralin.Core.FastCalc
{
    internal class FieldsManager
    {
        string m_FileName = "FastFields.ace";
        private Dictionary<string, FieldInfo> m_FieldsDictionary;

        internal class FastField : FieldInfo
        {
            private double m_Multiplier = 1;

            internal FastField(string symbol, string name)
                : base(symbol, name)
            { }


            internal double Multiplier
            {
                get { return m_Multiplier; }
                set { m_Multiplier = value; }
            }

        }

        internal bool Initialize()
        {
            Dictionary<string, FieldInfo> newDict = LoadFields();
            if (newDict == null)
                return false;

            // Replacing the dictionary only after a successful load keeps any previously loaded
            // fields in use when a reload fails.
            m_FieldsDictionary = newDict;
            Logger.WriteInfo("FastCalc: Loaded {0} fields from {1} OK", newDict.Keys.Count, m_FileName);
            return true;
        }

        internal FieldInfo GetFieldInfo(string symbol)
        {
            FieldInfo fi;

            // The symbol is lowercased before lookup. An unknown symbol yields null rather than
            // throwing.
            if (m_FieldsDictionary.TryGetValue(Ext.FastToLower(symbol), out fi))
                return fi;

            return null;
        }

        internal FieldInfoList GetFields()
        {
            // A fresh list is built on each call, so callers can change it without touching the
            // dictionary.
            FieldInfoList list = new FieldInfoList();
            list.AddRange(m_FieldsDictionary.Values);
            return list;
        }

        private FieldInfo CreateFieldInfo(XmlElement el)
        {
            string symbol = el.GetAttribute("Symbol");
            if (string.IsNullOrEmpty(symbol))
            {
                // Returning null makes LoadFields skip this element without aborting the whole
                // file.
                AceLogger.WriteError("FastCalc: Loading {0}, Symbol missing for a field - field ignored", m_FileName);
                return null;
            }

            string name = el.GetAttribute("Caption");

            string category = el.GetAttribute("Category");
            FieldCategory cat = FieldCategory.Standard;
            Enum.TryParse<FieldCategory>(category, out cat);

            string dataTypeS = el.GetAttribute("DataType");
            // The single-argument Type.GetType returns null for a name it cannot resolve. In that
            // case the field gets a null DataType.
            Type dataType = Type.GetType(dataTypeS);

            string header = el.GetAttribute("Header");

            string widthS = el.GetAttribute("Width");
            int width;
            if (!int.TryParse(widthS, out width))
                width = 0;

            StanceType st = StanceType.None;
            Enum.TryParse<StanceType>(el.GetAttribute("StanceType"), out st);
            Stance stance = new Stance(st, el.GetAttribute("CompareField"));

            Formatter fmt = new Formatter(el.GetAttribute("Format"));
            // An element without a usable format falls back to the formatter chosen for its data
            // type.
            if (string.IsNullOrEmpty(fmt.FormatString))
                fmt = Formatter.GetDefault(dataType);

            AggFunc agg = AggFunc.None;
            Enum.TryParse<AggFunc>(el.GetAttribute("AggFunc"), out agg);

            string rtl = el.GetAttribute("RTL");
            // Anything other than string or DateTime, including an unresolved null type, counts as
            // a number here.
            bool isNumber = dataType != typeof(string) && dataType != typeof(DateTime);
            bool rightToLeft = false;
            // Only an absent or empty RTL attribute sets the direction: a string field gets true
            // and a double field false. Any non-empty RTL value leaves it false.
            if (string.IsNullOrEmpty(rtl))
                rightToLeft = !isNumber;

            FieldAlignment alignment = FieldAlignment.Right;

            double multiplier = 1;
            string multi = el.GetAttribute("Multiplier");
            // Without the attribute the multiplier stays 1. A value that double.TryParse rejects,
            // such as "x", sets it to 0. Parsing follows the current culture.
            if (!string.IsNullOrEmpty(multi))
                double.TryParse(multi, out multiplier);

            FastField info = new FastField(symbol, name);

            info.NameSpace = string.Empty;
            info.Header = header;
            info.Source = string.Empty;
            info.DataType = dataType;
            info.Formatter = fmt;
            info.Multiplier = multiplier;
            info.AggFunc = agg;
            info.Width = width;
            info.Stance = stance;
            info.RightToLeft = rightToLeft;
            info.Align = alignment;
            // Fields in the Logical category are flagged internal. Every other category leaves the
            // flag false.
            info.IsInternal = cat == FieldCategory.Logical;

            return info;
        }

        private Dictionary<string, FieldInfo> LoadFields()
        {
            Dictionary<string, FieldInfo> newDict = new Dictionary<string, FieldInfo>();

            XmlDocument doc = FensaVio.Misc.ReadFromFile(m_FileName, false);

            if (doc == null || doc.DocumentElement == null)
            {
                AceLogger.WriteError("FastCalc: failed to load fields from {0}", m_FileName);
                return null;
            }

            foreach (XmlNode iNode in doc.DocumentElement.ChildNodes)
            {
                // Comments, text and other non-element children of the root are skipped.
                XmlElement iElement = iNode as XmlElement;
                if (iElement == null)
                    continue;

                FieldInfo fieldInfo = CreateFieldInfo(iElement);
                if (fieldInfo == null)
                    continue;

                // Keys are compared case-sensitively by the default comparer. The first definition
                // of a symbol wins, and each later duplicate is logged and dropped.
                if (newDict.ContainsKey(fieldInfo.Symbol))
                    AceLogger.WriteError("FastCalc: Field {0} already defined in {1}", fieldInfo.Symbol, m_FileName);
                else
                    newDict.Add(fieldInfo.Symbol, fieldInfo);
            }
            return newDict;

        }

    }
}
