/*
 * Runs an external m2k server process as a data provider for the core server. It finds the
 * server's configuration folder, launches the process and connects to it. A background thread then
 * polls the shared Mgm singleton for updates, while a watchdog thread checks keep-alives and a
 * one-shot timer saves the cached value table. Clients read values, trade lists and message pages
 * through GetData and GetTrades; a cache miss becomes a deduplicated request in a locked queue,
 * drained through GetSimpleRequest, GetSimpleTradeRequest and GetM2kCommand, and answers come back
 * through SetTrades, AddTrade and AddInfoPage. Initialize must run first, since it binds Mgm to
 * this provider and builds the daily helper that StartM2k, OnBranchesChanged and OnM2kDaily use.
 * When the connection drops, the polling thread either schedules a restart or ends the process.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

using Solvelin.Ace.Daily;

using Lanralin;
using Lanralin.Core;
using Lanralin.UI;
using FensaVio;

using System.Collections.Concurrent;
using System.Xml;

#endregion

namespace Solvelin.Ace.M2k
{
    /// <summary>
    /// Subclass of ExternalProvider; the core server reaches it through the overrides, and
    /// Initialize hands this instance to Mgm as its Provider.
    /// </summary>
    public class M2kRTProvider : ExternalProvider
    {
        /// <summary>
        /// Cell cache of values received from m2k; GetData answers from it first, InitDirty loads
        /// it from disk, and the save timer and Close write it back.
        /// </summary>
        M2kDataTable m_SolvelinTable;
        public M2kDataTable SolvelinTable { get { return m_SolvelinTable; } }

        /// <summary>
        /// Field definitions used by GetData to reject calculated or sourced fields and to scale
        /// doubles by a multiplier.
        /// </summary>
        M2kFieldsManagerRT m_FieldsManager = new M2kFieldsManagerRT("M2kFieldsRT.ace");
        public M2kFieldsManagerRT FieldsManager { get { return m_FieldsManager; } }

        /// <summary>
        /// Static, so one CPU meter is shared by every instance; MainMgmThread calls Update(1000)
        /// on each loop.
        /// </summary>
        static Lanralin.ThreadPerfCPU m_Perf = new Lanralin.ThreadPerfCPU();
        public static double M2kPerfCPU { get { return m_Perf.CPU; } }

        /// <summary>
        /// Singleton connection object set in Initialize; GetStatus, StartM2k and the threads read
        /// it, so they need Initialize to have run.
        /// </summary>
        Mgm m_Mgm;
        Thread m_MainMgmThread, m_WatchDogThread;
        /// <summary>
        /// Serves both as the save timer period and as the minimum age, in milliseconds, that the
        /// last save must reach before another one.
        /// </summary>
        const int m_SaveDataPeriod = 300000; // 5 Min.
        SolvelinDaily m_Daily;
        /// <summary>
        /// Used as a sorted set of times of day; the bool values are never read, and the dictionary
        /// also serves as the lock object in DoPrefetch.
        /// </summary>
        SortedDictionary<TimeSpan, bool> m_PrefetchTimes = new SortedDictionary<TimeSpan, bool>();
        /// <summary>
        /// Moment of the last prefetch; NeedPrefetchNow moves it forward to midnight on a new day
        /// so that this morning's slots still count.
        /// </summary>
        DateTime m_PrevPrefetchTime = DateTime.MinValue;

        /// <summary>
        /// Both timers are one-shot and are kept in fields so they stay referenced while pending;
        /// they are re-armed or recreated by hand.
        /// </summary>
        Timer m_InitTimer;
        Timer m_SaveToFileTimer;

        /// <summary>
        /// Running means shown by GetStatus, recomputed by MainMgmThread after each DoWork call.
        /// </summary>
        double m_MgmThreadMeanTime;
        double m_MgmMeanUpdates;

        public M2kRTProvider()
        {
            m_SolvelinTable = new M2kDataTable();
        }

        public override string GetName()
        {
            return "m2k";
        }

        public override bool SupportParmLess { get { return true; } }

        /// <summary>
        /// Builds a status element named after the provider, with counters and times from Mgm. A
        /// date attribute is written only once its time is past DateTime.MinValue. The top-five
        /// list maps a security code to an update time in milliseconds.
        /// </summary>
        public override XmlElement GetStatus(string userId, XmlDocument doc)
        {
            XmlElement root = doc.CreateElement(GetName());
            root.SetAttribute("M2kVersion", m_Mgm.M2kVersion);
            root.SetAttribute("M2kConnectionMode", M2kConnectionMode);
            root.SetAttribute("M2kTcpServer", M2kTcpServer);
            root.SetAttribute("M2kDataConnected", IsDataConnected.ToString());
            root.SetAttribute("TotalItems", M2kItemsManager.Instance.ItemsDictionary.Count.ToString());
            root.SetAttribute("TotalFields", m_FieldsManager.GetNumFields().ToString());
            root.SetAttribute("TotalValues", m_SolvelinTable.CellsCount.ToString());

            if (m_LastBranchesChanged > DateTime.MinValue)
                root.SetAttribute("LastBranchesChanged", m_LastBranchesChanged.ToString("dd-MM-yy HH:mm:ss"));

            if (m_LastM2kDaily > DateTime.MinValue)
                root.SetAttribute("LastM2kDaily", m_LastM2kDaily.ToString("dd-MM-yy HH:mm:ss"));

            if (m_Mgm.LastKeepAlive > DateTime.MinValue)
                root.SetAttribute("LastKeepAlive", m_Mgm.LastKeepAlive.ToString("dd-MM-yy HH:mm:ss"));

            XmlElement xdata = doc.CreateElement("ItemsUpdated");
            xdata.SetAttribute("NumCodesMean", m_MgmMeanUpdates.ToString("0"));
            xdata.SetAttribute("ThreadTimeMean", m_MgmThreadMeanTime.ToString("0.##"));
            xdata.SetAttribute("Since", m_Mgm.LastLogForUpdates.ToString("dd-MM-yy HH:mm:ss"));

            XmlElement xtop5 = doc.CreateElement("TopFive");

            Dictionary<int, long> tops = m_Mgm.GetTop5_UpdTimes(); // seccode , ms

            foreach (int sec in tops.Keys)
            {
                XmlElement code = doc.CreateElement("Item");
                code.SetAttribute("Code", sec.ToString());
                code.SetAttribute("Time", tops[sec].ToString());
                xtop5.AppendChild(code);
            }
            xdata.AppendChild(xtop5);


            XmlElement xcnt = doc.CreateElement("Counters");
            xcnt.SetAttribute("CntMessages", m_Mgm.CntMessages.ToString());
            xcnt.SetAttribute("CntTradesData", m_Mgm.CntTradesData.ToString());
            xcnt.SetAttribute("UpdTrades", m_Mgm.UpdTrades.ToString());
            xcnt.SetAttribute("CntTradesData", m_Mgm.CntTradesData.ToString());
            xcnt.SetAttribute("InfoPagesUpd", m_Mgm.CntInfoPagesUpd.ToString());
            xcnt.SetAttribute("CntAllNews", m_Mgm.CntGetAllNews.ToString());

            xdata.AppendChild(xcnt);

            root.AppendChild(xdata);

            return root;

        }

        public override string GetAttribute()
        {
            return "m2k,internal";
        }

        /// <summary>
        /// Leading tag that RemoveOldPrefix strips from symbols.
        /// </summary>
        const string Prefix = "solvelin:";

        /// <summary>
        /// The app section holds the prefetch, fetch, version, port and page-join settings; the
        /// user section holds the configuration path and the extra command line.
        /// </summary>
        public static string m_AppM2kConfigSectionName = "applicationSettings/Lanralin.Core.Properties.M2kProvider";
        public static string m_UserM2kConfigSectionName = "userSettings/Lanralin.Core.Properties.M2kProvider";
        /// <summary>
        /// Settings section read for MaxUsers, DisplayMessageBoxOnError and MaxRestarts.
        /// </summary>
        public static string m_SettingsSectionName = "userSettings/Lanralin.Core.Properties.Settings";

        
        /// <summary>
        /// Caches the resolved path for the life of the process. It stays empty only until the
        /// first read, because the fallback always yields a path.
        /// </summary>
        static string mgmConfPath = "";
        public static string MGMConfigurationPath
        {
            get
            {
                if (!string.IsNullOrEmpty(mgmConfPath))
                    return mgmConfPath;

                string path = Misc.GetAppConfigString(m_UserM2kConfigSectionName, "MgmConfigurationPath", "");
                
                //c:\m2k contains its own configuration, ignore it when test mode is running.
                if (string.IsNullOrEmpty(path))
                {
                    var reg = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    path = System.IO.Path.Combine(reg, "m2k4ace");
                    Logger.WriteVerbose("MgmConfigurationPath is null, instead trying: {0}", path);
                    if (!Directory.Exists(path))
                    {
                        string version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                        if (Regex.IsMatch(version, @"^0\.0\."))
                            path = @"c:\m2k";
                    }
                }

                mgmConfPath = path;
                return path;
            }

        }

        /// <summary>
        /// Missing, unparsable or negative values all become 0, so only values above 1 change how
        /// StartM2kServer launches the server.
        /// </summary>
        private static int MaxUsers
        {
            get
            {
                int result = 0;
                string strMaxUsers = Misc.GetAppConfigString(m_SettingsSectionName, "MaxUsers", "");
                if (string.IsNullOrEmpty(strMaxUsers) || !int.TryParse(strMaxUsers, out result))
                    return 0;

                if (result < 0)
                    result = 0;
                return result;
            }

        }

        /// <summary>
        /// Defaults to true, so fatal exits show a top-most message box unless this is turned off
        /// in configuration.
        /// </summary>
        private static bool DispMesgBox
        {
            get
            {
                return Misc.GetAppConfigBool(m_SettingsSectionName, "DisplayMessageBoxOnError", true);
            }
        }

        /// <summary>
        /// Number of restarts MainMgmThread allows before it ends the process; default 10.
        /// </summary>
        private static int MaxM2kRestarts { get { return Misc.GetAppConfigInt(m_SettingsSectionName, "MaxRestarts", 10); } }

        /// <summary>
        /// Parses a comma list of TimeSpan texts such as 08:30,17:00. Bad entries are logged and
        /// skipped, and empty entries are removed by the split. SortedDictionary.Add throws if the
        /// same time appears twice.
        /// </summary>
        private void SetPrefetchTimes(string s)
        {
            string[] parts = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var x in parts)
            {
                TimeSpan tspan;
                if (!TimeSpan.TryParse(x, out tspan))
                {
                    AceLogger.WriteError("Bad Prefetch Config time {0} in {1}", x, s);
                    continue;
                }
                m_PrefetchTimes.Add(tspan, true);
            }
        }

        /// <summary>
        /// Returns true when a configured time of day falls after the last prefetch and no later
        /// than now. Example: times 08:00 and 17:00, last prefetch today at 09:30, now 17:00:05
        /// gives true through the 17:00 slot. Once DoPrefetch sets the last time to 17:00:05, it
        /// returns false until tomorrow's 08:00.
        /// </summary>
        public bool NeedPrefetchNow()
        {
            DateTime now = DateTime.Now;
            // On the first check of a new day, the previous prefetch moves forward to midnight, so
            // yesterday's late prefetch doesn't hide today's early slots.
            if (now.Date > m_PrevPrefetchTime.Date)
                m_PrevPrefetchTime = now.Date;

            foreach (var x in m_PrefetchTimes.Keys)
            {
                DateTime prefDateTime = now.Date.Add(x);
                if (prefDateTime > m_PrevPrefetchTime && prefDateTime <= now)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Mgm must know its provider and the daily helper must exist before any start path runs.
        /// The prefetch times and the fetch flag are set before the polling thread reads them.
        /// </summary>
        public override bool Initialize(ICoreServer server)
        {
            base.Initialize(server);

            m_Mgm = Mgm.Instance;
            m_Mgm.Provider = this;

            string configurationPath = MGMConfigurationPath;
            m_Daily = new SolvelinDaily(configurationPath, this);

            GetInfoPagesJoin();

            SetPrefetchTimes(Misc.GetAppConfigString(m_AppM2kConfigSectionName, "PrefetchAt", ""));

            string sFetchM2K = Misc.GetAppConfigString(m_AppM2kConfigSectionName, "FetchFromM2K", "");
            // A missing or unparsable FetchFromM2K value leaves fetching on.
            if (string.IsNullOrEmpty(sFetchM2K) || !bool.TryParse(sFetchM2K, out m_FetchM2k))
                m_FetchM2k = true; //default                        

            // When the table, items and fields all load from local files, the server start moves
            // to a timer callback, so Initialize returns at once with cached data. Otherwise the
            // start runs inline with full daily initialisation, and a failure asks the core to
            // shut down.
            if (InitDirty())
            {
                // Wait for files
                m_InitTimer = new Timer(InitCallback, null, 0, Timeout.Infinite); //start now, once
                return true;
            }

            bool res = StartM2k(true);
            if (!res)
                CoreServer.NotifyListeners(null, "shutdown");
            return res;

        }

        public bool IsDataConnected { get; set; }

        /// <summary>
        /// Stops at the first failing step, so a false result can leave earlier managers already
        /// loaded.
        /// </summary>
        private bool InitDirty()
        {
            if (!SolvelinTable.LoadFromFile())
                return false;

            if (!M2kItemsManager.Instance.Initialize())
                return false;

            if (!m_FieldsManager.Initialize())
                return false;

            return true;
        }

        /// <summary>
        /// Counts every StartM2k call; MainMgmThread resets it after ten minutes of running and
        /// compares it with MaxM2kRestarts.
        /// </summary>
        int m_M2kRestarts = 0;



        /// <summary>
        /// Launches and connects the server, checks its version, optionally rebuilds daily data,
        /// items and fields, then prefetches and starts the worker threads and save timer.
        /// Initialize and InitCallback turn a false result into a shutdown notice. do_init is false
        /// on the cached start path and on every restart.
        /// </summary>
        public bool StartM2k(bool do_init)
        {

            m_M2kRestarts++;

            // Get m2k ace server version

            string reqmgmVersion = Misc.GetAppConfigString(m_AppM2kConfigSectionName, "MgmMinVersion", "");

            // Returns without launching when Mgm is already connected.
            StartM2kServer();


            if (m_M2KProc == null)
                return false;

            if (!m_Mgm.Connected)
            {
                AceLogger.WriteError("Cannot connect to MGM..Retry limit exceeded.. Cannot continue");
                return false;
            }

            // Versions are compared as text with string.Compare; an empty minimum, the default,
            // accepts any version.
            if (string.Compare(m_Mgm.M2kVersion, reqmgmVersion) < 0)
            {
                AceLogger.WriteError("This M2kProvider requires at least {0} version of M2K.\nYour M2K version is: {1}", reqmgmVersion, m_Mgm.M2kVersion);
                return false;
            }


            if (do_init)
            {

                bool branchesChanged;
                // branchesChanged reports whether daily initialisation found a new branch set;
                // listeners hear of it only after items and fields are rebuilt.
                if (!m_Daily.Initialize(out branchesChanged))
                {
                    AceLogger.WriteError("M2kRTProvider: SolvelinDaily initialization failed");
                    return false;
                }

                if (!M2kItemsManager.Instance.Initialize())
                {
                    AceLogger.WriteError("M2kItemsManager initialize failed");
                    return false;
                }

                //take fields from SolvelinTable
                if (!m_FieldsManager.Initialize())
                {
                    AceLogger.WriteError("M2kFieldsManager initialize failed");
                    return false;
                }

                if (branchesChanged)
                    CoreServer.NotifyListeners(this, CoreResult.branchesChangedNotify.ToString());
            }


            // The first prefetch runs on the calling thread before the polling thread starts.
            DoPrefetch(firstTime: true);

            m_MainMgmThread = new Thread(new ThreadStart(this.MainMgmThread));
            m_MainMgmThread.IsBackground = true;
            m_MainMgmThread.Name = "MainMgmThread";
            m_MainMgmThread.Start();

            m_WatchDogThread = new Thread(new ThreadStart(this.WatchDogThread));
            m_WatchDogThread.IsBackground = true;
            m_WatchDogThread.Name = "M2kWatchDog";

            // Without this check, time spent stopped in a debugger could pass the keep-alive limit
            // and end the process.
            if (!Debugger.IsAttached)
                m_WatchDogThread.Start();

            // One-shot timer; SaveToFileCallback re-arms it only after each run finishes, so runs
            // never overlap.
            m_SaveToFileTimer = new Timer(SaveToFileCallback, null, m_SaveDataPeriod, Timeout.Infinite);

            CoreServer.NotifyListeners(this, "!notify!M2R!M2k and M2kRTProvider ready");

            return true;

        }

        /// <summary>
        /// Timer callback for the cached start and for each restart; it skips daily initialisation
        /// and asks the core to shut down when the start fails.
        /// </summary>
        void InitCallback(object state)
        {
            if (!StartM2k(false)) //no others
            {
                AceLogger.WriteError("Failed to start M2k - cannot continue");
                CoreServer.NotifyListeners(null, "shutdown");
            }
        }

        /// <summary>
        /// Saves only when the last save is at least five minutes old, so a save made elsewhere
        /// pushes the next one back; then it re-arms for another period.
        /// </summary>
        void SaveToFileCallback(object state)
        {
            if ((DateTime.Now - SolvelinTable.LastSaved).TotalMilliseconds >= m_SaveDataPeriod)
                SolvelinTable.SaveToFile();

            m_SaveToFileTimer.Change(m_SaveDataPeriod, Timeout.Infinite);
        }

        public DateTime LastTaseTime
        {
            get
            {
                return m_Mgm.LastTaseTime;
            }
        }

        public DateTime LastIntlTime
        {
            get
            {
                return m_Mgm.LastIntlTime;
            }
        }

        public DateTime LastUpdateTime
        {
            get
            {
                return m_Mgm.LastUpdateTime;
            }
        }

        /// <summary>
        /// Filled by GetThubPath from m2k.cfg; CheckNeedRestart compares freshly read values with
        /// these.
        /// </summary>
        public string M2kConnectionMode { get; private set; }
        public string M2kThubPath { get; private set; }

        public string M2kTcpServer { get; private set; }

        /// <summary>
        /// Reads m2k.cfg from the configuration folder into a key map and returns the hub path,
        /// which is empty unless the mode is thub_tcp or thub_dual. tcpSrv is set only for mode tcp
        /// when comm::use_spec_server is yes and comm::tcp_spec_server exists. A missing file, or
        /// one with neither comm::mode nor comm::net_path, returns empty with both outputs empty.
        /// </summary>
        public static string GetThubProperties(out string conmode, out string tcpSrv)
        {
            conmode = tcpSrv = string.Empty;

            string configPath = MGMConfigurationPath;
            string thubPath = string.Empty;

            string mcfgPath = System.IO.Path.Combine(configPath, "m2k.cfg");
            if (!System.IO.File.Exists(mcfgPath))
            {
                AceLogger.WriteError("Cannot find m2k cfg file: " + mcfgPath);
                return thubPath;
            }

            var lines = System.IO.File.ReadAllLines(mcfgPath);
            var d = FileConvert.ProcessM2kConfigFile(lines);
            bool has_conmode = d.ContainsKey("comm::mode");
            bool has_net_path = d.ContainsKey("comm::net_path");


            if (!has_conmode && !has_net_path)
            {
                AceLogger.WriteError("Bad m2k cfg file - no [comm::mode] or comm::net_path");
                return thubPath;
            }

            if (has_conmode)
                conmode = d["comm::mode"].Trim();

            string use_spec_srv, tcp_spec_srv;
            tcpSrv = "";
            if (conmode == "tcp" &&
                d.TryGetValue("comm::use_spec_server", out use_spec_srv) &&
                use_spec_srv.Trim() == "yes" &&
                d.TryGetValue("comm::tcp_spec_server", out tcp_spec_srv))
            {
                tcpSrv = tcp_spec_srv.Trim();

            }


            var netPath = has_net_path ? d["comm::net_path"].Trim() : "";

            Logger.WriteInfo("M2k connection mode is {0}", conmode);

            if (conmode == "thub_tcp" || conmode == "thub_dual")
                thubPath = netPath;

            return thubPath;
        }

        /// <summary>
        /// The hub path is always overwritten, but the mode and TCP server keep their previous
        /// values when the file yields none.
        /// </summary>
        public string GetThubPath()
        {
            string conmode, tcpSrv;
            string thubPath = GetThubProperties(out conmode, out tcpSrv);

            M2kThubPath = thubPath;
            if (conmode != string.Empty)
                M2kConnectionMode = conmode;

            if (tcpSrv != string.Empty)
                M2kTcpServer = tcpSrv;

            return M2kThubPath;
        }

        /// <summary>
        /// Re-reads m2k.cfg. If the mode, TCP server or hub path differs from the stored value, it
        /// asks the core for a stop-start cycle.
        /// </summary>
        public void OnMgmDataConnectionChanged()
        {
            string conmode, tcpSrv;
            string currThubPath = GetThubProperties(out conmode, out tcpSrv);

            bool needRestart = CheckNeedRestart(currThubPath, conmode, tcpSrv);
            Logger.WriteInfo("mgm server connection changed - need restart ({0})", needRestart);

            if (needRestart)
                CoreServer.NotifyListeners(null, "restart"); //do round of stop-start in core
        }

        /// <summary>
        /// Expects exactly PERMS_NO numbers separated by ';', and each unparsable entry becomes -1.
        /// Example: "1;0;x;..." with 24 parts stores 1, 0, -1 and so on, which allows permission 0
        /// only. Text equal to the last call returns early. The text is remembered before
        /// validation, so a rejected string sent again is dropped without a log.
        /// </summary>
        public void OnM2kPerms(string sperms)
        {
            Logger.WriteInfo("perms: {0}", sperms);
            if (m_LastPerms == sperms)
                return;
            m_LastPerms = sperms;

            string[] parts = sperms.Split(new char[] { ';' });
            if (parts.Length != PERMS_NO)
            {
                AceLogger.WriteError("Invalid m2k perms num - ignored");
                return;
            }
            var n_perms = new List<int>();
            for (int i = 0; i < parts.Length; i++)
            {
                int pn = -1;
                if (!int.TryParse(parts[i], out pn))
                    pn = -1;
                n_perms.Add(pn);
            }

            // The list is swapped under its lock so IsAllowPerm never sees it half filled.
            lock (m_PermsList)
            {
                m_PermsList.Clear();
                m_PermsList.AddRange(n_perms);
            }

            OnPermsChanged();

        }

        /// <summary>
        /// Number of entries a perms message must contain.
        /// </summary>
        public const int PERMS_NO = 24;
        List<int> m_PermsList = new List<int>();
        string m_LastPerms = "";

        void OnPermsChanged()
        {
            CoreServer.OnPermissionsChanged();
        }


        /// <summary>
        /// Indexes out of range are denied, which covers every index before the first valid perms
        /// message; only a stored value of exactly 1 allows.
        /// </summary>
        public bool IsAllowPerm(int p)
        {
            lock (m_PermsList)
            {
                if (p < 0 || p >= m_PermsList.Count)
                    return false;
                return m_PermsList[p] == 1;
            }
        }



        /// <summary>
        /// A changed mode always needs a restart; within tcp only the server matters, and within
        /// the hub modes only the path.
        /// </summary>
        bool CheckNeedRestart(string thubPath, string conmode, string tcpSrv)
        {

            if (conmode != M2kConnectionMode)
                return true;

            if (conmode == "tcp" && tcpSrv != M2kTcpServer)
                return true;

            if (conmode == "thub_tcp" || conmode == "thub_dual")
            {
                if (thubPath != M2kThubPath)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Wakes every 300 seconds and ends the process once fetching is on and the last keep-alive
        /// is over 300 seconds old; while fetching is off it never fires. MainMgmThread aborts it
        /// before a restart.
        /// </summary>
        void WatchDogThread()
        {
            const int timeoutSec = 300;

            while (true)
            {
                Thread.Sleep(timeoutSec * 1000);

                if (m_FetchM2k && (DateTime.Now - m_Mgm.LastKeepAlive).TotalSeconds > timeoutSec)
                    break;
            }

            string msg = string.Format("M2kWatchDog: Last KeepAlive received: {0}. > {1} sec - Will terminate.", m_Mgm.LastKeepAlive, timeoutSec);
            AceLogger.WriteError(msg);

            if (DispMesgBox)
                MessageBoxTopMost.Show(msg, "NorvaNoServer", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);

            Environment.Exit(-1);
        }

        /// <summary>
        /// Polls Mgm until the connection drops, running scheduled prefetches and pacing DoWork
        /// calls. After the loop it returns on Close, ends the process, or schedules a restart.
        /// </summary>
        void MainMgmThread()
        {
            DateTime started = DateTime.Now;

            while (true)
            {
                m_Perf.Update(1000);

                if (!m_Mgm.Connected)
                    break;

                if (NeedPrefetchNow())
                    DoPrefetch();

                // With fetching off, the loop only idles once a second, still watching the
                // connection and the prefetch times.
                if (!m_FetchM2k)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                // started is set once per thread, so after ten minutes of running each loop zeroes
                // the restart count, while restarts that fail sooner keep adding up.
                if ((DateTime.Now - started).TotalMinutes > 10)
                    m_M2kRestarts = 0;

                DateTime workStart = DateTime.Now;
                bool busy = m_Mgm.DoWork();
                TimeSpan elapsed = DateTime.Now - workStart;

                // Divided by Mgm's call count, so the means cover whatever span Mgm's counters
                // cover.
                m_Mgm.M2kThreadTime += elapsed.TotalMilliseconds;
                m_MgmThreadMeanTime = m_Mgm.M2kThreadTime / m_Mgm.NumDoWorkCalls;
                m_MgmMeanUpdates = m_Mgm.UpdatedCodes / m_Mgm.NumDoWorkCalls;

                int elapsedMs = (int)elapsed.TotalMilliseconds;
                if (elapsedMs < 0)
                    elapsedMs = 0;

                // Aims at a 10 ms cycle while busy and 100 ms while idle, minus the work time.
                // Example: idle with 30 ms of work sleeps 70 ms; busy with 25 ms of work sleeps 0.
                int period = busy ? 10 : 100;
                Thread.Sleep(Math.Max(0, period - elapsedMs));
            }

            // Close sets m_Closing, so a drop caused by shutdown ends the thread quietly.
            if (m_Closing)
                return;

            m_Mgm.OnMgmDataConnectionStatus(false);

            string err = GetM2kExistError();
            bool permError = IsM2kPermError(err);

            AceLogger.WriteError("MainMgmThread exited, M2K disconnected. Restart #{0}.\r\n{1}", m_M2kRestarts, err);
            Logger.Flush();

            // With the default limit of 10, the count is 10 after the tenth start and a restart is
            // still allowed. It then becomes 11, and the next drop within ten minutes ends the
            // process.
            bool canRestart = m_M2kRestarts <= MaxM2kRestarts;
            // A permission error read from err.ace ends the process regardless of the restart
            // count.
            if (!canRestart || permError)
            {
                // Fixed user-facing message. The permission case adds a second line; otherwise the
                // err.ace text is added when present.
                string msg = "תקלה בתוכנת התקשורת. לא ניתן לאתחל";
                if (permError)
                    msg += "\r\nחסרה הרשאת מגמה 2020";
                else if (!string.IsNullOrEmpty(err))
                    msg = msg + "\r\n" + err;

                if (DispMesgBox)
                    MessageBoxTopMost.Show(msg, "NorvaNoServer", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);

                Environment.Exit(-1);
            }

            // Stopped before the server closes, so it can't end the process while the restart
            // waits; StartM2k creates a new one.
            if (m_WatchDogThread != null)
                m_WatchDogThread.Abort();

            CloseM2kServer();

            // The restart runs one second later on a timer thread through InitCallback, so this
            // thread ends instead of nesting starts.
            m_InitTimer = new Timer(InitCallback, null, 1000, Timeout.Infinite);
        }

        /// <summary>
        /// Runs under the prefetch-times lock so that the first, scheduled and branch-triggered
        /// prefetches never overlap. It records the time so NeedPrefetchNow won't fire again for
        /// the same slot.
        /// </summary>
        void DoPrefetch(bool firstTime = false)
        {
            lock (m_PrefetchTimes)
            {
                m_Mgm.DoPrefetch(firstTime);
                m_PrevPrefetchTime = DateTime.Now;
            }
        }

        public bool FetchM2K
        {
            get { return m_FetchM2k; }
            set { m_FetchM2k = value; }
        }

        public bool FetchM2KNews
        {
            get { return m_FetchM2kNews; }
            set { m_FetchM2kNews = value; }
        }

        public bool FetchM2KTrades
        {
            get { return m_FetchM2kTrades; }
            set { m_FetchM2kTrades = value; }
        }

        /// <summary>
        /// Returns the text of err.ace in the configuration folder, prefixed with "M2k msg: ". It
        /// returns empty when the file is missing, empty or unreadable.
        /// </summary>
        public static string GetM2kExistError()
        {
            string errPath = Path.Combine(MGMConfigurationPath, "err.ace");
            if (!File.Exists(errPath))
                return string.Empty;

            string result = "";
            try
            {
                using (StreamReader reader = new StreamReader(errPath))
                {
                    result = reader.ReadToEnd();
                }

                if (!string.IsNullOrEmpty(result))
                    result = "M2k msg: " + result;

                return result;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Matches the two permission-error texts that GetM2kExistError can return; empty input is
        /// not an error.
        /// </summary>
        public static bool IsM2kPermError(string err)
        {
            if (string.IsNullOrEmpty(err))
                return false;

            return Regex.IsMatch(err, @"2020 perm \(\d+\) is missing") ||
                   Regex.IsMatch(err, @"2020 requested perm \(\d\) is not exist");
        }


        /// <summary>
        /// Times shown by GetStatus; DateTime.MinValue means the event has not happened yet.
        /// </summary>
        DateTime m_LastBranchesChanged = DateTime.MinValue;
        DateTime m_LastM2kDaily = DateTime.MinValue;
        /// <summary>
        /// Sets m_Closing first so MainMgmThread won't restart when it sees the disconnect. It then
        /// stops the server, drops cached pages and saves the table.
        /// </summary>
        public override void Close()
        {
            m_Closing = true;
            CloseM2kServer();
            Logger.WriteInfo("M2kProvider closed");

            lock (m_InfoPagesCache) { m_InfoPagesCache.Clear(); }

            //
            // Save cache to file
            //
            SolvelinTable.SaveToFile();

        }


        /// <summary>
        /// Read by MainMgmThread after its loop to tell a shutdown from a lost connection.
        /// </summary>
        bool m_Closing = false;
        /// <summary>
        /// Handle of the launched server; null means it was not launched, the launch failed, or it
        /// was closed.
        /// </summary>
        Process m_M2KProc = null;

        /// <summary>
        /// Launches m2k.exe with -ace, or with the M2KCmd setting in its place, adding -aceperms
        /// when MaxUsers is above 1. It then tries up to ten times to connect to localhost on
        /// M2Kport, default 11000. After a launch failure m_M2KProc is null, which StartM2k treats
        /// as failure.
        /// </summary>
        private void StartM2kServer()
        {
            if (m_Mgm.Connected)
                return;

            var configPath = MGMConfigurationPath;

            var configServerPath = configPath + "\\m2k.exe";

            Logger.WriteInfo("Launching MGM Server... ({0})", configServerPath);

            if (!File.Exists(configServerPath))
            {
                m_M2KProc = null;
                AceLogger.WriteError("Solvelin M2K server not found. File {0} is missing", configServerPath);
                return;
            }

            string extra = Misc.GetAppConfigString(m_UserM2kConfigSectionName, "M2KCmd", "");

            m_M2KProc = new Process();
            m_M2KProc.StartInfo.FileName = configServerPath;
            m_M2KProc.StartInfo.WorkingDirectory = configPath;
            m_M2KProc.StartInfo.Arguments = "-ace";
            if (!string.IsNullOrEmpty(extra))
                m_M2KProc.StartInfo.Arguments = extra;

            var max_users = MaxUsers;
            // A multi-user launch is refused while another instance holds the named mutex; as the
            // logged message says, that one must be rerun with the user limit.
            if (max_users > 1)
            {
                if (IsM2KAceRunning())
                {
                    AceLogger.WriteError("Failed to launch " + m_M2KProc.StartInfo.FileName + ". m2k is running, need to rerun with Max Users");
                    m_M2KProc = null;
                    return;
                }
                else
                    m_M2KProc.StartInfo.Arguments += string.Format(" -aceperms {0}", max_users);
            }

            if (!m_M2KProc.Start())
            {
                AceLogger.WriteError("Failed to launch " + m_M2KProc.StartInfo.FileName);
                m_M2KProc = null;
                return;
            }

            // make 10 attempts to connect to MGM server
            var port = Misc.GetAppConfigInt(m_AppM2kConfigSectionName, "M2Kport", 11000);
            // Waits 3 seconds before the first try and 6 before each later one, so ten failures
            // take 3 + 9 × 6 = 57 seconds; StartM2k then reads Mgm.Connected for the outcome.
            int delay_milli = 3000;//  3 seconds
            for (int i = 0; i < 10; i++)
            {
                Logger.WriteInfo("Trying to connect to MGM server (Try {0} 0f 10)", i + 1);
                System.Threading.Thread.Sleep(delay_milli);

                if (m_Mgm.Connect("localhost", port))
                    break;

                delay_milli = 6000; // 6 seconds
            }
        }

        /// <summary>
        /// Launches the server in setup mode with -acesetup and does not connect. It reuses
        /// m_M2KProc, so a later CloseM2kServer acts on this process.
        /// </summary>
        public void StartM2kForConfig()
        {

            var configPath = MGMConfigurationPath;

            var configServerPath = configPath + "\\m2k.exe";

            Logger.WriteInfo("Launching MGM Server For Config... ({0})", configServerPath);

            if (!File.Exists(configServerPath))
            {
                m_M2KProc = null;
                AceLogger.WriteError("Solvelin M2K server not found. File {0} is missing", configServerPath);
                return;
            }

            m_M2KProc = new Process();
            m_M2KProc.StartInfo.FileName = configServerPath;
            m_M2KProc.StartInfo.WorkingDirectory = configPath;
            m_M2KProc.StartInfo.Arguments = "-acesetup"; //for configuration...

            if (!m_M2KProc.Start())
            {
                AceLogger.WriteError("Failed to launch " + m_M2KProc.StartInfo.FileName);
                m_M2KProc = null;
                return;
            }

        }

        /// <summary>
        /// Name of a system mutex that IsM2KAceRunning probes.
        /// </summary>
        string m_M2kAceRunMutex = "VTL NO DUP PROG = M2KAC";

        /// <summary>
        /// Mutex.OpenExisting throws when no such mutex exists, and any exception here counts as
        /// not running.
        /// </summary>
        private bool IsM2KAceRunning()
        {
            try
            {
                Mutex mux = Mutex.OpenExisting(m_M2kAceRunMutex);
                //if no mutex (first instance of m2k) we get exception.
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region My Methods

        /// <summary>
        /// A null item or field gives InvalidParameters; only the context's symbol is passed on.
        /// </summary>
        public override object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
                return CoreResult.InvalidParameters;

            string contextid = (context == null) ? null : context.Symbol;
            return GetData(item, f, contextid);
        }

        /// <summary>
        /// Internal field names are dispatched first. A regular field must be known, not calculated
        /// and without a Source, and it must apply to a known m2k item. A cached double is scaled
        /// by the field's Multiplier: 12.5 with multiplier 0.01 gives 0.125. On a miss with a
        /// numeric item code, a fetch is queued and null is returned; a non-numeric code gives
        /// NotFound.
        /// </summary>
        public object GetData(Item item0, Field field0, string contextid = null)
        {
            string itemcode = item0.Symbol, fieldname = field0.Symbol;

            // A leading underscore is dropped, so "_last" and "last" resolve to the same field.
            if (!string.IsNullOrEmpty(fieldname) && fieldname[0] == '_') //m2k encoding
                fieldname = fieldname.Remove(0, 1);

            if (fieldname == "trades_internal_") //trades_internal_
            {
                var trades = GetTrades(itemcode);
                if (trades == null)
                    return CoreResult.NotInCache;
                return trades;
            }

            if (fieldname == "sumjumbovalue2sec" || fieldname == "maxvalue2sec" || fieldname == "registered_trades")
                return GetTradesData(itemcode, fieldname, contextid);

            if (fieldname == "messages_internal_") //info pages
                return GetInfoPage(itemcode);

            if (fieldname == "msggroup_internal_")
                return GetMsgGroup(itemcode);

            var f = m_FieldsManager.GetField(fieldname);
            if (f == null || f.Calculated || !string.IsNullOrEmpty(f.Source))
                return CoreResult.NotFound;

            var m2k_item = M2kItemsManager.Instance.GetItem(itemcode);
            if (m2k_item == null || !f.IsWithItem(m2k_item))
                return CoreResult.NotFound;

            //first try what we got  - in TaseTable
            object result = m_SolvelinTable.GetData(itemcode, fieldname);

            // result stays null after queuing, so callers see null until the value arrives in the
            // table.
            if (result == null)
            {
                int seccode;
                if (!int.TryParse(itemcode, out seccode))
                    return CoreResult.NotFound;

                TryGetData(seccode, fieldname);
            }
            else if (result is double && f.Multiplier != 1.0) // tick_size in f.Multiplier
                result = f.Multiplier * (double)result;

            return result;
        }



        /// <summary>
        /// Queues one fetch of a field for a security code. Fields without a positive number are
        /// skipped, and a request equal to one already queued, by SimpleRequest's equality, is not
        /// added again.
        /// </summary>
        public void TryGetData(int seccode, string fieldid)
        {
            var fieldnum = m_FieldsManager.GetFieldNum(fieldid);

            if (fieldnum <= 0)
                return;

            SimpleRequest req = new SimpleRequest(seccode, fieldnum);

            lock (m_Requests)
            {
                if (m_Requests.Contains(req))
                    return;
                m_Requests.Enqueue(req);
            }
        }

        /// <summary>
        /// Request for a message page, built with field number 0. Two are equal when both are page
        /// requests with the same code, which lets RequestInfoPage queue each page once.
        /// </summary>
        internal class InfoPageRequest : SimpleRequest
        {
            internal InfoPageRequest(int code) : base(code, 0) { }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                var sr = obj as InfoPageRequest;
                if (sr == null)
                    return false;
                else
                    return (SecCode == sr.SecCode);
            }
        }


        /// <summary>
        /// Shared by value and page requests; every change takes its lock.
        /// </summary>
        Queue<SimpleRequest> m_Requests = new Queue<SimpleRequest>();

        public int RequestsInQueue()
        {
            lock (m_Requests)
            {
                return m_Requests.Count;
            }
        }

        /// <summary>
        /// gets a request to fetch from m2k
        /// </summary>
        /// <returns></returns>
        public SimpleRequest GetSimpleRequest()
        {
            // Quick unlocked exit when empty; the count is checked again under the lock because
            // another thread may have taken the last request.
            if (m_Requests.Count == 0)
                return null;
            SimpleRequest result = null;

            lock (m_Requests)
            {
                if (m_Requests.Count == 0)
                    return null;
                result = m_Requests.Dequeue();
            }

            return result;
        }

        /// <summary>
        /// Pending command texts; equal texts are queued only once.
        /// </summary>
        Queue<string> m_Commands = new Queue<string>();

        public void AddM2kCommand(string cmd)
        {
            lock (m_Commands)
            {
                if (m_Commands.Contains(cmd))
                    return;
                m_Commands.Enqueue(cmd);
            }
        }

        /// <summary>
        /// Returns an empty string when nothing is queued.
        /// </summary>
        public string GetM2kCommand()
        {
            string result = string.Empty;
            if (m_Commands.Count == 0)
                return string.Empty;

            lock (m_Commands)
            {
                result = m_Commands.Dequeue();
            }

            return result;
        }

        /// <summary>
        /// At a new trade day the page cache is emptied and each trade list cleared.
        /// </summary>
        internal void OnNewTradeDay()
        {
            lock (m_InfoPagesCache) { m_InfoPagesCache.Clear(); }

            ResetTrades();
        }


        #region trades 20.11.18
        /// <summary>
        /// Pending trade-list fetches, deduplicated by SimpleTradeRequest equality.
        /// </summary>
        Queue<SimpleTradeRequest> m_TradeRequest = new Queue<SimpleTradeRequest>();
        Dictionary<string, Trades> m_TradesDictionary = new Dictionary<string, Trades>(); //item.symbol --> trades

        /// <summary>
        /// itemid must be a known item whose code parses as an integer; otherwise the result is
        /// NotFound. With no list cached yet, a fetch is queued and NotAvailable is returned until
        /// SetTrades stores one. A cached list has its open rate refreshed before it is returned.
        /// </summary>
        public override object GetTrades(string itemid)
        {
            //itemid is string of short code - like "5"
            ItemInfo item = M2kItemsManager.Instance.GetItem(itemid);
            int seccode;
            if (item == null || !int.TryParse(itemid, out seccode))
                return CoreResult.NotFound;

            Trades tr = GetTrades(item);

            if (tr == null)
            {
                AddTradesRequest(item, seccode);
                return CoreResult.NotAvailable; //159
            }


            //5.6.19
            UpdateTradeOpenRate(tr);

            return tr;
        }

        /// <summary>
        /// The open rate is set only when the last trade is a real trade, taking the "open" field
        /// through GetData. A non-double answer, such as NotInCache or a null while the value is
        /// being fetched, leaves the rate unchanged.
        /// </summary>
        private Trades UpdateTradeOpenRate(Trades trades)
        {
            //21.4.20
            if (trades == null)
                return null;
            CoreTradeInfo ti = trades.GetLastTrade() as CoreTradeInfo;
            if (ti != null && ti.IsRealTrade())
            {
                var open = GetData(trades.CoreItem, new Field("open"));
                if (open != null && open is double) //NotInCache
                {
                    trades.SetOpenRate((double)open);
                }
            }
            return trades;
        }

        private void AddTradesRequest(ItemInfo item, int seccode)
        {
            SimpleTradeRequest req = new SimpleTradeRequest(item, seccode);
            lock (m_TradeRequest)
            {
                if (!m_TradeRequest.Contains(req))
                    m_TradeRequest.Enqueue(req);
            }
        }


        /// <summary>
        /// Looked up by item symbol under the dictionary lock; null when absent.
        /// </summary>
        private Trades GetTrades(Item item)
        {
            if (item == null)
                return null;

            lock (m_TradesDictionary)
            {
                Trades result;
                if (!m_TradesDictionary.TryGetValue(item.Symbol, out result))
                    return null;
                return result;
            }
        }

        /// <summary>
        /// Replaces any list stored for the symbol; later AddTrade calls only take effect once a
        /// list is stored here.
        /// </summary>
        public void SetTrades(Item item, Trades trades)
        {
            if (item == null || trades == null)
                return;

            lock (m_TradesDictionary)
            {
                m_TradesDictionary[item.Symbol] = trades;
            }
        }

        /// <summary>
        /// Clears each list but keeps the entries, so AddTrade still accepts trades for those items
        /// on the new day; listeners are then told a new trade day began.
        /// </summary>
        public void ResetTrades()
        {
            int num;
            lock (m_TradesDictionary)
            {
                num = m_TradesDictionary.Count;
                foreach (var x in m_TradesDictionary.Values)
                {
                    x.Clear();
                }
            }

            Logger.WriteInfo("Reset Trades (for {0} items)", num);

            CoreServer.NotifyListeners(this, CoreResult.newTradeDayNotify.ToString());

        }

        public string CachedMemoryString()
        {
            return string.Format("Trades Cache= {0}", m_TradesDictionary.Count);
        }

        /// <summary>
        /// Trades for items with no stored list are dropped. The open-rate update runs while the
        /// dictionary lock is held.
        /// </summary>
        public void AddTrade(ItemInfo item, CoreTradeInfo ti)
        {
            if (item == null || ti == null)
                return;

            lock (m_TradesDictionary)
            {
                Trades trd;
                if (!m_TradesDictionary.TryGetValue(item.Symbol, out trd))
                    return; //just ignore

                trd.Add(ti);

                //5.6.19
                UpdateTradeOpenRate(trd);
            }
        }


        public int RequestsTradesInQueue()
        {
            lock (m_TradeRequest)
            {
                return m_TradeRequest.Count;
            }
        }

        /// <summary>
        /// Returns null when nothing is queued.
        /// </summary>
        public SimpleTradeRequest GetSimpleTradeRequest()
        {
            SimpleTradeRequest result = null;
            lock (m_TradeRequest)
            {
                if (m_TradeRequest.Count > 0)
                    result = m_TradeRequest.Dequeue();
            }
            return result;
        }
        #endregion

        #region Implementation Helpers

        /// <summary>
        /// When the server is not connected, the process is killed at once. Otherwise Mgm
        /// disconnects and the process gets 60 checks 500 ms apart, 30 seconds in all, to exit by
        /// itself before it is killed. m_M2KProc ends up null on every path.
        /// </summary>
        void CloseM2kServer()
        {
            if (m_M2KProc == null)
                return;

            if (!m_Mgm.Connected)
            {
                if (!m_M2KProc.HasExited)
                    m_M2KProc.Kill();
                m_M2KProc = null;
                return;
            }

            m_Mgm.Disconnect();
            for (int i = 0; i < 60; i++)
            {
                if (m_M2KProc.HasExited) //m2k shuts itself
                {
                    m_M2KProc = null;
                    return;
                }
                System.Threading.Thread.Sleep(500);
            }

            //take that...
            m_M2KProc.Kill();
            m_M2KProc = null;
        }

        /// <summary>
        /// Reads sec_type_code through the core server for the lower-cased symbol. Null or a
        /// non-double gives NotAvailable, a CoreResult such as NotInCache passes through, and a
        /// double is mapped by ItemTypeFromMF203.
        /// </summary>
        public object GetItemType(Item item)
        {
            var secType = CoreServer.GetData("", item.Symbol.ToLower(), "sec_type_code");
            if (secType == null)
                return CoreResult.NotAvailable;

            if (secType is CoreResult) // NotInCache
                return secType;

            if (!(secType is double))
                return CoreResult.NotAvailable;

            return ItemTypeFromMF203((double)secType, item);
        }

        /// <summary>
        /// Rounds the code with Convert.ToInt32 and maps it by the switch. Codes 21 and 44 become
        /// Cross when type_tase is 4 and Stock otherwise; unlisted codes give undef.
        /// </summary>
        internal ItemType ItemTypeFromMF203(double secType, Item item)
        {
            int type = Convert.ToInt32(secType);
            switch (type)
            {
                case 15: return ItemType.FXrate;
                case 20:
                case 26:
                case 55: return ItemType.Index;
                case 21:
                case 44:
                    {
                        var typeTase = CoreServer.GetData("", item.Symbol.ToLower(), "type_tase");
                        if (typeTase != null && typeTase is double && (double)typeTase == 4) // crossrates?
                            return ItemType.Cross;
                        return ItemType.Stock;
                    }
                case 45: return ItemType.Options;
                case 47: return ItemType.Warrants;
                case 22:
                case 46:
                case 51: return ItemType.Etfs;
                case 23:
                case 35:
                case 43:
                case 49:
                case 52:
                case 53:
                case 57: return ItemType.Bond;
                case 24:
                case 50: return ItemType.Stripped_Bond; //Stripped coupons, Stripped principal
                case 41: return ItemType.Futures; //Future
                case 42: return ItemType.FutureOptions; //Option on future
                case 56: return ItemType.RealTimeBond;
            }

            return ItemType.undef;
        }


        /// <summary>
        /// A null field gives InvalidParameters and an unknown symbol gives NotFound.
        /// </summary>
        public override object GetFieldInfo(string userId, Field field)
        {
            if (field == null)
                return CoreResult.InvalidParameters;

            var res = m_FieldsManager.GetField(field.Symbol);
            if (res == null)
                return CoreResult.NotFound;

            return res;

        }

        public override FieldInfoList GetAllFields(string userId)
        {
            return m_FieldsManager.GetFields();
        }

        public override ItemInfo GetItemInfo(string userId, string symbol)
        {
            return M2kItemsManager.Instance.GetItem(symbol);
        }

        public override ItemInfoList GetAllItems(string userId)
        {
            return M2kItemsManager.Instance.GetAllItems();
        }

        /// <summary>
        /// A csv-files-changed notice is treated as a core-daily notice, and that notice is queued
        /// as an m2k command to be picked up through GetM2kCommand.
        /// </summary>
        public override void OnNotification(string msg)
        {
            if (msg == CoreResult.csvFilesChangedNotify.ToString()) //init notify got here
                msg = CoreResult.coredailyFileNotify.ToString(); //delayed -> push MainMgmThread

            if (msg == CoreResult.coredailyFileNotify.ToString())
                AddM2kCommand(msg);
        }

        #endregion

        /// <summary>
        /// Strips a leading "solvelin:" and trims what follows; a symbol equal to the prefix alone
        /// or shorter is returned unchanged, and null passes through as null.
        /// </summary>
        public static string RemoveOldPrefix(string symbol)
        {
            // remove solvelin:
            if (symbol != null && symbol.Length > Prefix.Length &&
                   symbol[0] == Prefix[0] &&
                   symbol.StartsWith(Prefix))
            {
                symbol = symbol.Remove(0, Prefix.Length).Trim();
            }
            return symbol;
        }


        #endregion
        /// <summary>
        /// Only sets a push-message text on Mgm.
        /// </summary>
        public void CallBranchesChanged()
        {
            m_Mgm.m_PushMessage = "push: brancheschanged";
        }

        /// <summary>
        /// Fetch flags default to on; Initialize sets m_FetchM2k from FetchFromM2K, and the polling
        /// and watchdog threads read it.
        /// </summary>
        private bool m_FetchM2k = true;
        private bool m_FetchM2kNews = true;
        private bool m_FetchM2kTrades = true;

        //This method is called when branches.cvs changed
        //1. recreate hierarchy
        //   actually this will recreate full dn2k.cvs and dn2k.cvx..
        //2. Reload BalM and ArrM
        //3. UpdateItems switshes - to resort/update and write CVX
        internal void OnBranchesChanged(bool force = false)
        {
            // On first use the daily helper is fully initialised. Otherwise the hierarchy is
            // redone, and unless force is set nothing more happens when it reports no change or
            // failure. Then the field cache is reset, items reloaded, a prefetch made and
            // listeners told; a failed item reload returns before the prefetch and the notice.
            bool branchesChanged = false;
            if (!m_Daily.IsInitialized)
                m_Daily.Initialize(out branchesChanged);
            else if (!m_Daily.DoHierarchy())
            {
                Logger.WriteInfo("OnBranchesChanged(): Do Hierarchy - no changes detected (or failed) -> BranchesChanged ignored");
                if (!force)
                    return;
            }

            m_FieldsManager.ResetCache();

            if (!M2kItemsManager.Instance.Initialize())
            {
                AceLogger.WriteError("OnBranchesChanged(): M2kItemsManager initialize failed");
                return;
            }

            DoPrefetch();

            m_LastBranchesChanged = DateTime.Now;

            CoreServer.NotifyListeners(this, CoreResult.branchesChangedNotify.ToString());
        }

        /// <summary>
        /// Initialises the daily helper on first use and otherwise runs both daily steps. Items are
        /// reloaded and a branch notice sent only when initialisation reports changed branches. A
        /// prefetch follows on every path, then the time is stamped and listeners told.
        /// </summary>
        internal void OnM2kDaily()
        {
            bool branchesChanged = false;
            if (!m_Daily.IsInitialized)
                m_Daily.Initialize(out branchesChanged);// first time
            else
            {
                m_Daily.OnM2kDaily();
                m_Daily.OnCvsDaily();
            }

            if (branchesChanged)
            {
                M2kItemsManager.Instance.Initialize();
                DoPrefetch();
                CoreServer.NotifyListeners(this, CoreResult.branchesChangedNotify.ToString());
            }
            else // after hierarchy
                DoPrefetch();

            // hierarchy is updated, so fire up
            m_LastM2kDaily = DateTime.Now;
            CoreServer.NotifyListeners(this, CoreResult.m2kdailyNotify.ToString());
        }

        #region infopages


        /// <summary>
        /// Reads the InfoPagesBrJoin list, default "2160001,2160100,2160200". The first code is the
        /// key under which the joined group is cached and served, and every code, the first
        /// included, is a member whose pages are merged into it.
        /// </summary>
        void GetInfoPagesJoin()
        {
            string s = Misc.GetAppConfigString(m_AppM2kConfigSectionName, "InfoPagesBrJoin", null);
            if (string.IsNullOrEmpty(s))
                s = "2160001,2160100,2160200";

            string[] parts = s.Split(new char[] { ',' });
            m_JoinPageNewCode = parts[0].Trim();
            foreach (var x in parts)
                m_JoinPagesCodes.Add(x.Trim());
        }

        string m_JoinPageNewCode;
        /// <summary>
        /// Message groups by page code; member pages of the join set live only inside the group
        /// stored at m_JoinPageNewCode.
        /// </summary>
        Dictionary<string, MsgGroup> m_InfoPagesCache = new Dictionary<string, MsgGroup>();
        HashSet<string> m_JoinPagesCodes = new HashSet<string>();

        /// <summary>
        /// Codes that don't convert to an int are dropped by the catch; an equal page request is
        /// not queued twice.
        /// </summary>
        private void RequestInfoPage(string s)
        {
            int code = 0;
            try
            {
                code = Convert.ToInt32(s);
                var req = new InfoPageRequest(code);
                lock (m_Requests)
                {
                    if (m_Requests.Contains(req))
                        return;
                    m_Requests.Enqueue(req);
                }
            }
            catch { }

        }

        /// <summary>
        /// Same lookup as GetMsgGroup, with a found group converted to an info page; CoreResult
        /// values pass through.
        /// </summary>
        object GetInfoPage(string branchCode)
        {
            object res = GetMsgGroup(branchCode);

            var page = res as MsgGroup;
            if (page != null)
                return page.ToInfoPage();
            return res;
        }

        /// <summary>
        /// On a hit, a join group is returned as its combined group. On a miss, a fetch is queued
        /// (for every member code when the join key is asked) and NotFound is returned until
        /// AddInfoPage fills the cache.
        /// </summary>
        object GetMsgGroup(string branchCode)
        {

            lock (m_InfoPagesCache)
            {
                MsgGroup res;
                if (m_InfoPagesCache.TryGetValue(branchCode, out res))
                {
                    var d = res as MsgGroupJoin;
                    if (d != null)
                        return d.ToJoinMsgGroup();

                    return res;
                }
            }

            if (branchCode == m_JoinPageNewCode) //'215'
            {
                foreach (var x in m_JoinPagesCodes)
                    RequestInfoPage(x);
            }
            else
                RequestInfoPage(branchCode);

            return CoreResult.NotFound;
        }

        /// <summary>
        /// Member pages are merged into the join group: an existing plain group at the join key is
        /// wrapped first, or a new join group starts from this page. Other pages replace any entry
        /// with their id. When the page id was not yet a key, provider caches are cleared after the
        /// lock. Member ids other than the join key are never stored under their own id, so their
        /// pages trigger this on each arrival.
        /// </summary>
        internal bool AddInfoPage(MsgGroup page, bool totalRefresh)
        {
            if (page == null || string.IsNullOrEmpty(page.Id))
                return false;

            bool cacheCleared = false;

            lock (m_InfoPagesCache)
            {

                if (!m_InfoPagesCache.ContainsKey(page.Id))
                    cacheCleared = true;

                if (m_JoinPagesCodes.Contains(page.Id))
                {
                    MsgGroup curr;
                    if (m_InfoPagesCache.TryGetValue(m_JoinPageNewCode, out curr))
                    {
                        var d = curr as MsgGroupJoin;
                        if (d == null)
                        {
                            d = new MsgGroupJoin(m_JoinPageNewCode, curr);
                            m_InfoPagesCache[m_JoinPageNewCode] = d;
                        }
                        d.AddMsgs(page, totalRefresh);
                    }
                    else
                    {
                        //done here to avoid double check mcd if missing both
                        var d = new MsgGroupJoin(m_JoinPageNewCode, page);
                        m_InfoPagesCache[m_JoinPageNewCode] = d;
                    }

                }
                else
                    m_InfoPagesCache[page.Id] = page;
            }

            if (cacheCleared)
                CoreServer.ClearProvidersCache(); //notify clients

            return true;
        }

        #endregion


    }
}
