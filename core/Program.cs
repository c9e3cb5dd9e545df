/*
 * Entry point that runs the server either as a Windows service or as a desktop app with a main
 * form. Main chooses a run mutex name and decides on service mode. It refuses to start when that
 * mutex already exists or the config file is missing. It then sets up logging and handles the
 * -hist/-super one-shot query. Finally it starts a background timer thread and either hands
 * Program to ServiceBase.Run or runs Start on its own thread under the WinForms message loop.
 * Start creates the server in m_CoreServer, which the timer thread and Exit share. Exit ends the
 * process outside service mode, and OnStop shuts down inside it.
 */
using System;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Lanralin.Collections;
using Lanralin.Core.HistRate;
using Lanralin.Core.Properties;
using FensaVio;
using Lanralin.UI;
using LorroRix;
using Microsoft.Win32;

namespace Lanralin.Core {
    class Program : ServiceBase {

        /// <summary>
        /// The MutexName setting replaces this value first, then a '-name' argument does.
        /// </summary>
        public static string RunMutexName = "NorvaNoZRun";
        public static string UserAppFolder = "LanralinCoreZ";
        /// <summary>
        /// A null value here means the properties below fall back to settings.
        /// </summary>
        private static string m_HttpServerAddress = null;
        private static int? m_WCFTcpPort = null;
        private static int? m_WCFHttpPort = null;

        private static MainForm m_MainForm = null;
        public static SourceLevels ScreenVerbosity = SourceLevels.Information;

        static Thread m_SrvThread;
        private static Mutex m_RunMutex;
        internal static bool m_IsService;

        public static string HttpServerAddress
        {
            get { return !string.IsNullOrEmpty(m_HttpServerAddress) ? m_HttpServerAddress : Settings.Default.HttpServerAddress; }
        }

        public static int WCFTcpPort
        {
            get { return m_WCFTcpPort.HasValue ? m_WCFTcpPort.Value : Properties.WCFService.Default.tcpPort; }
        }

        public static int WCFHttpPort
        {
            get { return m_WCFHttpPort.HasValue ? m_WCFHttpPort.Value : Properties.WCFService.Default.httpPort; }
        }

        internal static Program Instance;

