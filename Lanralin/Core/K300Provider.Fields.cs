/*
 * Loads field definitions from an XML file into K300Field objects and serves them by symbol or by
 * TAFeedField value. Initialize reads the file and hands it to Init, which walks the root
 * element's child elements. Init skips elements whose symbol is missing, unrecognized or already
 * loaded, and fills each remaining field from its attributes, using defaults where attributes are
 * absent. The field dictionary is static, so every manager instance reads and fills the same set,
 * while the initialized flag belongs to each instance.
 */
using System;
using System.Xml;
using System.Collections.Generic;

using FensaVio;
using Lanralin.Core.K300;

namespace Lanralin.Core
{
	/// <summary>
	/// This class represents a single K300 fields item
	/// </summary>
	internal class K300Field : FieldInfo
	{
		private int m_InternalNumber;
		private string m_Upd = string.Empty;
		private bool m_Calculated;
		private double m_Multiplier = 1.0;
		// subfields
		private string m_DependsOn;
		private bool m_CopyToArbitrageItems;

		internal K300Field(string symbol, string internal_symbol, string name, Type dataType,
			FieldCategory category, string upd, bool calculated, double multi) :
			base(symbol, null, name, null, null, dataType, null)
		{
			m_Upd = upd;
			m_Calculated = calculated;

			// A symbol that is not an integer gives 0; Init passes String.Empty, so every field it
			// creates has InternalNumber 0.
			if (!Int32.TryParse(internal_symbol, out m_InternalNumber))
				m_InternalNumber = 0;

			m_Multiplier = multi;
		}

		public int InternalNumber
		{
			get { return m_InternalNumber; }
		}

		public string Upd
		{
			get { return m_Upd; }
		}

		public bool Calculated
		{
			get { return m_Calculated; }
			set { m_Calculated = value; }
		}

		public double Multiplier
		{
			get { return m_Multiplier; }
			set { m_Multiplier = value; }
		}

		public string DependsOn
		{
			get { return m_DependsOn; }
			set { m_DependsOn = value; }
		}

		public bool CopyToArbitrageItems
		{
			get { return m_CopyToArbitrageItems; }
			set { m_CopyToArbitrageItems = value; }
		}
	}

	internal class K300FieldsManager
	{
		private string m_FieldsFileName;
		private bool m_Initialized;

		public K300FieldsManager(string fields_filename)
		{
			m_FieldsFileName = fields_filename;
		}

		/// <summary>
		/// After a successful load this returns true without rereading the file; a failed load
		/// leaves the flag false, so a later call tries again.
		/// </summary>
		public bool Initialize()
		{
			if(m_Initialized)
				return true;

			XmlDocument doc = FensaVio.Misc.ReadFromFile(m_FieldsFileName, false);
			if(null == doc)
			{
				AceLogger.WriteError("K300FieldsManager: failed to load fields from {0}", m_FieldsFileName);
				return false;
			}

			Init(doc);

			m_Initialized = true;

			return true;
		}

