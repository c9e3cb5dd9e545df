/*
 * Keeps an in-memory table of values keyed by item id and then by field symbol, written by SetData
 * and read by GetData. It saves and loads that table through DataDumper, using m2kdata.bin in the
 * user's tdump folder. SetData converts each value to the field's declared type and creates rows
 * on first use. Writers lock the table and then the row, and LoadFromFile builds a complete new
 * table before swapping the reference under the lock. The inSave flag set by SaveToFile lets
 * GetData skip the table lock and makes an overlapping save return at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Solvelin.Ace;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.M2k
{
	public class M2kDataTable
    {
		/// <summary>
		/// Replaced as a whole by LoadFromFile, so anyone still holding the previous reference
		/// keeps seeing the previous rows.
		/// </summary>
		private Dictionary<string, Dictionary<string, object>> m_BigMasterTable
			= new Dictionary<string, Dictionary<string, object>>();

		public DateTime LastSaved
		{
			get { return m_LastSaved; }
		}

		public Dictionary<string, Dictionary<string, object>> BigMasterTable
		{
			get {return m_BigMasterTable; }
		}

		private DateTime m_LastSaved = DateTime.MinValue;
		private bool inSave;
		private int m_PrevCellsCount;
		private DateTime m_CellsCountCalcTime = DateTime.MinValue;

		public void SaveToFile()
		{
			string folder = AceFile.Instance.CreateUserFolder(null, "tdump");
			if (folder == null)
			{
				AceLogger.WriteError("SaveToFile: Cannot create folder tdump");
				return;
			}

			if (inSave)
				return;

			inSave = true;
			string fname = Path.Combine(folder, "m2kdata.bin");
			Logger.WriteInfo("SaveToFile start: {0}", fname);
			var dumper = new DataDumper(m_BigMasterTable);
			string result = "failed";
			// Holding the table lock for the whole dump stops SetData from adding rows while it is
			// written. Cell writes also take the table lock, so a row does not change during the dump.
			lock (m_BigMasterTable)
			{
				if (dumper.SaveToFile(fname))
				{
					// Updated only after a successful dump; it stays MinValue until the first one.
					m_LastSaved = DateTime.Now;
					result = "done";
				}
			}
			inSave = false;
			Logger.WriteInfo("SaveToFile: " + result);
		}

		public bool LoadFromFile()
		{
			string folder = AceFile.Instance.CreateUserFolder(null, "tdump");
			if (folder == null)
			{
				AceLogger.WriteError("LoadFromFile: Cannot create folder tdump");
				return false;
			}

			string fname = Path.Combine(folder, "m2kdata.bin");
			if (!File.Exists(fname))
			{
				Logger.WriteInfo("M2kDataTable LoadFromFile. File {0} doesn't exist", fname);
				return false;
			}

			Logger.WriteInfo("Start loading M2kDataTable");
			var sw = new Stopwatch();
			sw.Start();
			// Starts with no data; ReadFromFile either fills Data or leaves it null.
			var dumper = new DataDumper(null);
			if (!dumper.ReadFromFile(fname))
				return false;

			Dictionary<string, Dictionary<string, object>> newTable = dumper.Data;
			if (newTable == null)
				return false;

			// The new table is complete before the swap, so readers get either the old table or
			// the whole new one.
			lock (m_BigMasterTable)
			{
				m_BigMasterTable = newTable;
			}
			sw.Stop();
			Logger.WriteInfo("M2kDataTable loaded from file. {0} items in {1} msec",
				newTable.Keys.Count, sw.ElapsedMilliseconds);
			return true;
		}

		public void Clear()
		{
			lock (m_BigMasterTable)
			{
				m_BigMasterTable.Clear();
			}
		}

		public object GetData(Item item, Field f)
		{
			// Null arguments yield CoreResult.InvalidParameters, whereas the string overload
			// returns null.
			if ((item == null) || (f == null))
				return CoreResult.InvalidParameters;
			return GetData(item.Symbol, f.Symbol);
		}

		public object GetData(string itemId, string fieldId)
		{
			if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(fieldId))
			{
				return null;
			}

			// Requests for "lasttrade" are answered from the "last" cell.
			if (fieldId == "lasttrade")
				fieldId = "last";

			Dictionary<string, object> cells = null;
			// During a save, the row lookup skips the table lock so it doesn't wait for the dump to finish.
			if (inSave)
			{
				if (!m_BigMasterTable.TryGetValue(itemId, out cells))
					return null;
			}
			else
			{
				lock (m_BigMasterTable)
				{
					if (!m_BigMasterTable.TryGetValue(itemId, out cells))
						return null;
				}
			}

			if (cells == null)
			{
				return null;
			}

			object v = null;
			// Same row lock as SetData's inner lock, so this read does not overlap a write to the
			// same row.
			lock (cells)
			{
				if (!cells.TryGetValue(fieldId, out v))
				{
					return null;
				}
			}
			return v;
		}

		/// <summary>
		/// Values already of exactly type t pass through; everything else goes through ToString.
		/// Failures give DateTime.MinValue, NaN for double and null for int and other types. For
		/// example, int 5 with t double becomes "5" and then 5.0, while "abc" becomes NaN.
		/// </summary>
		private object ConvertToType(Type t, object v)
		{
			if (t == null) return v;
			if (v == null) return null;
			if (v.GetType() == t)
				return v;

			string sv = v.ToString();

			if (t == typeof(DateTime))
			{
				if (string.IsNullOrEmpty(sv))
					return DateTime.MinValue;
				DateTime dt;
				if (DateTimeParser.TryParseExact(sv, out dt))
				{
					return dt;
				}
				return DateTime.MinValue;
			}

			if (t == typeof(double))
			{
				if (v is double)
					return v;
				if (string.IsNullOrEmpty(sv))
					return double.NaN;
				// double.TryParse uses the current culture, so the accepted decimal separator
				// depends on it.
				if (double.TryParse(sv, out double dd))
				{
					return dd;
				}
				return double.NaN;
			}

			if (t == typeof(int))
			{
				if (string.IsNullOrEmpty(sv))
					return null;
				if (int.TryParse(sv, out int i))
				{
					return i;
				}
				return null;
			}

			try
			{
				return Convert.ChangeType(sv, t);
			}
			catch
			{ }
			return null;
		}

		public void SetData(string itemId, M2kField f, object v)
		{
			if (f == null)
				throw new AceException("M2kDataTable SetData with null field");

			string fieldId = f.Symbol;

			// Conversion runs before any lock, so parsing does not hold up readers.
			v = ConvertToType(f.DataType, v);

			Dictionary<string, object> cells = null;
			lock (m_BigMasterTable)
			{
				// The row is created under the table lock, so two writers for a new item cannot
				// both add it.
				if (!m_BigMasterTable.TryGetValue(itemId, out cells))
				{
					cells = new Dictionary<string, object>();
					m_BigMasterTable.Add(itemId, cells);
				}

				lock (cells)
				{
					if (cells.ContainsKey(fieldId))
					{
						cells[fieldId] = v;
					}
					else
					{
						cells.Add(fieldId, v);
					}
				}
			}
		}

		/// <summary>
		/// An unknown field number is dropped silently, while the string overload throws for a null
		/// field.
		/// </summary>
		public void SetData(int seccode, int fieldnum, object v)
		{
			string itemId = seccode.ToString();
			M2kField f = M2kFieldsManager.GetField(fieldnum);
			if (f == null)
				return;
			SetData(itemId, f, v);
		}

		public int CellsCount
		{
			get
			{
				// Cached for 30 seconds: a count taken at 10:00:00 is returned unchanged until
				// after 10:00:30. The MinValue start forces a count on the first call.
				if (m_CellsCountCalcTime.AddSeconds(30) > DateTime.Now)
					return m_PrevCellsCount;

				int n = 0;
				lock (m_BigMasterTable)
				{
					foreach (var dict in m_BigMasterTable.Values)
					{
						n += dict.Count;
					}
				}
				m_PrevCellsCount = n;
				m_CellsCountCalcTime = DateTime.Now;
				return n;
			}
		}

		public int RemoveOldItems(HashSet<string> allItems)
		{
			HashSet<string> toRemove = new HashSet<string>();
			lock (m_BigMasterTable)
			{
				// Keys are gathered first and removed afterwards, because removing from a
				// Dictionary while enumerating its Keys throws.
				foreach (string item in m_BigMasterTable.Keys)
				{
					if (!allItems.Contains(item))
					{
						toRemove.Add(item);
					}
				}

				foreach (string item in toRemove)
				{
					m_BigMasterTable.Remove(item);
				}
            }
			return toRemove.Count;					
		}

		public List<string> GetAllItems()
		{
			lock (m_BigMasterTable)
			{
				// ToList copies the keys inside the lock, so the caller gets a snapshot.
				return m_BigMasterTable.Keys.ToList();
			}
		}
	}
}
