/*
 * Loads a symbol's historical or intraday rows from the SQL layer on a one-shot timer and turns
 * them into a time-sorted ChartPointInfoList. SqlDataProvider owns the timer, the current Item and
 * the published list. Start schedules TimerReadValues, which stops the timer and calls
 * DoGetUpdatedData. That method calls the overridable GetSqlData, maps column positions with
 * SqlDataIndex.TableToIndexes, converts rows and records a CoreResult in ErrorResult.
 * HistoricalDataProvider chooses a LanralinHist query from its requested DataKind and records the
 * kind actually returned in RealDataKind. ItemSqlDataProviderDictionary caches providers per Item
 * and stops them on removal.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO.Packaging;
using System.Threading;

namespace Lanralin.Core.HistRate
{
    /// <summary>
    /// Consumers set Item, call Start or DoGetUpdatedData, then read List and ErrorResult; DataKind
    /// is the kind requested and RealDataKind the kind the last read actually produced.
    /// </summary>
    public interface ISqlDataProvider
    {
        Item Item { get; set; }

        ChartPointInfoList List { get; }

        void DoGetUpdatedData();

        void Start();
        void Stop();

        bool IsValidPoint(ChartPointInfo point);

        HistSqlDataKind DataKind { get; }

        HistSqlDataKind RealDataKind { get; }
        CoreError ErrorResult { get; }
    }

    /// <summary>
    /// Pairs a provider with the time it was last used; the constructor stamps that time at
    /// creation.
    /// </summary>
    public class ItemDpElement
    {
        public ItemDpElement(ISqlDataProvider dp)
        {
            ItemDataProvider = dp;
            SetLastAcess();
        }

        public ISqlDataProvider ItemDataProvider { get; set; }

        public DateTime LastAcessTime { get; set; }

        /// <summary>
        /// Stamps local clock time from DateTime.Now.
        /// </summary>
        public void SetLastAcess()
        {
            LastAcessTime = System.DateTime.Now;
        }

        /// <summary>
        /// Tolerates a null provider, so an element built with null can still be stopped on
        /// eviction or removal.
        /// </summary>
        public void Stop()
        {
            if (ItemDataProvider != null)
            {
                ItemDataProvider.Stop();
            }
        }
    }

    /// <summary>
    /// An LRU cache of providers keyed by Item. Only the capacity constructor wires the eviction
    /// callback, so entries dropped automatically by an instance built with the parameterless
    /// constructor are not stopped here.
    /// </summary>
    public class ItemSqlDataProviderDictionary : LRUDictionary<Item, ItemDpElement>
    {
        public ItemSqlDataProviderDictionary()
            : base()
        {
        }

        /// <summary>
        /// maxCapacity and capacityDiff go straight to LRUDictionary; the callback registered here
        /// stops each evicted provider so its timer is halted.
        /// </summary>
        public ItemSqlDataProviderDictionary(int maxCapacity, int capacityDiff) :
            base(maxCapacity, capacityDiff)
        {
            AutoRemoveItemCallback = new LRUDictionary<Item, ItemDpElement>.LRUERemoveItemCallback(RemoveItemCallback);
        }

        /// <summary>
        /// Signature matches LRUERemoveItemCallback; dic is the dictionary raising the eviction and
        /// is not used.
        /// </summary>
        private void RemoveItemCallback(object dic, Item key, ItemDpElement value)
        {
            if (value != null)
            {
                value.Stop();
            }
        }

        // Remove with stop dp
        public void RemoveItem(Item key)
        {
            ItemDpElement dpelement;
            // A missing key is silently ignored; otherwise the provider is stopped before its
            // entry is dropped, so a removed provider does not go on refreshing.
            if (this.TryGetValue(key, out dpelement) == false) // Try Get!!
            {
                return;
            }

            dpelement.Stop();
            this.Remove(key);
        }
    }

    /// <summary>
    /// Reads daily historical series; the single-argument constructor defaults to
    /// HistSqlDataKind.Rates, which lets LanralinHist choose the kind through Auto.
    /// </summary>
    public class HistoricalDataProvider : SqlDataProvider
    {
        private HistSqlDataKind m_DataKind;

        public HistoricalDataProvider(ICoreServer serv)
            : this(HistSqlDataKind.Rates, serv)
        {
        }

        /// <summary>
        /// The base constructor has already created the stopped timer and the empty list before
        /// these assignments run.
        /// </summary>
        public HistoricalDataProvider(HistSqlDataKind dataKind, ICoreServer serv)
        {
            DataKind = dataKind;
            CoreServ = serv;
        }

        public ICoreServer CoreServ
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns null for a missing item or symbol, or while the server reports a "hist" database
        /// update; DoGetUpdatedData then publishes an empty list. Those early returns leave
        /// RealDataKind at its previous value, since the reset to None comes after them.
        /// </summary>
        protected override DataTable GetSqlData(Item item)
        {
            if (item == null || string.IsNullOrEmpty(item.Symbol))
            {
                return null;
            }

            if (CoreServ.IsInDbUpdate("hist"))
            {
                return null;
            }
            
            RealDataKind = HistSqlDataKind.None;
            // Strict kinds (Yields, ImpliedVolatility, Duration, HistSpread, Value) return data
            // only if LanralinHist reports the same kind back; otherwise they break to the final
            // return null. Rates and the market, fund, smart-money and short kinds accept whatever
            // comes back and translate it with HistDataKindToSqlDataKind.
            switch (DataKind)
            {
                // OriginalRates passes true to GetHistoricRates, while
                // HistSplitCorrectedRates_DoNotUse passes false; both set RealDataKind without
                // checking what came back.
                case HistSqlDataKind.OriginalRates:
                    {
                        DataTable rDt = LanralinHist.GetHistoricRates(item.Symbol, true, CoreServ);
                        RealDataKind = HistSqlDataKind.OriginalRates;
                        return rDt;
                    }
                case HistSqlDataKind.Yields:
                    {
                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, LanralinHist.HistoricDataKind.Yields, CoreServ: CoreServ);

                        if (rdk == LanralinHist.HistoricDataKind.Yields)
                        {
                            RealDataKind = HistSqlDataKind.Yields;
                            return dt;
                        }
                        break;
                    }
                case HistSqlDataKind.ImpliedVolatility:
                    {
                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, LanralinHist.HistoricDataKind.ImpliedVolatility, CoreServ: CoreServ);
                        if (rdk == LanralinHist.HistoricDataKind.ImpliedVolatility)
                        {
                            RealDataKind = HistSqlDataKind.ImpliedVolatility;
                            return dt;
                        }
                        break;
                    }
                // Auto lets LanralinHist pick; for example, if it reports Rates, RealDataKind
                // becomes OriginalRates through the mapping below.
                case HistSqlDataKind.Rates:
                    {
                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, LanralinHist.HistoricDataKind.Auto, CoreServ: CoreServ);

                        RealDataKind = HistDataKindToSqlDataKind(rdk);
                        return dt;
                    }
                case HistSqlDataKind.HistSplitCorrectedRates_DoNotUse:
                    {
                        DataTable rDt = LanralinHist.GetHistoricRates(item.Symbol, false, CoreServ);
                        RealDataKind = HistSqlDataKind.HistSplitCorrectedRates_DoNotUse;

                        return rDt;
                    }
                case HistSqlDataKind.Duration:
                    {
                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, LanralinHist.HistoricDataKind.Duration, CoreServ: CoreServ);
                        if (rdk == LanralinHist.HistoricDataKind.Duration)
                        {
                            RealDataKind = HistSqlDataKind.Duration;
                            return dt;
                        }
                        break;
                    }
                case HistSqlDataKind.HistSpread:
                    {
                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, LanralinHist.HistoricDataKind.HistSpread, CoreServ: CoreServ);
                        if (rdk == LanralinHist.HistoricDataKind.HistSpread)
                        {
                            RealDataKind = HistSqlDataKind.HistSpread;
                            return dt;
                        }
                        break; 
                    }
                case HistSqlDataKind.Value:
                    {
                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, LanralinHist.HistoricDataKind.Value, CoreServ: CoreServ);

                        if (rdk == LanralinHist.HistoricDataKind.Value)
                        {
                            RealDataKind = HistSqlDataKind.Value;
                            return dt;
                        }
                        break;
                    }
                // Starts from MarketValue and replaces it for PE and PBV. The reported kind is
                // translated rather than compared, so a different kind shows up in RealDataKind
                // instead of as a null table.
                case HistSqlDataKind.MarketCap:
                case HistSqlDataKind.PE:
                case HistSqlDataKind.PBV:
                    {
                        
                        LanralinHist.HistoricDataKind hk = LanralinHist.HistoricDataKind.MarketValue;
                        if (DataKind == HistSqlDataKind.PE)
                        {
                            hk = LanralinHist.HistoricDataKind.PERatio;
                        }
                        else if (DataKind == HistSqlDataKind.PBV)
                        {
                            hk = LanralinHist.HistoricDataKind.PBVRatio;
                        }

                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, hk, CoreServ: CoreServ);
                        RealDataKind = HistDataKindToSqlDataKind(rdk);
                        return dt;
                    }
                case HistSqlDataKind.FundNavRate:
                case HistSqlDataKind.FundRedemptionRate:
                    {
                        LanralinHist.HistoricDataKind hk;
                        // NavRate for FundNavRate, RedemptionRate for FundRedemptionRate; the
                        // result is accepted whatever kind is reported.
                        hk = (DataKind == HistSqlDataKind.FundNavRate) ? LanralinHist.HistoricDataKind.NavRate : LanralinHist.HistoricDataKind.RedemptionRate;
                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, hk, CoreServ: CoreServ);
                        RealDataKind = HistDataKindToSqlDataKind(rdk);
                        return dt;
                    }
                case HistSqlDataKind.SmartMoneyT:
                case HistSqlDataKind.SmartMoneyM:
                case HistSqlDataKind.SmartMoneyF:
                case HistSqlDataKind.SmartMoneyP:
                case HistSqlDataKind.SmartMoneyE:
                case HistSqlDataKind.SmartMoneyN:
                case HistSqlDataKind.SmartMoneyO:
                case HistSqlDataKind.SmartMoneyZ:
                    {
                        // The initial SmartMoneyT covers the T case, which the inner switch omits;
                        // each other letter maps to its namesake.
                        LanralinHist.HistoricDataKind hk = LanralinHist.HistoricDataKind.SmartMoneyT;
                        switch (DataKind)
                        {
                            case HistSqlDataKind.SmartMoneyM:
                                hk = LanralinHist.HistoricDataKind.SmartMoneyM;
                                break;
                            case HistSqlDataKind.SmartMoneyF:
                                hk = LanralinHist.HistoricDataKind.SmartMoneyF;
                                break;
                            case HistSqlDataKind.SmartMoneyP:
                                hk = LanralinHist.HistoricDataKind.SmartMoneyP;
                                break;
                            case HistSqlDataKind.SmartMoneyE:
                                hk = LanralinHist.HistoricDataKind.SmartMoneyE;
                                break;
                            case HistSqlDataKind.SmartMoneyN:
                                hk = LanralinHist.HistoricDataKind.SmartMoneyN;
                                break;
                            case HistSqlDataKind.SmartMoneyO:
                                hk = LanralinHist.HistoricDataKind.SmartMoneyO;
                                break;
                            case HistSqlDataKind.SmartMoneyZ:
                                hk = LanralinHist.HistoricDataKind.SmartMoneyZ;
                                break;
                        }

                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, hk, CoreServ: CoreServ);
                        RealDataKind = HistDataKindToSqlDataKind(rdk);
                        return dt;
                    }
                case HistSqlDataKind.ShortWeekBalance:
                case HistSqlDataKind.ShortPrevBalance:
                case HistSqlDataKind.ShortWeekBalanceNisK:
                case HistSqlDataKind.ShortBalanceToDailyTurnOver:
                case HistSqlDataKind.ShortWeekChgDiff:
                case HistSqlDataKind.ShortWeekChgInSale:
                case HistSqlDataKind.ShortWeekChgInBuy:
                    {
                        // Each short kind maps to its namesake; the initial value is overwritten
                        // by the matching inner case.
                        LanralinHist.HistoricDataKind hk = LanralinHist.HistoricDataKind.ShortWeekBalance;
                        switch (DataKind)
                        {
                            case HistSqlDataKind.ShortWeekBalance:
                                hk = LanralinHist.HistoricDataKind.ShortWeekBalance;
                                break;
                            case HistSqlDataKind.ShortPrevBalance:
                                hk = LanralinHist.HistoricDataKind.ShortPrevBalance;
                                break;
                            case HistSqlDataKind.ShortWeekBalanceNisK:
                                hk = LanralinHist.HistoricDataKind.ShortWeekBalanceNisK;
                                break;
                            case HistSqlDataKind.ShortBalanceToDailyTurnOver:
                                hk = LanralinHist.HistoricDataKind.ShortBalanceToDailyTurnOver;
                                break;
                            case HistSqlDataKind.ShortWeekChgDiff:
                                hk = LanralinHist.HistoricDataKind.ShortWeekChgDiff;
                                break;
                            case HistSqlDataKind.ShortWeekChgInSale:
                                hk = LanralinHist.HistoricDataKind.ShortWeekChgInSale;
                                break;
                            case HistSqlDataKind.ShortWeekChgInBuy:
                                hk = LanralinHist.HistoricDataKind.ShortWeekChgInBuy;
                                break;
                        }

                        LanralinHist.HistoricDataKind rdk;
                        DataTable dt = LanralinHist.GetHistoricData(out rdk, item.Symbol, hk, CoreServ: CoreServ);
                        RealDataKind = HistDataKindToSqlDataKind(rdk);
                        return dt;
                    }
            }

            // Reached when a strict kind got back a different kind, or for any DataKind not
            // handled above, such as Intraday or None.
            return null;
        }

        /// <summary>
        /// Translates the kind LanralinHist reports into this provider's enum.
        /// HistoricDataKind.Rates becomes OriginalRates and HistoricDataKind.OriginalRates becomes
        /// HistSplitCorrectedRates_DoNotUse; unlisted kinds give None.
        /// </summary>
        private HistSqlDataKind HistDataKindToSqlDataKind(LanralinHist.HistoricDataKind dk)
        {
            switch (dk)
            {
                case LanralinHist.HistoricDataKind.Rates:
                    return HistSqlDataKind.OriginalRates;
                case LanralinHist.HistoricDataKind.OriginalRates:
                    return HistSqlDataKind.HistSplitCorrectedRates_DoNotUse;
                case LanralinHist.HistoricDataKind.Yields:
                    return HistSqlDataKind.Yields;
                case LanralinHist.HistoricDataKind.ImpliedVolatility:
                    return HistSqlDataKind.ImpliedVolatility;
                case LanralinHist.HistoricDataKind.Duration:
                    return HistSqlDataKind.Duration;
                case LanralinHist.HistoricDataKind.HistSpread:
                    return HistSqlDataKind.HistSpread;
                case LanralinHist.HistoricDataKind.Value:
                    return HistSqlDataKind.Value;
                case LanralinHist.HistoricDataKind.MarketValue:
                    return HistSqlDataKind.MarketCap;
                case LanralinHist.HistoricDataKind.PERatio:
                    return HistSqlDataKind.PE;
                case LanralinHist.HistoricDataKind.PBVRatio:
                    return HistSqlDataKind.PBV;
                case LanralinHist.HistoricDataKind.NavRate:
                    return HistSqlDataKind.FundNavRate;
                case LanralinHist.HistoricDataKind.RedemptionRate:
                    return HistSqlDataKind.FundRedemptionRate;
                case LanralinHist.HistoricDataKind.SmartMoneyT:
                    return HistSqlDataKind.SmartMoneyT;
                case LanralinHist.HistoricDataKind.SmartMoneyM:
                    return HistSqlDataKind.SmartMoneyM;
                case LanralinHist.HistoricDataKind.SmartMoneyF:
                    return HistSqlDataKind.SmartMoneyF;
                case LanralinHist.HistoricDataKind.SmartMoneyP:
                    return HistSqlDataKind.SmartMoneyP;
                case LanralinHist.HistoricDataKind.SmartMoneyE:
                    return HistSqlDataKind.SmartMoneyE;
                case LanralinHist.HistoricDataKind.SmartMoneyN:
                    return HistSqlDataKind.SmartMoneyN;
                case LanralinHist.HistoricDataKind.SmartMoneyO:
                    return HistSqlDataKind.SmartMoneyO;
                case LanralinHist.HistoricDataKind.SmartMoneyZ:
                    return HistSqlDataKind.SmartMoneyZ;
                case LanralinHist.HistoricDataKind.ShortWeekBalance:
                    return HistSqlDataKind.ShortWeekBalance;
                case LanralinHist.HistoricDataKind.ShortPrevBalance:
                    return HistSqlDataKind.ShortPrevBalance;
                case LanralinHist.HistoricDataKind.ShortWeekBalanceNisK:
                    return HistSqlDataKind.ShortWeekBalanceNisK;
                case LanralinHist.HistoricDataKind.ShortBalanceToDailyTurnOver:
                    return HistSqlDataKind.ShortBalanceToDailyTurnOver;
                case LanralinHist.HistoricDataKind.ShortWeekChgDiff:
                    return HistSqlDataKind.ShortWeekChgDiff;
                case LanralinHist.HistoricDataKind.ShortWeekChgInSale:
                    return HistSqlDataKind.ShortWeekChgInSale;
                case LanralinHist.HistoricDataKind.ShortWeekChgInBuy:
                    return HistSqlDataKind.ShortWeekChgInBuy;

                default:
                    return HistSqlDataKind.None;
            }
        }

        /// <summary>
        /// Backed by m_DataKind; an equal value is skipped, and in the shown code only the
        /// constructors assign it.
        /// </summary>
        public override HistSqlDataKind DataKind
        {
            get
            {
                return this.m_DataKind;
            }
            protected set
            {
                if (this.m_DataKind == value)
                {
                    return;
                }

                this.m_DataKind = value;
            }
        }
    }

    /// <summary>
    /// Column ordinals of a result table, with -1 meaning the column is absent, so rows can be read
    /// by position.
    /// </summary>
    public struct SqlDataIndex
    {
        public Int32 DateTime;
        public Int32 Open;
        public Int32 High;
        public Int32 Low;
        public Int32 Close;
        public Int32 Volume;

        /// <summary>
        /// Marks every ordinal absent; a default struct holds zeros, which would look like a valid
        /// column 0.
        /// </summary>
        public void SetEmty()
        {
            DateTime = -1;
            High = -1;
            Low = -1;
            Open = -1;
            Close = -1;
            Volume = -1;
        }

        /// <summary>
        /// Only the date and close columns count here; TableToIndexes also demands Open, High, Low
        /// and Volume.
        /// </summary>
        public bool IsSet()
        {
            return (DateTime != -1 && Close != -1);
        }

        /// <summary>
        /// Example: columns Time, Open, High, Low, Close, Volume give DateTime 0 and Close 4 after
        /// the fallbacks. If any of the six is missing, DateTime is reset to -1 so IsSet fails and
        /// the whole table is rejected. A null table yields all -1.
        /// </summary>
        public static SqlDataIndex TableToIndexes(DataTable dt)
        {
            SqlDataIndex si = new SqlDataIndex();
            si.SetEmty();
            if (dt != null)
            {
                // Identify the index of the desired attributes
                si.DateTime = dt.Columns.IndexOf("Dt");
                if (si.DateTime == -1) // Maybe Dt is Time?
                    si.DateTime = dt.Columns.IndexOf("Time");
                si.Open = dt.Columns.IndexOf("Open");
                si.High = dt.Columns.IndexOf("High");
                si.Low = dt.Columns.IndexOf("Low");
                // LastTrade is preferred over Close when both columns exist.
                si.Close = dt.Columns.IndexOf("LastTrade");
                if (si.Close == -1) // Maybe Close is in the name of Last Price or something else???
                    si.Close = dt.Columns.IndexOf("Close");
                si.Volume = dt.Columns.IndexOf("Volume");

                if (si.IsSet() == false || si.Open == -1 || si.Low == -1 || si.High == -1 || si.Volume == -1)
                {
                    si.DateTime = -1; // Invalidate DateTime
                }
            }

            return si;
        }
    }
    /// <summary>
    /// Reads intraday trades for Item through LanralinHist.GetIntraDayData; DataKind is fixed to
    /// Intraday and its setter ignores writes.
    /// </summary>
    public class IntradayDataProvider : SqlDataProvider
    {
        public IntradayDataProvider()
        {
            ErrorResult = CoreResult.NotInCache;
        }

        /// <summary>
        /// Unlike the base Start, this halts the timer when the provider is invalid, cancelling any
        /// read already scheduled.
        /// </summary>
        public override void Start()
        {
            if (IsValid() == false)
            {
                m_Timer.Change(-1, -1);
                return;
            }
            base.Start();
        }

        /// <summary>
        /// Same rules as the base converter: the row needs a non-null date and a numeric close,
        /// missing high, low or open fall back to close, and missing volume to 0.
        /// </summary>
        protected override ChartPointInfo DataRowToChartPointList(DataRow dr)
        {
            // Check Valid Date Time
            if (dr[DataIndex.DateTime] == DBNull.Value || dr[DataIndex.DateTime] == null)
            {
                return null;
            }

            // Convert.ToDateTime throws for values it cannot convert, and the row loop that calls
            // this runs outside the try block in DoGetUpdatedData.
            DateTime dt = Convert.ToDateTime(dr[DataIndex.DateTime]);
            double close = SafeRowFieldToDouble(dr[DataIndex.Close]);
            // If no close we have no validation for the data row
            if (Double.IsNaN(close))
            {
                return null;
            }
            double high = SafeRowFieldToDouble(dr[DataIndex.High]);
            double low = SafeRowFieldToDouble(dr[DataIndex.Low]);
            double open = SafeRowFieldToDouble(dr[DataIndex.Open]);
            double volume = SafeRowFieldToDouble(dr[DataIndex.Volume]);

            if (Double.IsNaN(high))
                high = close;

            if (Double.IsNaN(low))
                low = close;

            if (Double.IsNaN(open))
                open = close;

            if (Double.IsNaN(volume))
                volume = 0;

            ChartPointInfo cp = new ChartPointInfo(dt, close, open, high, low, volume);

            return cp;
        }

        /// <summary>
        /// Builds a fresh list, keeping only points IsValidPoint accepts (non-null by default),
        /// then sorts it by time; a null table gives an empty list.
        /// </summary>
        private ChartPointInfoList GetTradeList(DataTable dt)
        {
            ChartPointInfoList nl = new ChartPointInfoList();

            if (dt == null)
            {
                return nl;
            }

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ChartPointInfo cp = DataRowToChartPointList(dt.Rows[i]);
                if (IsValidPoint(cp))
                {
                    nl.Add(cp);
                }
            }

            nl.SortTime();

            return nl;
        }

        /// <summary>
        /// item must be non-null, because item.Symbol is read without a check; the timer path
        /// ensures this through IsValid.
        /// </summary>
        protected override DataTable GetSqlData(Item item)
        {
            // Reset first, so if GetIntraDayData throws, RealDataKind stays None.
            RealDataKind = HistSqlDataKind.None;
            DataTable dt = LanralinHist.GetIntraDayData(item.Symbol);
            RealDataKind = HistSqlDataKind.Intraday;
            return dt;
        }

        /// <summary>
        /// Same flow as the base DoGetUpdatedData, but row conversion is delegated to GetTradeList
        /// and the log message names this class.
        /// </summary>
        public override void DoGetUpdatedData()
        {
            ErrorResult = CoreResult.NotInCache;

            // Without the "aocdb" provider loaded, returns early, leaving ErrorResult at
            // NotInCache and the previous list untouched.
            if (CoreBase.IsProviderLoaded("aocdb") == false)
            {
                return;
            }

            Item item = Item;

            ChartPointInfoList nl = new ChartPointInfoList();
            DataTable dt = null;
            try
            {
                dt = GetSqlData(item);
            }
            catch
            {
                m_List = nl;
                ErrorResult = CoreResult.DBError;
                return;
            }

            DataIndex = SqlDataIndex.TableToIndexes(dt);
            // A null table, or one lacking a required column, publishes an empty list and leaves
            // ErrorResult at NotInCache, unlike the DBError of a thrown query.
            if (dt == null || DataIndex.IsSet() == false )
            {
                m_List = nl;
                Logger.WriteVerbose("IntradayDataProvider: Invalid data or can't read data from SQL for " + item.Symbol);
                return;
            }

            // Now read the rows
            nl = GetTradeList(dt);

            // Assigned in one step after the list is fully built, so a reader of List gets either
            // the old list or the complete new one.
            m_List = nl; // Assigning the List

            // An empty result from a table with valid columns means no row passed conversion, and
            // it is reported as DBInvalidData.
            if (nl.Count > 0)
            {
                ErrorResult = CoreResult.NoError;
            }
            else
            {
                ErrorResult = CoreResult.DBInvalidData;
            }
        }

        public override HistSqlDataKind DataKind
        {
            get
            {
                return HistSqlDataKind.Intraday;
            }
            protected set
            {

            }
        }

        public override HistSqlDataKind RealDataKind { get; protected set; }
    }

    /// <summary>
    /// Base provider. It owns a one-shot System.Threading.Timer whose callback runs on a
    /// thread-pool thread, the column map of the last table read, the current Item and the
    /// published list.
    /// </summary>
    public abstract class SqlDataProvider : ISqlDataProvider
    {
        /// <summary>
        /// Created stopped in Initialize; each Start schedules a single callback with period -1, so
        /// reads repeat only when Start is called again.
        /// </summary>
        protected Timer m_Timer;

        /// <summary>
        /// Rebuilt on every read; the row converters index rows with it, so it must match the table
        /// being converted.
        /// </summary>
        protected SqlDataIndex DataIndex;

        protected Item m_Item;

        // List that holds SQL DATA
        protected ChartPointInfoList m_List;

        /// <summary>
        /// Initialize runs in the constructor, so a derived constructor body already sees the timer
        /// and an empty list.
        /// </summary>
        public SqlDataProvider()
        {
            ErrorResult = CoreResult.NotInCache;
            DataIndex.SetEmty(); // Set all values to -1
            // First Thing is Initialize
            Initialize();
        }

        /// <summary>
        /// Returns early if the timer exists, so repeated calls create only one timer and do not
        /// reset m_List.
        /// </summary>
        protected void Initialize()
        {
            // If Initialized do
            if (m_Timer != null)
            {
                return;
            }

            TimerCallback tcb = new TimerCallback(// Going to timercalback
                this.TimerReadValues);

            // Creating a Timer, which does not start until Start is called
            m_Timer = new System.Threading.Timer(tcb, null, Timeout.Infinite, Timeout.Infinite);

            m_List = new ChartPointInfoList();
        }

        //Override if some other check required
        protected virtual bool IsValid()
        {
            // Requires an Item and a non-empty LanralinHist.ConnectionString; both derived
            // providers inherit this check.
            return Item != null && !String.IsNullOrEmpty(LanralinHist.ConnectionString);
        }

        public virtual void Start()
        {
            if (IsValid() == false)
            {
                return;
            }

            // Due time 0 fires TimerReadValues at once on a thread-pool thread; period -1 makes it
            // a single firing.
            m_Timer.Change(0, -1);
        }

        public virtual void Stop()
        {
            m_Timer.Change(-1, -1); // Stop Timer
        }

        /// <summary>
        /// Stops the timer first, cancelling any firing queued by a Start issued since; after the
        /// read, the timer stays stopped until Start is called again.
        /// </summary>
        protected virtual void TimerReadValues(Object state)
        {
            Stop(); // Stop Timer
            if (IsValid() == false)
            {
                return; // Stop and wait
            }

            Logger.WriteVerbose("SqlDataProvider: reading Historical data ({0}) for {1}", DataKind, Item.Symbol);

            DoGetUpdatedData();
        }

        /// <summary>
        /// A row whose date is null, or whose close is missing or not numeric, gives null. Other
        /// fields fall back as follows: High, Low and Open take close when NaN, and Volume takes 0.
        /// For example, Close 10.5 with null High and Volume gives high 10.5 and volume 0.
        /// </summary>
        protected virtual ChartPointInfo DataRowToChartPointList(DataRow dr)
        {
            // Check Valid Date Time
            if (dr[DataIndex.DateTime] == DBNull.Value || dr[DataIndex.DateTime] == null)
            {
                return null;
            }

            DateTime dt = Convert.ToDateTime(dr[DataIndex.DateTime]);
            double close = SafeRowFieldToDouble(dr[DataIndex.Close]);
            // If no close we have no validation for the data row
            if (Double.IsNaN(close))
            {
                return null;
            }
            double high = SafeRowFieldToDouble(dr[DataIndex.High]);
            double low = SafeRowFieldToDouble(dr[DataIndex.Low]);
            double open = SafeRowFieldToDouble(dr[DataIndex.Open]);
            double volume = SafeRowFieldToDouble(dr[DataIndex.Volume]);

            if (Double.IsNaN(high))
                high = close;

            if (Double.IsNaN(low))
                low = close;

            if (Double.IsNaN(open))
                open = close;

            if (Double.IsNaN(volume))
                volume = 0;

            ChartPointInfo cp = new ChartPointInfo(dt, close, open, high, low, volume);

            return cp;
        }

        /// <summary>
        /// Runs the read synchronously; the timer calls it, and so can callers directly. If "aocdb"
        /// is not loaded, the old list is kept and ErrorResult is NotInCache. If GetSqlData throws,
        /// the list is emptied and ErrorResult is DBError. A null or incomplete table empties the
        /// list with NotInCache. Otherwise the sorted valid points are published with NoError, or
        /// DBInvalidData when none survive.
        /// </summary>
        public virtual void DoGetUpdatedData()
        {
            ErrorResult = CoreResult.NotInCache;
            if (CoreBase.IsProviderLoaded("aocdb") == false)
            {
                return;
            }

            // Item is read once into a local, so a reassignment from another thread cannot switch
            // items partway through the read.
            Item item = Item;

            ChartPointInfoList nl = new ChartPointInfoList();
            DataTable dt = null;
            try
            {
                dt = GetSqlData(item);
            }
            catch
            {
                m_List = nl;
                ErrorResult = CoreResult.DBError;
                return;
            }

            DataIndex = SqlDataIndex.TableToIndexes(dt);
            if (dt == null || DataIndex.IsSet() == false)
            {
                m_List = nl;
                // Uses the local copy, since Item can be reassigned from another thread. The copy
                // may be null when no item was set.
                Logger.WriteVerbose("Invalid data from SQL for " + (item != null ? item.Symbol : String.Empty));
                return;
            }

            // Now read the rows
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ChartPointInfo cp = DataRowToChartPointList(dt.Rows[i]);

                if (IsValidPoint(cp))
                {
                    nl.Add(cp);
                }
            }

            // Sorting happens on the private list before it is published, so readers never see it
            // unsorted.
            nl.SortTime();

            m_List = nl; // Assigning the List

            if (nl.Count > 0)
            {
                ErrorResult = CoreResult.NoError;
            }
            else
            {
                ErrorResult = CoreResult.DBInvalidData;
            }
        }

        /// <summary>
        /// The default empty table has no Dt or Close column, so TableToIndexes rejects it and the
        /// read ends with an empty list and NotInCache.
        /// </summary>
        protected virtual DataTable GetSqlData(Item item)
        {
            return new DataTable("Empty Table");
        }

        #region ISqlDataProvider Members
        
        public virtual HistSqlDataKind DataKind
        {
            get;
            protected set;

        }
        public virtual HistSqlDataKind RealDataKind { get; protected set; }

        /// <summary>
        /// Setting the same reference does nothing; a new Item takes effect only at the next read,
        /// because setting it does not restart the timer.
        /// </summary>
        public Item Item
        {
            get
            {
                return m_Item;
            }
            set
            {
                if (m_Item == value)
                {
                    return;
                }

                m_Item = value;
            }
        }

        /// <summary>
        /// Returns a clone of the published list, so callers can iterate or change it without
        /// touching the list a later read replaces.
        /// </summary>
        public ChartPointInfoList List
        {
            get
            {
                if (m_List == null)
                {
                    return null;
                }

                return m_List.Clone(); // Returning Clone 
            }
        }

        /// <summary>
        /// Accepts any non-null point by default; both row loops call this, so an override filters
        /// every read.
        /// </summary>
        public virtual bool IsValidPoint(ChartPointInfo point)
        {
            return (point != null);
        }

        public virtual CoreError ErrorResult { get; protected set; }

        #endregion

        public static double SafeRowFieldToDouble(Object rf)
        {
            try
            {
                if (rf == null || rf == DBNull.Value)
                {
                    return Double.NaN;
                }

                return Convert.ToDouble(rf);
            }
            catch
            {
                return Double.NaN;
            }
        }

        /// <summary>
        /// Returns the value only when it is a string; null, DBNull and non-strings such as the
        /// number 5 all give an empty string.
        /// </summary>
        public static string SafeRowFieldToString(Object rf)
        {
            if (rf == null || rf == DBNull.Value)
            {
                return String.Empty;
            }

            if (rf is string == false)
            {
                return String.Empty;
            }

            return rf as string;
        }
    }
}
