/*
 * Implements the account, simulation, notification and command side of the core server. Request
 * methods check their input, hand the work to the account provider, bond calculator, cluster, hub
 * and parameter managers, and mostly report failure as "!error!" strings, CoreError values or null
 * rather than by throwing. Notifications flow through a shared list: NotifyListeners appends a
 * message and signals an event, and the background thread started by InitNotifications drains a
 * snapshot of that list. That thread passes each message to every registered listener except its
 * sender, then reacts to shutdown, restart, config, service-pack and cache-invalidation messages.
 * The ISIN-to-symbol map is rebuilt on a background task and swapped in whole, after which caches
 * are cleared and a notification is queued. Shutdown sets the status, wakes the notification
 * thread, closes the WCF hosts within a shared time budget, and then closes every data provider.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;

using Lanralin.Core;
using Lanralin.Core.Calculator;
using Lanralin.Core.SpreadSheet;
using FensaVio;
using Solvelin.Ace.AccountProvider;
using System.IO;
using System.ServiceModel;
using System.Configuration;

using Lanralin;
using LorroRix;
using System.Web;
using System.Net.NetworkInformation;
using Lanralin.Wcf;
using System.Data;


namespace Lanralin.Core {
    public partial class NorvaNoServer : ICoreServer, ICoreBase {

        /// <summary>
        /// Returns one string per requested field, in request order, so callers can match results
        /// to names by position. Errors are masked per slot, and Error is set only when every field
        /// failed.
        /// </summary>
        public ArrayResponse GetManyFields(string userId, string seccode, string fieldlist, string context = null) {
            ArrayResponse ret = new ArrayResponse();
            if (string.IsNullOrEmpty(seccode) || string.IsNullOrEmpty(fieldlist)) {
                ret.Error = CoreResult.InvalidParameters.ToString();
                return ret;
            }

            // Field names are lower-cased before lookup but not trimmed, so a request such as
            // "last, isin" asks for " isin" with a leading space.
            fieldlist = fieldlist.ToLower();

            string[] fldsa = fieldlist.Split(',');

            StringArray vals = new StringArray();

            bool hasOneValidValue = false;
            string errorValue = string.Empty;
            // Worked example: "last,isin" where only isin fails gives Values ["<last value>",
            // "!error!"] and no Error. If both fail, Error holds the text of the last failure
            // seen.
            foreach (string fld in fldsa) {
                object val = GetData(userId, seccode, fld, context);
                string s = CoreResult.ToString(val);
                // The full error text is kept aside and replaced in the array by the bare
                // "!error!" marker, so slots stay uniform while Error can still carry one detailed
                // message.
                if (s.StartsWith("!error!", StringComparison.Ordinal)) {
                    errorValue = s;
                    s = "!error!";
                }
                else hasOneValidValue = true;
                vals.Add(s);
            }
            // An empty field list cannot reach this point, because of the parameter check, so at
            // least one value was examined before this test.
            if (!hasOneValidValue) ret.Error = errorValue;
            ret.Values = vals;
            return ret;
        }




        /// <summary>
        /// Looks up the user data provider registered under the lower-cased source name. Both a
        /// null source and an unknown source give null, so callers cannot tell the two apart.
        /// </summary>
        internal XElement GetUserMetadata(string userId, string source, string symbol, UserActionType actionType) {
            if (source == null) return null;

            ILanralinUserDataProvider udp;

            if (!m_UserProviders.TryGetValue(source.ToLower(), out udp)) return null;

            return udp.GetUserMetadata(userId, symbol, actionType);
        }


        /// <summary>
        /// A null source returns an "!error!" string, while an unknown source returns null. Callers
        /// must check for both outcomes.
        /// </summary>
        internal string SetUserMetadata(string userId, string source, UserActionType actionType, string xml) {
            if (source == null) return "!error!No source";

            ILanralinUserDataProvider udp;

            if (!m_UserProviders.TryGetValue(source.ToLower(), out udp)) return null;

            return udp.SetUserMetadata(userId, actionType, xml);
        }


        /// <summary>
        /// Account lookups need the account provider to be an AccountProvider instance. Any other
        /// implementation, or none, makes this method and GetAllAccounts return null.
        /// </summary>
        public IAceAccount GetAccount(string userId, Context context) {
            AccountProvider ap = m_AccountProvider as AccountProvider;
            if (ap == null) return null;

            return ap.GetAccount(userId, context);
        }

        public List<IAceAccount> GetAllAccounts(string userId) {
            AccountProvider ap = m_AccountProvider as AccountProvider;
            if (ap == null) return null;

            return ap.GetAllAccounts(userId);
        }




        public object GetOrderSourceData(string userId, string account, string source, string fld) {
            return AccountProvider.GetOrderSourceData(userId, account, source, fld);
        }




        /// <summary>
        /// Builds a Context from the raw context string. The result is null when no account
        /// resolves, so callers must handle a missing name.
        /// </summary>
        public string GetAccountName(string userId, string context) {
            IAceAccount account = this.GetAccount(userId, new Context(context));
            if (account == null) return null;
            return account.Name;
        }

        /// <summary>
        /// A null context gives an empty list, but an unknown account gives null. The two cases are
        /// told apart by the return value.
        /// </summary>
        public List<Item> GetAccountItems(string userId, Context context) {
            if (context == null) return new List<Item>();

            IAceAccount account = this.GetAccount(userId, context);
            if (account == null) return null;

            // The holdings array is copied into a new list, so callers can change the result
            // without touching what the account returned.
            Item[] items = account.GetHoldings(userId);
            return new List<Item>(items);
        }


        /// <summary>
        /// A null context gives an empty list without calling the manager. The headers flag is
        /// passed through unchanged.
        /// </summary>
        public List<Item> GetContextItems(string sid, Context context, bool headers = true) {
            if (context == null) return new List<Item>();

            return AccountProvider.Manager.GetContextItems(sid, context, headers);
        }



        /// <summary>
        /// Always returns a response object. A missing account is reported through Error with the
        /// IAC code, and a null trade list leaves Values empty.
        /// </summary>
        public ExecutionResponse GetItemSimulationTrades(string userId, string itemid, string context) {
            ExecutionResponse ret = new ExecutionResponse();

            IAceAccount account = this.GetAccount(userId, new Context(context));
            if (account == null) {
                ret.Error = "!error!IAC!Account does not exist";
                return ret;
            }
            var trades = account.GetItemSimulationTrades(new Item(itemid));
            if (trades != null)
                foreach (var trade in trades)
                    ret.Values.Add(trade);
            return ret;
        }


        /// <summary>
        /// Follows the shared simulation convention: "done" on success, or an "!error!CODE!text"
        /// string. Any exception from the account is caught and reported as ASE, without details.
        /// </summary>
        public string AddSimulation(string userId, string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context) {
            IAceAccount account = this.GetAccount(userId, new Context(context));
            if (account == null) {
                return "!error!IAC!Account (addsimulation)  does not exist";
            }
            try {
                account.AddSimulation(new Item(itemid), amount, price, commission, time);
            }
            catch {
                return "!error!ASE!AddSimulation failed";
            }
            return "done";
        }


        /// <summary>
        /// The trade id must parse as an int. For example, "42" goes on to the account, while "4.2"
        /// or "abc" returns the INV error before any account lookup.
        /// </summary>
        public string DeleteSimulation(string userId, string tradeid, string context) {
            if (string.IsNullOrEmpty(tradeid)) {
                return "!error!INP!Invalid trade id";
            }
            int id = 0;
            if (!int.TryParse(tradeid, out id)) {
                return "!error!INV!tradeid should be an integer";
            }
            IAceAccount account = this.GetAccount(userId, new Context(context));
            if (account == null) {
                return "!error!IAC!Account does not exist";
            }
            try {
                // A false result from the account means no simulation had that id, and it is
                // reported as SNF rather than as an exception.
                if (!account.DeleteSimulation(id)) {
                    return "!error!SNF!Simulation not found";
                }
            }
            catch {
                return "!error!EXD!Exception in DeleteSimulation";
            }
            return "done";
        }


        /// <summary>
        /// Only an empty or null item id is rejected here. Whether the item has any simulations is
        /// left to the account.
        /// </summary>
        public string DeleteSimulationsForItem(string userId, string itemid, string context) {
            if (string.IsNullOrEmpty(itemid)) {
                return "!error!INP!Invalid item id";
            }
            IAceAccount account = this.GetAccount(userId, new Context(context));
            if (account == null) {
                return "!error!IAC!Account does not exist";
            }
            try {
                account.DeleteSimulationsForItem(new Item(itemid));
            }
            catch {
                return "!error!EXD!Exception in DeleteSimulationsForItem";
            }
            return "done";
        }


        /// <summary>
        /// Clears every simulation in the resolved account. As with the other delete methods,
        /// exceptions become the EXD error string.
        /// </summary>
        public string DeleteAllAccountSimulations(string userId, string context) {
            IAceAccount account = this.GetAccount(userId, new Context(context));
            if (account == null) {
                return "!error!IAC!Account does not exist";
            }
            try {
                account.DeleteAllAccountSimulations();
            }
            catch {
                return "!error!EXD!Exception in DeleteAllAccountSimulations";
            }
            return "done";
        }


        /// <summary>
        /// Fetches the trade list as an internal field of the security. Type "otc" selects the OTC
        /// field, and any other value, including null, selects the regular one.
        /// </summary>
        public Trades GetTrades(string seccode, string type, out CoreError error) {
            if (string.IsNullOrEmpty(seccode)) {
                error = CoreResult.InvalidParameters;
                return null;
            }
            error = CoreResult.NoError;

            object obj = null;
            if (type == "otc") obj = GetData(string.Empty, seccode, "trades_otc_internal_",null);
            else obj = GetData(string.Empty, seccode, "trades_internal_", null);

            Trades t = obj as Trades;
            if (t != null) {
                error = CoreResult.NoError;
                return t;
            }
            // A result that is neither Trades nor CoreError, for example null, is reported as
            // NotInCache so the caller always gets a non-null error with a null return.
            error = obj as CoreError;
            if (error == null) error = CoreResult.NotInCache;
            return null;
        }


        /// <summary>
        /// With a security code, wraps the single lookup in a one-element array, whose element may
        /// be null on failure. Without one, it asks the external provider for every OTC trade and
        /// reports NoError.
        /// </summary>
        public Trades[] GetOtcTrades(string seccode, out CoreError error) {
            string type = "otc";
            if (!string.IsNullOrEmpty(seccode)) return new Trades[] { this.GetTrades(seccode, type, out error) };
            error = CoreResult.NoError;
            return (m_K300Provider as ExternalProvider).GetAllTrades(type);
        }







        /// <summary>
        /// Builds an Item from the symbol and passes every argument, plus an empty final string, to
        /// the bond component. When that component is absent, the NotAvailable text is returned
        /// instead.
        /// </summary>
        public string GetBondCalcData(string userId, string symbol, string bfield, double rate, DateTime calcDate,
            double nextMontInf, double couponPerYear, double nextVariableCoupon) {
            Item item = new Item(symbol);
            if (CoreBond != null) {
                return CoreBond.GetBondCalcData(userId, item, bfield, rate, calcDate, nextMontInf, couponPerYear, nextVariableCoupon, "");
            }
            return CoreResult.NotAvailable.ToString();
        }





        /////////////////////////////////////////////////////////////////////////////////////////
        // server notifications mechanism
        /////////////////////////////////////////////////////////////////////////////////////////

        private void InitNotifications() {
            // A non-null thread marks notifications as already started, so repeated calls neither
            // register listeners again nor start a second thread.
            if (m_NotificationThread != null) return;
            foreach (ICoreNotify dp in m_Providers) this.RegisterNotificationListener(dp);

            // Besides the data providers, the cluster, history-request and inflation-set managers
            // are registered so they receive the same broadcasts.
            this.RegisterNotificationListener(ClusterManager.Instance);
            this.RegisterNotificationListener(HistRequestManager.Instance);
            this.RegisterNotificationListener(InflationSetXlsxManager.Instance);

            this.m_NotificationThread = new System.Threading.Thread(NotifyThread);
            this.m_NotificationThread.Name = "Notifications";
            this.m_NotificationThread.Start();
        }
        /// <summary>
        /// Registration is idempotent: a listener already in the list is not added again, so it
        /// cannot receive a message twice.
        /// </summary>
        public void RegisterNotificationListener(ICoreNotify notif) {
            lock (m_NotificationListeners) {
                if (m_NotificationListeners.Contains(notif)) return;
                m_NotificationListeners.Add(notif);
            }
        }
        public void UnregisterNotificationListener(ICoreNotify notif) {
            lock (m_NotificationListeners) {
                m_NotificationListeners.Remove(notif);
            }
        }
        /// <summary>
        /// Runs for the life of the process. Until the core reaches Representative status it polls
        /// every 10 ms and delivers nothing, so queued messages wait in the list.
        /// </summary>
        private void NotifyThread() {
            while (true) {
                if (this.CoreStatus() != LanralinCoreStatus.Representative) {
                    Thread.Sleep(10);
                    continue;
                }
                // Messages are copied into a local queue under the lock, so dispatch runs without
                // holding it and NotifyListeners can keep adding while listeners run.
                Queue<NotifyArgs> q = new Queue<NotifyArgs>();
                lock (this.m_NotificationsList) {
                    foreach (var n in this.m_NotificationsList) q.Enqueue(n);
                }
                while (q.Count > 0) {
                    NotifyArgs n = q.Dequeue();
                    string msg = n.message;
                    Logger.WriteVerbose("Got notify message {0}", msg);
                    ICoreNotify[] nla = null;
                    // The listener list is copied for each message, so a listener that registers
                    // or unregisters during OnNotification does not disturb this loop.
                    lock (m_NotificationListeners) nla = m_NotificationListeners.ToArray();
                    foreach (ICoreNotify notif in nla) {
                        // The sender is skipped so a provider that raised a notification does not
                        // get its own message back. A null sender, as used by RequestShutdown,
                        // reaches every listener.
                        if (n.sender != notif)
                            notif.OnNotification(msg);
                    }
                    // Each message leaves the shared list only after dispatch. Messages added
                    // since the snapshot stay in the list for the next pass.
                    lock (m_NotificationsList) {
                        if (m_NotificationsList.Contains(n))
                            m_NotificationsList.Remove(n);
                    }
                    // Shutdown first runs any pending upgrade program, then stops the host:
                    // through the service controller when running as a service, otherwise by
                    // exiting. The break leaves later snapshot messages undelivered in this pass.
                    if (msg == "shutdown") {
                        Logger.WriteInfo("'shutdown' message received");
                        if (CoreUpgradeManager.Instance.NeadToRunUpgradeProgram) {
                            CoreUpgradeManager.Instance.RunUpgradeProgram();
                        }
                        if (this.IsService) {
                            Logger.WriteInfo("Stopping service ...");
                            Program.Instance.Stop();
                        }
                        else {
                            Program.Exit();
                        }
                        break;
                    }
                    if (msg == "restart") {
                        RestartServer();
                        break;
                    }

                    // Any of these four messages means item data may have changed, so the ISIN map
                    // is rebuilt in the background.
                    if (msg == CoreResult.csvFilesChangedNotify.ToString() ||
                        msg == CoreResult.branchesChangedNotify.ToString() ||
                        msg == CoreResult.lanralinDbNotify.ToString("main") ||
                        msg == CoreResult.dbPrefetchNotify.ToString()
                        ) {
                        this.FillIsinCache();
                    }

                    if (msg == CoreResult.coredailyFileNotify.ToString()) {
                        TryUpgradingConfig();
                    }
                    // The service pack is applied first. A restart follows only if it succeeded
                    // and RestartAfterServicePack agrees, given a flag that is true during the
                    // first minute after startup.
                    if (msg == CoreResult.coreSpFileNotify.ToString() &&
                        TryPerformServicePack(true) && RestartAfterServicePack(this.m_StartedTime.AddMinutes(1) > DateTime.Now)) {
                        RestartServer();
                    }

                    // A db-prefetch message clears provider caches and rebuilds the hierarchy.
                    // Every other message goes through the finer rules in the else branch.
                    if (msg == CoreResult.dbPrefetchNotify.ToString()) {
                        this.ClearProvidersCache();
                        this.RebuildHierarchy();
                    }
                    else {
                        if (msg == CoreResult.lanralinDbNotify.ToString("main")) {
                            this.LoadItemTypesFromDB();
                        }
                        // Messages whose text starts with "ParamManager" do not flush the caches.
                        // Every other message clears the provider cache, the item view types and
                        // the history cache.
                        if (!msg.StartsWith("ParamManager")) {
                            Logger.WriteVerbose("ClearProvidersCache on message {0}", msg);
                            this.m_ProvidersCache.Clear();
                            this.m_ItemsViewType.Clear();
                            this.ClearHistCache();
                        }
                        if (msg.StartsWith("!error!NssManager")) {
                            this.SetTrayMessage(string.Format("{0}: {1}", DateTime.Now.ToString("s"), msg));
                        }
                        // When the core root directory changes, the shared storage path from the
                        // storage provider is copied into the core config.
                        if (msg == CoreResult.coreRootDirNotify.ToString() && this.m_StroageProvider != null) {
                            this.m_CoreConfig.SetProperty("SharedStoragePath", this.m_StroageProvider.SharedStoragePath, false);
                        }
                    }
                }
                // Blocks until NotifyListeners or Shutdown signals the event, then loops to check
                // status and take a new snapshot.
                this.m_NewNotificationEvent.WaitOne();
            }
        }
        /// <summary>
        /// Patches Core.exe.config from CoreConfigUpg.xml in the run directory when that file
        /// exists and the config is out of date. A successful patch restarts the server.
        /// </summary>
        private void TryUpgradingConfig() {
            string xmlpath = System.IO.Path.Combine(Lanralin.AceFile.Instance.RunDir, "CoreConfigUpg.xml");
            if (!File.Exists(xmlpath)) return;
            string cfgpath = System.IO.Path.Combine(Lanralin.AceFile.Instance.RunDir, "Core.exe.config");
            var v = this.GetVersion();
            try {
                Lanralin.XmlFileUpdater updater = new XmlFileUpdater(xmlpath, cfgpath, "/configuration/applicationSettings/Lanralin.Core.Properties.Settings/setting[@name='ConfigRevision']/value");
                // The version becomes one number for comparison. For example, version 5.12 gives 5
                // + 12 * 0.0001 = 5.0012. A true result from CheckVersion is taken to mean the
                // patch is already applied.
                double d = v.Major + v.Minor * 0.0001;
                if (updater.CheckVersion(d)) {
                    Logger.WriteVerbose("TryUpgradingConfig - config file already updated");
                    return;
                }
                Logger.WriteVerbose("TryUpgradingConfig - config file out of date - upgrading");

                bool success = updater.PatchFile();
                if (success) {
                    Logger.WriteInfo("TryUpgradingConfig - upgraded the config file");
                    RestartServer();
                }
                else {
                    Logger.WriteWarning("TryUpgradingConfig - failed to upgrade the config file");
                }
            }
            catch (Exception e) {
                AceLogger.WriteException(e, "exception in trying to upgrade config");
            }
        }
        /// <summary>
        /// Producer side of the notification queue. It only appends and signals, so callers never
        /// wait for listeners to run. Delivery happens later on the notification thread.
        /// </summary>
        public void NotifyListeners(ICoreNotify sender, string message) {
            NotifyArgs n = new NotifyArgs(sender, message);
            lock (this.m_NotificationsList) {
                this.m_NotificationsList.Add(n);
            }
            this.m_NewNotificationEvent.Set();
        }

        /// <summary>
        /// Restarts by launching Rerun.exe with "core.exe" as its argument. This process exits only
        /// when the launcher started, otherwise it logs and keeps running.
        /// </summary>
        private void RestartServer() {
            Logger.WriteInfo("Restart server ...");
            string args = "core.exe";
            string proc = "Rerun.exe";

            Logger.WriteInfo("Start {0} {1}", proc, args);

            try {
                if (FensaVio.Misc.RunProcess(proc, args, false) != null)
                    Program.Exit();
                else AceLogger.WriteError("failed to run {0} {1} to restart", proc, args);
            }
            catch (Exception e) {
                AceLogger.WriteException(e, "fail to restart program");
            }
        }

        //-------------------------------------------
        public DataTable LanralinDayQuery(string query, out string err) {
            // Pass-through to the day executer. Errors come back through err rather than as
            // exceptions.
            return LanralinDayExecuter.ExecuteQuery(query, out err);
        }
        public object LanralinDayScalar(string query, out string err) {
            return LanralinDayExecuter.ExecuteScalar(query, out err);
        }

        //-------------------------------------------

        public ParamManager2 ParamManager {
            get {
                return this.m_ParamManager;
            }
        }
        public BondCalcProvider BondProvider {
            get {
                return m_BondCalcProvider;
            }
        }

        /// <summary>
        /// Counts only errors reported with type "db" through IncErrorsStatus. TotalErrors reads
        /// the logger's own counter instead.
        /// </summary>
        public int DbErrors {
            get;
            private set;
        }

        public int TotalErrors {
            get {
                return AceLogger.Errors;
            }
        }

        public void IncErrorsStatus(string type) {
            if(type == "db") DbErrors++;
        }

        /// <summary>
        /// Returns the flow rows as text, one row per line, joined with "\n" and each formatted
        /// with ToString(false). It returns "" when there is no bond component or the list is null
        /// or empty.
        /// </summary>
        public string GetIntegrateFlow(string userId, string symbol, double rate, double capital,string infsetName = "") {
            if (CoreBond == null) return "";
            Item item = new Item(symbol);
            var lst = CoreBond.GetIntegrateFlow(userId, item, rate, capital,infsetName);
            if (lst == null || lst.Count == 0) return "";
            string ret = "";
            string sep = "\n";
            for (int i = 0; i < lst.Count; ++i) {
                if (i > 0) ret += sep;
                ret += lst[i].ToString(false);
            }
            return ret;
        }

        public string GetParams(string userId) {
            return ParamManager.GetParamsData(userId);
        }

        /// <summary>
        /// Rejects text that is not well-formed XML with the InvalidParameters text. An empty
        /// string means the document was handed to the parameter manager.
        /// </summary>
        public string SetParams(string userId, string xml) {
            XmlDocument doc = new XmlDocument();
            try {
                doc.LoadXml(xml);
            }
            catch (Exception e) {
                AceLogger.WriteException(e, string.Format("Faild to load Params Xml for {0}", userId));
                return CoreResult.InvalidParameters.ToString();
            }
            ParamManager.SetParamsData(userId, doc, false);
            return "";
        }

        //-------------------------------------------

        public void ProviderCommand(string cmd) {
            // Dispatches a local control command by its lower-cased name. Most commands return at
            // once, and any name not matched falls through to the warning at the end.
            Logger.WriteInfo("Received Provider Command: {0}", cmd);
            string pre = "";
            // When the rx comparison succeeds, rx.Pre becomes the command and rx.Post is kept in
            // pre, which is used only by setlogger.
            if (cmd != null && cmd == (rx)@"\?") {
                pre = rx.Post;
                cmd = rx.Pre;
            }
            switch (cmd.ToLower()) {
                case "exit":
                    Logger.WriteInfo("Local user exit command, closing server...");
                    NorvaNoServer.Instance.RequestShutdown();
                    return;
                case "copysamplesfiles":
                    this.CopySamplesFiles();
                    return;

                case "openthubacefolder":
                    this.OpenThubAceFolder();
                    return;

                case "resetparams":
                    this.ResetParamsTree();
                    return;

                case "clearudfcache":
                    this.m_UDFProvider.ClearResultsCache();
                    return;

                case "snapshot":
                    this.WriteSnapshot(@"temp.db");
                    return;

                case "loadsnapshot":
                    this.LoadSnapshot(@"temp.db");
                    return;
                case "unloadsnapshot":
                    this.ResumeConnection();
                    return;

                case "downloaddb":
                    this.LanralinAdapterDownloadDbs(true);
                    return;

                case "resethubtables":
                    // Hub tables are reset only when the Client hub flag is set, and the command
                    // is silently ignored otherwise.
                    if((m_HubMode&CoreHubMode.Client) == CoreHubMode.None) return;
                    HubClientManager2.Instance.ForceResetTables();
                    return;

                case "setlogger":
                    this.SetLogVerbosity(pre);
                    return;
            }
            Logger.WriteWarning("Unsupported provider command {0}", cmd);
        }
        /// <summary>
        /// Reads level, restore and time from query-string text, such as
        /// "level=verbose&amp;restore=information&amp;time=...". The file verbosity is applied at
        /// once and all three are written to user settings.
        /// </summary>
        private void SetLogVerbosity(string p) {
            var qs = HttpUtility.ParseQueryString(p);
            if (qs == null) return;
            string level = qs["level"];
            string restore = qs["restore"];
            string time = qs["time"];
            Logger.WriteLine("Set Log Verbosity to {0} (Restore to {1} @{2})", level, restore, time);
            SourceLevels verbosity = SourceLevels.Information;
            // Parsing ignores case, so "verbose" maps to SourceLevels.Verbose. A missing or
            // unknown level falls back to Information for the live logger, but the raw text is
            // still stored in settings.
            if (!Enum.TryParse<SourceLevels>(level, true, out verbosity)) verbosity = SourceLevels.Information;
            Logger.FileVerbosity = verbosity;
            string cat = "Lanralin.Core.Properties.Settings";
            Lanralin.Core.Properties.Settings.Default.FileVerbosity = level;
            MainForm.SetoToconfig(cat, "FileVerbosity", System.Configuration.SettingsSerializeAs.String, level, "userSettings");

            Lanralin.Core.Properties.Settings.Default.RestoreFileVerbosity = restore;
            MainForm.SetoToconfig(cat, "RestoreFileVerbosity", System.Configuration.SettingsSerializeAs.String, restore, "userSettings");

            Lanralin.Core.Properties.Settings.Default.RestoreFileVerbosityTime = time;
            MainForm.SetoToconfig(cat, "RestoreFileVerbosityTime", System.Configuration.SettingsSerializeAs.String, time, "userSettings");
        }

        /// <summary>
        /// Deletes the backup copy first and then the parameter tree file, then clears the
        /// in-memory tree. A failure at any step is logged, and the remaining steps are skipped.
        /// </summary>
        private void ResetParamsTree() {
            string fn = Lanralin.AceFile.Instance.GetFilePathForWrite("", ParamManager2.ParametersTreeFileName);
            string fn1 = fn + ".bak";
            try {
                if (File.Exists(fn1)) File.Delete(fn1);
                if (File.Exists(fn)) File.Delete(fn);
                this.m_ParamManager.Clear();
            }
            catch (Exception e) {
                AceLogger.WriteException(e, "Failed to reset params");
            }
        }

        /// <summary>
        /// Info pages and message groups are read as internal fields with an empty user. A wrong
        /// result type becomes null through the as cast.
        /// </summary>
        internal InfoPage GetInfoPage(string pageId) {
            return GetData(string.Empty, pageId, "messages_internal_", null) as InfoPage;
        }
        internal MsgGroup GetMsgGroup(string pageId) {
            return GetData(string.Empty, pageId, "msggroup_internal_", null) as MsgGroup;
        }

        //-------------------------------------------

        public void Shutdown() {
            // The status is set before the event is signalled, so the woken notification thread
            // sees the shutdown status on its next check and goes back to polling.
            this.SetStatus(LanralinCoreStatus.ShutDown);
            this.m_NewNotificationEvent.Set();
            NorvaNoServer.CloseAllServices();
            AlertsManager.Instance.Close();
            foreach (ILanralinDataProvider dp in m_Providers) {
                dp.Close();
            }
        }

        /// <summary>
        /// All hosts share one three-second budget. Each Close gets the time that remains, so if
        /// the first takes 2.5 s the next gets about 0.5 s. Once the budget is spent, or Close
        /// throws, the host is aborted.
        /// </summary>
        private static void CloseAllServices() {
            Logger.WriteVerbose("Closing services");
            DateTime stopTime = DateTime.Now.AddSeconds(3);
            foreach (WcfServiceInfo srvInfo in m_Services.Values) {
                if (srvInfo.ServiceHost != null) {
                    bool isAbort = true;
                    if (stopTime > DateTime.Now) {
                        try {
                            Logger.WriteVerbose("Closing service {0}", srvInfo.Name);
                            srvInfo.ServiceHost.Close(stopTime - DateTime.Now);
                            Logger.WriteVerbose("Closed service {0}", srvInfo.Name);
                            isAbort = false;
                        }
                        catch (Exception e) {
                            AceLogger.WriteException(e, "Failed Closing service " + srvInfo.Name);
                        }
                    }
                    if (isAbort) {
                        Logger.WriteWarning("Aborting service {0}", srvInfo.Name);
                        srvInfo.ServiceHost.Abort();
                    }
                    // The host reference is cleared either way, so a second call skips hosts
                    // already closed or aborted.
                    srvInfo.ServiceHost = null;
                }
            }
            Logger.WriteVerbose("Close services done");
        }

        /// <summary>
        /// Shutdown goes through the notification queue with a null sender, so every listener sees
        /// "shutdown" before the notification thread stops the service or exits.
        /// </summary>
        public void RequestShutdown() {
            this.NotifyListeners(null, "shutdown");
        }

        //-------------------------------------------

        public string GetCluster(string userId, string s) {
            return ClusterManager.Instance.GetCluster(userId, s);
        }

        public Cluster GetClusterFromIdAndTouch(string id) {
            return ClusterManager.Instance.GetClusterFromIdAndTouch(id);
        }

        public CellArrayResponse GetClusterValues(string userId, string cluster) {
            return ClusterManager.Instance.GetClusterValues(userId, cluster);
        }

        /// <summary>
        /// Clears the cluster's cached data first, so the updates that follow contain the full
        /// current set rather than a change list.
        /// </summary>
        public CellArrayResponse GetClusterValues(string clusterId) {
            ClusterManager.Instance.ClearClusterData(clusterId);
            return this.GetClusterUpdates(clusterId);
        }

        public CellArrayResponse GetClusterUpdates(string id) {
            return ClusterManager.Instance.GetUpdates(id, -1, 0, 0, 0, 0);
        }

        //-------------------------------------------
        public ItemInfo[] GetRelatedItems(string userId, string item) {
            if (this.m_RelItemsManager == null) return new ItemInfo[0];

            List<string> lst = this.m_RelItemsManager.GetRelatedItems(item);
            
            List<ItemInfo> res = new List<ItemInfo>();
            for (int i = 0; i < lst.Count; ++i) {
                var ii = this.GetItemInfo(lst[i], userId);
                if (ii != null) res.Add(ii);
            }
            return res.ToArray();
        }



        //-------------------------------------------
        public Stance GetStanceType(Field field) {
            // A field that is not a FieldInfo, or one with no stance, gets a fresh default Stance,
            // so callers never receive null.
            FieldInfo fi = field as FieldInfo;
            if (fi == null) {
                return new Stance();
            }
            Stance fs = fi.Stance;
            if (fs == null) fs = new Stance();
            return fs;
        }

        //-------------------------------------------
        public StanceValue GetStanceValue(string userId, Field field, Item item, object value, double pct,Context context = null) {
            // A string that passes the rx comparison with "::" can name the result directly.
            // rx.Post is parsed case-sensitively as a StanceValue, and a failed parse falls
            // through to the numeric rules.
            if (value is string && (string)value == (rx)"::") {
                StanceValue sv1 = StanceValue.None;
                if (Enum.TryParse<StanceValue>(rx.Post, out sv1)) {
                    return sv1;
                }
            }

            Stance fs = this.GetStanceType(field);
            StanceType fst = fs.Type;
            // CompareWithField ignores the given value. It fetches the named field's value and
            // classifies that with the named field's own stance. Unknown field names give None.
            if (fst == StanceType.CompareWithField) {
                string fnm = fs.CompareField;
                if (fnm == null) return StanceValue.None;
                FieldInfo fi = this.GetFieldInfo(fnm, "");
                if (fi == null) return StanceValue.None;
                object val1 = this.GetDataWithStance(userId, item, fi, context);
                return this.GetStanceValue(userId, fi, item, val1, pct, context);
            }

            if (!(value is double)) {
                return StanceValue.None;
            }
            // Only non-NaN doubles are classified. Other types, including boxed ints, give None.
            double x = (double)value;
            if (double.IsNaN(x)) {
                return StanceValue.None;
            }
            switch (fst) {
                case StanceType.None:
                    return StanceValue.None;
                // Percent stances compare against a reference field, "last" by default. For
                // example, a value of 105 against last 100 gives x = 0.05, which is StrongUp when
                // pct is 0.03 and Up when pct is 0.1.
                case StanceType.LastPct:
                case StanceType.OpenPct:
                    string fnm = fs.CompareField;
                    if (fnm == null) fnm = "last";
                    object frv = this.GetData(userId, item, new Field(fnm), context);
                    double fr = 0;
                    if (frv is double) fr = (double)frv;
                    // A zero value or reference, including a reference that is not a double, gives
                    // None and avoids division by zero.
                    if (x == 0 || fr == 0) {
                        return StanceValue.None;
                    }
                    x = (x / fr) - 1;
                    // OpenPct and UpDown raise the threshold to 1e99, so in practice only Up or
                    // Down can result, never the Strong variants.
                    if (fst == StanceType.OpenPct) {
                        pct = 1e99;
                    }
                    break;
                
                case StanceType.UpDown:
                    pct = 1e99;
                    break;
                case StanceType.CompareWithField:
                    throw new AceException("oops. unexpected stance type for field {0}", field);
            }
            // After any scaling, exactly zero means no movement. Negative values become Down or
            // StrongDown, and positive values become Up or StrongUp, according to pct.
            if (x == 0) {
                return StanceValue.None;
            }
            if (x < -pct) return StanceValue.StrongDown;
            if (x < 0) return StanceValue.Down;
            if (x > pct) return StanceValue.StrongUp;
            if (x > 0) return StanceValue.Up;
            throw new Die("oops");
        }

        /// <summary>
        /// Copies the sample user data wherever CoreRoot stands. The result is false when CoreRoot
        /// is not an existing directory or its Ace subfolder cannot be created, and true otherwise.
        /// </summary>
        public bool CopySamplesFiles() {
            string src = Path.Combine(AceFile.Instance.AceAppData, "Samples\\UserAppData");
            if (Directory.Exists(src)) {
                FensaVio.Misc.RecursiveCopy(src, AceFile.Instance.UserAppData);
            }

            string coreRoot = this.GetCoreProperty("CoreRoot");
            if (!Directory.Exists(coreRoot)) return false;
            string thub = Path.Combine(coreRoot, "Ace");
            try {
                if (!Directory.Exists(thub)) {
                    Directory.CreateDirectory(thub);
                }
            }
            catch (Exception e) {
                AceLogger.WriteException(e, "Failed on creating thub\\Ace\\ Folder");
                return false;
            }
            src = Path.Combine(AceFile.Instance.AceAppData, "Samples\\Thub");
            if (Directory.Exists(src)) {
                FensaVio.Misc.RecursiveCopy(src, thub);
            }

            return true;
        }

        /// <summary>
        /// Creates the Ace folder under CoreRoot if needed and hands its path to Process.Start to
        /// open it. Creation failures are logged and nothing is opened.
        /// </summary>
        public void OpenThubAceFolder() {
            string coreRoot = this.GetCoreProperty("CoreRoot");
            string thub = Path.Combine(coreRoot, "Ace");
            try {
                if (!Directory.Exists(thub)) {
                    Directory.CreateDirectory(thub);
                }
            }
            catch (Exception e) {
                AceLogger.WriteException(e, "Failed on creating thub\\Ace\\ Folder");
                return;
            }
            Process.Start(thub);
        }

        /// <summary>
        /// Searches the clusters in list order and returns the first response whose ClusterId
        /// matches the cluster searched. Otherwise it returns an ERR response with index -1.
        /// </summary>
        public ClusterSearchResponse FindItemInClusters(string userId, List<string> list, string itemSymbol) {
            foreach(string clusterId in list) {
                ClusterSearchResponse res = ClusterManager.Instance.FindItemInCluster(userId, clusterId, itemSymbol);
                if (res.ClusterId == clusterId) return res;
            }
            return new ClusterSearchResponse("!error!ERR!No Cluster Found", -1);
        }


        internal List<ChainNode> GetItemChains(string userId, string itemSymbol) {
            return m_HierManager.GetItemChains(itemSymbol);
        }

        /// <summary>
        /// Adds the reply size to the user's statistics, keyed by the last path segment of the
        /// name. For example, "svc/data/GetData" adds to "GetData.NBytes". Unknown WCF sessions are
        /// logged and ignored.
        /// </summary>
        public void UpdateWcfReplyCounter(string name, string wcfsession, int nbytes) {
            LorroRix.Token id = this.SecurityManager.FindByWcfSession(wcfsession);
            if (id == null) {
                Logger.WriteWarning("Session for WCF uuid {0} not found", wcfsession);
                return;
            }
            string[] ss = name.Split('/');
            if (ss.Length == 0) return;
            string tName = ss[ss.Length - 1];
            this.SecurityManager.AddUserStats(id.Id, tName + @".NBytes", nbytes, true);
        }


        /// <summary>
        /// Forces a full collection and waits for finalizers, so objects freed by finalization are
        /// also reclaimed before the call returns.
        /// </summary>
        public void ClearMem() {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Applies hub table configs in client mode only. When one provider appears several times,
        /// the first config listed wins. Provider caches are cleared afterward, even if some
        /// providers failed.
        /// </summary>
        internal void ProcessHubTablesInfo(List<HubTableInfo> tables) {
            Logger.WriteVerbose("ProcessHubTablesInfo() for {0} tables", tables.Count);
            if ((this.HubMode & CoreHubMode.Client) == CoreHubMode.None) {
                AceLogger.WriteError("Unexpected hub talbes info on non client hub");
                return;
            }
            Dictionary<string, XElement> dic = new Dictionary<string, XElement>();
            foreach (var item in tables) {
                if (!dic.ContainsKey(item.ProviderName)) dic[item.ProviderName] = item.Config;
            }
            foreach (string pname in dic.Keys) {
                ExternalProvider ep = this.GetProviderByName(pname) as ExternalProvider;
                if (ep == null) {
                    Logger.WriteWarning("ProcessHubTablesInfo() - provider {0} not found", pname);
                    continue;
                }
                try {
                    var xp = dic[pname];
                    ep.SetConfig(xp);
                    if (this.m_HttpHubServer != null) {
                        m_HttpHubServer.UpdateHubTableConfig(pname, xp);
                    }
                }
                catch (Exception e) {
                    AceLogger.WriteException(e, "Failed to set config of provider " + pname);
                }
            }
            this.ClearProvidersCache();
        }

        public void CancelHubHttpThreads(string provider, string table) {
            if (this.m_HttpHubServer == null) {
                AceLogger.WriteError("CancelHubHttpThreads - http server not initialized?");
                return;
            }
            m_HttpHubServer.CancelUpdateThreads(provider, table);
        }

        /// <summary>
        /// Returns false unless the Server hub flag is set and the HTTP hub server exists.
        /// Otherwise it returns the server's own result for the user, who may be null.
        /// </summary>
        public bool SetHubUpdateEvent(string user = null) {
            if ((HubMode & CoreHubMode.Server) == CoreHubMode.None) return false;
            if (this.m_HttpHubServer == null) {
                AceLogger.WriteError("SetHubUpdateEvent - http server not initialized?");
                return false;
            }
            return this.m_HttpHubServer.SetHubUpdateEvent(user);
        }

        public string Isin2Symbol(string symbol) {
            // Only 12-character strings are looked up. Keys are stored lower case and the lookup
            // lowers the input to match.
            if (symbol == null || symbol.Length != 12) return symbol;
            string ret;
            // A miss returns the input unchanged, in its original case, so callers cannot tell a
            // symbol that was never an ISIN from one without a mapping.
            if (this.m_IsinToSymbol.TryGetValue(symbol.FastToLower(), out ret)) return ret;
            return symbol;
        }

        /// <summary>
        /// Rebuilding reads a field for every item, so it runs on a thread-pool task, and the
        /// caller, often the notification thread, does not wait for it.
        /// </summary>
        private void FillIsinCache() {
            System.Threading.Tasks.Task.Factory.StartNew(() => { this.DoFillIsinCache(); });
        }
        /// <summary>
        /// Builds a new map from lower-cased 12-character ISIN values to item symbols. When two
        /// items share an ISIN, the first symbol seen stays and a warning is logged.
        /// </summary>
        private void DoFillIsinCache() {
            ConcurrentDictionary<string, string> isinToSym = new ConcurrentDictionary<string, string>();
            var items = this.GetAllItems();
            Field curID = new Field("isin");
            foreach (ItemInfo ii in items) {
                object val = this.GetData(null, ii, curID, null);
                // Items without an ISIN or with an error value are skipped, and so are values of
                // any other length, which keeps the 12-character rule used by Isin2Symbol.
                if (val == null || CoreResult.IsCoreError(val)) continue;
                string s = val as string;
                if (s != null && s.Length == 12) {
                    s = s.FastToLower();
                    string sym = ii.Symbol;
                    if (isinToSym.ContainsKey(s)) {
                        if (isinToSym[s] != sym) {
                            Logger.WriteWarning("Setting ISIN cache: same isin # for # and #", s, isinToSym[s], sym);
                        }
                    } else {
                        isinToSym[s] = sym;
                    }
                }
            }
            // The field is replaced with a new dictionary rather than updated in place, so lookups
            // see either the old map or the new one. Caches are then cleared and listeners told
            // the map is loaded.
            this.m_IsinToSymbol = isinToSym;
            this.ClearProvidersCache();
            this.NotifyListeners(null, CoreResult.isinLoadedNotify.ToString());
        }

        /// <summary>
        /// With no token for the user, the result is true only for a null or empty user id.
        /// Otherwise the check uses the token's software and version.
        /// </summary>
        public bool IsFeatureAvailable(string userId, string feature) {
            string error;
            Token tok = this.SecurityManager.GetUserToken(userId, out error);
            if (tok == null) {
                return string.IsNullOrEmpty(userId);
            }
            
            return this.IsFeatureAvailable(feature, tok.Software,tok.Version);
        }
    }
}
