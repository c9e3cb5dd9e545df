using System;
using System.Collections.Generic;

namespace Lanralin.Core.Calculator
{
    /// <summary>
    /// The financial statements of the securities asked for (SAItemData, one per security) and the
    /// report sections being calculated from them (SAItemReport, until the provider has its
    /// values). A security whose issuer has no company is remembered as bad.
    /// </summary>
    public class SAItemDataManager
    {
        public static readonly SAItemDataManager Instance = new SAItemDataManager();

        ICoreServer m_Core;
        Dictionary<string, SAItemData> m_Items = new Dictionary<string, SAItemData>();
        Dictionary<string, SAItemReport> m_Reports = new Dictionary<string, SAItemReport>();
        HashSet<string> m_BadItems = new HashSet<string>();

        public void Initialize(ICoreServer core)
        {
            m_Core = core;
        }

        public int SADataItemsCount
        {
            get { lock (m_Items) return m_Items.Count; }
        }

        public int ReportKindDictionaryCount
        {
            get { lock (m_Reports) return m_Reports.Count; }
        }

        /// <summary>The item's issuer number (core field issuer_num); -1 when it has none.</summary>
        public int GetItemIssuerNumber(string userId, Item item)
        {
            if (m_Core == null || item == null)
                return -1;
            object o = m_Core.GetData(userId, item.Symbol, "issuer_num", null, null);
            double d = FensaVio.Misc.ConvertToDouble(o);
            return double.IsNaN(d) ? -1 : (int)d;
        }

        public bool IsBadItem(Item item)
        {
            lock (m_BadItems)
                return m_BadItems.Contains(item.Symbol);
        }

        static string ReportKey(string symbol, ReportSection section, PeriodKind period)
        {
            return symbol + "|" + section + "|" + period;
        }

        /// <summary>
        /// The section of the security's statements for the period; null while the data is not
        /// there (the provider is not initialized) or when the security has no company.
        /// </summary>
        public SAItemReport GetSAItemReport(string userId, Item item, ReportSection section, PeriodKind period)
        {
            string key = ReportKey(item.Symbol, section, period);
            SAItemReport report;
            lock (m_Reports)
                if (m_Reports.TryGetValue(key, out report))
                    return report;

            if (SADataProvider.Instance.InitStat == SADataProvider.InitilizeStat.NotInitialized)
                SADataProvider.Instance.Initialize(m_Core);
            if (!SADataProvider.Instance.Initialized)
                return null;

            SAItemData data;
            lock (m_Items)
                m_Items.TryGetValue(item.Symbol, out data);
            if (data == null)
            {
                data = new SAItemData(userId, item, m_Core);
                if (!data.GetSAData())
                {
                    lock (m_BadItems)
                        m_BadItems.Add(item.Symbol);
                    return null;
                }
                lock (m_Items)
                    m_Items[item.Symbol] = data;
            }
            report = new SAItemReport(data, section, period);
            if (!report.GetSAData())
                return null;
            lock (m_Reports)
                m_Reports[key] = report;
            return report;
        }

        public void RemoveReportKind(SAItemReport report)
        {
            lock (m_Reports)
                m_Reports.Remove(ReportKey(report.Item.Symbol, report.Section, report.Period));
        }

        public void Cleanup()
        {
            lock (m_Items)
                m_Items.Clear();
            lock (m_Reports)
                m_Reports.Clear();
            lock (m_BadItems)
                m_BadItems.Clear();
        }
    }
}
