/*
 * Startup, service hosting and runtime queries for the core server, kept in one part of the
 * NorvaNoServer class. The startup steps prepare the data folder, the HTTP hub server, the WCF
 * service hosts, the upgrade manager and the daily manager, which runs the service-pack check. A
 * service pack can reload user formula workbooks, re-apply permissions and restart the server.
 * Shared fields such as m_Services, m_DisabledHttp, m_ProvidersCache and the security manager tie
 * these steps to later calls: a permission change can close and reopen the WCF hosts, and the
 * cache-clearing methods empty the tables that GetProvider reads. The remaining members answer
 * clients with core and user properties, token and service URLs, database download status, item
 * information and a memory summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanralin.Core.Calculator;
using Lanralin.Core.HistRate;
using Lanralin.Core.Properties;
using Lanralin.Core.SpreadSheet;
using Lanralin.Core.TBufProvider;
using FensaVio;
using Lanralin.Wcf;
using Solvelin.Ace.AccountProvider;
using Solvelin.Ace.Daily;

namespace Lanralin.Core
{
    /**
     * Implementation of ICoreServer interface.
     */
    public partial class NorvaNoServer : ICoreServer, ICoreBase
    {

        /// <summary>
        /// Builds the hub HTTP listener from the HubServer settings and starts it. A start failure
        /// is only logged, so startup goes on with m_HttpHubServer set but not listening.
        /// </summary>
        private void InitializeHttpHubServer()
        {
            // A null prefix setting becomes an empty string, so Trim never sees null.
            String prefix = (Lanralin.Core.Properties.HubServer.Default.HubListenerPrefix ?? "").Trim();
            int port = Lanralin.Core.Properties.HubServer.Default.HubListenPort;
            // A core that is no hub server (a dealer proxy alone) only proxies: the third argument is
            // true when the Server flag is clear in m_HubMode.
            m_HttpHubServer = new HubHttpServer(prefix, port, (m_HubMode & CoreHubMode.HubServerOnly) == 0);
            if (m_HttpHubServer.StartServer())
                Lanralin.Logger.WriteInfo("HttpHubServer started OK on {0} and {1}", prefix, port);
            else
                Lanralin.AceLogger.WriteError("HttpHubServer start FAILED on {0} and {1}", prefix, port);
        }

        /// <summary>
        /// Null until InitializeHttpHubServer has run, so callers must check the result.
        /// </summary>
        internal HubServerStats HubServerStats { get { return m_HttpHubServer == null ? null : m_HttpHubServer.m_ServerStats; } }
        internal HubHttpServer HubServer { get { return m_HttpHubServer; } }

        /// <summary>
        /// Opens the info service on its own, outside m_Services. Any exception from host creation
        /// or opening is logged and reported as false instead of propagating.
        /// </summary>
        private bool TryOpenLanralinInfoService(int tcpPort, int httpPort, bool enableDebug, bool ssl)
        {
            WcfServiceInfo info = new WcfServiceInfo("Lanralin/Core/LanralinInfo", LanralinInfo.Instance, typeof(LanralinInfo), typeof(ILanralinInfo), tcpPort, httpPort, ssl);
            try
            {
                return CoreServicesMisc.CreateAndOpenServiceHost(info, enableDebug);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                return false;
            }
        }
        /// <summary>
        /// Registers ten core WCF services in m_Services and opens a host for each one. m_Services
        /// must hold none of these keys on entry, because Dictionary.Add throws on a duplicate;
        /// OnPermissionsChanged installs a fresh dictionary before calling again. Returns false,
        /// after setting CORE_FATAL, only when m_Initiliazed is still zero after the loop.
        /// </summary>
        private bool StartAllServices(int tPort, int hPort, bool enableDebug, bool ssl)
        {
            // Without the "ht" permission, the HTTP endpoints are dropped by passing port 0.
            // m_DisabledHttp records this so OnPermissionsChanged can reopen the hosts with HTTP
            // once the permission arrives. A zero hPort skips the permission check entirely.
            if (hPort != 0 && !AllowPermission("", "ht"))
            {
                Logger.WriteInfo("NorvaNoServer - no perm for http service");
                hPort = 0;
                m_DisabledHttp = true;
            }

            m_Services.Add("Lanralin/Core/LanralinRT", new WcfServiceInfo("Lanralin/Core/LanralinRT", RTService.Instance, typeof(RTService), typeof(IRTService), tPort, hPort, ssl));
            // The spread service is the one entry that never gets an HTTP port, and it always
            // passes true for ssl, whatever hPort and ssl hold.
            m_Services.Add("Lanralin/Core/LanralinSpread", new WcfServiceInfo("Lanralin/Core/LanralinSpread", SpreadService.Instance, typeof(SpreadService), typeof(ISpreadService), tPort, 0, true));
            m_Services.Add("Lanralin/Core/LanralinHist", new WcfServiceInfo("Lanralin/Core/LanralinHist", LanralinHistService.Instance, typeof(LanralinHistService), typeof(ILanralinHistService), tPort, hPort, ssl));
            m_Services.Add("Lanralin/Core/LanralinTrade", new WcfServiceInfo("Lanralin/Core/LanralinTrade", LanralinTradeService.Instance, typeof(LanralinTradeService), typeof(ILanralinTradeService), tPort, hPort, ssl));
            m_Services.Add("Lanralin/Core/LanralinAlert", new WcfServiceInfo("Lanralin/Core/LanralinAlert", AlertService.Instance, typeof(AlertService), typeof(IAlertService), tPort, hPort, ssl));
            m_Services.Add("Lanralin/Core/LanralinWebMisc", new WcfServiceInfo("Lanralin/Core/LanralinWebMisc", WebMisc.Instance, typeof(WebMisc), typeof(IWebMisc), tPort, hPort, ssl));
            m_Services.Add("Lanralin/Core/LanralinSession", new WcfServiceInfo("Lanralin/Core/LanralinSession", LanralinSession.Instance, typeof(LanralinSession), typeof(ILanralinSession), tPort, hPort, ssl));
            m_Services.Add("Lanralin/Core/LanralinNews", new WcfServiceInfo("Lanralin/Core/LanralinNews", NewsService.Instance, typeof(NewsService), typeof(INewsService), tPort, hPort, ssl));
            m_Services.Add("Lanralin/Core/LanralinDay", new WcfServiceInfo("Lanralin/Core/LanralinDay", LanralinDayService.Instance, typeof(LanralinDayService), typeof(ILanralinDayService), tPort, hPort, ssl));
            m_Services.Add("Lanralin/Core/LanralinDB", new WcfServiceInfo("Lanralin/Core/LanralinDB", LanralinDBService.Instance, typeof(LanralinDBService), typeof(ILanralinDBService), tPort, hPort, ssl));

            // A host that cannot be created, throws or fails to open is skipped and the others
            // still open. Only successful opens raise m_Initiliazed.
            foreach (WcfServiceInfo info in m_Services.Values)
            {
                try
                {
                    ServiceHost serviceHost = CoreServicesMisc.CreateServiceHost(info, enableDebug);
                    if (serviceHost == null)
                        continue;

                    // The inspector behavior is added between creating and opening the host,
                    // because a ServiceHost's description is applied when the host opens.
                    if (WCFService.Default.EnableInspection)
                    {
                        WcfInspector inspector = new WcfInspector();
                        serviceHost.Description.Behaviors.Add(inspector);
                    }

                    if (CoreServicesMisc.OpenServiceHost(info))
                        m_Initiliazed++;
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex);
                    continue;
                }
            }
            if (m_Initiliazed == 0)
            {
                Logger.WriteInfo("NorvaNoServer - failed to load WCF services, cannot continue!");
                SetStatus(LanralinCoreStatus.CORE_FATAL);
                return false;
            }

            // Reached only when at least one host counted as opened; the RT endpoint is then
            // written to the registry.
            SaveUriToRegistry();
            return true;
        }

        /// <summary>
        /// Resolves the application data folder and hands it to AceFile. An empty AppDataFolder
        /// setting means the user's roaming ApplicationData folder plus Program.UserAppFolder. A
        /// relative setting is taken under the application base directory, and a rooted one is used
        /// as is.
        /// </summary>
        private void InitEnvironment()
        {
            String appPath = Settings.Default.AppDataFolder;
            if (String.IsNullOrEmpty(appPath))
            {
                appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Program.UserAppFolder);
            }
            else if (!Path.IsPathRooted(appPath))
            {
                appPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, appPath);
            }

            // A failure to create the folder is wrapped in an AceException, so callers see the
            // same exception type for both the create failure and the write-test failure.
            if (!Directory.Exists(appPath))
            {
                try
                {
                    Logger.WriteInfo("Creating {0} folder", appPath);
                    Directory.CreateDirectory(appPath);
                }
                catch (Exception ex)
                {
                    throw new AceException("An error occured while trying to initialize NorvaNo.", ex);
                }
            }

            // AceFile is initialized only for a folder that passes the write test; otherwise
            // initialization stops with an exception.
            if (!AceFile.IsWritableFolder(appPath))
            {
                throw new AceException("An error occured while trying to initialize NorvaNo. Couldn't write to folder '{0}'", appPath);
            }
            else
            {
                AceFile.Instance.Init(appPath);
            }
        }

        /// <summary>
        /// Registers the service-pack zip in the core download folder for change notifications,
        /// then applies any pending pack right away. ServicePackManager is initialized with the zip
        /// path before TryPerformServicePack, which reads its Check, Extract and ServicePackNum. If
        /// a pack was applied and RestartAfterServicePack(true) agrees, the server is restarted.
        /// </summary>
        private void InitServicePack()
        {
            String fileName = "core0sp.zip";
            String path = Path.Combine(SolvelinDaily.CoreDown, "core");
            String fileFullName = Path.Combine(path, fileName);

            // init service pack settings & counter
            ServicePackManager.Instance.Initialize(fileFullName, "Core");

            // set fileinfo for notifications
            m_CoreSPFileInfo = new CoreFileInfo();
            // The false third argument differs from the daily file registration, which passes
            // true.
            m_CoreSPFileInfo.Initialize(fileFullName, CoreResult.coreSpFileNotify.ToString(), false);
            CoreDailyManager.Instance.AddCoreFileInfo(m_CoreSPFileInfo);

            if (TryPerformServicePack(true))
            {
                if (RestartAfterServicePack(true))
                {
                    RestartServer(); return;
                }
            }
        }

        /// <summary>
        /// Applies a pending service pack and reports whether one was applied. ServicePackNum is
        /// read before and after, so the window caption is refreshed when the pack number changed,
        /// or always when forceCaption is set.
        /// </summary>
        private bool TryPerformServicePack(bool forceCaption = false)
        {
            bool retval = false;
            int serviceNumber = ServicePackManager.Instance.ServicePackNum;

            if (ServicePackManager.Instance.Check())
            {
                List<string> extracted = ServicePackManager.Instance.Extract();
                // A null extraction result counts as a failed pack. A background task waits one
                // minute (1 * 60 * 1000 ms) and then raises the service-pack notification again,
                // and the method returns false without touching the caption.
                if (extracted == null)
                {
                    Task.Factory.StartNew(() =>
                    {
                        Thread.Sleep(1 * 60 * 1000);
                        NotifyListeners(null, CoreResult.coreSpFileNotify.ToString());
                    });
                    return false;
                }

                // After a successful extraction, listeners hear that the daily and CSV files
                // changed. Permissions are then re-applied, and the user formula workbooks among
                // the extracted files are reloaded.
                NotifyListeners(null, CoreResult.coredailyFileNotify.ToString());
                NotifyListeners(null, CoreResult.csvFilesChangedNotify.ToString());
                OnPermissionsChanged();
                ReloadUDFs(extracted);

                Logger.WriteInfo("Finished Performing Service Pack {0}", ServicePackManager.Instance.ServicePackNum);
                retval = true;
            }

            int sercvicePackNumAfter = ServicePackManager.Instance.ServicePackNum;
            if (serviceNumber != sercvicePackNumAfter || forceCaption)
                Program.SetCaption();
            return retval;
        }

        /// <summary>
        /// Compares the pack's restart setting case-insensitively through ToLower. "always" or
        /// "yes" restart at any time, "oninit" restarts only during startup, and any other value,
        /// including empty, means no restart. For example, "OnInit" with onInit false gives false.
        /// </summary>
        private bool RestartAfterServicePack(bool onInit)
        {
            string r = ServicePackManager.Instance.RestartInfo.ToLower();
            if (r == "always" || r == "yes")
                return true;

            if (onInit && r == "oninit")
                return true;

            return false;
        }

        /// <summary>
        /// Reloads only the extracted files whose directory name ends in "userformula", in any
        /// letter case. For instance, a path ending in UserFormula\rates.xlsx reloads workbook
        /// rates.xlsx with an empty first argument.
        /// </summary>
        private void ReloadUDFs(List<string> files)
        {
            foreach (string fileName in files)
            {
                if (Path.GetDirectoryName(fileName).EndsWith("userformula", StringComparison.InvariantCultureIgnoreCase))
                {
                    string onlyName = Path.GetFileName(fileName);
                    if (onlyName == "") continue; // don't allow!!! empty file name

                    m_UDFProvider.ReloadWorkbook("", onlyName);
                }
            }
        }

        /// <summary>
        /// Builds the upgrade zip name from the hub mode and the process bitness, then starts the
        /// upgrade manager. Any hub mode other than Nothing adds "z", and a 64-bit process adds
        /// "6". So a 64-bit hub core looks for corezupg6.zip, and a 32-bit plain core looks for
        /// coreupg.zip.
        /// </summary>
        private void InitCoreUpgradeManager()
        {
            String name = "core";
            if (m_HubMode != CoreHubMode.Nothing)
                name += "z";
            name += "upg";
            if (Environment.Is64BitProcess)
                name += "6";
            name += ".zip";

            String path = Path.Combine(SolvelinDaily.CoreDown, "core");

            CoreUpgradeManager.Instance.Initialize("core", path, name);
            CoreUpgradeManager.Instance.ReadUpgradeOutputFile();
            // Right after an upgrade, the stored options are refreshed and file logging is
            // switched back on if it was off.
            if (CoreUpgradeManager.Instance.IsAfterUpgrade)
            {
                CoreUpgradeManager.Instance.UpdateAceOptions();
                FixLoggerOptions();
            }

            // The periodic check for a newer upgrade starts only after the post-upgrade fixes
            // above.
            CoreUpgradeManager.Instance.StartCheckNewUpgradeTimer();
            Logger.WriteInfo("Core Upgrade Manager initialization done. {0} {1}", path, name);
        }

        /// <summary>
        /// Acts only when file logging is Off. It sets Information verbosity in the running logger
        /// and in the settings object, and also writes it to the userSettings section of the
        /// config. Any other level is left untouched.
        /// </summary>
        private void FixLoggerOptions()
        {
            if (Logger.FileVerbosity != SourceLevels.Off)
                return;

            Logger.FileVerbosity = SourceLevels.Information;
            String value = SourceLevels.Information.ToString();
            String section = "Lanralin.Core.Properties.Settings";
            Settings.Default.FileVerbosity = value;
            MainForm.SetoToconfig(section, "FileVerbosity", System.Configuration.SettingsSerializeAs.String, value, "userSettings");
        }

        /// <summary>
        /// Registers the daily zip for notifications and runs the service-pack setup before
        /// starting the daily manager, so both files are registered when Start runs. A core in any
        /// hub mode uses core0daily.zip; otherwise it uses coredaily.zip.
        /// </summary>
        private void InitCoreDailyManager()
        {
            String fileName = "core";
            if (m_HubMode != CoreHubMode.Nothing)
                fileName += "0";
            fileName += "daily.zip";

            String path = Path.Combine(SolvelinDaily.CoreDown, "core");
            string fileFullName = Path.Combine(path, fileName);
            m_CoreDailyFileInfo = new CoreFileInfo();
            m_CoreDailyFileInfo.Initialize(fileFullName, CoreResult.coredailyFileNotify.ToString(), true);
            CoreDailyManager.Instance.AddCoreFileInfo(m_CoreDailyFileInfo);
            InitServicePack();

            CoreDailyManager.Instance.Start();
            Logger.WriteInfo("Core Daily Manager initialization done. {0} {1}", path, fileName);
        }


        /// <summary>
        /// The user's alert session is loaded before the data providers hear of the login. Each
        /// provider in m_Providers gets the token's id, software and version.
        /// </summary>
        public void OnUserLogin(LorroRix.Token token, bool relogin)
        {
            Logger.WriteInfo("User {0} connected - (relogin={1})", SecurityManager.GetTokenId(token), relogin);
            AlertsManager.Instance.LoadSession(token.Id);

            foreach (ILanralinDataProvider p in m_Providers)
                p.OnUserLogin(token.Id, token.Software, token.Version);
        }

        /// <summary>
        /// Drops the user's spread data and clusters, then tells each provider, passing the token's
        /// string form as the second argument.
        /// </summary>
        public void OnUserLogoff(LorroRix.Token token)
        {
            Logger.WriteInfo("User {0} disconnected", SecurityManager.GetTokenId(token));
            SpreadService.Instance.RemoveUser(token.Id);
            ClusterManager.Instance.RemoveUserClusters(token.Id);
            foreach (ILanralinDataProvider p in m_Providers)
                p.OnUserLogoff(token.Id, token.ToString());
        }

        /// <summary>
        /// Answers a few named properties itself and passes any other name to m_CoreConfig. The
        /// connection-string names are matched case-insensitively. An empty connection string falls
        /// through to the later checks and finally to the config lookup.
        /// </summary>
        public String GetCoreProperty(String property_name)
        {
            if (String.Compare(property_name, "HistDBConnection", true) == 0)
            {
                LorroRix.Security s = Instance.Secure;
                String conString = HistoricalDataManager.Instance.ConnectionString;
                if (!String.IsNullOrEmpty(conString))
                {
                    // A local client gets the full string. A remote client gets it lowercased with
                    // the run folder removed: with RunDir C:\App, "Data Source=C:\App\hist.db"
                    // becomes "data source=\hist.db".
                    if (SecurityManager.IsLocalClient())
                        return conString;
                    else
                    {
                        conString = conString.ToLower().Replace(AceFile.Instance.RunDir.ToLower(), "");
                        return conString;
                    }
                }
            }

            if (String.Compare(property_name, "LanralinDayDBConnection", true) == 0)
            {
                LorroRix.Security s = Instance.Secure;
                String conString = LanralinDayExecuter.ConnectionString;
                if (!String.IsNullOrEmpty(conString))
                {
                    if (SecurityManager.IsLocalClient())
                        return conString;
                    else
                    {
                        conString = conString.ToLower().Replace(AceFile.Instance.RunDir.ToLower(), "");
                        return conString;
                    }
                }
            }

            if (String.Compare(property_name, "UseNetHistConnection", true) == 0)
            {
                return HistoricalDataManager.Instance.UseNetConnectionString.ToString();
            }

            // The same name is passed on to GetProvidersLastUpdate. A null result falls through to
            // the later checks, DateTime.MinValue yields an empty string, and any other time is
            // formatted as dd/MM/yy HH:mm:ss.
            if (property_name == (rx_i)"time$")
            {
                DateTime? time = GetProvidersLastUpdate(property_name);
                if (time.HasValue)
                {
                    String dateStr = "";
                    if (time != DateTime.MinValue)
                        dateStr = time.Value.ToString("dd/MM/yy HH:mm:ss");
                    return dateStr;
                }
            }

            if (String.Compare(property_name, "AllowRss", true) == 0)
                return Settings.Default.AllowRss.ToString();

            return m_CoreConfig.GetProperty(property_name);
        }

        internal void SetCoreProperty(string p, string v, bool saveable = false)
        {
            m_CoreConfig.SetProperty(p, v, saveable);
        }

        /// <summary>
        /// Returns null when it has no answer for the name, which lets GetCoreProperty keep
        /// searching. With K300 enabled but m_K300Provider not a K300Provider, every name gets
        /// DateTime.MinValue.
        /// </summary>
        private DateTime? GetProvidersLastUpdate(string prop)
        {
            if (Settings.Default.K300Enabled)
            {
                K300Provider provider = m_K300Provider as K300Provider;
                if (provider == null)
                    return DateTime.MinValue;
                if (prop == (rx_i)"^updtime$")
                    return provider.LastMsgTaseTime;
                if (prop == (rx_i)"^tasetime$")
                    return provider.LastMsgTaseTime;
            }

            // Checked even when K300 is disabled, and answered with DateTime.MinValue, which
            // GetCoreProperty turns into an empty string.
            if (prop == (rx_i)"^intltime$")
                return DateTime.MinValue;

            return null;
        }

        // get user property - userid - id for user, property name - necessary property
        /* Core properties:
        * StorageRootFolder         - root folder for stoarge
        * UDFRootFolder             - root folder for user defined functions
        * UserAppDataFolder         - root folder for user AppData
        */
        public String GetUserProperty(String userid, String property_name)
        {
            // Errors come back as strings starting with "!error!" rather than as exceptions. The
            // name is lowercased first, so matching ignores case. Local clients, and any client
            // when the core has no UserAppData property, get full paths. A remote client gets the
            // UserAppData root combined with the user's relative folder.
            String retval;
            if (String.IsNullOrEmpty(property_name))
                return "!error!inv!invalid property name";

            String prop = property_name.ToLower();
            retval = "!error!pnf!property not found";

            bool localClient = SecurityManager.IsLocalClient();
            String userAppDataFolder = GetCoreProperty("UserAppData");

            switch (prop)
            {
                case "storagerootfolder":
                    // A missing provider yields the "property not found" error string.
                    if (m_StroageProvider == null)
                        return retval;
                    if (localClient || String.IsNullOrEmpty(userAppDataFolder))
                        return m_StroageProvider.GetUserFullRootStoragePath(userid);
                    else
                        return Path.Combine(userAppDataFolder, m_StroageProvider.GetUserRootFolder(userid));
                case "udfrootfolder":
                    if (m_UDFProvider == null)
                        return retval;
                    if (localClient || String.IsNullOrEmpty(userAppDataFolder))
                        return m_UDFProvider.GetUserFullRootUDFPath(userid);
                    else
                        return Path.Combine(userAppDataFolder, m_UDFProvider.GetUserRootFolder(userid));
                case "userappdatafolder":
                    if (localClient || String.IsNullOrEmpty(userAppDataFolder))
                        return AceFile.Instance.GetUserNameAppDataFolder(userid);
                    // For a remote client with no user id, the UserAppData root itself is
                    // returned.
                    if (String.IsNullOrEmpty(userid))
                        return userAppDataFolder;
                    else
                        return Path.Combine(userAppDataFolder, AceFile.Instance.GetUserNameRelFolder(userid));
                default:
                    return retval;
            }
        }

        /// <summary>
        /// Saves the RT service's TCP address under LanralinValServ/HttpUrl with its port raised by
        /// one; for example, a TCP url on port 8000 is stored with port 8001. Nothing is saved when
        /// the RT service or its TCP url is missing.
        /// </summary>
        private void SaveUriToRegistry()
        {
            WcfServiceInfo info;
            if (!m_Services.TryGetValue("Lanralin/Core/LanralinRT", out info))
                return;
            
            if (info.Tcp == null || info.Tcp.Url == null)
                return;
            
            UriBuilder ub = new UriBuilder(info.Tcp.Url);
            ub.Port = (ub.Port + 1);
            FensaVio.AceRegistry.SaveToRegistry("LanralinValServ", "HttpUrl", ub.Uri);
        }

        public SecurityManager SecurityManager { get { return m_SecurityManager; } }
        public LorroRix.Security Secure { get { return this.SecurityManager.Security; } }

        /// <summary>
        /// Returns a token string, or null with err possibly set. With redirect set and s already
        /// in token form, s is parsed and its redirect string returned; an expired token gives null
        /// with err "expired". Otherwise the security manager resolves s, a missing or expired
        /// token gives null, and the result is the token's own string or its redirect string.
        /// </summary>
        public String GetUserToken(String s, bool redirect, out String err)
        {
            err = null;
            LorroRix.Security sec = Secure;
            if (redirect && s != null && LorroRix.Token.IsTokenString(s, sec.Options))
            {
                LorroRix.Token tok = LorroRix.Token.Parse(s, sec.Options, out err);
                if (tok == null)
                    return null;
                if (tok.Expired)
                {
                    err = "expired";
                    return null;
                }

                return sec.RedirectTokenString(tok);
            }

            LorroRix.Token token = SecurityManager.GetUserToken(s, out err);
            if (token == null || token.Expired)
                return null;

            if (!redirect)
                return token.ToString();

            return sec.RedirectTokenString(token);
        }

        /// <summary>
        /// Looks the id up in the security manager's token services; a null table and a missing id
        /// both give null.
        /// </summary>
        private String GetTokenService(String serviceId)
        {
            String url;
            Dictionary<String, String> dict = this.SecurityManager.InternalCoreTokenServices;
            if (dict == null)
                return null;
            if (!dict.TryGetValue(serviceId, out url))
                return null;
            return url;

        }

        bool IsEmptyServiceUrl(string url)
        {
            return FensaVio.Misc.IsEmptyServiceUrl(url);
        }

        /// <summary>
        /// A non-empty url from the token services wins. Otherwise three ids map to fixed config
        /// property names, and any other id is used as the property name itself.
        /// </summary>
        public String GetServiceUrl(String serviceId)
        {
            if (this.SecurityManager.InternalCoreTokenServices != null)
            {
                String url = GetTokenService(serviceId);
                if (url != null && !IsEmptyServiceUrl(url))
                    return url;
            }
            if (serviceId == "rsshttp") // rss
                return m_CoreConfig.GetProperty("RssServiceUrl");
            if (serviceId == "downloads")
                return m_CoreConfig.GetProperty("DownloadsServiceUrl");
            if (serviceId == "corez")
                return m_CoreConfig.GetProperty("CoreZServiceUrl");
            return m_CoreConfig.GetProperty(serviceId); // ht - http
        }

        /// <summary>
        /// Uses GetServiceUrl first. Only if that is empty does the raw token-service url decide:
        /// the default hub url when IsToOverrideServiceUrl accepts it, and an empty string
        /// otherwise.
        /// </summary>
        public String GetDownloadsServiceUrl()
        {
            String serviceId = "downloads";
            String url = GetServiceUrl(serviceId);
            if (!String.IsNullOrEmpty(url))
                return url;

            url = GetTokenService(serviceId);
            if (FensaVio.Misc.IsToOverrideServiceUrl(url))
                return FensaVio.Misc.DefaultCoreHubUrl;

            return "";
        }

        /// <summary>
        /// Unlike GetServiceUrl, this reads only the token services. It falls back to the RssUrl
        /// setting when the url is empty or IsToOverrideServiceUrl accepts it.
        /// </summary>
        public String GetRssProxyService()
        {
            String serviceId = "rsshttp";
            String url = GetTokenService(serviceId);
            if (String.IsNullOrEmpty(url) || FensaVio.Misc.IsToOverrideServiceUrl(url))
                url = Settings.Default.RssUrl;
            return url;
        }

        /// <summary>
        /// True when an internal core token exists, or when the hub mode has the Load flag set even
        /// without a token.
        /// </summary>
        public bool HasToken()
        {
            return this.SecurityManager.InternalCoreToken != null || (HubMode & CoreHubMode.Load) != 0;
        }

        /// <summary>
        /// Null without an internal core token; otherwise derived by Token.CalcSecret from the
        /// security manager's secret and the token's dealer id.
        /// </summary>
        public String Secret
        {
            get
            {
                if (m_SecurityManager.InternalCoreToken == null)
                    return null;
                return LorroRix.Token.CalcSecret(m_SecurityManager.Secret, m_SecurityManager.InternalCoreToken.DealerId);
            }
        }

        /// <summary>
        /// Reports the version of the process entry assembly, which may differ from the assembly
        /// holding this class.
        /// </summary>
        public Version GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version;
        }

        public bool YahooEnabled
        {
            // The getter reports false when no provider exists; the setter writes straight to the
            // provider.
            get { return m_YahooProvider != null && m_YahooProvider.Enabled; }
            set { m_YahooProvider.Enabled = value; }
        }

        /// <summary>
        /// Logs the exception. An object that is not an Exception is logged through the format
        /// string instead.
        /// </summary>
        private void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                AceLogger.WriteException(ex, "Caught unhandled exception");
            }
            else
            {
                AceLogger.WriteError("Caught unhandled exception. {0}", e.ExceptionObject);
            }
        }

        public void RebuildHierarchy()
        {
            m_HierManager.NeedBuildHierarchy();
        }


        public void ReloadXData()
        {
            if (m_XDataProvider == null)
                return;
            m_XDataProvider.OnNotification("XData:Reload");
        }

        /// <summary>
        /// Returns false when K300 is disabled or m_K300Provider is not a K300Provider; otherwise
        /// returns the provider's own result.
        /// </summary>
        public bool ReadFromK300File(String fileName, int speed)
        {
            if (!Settings.Default.K300Enabled)
                return false;

            K300Provider p = m_K300Provider as K300Provider;
            if (p == null)
                return false;
            return p.ReadFromFile(fileName, speed);
        }

        /// <summary>
        /// Maps permission codes to numbers. "pi" and "ipe" share one number, and any unknown code,
        /// including null, gives -1.
        /// </summary>
        public int PermStringToNum(string p)
        {
            if (p == "pv")
                return 17;
            if (p == "db")
                return 12;
            if (p == "as")
                return 10;
            if (p == "fn")
                return 11;
            if (p == "ht") // http
                return 6;
            if (p == "di")
                return 14;
            if (p == "ri")
                return 15;
            if (p == "sm")
                return 5;
            if (p == "pi" || p == "ipe")
                return 16;
            return -1;
        }

        /// <summary>
        /// A permission counts as granted when the security manager reports a level above zero for
        /// the user and code. StartAllServices and OnPermissionsChanged call it with an empty user
        /// id and the "ht" code.
        /// </summary>
        public bool AllowPermission(String userId, String p, bool selfPerm = false)
        {
            return SecurityManager.GetPermission(userId, p) > 0;
        }

        /// <summary>
        /// Returns false when the hierarchy manager is not set.
        /// </summary>
        public bool ItemHasPermission(String symbol)
        {
            if (m_HierManager == null)
                return false;

            Item i = new Item(symbol);
            return m_HierManager.HasPermission(i);
        }

        /// <summary>
        /// Re-applies permissions across the core. If HTTP was left off by StartAllServices and
        /// "ht" is now granted, the hosts are closed and reopened with HTTP on a fresh m_Services,
        /// using the ports from Program and the WCF settings. The DB and SA calc providers are then
        /// told, listeners get the permission notice, the provider and history caches are emptied,
        /// and the time is stored.
        /// </summary>
        public void OnPermissionsChanged()
        {
            Logger.WriteVerbose("OnPermissionsChanged");
            if (m_DisabledHttp && AllowPermission("", "ht"))
            {
                // Cleared before the restart; since the permission is now granted,
                // StartAllServices will not set it again.
                m_DisabledHttp = false;
                Logger.WriteInfo("NorvaNoServer.OnPermissionChanged - got http perm: restarting wcf services");
                CloseAllServices();
                m_Services = new Dictionary<string, WcfServiceInfo>();
                StartAllServices(Program.WCFTcpPort, Program.WCFHttpPort, WCFService.Default.EnableDebug, WCFService.Default.SSL);
            }

            LanralinDbProvider p = m_LanralinDbProvider as LanralinDbProvider;
            if (p != null)
                p.OnPermissionsChanged();

            if (m_SACalcProvider != null)
                m_SACalcProvider.OnPermissionsChanged();

            NotifyListeners(null, CoreResult.permNotify.ToString());
            ClearProvidersCache();
            ClearHistCache();
            m_LastPermissionsUpdate = DateTime.Now;
        }

        /// <summary>
        /// Starts the database downloads. A hub client also refreshes its dealer services and
        /// forces the message service to reconnect.
        /// </summary>
        public void OnServicesChanged()
        {
            Logger.WriteInfo("After login: OnServicesChanged");
            LanralinAdapterDownloadDbs();
            if ((m_HubMode & CoreHubMode.HubClient) != 0)
            {
                HubClientManager2.Instance.OnDealerServicesChanged();
                MessageServiceManager.Instance.ForceReconnect();
            }
        }
        /// <summary>
        /// In hub bleach mode, the databases come from already downloaded zips and are processed
        /// inline, main first and then day. m_OnDBDownloadFromzip makes a nested or repeated call
        /// return at once while that runs, and the finally block clears it even when processing
        /// throws. The force argument bypasses each NeedDownloadDb check.
        /// </summary>
        public void LanralinAdapterDownloadDbs(bool force = false)
        {
            if (IsHubBleachMode)
            {
                if (m_OnDBDownloadFromzip)
                {
                    Logger.WriteVerbose("ignore copy DB file from zip - copying in process");
                    return;
                }
                try
                {
                    m_OnDBDownloadFromzip = true;
                    if (force || LanralinMainUpdater.NeedDownloadDb())
                        LanralinMainUpdater.ProcessDbFromDownlodedZip();
                    if (force || LanralinDayUpdater.NeedDownloadDb())
                        LanralinDayUpdater.ProcessDbFromDownlodedZip();
                }
                finally
                {
                    m_OnDBDownloadFromzip = false;
                }
                return;
            }
            // Otherwise the main download is started with LanralinDayUpdaterDownload passed as its
            // callback. When main needs nothing, the day check runs directly.
            if (force || LanralinMainUpdater.NeedDownloadDb())
                LanralinMainUpdater.StartDownloadDbs(LanralinDayUpdaterDownload, force);
            else
                LanralinDayUpdaterDownload(force);
        }
        private void LanralinDayUpdaterDownload(bool force = false)
        {
            if (force || LanralinDayUpdater.NeedDownloadDb())
                LanralinDayUpdater.StartDownloadDbs();
        }

        public bool IsOnUpdaterDownload { get { return IsDbOnDownload(); } }
        /// <summary>
        /// A null or empty name asks about both updaters. "day" and "hist" both mean the day
        /// updater here, "main" means the main one, and any other name gives false.
        /// </summary>
        public bool IsDbOnDownload(string db = null)
        {
            if (String.IsNullOrEmpty(db))
                return LanralinMainUpdater.OnDBDownload || LanralinDayUpdater.OnDBDownload;
            if (db == "day" || db == "hist")
                return LanralinDayUpdater.OnDBDownload;
            if (db == "main")
                return LanralinMainUpdater.OnDBDownload;
            return false;
        }

        /// <summary>
        /// Unlike IsDbOnDownload, "hist" here asks the historical data manager rather than the day
        /// updater. A null or empty name covers only the main and day updaters.
        /// </summary>
        public bool IsInDbUpdate(string db = null)
        {
            if (String.IsNullOrEmpty(db))
                return LanralinMainUpdater.IsInDbUpdate || LanralinDayUpdater.IsInDbUpdate;

            if (db == "hist")
                return HistoricalDataManager.Instance.IsInDbUpdate;
            if (db == "day")
                return LanralinDayUpdater.IsInDbUpdate;
            if (db == "main")
                return LanralinMainUpdater.IsInDbUpdate;

            return false;
        }

        public void ClearUDFCache()
        {
            m_UDFProvider.ClearCache();
        }

        public void ClearProvidersCache()
        {
            Logger.WriteVerbose("ClearProvidersCache");
            m_ProvidersCache.Clear();
        }

        /// <summary>
        /// A pure cache read: a miss returns null and nothing is added here. ClearProvidersCache,
        /// ClearCalcProviderCache and OnPermissionsChanged empty this cache.
        /// </summary>
        internal ILanralinDataProvider GetProvider(String item, String field)
        {
            ILanralinDataProvider p;
            ProviderTuple tpl = new ProviderTuple(item, field);

            if (!m_ProvidersCache.TryGetValue(tpl, out p))
                return null;

            return p;
        }

        internal List<String> GetProviders(String item)
        {
            return m_HierManager.GetItemProviders(item);
        }

        /// <summary>
        /// Clears the cluster cache, the three fixed calc providers, and the optional SA provider
        /// with its item data. It then empties the provider and view-type lookups and finally
        /// triggers an account refresh.
        /// </summary>
        public void ClearCalcProviderCache()
        {
            Cluster.ClearAllCache();

            m_BSCalcProvider.ClearCache();
            m_BondCalcProvider.ClearCache();
            m_OtherCalcProvider.ClearCache();
            if (m_SACalcProvider != null)
            {
                m_SACalcProvider.ClearCache();
                SAItemDataManager.Instance.Cleanup();
            }

            m_ProvidersCache.Clear();
            m_ItemsViewType.Clear();

            AccountProvider.Manager.OnAccountsRefresh();
        }

        public void RefreshFilteredClusters()
        {
            ClusterManager.Instance.RefreshFilteredClusters();
        }

        public void ClearParamTreeCache()
        {
            m_ParamManager.ClearCache();
        }

        public void ClearHistCache()
        {
            HistoricalDataManager.Instance.ClearItems();
        }
        /// <summary>
        /// Sets the local field-stats flag and the UDF calculation debug mode together.
        /// </summary>
        public void SetFieldsStatsDebugMode(bool debug)
        {
            m_WithFieldsStats = debug;
            UDFCalcManager.SetDebugMode(debug);
        }

        /// <summary>
        /// Returns an empty string unless the core status is CORE_NORMAL. Each entry is wrapped in
        /// angle brackets and followed by sep, so with sep ";" the text starts "&lt;Providers Cache
        /// = 3&gt;;&lt;ItemViewType = 0&gt;;". Disabled TBuf providers are skipped, and the SA and
        /// hub-client entries appear only when present.
        /// </summary>
        public String CachedMemoryString(String sep = "")
        {
            if (CoreStatus() != LanralinCoreStatus.CORE_NORMAL)
                return "";

            StringBuilder sb = new StringBuilder();

            sb.Append(String.Format("<Providers Cache = {0}>",m_ProvidersCache.Count));
            sb.Append(sep);
            sb.Append(String.Format("<ItemViewType = {0}>",m_ItemsViewType.Count));
            sb.Append(sep);

            sb.Append("<" + HistoricalDataManager.Instance.CachedMemoryString() + ">");
            sb.Append(sep);

            sb.Append("<" + HistoricalDataMath.Instance.CachedMemoryString() + ">");
            sb.Append(sep);

            sb.Append("<" + m_ParamManager.CachedMemoryString() + ">");
            sb.Append(sep);

            if (Settings.Default.K300Enabled)
            {
                sb.Append("<" + (m_K300Provider as K300Provider).CachedMemoryString() + ">");
            }
            // This separator is added even when K300 is disabled, so sep then appears twice in a
            // row.
            sb.Append(sep);

            foreach (TbcBufProvider t in m_TbcBufProviders)
            {
                if (!t.Enabled) continue;

                sb.Append("<" + t.CachedMemoryString() + ">");
                sb.Append(sep);
            }

            sb.Append("<" + m_UDFProvider.CachedMemoryString() + ">");
            sb.Append(sep);

            sb.Append(String.Format("<ExpandedClusters = {0}>", Cluster.GetExpandedClusterscount()));
            sb.Append(sep);

            sb.Append(String.Format("<Clusters Count = {0}>", ClusterManager.Instance.ClustersDataCount));
            sb.Append(sep);


            sb.Append("<" + m_BSCalcProvider.CachedMemoryString() + ">");
            sb.Append(sep);
            sb.Append("<" + m_BondCalcProvider.CachedMemoryString() + ">");
            sb.Append(sep);
            sb.Append("<" + m_OtherCalcProvider.CachedMemoryString() + ">");
            if (m_SACalcProvider != null)
            {
                sb.Append(sep);
                sb.Append("<" + m_SACalcProvider.CachedMemoryString() + ">");
            }
            if ((HubMode & CoreHubMode.HubClient) != 0)
            {
                sb.Append(sep);
                sb.Append("<HubClientManager2 " + HubClientManager2.Instance.GetMemoryInfo() + ">");
            }

            return sb.ToString();
        }

        /// <summary>
        /// With an empty symbol, the answer is the user's root chain, marked as a chain. Otherwise
        /// the data providers are asked in m_Providers order and the first non-null answer wins. A
        /// chain node is looked up only if no provider knows the symbol, and null means nothing
        /// matched.
        /// </summary>
        public ItemInfo GetItemInfo(String symbol, String userId = "")
        {
            if (String.IsNullOrEmpty(symbol))
            {
                ChainNode chain = this.m_HierManager.GetChain(userId, "");
                if (chain == null)
                    return null;
                return new ItemInfo(chain.Symbol, chain.Name, ItemType.Unknown) { IsChain = true };
            }

            String postViewType = null;
            // IndexOf > 0 requires an '@' after the first character. On a match, rx.Pre becomes
            // the symbol given to the providers, and rx.Post becomes the view type, which then
            // takes the place of GetDetailsTypeForItem's answer.
            if (symbol.IndexOf('@') > 0 && symbol == (rx)"@")
            {
                postViewType = rx.Post;
                symbol = rx.Pre;
            }

            foreach (ILanralinDataProvider p in m_Providers)
            {
                ItemInfo info = p.GetItemInfo(userId,symbol);
                if (info != null)
                {
                    // The view type is set on a new ItemInfo built from the provider's result, not
                    // on the result itself. An empty detail type leaves the view type as built.
                    info = new ItemInfo(info);
                    if (postViewType != null)
                        info.ViewType = postViewType;
                    else
                    {
                        String viewType = Instance.GetDetailsTypeForItem(info);
                        if (viewType != "")
                            info.ViewType = viewType;
                    }
                    return info;
                }
            }

            ChainNode node = this.m_HierManager.GetChain(userId, symbol);
            if (node != null)
            {
                ItemInfo info = new ItemInfo(node.Symbol, node.Name, ItemType.Unknown);
                info.IsChain = true;
                return info;
            }
            return null;
        }
    }
}
