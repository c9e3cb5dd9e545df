/*
 * Stores one item's price series as six parallel lists and turns it into CommonDataProvider
 * instances for the chart. ChartItemPoints keeps times as OLE Automation dates next to close,
 * open, high, low and volume, with one index naming one point in every list, and it uses its time
 * list as its lock object. EasyChartDataProvider owns one ChartItemPoints and hands out either a
 * cloned snapshot (Points) or the live store (OrgPoints). It builds providers from a clone, so NaN
 * padding added for display never reaches the stored series. Adding, clearing and successful
 * removal raise PointsChanged after the provider's lock is released.
 */
using System;
using System.Collections.Generic;
using Lanralin;
using System.Linq;

using Easychart.Finance.DataProvider;
using Lanralin.Core;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Points are appended in arrival order. Code that scans these lists and breaks early, such as
    /// GetMinMaxPointsTime and the manager's GetMissingDates, relies on the times being ascending.
    /// </summary>
    class ChartItemPoints
    {
        ItemInfo m_Item;
        List<double> m_TimeList = new List<double>();
        List<double> m_CloseList = new List<double>();
        List<double> m_OpenList = new List<double>();
        List<double> m_HighList = new List<double>();
        List<double> m_LowList = new List<double>();
        List<double> m_VolumeList = new List<double>();

        public ChartItemPoints(ItemInfo item)
        {
            m_Item = item;
        }
        /// <summary>
        /// Copies the values of the given lists into this instance's own lists, so later changes to
        /// the sources do not show here.
        /// </summary>
        internal ChartItemPoints(ItemInfo item, List<double> time, List<double> close, List<double> open, List<double> high, List<double> low, List<double> vol)
        {
            m_Item = item;
            m_TimeList.AddRange(time);
            m_CloseList.AddRange(close);
            m_OpenList.AddRange(open);
            m_HighList.AddRange(high);
            m_LowList.AddRange(low);
            m_VolumeList.AddRange(vol);
        }

        public ItemInfo Item
        {
            get
            {
                return m_Item;
            }
        }

        /// <summary>
        /// Snapshot taken under the time-list lock; the copy shares only the ItemInfo reference.
        /// </summary>
        public ChartItemPoints Clone()
        {
            using (TimedLock.Lock(m_TimeList))
                return new ChartItemPoints(m_Item, m_TimeList, m_CloseList, m_OpenList, m_HighList, m_LowList, m_VolumeList);
        }
        public List<double> TimeList
        {
            get
            {
                return m_TimeList;
            }
        }

        public List<double> CloseList
        {
            get
            {
                return m_CloseList;
            }
        }

        public List<double> OpenList
        {
            get
            {
                return m_OpenList;
            }
        }

        public List<double> HighList
        {
            get
            {
                return m_HighList;
            }
        }

        public List<double> LowList
        {
            get
            {
                return m_LowList;
            }
        }

        public List<double> VolumeList
        {
            get
            {
                return m_VolumeList;
            }
        }

        /// <summary>
        /// Converts the time to an OADate and appends one value to every list under the time-list
        /// lock, keeping all six lists the same length.
        /// </summary>
        public void AddPoint(ChartPointInfo pointInfo)
        {
            using (TimedLock.Lock(m_TimeList))
            {
                m_TimeList.Add(pointInfo.Time.ToOADate());
                m_CloseList.Add(pointInfo.Close);
                m_OpenList.Add(pointInfo.Open);
                m_HighList.Add(pointInfo.High);
                m_LowList.Add(pointInfo.Low);
                m_VolumeList.Add(pointInfo.Volume);
               
            }
        }

        /// <summary>
        /// Appends every point of another series after the existing ones; it is used to put NaN
        /// lead-in points before a cloned series. It takes neither instance's lock.
        /// </summary>
        public void AddPoints(ChartItemPoints points)
        {
            m_TimeList.AddRange(points.TimeList);
            m_CloseList.AddRange(points.CloseList);
            m_OpenList.AddRange(points.OpenList);
            m_HighList.AddRange(points.HighList);
            m_LowList.AddRange(points.LowList);
            m_VolumeList.AddRange(points.VolumeList);
        }
        

        /// <summary>
        /// Removes the point from all six lists together so they stay aligned; returns false when
        /// index is at or past the end.
        /// </summary>
        public bool RemovePointAt(int index)
        {
            using (TimedLock.Lock(m_TimeList))
                if (this.Count > index)
                {
                    m_TimeList.RemoveAt(index);
                    m_CloseList.RemoveAt(index);
                    m_OpenList.RemoveAt(index);
                    m_HighList.RemoveAt(index);
                    m_LowList.RemoveAt(index);
                    m_VolumeList.RemoveAt(index);
                    return true;
                }
            return false;
        }
        
        /// <summary>
        /// Inserts before an existing point, so index must lie in [0, Count); appending at Count
        /// and inserting into an empty series both return false. Takes no lock.
        /// </summary>
        public bool AddPointAt(int index,ChartPointInfo pointInfo)
        {
            if (index < 0 || index >= this.Count)
                return false;

            m_TimeList.Insert(index,pointInfo.Time.ToOADate());
            m_CloseList.Insert(index,pointInfo.Close);
            m_OpenList.Insert(index,pointInfo.Open);
            m_HighList.Insert(index, pointInfo.High);
            m_LowList.Insert(index, pointInfo.Low);
            m_VolumeList.Insert(index, pointInfo.Volume);
            return true;
        }

        public void Clear()
        {
            using (TimedLock.Lock(m_TimeList))
            {
                this.TimeList.Clear();
                this.OpenList.Clear();
                this.HighList.Clear();
                this.LowList.Clear();
                this.CloseList.Clear();
                this.VolumeList.Clear();
            }
        }

        public bool IsEmpty
        {
            get
            {
                using (TimedLock.Lock(m_TimeList))
                    return m_TimeList.Count == 0;
            }
        }
        public int Count
        {
            get
            {
                using (TimedLock.Lock(m_TimeList))
                    return m_TimeList.Count;
            }
        }
        /// <summary>
        /// Builds a new ChartPointInfo from the stored values, converting the OADate back to a
        /// DateTime; null when index is at or past the end.
        /// </summary>
        public ChartPointInfo GetPointAtIndex(int index)
        {
            using (TimedLock.Lock(m_TimeList))
            {
                ChartPointInfo pi = null;
                if (m_TimeList.Count > index)
                   pi = new ChartPointInfo(DateTime.FromOADate(m_TimeList[index]), this.CloseList[index], this.OpenList[index], this.HighList[index], this.LowList[index], this.VolumeList[index]);
                return pi;
            }
        }
        
        public ChartPointInfo GetLastPoint()
        {
            using (TimedLock.Lock(m_TimeList))
            {
                ChartPointInfo pi = null;
                if (m_TimeList.Count > 0)
                {
                    int index = m_TimeList.Count - 1;
                    pi = new ChartPointInfo(DateTime.FromOADate(m_TimeList[index]), this.CloseList[index], this.OpenList[index], this.HighList[index], this.LowList[index], this.VolumeList[index]);
                }
                return pi;
            }
        }

        /// <summary>
        /// Finds the earliest and latest clock times among points dated within maxdaysBack days of
        /// the last point's date; the sign is forced negative, so 7 and -7 give the same window.
        /// Returns false for no points or a last point before the year 2000. Example: last point
        /// Friday 16:30 with -7 opens the window on the previous Friday's date; a Tuesday 09:15
        /// point becomes minp, and maxp stays Friday 16:30 unless a point in the window has a later
        /// clock time.
        /// </summary>
        public bool GetMinMaxPointsTime(out DateTime minp, out DateTime maxp, int maxdaysBack = -7)
        {
            minp = maxp = DateTime.MinValue;
            ChartPointInfo p = GetLastPoint();
            
            if (p == null || p.Time.Year < 2000) return false;

            if (maxdaysBack > 0) maxdaysBack *= -1;
            DateTime maxpend =  p.Time.Date;
            DateTime minpend = maxpend.AddDays(maxdaysBack);
            bool res = false;
            using (TimedLock.Lock(m_TimeList))
            {
                // The last point always falls inside the window and seeds minp and maxp; the loop
                // stops at the first point dated before the window, assuming ascending times.
                for (int i = m_TimeList.Count - 1; i >= 0; i--)
                {
                    DateTime time = DateTime.FromOADate(m_TimeList[i]);
                    if (time.Date < minpend.Date) break;

                    if (time != DateTime.MinValue)
                    {
                        res = true;
                        if (i == m_TimeList.Count - 1)
                        {
                            minp = maxp = maxpend = time;
                        }
                        else
                        {
                            if (CompareTimes(time, minp) < 0)
                                minp = time;
                            if (CompareTimes(time, maxp) > 0)
                                maxp = time;
                        }
                    }

                }
            }
            return res;
        }

        /// <summary>
        /// Orders two DateTimes by time of day only, ignoring the date and any ticks below a
        /// millisecond; returns -1, 0 or 1.
        /// </summary>
        public static int CompareTimes(DateTime dt1,DateTime dt2)
        {
            if (dt1.Hour > dt2.Hour) return 1;
            if (dt1.Hour < dt2.Hour) return -1;

            if (dt1.Minute > dt2.Minute) return 1;
            if (dt1.Minute < dt2.Minute) return -1;

            if (dt1.Second > dt2.Second) return 1;
            if (dt1.Second < dt2.Second) return -1;

            if (dt1.Millisecond > dt2.Millisecond) return 1;
            if (dt1.Millisecond < dt2.Millisecond) return -1;

            return 0;
        }

        /// <summary>
        /// Folds every stored point, whatever its date, into one bar dated at midnight of the first
        /// point's date. Example: (open 10, high 12, low 9, close 11, vol 100) then (open 11, high
        /// 13, low 10, close 12.5, vol 50) gives open 10, high 13, low 9, close 12.5, vol 150. A
        /// NaN high or low after the first point is never chosen, since comparisons with NaN are
        /// false, but a NaN volume makes the sum NaN.
        /// </summary>
        public ChartPointInfo GetAggregateToDay()
        {
            using (TimedLock.Lock(m_TimeList))
            {
                if (m_TimeList.Count == 0) return null;

                DateTime time = DateTime.FromOADate(m_TimeList[0]).Date;
                double   open = OpenList[0];
                double   close = CloseList[0];
                double   high = HighList[0];
                double   low = LowList[0];
                double   vol = VolumeList[0];
                

                for (int i = 1; i < m_TimeList.Count; i++)
                {
                    close = CloseList[i];
                    vol += VolumeList[i];
                    if (HighList[i] > high) high = HighList[i];
                    if (LowList[i] < low) low = LowList[i];
                }
                

                return new ChartPointInfo(time, close, open, high, low, vol);
            }
        }
    }
    /// <summary>
    /// Wraps one item's ChartItemPoints and produces chart data providers from it, optionally
    /// padded with NaN points.
    /// </summary>
    class EasyChartDataProvider
    {
        EasyChartDataManager m_DataManager;
        ChartItemPoints m_Points;
    
        public EasyChartDataProvider(EasyChartDataManager dm, ItemInfo item)
        {
            m_DataManager = dm;
            m_Points = new ChartItemPoints(item);
        }

        /// <summary>
        /// Shared by every instance. dummy holds a single 0 and tdummy a single date that
        /// GetDataProvider resets to today before loading an empty series, so an empty provider
        /// shows one zero-valued point dated today.
        /// </summary>
        static double[] dummy = new double[1];
        static double[] tdummy = new double[] {DateTime.Today.ToOADate() };

        /// <summary>
        /// Six slots in the layout GetDataProvider loads: five value arrays, then the time array.
        /// </summary>
        double[][] emptyPoints = new double[][] { dummy, dummy, dummy, dummy, dummy, tdummy };

        public CommonDataProvider DataProvider
        {
            get
            {
                return GetDataProvider(DateTime.MinValue, DateTime.MinValue);
            }
        }

        /// <summary>
        /// Works on a clone, so padding inserted here leaves the stored series untouched. A start
        /// earlier than the first point adds a NaN point at start; an end later than the last point
        /// appends a NaN point at end; DateTime.MinValue skips that side. Arrays go in as open,
        /// high, low, close, volume, time, and the item's Name is attached as the Code string.
        /// </summary>
        public CommonDataProvider GetDataProvider(DateTime start, DateTime end)
        {
            ChartItemPoints points = this.Points;
            CommonDataProvider dp = new CommonDataProvider(m_DataManager);
            if (points.IsEmpty)
            {
                tdummy[0] = DateTime.Today.ToOADate();
                dp.LoadBinary(emptyPoints);
            }
            else
            {
                if (start != DateTime.MinValue && start < this.FirstPointTime)
                {
                    points.AddPointAt(0, new ChartPointInfo(start, Double.NaN, Double.NaN, Double.NaN, Double.NaN, Double.NaN));
                }

                if (end != DateTime.MinValue && end > this.LastPointTime)
                {
                    points.AddPoint(new ChartPointInfo(end, Double.NaN, Double.NaN, Double.NaN, Double.NaN, Double.NaN));
                }

                dp.LoadBinary(new double[][] { points.OpenList.ToArray(), points.HighList.ToArray(), points.LowList.ToArray(), points.CloseList.ToArray(), points.VolumeList.ToArray(), points.TimeList.ToArray() });
            }

            ItemInfo ii = this.Item;
            if (ii != null)
            {
                dp.SetStringData("Code", ii.Name);
            }
            return dp;
        }


        /// <summary>
        /// Pads a clone with NaN points, missingB times in front and missingA times after. Both
        /// lists are sorted ascending, as GetMissingDates returns them, so the combined times stay
        /// ascending. Null or empty lists add nothing.
        /// </summary>
        public CommonDataProvider GetDataProvider(List<double> missingB, List<double> missingA)
        {
            ChartItemPoints points = this.Points;
            CommonDataProvider dp = new CommonDataProvider(m_DataManager);
            if (points.IsEmpty)
            {
                tdummy[0] = DateTime.Today.ToOADate();
                dp.LoadBinary(emptyPoints);
            }
            else
            {
                if (missingB != null && missingB.Count > 0)
                {
                    // AddPointAt inserts one point at a time and cannot add to an empty series, so
                    // the lead-in is built in a fresh series and the existing points are appended
                    // after it.
                    ChartItemPoints newpoints = new ChartItemPoints(this.Item);
                    for (int i = 0; i < missingB.Count; i++)
                    {
                        newpoints.AddPoint(new ChartPointInfo(DateTime.FromOADate(missingB[i]), Double.NaN, Double.NaN, Double.NaN, Double.NaN, Double.NaN));
                    }
                    newpoints.AddPoints(points);
                    points = newpoints;
                }

                if (missingA != null && missingA.Count > 0)
                {
                    for (int i = 0; i < missingA.Count; i++)
                    {
                        points.AddPoint(new ChartPointInfo(DateTime.FromOADate(missingA[i]), Double.NaN, Double.NaN, Double.NaN, Double.NaN, Double.NaN));
                    }
                }

                dp.LoadBinary(new double[][] { points.OpenList.ToArray(), points.HighList.ToArray(), points.LowList.ToArray(), points.CloseList.ToArray(), points.VolumeList.ToArray(), points.TimeList.ToArray() });
            }

            ItemInfo ii = this.Item;
            if (ii != null)
            {
                dp.SetStringData("Code", ii.Name);
            }
            return dp;
        }

        /// <summary>
        /// Returns a copy made under this provider's lock and the series' own lock; callers may
        /// change it freely.
        /// </summary>
        public ChartItemPoints Points
        {
            get
            {
                using (TimedLock.Lock(m_Points))
                    return m_Points.Clone();
            }
        }

        /// <summary>
        /// Returns the stored instance itself, so changes made through it alter this provider's
        /// series and raise no PointsChanged.
        /// </summary>
        public ChartItemPoints OrgPoints
        {
            get
            {
                using (TimedLock.Lock(m_Points))
                    return m_Points;
            }
        }

        public ItemInfo Item
        {
            get
            {
                using (TimedLock.Lock(m_Points))
                    return m_Points.Item;
            }
        }
        public bool IsEmpty
        {
            get
            {
                using (TimedLock.Lock(m_Points))
                    return m_Points.IsEmpty;
            }
        }
        /// <summary>
        /// DateTime.MinValue signals an empty series; the manager treats that value as empty when
        /// combining items.
        /// </summary>
        public DateTime FirstPointTime
        {
            get
            {
                using (TimedLock.Lock(m_Points))
                {
                    if (m_Points.TimeList.Count == 0)
                        return DateTime.MinValue;

                    return DateTime.FromOADate(m_Points.TimeList[0]);
                }
            }
        }
        public DateTime LastPointTime
        {
            get
            {
                using (TimedLock.Lock(m_Points))
                {
                    if (m_Points.TimeList.Count == 0)
                        return DateTime.MinValue;

                    int index = m_Points.TimeList.Count - 1;
                    return DateTime.FromOADate(m_Points.TimeList[index]);
                }
            }
        }


        public event EventHandler PointsChanged;
        /// <summary>
        /// Raised by AddPoint, AddPointsList and Clear on every call, and by RemovePointAt only
        /// when a point was removed, always after m_Points' lock is released.
        /// </summary>
        void OnPointsChanged()
        {
            if (PointsChanged != null)
                PointsChanged(this, EventArgs.Empty);
        }

        public void AddPoint(ChartPointInfo pointInfo)
        {
            using (TimedLock.Lock(m_Points))
            {
                m_Points.AddPoint(pointInfo);
            }
            this.OnPointsChanged();
        }
        /// <summary>
        /// Adds the whole list under one lock and raises a single PointsChanged for it.
        /// </summary>
        public void AddPointsList(ChartPointInfoList list)
        {
            using (TimedLock.Lock(m_Points))
            {
                for (int i = 0; i < list.Count; i++)
                    m_Points.AddPoint(list[i]);
            }
            this.OnPointsChanged();
        }

        public bool RemovePointAt(int index)
        {
            bool res = false;
            using (TimedLock.Lock(m_Points))
            {
                res = m_Points.RemovePointAt(index);
            }

            if (res)
                this.OnPointsChanged();

            return res;
        }
        public void Clear()
        {
            using (TimedLock.Lock(m_Points))
            {
                m_Points.Clear();
            }
            this.OnPointsChanged();
        }
    }
}
