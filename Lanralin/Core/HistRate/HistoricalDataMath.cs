using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Lanralin.Core.HistRate
{
    /// <summary>
    /// Historical values, statistics and studies for the spreadsheet functions. The points of an
    /// item come from a HistoricalDataProvider (intraday: IntradayDataProvider) kept per data kind
    /// and item in an LRU cache; the first request starts the read and gives NotInCache until the
    /// points are there.
    /// A date argument is "0", "rt" or empty for the last point, -n (or n) for n points back, or a
    /// date (the last point on or before it). A cycle is empty or "d" (daily points), "w" or "m"
    /// (the last point of each week or month) or a number of minutes for intraday points.
    /// </summary>
    public class HistoricalDataMath
    {
        public static readonly HistoricalDataMath Instance = new HistoricalDataMath();

        private readonly Dictionary<HistSqlDataKind, ItemSqlDataProviderDictionary> m_Providers = new Dictionary<HistSqlDataKind, ItemSqlDataProviderDictionary>();

        private HistoricalDataMath()
        { }

        public ICoreServer CoreServ { get; set; }

        public string CachedMemoryString()
        {
            lock (m_Providers)
                return "HistMath: " + string.Join(", ", m_Providers.Select(p => p.Key + "=" + p.Value.Count));
        }

        public static bool XFieldToDataKind(string fieldSymbol, out HistSqlDataKind dataKind)
        {
            return Enum.TryParse(fieldSymbol ?? "", true, out dataKind) && dataKind != HistSqlDataKind.None;
        }

        #region values

        public double? GetItemHistValue(string userId, Item item, string date, string field, string cycle, out CoreError error)
        {
            List<ChartPointInfo> points = GetPoints(item, HistSqlDataKind.Rates, cycle, out error);
            int i = DateToIndex(points, date);
            if (i < 0)
                { error = Missing(points, error); return null; }
            double v = FieldValue(points, i, field);
            return double.IsNaN(v) ? null : v;
        }

        /// <summary>
        /// The calendar days from the date's point to the last point.
        /// </summary>
        public object GetHistDays(string userId, Item item, string date, string field, string cycle, out CoreError error)
        {
            List<ChartPointInfo> points = GetPoints(item, HistSqlDataKind.Rates, cycle, out error);
            int i = DateToIndex(points, date);
            if (i < 0)
                { error = Missing(points, error); return null; }
            return (points[points.Count - 1].Time.Date - points[i].Time.Date).Days;
        }

        /// <summary>
        /// The time of the date's point.
        /// </summary>
        public DateTime? GetHistDate(string userId, Item item, string date, string field, string cycle, out CoreError error)
        {
            List<ChartPointInfo> points = GetPoints(item, HistSqlDataKind.Rates, cycle, out error);
            int i = DateToIndex(points, date);
            if (i < 0)
                { error = Missing(points, error); return null; }
            return points[i].Time;
        }

        /// <summary>
        /// A statistic (HistStatFunction: min, max, sum, avg, stddev, var, median, minat, maxat) of
        /// a field (HistField) over the last `extra` points ("0": all) of the data kind
        /// (HistSqlDataKind name, e.g. Rates, Yields). MinAt/MaxAt give the time of the extreme.
        /// </summary>
        public object GetItemHistStat(string userId, Item item, string function, string kind, string field, string extra, string cycle, out CoreError error)
        {
            HistSqlDataKind dataKind;
            HistStatFunction f;
            int count;
            error = null;
            if (!XFieldToDataKind(kind, out dataKind) || !Enum.TryParse(function ?? "", true, out f) || f == HistStatFunction.None
                || !int.TryParse(extra, out count))
                return null;
            List<ChartPointInfo> points = GetPoints(item, dataKind, cycle, out error);
            if (points == null || points.Count == 0)
                { error = Missing(points, error); return null; }
            int from = count <= 0 ? 0 : Math.Max(0, points.Count - count);
            var values = new List<Tuple<double, DateTime>>();
            for (int i = from; i < points.Count; i++)
            {
                double v = FieldValue(points, i, field);
                if (!double.IsNaN(v))
                    values.Add(Tuple.Create(v, points[i].Time));
            }
            if (values.Count == 0)
                return null;
            List<double> d = values.Select(v => v.Item1).ToList();
            double avg = d.Average();
            switch (f)
            {
                case HistStatFunction.Min: return d.Min();
                case HistStatFunction.Max: return d.Max();
                case HistStatFunction.Sum: return d.Sum();
                case HistStatFunction.Avg: return avg;
                case HistStatFunction.Var: return d.Sum(v => (v - avg) * (v - avg)) / d.Count;
                case HistStatFunction.StdDev: return Math.Sqrt(d.Sum(v => (v - avg) * (v - avg)) / d.Count);
                case HistStatFunction.Median:
                    d.Sort();
                    return d.Count % 2 == 1 ? d[d.Count / 2] : (d[d.Count / 2 - 1] + d[d.Count / 2]) / 2;
                case HistStatFunction.MinAt: return values.OrderBy(v => v.Item1).First().Item2;
                default: return values.OrderByDescending(v => v.Item1).First().Item2;
            }
        }

        #endregion

        #region studies

        /// <summary>
        /// The value at the date's point of line graphIndex of a study: MA(n), EMA(n), RSI(n),
        /// OBV(n) (smoothed by an n-point average when n > 1), MACD(fast,slow,signal) (lines:
        /// MACD, signal, histogram), BB(n,width) (lines: middle, upper, lower).
        /// </summary>
        public double? GetFormulaData(string userId, Item item, string formula, HistSqlDataKind dataKind, string date, int graphIndex, out CoreError error)
        {
            List<ChartPointInfo> points = GetPoints(item, dataKind, "", out error);
            int i = DateToIndex(points, date);
            if (i < 0)
                { error = Missing(points, error); return null; }
            List<double[]> lines = Study(formula, points);
            if (lines == null || graphIndex < 0 || graphIndex >= lines.Count || double.IsNaN(lines[graphIndex][i]))
                return null;
            return lines[graphIndex][i];
        }

        /// <summary>
        /// The points from the date on, as JSON: [{"Time":..,"Close":..,"Open":..,"High":..,"Low":..,
        /// "Volume":..,"Study":[line values]}]; funcExp "0" (or "intraday") gives no study.
        /// </summary>
        public string GetJsonFormulaData(string userId, Item item, string date, HistSqlDataKind dataKind, string cycle, string funcExp, out CoreError error)
        {
            List<ChartPointInfo> points = GetPoints(item, dataKind, cycle, out error);
            if (points == null)
                return null;
            int from = string.IsNullOrEmpty(date) ? 0 : Math.Max(0, DateToIndex(points, date));
            List<double[]> lines = Regex.IsMatch(funcExp ?? "", @"^\w+\(") ? Study(funcExp, points) : null;
            var result = new List<object>();
            for (int i = from; i < points.Count; i++)
            {
                ChartPointInfo p = points[i];
                result.Add(new
                {
                    p.Time, p.Close, p.Open, p.High, p.Low, p.Volume,
                    Study = lines == null ? null : lines.Select(l => double.IsNaN(l[i]) ? (double?)null : l[i]).ToArray()
                });
            }
            return JsonConvert.SerializeObject(result);
        }

        private static List<double[]> Study(string formula, List<ChartPointInfo> points)
        {
            Match m = Regex.Match(formula ?? "", @"^\s*(\w+)\s*\(([^)]*)\)\s*$");
            if (!m.Success)
                return null;
            int[] p = m.Groups[2].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                       .Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            double[] close = points.Select(x => x.Close).ToArray();
            int n = p.Length > 0 ? p[0] : 0;
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "MA":
                    return new List<double[]> { Ma(close, n) };
                case "EMA":
                    return new List<double[]> { Ema(close, n) };
                case "RSI":
                    return new List<double[]> { Rsi(close, n) };
                case "OBV":
                    double[] obv = new double[close.Length];
                    for (int i = 1; i < close.Length; i++)
                        obv[i] = obv[i - 1] + Math.Sign(close[i] - close[i - 1]) * points[i].Volume;
                    return new List<double[]> { n > 1 ? Ma(obv, n) : obv };
                case "MACD":
                    if (p.Length < 3)
                        return null;
                    double[] fast = Ema(close, p[0]), slow = Ema(close, p[1]);
                    double[] macd = fast.Select((f, i) => f - slow[i]).ToArray();
                    double[] signal = Ema(macd, p[2]);
                    return new List<double[]> { macd, signal, macd.Select((v, i) => v - signal[i]).ToArray() };
                case "BB":
                    if (p.Length < 2)
                        return null;
                    double[] mid = Ma(close, n), up = new double[close.Length], low = new double[close.Length];
                    for (int i = 0; i < close.Length; i++)
                    {
                        double sd = double.NaN;
                        if (i >= n - 1 && n > 0)
                        {
                            double a = mid[i];
                            sd = Math.Sqrt(Enumerable.Range(i - n + 1, n).Sum(j => (close[j] - a) * (close[j] - a)) / n);
                        }
                        up[i] = mid[i] + p[1] * sd;
                        low[i] = mid[i] - p[1] * sd;
                    }
                    return new List<double[]> { mid, up, low };
                default:
                    return null;
            }
        }

        /// <summary>
        /// The average of the last n values; NaN before n values.
        /// </summary>
        private static double[] Ma(double[] v, int n)
        {
            var r = new double[v.Length];
            for (int i = 0; i < v.Length; i++)
                r[i] = n > 0 && i >= n - 1 && !double.IsNaN(v[i - n + 1]) ? v.Skip(i - n + 1).Take(n).Average() : double.NaN;
            return r;
        }

        /// <summary>
        /// Exponential average with weight 2/(n+1), started with the first value.
        /// </summary>
        private static double[] Ema(double[] v, int n)
        {
            var r = new double[v.Length];
            double k = 2.0 / (n + 1);
            for (int i = 0; i < v.Length; i++)
                r[i] = i == 0 ? v[0] : r[i - 1] + k * (v[i] - r[i - 1]);
            return r;
        }

        /// <summary>
        /// Relative strength over n changes: 100 - 100 / (1 + average gain / average loss).
        /// </summary>
        private static double[] Rsi(double[] v, int n)
        {
            var r = new double[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                r[i] = double.NaN;
                if (n <= 0 || i < n)
                    continue;
                double gain = 0, loss = 0;
                for (int j = i - n + 1; j <= i; j++)
                {
                    double c = v[j] - v[j - 1];
                    if (c > 0) gain += c; else loss -= c;
                }
                r[i] = loss == 0 ? 100 : 100 - 100 / (1 + gain / loss);
            }
            return r;
        }

        #endregion

        #region points

        /// <summary>
        /// The error of a point not found: the loading error, or NotFoundInRange.
        /// </summary>
        private static CoreError Missing(List<ChartPointInfo> points, CoreError error)
        {
            return points == null ? error : CoreResult.NotFoundInRange;
        }

        /// <summary>
        /// The item's points by cycle, or null with the reason in error (NotInCache while loading).
        /// </summary>
        private List<ChartPointInfo> GetPoints(Item item, HistSqlDataKind dataKind, string cycle, out CoreError error)
        {
            int minutes;
            bool intraday = int.TryParse(cycle, out minutes) || dataKind == HistSqlDataKind.Intraday;
            if (intraday)
                dataKind = HistSqlDataKind.Intraday;
            else if (dataKind == HistSqlDataKind.Auto)
                dataKind = HistSqlDataKind.Rates;

            ISqlDataProvider dp;
            lock (m_Providers)
            {
                ItemSqlDataProviderDictionary cache;
                if (!m_Providers.TryGetValue(dataKind, out cache))
                    m_Providers[dataKind] = cache = new ItemSqlDataProviderDictionary(1000, 100);
                ItemDpElement el;
                if (!cache.TryGetValue(item, out el))
                {
                    dp = intraday ? new IntradayDataProvider() : new HistoricalDataProvider(dataKind, CoreServ);
                    dp.Item = item;
                    cache.Add(item, el = new ItemDpElement(dp));
                    dp.Start();
                }
                el.SetLastAcess();
                dp = el.ItemDataProvider;
            }

            error = dp.ErrorResult;
            if (error != CoreResult.NoError)
                return null;
            error = null;
            List<ChartPointInfo> points = dp.List;
            if (intraday && minutes > 1)
                return points.GroupBy(p => p.Time.Date.AddMinutes(Math.Floor(p.Time.TimeOfDay.TotalMinutes / minutes) * minutes))
                             .Select(g => Bar(g.Key, g.ToList())).ToList();
            switch ((cycle ?? "").ToLowerInvariant())
            {
                case "w":
                    return points.GroupBy(p => p.Time.Date.AddDays(-(int)p.Time.DayOfWeek)).Select(g => Bar(g.Last().Time, g.ToList())).ToList();
                case "m":
                    return points.GroupBy(p => new DateTime(p.Time.Year, p.Time.Month, 1)).Select(g => Bar(g.Last().Time, g.ToList())).ToList();
                default:
                    return points;
            }
        }

        private static ChartPointInfo Bar(DateTime time, List<ChartPointInfo> points)
        {
            return new ChartPointInfo(time, points.Last().Close, points.First().Open, points.Max(p => p.High), points.Min(p => p.Low), points.Sum(p => p.Volume));
        }

        private static int DateToIndex(List<ChartPointInfo> points, string date)
        {
            if (points == null || points.Count == 0)
                return -1;
            int back;
            if (string.IsNullOrEmpty(date) || string.Equals(date, "rt", StringComparison.OrdinalIgnoreCase))
                back = 0;
            else if (!int.TryParse(date, out back))
            {
                DateTime dt;
                if (!DateTimeParser.TryParseExact(date, out dt) && !DateTime.TryParse(date, out dt))
                    return -1;
                return points.FindLastIndex(p => p.Time.Date <= dt.Date);
            }
            int i = points.Count - 1 - Math.Abs(back);
            return i < 0 ? -1 : i;
        }

        /// <summary>
        /// A HistField of the point: Change is the fraction over the point before, ChangeLn its
        /// log, Value close times volume; "AUTO" is Close.
        /// </summary>
        private static double FieldValue(List<ChartPointInfo> points, int i, string field)
        {
            HistField f;
            if (!Enum.TryParse(field ?? "", true, out f))
                f = HistField.Close;
            ChartPointInfo p = points[i];
            double prev = i > 0 ? points[i - 1].Close : double.NaN;
            switch (f)
            {
                case HistField.Open: return p.Open;
                case HistField.High: return p.High;
                case HistField.Low: return p.Low;
                case HistField.Volume: return p.Volume;
                case HistField.Value: return p.Close * p.Volume;
                case HistField.Change: return prev == 0 ? double.NaN : p.Close / prev - 1;
                case HistField.ChangeLn: return prev == 0 ? double.NaN : Math.Log(p.Close / prev);
                default: return p.Close;
            }
        }

        #endregion
    }
}
