using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Lanralin.Core.HistRate;

namespace Lanralin.Core
{
    /// <summary>
    /// Answers the history and trades requests of the hist and trade services: an item's history
    /// of a data kind read from the history database (HistoricalDataProvider, IntradayDataProvider,
    /// DividendDataProvider),
    /// its trades of the day from the providers (NorvaNoServer.GetTrades), cut to the requested
    /// times and gathered into the requested cycle: a number of minutes, or d(ay), w(eek),
    /// m(onth), y(ear); none keeps every point.
    /// </summary>
    public class HistRequestManager : ICoreNotify
    {
        public static readonly HistRequestManager Instance = new HistRequestManager();

        private const int TimeoutSeconds = 30;

        public HistDataResponseX GetHistData(string userId, string seccode, string datakind, string cycle, string tradeStage, DateTime startdt, DateTime enddt, string id = null)
        {
            var result = new HistDataResponseX { ID = id ?? "" };
            if (string.IsNullOrEmpty(seccode))
            {
                result.Error = CoreResult.InvalidParameters.ToString();
                return result;
            }
            HistSqlDataKind kind;
            // RealTime (the chart's default) asks for the item's own kind, which the rates' provider reads
            // (the store's Auto) and tells in the answer's DataKind
            if (!Enum.TryParse(datakind, true, out kind) || kind == HistSqlDataKind.None || kind == HistSqlDataKind.RealTime)
                kind = HistSqlDataKind.Rates;
            ISqlDataProvider provider = kind == HistSqlDataKind.IntraDay
                ? new IntradayDataProvider()
                : kind == HistSqlDataKind.Dividend
                ? new DividendDataProvider()
                : new HistoricalDataProvider(kind, NorvaNoServer.Instance);
            provider.Item = new Item(seccode);
            provider.DoGetUpdatedData();
            ChartPointInfoList all = provider.List ?? new ChartPointInfoList();
            if (all.Count == 0 && CoreResult.IsCoreError(provider.ErrorResult) && provider.ErrorResult != CoreResult.NoError)
                result.Error = provider.ErrorResult.ToString();
            var before = all.LastOrDefault(p => p.Time < startdt);
            result.BaseRate = before != null ? before.Close : (all.Count > 0 ? all[0].Open : double.NaN);
            result.Values = Gather(all.Where(p => p.Time >= startdt && (enddt == DateTime.MinValue || p.Time <= enddt)), cycle);
            result.DataKind = (provider.RealDataKind == HistSqlDataKind.None ? kind : provider.RealDataKind).ToString();
            return result;
        }

        /// <summary>
        /// As GetHistData, but gives a timeout error when the history is not read within
        /// TimeoutSeconds.
        /// </summary>
        public HistDataResponseX GetHistDataTimeout(string userId, string seccode, string datakind, string cycle, string tradeStage, DateTime startdt, DateTime enddt, string id = null)
        {
            var task = Task.Factory.StartNew(() => GetHistData(userId, seccode, datakind, cycle, tradeStage, startdt, enddt, id));
            if (task.Wait(TimeSpan.FromSeconds(TimeoutSeconds)))
                return task.Result;
            return new HistDataResponseX { ID = id ?? "", Error = CoreResult.Timeout.ToString() };
        }

        /// <summary>
        /// The item's trades of the day (of the trade stage, when given) between the times,
        /// gathered into points of the cycle: open, high, low and close rates and the volume.
        /// </summary>
        public AggTradesResponse GetAggTrades(string userId, string seccode, string cycle, string tradeStage, DateTime startdt, DateTime enddt, string id = null)
        {
            var result = new AggTradesResponse { ID = id ?? "" };
            CoreError error;
            Trades trades = NorvaNoServer.Instance.GetTrades(seccode, null, out error);
            if (trades == null)
            {
                result.Error = (error ?? CoreResult.NotAvailable).ToString();
                return result;
            }
            TradeStage stage;
            bool byStage = Enum.TryParse(tradeStage, true, out stage);
            var points = new List<ChartPointInfo>();
            foreach (CoreBaseTradeInfo t in trades.GetTradesList())
            {
                var ct = t as CoreTradeInfo;
                if (byStage && (ct == null || ct.TradeStage != stage))
                    continue;
                if (t.Time < startdt || (enddt != DateTime.MinValue && t.Time > enddt))
                    continue;
                points.Add(new ChartPointInfo(t.Time, t.Rate, t.Rate, t.Rate, t.Rate, t.Volume));
            }
            result.TotalCount = points.Count;
            if (points.Count > 0)
                result.LastTime = points.Max(p => p.Time);
            result.Values = Gather(points.OrderBy(p => p.Time), cycle);
            return result;
        }

