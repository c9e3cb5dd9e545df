/*
 * Field definition that adds to FieldInfo the numeric internal code, update kind, source,
 * multiplier and flags read from the fields file. It also holds rules for which items the field
 * applies to. ProcessItemTypes turns a comma-separated rule string into included and excluded item
 * codes and type masks, and IsWithItem tests an item against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin;
using Lanralin.Core;
using FensaVio;

namespace Solvelin.Ace.M2k
{
	public class M2kField : FieldInfo
	{
		public M2kField(string symbol, string internal_symbol, string name,
			Type dataType, FieldCategory category,
			string upd, bool calculated, double multi)
			: base(symbol, null, name, null, null, dataType, null)
		{
			m_Upd = upd;
			m_Calculated = calculated;
			// A non-numeric internal symbol gives InternalNumber 0, which GetM2kDayFields skips.
			if (!int.TryParse(internal_symbol, out m_InternalNumber))
			{
				m_InternalNumber = 0;
			}
			m_Multiplier = multi;
		}

		private int m_InternalNumber;
		public int InternalNumber => m_InternalNumber;

		private ItemType m_IncTypeMask;
		private ItemType m_ExcTypeMask;
		private HashSet<string> m_IncCodes = new HashSet<string>();
		private HashSet<string> m_ExcCodes = new HashSet<string>();

		/// <summary>
		/// Each call replaces the earlier rules. Numeric entries are item codes, other entries are
		/// ItemType names matched case-insensitively, and a leading "-" marks an exclusion. For
		/// example, "Future, 1234, -Option, -567" includes type Future and code 1234 and excludes
		/// type Option and code 567. Entries that are neither are ignored.
		/// </summary>
		internal void ProcessItemTypes(string itypes)
		{
			this.m_ExcCodes.Clear();
			this.m_ExcTypeMask = ItemType.Unknown;
			this.m_IncCodes.Clear();
			this.m_IncTypeMask = ItemType.Unknown;
			if (itypes == null)
			{
				return;
			}
			else
			{
				string[] unparsedSymbols = itypes.Split(new char[]
				{
					','
				});
				foreach (string symbol in unparsedSymbols)
				{
					string s = symbol.Trim();
					if (!string.IsNullOrEmpty(s))
					{
						int k = 0;
						if (s.StartsWith("-"))
						{
							s = s.Remove(0, 1);
							if (int.TryParse(s, out k))
							{
								this.m_ExcCodes.Add(s);
							}
							else if (Enum.TryParse<ItemType>(s, true, out ItemType mask2))
							{
								this.m_ExcTypeMask |= mask2;
							}
						}
						else if (int.TryParse(s, out k))
						{
							this.m_IncCodes.Add(s);
						}
						else if (Enum.TryParse<ItemType>(s, true, out ItemType mask))
						{
							this.m_IncTypeMask |= mask;
						}
					}
				}
				return;
			}
		}

		/// <summary>
		/// Precedence: an excluded code always loses. With no include rules, everything not of an
		/// excluded type passes. Then an included code, then an excluded type, then an included type.
		/// </summary>
		public bool IsWithItem(ItemInfo it)
		{
			if (this.m_ExcCodes.Contains(it.Symbol))
			{
				return false;
			}
			// An exclude-only list (for example "-Option") returns here, after checking its type
			// exclusions; the masks start at Unknown, so that bit stands for no type here.
			if (this.m_IncCodes.Count == 0 && this.m_IncTypeMask == ItemType.Unknown)
			{
				return (this.m_ExcTypeMask & ~ItemType.Unknown & it.ItemType) == ItemType.None;
			}
			if (this.m_IncCodes.Contains(it.Symbol))
			{
				return true;
			}
			if ((this.m_ExcTypeMask & it.ItemType) != ItemType.Unknown)
			{
				return false;
			}
			if ((this.m_IncTypeMask & it.ItemType) != ItemType.Unknown)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// GetM2kDayFields compares this to "Day" exactly.
		/// </summary>
		private string m_Upd = string.Empty;
		public string Upd { get { return m_Upd; } }

		/// <summary>
		/// A non-empty source keeps the field out of GetM2kDayFields and is collected by
		/// M2kFieldsManagerCSV.
		/// </summary>
		private string m_Source;
		public string Source
		{
			get { return m_Source; }
			set { m_Source = value; }
		}

		private bool m_Calculated;
		public bool Calculated
		{
			get { return m_Calculated; }
			set { m_Calculated = value; }
		}

		/// <summary>
		/// The 1.0 initializer is overwritten by the constructor's multi argument.
		/// </summary>
		private double m_Multiplier = 1.0;
		public double Multiplier
		{
			get => m_Multiplier;
			set => m_Multiplier = value;
		}

		private string m_DependsOn;
		public string DependsOn
		{
			get { return m_DependsOn; }
			set { m_DependsOn = value; }
		}

			private bool m_CopyToArbitrageItems;
			public bool CopyToArbitrageItems
			{
				get { return m_CopyToArbitrageItems; }
				set { m_CopyToArbitrageItems = value; }
		}

	}
}