		// reader
		protected void Init(XmlDocument doc)
		{
			if(null == doc.DocumentElement)
				return;

			XmlNodeList lst = doc.DocumentElement.ChildNodes;

			foreach(XmlNode node in lst)
			{
				XmlElement el = node as XmlElement;
				if(null == el)
					continue;

				string sym = el.GetAttribute("Symbol");
				if(String.IsNullOrEmpty(sym))
				{
					AceLogger.WriteError("K300FieldsManager: Loading {0}, Symbol missing for a field - field ignored", m_FieldsFileName);
					continue;
				}

				// Lowercased before lookup; GetField(string) lowercases the same way, so lookups
				// by string ignore case.
				sym = sym.ToLower();
				TAFeedField ff = K300Provider.GetTAFeedField(sym);

				if(TAFeedField.Unknown == ff) // not recognized
				{
					AceLogger.WriteError("K300FieldsManager: Field '{0}' is unknown - will be ignored", sym);
					continue;
				}

				// just to make sure
				if(m_FieldsDictionary.ContainsKey(ff))
				{
					AceLogger.WriteError("K300FieldsManager: Field '{0}' is not unique, last one ignored", sym);
					continue;
				}

				// must be unique, go
				string caption = el.GetAttribute("Caption");

				// category
				string scat = el.GetAttribute("Category");
				FieldCategory cat = FieldCategory.None;
				// If parsing fails, Enum.TryParse sets cat to the enum's zero value, replacing the
				// None assigned above; the same holds for StanceType and AggFunc below.
				Enum.TryParse<FieldCategory>(scat, out cat);

				// upd
				string upd = el.GetAttribute("Upd");
				if(null == upd)
					upd = string.Empty;

				// calculated
				string scalc = el.GetAttribute("Calculated");
				bool calculated = false;
				if(!String.IsNullOrEmpty(scalc))
					Boolean.TryParse(scalc, out calculated);

				// type
				string stype = el.GetAttribute("DataType");
				// Type.GetType returns null for an empty or unknown name; the numeric test below
				// treats null as numeric.
				Type dataType = Type.GetType(stype);

				// header
				string header = el.GetAttribute("Header");

				// width
				string w = el.GetAttribute("Width");
				int width;
				if(!Int32.TryParse(w, out width))
					width = 0;

				// stance
				StanceType stanceType = StanceType.None;
				Enum.TryParse<StanceType>(el.GetAttribute("StanceType"), out stanceType);
				string cmp = el.GetAttribute("CompareField");
				Stance stance = new Stance(stanceType, cmp);

				// format
				Formatter fmt = new Formatter(el.GetAttribute("Format"));
				// An empty Format attribute falls back to the default formatter for the data type.
				if(String.IsNullOrEmpty(fmt.FormatString))
					fmt = Formatter.GetDefault(dataType);

				// aggfunc
				AggFunc func = AggFunc.None;
				Enum.TryParse<AggFunc>(el.GetAttribute("AggFunc"), out func);

				// RTL
				string srtl = el.GetAttribute("RTL");
				bool numeric = (typeof(string) != dataType) && (typeof(DateTime) != dataType);
				bool rtl = false;
				// rtl is true only when RTL is absent and the type is string or DateTime:
				// "System.String" gives true, while "System.Double" or an unknown type gives
				// false.
				if(String.IsNullOrEmpty(srtl))
					rtl = !numeric;

				// align
				string salign = el.GetAttribute("Align");
				FieldAlignment align = FieldAlignment.Center; // default

				// K300 fields may have Source
				string src = el.GetAttribute("Source");

				double multiplier = 1.0;
				string mult = el.GetAttribute("Multiplier");
				// A missing value keeps 1.0; an unparsable one such as "abc" makes TryParse write
				// 0, so it is reset to 1.0. Parsing uses the current culture.
				if(!String.IsNullOrEmpty(mult) && !Double.TryParse(mult, out multiplier))
					multiplier = 1.0;

				// add field
				K300Field f = new K300Field(sym, String.Empty, caption, dataType, cat, upd, calculated, multiplier);
				f.Source = src;
				f.IsInternal = (FieldCategory.Internal == cat);
				f.Header = header;
				f.Width = width;
				f.Stance = stance;
				f.Formatter = fmt;
				f.AggFunc = func;
				f.RightToLeft = rtl;
				f.Align = align;

				// Keyed by the TAFeedField value, not the symbol string.
				m_FieldsDictionary.Add(ff, f);
			}

			Logger.WriteInfo("Done loading fields. {0} found.", m_FieldsDictionary.Keys.Count);
		}

		/// <summary>
		/// Static, so all manager instances share one set of fields.
		/// </summary>
		private static Dictionary<TAFeedField, K300Field> m_FieldsDictionary = new Dictionary<TAFeedField, K300Field>();

		public K300Field GetField(string fid)
		{
			// A null fid throws here, because ToLower is called on it.
			TAFeedField ff = K300Provider.GetTAFeedField(fid.ToLower());

			return GetField(ff);
		}

		public K300Field GetField(TAFeedField ff)
		{
			// Returns null for Unknown or for a field that was never loaded.
			if(TAFeedField.Unknown == ff)
				return null;

			if(m_FieldsDictionary.ContainsKey(ff))
				return m_FieldsDictionary[ff];

			return null;
		}

		public FieldInfoList GetFields()
		{
			// Builds a new list on each call, so callers can change the list without altering the
			// dictionary.
			FieldInfoList lst = new FieldInfoList();
			lst.AddRange(m_FieldsDictionary.Values);

			return lst;
		}

		public int Count
		{
			get { return m_FieldsDictionary.Count; }
		}
	}
} // Lanralin.Core
