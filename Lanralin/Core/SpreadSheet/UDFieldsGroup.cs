/*
 * Keeps a registry of user-defined fields placed on spreadsheet cells, indexed both by cell and by
 * symbol, plus a lock-guarded cache of their current values. Register checks a new field against
 * the registered fields for conflicts. On a conflict it records an error for the cell; otherwise
 * it stores the field in both indexes and returns a placeholder display value. IsRegistered looks
 * a field up by symbol and returns the same placeholder. SetValue, TryGetDataValue, ClearData and
 * ClearAll share the value cache and all lock on that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin.Core.SpreadSheet
{
    public class UDFieldsGroup
    {
        /// <summary>
        /// Error text per cell, written when registration is refused.
        /// </summary>
        Dictionary<Lanralin.SpreadSheet.CellLocation, string> m_ErrorByCells = new Dictionary<Lanralin.SpreadSheet.CellLocation, string>();

        string m_NameSpace;

        // 0 for immediate response, >0sec for async+cache
        int m_CacheTimeout = -60;
        int m_CalcTimeMult = 5;
        int m_MinCalcInterval;
        int m_MaxCalcInterval;
        double m_QueueFactor = 1;
        bool m_IsParamLess;
        bool m_NicIfAny = true;
        Cluster m_Cluster;
        Dictionary<Lanralin.SpreadSheet.CellLocation, FieldInfo> m_FieldsByCell = new Dictionary<Lanralin.SpreadSheet.CellLocation, FieldInfo>();
        Dictionary<string, FieldInfo> m_FieldsBySymbol = new Dictionary<string, FieldInfo>();
        HashSet<string> m_IgnoreFields = new HashSet<string>();

		public UDFieldsGroup() { 
			// The maximum interval is read from app config, with 0 passed as the fallback.
			m_MaxCalcInterval = FensaVio.Misc.GetAppConfigInt(UDFCalcManager.m_ConfigSection, "UDFMaxCalcInterval", 0);
		}
        // public variables
        public bool IsActive { get { return m_FieldsByCell.Count > 0; } }
        public Dictionary<Lanralin.SpreadSheet.CellLocation, FieldInfo> FieldsByCell { get { return m_FieldsByCell; } }
        public Dictionary<string, FieldInfo> FieldsBySymbol { get { return m_FieldsBySymbol; } }

        public bool IgnoreFieldInfo(string symbol) { return m_IgnoreFields.Contains(symbol); }

        public string NameSpace { get { return m_NameSpace; } set { 
	        if (m_NameSpace == value) return; m_NameSpace = value; } }

        /// <summary>
        /// With the default of -60, neither ForceImmediateCalc nor ForceAsyncCalc is true.
        /// </summary>
        public int CacheTimeout { get { return m_CacheTimeout; } internal set { m_CacheTimeout = value; } }
        public bool ForceImmediateCalc { get { return m_CacheTimeout == 0; } }
        public bool ForceAsyncCalc { get { return m_CacheTimeout > 0; } }
        public int MinCalcInterval { get { return m_MinCalcInterval; } internal set { m_MinCalcInterval = value; } }
        public int MaxCalcInterval { get { return m_MaxCalcInterval; } internal set { m_MaxCalcInterval = value; } }
        public int CalcTimeMult { get { return m_CalcTimeMult; } set { m_CalcTimeMult = value; } }
        public double QueueFactor { get { return m_QueueFactor; } internal set { m_QueueFactor = value; } }
        public bool IsParamLess { get { return m_IsParamLess; } internal set { m_IsParamLess = value; } }
        public bool NicIfAny { get { return m_NicIfAny; } internal set { m_NicIfAny = value; } }

        public Cluster Cluster { get { return m_Cluster; } set { m_Cluster = value; } }
        public bool IsEnvRegistered { get { return m_IsEnvRegistered; } internal set { m_IsEnvRegistered = value; } }

        // public methods
        public bool IsRegistered(object id, out object defaultValue)
        {
            defaultValue = null;
            FieldInfo fi;
            // A symbol mapped to a null entry counts as unregistered, and defaultValue stays null.
            if (!m_FieldsBySymbol.TryGetValue(id as string, out fi) || fi == null)
                return false;
            defaultValue = GetDefaultValue(fi);
            return true;
        }
        public object Register(Lanralin.SpreadSheet.CellLocation cell, params object[] args)
        {
            // args[0] must be the FieldInfo; an optional args[1] of true also puts the symbol in
            // the ignore set.
            var fldInfo = args[0] as FieldInfo;
            if (ConflictsWithExisting(fldInfo, cell))
            {
                var errMsg = "שדה זה מתנגש עם שדה אחר בגליון";
                // On a conflict the cell's existing mapping, if any, is left as it was, and the
                // error text is returned in place of a value.
                m_ErrorByCells[cell] = errMsg;
                return errMsg;
            }
            // Registering an existing cell or symbol overwrites that key's entry in each index.
            m_FieldsByCell[cell] = fldInfo;
            m_FieldsBySymbol[fldInfo.Symbol] = fldInfo;
            if (args.Length > 1 && args[1] is bool && (bool)args[1])
                m_IgnoreFields.Add(fldInfo.Symbol);
            return GetDefaultValue(fldInfo);
        }
        private object GetDefaultValue(FieldInfo fldInfo)
        {
            // The placeholder is the word in the first argument followed by the field name in
            // single quotes; a field named Total gives that word then 'Total'.
            return string.Format("{0} '{1}'", "שדה", fldInfo.Name);
        }
        public bool ConflictsWithExisting(FieldInfo field, Lanralin.SpreadSheet.CellLocation cellPos)
        {
            FieldInfo fieldInCell;
            // With no real cell, or a cell that holds no field yet, the new field is checked
            // against every registered field.
            if (cellPos.Equals(Lanralin.SpreadSheet.CellLocation.None))
                return ConflictsWithExisting(field);
			if (!m_FieldsByCell.TryGetValue(cellPos, out fieldInCell))
				return ConflictsWithExisting(field);
            // Otherwise the field already at this cell is skipped, so re-registering a cell does
            // not conflict with its own earlier field.
            return m_FieldsBySymbol.Values.AsQueryable().Any(f => f.Conflicts(field) && f != fieldInCell);
        }
        public bool ConflictsWithExisting(FieldInfo field)
        {
            return m_FieldsBySymbol.Values.AsQueryable().Any(f => f.Conflicts(field));
        }
        public void SetValue(string symbol, object val)
        {
            // Locking on the cache dictionary serializes writers with readers and with the clear
            // methods.
            lock(m_FieldsValueCache) m_FieldsValueCache[symbol] = val; 
        }
        public bool TryGetDataValue(string symbol, out object value)
        {
            lock (m_FieldsValueCache) return m_FieldsValueCache.TryGetValue(symbol, out value);
        }
        Dictionary<string, object> m_FieldsValueCache = new Dictionary<string, object>();
        bool m_IsEnvRegistered;

        public void ClearData()
        {
            if (m_FieldsValueCache != null) lock (m_FieldsValueCache) m_FieldsValueCache.Clear();
        }
        public void ClearAll()
        {
            ClearData();
            // Both field indexes are emptied while holding the cache lock as well.
            lock (m_FieldsValueCache)
            {
                if (m_FieldsByCell != null) m_FieldsByCell.Clear();
                if (m_FieldsBySymbol != null) m_FieldsBySymbol.Clear();
                if (m_FieldsValueCache != null) m_FieldsValueCache.Clear();
            }
        }
    }
}
