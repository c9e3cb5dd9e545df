// Stand-in for Easychart.Finance's data providers: a series of bars held as named columns of
// doubles (OPEN, HIGH, LOW, CLOSE, VOLUME, DATE as OLE Automation dates), and the search of a date's bar.
using System;
using System.Collections.Generic;

namespace Easychart.Finance.DataProvider
{
    public interface IDataProvider
    {
        double[] this[string name] { get; }
        int Count { get; }
    }

    /// <summary>Gives the data of a symbol.</summary>
    public abstract class CacheDataManagerBase
    {
        public abstract IDataProvider GetData(string Code, int Count);
    }

    public class CommonDataProvider : IDataProvider
    {
        static readonly string[] Columns = { "OPEN", "HIGH", "LOW", "CLOSE", "VOLUME", "DATE" };
        readonly Dictionary<string, double[]> m_Data = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> m_Strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommonDataProvider(CacheDataManagerBase dataManager)
        {
            DataManager = dataManager;
        }

        public CacheDataManagerBase DataManager { get; private set; }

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
    }
}

namespace Easychart.Finance
{
    using Easychart.Finance.DataProvider;

    public class FormulaBase
    {
        /// <summary>
        /// The bar of the date (an OLE Automation date) in the ascending DATE column: the exact
        /// one, or with nearest the last bar before it; notFound when there is none.
        /// </summary>
        public static int DateToBar(IDataProvider dp, double date, int notFound, bool nearest, string cycle)
        {
            double[] dates = dp["DATE"];
            int i = Array.BinarySearch(dates, date);
            if (i >= 0)
                return i;
            i = ~i - 1;
            return nearest && i >= 0 ? i : notFound;
        }
    }
}
