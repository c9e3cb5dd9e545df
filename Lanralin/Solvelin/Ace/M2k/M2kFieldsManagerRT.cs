/*
 * Field manager that records every registered field number as a real-time field and caches, per
 * security code, which of those fields apply to the item. GetFieldsForSeccode looks the item up by
 * its code and filters with M2kField.IsWithItem. Unknown codes are treated as Future items and
 * remembered in unknown. Cached lists last until ResetCache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.M2k
{
	public class M2kFieldsManagerRT : M2kFieldsManager
	{
		List<int> m_RTfields = new List<int>();
		public List<int> RTFields { get { return m_RTfields; } }

		Dictionary<int, List<int>> m_FieldsCache = new Dictionary<int, List<int>>();

		public M2kFieldsManagerRT(string filename)
			: base(filename)
		{
		}

		public List<int> GetFieldsForSeccode(int sec)
		{
			if (m_FieldsCache.TryGetValue(sec, out var f))
				return f;

			string symbol = sec.ToString();
			ItemInfo item = M2kItemsManager.Instance.GetItem(symbol);
			if (item == null)
			{
				item = new ItemInfo(symbol, symbol, ItemType.Future);
				unknown.Add(sec);
			}
			f = new List<int>(m_RTfields.Count);
			foreach (int isym in m_RTfields)
			{
				M2kField field = M2kFieldsManager.FieldFromCode(isym);
				if (field.IsWithItem(item))
				{
					f.Add(isym);
				}
			}
			// The cached list itself is returned, so every caller asking for the same code shares
			// one instance.
			m_FieldsCache.Add(sec, f);
			return f;
		}
    HashSet<int> unknown = new HashSet<int>();
		public void ResetCache()
		{
			m_FieldsCache = new Dictionary<int, List<int>>();
		}

		protected override void AddField(int num, M2kField field)
		{
			base.AddField(num, field);
			if (m_RTfields.Contains(num))
			{
				AceLogger.WriteError("AddField {0} already exists in RTfields", num);
				return;
			}
			m_RTfields.Add(num);
		}
	}
}
