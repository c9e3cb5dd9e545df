/*
 * Keeps the core's local historical-rates database current and caches per-item history providers
 * that read from it. Initialize must run first: it stores the core server, sets the LanralinHist
 * connection string, builds and initializes the sync helper, registers the status entry and starts
 * DbSync under "aochist". DoDbUpdate overrides the DbSync item's update step and sets its own next
 * interval. It checks readiness, asks the helper whether the source changed, runs the update on
 * the swapped connection string and, on success, empties the provider cache so that later
 * GetDataProvider calls build fresh providers.
 */
using System;
using System.Xml;
using FensaVio;

namespace Lanralin.Core.HistRate
{
    /// <summary>
    /// The core's historical rates database (aochist): sets the LanralinHist connection, keeps the
    /// local copy up to date as a DbSync item (file copy or packages, through
    /// LanralinHistSyncHelper) and holds the history data providers of the items asked for.
    /// </summary>
    public class HistoricalDataManager : DbSyncItem
    {
        public static readonly HistoricalDataManager Instance = new HistoricalDataManager();

        /// <summary>
        /// Normal wait between update checks: five minutes in milliseconds (300000).
        /// </summary>
        int m_DBUpdateTicks = (int)new TimeSpan(0, 5, 0).TotalMilliseconds;
        /// <summary>
        /// Short retry wait (5000 ms), used while the core or its network isn't ready and after a
        /// dealer-access error.
        /// </summary>
        int m_DBNotReadyTicks = (int)new TimeSpan(0, 0, 5).TotalMilliseconds;
        ICoreServer m_CoreServ;
        LanralinHistSyncHelper m_SyncHelper;
        LanralinServiceStatus m_Status = new LanralinServiceStatus("db", "aochist", LanralinServiceStatusType.Class);
        /// <summary>
        /// Keyed by a made-up Item whose symbol is the real symbol, "|" and the data kind.
        /// </summary>
        ItemSqlDataProviderDictionary m_Items = new ItemSqlDataProviderDictionary(1000, 100);
        DateTime m_LastUpdateTime = DateTime.MinValue;

        /// <summary>
        /// Private, so Instance is the only object.
        /// </summary>
        HistoricalDataManager()
        {
        }

        /// <summary>The private database's name as made by the core's -super switch (setting SuperHistName).</summary>
        public static string GetSuperHistName()
        {
            return Misc.GetAppConfigString(LanralinHistSyncHelper.UserHistRatesConfigSectionName, "SuperHistName", "");
        }

        public static bool GetConfigDoVacuum()
        {
            return Misc.GetAppConfigBool(LanralinHistSyncHelper.UserHistRatesConfigSectionName, "DoVacuum", false);
        }

        /// <summary>
        /// Until this runs, m_SyncHelper is null: UseNetConnectionString and IsInDbUpdate read
        /// false, and DoDbUpdate only schedules the short retry.
        /// </summary>
        public void Initialize(string connectionString, ICoreServer serv)
        {
            m_CoreServ = serv;
            LanralinHist.ConnectionString = connectionString;
            m_SyncHelper = new LanralinHistSyncHelper(serv, LanralinDbUpdater.GetConfConnectionType(), connectionString, LanralinDbUpdater.GetConfigMaxDaysBack());
            m_SyncHelper.Initialize(null);
            LanralinSystemStatus.AddServiceStatus(m_Status);
            DbSyncInit("aochist", 0);
        }

        public string ConnectionString
        {
            get { return LanralinHist.ConnectionString; }
        }

        public bool UseNetConnectionString
        {
            get { return m_SyncHelper != null && m_SyncHelper.UseNetConnectionString; }
        }

        public bool IsInDbUpdate
        {
            get { return m_SyncHelper != null && m_SyncHelper.IsInDbUpdate; }
        }

        /// <summary>
        /// The item's history of the kind, read from the database on the first request and kept
        /// (least recently used dropped first) until ClearItems.
        /// </summary>
        public ISqlDataProvider GetDataProvider(Item item, HistSqlDataKind kind)
        {
            // Example: symbol "ABC" with kind Intraday gives the key "ABC|Intraday", so each kind
            // of one item is cached on its own.
            Item key = new Item(item.Symbol + "|" + kind);
            ItemDpElement el;
            lock (m_Items)
            {
                if (m_Items.TryGetValue(key, out el))
                {
                    // Refreshing the access time keeps a used provider from being dropped first
                    // when the cache trims.
                    el.SetLastAcess();
                    return el.ItemDataProvider;
                }
            }
            // The provider is built and filled outside the lock, so a slow read doesn't hold up
            // requests for other items.
            ISqlDataProvider dp;
            if (kind == HistSqlDataKind.Intraday)
                dp = new IntradayDataProvider();
            else if (kind == HistSqlDataKind.Dividends)
                dp = new DividendDataProvider();
            else
                dp = new HistoricalDataProvider(kind, m_CoreServ);
            dp.Item = item;
            dp.DoGetUpdatedData();
            lock (m_Items)
                m_Items[key] = new ItemDpElement(dp);
            return dp;
        }