        public static Version Version {
            get {
                return Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        public Program() {
            ServiceName = "CoreService";
            Instance = this;
        }

        string[] m_Args;
        public Program(String[] args) : this() {
            m_Args = args;

        }

        /// <summary>
        /// Returns 1 when the run mutex already exists, 2 when the config file is missing, and 0
        /// otherwise.
        /// </summary>
        [STAThread]
        static int Main(String[] Args) {
            if (!string.IsNullOrEmpty(Settings.Default.MutexName))
                RunMutexName = Settings.Default.MutexName;

            if (Args.Length > 1 && Args[0].ToLower() == "-name")
                RunMutexName = Args[1];

            m_IsService = false;
            // The service control manager starts services in the system directory, so that working
            // directory counts as service mode.
            if (Environment.CurrentDirectory == Environment.SystemDirectory)
                m_IsService = true;
            if (Args.Length > 1 && Args[0].ToLower() == "-service")
                m_IsService = true;

            bool NamedMutexExists = false;
            try {
                // OpenExisting throws when no such mutex exists, and the empty catch turns that
                // into NamedMutexExists staying false.
                m_RunMutex = Mutex.OpenExisting(RunMutexName);
                NamedMutexExists = true;
            }
            catch { }

            if (NamedMutexExists) {
                // With && binding first, an empty argument list always shows the box. A
                // '-runcheck' start or a service start exits silently.
                if (Args.Length == 0 || Args[0].ToLower() != "-runcheck" && !m_IsService) {
                    MessageBox.Show("NorvaNoServer is already running", "NorvaNoServer");
                }
                return 1;
            }
            // Created without ownership. The static field keeps it alive, so other starts keep
            // seeing it while this process runs.
            m_RunMutex = new Mutex(false, RunMutexName);

            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            // Mono's HasFile is true also where the file is not there: the file itself is looked for too
            if (config==null || !config.HasFile || !System.IO.File.Exists(config.FilePath)) {
                MessageBox.Show("Config file is missing!", "NorvaNoServer");
                return 2;
            }

            // A form exists only outside service mode, and InitLogger uses its presence to decide
            // screen logging.
            if (!m_IsService) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                m_MainForm = new MainForm();
            }

            InitLogger(m_MainForm);
            Lanralin.Logger.WriteInfo("======= NorvaNoServer ver: {0} starting ========", Version.GetVersionString());
            if (Args.Length>0)
                Lanralin.Logger.WriteInfo("NorvaNoServer arguments: {0}", String.Join(" ", Args));
            Lanralin.Logger.WriteVerbose("Service={0} dir={1} sysdir={2}", m_IsService, Environment.CurrentDirectory, Environment.SystemDirectory);

            Thread thr; 

            if (Args.Length > 1) {
              // With a value, '-hist' or '-super' runs a single query, logs it and shows it. A
              // third argument '-c' also copies it to the clipboard. Then Main returns without
              // starting the server.
              if (Args[0].ToLower() == "-hist" || Args[0].ToLower() == "-super") {
                string result = LanralinHistSyncHelper.GetSuperValue(Args[1], Args[0]);
                Lanralin.Logger.WriteInfo("{0} ret: '{1}'", Args[0], result);
                if (Args.Length > 2 && Args[2] == "-c")
                  Clipboard.SetText(result);
                MessageBox.Show(result);
                return 0;
              }
            }

      SetCaption();
            SetResetCacheTime();
            SetRestoreLogVerbosity();
            // Ending the Windows session goes through Exit.
            SystemEvents.SessionEnded += SystemEvents_SessionEnded;

            UpgradeManager.Args = Args;

            thr = new Thread(TimerThread);
            thr.Name = "Timer";
            // Being a background thread, it does not keep the process alive.
            thr.IsBackground = true;
            thr.Start();

      var s = new Program(Args);
      if (m_IsService) {
            // ServiceBase.Run blocks until the service stops, and OnStart launches Start.
            ServiceBase.Run(s);
            return 0;
      }


            m_SrvThread = new Thread(s.Start);
            m_SrvThread.Name = "NorvaNoServer Main Thread";
            m_SrvThread.Start();
            // Blocks until the message loop ends, after which Exit shuts the server down.
            Application.Run();
            m_MainForm = null;

            Exit();

            return 0;
        }

        /// <summary>
        /// A setting matching ^no$ stores zero, which TimerThread treats as disabled. A null or
        /// unparsable value falls back to 04:00, and "02:30" means 2:30 after midnight. A parsed
        /// "00:00" is also zero and so is disabled too.
        /// </summary>
        private static void SetResetCacheTime() {
            string resetCache = Settings.Default.ResetCache;
            if (resetCache != null && resetCache == (rx_i)"^no$") {
                m_ResetCacheTime = TimeSpan.Zero;
                Logger.WriteInfo("Reset Cache Disabled");
                return;
            }
            if (resetCache == null || !TimeSpan.TryParse(resetCache, out m_ResetCacheTime))
                m_ResetCacheTime = new TimeSpan(4, 0, 0); // default to 4 am

            Logger.WriteInfo("Reset Cache Set to: {0}", m_ResetCacheTime);
        }

        /// <summary>
        /// A value such as "3days" becomes an absolute round-trip timestamp that many days from
        /// now, with the count taken from rx.D1. It is written to both settings and config, so
        /// CheckRestoreLogVerbosity restores the level once that time passes. Any other value is
        /// left as it is.
        /// </summary>
        private static void SetRestoreLogVerbosity() {
            string restoreTime = Settings.Default.RestoreFileVerbosityTime;
            if (restoreTime == null || restoreTime != (rx_i)"^(\\d+)days$")
                return;
            int days = int.Parse(rx.D1);
            string tm = DateTime.Now.AddDays(days).ToString("O");
            Logger.WriteLine("Set Restore Log Verbosity Time to {0}", tm);
            // get the store name from name of the setting
            string storeName = typeof(Properties.Settings).FullName;
            Settings.Default.RestoreFileVerbosityTime = tm;
            MainForm.SetoToconfig(storeName, "RestoreFileVerbosityTime", SettingsSerializeAs.String, tm, "userSettings");
        }

        /// <summary>
        /// MinValue means no tick yet, so the first tick never clears.
        /// </summary>
        static DateTime m_PrevTimeTick = DateTime.MinValue;
        static TimeSpan m_ResetCacheTime = TimeSpan.Zero;

        /// <summary>
        /// Clears when today's reset time falls between the previous tick and now. With reset
        /// 04:00, a previous tick at 03:59:59.5 and now at 04:00:00.5, it clears once. The next
        /// tick is already past 04:00, so it does not repeat.
        /// </summary>
        private static void CheckClearCache() {
            DateTime Now = DateTime.Now;
            var time = Now.Date.Add(m_ResetCacheTime);
            if (m_PrevTimeTick != DateTime.MinValue && Now >= time && m_PrevTimeTick < time) {
                Logger.WriteInfo("Daily Cache Clearing");
                AceServer.ClearUDFCache();
                AceServer.ClearParamTreeCache();
                AceServer.ClearUDFStats();
                AceServer.ClearCalcProviderCache();
                AceServer.ClearProvidersCache();
            }

            m_PrevTimeTick = Now;
        }

        /// <summary>
        /// Returns when a non-empty value doesn't parse, when the value is empty (dt stays
        /// MinValue), or when the time is still ahead. Otherwise it applies RestoreFileVerbosity,
        /// saves it as FileVerbosity, and clears the restore time so this runs only once.
        /// </summary>
        private static void CheckRestoreLogVerbosity() {
            DateTime dt = DateTime.MinValue;
            string prop = Settings.Default.RestoreFileVerbosityTime;
            if (!String.IsNullOrEmpty(prop) && !DateTimeParser.TryParseExact(prop, out dt))
                return;
            if (dt == DateTime.MinValue || dt > DateTime.Now)
                return;
            // restore log verbosity
            SourceLevels level = SourceLevels.Information;
            Enum.TryParse<SourceLevels>(Settings.Default.RestoreFileVerbosity, true, out level);
            Logger.WriteInfo("Restoring Logger Verbosity to {0}", level);
            Logger.FileVerbosity = level;
            // get the store name from name of the setting
            var storeName = typeof(Properties.Settings).FullName;
            Settings.Default.FileVerbosity = level.ToString();
            MainForm.SetoToconfig(storeName, "FileVerbosity", SettingsSerializeAs.String, level.ToString(), "userSettings");
            Settings.Default.RestoreFileVerbosityTime = "";
            MainForm.SetoToconfig(storeName, "RestoreFileVerbosityTime", SettingsSerializeAs.String, "", "userSettings");
        }

        /// <summary>
        /// With a form, the ScreenVerbosity setting goes to the static field while the Logger's own
        /// screen level is All. Without a form, screen output is Off.
        /// </summary>
        private static void InitLogger(ILogControl form) {
            Logger.RenameType rename = Logger.RenameType.Cycle;
            Enum.TryParse<Logger.RenameType>(Settings.Default.RenameType, true, out rename);
            Logger.FileRenameType = rename;

            SourceLevels level = SourceLevels.Information;
            Enum.TryParse<SourceLevels>(Settings.Default.FileVerbosity, true, out level);
            Logger.FileVerbosity = level;
            if (form != null) {
                Enum.TryParse<SourceLevels>(Settings.Default.ScreenVerbosity, true, out ScreenVerbosity);
                Logger.ScreenVerbosity = SourceLevels.All;
            }
            else
                Logger.ScreenVerbosity = SourceLevels.Off;

            Logger.MemDebugMode memLogLevel = Logger.MemDebugMode.Off;
            Enum.TryParse<Logger.MemDebugMode>(Settings.Default.LogDebugMem, true, out memLogLevel);
            Logger.DebugMode = memLogLevel;
            Logger.Init(rename, form, true);
        }

        /// <summary>
        /// Runs on m_SrvThread. On failure it logs, may show a topmost box, then calls Exit, which
        /// does nothing in service mode.
        /// </summary>
        private void Start() {
            Logger.WriteInfo("NorvaNoServer Initializing...");
            m_CoreServer = NorvaNoServer.Instance;
            bool result = m_CoreServer.Initialize();
            if (!result) {
                AceLogger.WriteError("Initialization failed");
                if (Settings.Default.DisplayMessageBoxOnError) {
                    MessageBoxTopMost.Show(@"Initialization failed, see log file for the details", "NorvaNoServer",
                                           MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                Exit();
            }
        }

        private static NorvaNoServer m_CoreServer;

        public static NorvaNoServer AceServer {
            get { return m_CoreServer; }
        }

        public static void SaveOptions() {

        }

        static void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e) {
            Exit();
        }

        static int m_Exiting = 0;

        /// <summary>
        /// In service mode OnStop does the shutdown instead. Otherwise it shuts down the server,
        /// closes the form, writes the last log line and closes the log, then Environment.Exit ends
        /// every thread, including the timer.
        /// </summary>
        public static void Exit() {
            if (m_IsService) // do nothing; 
                return;
            int exiting = Interlocked.CompareExchange(ref m_Exiting, 1, 0); // this ensures only 1 thread get all the way thru
            if (exiting > 0)
                return;
            if (m_CoreServer != null)
                m_CoreServer.Shutdown();
            m_CoreServer = null;

            if (m_MainForm != null)
                m_MainForm.CloseForm();

            Logger.WriteInfo("======= NorvaNoServer Finished =========");
            Logger.CloseLogFile();
            Environment.Exit(0);
        }

        /// <summary>
        /// Loops once a second for the process lifetime.
        /// </summary>
        private static void TimerThread() {
            while (true) {
                ClearMem();
                if (m_ResetCacheTime != TimeSpan.Zero)
                    CheckClearCache();
                CheckRestoreLogVerbosity();
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Both start at class load, so the first cluster cache clear and memory check come one
        /// interval after start.
        /// </summary>
        static DateTime ClearCacheTime = DateTime.Now;
        static DateTime CheckMemTime = DateTime.Now;

        /// <summary>
        /// The interval is in seconds: 0 means 3600, and anything below 5 becomes 5. The cluster
        /// cache clears every 60 minutes on its own schedule. When memory in whole MB exceeds a
        /// positive MaxMemoryMB, the process exits; 2,200,000,000 bytes is 2098 MB, which is above
        /// 2000.
        /// </summary>
        private static void ClearMem() {
            var checkInterval = Settings.Default.CheckMemoryInterval;
            if (checkInterval == 0)
                checkInterval = 3600;
            if (checkInterval < 5)
                checkInterval = 5;
            long maxMemoryMB = Settings.Default.MaxMemoryMB;

            if (DateTime.Now > ClearCacheTime.AddMinutes(60)) {
                Lanralin.Logger.WriteInfo("Clearing Cluster Cache");
                Cluster.ClearAllCache(null);
                ClearCacheTime = DateTime.Now;
            }

            if (CheckMemTime.AddSeconds(checkInterval) > DateTime.Now)
                return;
            CheckMemTime = DateTime.Now;

            var proc = Process.GetCurrentProcess();
            Logger.WriteInfo("Before Clearing memory - {0:0,0} (managed {1:0,0})", proc.PrivateMemorySize64, GC.GetTotalMemory(false));

            if (m_CoreServer != null) {
                m_CoreServer.ClearMem();
              }
            proc.Refresh();
            Logger.WriteVerbose("After Clearing memory - {0:0,0} (managed {1:0,0})", proc.PrivateMemorySize64, GC.GetTotalMemory(false));

            // A null server or a missing CoreInfo node returns before the memory limit test.
            XmlDocument doc = m_CoreServer?.GetCoreInfo("");
            XmlNode o = doc?.SelectSingleNode("CoreInfo");
            if (o == null)
                return;
            XmlNode services = o.SelectSingleNode("Services");
            if (services != null)
                o.RemoveChild(services);
            Logger.WriteVerbose("Core Info: " + o.OuterXml);
            if (maxMemoryMB>0 && maxMemoryMB < (proc.PrivateMemorySize64 / (1024 * 1024))) {
                AceLogger.WriteError("!!! Memory usage too high! ({0}>{1}MB)", proc.PrivateMemorySize64, maxMemoryMB);
                Exit();
            }
        }

        /// <summary>
        /// When called off the UI thread, it calls itself again on that thread. A service pack
        /// number above zero appends " SP" and the number.
        /// </summary>
        public static void SetCaption() {
            if (m_MainForm != null) {
                if (m_MainForm.InvokeRequired) {
                    Action action = () => { SetCaption(); };
                    m_MainForm.Invoke(action);
                    return;

                }
                m_MainForm.SetIcon();
                string sVer = Version.GetVersionString();
                int sp = ServicePackManager.Instance.ServicePackNum;
                if (sp > 0)
                    sVer += " SP" + sp;
                m_MainForm.Caption = "NorvaNoServer ver. " + sVer;
            }
        }

        /// <summary>
        /// Aborts any previous main thread before starting Start again.
        /// </summary>
        protected override void OnStart(string[] args) {
            Logger.WriteInfo("NorvaNoService Initializing...");
            if (m_SrvThread != null) {
                m_SrvThread.Abort();
            }
            m_SrvThread = new Thread(Start);
            m_SrvThread.Name = "NorvaNoServer Main Thread";
            m_SrvThread.Start();
        }

        /// <summary>
        /// Repeats Exit's server and log shutdown without closing a form or ending the process.
        /// </summary>
        protected override void OnStop() {
            if (m_CoreServer != null)
                m_CoreServer.Shutdown();
            m_CoreServer = null;
            Logger.WriteInfo("======= NorvaNoService Finished =========");
            Logger.CloseLogFile();
        }

    }
}
