/*
 * Loads field definitions from an XML file, one element per field under the root. It builds
 * M2kField objects indexed by internal number and by lowercase symbol. The lookup tables are
 * static, so every instance and subclass fills and reads the same tables, and the static GetField
 * and GetFieldId work without an instance once Initialize has run. Subclasses override AddField to
 * collect extra data as each field is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using FensaVio;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Solvelin.Ace.M2k
{
			public class M2kFieldsManager
			{
				/// <summary>
				/// Numbers that GetFieldId has already reported missing; they are neither looked up
				/// nor logged again.
				/// </summary>
				private static HashSet<int> m_AbsentFields = new HashSet<int>();
				private string m_FieldsFileName;
				/// <summary>
				/// Prevents a second load per instance only; a second instance calling Initialize
				/// runs Init again against the shared tables and skips every symbol as already
				/// present.
				/// </summary>
				private bool m_Initialized;

				public M2kFieldsManager(string fields_filename)
				{
					m_FieldsFileName = fields_filename;
				}

				public bool Initialize()
				{
					if (m_Initialized)
						return true;

				XmlDocument doc = Misc.ReadFromFile(m_FieldsFileName, false);
				if (doc == null)
				{
					AceLogger.WriteError("M2kFieldsManager: failed to load fields from {0}", m_FieldsFileName);
					return false;
				}

				Init(doc);
					m_Initialized = true;
					return true;
				}

				private static Dictionary<string, int> m_SymbolToNum = new Dictionary<string, int>();
				private static Dictionary<int, M2kField> m_FieldsDictionary = new Dictionary<int, M2kField>();
				protected void Init(XmlDocument doc)
				{
					// A document without a root element adds nothing and logs nothing.
					if (doc.DocumentElement == null)
						return;

					XmlNodeList fieldNodes = doc.DocumentElement.ChildNodes;
					foreach (XmlNode node in fieldNodes)
					{
						var elem = node as XmlElement;
					// Children that are not elements, such as comments, are skipped.
					if (elem != null)
					{
						string internalSymbol = elem.GetAttribute("InternalSymbol");
						string symbol = elem.GetAttribute("Symbol");
						if (string.IsNullOrEmpty(symbol))
						{
							AceLogger.WriteError("Loading {0}, cannot find symbol for a field - field ignored", m_FieldsFileName);
							continue;
						}

						int fnum = 0;
						// Elements whose InternalSymbol is not an integer are skipped, since the
						// number is the field's key.
						if (!int.TryParse(internalSymbol, out fnum))
						{
							AceLogger.WriteError("SolvelinFieldsManager: Cannot get field number from InternalSymbol {0}", internalSymbol);
							continue;
						}

						// Symbols are stored lowercase; GetFieldNum does not lowercase its
						// argument itself.
						symbol = symbol.ToLower();

						if (m_SymbolToNum.ContainsKey(symbol))
						{
							int oldnum = m_SymbolToNum[symbol];
							AceLogger.WriteError("!!! Field with symbol {0} already exists with Id {1}. Now: {2}!!! ",
								symbol, oldnum, fnum);
							if (Debugger.IsAttached)
							{
								Debugger.Break();
							}
							continue;
						}

						// The symbol is mapped before the number check, so a field skipped for a
						// repeated number still leaves its symbol pointing at that number.
						m_SymbolToNum.Add(symbol, fnum);
						if (m_FieldsDictionary.ContainsKey(fnum))
						{
							AceLogger.WriteError("Field number {0} is not unique, num={1}", symbol, fnum);
							continue;
						}

						string itypes = elem.GetAttribute("ItemTypes");
						string name = elem.GetAttribute("Caption");
						string categoryString = elem.GetAttribute("Category");

						var category = FieldCategory.Unknown;
						// On failure Enum.TryParse sets category to the enum's default value,
						// replacing the Unknown initializer.
						Enum.TryParse(categoryString, out category);
						string upd = elem.GetAttribute("Upd");
						if (upd == null)
							upd = string.Empty;
						string calcString = elem.GetAttribute("Calculated");
						bool calculated = false;
						if (!string.IsNullOrEmpty(calcString))
						{
							bool.TryParse(calcString, out calculated);
						}
						string copyToArbitrageItemsString = elem.GetAttribute("CopyToArbitrageItems");
						bool copyToArbitrageItemsString2 = false;
						if (!string.IsNullOrEmpty(copyToArbitrageItemsString))
						{
							bool.TryParse(copyToArbitrageItemsString, out copyToArbitrageItemsString2);
						}

						string datatype = elem.GetAttribute("DataType");
						// Type.GetType needs a name it can resolve, such as System.Double;
						// otherwise dataType is null.
						var dataType = Type.GetType(datatype);
						string header = elem.GetAttribute("Header");
						string widthString = elem.GetAttribute("Width");
						int width = 0;
						if (!int.TryParse(widthString, out width))
							width = 0;

						var stypeStr = elem.GetAttribute("StanceType");
						var stype = StanceType.Unknown;
						Enum.TryParse(stypeStr, out stype);
						var stance = new Stance(stype, elem.GetAttribute("CompareField"));

						var format = new Formatter(elem.GetAttribute("Format"));
						if (string.IsNullOrEmpty(format.FormatString))
						{
							format = Formatter.GetDefault(dataType);
						}

						var aggFunc = AggFunc.Unknown;
						Enum.TryParse(elem.GetAttribute("AggFunc"), out aggFunc);

						string rtl = elem.GetAttribute("RTL");

						// numeric is true for every type except string and DateTime, null
						// included. With no RTL attribute, string and DateTime fields become
						// right-to-left; any RTL value leaves righttoleft false.
						bool numeric = dataType != typeof(string) && dataType != typeof(DateTime);
						bool righttoleft = false;
						if (string.IsNullOrEmpty(rtl))
						{
							righttoleft = !numeric;
						}

						string alignStr = elem.GetAttribute("Align");
						FieldAlignment align = FieldAlignment.TopCenter;

						string source = elem.GetAttribute("Source");

						string mult = elem.GetAttribute("Multiplier");
						double multVal = 1;
						if (!string.IsNullOrEmpty(mult))
						{
							// On a parse failure TryParse sets multVal to 0, not 1.
							double.TryParse(mult, out multVal);
						}

						var field = new M2kField(
							symbol,
							internalSymbol,
							name,
							dataType,
							category,
							upd, 
							calculated,
							multVal);

						field.ProcessItemTypes(itypes);
						field.Source = source;
						field.IsInternal = category == FieldCategory.Internal;
						field.Header = header;
						field.Width = width;
						field.Stance = stance;
						field.Formatter = format;
						field.AggFunc = aggFunc;
						field.RightToLeft = righttoleft;
						field.Align = align;

						// The arbitrage set is static and holds lowercase symbols.
						if (copyToArbitrageItemsString2)
						{
							m_CopyToArbitrageItemsFields.Add(field.Symbol);
						}

						AddField(fnum, field);
					}
					}
					Logger.WriteInfo("Done loading fields. {0} found.", m_FieldsDictionary.Keys.Count);
				}

				protected virtual void AddField(int num, M2kField field)
				{
					m_FieldsDictionary.Add(num, field);
				}

				public int GetFieldNum(string fieldid)
				{
					int itemcode = 0;
					// The alias check sees the id as returned by RemoveOldPrefix; 0 is returned
					// when no symbol matches.
					fieldid = M2kRTProvider.RemoveOldPrefix(fieldid);
					if (fieldid == "lasttrade")
						fieldid = "last";
					if (m_SymbolToNum.TryGetValue(fieldid, out itemcode))
					{
						return itemcode;
					}
					return 0;
				}

				public static M2kField GetField(int fnum)
				{
					return FieldFromCode(fnum);
				}

				public M2kField GetField(string fid)
				{
					int fnum = GetFieldNum(fid);
					if (fnum <= 0)
						return null;
					if (m_FieldsDictionary.TryGetValue(fnum, out var field))
					{
						return field;
					}
					return null;
				}
				public static string GetFieldId(int num)
				{
					if (m_AbsentFields.Contains(num))
					{
						return null;
					}

					M2kField field = FieldFromCode(num);
					if (field == null)
					{
						AceLogger.WriteError("M2kFieldsManager: Cannot find field corresponding to the symbol {0}", num);
						m_AbsentFields.Add(num);
						return null;
					}
					return field.Symbol;
				}

				protected static M2kField FieldFromCode(int n)
				{
				if (m_FieldsDictionary.TryGetValue(n, out var field))
				{
					return field;
				}
				return null;
				}

				public List<M2kField> GetCalculatedFields()
				{
					var lst = new List<M2kField>();
					foreach (M2kField f in m_FieldsDictionary.Values)
					{
						if (f.Calculated)
						{
							lst.Add(f);
						}
					}
					return lst;
				}

		public FieldInfoList GetFields()
				{
					var ret = new FieldInfoList();
					ret.AddRange(m_FieldsDictionary.Values);
					return ret;
				}

				public int GetNumFields()
				{
					return m_FieldsDictionary.Keys.Count;
				}

		/// <summary>
		/// Selects the internal numbers of fields that are not calculated, have no Source, have Upd
		/// exactly "Day" (case-sensitive) and have a number above zero.
		/// </summary>
		public List<int> GetM2kDayFields()
		{
			var lst = new List<int>();
			foreach (M2kField f in m_FieldsDictionary.Values)
			{
				if (f.Calculated)
					continue;

				if (!string.IsNullOrEmpty(f.Source))
					continue;

				if (f.Upd != "Day")
					continue;

				int fnum = f.InternalNumber;
				if (fnum > 0)
				{
					lst.Add(fnum);
				}
			}
			return lst;
		}

		private static HashSet<string> m_CopyToArbitrageItemsFields = new HashSet<string>();
		public static bool IsCopyToArbitrageItemsField(string symbol)
		{
			return m_CopyToArbitrageItemsFields.Contains(symbol);
		}
	}
}