        public void ClearItems()
        {
            lock (m_Items)
            {
                // Each provider is stopped before the cache drops it.
                foreach (var el in m_Items.Values)
                    el.Stop();
                m_Items.Clear();
            }
        }

        public string CachedMemoryString()
        {
            lock (m_Items)
                return string.Format("HistItems={0}", m_Items.Count);
        }

        public XmlElement GetStatus(XmlDocument doc)
        {
            XmlElement el = doc.CreateElement("aochist");
            el.SetAttribute("Connectiontype", m_SyncHelper == null ? "" : m_SyncHelper.ConnectionType.ToString());
            el.SetAttribute("ConnectionString", ConnectionString ?? "");
            el.SetAttribute("UseNet", UseNetConnectionString.ToString());
            el.SetAttribute("UpdateTime", m_LastUpdateTime.ToString("s"));
            // PkgFile comes from the DbSync base; the attribute is empty when no package is known.
            el.SetAttribute("LastPackage", PkgFile == null ? "" : PkgFile.PackageNum.ToString());
            return el;
        }

        /// <summary>
        /// Brings the local database up to date when its source changed (a newer file or package),
        /// vacuums a copied file when so set, and tells the listeners that "hist" changed.
        /// </summary>
        public override void DoDbUpdate()
        {
            // Defaults to the normal wait. The outer finally applies newTicks after every return
            // and after an exception, which keeps five minutes.
            int newTicks = m_DBUpdateTicks;
            try
            {
                // Any of these means the update can't run yet, so it retries after the short wait
                // rather than the five-minute one.
                if (m_SyncHelper == null || m_CoreServ.CoreStatus() != LanralinCoreStatus.Ready || !CoreBase.IsProviderLoaded("aocdb")
                    || m_CoreServ.IsDbOnDownload("hist") || !m_SyncHelper.IsInternetAndReadyToUpdate)
                {
                    newTicks = m_DBNotReadyTicks;
                    m_Status.SetStatus("Unknown", "מחכה לעדכון", "aochist waiting to finish initialize to start update");
                    return;
                }
                int err;
                if (!m_SyncHelper.NeedToUpdateDBFile(out err))
                {
                    if (err != 0)
                    {
                        // A dealer-access error is retried after five seconds; any other check
                        // error waits the full five minutes.
                        newTicks = PackagesDownloader.IsDealerAccessError(err) ? m_DBNotReadyTicks : m_DBUpdateTicks;
                        m_Status.SetStatus("Maintain", "בדיקת עדכון", $"Fail to check if aochist needs to be updated ({err})");
                    }
                    else
                        m_Status.SetStatus("Ok", "נתונים מעודכנים", "Database is up to date");
                    return;
                }
                m_Status.SetStatus("Maintain", "מעדכן נתונים", "aochist update");
                // Switches to the update connection string; the inner finally switches back even
                // when the update throws.
                m_SyncHelper.SetConnectionString(true);
                bool? ret;
                try
                {
                    // ret is true when the database was updated, false on failure and null when
                    // there was nothing to do. Vacuuming is only attempted after a real update.
                    ret = m_SyncHelper.UpdateLocalLanralinHistDB();
                    if (ret == true)
                        m_SyncHelper.DoVacuumLocalDbFile();
                }
                finally
                {
                    m_SyncHelper.SetConnectionString(false);
                }
                if (ret == false)
                {
                    m_Status.SetStatus("Error", "שגיאה בעדכון נתונים", "Error in aochist update");
                    m_CoreServ.IncErrorsStatus("db");
                    return;
                }
                if (ret == null)
                {
                    m_Status.SetStatus("Ok", "נתונים מעודכנים", "Database is up to date");
                    return;
                }
                // Only a real update records the time, clears the cached providers so their stale
                // data isn't served, and notifies listeners with "hist".
                m_LastUpdateTime = DateTime.Now;
                ClearItems();
                m_Status.SetStatus("Ok", "נתונים מעודכנים", "Database Updated");
                m_CoreServ.NotifyListeners(null, CoreResult.lanralinDbNotify.ToString("hist"));
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "HistoricalDataManager: fail to update aochist");
                m_Status.SetStatus("Error", "שגיאה בעדכון נתונים", "Error: fail to update aochist");
            }
            finally
            {
                SetDbSyncInterval(newTicks);
            }
        }

        /// <summary>
        /// ProgressPercentage is a fraction: 0.42 shows "42%" in the short text and about "42.00%"
        /// (format P2, culture-dependent) in the long one; a null info shows "upd".
        /// </summary>
        public override void OnSyncProgressCnaged(double ProgressPercentage, string info)
        {
            m_Status.SetStatus("Maintain", $"{ProgressPercentage * 100:0}% מעדכן hist",
                $"aochist download and update DB packages {ProgressPercentage:P2} ({info ?? "upd"})");
        }
    }
}
