using System;
using System.Collections.Generic;
using Easychart.Finance.DataProvider;
using Easychart.Finance;

namespace Lanralin.Core.HistRate
{
    /// <summary>
    /// Builds a chart data provider from a fixed list of price points, keeping each field in its
    /// own parallel list indexed the same as the source list.
    /// </summary>
    class HistoricalPointsManager : CacheDataManagerBase
    {
        Item m_Item;

        ChartPointInfoList m_List;

        List<double> m_DateList = new List<double>();

        /// <summary>
        /// Gets the date list.
        /// </summary>
        /// <value>The date list.</value>
        public List<double> DateList
        {
            get { return m_DateList; }
        }

        List<double> m_CloseList = new List<double>();

        /// <summary>
        /// Gets the close list.
        /// </summary>
        /// <value>The close list.</value>
        public List<double> CloseList
        {
            get { return m_CloseList; }
        }

        List<double> m_OpenList = new List<double>();

        /// <summary>
        /// Gets the open list.
        /// </summary>
        /// <value>The open list.</value>
        public List<double> OpenList
        {
            get { return m_OpenList; }
        }

        List<double> m_HighList = new List<double>();

        /// <summary>
        /// Gets the high list.
        /// </summary>
        /// <value>The high list.</value>
        public List<double> HighList
        {
            get { return m_HighList; }
        }

        List<double> m_LowList = new List<double>();

        /// <summary>
        /// Gets the low list.
        /// </summary>
        /// <value>The low list.</value>
        public List<double> LowList
        {
            get { return m_LowList; }
        }

        List<double> m_VolumeList = new List<double>();

        /// <summary>
        /// Gets the volume list.
        /// </summary>
        /// <value>The volume list.</value>
        public List<double> VolumeList
        {
            get { return m_VolumeList; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoricalPointsManager"/> class.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="list">The list.</param>
        public HistoricalPointsManager(Item item, ChartPointInfoList list)
        {
            this.m_List = list;
            this.m_Item = item;
            this.SetPoints();
        }

        private void SetPoints()
        {
            // With a null list or null item every list stays empty, so GetData yields a provider
            // with no bars.
            if (this.m_List != null && this.m_Item != null)
            {
                for (int i = 0; i < this.m_List.Count; i++)
                {
                    ChartPointInfo info = this.m_List[i];
                    // Dates are stored as OLE Automation doubles so they share the double[] layout
                    // of the price columns.
                    this.m_DateList.Add(info.Time.ToOADate());
                    this.m_CloseList.Add(info.Close);
                    this.m_OpenList.Add(info.Open);
                    this.m_HighList.Add(info.High);
                    this.m_LowList.Add(info.Low);
                    this.m_VolumeList.Add(info.Volume);
                }
            }
        }

        /// <summary>
        /// Returns the index for a given date
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static int DateToIndex(IDataProvider dp, DateTime dt)
        {
            // DateTime.MinValue is the "no date" marker used by IndexToDate, so it maps back to -1
            // rather than to a bar.
            if (dt == DateTime.MinValue) return -1;
            return FormulaBase.DateToBar(dp, dt.ToOADate(), -1, true, null);
        }

        /// <summary>
        /// Returns the date for a given index
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        public static DateTime IndexToDate(IDataProvider dp, int idx)
        {
            try
            {
                var v = dp["DATE"];
                // An index that is negative or past the end of the DATE column gives
                // DateTime.MinValue instead of throwing.
                if (idx >= 0 && v.Length > idx) return DateTime.FromOADate(v[idx]);
                else return DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Converts a ref days value into a delta in dates
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="days"></param>
        /// <returns></returns>
        public static DateTime RefDaysToDate(IDataProvider dp, int days)
        {
            if (dp == null) return DateTime.MinValue;
            // Counts back from the last bar: with 100 bars, days = 5 gives index 100 - 5 - 1 = 94.
            // The sign of days is ignored, and int.MinValue is checked first because Math.Abs
            // would overflow on it; that value, or a count reaching the bar total, clamps to the
            // first bar.
            var delta = (days == int.MinValue || Math.Abs(days) >= dp.Count) ? 0 : dp.Count - Math.Abs(days) - 1;
            return IndexToDate(dp, delta);
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="Code">The code.</param>
        /// <param name="Count">The count.</param>
        /// <returns></returns>
        public override IDataProvider GetData(string Code, int Count)
        {
            CommonDataProvider dataProvider = new CommonDataProvider(this);
            // Only the managed item's symbol gets data; any other code returns an empty provider.
            if (this.m_Item != null && Code == this.m_Item.Symbol)
            {
                // The column order open, high, low, close, volume, date is what LoadBinary
                // receives here; reordering the arrays changes which values land in which column.
                dataProvider.LoadBinary(new double[][] { this.OpenList.ToArray(), this.HighList.ToArray(), this.LowList.ToArray(), this.CloseList.ToArray(), this.VolumeList.ToArray(), this.DateList.ToArray() });
                dataProvider.SetStringData("Code", Code);
            }
            return dataProvider;
        }

        /// <summary>
        /// Creates the data provider.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="list">The list.</param>
        /// <returns></returns>
        public static IDataProvider CreateDataProvider(Item item, ChartPointInfoList list)
        {
            HistoricalPointsManager mgr = new HistoricalPointsManager(item, list);
            // Throws if item or list is null, since both are dereferenced here even though
            // SetPoints tolerates nulls.
            return mgr.GetData(item.Symbol, list.Count);
        }

    }
}
