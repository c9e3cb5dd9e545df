using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lanralin.SpreadSheet;

namespace Lanralin.Core.SpreadSheet
{
    /// <summary>
    /// A user-defined fields workbook: its NEWFIELD cells define fields (in the namespace its
    /// ACEENV cell names), calculated on the sheet with the requested item and context active.
    /// Results are kept per context and item. With the cache timeout (ACEENV) 0 a field is
    /// calculated at every request; below 0 at a request when the result is older than that many
    /// seconds; above 0 the request gets the result at hand (NotInCache before the first) and an
    /// older one is calculated again on UDFCalcManager's thread, no sooner than the minimum calc
    /// interval (or the last calc time times CalcTimeMult) after the last.
    /// </summary>
    public class UDFWorkbook : Workbook
    {
        private class Result
        {
            public Dictionary<string, object> Values = new Dictionary<string, object>();
            public DateTime CalcTime;
            public long CalcMs;
            public bool Nic;
        }

        private SpreadFuncsExecuter4Calc m_Calc;
        private Dictionary<string, Result> m_Results = new Dictionary<string, Result>();
        private object m_CalcLock = new object();

        public UDFWorkbook(ICoreServer coreServ, string userId)
            : this(new SpreadFuncsExecuter4Calc(coreServ, userId), userId)
        { }

        private UDFWorkbook(SpreadFuncsExecuter4Calc calc, string userId) : base(calc)
        {
            m_Calc = calc;
            UserId = userId;
        }

        public string UserId { get; private set; }

        /// <summary>
        /// The user and the file name: the workbook's key in the calc queue and the statistics.
        /// </summary>
        public string FullSymbol
        {
            get { return UserId + "/" + Path.GetFileName(LoadedFileName); }
        }

        public UDFieldsGroup FieldsGroup
        {
            get { return m_Calc.UDFieldsGroup; }
        }

        /// <summary>
        /// Loads the file and calculates it once to register its fields; false when it does not
        /// load or defines no field.
        /// </summary>
        public bool Open(string fileName)
        {
            if (!LoadFromFile(fileName))
                return false;
            lock (m_CalcLock)
            {
                SetActiveItem(Item.Empty);
                RecalculateSheets();
            }
            return FieldsGroup.IsActive;
        }

        /// <summary>
        /// The field's value for the item in the context.
        /// </summary>
        public object GetData(Context context, Item item, Field field)
        {
            UDFieldsGroup group = FieldsGroup;
            if (!group.FieldsBySymbol.ContainsKey(field.Symbol))
                return CoreResult.NotFound;
            if (group.IsParamLess)
                item = Item.Empty;

            Result r;
            lock (m_Results)
                m_Results.TryGetValue(Key(context, item), out r);
            double age = r == null ? double.MaxValue : (DateTime.Now - r.CalcTime).TotalSeconds;
            if (group.ForceAsyncCalc)
            {
                if (age > group.CacheTimeout)
                {
                    DateTime due = r == null ? DateTime.Now
                        : r.CalcTime.AddMilliseconds(Math.Max(group.MinCalcInterval * 1000.0, r.CalcMs * group.CalcTimeMult));
                    UDFCalcManager.AddToQueue(context, item, this, due);
                }
                if (r == null)
                    return CoreResult.NotInCache;
                UDFCalcManager.AddStaleStats(field.Symbol, (long)((age - group.CacheTimeout) * 1000));
            }
            else if (r == null || age >= -group.CacheTimeout)
            {
                r = Calculate(context, item);
            }

            object v;
            if (r.Nic && group.NicIfAny)
                return CoreResult.NotInCache;
            return r.Values.TryGetValue(field.Symbol, out v) && v != null ? v : CoreResult.NotAvailable;
        }

        /// <summary>
        /// Calculates for the item now (the calc queue's call).
        /// </summary>
        public void OnCalculate(Context context, Item item)
        {
            Calculate(context, item);
        }

        /// <summary>
        /// Drops the results, so the next requests calculate again.
        /// </summary>
        public void ClearResults()
        {
            lock (m_Results)
                m_Results.Clear();
        }

        public int ResultsCount
        {
            get { lock (m_Results) return m_Results.Count; }
        }

        private static string Key(Context context, Item item)
        {
            return (context == null ? "" : context.Symbol) + "|" + item.FullSymbol;
        }

        private Result Calculate(Context context, Item item)
        {
            var r = new Result();
            Stopwatch sw = Stopwatch.StartNew();
            lock (m_CalcLock)
            {
                SetActiveItem(item);
                SetActiveContext(context);
                FieldsGroup.ClearData();
                RecalculateSheets();
                r.Nic = m_Calc.NICsCount > 0;
                foreach (string symbol in FieldsGroup.FieldsBySymbol.Keys.ToList())
                {
                    object v;
                    if (FieldsGroup.TryGetDataValue(symbol, out v))
                        r.Values[symbol] = v;
                }
            }
            r.CalcMs = sw.ElapsedMilliseconds;
            r.CalcTime = DateTime.Now;
            UDFCalcManager.AddCalcTimeStats(FullSymbol, r.CalcMs);
            lock (m_Results)
                m_Results[Key(context, item)] = r;
            return r;
        }
    }
}
