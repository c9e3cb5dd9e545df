/*
 * Keeps chart price series for many items, one EasyChartDataProvider per ItemInfo, and gives
 * charting code an IDataProvider looked up by symbol. AddPoint and AddPointsList register an
 * unknown item on first use, in both the item dictionary and the case-insensitive symbol map.
 * GetData resolves the symbol to its item. When SymmetricalCompare is on, it pads that item's
 * series with NaN points at the times other items have before its first point or after its last,
 * so the series line up over the same span. Every member that touches the two maps locks the item
 * dictionary through TimedLock, and that single lock guards both maps.
 */
using System;
using System.Collections.Generic;
using Easychart.Finance.DataProvider;
using Lanralin;
using Lanralin.Core;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
    public class EasyChartDataManager: DataManagerBase
    {
        /// <summary>
        /// Holds one provider per registered item; this dictionary instance is also the lock object
        /// for the whole class, covering m_SymbolToItem too.
        /// </summary>
        Dictionary<ItemInfo, EasyChartDataProvider> m_ChartItemPointsDpDictionary;

        /// <summary>
        /// Keys are stored as given by item.Symbol and compared ignoring case, so GetData's
        /// lowercased lookup finds symbols of any case.
        /// </summary>
        Dictionary<string, ItemInfo> m_SymbolToItem = new Dictionary<string, ItemInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When true, GetData pads each series with NaN points at other items' outlying times; when
        /// false it returns the item's points unchanged. The setter only stores the flag, so a
        /// change shows on the next GetData call.
        /// </summary>
        public bool SymmetricalCompare
        {
            get
            {
                return m_SymmetricalCompare;
            }
            set
            {
                if (m_SymmetricalCompare == value) 
                    return;

                m_SymmetricalCompare = value;

            }
        }

        private bool m_SymmetricalCompare = true;
             

        public EasyChartDataManager()
        {
            m_ChartItemPointsDpDictionary = new Dictionary<ItemInfo, EasyChartDataProvider>();
            ClearAllItemsPoints();
        }
        
        /// <summary>
        /// Returns null for a null or empty symbol. An unknown symbol, or an item with no provider,
        /// yields a one-point placeholder with NaN values dated today, so the chart still receives
        /// a valid series. Count is not read.
        /// </summary>
        public override IDataProvider GetData(string symbol, int Count)
        {
            if (String.IsNullOrEmpty(symbol)) return null;
            symbol = symbol.ToLower();

            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                ItemInfo item = null;

                if(!m_SymbolToItem.TryGetValue(symbol,out item))
                    item =  null;

                if(item == null || !m_ChartItemPointsDpDictionary.ContainsKey(item))
                {
                    // The five NaN arrays fill the value slots and t fills the time slot, matching
                    // the six-array layout that EasyChartDataProvider loads.
                    double[] v = new double[] { double.NaN };
                    double[] t = new double[] { DateTime.Today.ToOADate() };
                    CommonDataProvider dp = new CommonDataProvider(this);
                    dp.LoadBinary(new double[][] { v, v, v, v, v,t });
                    return dp;
                }

                // Example: this item has times 10, 11, 12 and another item has 8, 9, 10, 13;
                // missingB is 8, 9 and missingA is 13, so the returned series runs 8 (NaN), 9
                // (NaN), 10, 11, 12, 13 (NaN).
                if (m_SymmetricalCompare)
                {
                    var missingB = GetMissingDates(item, true);
                    var missingA = GetMissingDates(item, false);
                    return m_ChartItemPointsDpDictionary[item].GetDataProvider(missingB, missingA);
                }

                return m_ChartItemPointsDpDictionary[item].DataProvider;
            }
        }

        /// <summary>
        /// Collects the OADate times that other items have before this item's first point (atstart
        /// true) or after its last point (atstart false), without duplicates and sorted ascending.
        /// Each scan stops at the first time that reaches this item's boundary, which assumes every
        /// other item's times are stored in ascending order. Returns null when the item has no
        /// provider.
        /// </summary>
        private List<double> GetMissingDates(ItemInfo item, bool atstart = true)
        {
            List<double> list = new List<double>();
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                EasyChartDataProvider itemdp;
                if (!m_ChartItemPointsDpDictionary.TryGetValue(item, out itemdp))
                    return null;

                double dt;
                if (atstart)
                    dt = itemdp.FirstPointTime.ToOADate();
                else
                    dt = itemdp.LastPointTime.ToOADate();

                // Records times already collected, so a time shared by several other items is
                // listed once.
                Dictionary<double,bool> checkdic = new Dictionary<double, bool>();
                foreach (EasyChartDataProvider  dp in m_ChartItemPointsDpDictionary.Values)
                {
                    if (dp == itemdp)
                        continue;

                    // OrgPoints is the live store rather than a clone, so the scan reads without
                    // copying every list.
                    ChartItemPoints points = dp.OrgPoints;

                    if (atstart)
                    {
                        for (int i = 0; i < points.Count; i++)
                        {
                            double t = points.TimeList[i];
                            if (t >= dt)
                                break;

                            if (!checkdic.ContainsKey(t))
                            {
                                list.Add(t);
                                checkdic[t] = true;
                            }
                        }

                    }
                    else
                    {
                        // Walks backward from the newest point, so only times later than dt are
                        // visited before the break.
                        for (int i = points.Count - 1; i >= 0; i--)
                        {
                            double t = points.TimeList[i];
                            if (t <= dt)
                                break;

                            if (!checkdic.ContainsKey(t))
                            {
                                list.Add(t);
                                checkdic[t] = true;
                            }
                        }
                    }
                }
            }

            list.Sort();
            return list;
        }
        
        /// <summary>
        /// Registers an item the first time it is seen. Returns false for a null item or a null
        /// symbol, and true when the item is already known or has just been added.
        /// </summary>
        bool TryAddItem(ItemInfo item)
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                if (item == null || item.Symbol == null) return false;
                if (m_ChartItemPointsDpDictionary.ContainsKey(item)) return true;
                

                m_ChartItemPointsDpDictionary.Add(item, new EasyChartDataProvider(this, item));
                
                // Dictionary.Add throws if a different ItemInfo with the same Symbol (ignoring
                // case) has already been added.
                m_SymbolToItem.Add(item.Symbol, item);

                return true;
            }
        }

        public void AddPoint(ItemInfo item, ChartPointInfo pointInfo)
        {
            // An item that TryAddItem rejects raises AceException; a null pointInfo only ensures
            // the item is registered.
            if (!TryAddItem(item)) throw new AceException("EasyChartDataManager: Invalid Item");

            if (pointInfo == null) return;

            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                m_ChartItemPointsDpDictionary[item].AddPoint(pointInfo);
            }
        }


        /// <summary>
        /// This method takes the manager lock, like the other members.
        /// </summary>
        public bool RemovePointAt(ItemInfo item, int index)
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                EasyChartDataProvider dp = null;
                if (!m_ChartItemPointsDpDictionary.TryGetValue(item, out dp)) return false;
                return dp.RemovePointAt(index);
            }
        }
        /// <summary>
        /// Same registration rule as AddPoint; the whole list is added as one batch and raises one
        /// PointsChanged on the provider.
        /// </summary>
        public void AddPointsList(ItemInfo item, ChartPointInfoList list)
        {
            if (!TryAddItem(item)) throw new AceException("EasyChartDataManager: Invalid Item");

            if (list == null) return;
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
                m_ChartItemPointsDpDictionary[item].AddPointsList(list);
        }


        /// <summary>
        /// A null or unregistered item counts as empty.
        /// </summary>
        public bool IsEmpty(ItemInfo item)
        {
            if (item == null) return true;
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
                if (!m_ChartItemPointsDpDictionary.ContainsKey(item)) return true;
                else return m_ChartItemPointsDpDictionary[item].IsEmpty;
        }

        /// <summary>
        /// Removes the item from both maps, so a later item with the same symbol can be registered.
        /// </summary>
        public bool RemoveItem(ItemInfo item)
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                if (!m_ChartItemPointsDpDictionary.ContainsKey(item)) return false;

                m_ChartItemPointsDpDictionary.Remove(item);
                m_SymbolToItem.Remove(item.Symbol);
                return true;
            }
        }
        /// <summary>
        /// Keeps the item registered and drops only its points; unknown items are ignored.
        /// </summary>
        public void ClearItemPoints(ItemInfo item)
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                if (!m_ChartItemPointsDpDictionary.ContainsKey(item)) return;
                m_ChartItemPointsDpDictionary[item].Clear();
            }
        }
        public void ClearAllItemsPoints()
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
                foreach(var v in m_ChartItemPointsDpDictionary.Values)
                    v.Clear();
        }
        /// <summary>
        /// Unlike ClearAllItemsPoints, which empties each series but keeps items registered, this
        /// unregisters every item and symbol.
        /// </summary>
        public void ClearAllItems()
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                m_ChartItemPointsDpDictionary.Clear();
                m_SymbolToItem.Clear();
            }
        }
        /// <summary>
        /// Earliest first-point time across items, skipping empty series (their FirstPointTime is
        /// DateTime.MinValue). Returns DateTime.MinValue when no item has points.
        /// </summary>
        public DateTime FirstPointTime
        {
            get
            {
                DateTime time = DateTime.MaxValue;
                using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
                    foreach (EasyChartDataProvider dp in m_ChartItemPointsDpDictionary.Values)
                    {
                        if ((dp.FirstPointTime != DateTime.MinValue) && (dp.FirstPointTime < time)) 
                            time = dp.FirstPointTime;
                    }

                if (time == DateTime.MaxValue) return DateTime.MinValue;
                return time;
            }
        }
        /// <summary>
        /// Latest last-point time across non-empty series. With no points it returns
        /// DateTime.MaxValue, the reverse of FirstPointTime's sentinel, so callers must test each
        /// property against its own empty value.
        /// </summary>
        public DateTime LastPointTime
        {
            get
            {
                DateTime time = DateTime.MinValue;
                using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
                    foreach (EasyChartDataProvider dp in m_ChartItemPointsDpDictionary.Values)
                    {
                        if ((dp.LastPointTime != DateTime.MinValue) && (dp.LastPointTime > time)) 
                            time = dp.LastPointTime;
                    }

                if (time == DateTime.MinValue) return DateTime.MaxValue;
                return time;
            }
        }
        /// <summary>
        /// Reads from dp.Points, which is a clone, so the point is built from a snapshot; returns
        /// null for an unknown item or an index at or past the end.
        /// </summary>
        public ChartPointInfo GetPointAtIndex(ItemInfo item, int index)
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                EasyChartDataProvider dp;
                if (!m_ChartItemPointsDpDictionary.TryGetValue(item, out dp)) return null;
                return dp.Points.GetPointAtIndex(index);
            }
        }

        public ChartPointInfo GetLastPoint(ItemInfo item)
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                EasyChartDataProvider dp;
                if (!m_ChartItemPointsDpDictionary.TryGetValue(item, out dp)) return null;
                return dp.Points.GetLastPoint();
            }
        }

        /// <summary>
        /// Aggregates a cloned snapshot of the item's points; returns null for an unknown item or
        /// an empty series.
        /// </summary>
        public ChartPointInfo GetAggregateToDay(ItemInfo item)
        {
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                EasyChartDataProvider dp;
                if (!m_ChartItemPointsDpDictionary.TryGetValue(item, out dp)) return null;
                return dp.Points.GetAggregateToDay();
            }
        }

        /// <summary>
        /// Merges each item's recent range, each taken over that item's own last maxdaysBack days,
        /// into one minimum and maximum. ChartItemPoints.CompareTimes compares only hour through
        /// millisecond, so minp and maxp are the earliest and latest clock times seen, each keeping
        /// the date of its point. Returns false, with both outs at DateTime.MinValue, when no item
        /// reports a range.
        /// </summary>
        public bool GetMinMaxPointsTime(out DateTime minp, out DateTime maxp, int maxdaysBack = -5)
        {
            minp = maxp = DateTime.MinValue;
            bool res = false;
            using (TimedLock.Lock(m_ChartItemPointsDpDictionary))
            {
                foreach (var v in m_ChartItemPointsDpDictionary.Values)
                {
                    DateTime minpend, maxpend;
                    if (v.Points.GetMinMaxPointsTime(out minpend, out maxpend, maxdaysBack))
                    {
                        res = true;
                        // The first reporting item seeds both bounds; otherwise minp would stay at
                        // DateTime.MinValue, whose 00:00 time of day no point can undercut.
                        if (minp == DateTime.MinValue)
                            minp = minpend;

                        if (maxp == DateTime.MinValue)
                            maxp = maxpend;

                        if (ChartItemPoints.CompareTimes(minpend, minp) < 0)
                            minp = minpend;

                        if (ChartItemPoints.CompareTimes(maxpend, maxp) > 0)
                            maxp = maxpend;
                    }
                }
            }
            return res;
        }
    }
}
