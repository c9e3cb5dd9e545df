// Stand-in for Easychart.Finance's data providers: a series of bars held as named columns of
// doubles (OPEN, HIGH, LOW, CLOSE, VOLUME, DATE as OLE Automation dates), the managers that give
// a symbol's series, and the search of a date's bar.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Easychart.Finance.DataProvider
{
    public interface IDataProvider
    {
        double[] this[string name] { get; }
        int Count { get; }
        DataManagerBase DataManager { get; }
        string GetStringData(string name);
    }

    /// <summary>Gives the data of a symbol.</summary>
    public abstract class DataManagerBase
    {
        public abstract IDataProvider GetData(string Code, int Count);

        public IDataProvider this[string code]
        {
            get { return GetData(code, int.MaxValue); }
        }
    }

    public abstract class CacheDataManagerBase : DataManagerBase
    {
    }

    public class CommonDataProvider : IDataProvider
    {
        static readonly string[] Columns = { "OPEN", "HIGH", "LOW", "CLOSE", "VOLUME", "DATE" };
        readonly Dictionary<string, double[]> m_Data = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> m_Strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommonDataProvider(DataManagerBase dataManager)
        {
            DataManager = dataManager;
        }

        public DataManagerBase DataManager { get; private set; }

        /// <summary>The columns in the order open, high, low, close, volume, date.</summary>
        public void LoadBinary(double[][] data)
        {
            m_Data.Clear();
            for (int i = 0; i < Columns.Length && i < data.Length; i++)
                m_Data[Columns[i]] = data[i];
        }

        public void SetStringData(string name, string value)
        {
            m_Strings[name] = value;
        }

        public string GetStringData(string name)
        {
            string s;
            return m_Strings.TryGetValue(name, out s) ? s : null;
        }

        public double[] this[string name]
        {
            get
            {
                double[] d;
                return m_Data.TryGetValue(name, out d) ? d : new double[0];
            }
        }

        public int Count
        {
            get { return this["DATE"].Length; }
        }

        /// <summary>The cycle of the bars, when they were made from finer ones by ToCycle.</summary>
        public DataCycle Cycle { get; private set; }

        /// <summary>
        /// The bars of a cycle made from finer bars (in date order): each holds the first open, the
        /// highest high, the lowest low, the last close and the volumes' sum of the bars that start
        /// in it, and is dated at its start.
        /// </summary>
        public static CommonDataProvider ToCycle(IDataProvider source, DataCycle cycle)
        {
            double[] o = source["OPEN"], h = source["HIGH"], l = source["LOW"], c = source["CLOSE"],
                v = source["VOLUME"], d = source["DATE"];
            var cols = new List<double>[6];
            for (int k = 0; k < 6; k++)
                cols[k] = new List<double>();
            for (int i = 0; i < d.Length; i++)
            {
                double start = cycle.CycleBase == DataCycleBase.TICK ? d[i] : cycle.BarStart(DateTime.FromOADate(d[i])).ToOADate();
                int last = cols[5].Count - 1;
                if (last < 0 || cols[5][last] != start)
                {
                    cols[0].Add(At(o, i)); cols[1].Add(At(h, i)); cols[2].Add(At(l, i));
                    cols[3].Add(At(c, i)); cols[4].Add(At(v, i)); cols[5].Add(start);
                    continue;
                }
                if (double.IsNaN(cols[0][last]))
                    cols[0][last] = At(o, i);
                cols[1][last] = Max(cols[1][last], At(h, i));
                cols[2][last] = Min(cols[2][last], At(l, i));
                if (!double.IsNaN(At(c, i)))
                    cols[3][last] = At(c, i);
                cols[4][last] = double.IsNaN(cols[4][last]) ? At(v, i) : cols[4][last] + (double.IsNaN(At(v, i)) ? 0 : At(v, i));
            }
            var result = new CommonDataProvider(source.DataManager);
            result.LoadBinary(cols.Select(x => x.ToArray()).ToArray());
            result.SetStringData("Code", source.GetStringData("Code"));
            result.Cycle = cycle;
            return result;
        }

        static double At(double[] a, int i)
        {
            return i < a.Length ? a[i] : double.NaN;
        }

        static double Max(double a, double b)
        {
            return double.IsNaN(a) ? b : double.IsNaN(b) ? a : Math.Max(a, b);
        }

        static double Min(double a, double b)
        {
            return double.IsNaN(a) ? b : double.IsNaN(b) ? a : Math.Min(a, b);
        }
    }

    /// <summary>Daily bars of a random walk, up to today, for trying formulas out.</summary>
    public class RandomDataManager : DataManagerBase
    {
        readonly int m_Count;

        public RandomDataManager(bool intraday, int count)
        {
            m_Count = count;
        }

        public override IDataProvider GetData(string Code, int Count)
        {
            var random = new Random(Code == null ? 0 : Code.GetHashCode());
            int n = Math.Min(m_Count, Count);
            var o = new double[n]; var h = new double[n]; var l = new double[n];
            var c = new double[n]; var v = new double[n]; var d = new double[n];
            double last = 100;
            for (int i = 0; i < n; i++)
            {
                o[i] = last;
                c[i] = last * (1 + (random.NextDouble() - 0.5) / 10);
                h[i] = Math.Max(o[i], c[i]) * (1 + random.NextDouble() / 50);
                l[i] = Math.Min(o[i], c[i]) * (1 - random.NextDouble() / 50);
                v[i] = Math.Round(random.NextDouble() * 100000);
                d[i] = DateTime.Today.AddDays(i - n + 1).ToOADate();
                last = c[i];
            }
            var dp = new CommonDataProvider(this);
            dp.LoadBinary(new[] { o, h, l, c, v, d });
            dp.SetStringData("Code", Code);
            return dp;
        }
    }
}