        /// <summary>
        /// The item's last known rate on the date: the close of the last day up to it.
        /// </summary>
        public string GetKnownRate(string userId, string seccode, DateTime date)
        {
            var hist = GetHistData(userId, seccode, HistSqlDataKind.Rates.ToString(), null, null, DateTime.MinValue, date.Date.AddDays(1).AddTicks(-1));
            if (hist.Values.Count == 0)
                return string.IsNullOrEmpty(hist.Error) ? CoreResult.NotAvailable.ToString() : hist.Error;
            return hist.Values[hist.Values.Count - 1].Close.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The item's last trades (lastcount of them, all when 0 or less) after lastTradeTime, and
        /// the day's totals. A request without a last time refreshes the whole list.
        /// </summary>
        public LanralinTradeExResponse GetTrades(string seccode, int lastcount, string type, DateTime lastTradeTime)
        {
            var result = new LanralinTradeExResponse { Symbol = seccode ?? "", TotalRefresh = lastTradeTime == DateTime.MinValue };
            CoreError error;
            Trades trades = NorvaNoServer.Instance.GetTrades(seccode, type, out error);
            if (trades == null)
            {
                result.Error = (error ?? CoreResult.NotAvailable).ToString();
                return result;
            }
            ItemInfo item = NorvaNoServer.Instance.GetItemInfo(seccode) ?? new ItemInfo(seccode, seccode, ItemType.Unknown);
            var list = trades.GetTradesList().Where(t => t.Time > lastTradeTime).ToList();
            if (lastcount > 0 && list.Count > lastcount)
                list = list.GetRange(list.Count - lastcount, lastcount);
            foreach (CoreBaseTradeInfo t in list)
                result.Values.Add(ToTradeInfoEx(item, t));
            var total = result.TotalTradeInfo;
            total.Item = item;
            foreach (CoreBaseTradeInfo t in trades.GetTradesList())
            {
                total.TotalVolume += t.Volume;
                var ct = t as CoreTradeInfo;
                if (ct != null)
                {
                    total.TotalExVolume += ct.ExVolume;
                    total.Trades += ct.Trades;
                }
            }
            CoreBaseTradeInfo last = trades.GetLastTrade();
            if (last != null)
            {
                total.Time = last.Time;
                total.Rate = last.Rate;
                total.RateChange = last.RateChange;
            }
            return result;
        }

        private static TradeInfoEx ToTradeInfoEx(ItemInfo item, CoreBaseTradeInfo t)
        {
            var ct = t as CoreTradeInfo;
            if (ct == null)
                return new TradeInfoEx(item, t.Time, t.Rate, t.AvgVolume, 0, t.RateChange, t.PrevRateChange, 0, false, false, TradeStage.N_A, t.Volume, 0, t.Bid, t.Ask);
            return new TradeInfoEx(item, t.Time, t.Rate, t.AvgVolume, ct.AvgExVolume, t.RateChange, t.PrevRateChange, ct.Trades, ct.Jumbo, ct.Block, ct.TradeStage, t.Volume, ct.ExVolume, t.Bid, t.Ask);
        }

        /// <summary>
        /// The start of the cycle's period a time falls in; the time itself with no cycle.
        /// </summary>
        internal static DateTime PeriodStart(DateTime t, string cycle)
        {
            int minutes;
            switch ((cycle ?? "").Trim().ToLower())
            {
                case "":
                    return t;
                case "d":
                case "day":
                    return t.Date;
                case "w":
                case "week":
                    return t.Date.AddDays(-(int)t.DayOfWeek);
                case "m":
                case "month":
                    return new DateTime(t.Year, t.Month, 1);
                case "y":
                case "year":
                    return new DateTime(t.Year, 1, 1);
                default:
                    if (!int.TryParse(cycle, out minutes) || minutes <= 0)
                        return t;
                    return t.Date.AddMinutes((int)(t.TimeOfDay.TotalMinutes / minutes) * minutes);
            }
        }

        /// <summary>
        /// One point per period of the cycle, from points in time order: the first open, the
        /// highest high, the lowest low, the last close and the volumes summed.
        /// </summary>
        internal static ChartPointInfoList Gather(IEnumerable<ChartPointInfo> points, string cycle)
        {
            var result = new ChartPointInfoList();
            ChartPointInfo current = null;
            foreach (var p in points)
            {
                DateTime period = PeriodStart(p.Time, cycle);
                if (current == null || current.Time != period)
                {
                    current = new ChartPointInfo(period, p.Close, p.Open, p.High, p.Low, p.Volume);
                    result.Add(current);
                    continue;
                }
                current.High = Math.Max(current.High, p.High);
                current.Low = Math.Min(current.Low, p.Low);
                current.Close = p.Close;
                current.Volume += p.Volume;
            }
            return result;
        }

        public void OnNotification(string msg)
        {
        }
    }
}
