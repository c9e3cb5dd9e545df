/*
 * Saves and loads snapshot database files, and reports the core's running status. WriteSnapshot
 * copies a template into a temp file, lets every ExternalProvider write into it, then moves it
 * onto the target. LoadSnapshot hands a file to every ExternalProvider, and in Client hub mode it
 * first stops the hub connection, which ResumeConnection later restarts. InitSnapshots reads the
 * autosave XML configuration into the static SnapshotAutosaveInfo and starts a background thread.
 * Once a second that thread drains m_ProviderSnapshotQueue, which SaveProviderSnapshot fills under
 * a lock, into date-named files, and writes a timestamped full snapshot when the periodic schedule
 * is due.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Lanralin.Collections;
using Lanralin.Data;
using FensaVio;
using Lanralin.Core;
using System.Net.NetworkInformation;
using System.ServiceModel.Web;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Web.UI;

namespace Lanralin.Core {
    public partial class NorvaNoServer : ICoreServer, ICoreBase
    {
        /// <summary>
        /// Pair key with value equality; the constructor rejects nulls, so GetHashCode and Equals
        /// never dereference a null field.
        /// </summary>
        private class ProviderTuple
        {
            public string item;
            public string field;

            public ProviderTuple(string i, string f)
            {
                if (i == null || f == null)
                    throw new AceException("bad provider tuple");
                item = i;
                field = f;
            }

            public override int GetHashCode()
            {
                // XOR makes a swapped pair such as ("a","b") and ("b","a") hash alike, but Equals
                // compares the fields in order, so the two stay distinct keys.
                return item.GetHashCode() ^ field.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                var o = obj as ProviderTuple;
                if (o == null) return false;
                return item == o.item && field == o.field;
            }
        }

        private class RecursionKey
        {
            public string itemid;
            public string fieldid;
        }

        private struct NotifyArgs
        {
            public ICoreNotify sender;
            public string message;
            public NotifyArgs(ICoreNotify p, string s)
            {
                sender = p;
                message = s;
            }
        }

        /// <summary>
        /// Shared by every instance: backup is off and the periodic schedule is disabled until
        /// LoadSnapshotAutosaveConfiguration sets them.
        /// </summary>
        private static class SnapshotAutosaveInfo
        {
            public static bool Backup = false;
            public static AutoSavePeriodic Periodic = new AutoSavePeriodic() { Enabled = false };
        }

        /// <summary>
        /// Schedule for periodic saves: a time-of-day window from Start to End, the minimum gap
        /// Frequency between saves, and the weekdays it applies to.
        /// </summary>
        private class AutoSavePeriodic
        {
            public bool Enabled;
            public TimeSpan Start;
            public TimeSpan End;
            public TimeSpan Frequency;
            public HashSet<DayOfWeek> Days = new HashSet<DayOfWeek>();
        }

        internal enum RecordingStatus
        {
            None,
            Record,
            Playback
        }

        /// <summary>
        /// Splits the text rx.Post yields after the first test on '&amp;'. Pieces failing the '='
        /// test, or whose value fails the braced-pattern test, are skipped, so a template failing
        /// the first test gives an empty result.
        /// </summary>
        private Lanralin.Collections.DSi<string> MapWebGetParams(string template)
        {
            var prms = new Lanralin.Collections.DSi<string>();                
            if (template == (rx)"\\?") {
                template = rx.Post;
                var w = template.Split('&');
                foreach (var item in w) {
                    if (item == (rx)"=") {
                        var p = rx.Pre;
                        var v = rx.Post;
                        if (v == (rx)"^{(.*)}$") {
                            v = rx.D1;
						} else {
							continue;
						}
						// A pair whose name equals its extracted value is not added.
						if (p != v)
							prms.Add(p, v);
                    }
				}
            }
            return prms;
		}
        /// <summary>
        /// Maps each public instance method name, including inherited attributes, to its
        /// WebGetAttribute; the output is created even when no method carries one.
        /// </summary>
        public static void CollectWebAttributes(Type type, out Lanralin.Collections.DSi<WebGetAttribute> wgattrs)
        {
            wgattrs = new Lanralin.Collections.DSi<WebGetAttribute>();
            var methodInfos = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
            foreach (var methodInfo in methodInfos) {
                var attrs = methodInfo.GetCustomAttributes(true);
                if (attrs != null) {
                    foreach (var attr in attrs) {
                        var pub = attr as WebGetAttribute;
                        if (pub != null) {
                            // Assignment overwrites, so overloads sharing a name keep whichever
                            // attribute was found last.
                            wgattrs[methodInfo.Name] = pub;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every new snapshot file starts as a copy of this template under the run directory.
        /// </summary>
        string GetSnapshotTemplateFile()
        {
            return Path.Combine(AceFile.Instance.RunDir, SnapshotsDirectory, "snapshot.template.db");
        }

        /// <summary>
        /// Builds the whole snapshot in a temp file before touching the target, so a provider
        /// throwing midway leaves the existing target intact; any failure is logged and yields
        /// false.
        /// </summary>
        internal bool WriteSnapshot(string file)
        {
            try {
                string tmp = AceFile.Instance.GetTempFileName(null, "snapshot.db");
                string tplt = GetSnapshotTemplateFile();
                File.Copy(tplt, tmp);
                Logger.WriteVerbose("WriteSnapshot {0} - copied template {1} to temp file {2}", file, tplt, tmp);

                // Only ExternalProvider entries write into the snapshot; other providers are
                // skipped.
                foreach (var p in m_Providers) {
                    ExternalProvider xp = p as ExternalProvider;
                    if (xp is null)
                        continue;

                    xp.WriteSnapshot(tmp);
                }
                // File.Move throws when the destination exists, so any old file is deleted first.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                Logger.WriteVerbose("WriteSnapshot {0} - done", file);

                return true;
            }
            catch (Exception ex) {
                AceLogger.WriteException(ex, "failed to save file " + file);
                return false;
            }
        }

        /// <summary>
        /// Returns false without changes in Server hub mode or without the "sn" permission.
        /// </summary>
        internal bool LoadSnapshot(string filename)
        {
            if ((HubMode & CoreHubMode.Server) != 0) {
                Logger.WriteWarning("LoadSnapshot: Cant load snapshot in Server hub mode");
                return false;
            }
            if (!Program.AceServer.AllowPermission("", "sn", true)) {
                AceLogger.WriteError("LoadSnapshot: no permission");
                return false;
            }
            try {
                if ((m_HubMode & CoreHubMode.Client) != 0)
                    HubClientManager2.Instance.StopConnection();

                foreach (var p in m_Providers) {
                    ExternalProvider xp = p as ExternalProvider;
                    if (xp is null)
                        continue;

                    xp.LoadSnapshot(filename);
                }
                // Set only after every provider loaded without an exception; IsSnapshotLoaded
                // reports from it and ResumeConnection clears it.
                m_SnapshotFileLoaded = filename;
                Logger.WriteVerbose("LoadSnapshot {0} - done", filename);
                return true;
            }
            catch (Exception ex) {
                AceLogger.WriteException(ex, "failed to load file " + filename);
                return false;
            }
        }

        /// <summary>
        /// Outside Client hub mode this logs an error and leaves the loaded-file marker set.
        /// </summary>
        internal void ResumeConnection()
        {
            if ((HubMode & CoreHubMode.Client) == 0) {
                AceLogger.WriteError("ResumeConnection: We shouldn't be in snapshot in Server hub mode");
                return;
            }
            HubClientManager2.Instance.ResumeConnection();
            m_SnapshotFileLoaded = null;
        }

        internal bool IsSnapshotLoaded()
        {
            return m_SnapshotFileLoaded != null;
        }

        /// <summary>
        /// The time-stamped name (yyyyMMddHHmmss.db) gives each autosave its own file instead of
        /// the daily one.
        /// </summary>
        internal bool AutoSaveSnapshot()
        {
            return WriteSnapshot(GetSnapshotFileForDate(DateTime.Now, true));
        }

        /// <summary>
        /// Does nothing unless backup is enabled. Only the latest data per provider is kept: a
        /// second call before the save thread drains the queue replaces the first.
        /// </summary>
        public void SaveProviderSnapshot(ExternalProvider p, ExternalProvider.SnapshotData data, 
            ExternalProvider.SnapshotTrades trades, DateTime upd, string version)
        {
            if (!NorvaNoServer.SnapshotAutosaveInfo.Backup) {
                return;
            }
            lock(m_ProviderSnapshotQueue) {
                m_ProviderSnapshotQueue[p] = Tuple.Create(data, trades, upd, version);
            }
        }

        /// <summary>
        /// The configuration is read before the thread starts, since the thread reads
        /// SnapshotAutosaveInfo on every tick.
        /// </summary>
        void InitSnapshots()
        {
            LoadSnapshotAutosaveConfiguration();

            m_SnapshotThread = new Thread(SnapshotSaveThread);
            m_SnapshotThread.IsBackground = true;
            m_SnapshotThread.Start();

        }

        /// <summary>
        /// The relative file name resolves against the current directory. A missing file keeps the
        /// defaults with a verbose log; other errors are logged; either way a summary is logged at
        /// the end.
        /// </summary>
        void LoadSnapshotAutosaveConfiguration()
        {
           const string file = "SnapAutosave.ace";
            try {
                var xDoc = XElement.Load(file);
                LoadAutosaveBackup(xDoc.Element("Backup"));
                LoadAutosavePeriodic(xDoc.Element("Periodic"));
                LoadAutosaveEpisodic(xDoc.Element("Episodic"));
            }
            catch (FileNotFoundException) {
                Logger.WriteVerbose("No snapshot autosave file {0}", file);
            }
            catch (Exception ex) {
                AceLogger.WriteException(ex, "unexpected exception in loading snapshot autosave file " + file);
            }

            // The summary stays empty when neither backup nor periodic saving is enabled.
            var s = "";
            if (SnapshotAutosaveInfo.Backup) {
                s = "Do Backup. ";
            }
            if (SnapshotAutosaveInfo.Periodic.Enabled) {
                s += string.Format("Periodic: from {0} to {1} every {2} On {3}", SnapshotAutosaveInfo.Periodic.Start,
                    SnapshotAutosaveInfo.Periodic.End, SnapshotAutosaveInfo.Periodic.Frequency,
                    string.Join(",", SnapshotAutosaveInfo.Periodic.Days.Select(x => x.ToString())));
            }

            Logger.WriteInfo("Loaded autosave snapshot file {0}: {1}", file, s);
        }

        void LoadAutosaveBackup (XElement xEl)
        {
            if (xEl == null)
                return;
            // Only the exact, case-sensitive string "True" enables backup; "true" or any other
            // value leaves it off.
            SnapshotAutosaveInfo.Backup = xEl.Attribute("Enabled").Value == "True";
        }

        void LoadAutosavePeriodic(XElement xEl)
        {
            // Enabled is set true only after every check passes, so any early return leaves
            // periodic saving off, though fields assigned before that point keep their values.
            SnapshotAutosaveInfo.Periodic.Enabled = false;
            if (xEl == null)
                return;
            var val = xEl.Attribute("Days").Value;
            if (string.IsNullOrEmpty(val)) {
                return;
            }
            // Each comma-separated piece goes through Enum.TryParse; for "Monday,Funday" Monday is
            // added and Funday is logged and skipped.
            var days = val.Split(',');
            foreach (var d in days) {
                DayOfWeek dw;
                if (!Enum.TryParse(d, out dw)) {
                    Logger.WriteWarning("CoreSnapshot LoadAutosavePeriodic - bad day {0} ({1})", d, val);
                    continue;
                }
                SnapshotAutosaveInfo.Periodic.Days.Add(dw);
            }
            if (SnapshotAutosaveInfo.Periodic.Days.Count == 0) {
                Logger.WriteWarning("CoreSnapshot LoadAutosavePeriodic - no days ({0})", val);
                return;
            }
            val = xEl.Attribute("Start").Value;
            TimeSpan ts;
            if (string.IsNullOrEmpty(val) || !TimeSpan.TryParse(val, out ts)) {
                Logger.WriteWarning("CoreSnapshot LoadAutosavePeriodic - bad start time {0}", val);
                return;
            }
            SnapshotAutosaveInfo.Periodic.Start = ts;
            val = xEl.Attribute("End").Value;
            if (string.IsNullOrEmpty(val) || !TimeSpan.TryParse(val, out ts)) {
                Logger.WriteWarning("CoreSnapshot LoadAutosavePeriodic - bad end time {0}", val);
                return;
            }
            SnapshotAutosaveInfo.Periodic.End = ts;
            // The window must be non-empty: a start equal to the end is rejected too.
            if (SnapshotAutosaveInfo.Periodic.Start >= SnapshotAutosaveInfo.Periodic.End) {
                Logger.WriteWarning("CoreSnapshot LoadAutosavePeriodic - end time {0} before start {1}", 
                    SnapshotAutosaveInfo.Periodic.End, SnapshotAutosaveInfo.Periodic.Start);
                return;
            }
            val = xEl.Attribute("Frequency").Value;
            if (string.IsNullOrEmpty(val) || !TimeSpan.TryParse(val, out ts)) {
                Logger.WriteWarning("CoreSnapshot LoadAutosavePeriodic - bad frequency {0}", val);
                return;
            }
            SnapshotAutosaveInfo.Periodic.Frequency = ts;
            // Frequencies under three seconds are rejected: "00:00:02" fails, "00:05:00" is
            // accepted.
            if (SnapshotAutosaveInfo.Periodic.Frequency < new TimeSpan(0,0, 3)) {
                Logger.WriteWarning("CoreSnapshot LoadAutosavePeriodic - bad frequency {0}", SnapshotAutosaveInfo.Periodic.Frequency);
                return;
            }
            SnapshotAutosaveInfo.Periodic.Enabled = true;
        }

        void LoadAutosaveEpisodic(XElement xElement)
        {

        }

        /// <summary>
        /// Loops forever on a background thread. Without the "sn" permission the whole tick is
        /// skipped, so queued entries wait and periodic saves pause.
        /// </summary>
        void SnapshotSaveThread()
        {
            while (true) {
                Thread.Sleep(1000);
                if (!Program.AceServer.AllowPermission("", "sn", true)) {
                    continue;
                }
                lock (m_ProviderSnapshotQueue) {
                    // The queue stays locked for all these writes, so SaveProviderSnapshot callers
                    // block until the drain ends. Each entry is written to the daily file named by
                    // its own update time, so entries from different days land in different files.
                    foreach (var p in m_ProviderSnapshotQueue.Keys) {
                        var val = m_ProviderSnapshotQueue[p];
                        var dt = val.Item3;
                        string file = GetSnapshotFileForDate(dt);
                        try {
                            string template = GetSnapshotTemplateFile();

                            // The template is copied only when that day's file is missing; later
                            // entries and later ticks write into the same file.
                            if (!File.Exists(file)) {
                                File.Copy(template, file);
                                Logger.WriteVerbose("Save Provider Snapshot to {0} - copied template file {1}", file, template);
                            }
                            p.WriteSnapshot(file, p.GetName(), val.Item1, val.Item2, val.Item3, val.Item4);
                        }
                        catch (Exception ex) {
                            // A failed write is logged and its entry is still dropped by the Clear
                            // below, so it is not retried.
                            AceLogger.WriteException(ex,
                                string.Format("failed to save snapshot file {0} for provider {1}", file, p.GetName()));
                        }
                    }

                    m_ProviderSnapshotQueue.Clear();
                }

                // The last-saved time moves only on success, so a failed periodic save is retried
                // on the next tick.
                if (NeedSaveSnapshotPeriodic()) {
                    var now = DateTime.Now;
                    if (AutoSaveSnapshot()) {
                        m_LastSavedSnapshotPeriodic = now;
                    }
				}
            }
        }

        /// <summary>
        /// True when periodic saving is enabled, today is a listed weekday, the time of day lies
        /// within Start to End inclusive, and Frequency has passed since the last save. With 09:00
        /// to 17:00 every ten minutes and a last save at 09:05, a check at 09:14 gives false and
        /// one at 09:15 true.
        /// </summary>
        bool NeedSaveSnapshotPeriodic()
        {
            if (!SnapshotAutosaveInfo.Periodic.Enabled) {
                return false;
            }

            var now = DateTime.Now;
            if (!SnapshotAutosaveInfo.Periodic.Days.Contains(now.DayOfWeek)) {
                return false;
            }
            // Time elapsed since local midnight, compared directly with the configured window.
            var ts = now - now.Date;
            if (ts < SnapshotAutosaveInfo.Periodic.Start) {
                return false;
            }
            if (ts > SnapshotAutosaveInfo.Periodic.End)
            {
                return false;
            }

            var ts1 = now - m_LastSavedSnapshotPeriodic;
            return ts1 >= SnapshotAutosaveInfo.Periodic.Frequency;
        }

		/// <summary>
		/// Resolves a path under the user application-data snapshot directory, creating it if
		/// needed. A creation failure is only logged and the path is still returned, so the
		/// caller's later write fails and is logged there.
		/// </summary>
		string GetSnapshotFileForDate(DateTime dt, bool time = false)
        {
            string dataDir = Path.Combine(AceFile.Instance.UserAppData, SnapshotsDirectory);
            if (!Directory.Exists(dataDir)) {
                try
                {
                    Directory.CreateDirectory(dataDir);
                }
                catch (Exception ex)
                {
                    AceLogger.WriteError("failed to create snapshot dir {0} error={1}", dataDir, ex.Message);
                }
			}
            string fn;
            if (time) {
                fn = string.Format("{0:yyyyMMddHHmmss}.db", dt);
            }
            else {
                fn = string.Format("{0:yyyyMMdd}.db", dt);
            }
            return Path.Combine(dataDir, fn);
        }

        void SetStatus(LanralinCoreStatus s)
        {
            Logger.WriteVerbose("setting status to " + s.ToString());
            m_NorvaNoStatus = s;
        }

        public LanralinCoreStatus CoreStatus()
        {
            return m_NorvaNoStatus;
        }

        /// <summary>
        /// Age is whole minutes since start, truncated: 90.7 minutes gives 90. CoreUsersCount
        /// counts every initialized user even when includeUsers is false and the list is sent
        /// empty.
        /// </summary>
        public CoreSystemStatus CoreStatusExt(bool includeUsers)
        {
            CoreSystemStatus status = new CoreSystemStatus() {
                CoreStatus = Instance.CoreStatus(),
                StatusTime = DateTime.Now,
                StartedTime = Instance.StartedTime,
                Version = FensaVio.Misc.GetVersionString(Program.Version),
                Age = (int) (DateTime.Now - Instance.StartedTime).TotalMinutes
            };

            // Stats are cleaned up before being read; when HubServerStats is null the user list is
            // empty, and TotalBytes is 0 when HubServer is null.
            HubServerStats?.CleanUp();
            ConcurrentDictionary<string, HubClientStats> stats = HubServerStats?.m_Stats;
            HubUserStatus[] coreUsersStatus = FillCoreUsersStatus(stats);
            status.CoreUsersCount = coreUsersStatus.Length;
            status.CoreUsers = includeUsers ? coreUsersStatus : Array.Empty<HubUserStatus>();
            status.Services = Lanralin.LanralinSystemStatus.ServiceStatuses.ToArray();
            status.TotalBytes = HubServer?.TotalEverUpdBytes ?? 0;
            status.TotalErrors = Instance.TotalErrors;
            status.DBErrors = Instance.DbErrors;
            status.ApiUsers = Instance.SecurityManager.GetUsageStats();

            return status;
        }

        /// <summary>
        /// Null entries and entries not yet initialized are left out of the result.
        /// </summary>
        private HubUserStatus[] FillCoreUsersStatus(ConcurrentDictionary<string, HubClientStats> stats)
        {
            if (stats == null)
            {
                return Array.Empty<HubUserStatus>();
            }

            var statuses = new List<HubUserStatus>();
            foreach (var s in stats.Values) {
                if (s == null || !s.IsInit())
                    continue;
                statuses.Add(s.GetHubUserStatus());
            }

            return statuses.ToArray();
        }
    }
}
