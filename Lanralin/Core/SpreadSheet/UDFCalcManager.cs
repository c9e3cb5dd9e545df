/*
 * Schedules workbook calculations by due time and runs them one at a time on a single background
 * thread. AddToQueue puts a context, item and workbook triple into a time-sorted queue, and a
 * matching set rejects a triple that is already waiting. The thread started by the static
 * constructor takes the earliest entry once it is due, calls the workbook's OnCalculate outside
 * the lock, then sleeps until the next due time or until an add signals it. Nothing runs until
 * Init supplies a provider. Debug-only counters record calculation and stale times, and GetStats
 * formats them into a report.
 */
using Lanralin;
using FensaVio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lanralin.Core.SpreadSheet
{
    public static class UDFCalcManager
    {
        /// <summary>
        /// Keyed by due time, so First() is always the earliest entry. Keys must be unique, which
        /// is why AddToQueue shifts clashing times. This dictionary is also the lock for
        /// m_ItemsInQueue.
        /// </summary>
        static SortedDictionary<DateTime, QItem> m_Queue = new SortedDictionary<DateTime, QItem>();
        /// <summary>
        /// Holds the same items as m_Queue's values, so the duplicate check is a hash lookup rather
        /// than a scan.
        /// </summary>
        static HashSet<QItem> m_ItemsInQueue = new HashSet<QItem>();

        /// <summary>
        /// While this is null, CalcThread processes nothing, though items can still be queued.
        /// </summary>
        static UDFProvider m_Provider = null;
        /// <summary>
        /// Auto-reset, so each Set releases one wait of the worker thread and lets it recompute its
        /// sleep.
        /// </summary>
        static AutoResetEvent m_DoCalcEvent = new AutoResetEvent(false);
        static Random rand = new Random();

        static internal int QueueLength
        {
            get { lock (m_Queue) { return m_Queue.Count; } }
        }

        /// <summary>
        /// Debug statistics turn on only when the FieldsStats setting is exactly "True". A missing
        /// setting reads as "" and leaves them off.
        /// </summary>
        static internal void Init(UDFProvider p)
        {
            m_Provider = p;
            var l_IsDebug = FensaVio.Misc.GetAppConfigString(m_ConfigSection, "FieldsStats", "");
            IsDebug = l_IsDebug == "True";
        }



        public static void SetDebugMode(bool debug)
        {
            IsDebug = debug;
        }

        /// <summary>
        /// Two entries are equal when their items are equal, their workbooks share a FullSymbol and
        /// their contexts share a Symbol, with a null context counting as "". Both Equals and
        /// GetHashCode dereference Item and WBook.
        /// </summary>
        private class QItem
        {
            public Item Item;
            public Context Context;
            public UDFWorkbook WBook;
            public QItem() : this(null, null, null) { }
            public QItem(Context context, Item item, UDFWorkbook book)
            {
                Context = context;
                Item = item;
                WBook = book;
            }

            internal string Ctx { get { return Context == null ? "" : Context.Symbol; } }
            public override bool Equals(object obj)
            {
                var qItem = obj as QItem;
                if (qItem == null) return false;
                return Item.Equals(qItem.Item) && WBook.FullSymbol == qItem.WBook.FullSymbol
                    && Ctx == qItem.Ctx;
            }

            public override int GetHashCode()
            {
                return Item.GetHashCode() ^ WBook.FullSymbol.GetHashCode() ^ Ctx.GetHashCode();
            }
        }


        /// <summary>
        /// Runs once, on first use of the class. The thread is a background thread, so it does not
        /// keep the process alive.
        /// </summary>
        static UDFCalcManager()
        {
            var udfCalcThread = new Thread(CalcThread);
            udfCalcThread.IsBackground = true;
            udfCalcThread.Name = "UDFCalc";
            udfCalcThread.Start();
        }

        /// <summary>
        /// If an equal entry is already waiting, the call returns and the earlier scheduled time
        /// stands. On a key clash, calcAt moves forward 1 to 50 ticks and is tried again, for 101
        /// attempts at most. After that, an error is logged and the item is dropped.
        /// </summary>
        static internal void AddToQueue(Context context, Item item, UDFWorkbook wbook, DateTime calcAt)
        {
            lock (m_Queue)
            {
                var qi = new QItem(context, item, wbook);
                if (m_ItemsInQueue.Contains(qi)) return;
                int i = 0;
                while(true)
                {
                    if (i > 100)
                    {
                        AceLogger.WriteError("UDF Calc Queue - CANT ADD to Queue!!! item {0} wbook {1} at {2:HH:mm:ss.ff}", item.Symbol, wbook.FullSymbol, calcAt);
                        return;
                    }
                    if (!m_Queue.ContainsKey(calcAt))
                    {
                        m_Queue.Add(calcAt, qi);
                        m_ItemsInQueue.Add(qi);
                        m_DoCalcEvent.Set();
                        return;
                    }
                    calcAt = calcAt.AddTicks(1 + rand.Next(50));
                    i++;
                }
            }

        }

        /// <summary>
        /// Keys are gathered first because removing from m_Queue while enumerating its Keys would
        /// throw. Workbooks are matched here by reference, not by FullSymbol.
        /// </summary>
        static internal void RemoveFromQueue(UDFWorkbook wbook)
        {
            lock (m_Queue)
            {
                var dts = new List<DateTime>();
                foreach(DateTime dt in m_Queue.Keys)
                {
                    if (m_Queue[dt].WBook == wbook)
                    {
                        dts.Add(dt);
                    }
                }
                foreach(var dt in dts)
                {
                    var qi = m_Queue[dt];
                    m_Queue.Remove(dt);
                    m_ItemsInQueue.Remove(qi);
                }
            }
        }

        static internal void ClearQueue()
        {
            lock (m_Queue)
            {
                m_Queue.Clear();
                m_ItemsInQueue.Clear();
            }
        }

        static ThreadPerfCPU m_Perf = new ThreadPerfCPU();
        public static double UDFCPUPerf { get { return m_Perf.CPU; } }

        /// <summary>
        /// Each pass takes at most one due entry under the lock, then calculates outside it so
        /// other threads can enqueue meanwhile. Exceptions from OnCalculate are logged, so the loop
        /// keeps running.
        /// </summary>
        static void CalcThread()
        {
            while (true)
            {
                m_Perf.Update(1000);
                if (m_Provider != null)
                {
                    QItem qi = null;
                    DateTime qi_Due = DateTime.MinValue;
                    lock (m_Queue)
                    {
                        if (m_Queue.Count > 0)
                        {
                            var x = m_Queue.First();
                            // Entries not yet due stay in the queue, so nothing is calculated
                            // early.
                            if (x.Key <= DateTime.Now)
                            {
                                qi = x.Value;
                                if (qi == null) throw new AceException("oops... UDF calc thread Q item is null");
                                qi_Due = x.Key;
                                m_Queue.Remove(qi_Due);
                                m_ItemsInQueue.Remove(qi);
                            }
                        }
                    }

                    if (qi != null)
                    {
                        try
                        {
                            qi.WBook.OnCalculate(qi.Context, qi.Item);
                        }
                        catch (Exception ex)
                        {
                            AceLogger.WriteError("UDF Calc - calculation failed for item {0} wbook {1}: {2}", qi.Item.Symbol, qi.WBook.FullSymbol, ex);
                        }
                    }
                }
                // With an empty queue, the thread waits up to 10 ms. Otherwise it waits until the
                // head is due, e.g. 250 ms away gives WaitOne(250), and an add may wake it sooner.
                // An overdue head gives a wait of zero or less, so the loop runs again at once.
                int wait = 10;
                lock (m_Queue)
                {
                    if (m_Queue.Count > 0)
                        wait = (int)(m_Queue.First().Key - DateTime.Now).TotalMilliseconds;
                }

                if (wait > 0)
                    m_DoCalcEvent.WaitOne(wait);

            }
        }

        internal static readonly string m_ConfigSection = @"userSettings/Lanralin.Core.Properties.Settings";
        internal static bool IsDebug = false;
        /// <summary>
        /// Calculation times keyed by workbook name. StaleStats below is keyed by field name.
        /// </summary>
        static Dictionary<string, WBookStats> UDFStats = new Dictionary<string, WBookStats>();
        static Dictionary<string, WBookStats> StaleStats = new Dictionary<string, WBookStats>();

        class WBookStats
        {
            public int Count;
            public long Max;
            public long Total;
            public int ConsecutiveFast;
        }

        /// <summary>
        /// ConsecutiveFast counts calculations in a row with a time of 5 or less. A slower one
        /// resets it, so times 3, 4, 12, 2 leave it at 1, 2, 0, 1.
        /// </summary>
        internal static void AddCalcTimeStats(string wbook, long tm)
        {
            if (!IsDebug) return;
            lock (UDFStats)
            {
                WBookStats wbs;
                if (!UDFStats.TryGetValue(wbook, out wbs))
                    wbs = new WBookStats();
                wbs.Count++;
                wbs.Max = Math.Max(wbs.Max, tm);
                wbs.Total += tm;
                if (tm <= 5)
                    wbs.ConsecutiveFast++;
                else
                    wbs.ConsecutiveFast = 0;
                UDFStats[wbook] = wbs;
            }
        }
        /// <summary>
        /// Times of zero or less are ignored, and no fast streak is kept here.
        /// </summary>
        internal static void AddStaleStats(string field, long tm)
        {
            if (!IsDebug) return;
            if (tm <=0 ) return;
            lock (StaleStats)
            {
                WBookStats wbs;
                if (!StaleStats.TryGetValue(field, out wbs))
                    wbs = new WBookStats();
                wbs.Count++;
                wbs.Max = Math.Max(wbs.Max, tm);
                wbs.Total += tm;
                StaleStats[field] = wbs;
            }
        }

        /// <summary>
        /// Returns 0 when debug is off or the workbook has no stats yet.
        /// </summary>
        internal static int GetConsecutiveFastCalcs(string wbook)
        {
            if (!IsDebug) return 0;
            lock (UDFStats)
            {
                WBookStats wbs;
                if (!UDFStats.TryGetValue(wbook, out wbs))
                    return 0;
                return wbs.ConsecutiveFast;
            }
        }


        /// <summary>
        /// Keys are ascending, so the overdue count stops at the first key not yet due. QueueLength
        /// takes the lock again separately, so the two numbers may come from different moments. On
        /// ties, the first entry enumerated is reported. Calculation averages use double division,
        /// while stale averages use integer division, so 7 over 2 shows as 3.
        /// </summary>
        public static string GetStats()
        {
            if (!IsDebug) return "";
            string r = "";
            int oq = 0;
            lock(m_Queue)
            {
                foreach(var dt in m_Queue.Keys)
                {
                    if (dt >= DateTime.Now) break;
                    oq++;
                }
            }
            r += string.Format("Queue Length: {0}    Overdue: {1}\r\n", QueueLength, oq);
            lock (UDFStats)
            {
                // On an empty dictionary, FirstOrDefault yields a default pair whose Key is null,
                // so nothing is appended.
                var x = UDFStats.Where(s => s.Value.Max == UDFStats.Max(us => us.Value.Max)).FirstOrDefault();
                if (x.Key != null)
                    r += string.Format("Max Calc Time: {0}ms, for UDF Workbook {1}\r\n", x.Value.Max, x.Key);
                var y = UDFStats.Where(s => s.Value.Count != 0).Where(s => ((double)s.Value.Total) / s.Value.Count
                                == UDFStats.Max(z => ((double)z.Value.Total) / z.Value.Count)).FirstOrDefault();
                if (y.Key != null && y.Value !=null && y.Value.Count != 0)
                    r += string.Format("Max Average Calc Time: {0:N}ms, for UDF Workbook {1}\r\n", 
                        ((double)y.Value.Total) / y.Value.Count, y.Key);
            }

            lock (StaleStats)
            {
                var x = StaleStats.Where(s => s.Value.Max == StaleStats.Max(us => us.Value.Max)).FirstOrDefault();
                if (x.Value != null && x.Value.Count != 0)
                    r += string.Format("Max Stale Time: {0}ms, for Field {1} (Average = {2}ms\r\n",
                        x.Value.Max, x.Key, x.Value.Total / x.Value.Count);
                var y = StaleStats.Where(s => s.Value.Count != 0).Where(s => s.Value.Total / s.Value.Count
                                == StaleStats.Max(z => z.Value.Total / z.Value.Count)).FirstOrDefault();
                if (y.Value != null)
                    r += string.Format("Max Average Stale Time: {0}ms, for Field {1}\r\n",
                        (y.Value.Total / y.Value.Count), y.Key);
            }
            return r;
        }

        /// <summary>
        /// Each dictionary is cleared under its own lock, matching the locks the recording methods
        /// take.
        /// </summary>
        public static void ClearStats()
        {
            lock (UDFStats)
                UDFStats.Clear();
            lock (StaleStats)
                StaleStats.Clear();
        }

        /// <summary>
        /// Counts workbooks with calculation stats. The count is read without taking the lock.
        /// </summary>
        public static int StatsLength()
        {
            return UDFStats.Count;
        }

        /*
         * QItem trace function
         */
        public static List<Tuple<DateTime, string, string, string>> GetQueueItems(string itemSymbol, string wbookSymbol)
        {
            // Entries come out in due-time order. A null or empty filter matches everything. Each
            // tuple holds the due time, the item FullSymbol, the workbook FullSymbol and the
            // context symbol.
            List<Tuple<DateTime, string, string, string>> result =
                new List<Tuple<DateTime, string, string, string>>();
            lock (m_Queue)
            {
                foreach(var key in m_Queue.Keys)
                {
                    var qi = m_Queue[key];
                    // The item filter compares against Symbol, but the tuple reports FullSymbol.
                    if(string.IsNullOrEmpty(itemSymbol) || qi.Item.Symbol == itemSymbol)
                        if (string.IsNullOrEmpty(wbookSymbol) || qi.WBook.FullSymbol == wbookSymbol)
                            result.Add(Tuple.Create(key, qi.Item.FullSymbol, qi.WBook.FullSymbol, qi.Ctx));

                }
            }
            return result;

        }
    }

}
