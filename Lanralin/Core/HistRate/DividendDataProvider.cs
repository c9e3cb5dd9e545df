/*
 * Loads a symbol's dividend events into a time-sorted chart series and reports the outcome through
 * ErrorResult. DoGetUpdatedData drives the work: it checks that the "aocdb" provider is loaded,
 * fetches a table through GetSqlData, turns each row into a point with DataRowToChartPointList,
 * and keeps the points that IsValidPoint accepts. m_DateToIndex is cleared and rebuilt on each run
 * that gets past the provider check.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Lanralin.Core.HistRate
{
    public class DividendDataProvider : SqlDataProvider
    {
        public enum DivIndex : int
        {
            DateTime = 0, Kind = 1, Dividend = 2
        }

        /// <summary>
        /// Maps a kept point's date to its row in the fetched table; only the first valid row for a
        /// date is recorded.
        /// </summary>
        private Dictionary<DateTime, Int32> m_DateToIndex = null;

        public DividendDataProvider()
            : base()
        {
            m_DateToIndex = new Dictionary<DateTime, Int32>();
            ErrorResult = CoreResult.NotInCache;
        }

        public override HistSqlDataKind DataKind
        {
            get
            {
                return HistSqlDataKind.Dividends;
            }
            protected set
            {
            }
        }

        public override HistSqlDataKind RealDataKind
        {
            get;
            protected set;
        }

        protected override System.Data.DataTable GetSqlData(Item item)
        {
            // RealDataKind reads UnknownKind while the fetch runs, and stays that way if GetEvents
            // throws.
            RealDataKind = HistSqlDataKind.UnknownKind;
            DataTable dtHist = LanralinHist.GetEvents(item.Symbol, null, null, null);
            RealDataKind = HistSqlDataKind.Dividends;

            return dtHist;
        }

        protected override ChartPointInfo DataRowToChartPointList(DataRow dr)
        {
            // A row with nothing in its first column yields no point.
            if (dr[0] == DBNull.Value || dr[0] == null) return null;

            DateTime dt = Convert.ToDateTime(dr["Dt"]);
            double close = SafeRowFieldToDouble(dr["Value"]);

            if (Double.IsNaN(close)) return null;

            // A dividend is one value, so it fills all four price slots, with 0 as the last
            // argument.
            return new ChartPointInfo(dt, close, close, close, close, 0);
        }

        public override void DoGetUpdatedData()
        {
            // Reset first, so the early return below leaves NotInCache and an unchanged m_List.
            ErrorResult = CoreResult.NotInCache;

            // If LanralinDb is not present...
            if (!CoreBase.IsProviderLoaded("aocdb"))
            {
                return;
            }

            ChartPointInfoList chartDataSource = new ChartPointInfoList();

            Item item = this.Item;
            m_DateToIndex.Clear();

           
                // If the item requested (or symbol) is not available, return empty
                System.Data.DataTable histTable = null;

                try
                {
                    histTable = GetSqlData(item);
                }
                catch
                {
                    // A failed fetch empties the series and reports DBError.
                    m_List = chartDataSource;
                    ErrorResult = CoreResult.DBError;
                    return;
                }

                if (histTable == null)
                {
                    // A null table empties the series but leaves ErrorResult at NotInCache.
                    m_List = chartDataSource;
                    return;
                }

                for (int row = 0; row < histTable.Rows.Count; row++)
                {
                    ChartPointInfo cpInfo = DataRowToChartPointList(histTable.Rows[row]);
                    if (IsValidPoint(cpInfo))
                    {
                        chartDataSource.Add(cpInfo);
                        if (!m_DateToIndex.ContainsKey(cpInfo.Time))
                        {
                            // Indices follow table order, not sorted order: if row 0 holds a later
                            // date than row 1, they map to 0 and 1, yet after sorting row 1's
                            // point comes first.
                            m_DateToIndex.Add(cpInfo.Time, row);
                        }
                    }
                }

                // The table is read in its own order; the series goes out in date order.
                chartDataSource.SortTime();
                m_List = chartDataSource;
                if (chartDataSource.Count > 0)
                {
                    ErrorResult = CoreResult.NoError;
                }
                else
                {
                    // A table with rows but no valid point counts as invalid data, not as success.
                    ErrorResult = CoreResult.DBInvalidData;
                }
        }
    }
}
