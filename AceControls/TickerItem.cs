using System;
using System.Collections.Generic;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Represents a metric item on the <see cref="AceTicker"/> control.
	/// </summary>
	public class TickerItem : TickerItemBase
	{
		Item m_Item = null;
		Dictionary<string, string> m_Values = null;
		Dictionary<string, string> m_Stances = null;
		string m_Name = String.Empty;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="item"></param>
		public TickerItem(Item item)
		{
			// item is stored as given; Name later reads its Symbol, so a null item throws there
			// when no "name" value is set.
			m_Item = item;
			m_Values = new Dictionary<string, string>();
			m_Stances = new Dictionary<string, string>();
		}

		/// <summary>
		/// Get the <see cref="Item"/> the item is built from.
		/// </summary>
		public Item Item
		{
			get { return m_Item; }
			internal set { m_Item = value; }
		}
		/// <summary>
		/// Get the list of data values.
		/// </summary>
		public Dictionary<string, string> Values
		{
			get { return m_Values; }
			set { m_Values = value; }
		}
		/// <summary>
		/// Get the list of stance values.
		/// </summary>
		public Dictionary<string, string> Stances
		{
			get { return m_Stances; }
			set { m_Stances = value; }
		}
		/// <summary>
		/// Get the Item display name of the data item.
		/// </summary>
		public string Name
		{
			get
			{
				// Values is locked on the dictionary instance; assigning a new dictionary through
				// the setter means later callers lock a different object than earlier ones.
				lock (m_Values)
				{
					string strname = "name";
					// A "name" field overrides the symbol; once set, m_Name keeps the last value
					// even if the field is later removed.
					if (m_Values.ContainsKey(strname)) m_Name = m_Values[strname];

					if (String.IsNullOrEmpty(m_Name))
						m_Name = m_Item.Symbol;
				}

				return m_Name;
			}
		}

		/// <summary>
		/// Gets the cell value of specified field.
		/// </summary>
		/// <param name="f"></param>
		/// <returns></returns>
		public string Value(string f)
		{
			lock (m_Values)
			{
				if (!m_Values.ContainsKey(f))
					return null;

				string val = m_Values[f];

				if (val == null)
				{
					// A field present with a null value reads as "N/A", except the two time
					// fields, which fall back to this item's update time, e.g. "14:05:09".
					if (f == "lasttradetime" || f == "updatetime") return UpdTime.ToString("HH:mm:ss");

					return "N/A";
				}

				return val;
			}
		}
		/// <summary>
		/// Gets the stance instance for the specified field. If the stance is not specified - returns the 'None' stance.
		/// </summary>
		/// <param name="f">Field to get</param>
		/// <returns>Stance</returns>
		public string Stance(string f)
		{
			string stance = "None";

			// TryGetValue sets stance to null on a miss, so the fallback must be reassigned here.
			if (!m_Stances.TryGetValue(f, out stance))
				stance = "None";

			return stance;
		}

		/// <summary>
		/// Sets the value of specified data field.
		/// </summary>
		/// <param name="f">field name</param>
		/// <param name="v">field value</param>
		public void SetValue(string f, string v)
		{
			lock (m_Values)
			{
				m_Values[f] = v;
			}
		}
		/// <summary>
		/// Sets the stance value for the specified data field.
		/// </summary>
		/// <param name="f">field name</param>
		/// <param name="s">stance instance</param>
		public void SetStance(string f, string s)
		{
			// Stances is not locked, unlike Values.
			m_Stances[f] = s;
		}

		//internal methods
		internal void UpdateFrom(TickerItem from)
		{
			// Only fields present in from are copied; existing fields not in from keep their
			// values. Stances are copied only for fields that have a value.
			foreach (string name in from.Values.Keys)
			{
				SetValue(name, from.Values[name]);
				if (from.Stances.ContainsKey(name)) SetStance(name, from.Stances[name]);
			}
		}
	}
}
