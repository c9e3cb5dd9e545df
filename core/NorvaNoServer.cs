/*
 * Builds and starts the single core server: a static constructor creates the one instance, and the
 * private constructor wires up the data and calculator providers and managers from application
 * settings. Initialize must run after construction. It opens the LanralinInfo WCF service, reads
 * CoreProperties.ace, decides the hub and dealer-proxy roles, opens the history, day and main
 * databases and starts their sync thread. It then starts the services and HTTP and calls
 * InitializeData. InitializeData builds two differently ordered provider lists: one for
 * initialization and m_Providers. It initializes each provider in turn, then starts notifications,
 * snapshots and helper managers. A status value and the shared CoreConfig carry state between
 * these steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Net;
using Lanralin.Core;
using Solvelin.Ace.AccountProvider;
using Solvelin.Ace.GoogleProvider;
using Solvelin.Ace.XDataProvider;
using Lanralin.Core.Calculator;
using System.Threading;
using System.ServiceModel;
using Lanralin.Core.HistRate;
using Lanralin.Core.SpreadSheet;
using Solvelin.Ace.YahooProvider;
using Lanralin.Core.TBufProvider;
using Lanralin.Wcf;
using Solvelin.Ace.M2k;
using Solvelin.Ace.Daily;

namespace Lanralin.Core
{
	public partial class NorvaNoServer : ICoreServer, ICoreBase
	{
		/// <summary>
		/// Assigned once by the static constructor; if construction throws, the exception is logged
		/// and rethrown, so the type initializer fails and every later use of the type throws.
		/// </summary>
		public static readonly NorvaNoServer Instance;
		private SecurityManager m_SecurityManager = new SecurityManager();
		public CoreBond                      CoreBond { get; private set; }

		/// <summary>
		/// Filled by the constructor when TbcBufEnable is set; InitializeData passes on only the
		/// members whose Enabled flag is true.
		/// </summary>
		private List<TbcBufProvider> m_TbcBufProviders 		  = new List<TbcBufProvider>();
		/// <summary>
		/// Rebuilt from scratch by each InitializeData run, which clears it first; its order
		/// differs from the order providers are initialized in.
		/// </summary>
		private List<ILanralinDataProvider>         m_Providers 		  = new List<ILanralinDataProvider>();
		/// <summary>
		/// Keyed by each provider's GetName(); Dictionary.Add throws if two of the registered
		/// providers report the same name.
		/// </summary>
		private Dictionary<string, ILanralinUserDataProvider> m_UserProviders     = new Dictionary<string, ILanralinUserDataProvider>();
		private DateTime                                 m_StartedTime = DateTime.MinValue;
		/// <summary>
		/// Static, so it is shared by the whole process; GetCoreCounters reads it.
		/// </summary>
		static Dictionary<string, WcfServiceInfo> m_Services 	  = new Dictionary<string, WcfServiceInfo>();
		public string HubServerName { get; internal set; } = "";
		ILanralinDataProvider				   m_FastCalcProvider;
		YahooProvider				   m_YahooProvider;
		GoogleProvider                          m_GoogleProvider;
		ILanralinDataProvider				   m_AccountProvider;
		ILanralinDataProvider				   m_XDataProvider;
		ILanralinDataProvider				   m_K300Provider;
		ILanralinDataProvider				   m_M2kProvider;
		ILanralinDataProvider				   m_IndexProvider;
		ILanralinDataProvider				   m_OuterFieldsProvider;
		ILanralinDataProvider				   m_FallBackProvider;
		DateTime                                           m_LastPermissionsUpdate = DateTime.Now;
		CoreConfig					   m_CoreConfig = new CoreConfig();
		StoragesProvider				   m_StroageProvider;
		UDFProvider					   m_UDFProvider;
		CalculatorsProvider				   m_CalcsProvider;
		BSCalcProvider					   m_BSCalcProvider;
		SACalcProvider					   m_SACalcProvider;
		BondCalcProvider				   m_BondCalcProvider;
		OtherCalcProvider				   m_OtherCalcProvider;
		ILanralinDataProvider				   m_LanralinDbProvider;
		ILanralinDataProvider				   m_HubDbProvider;
		ItemMessagesProvider				   m_ItemMessagesProvider;
	   	ParamManager2				   m_ParamManager;
		RelatedItemsManager				   m_RelItemsManager;
		HierManager					   m_HierManager;
		/// <summary>
		/// Default role until Initialize parses the HubMode setting.
		/// </summary>
		CoreHubMode					   m_HubMode = CoreHubMode.HubClientOnly;
		/// <summary>
		/// Pending tray text: SetTrayMessage appends to it and GetTrayMessage hands it out and
		/// clears it.
		/// </summary>
		string						   m_TryMessage;
		ClientFilesWatcher				   m_ClientFilesWatcher;
		Dictionary<string, HashSet<string>>                m_TimeoutFields = new Dictionary<string, HashSet<string>>();
		/// <summary>
		/// Resolved against AceFile.Instance.RunDir when read and saved.
		/// </summary>
		const string						   CoreConfigFile = "CoreProperties.ace";
		int						   m_Initiliazed;
		/// <summary>
		/// Set only at the very end of a successful InitializeData; while true, later
		/// InitializeData calls return at once without rebuilding anything.
		/// </summary>
		volatile bool					   m_InitData = false;
		HubHttpServer                                      m_HttpHubServer;
		static htqp.HttpRPCServer                          m_HttpServer;
		bool                                               m_DisabledHttp = false;
		ConcurrentDictionary<string, Tuple<int,int,int,int>> m_FieldStats = new ConcurrentDictionary<string, Tuple<int, int, int, int>>();
		DateTime					   m_ResetStats = DateTime.MinValue;
		CoreFileInfo						m_CoreDailyFileInfo;
		CoreFileInfo						m_CoreSPFileInfo;
		bool								m_OnDBDownloadFromzip = false;
		ConcurrentDictionary<ProviderTuple, ILanralinDataProvider> m_ProvidersCache = new ConcurrentDictionary<ProviderTuple, ILanralinDataProvider>();
		ConcurrentDictionary<string, ILanralinDataProvider> m_ProviderNames = new ConcurrentDictionary<string, ILanralinDataProvider>();

		/// <summary>
		/// Each thread sees its own list, and it starts as null on every thread, so code using it
		/// has to create it per thread.
		/// </summary>
		[ThreadStatic]
		static List<RecursionKey> m_RecursionStack;
		DateTime			  GetDataStatsTimeStart = DateTime.MinValue;
		int				  GetDataCount;
		int				  GetDataSearchProviderCount;
		internal RecordingStatus	  GetDataRecordStatus;
		List<Tuple<string,string,string,string,DateTime>> m_GetDataRecording = new List<Tuple<string, string, string, string, DateTime>>();
		public string GetDataRecordingFileName = "getdata.playback.xml";
		bool m_WithFieldsStats;
		Dictionary<string, ItemUrlFormat> m_ItemUrlFormats;
		AutoResetEvent              m_NewNotificationEvent = new AutoResetEvent(false);
		List<NotifyArgs>            m_NotificationsList = new List<NotifyArgs>();
		List<ICoreNotify>           m_NotificationListeners = new List<ICoreNotify>();
		Thread m_NotificationThread;
		ConcurrentDictionary<string, string> m_IsinToSymbol = new ConcurrentDictionary<string, string>();
		ConcurrentDictionary<string, string> m_ItemsViewType = new ConcurrentDictionary<string, string>();
		Dictionary<Tuple<int,int>, Tuple<ItemType, string>> m_ItemTypes = new Dictionary<Tuple<int,int>,Tuple<ItemType,string>>();
		ConcurrentDictionary<ExternalProvider, Tuple<ExternalProvider.SnapshotData, ExternalProvider.SnapshotTrades, DateTime, string>> m_ProviderSnapshotQueue = new ConcurrentDictionary<ExternalProvider, Tuple<ExternalProvider.SnapshotData, ExternalProvider.SnapshotTrades, DateTime, string>>();
		internal const string SnapshotsDirectory = "Snapshots";
		string m_SnapshotFileLoaded;
		DateTime m_LastSavedSnapshotPeriodic = DateTime.MinValue;
		Thread m_SnapshotThread;
		/// <summary>
		/// Starts as Error; the constructor moves it to Pending before any provider is built.
		/// </summary>
		LanralinCoreStatus m_NorvaNoStatus = LanralinCoreStatus.Error;

		/// <summary>
		/// Provides an options string. Extending LanralinCore, to have options enabled in debug just before testing
		/// </summary>
		HashSet<string> m_Options;


		/// <summary>
		/// Runs once per AppDomain on first use of the type and creates the instance through the
		/// private constructor.
		/// </summary>
		static NorvaNoServer()
		{
			try
			{
				Instance = new NorvaNoServer();
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex);
				throw;
			}
		}

		/// <summary>
		/// Collects every registered WCF service whose Instance implements IHaveCounters, keyed by
		/// the service Name; Add throws if two such services share a Name.
		/// </summary>
		public Dictionary<string, IHaveCounters> GetCoreCounters()
		{
			var counters = new Dictionary<string, IHaveCounters>();
			foreach (var serviceInfo in m_Services.Values)
			{
				var service = serviceInfo.Instance as IHaveCounters;
				if (service != null)
				{
					counters.Add(serviceInfo.Name, service);
				}
			}
			return counters;
		}

		/// <summary>
		/// Stays DateTime.MinValue until Initialize reaches the CoreIsRunning state.
		/// </summary>
		public DateTime StartedTime
		{
			get
			{
				return m_StartedTime;
			}
		}

		/// <summary>
		/// Builds all providers with settings but starts nothing network- or database-related;
		/// Initialize and InitializeData do that later.
		/// </summary>
		private NorvaNoServer()
		{
			Logger.WriteInfo("Creating a single instance of the NorvaNoServer object");
			// Setting these switches to false lets System.Net and WCF use the operating system's
			// default TLS versions.
			AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
			AppContext.SetSwitch("Switch.System.ServiceModel.DontEnableSystemDefaultTlsVersions", false);
			SetStatus(LanralinCoreStatus.Pending);
			// Subscribed before any provider is built, so exceptions thrown on other threads
			// during construction are already reported.
			AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;

			// A failure here is only logged; construction continues.
			if (!FensaVio.Misc.InitSecurity("core"))
			{
				AceLogger.WriteError("Failed to init Misc.Security - verifying files may not work");
			}

			m_HierManager      = new HierManager(this);
			m_FastCalcProvider = new FastCalcProvider();
			m_CalcsProvider = new CalculatorsProvider();
			m_YahooProvider = new YahooProvider(Properties.Yahoo.Default.Enabled, Properties.Yahoo.Default.MinimalTimer, Properties.Yahoo.Default.DownloadMode);
			m_GoogleProvider = new GoogleProvider(Properties.Google.Default.Enabled, Properties.Google.Default.Url, Properties.Google.Default.FetchTimer);
			// The account provider takes the calculators provider, so m_CalcsProvider has to be
			// created first.
			m_AccountProvider = new AccountProvider(m_CalcsProvider);
			m_XDataProvider = new XDataProvider();
			// The parameter manager is created before the BS, SA, bond and other calculators and
			// CoreBond, all of which take it.
			m_ParamManager = new ParamManager2(this);
			m_BSCalcProvider = new BSCalcProvider(m_ParamManager);
			m_SACalcProvider = new SACalcProvider(m_ParamManager);
			CoreBond = new CoreBond(this, m_ParamManager);
			// Needs CoreBond, so CoreBond is created on the line before.
			m_BondCalcProvider = new BondCalcProvider(m_ParamManager, CoreBond);
			m_BondCalcProvider.FieldsValDuration = Properties.Settings.Default.BondFieldsValDur;
			m_OtherCalcProvider = new OtherCalcProvider(m_ParamManager);
			m_OuterFieldsProvider = new OuterFieldsProvider();
			m_ItemMessagesProvider = new ItemMessagesProvider();

			// Two instances of the same provider type: the main one with no name or config file,
			// and a hub one named HubDb that reads HubDbConfig.ace.
			m_LanralinDbProvider = new LanralinDbProvider(null, null);
			m_HubDbProvider = new LanralinDbProvider("HubDb", "HubDbConfig.ace");

			// Providers switched off by settings stay null; InitializeData skips null K300, M2k and
			// index providers.
			if (Properties.Settings.Default.K300Enabled)
			{
				m_K300Provider = new K300Provider();
			}

			if (Properties.Settings.Default.M2kEnabled)
			{
				m_M2kProvider = new M2kRTProvider();
			}

			if (Properties.Indx.Default.Enabled)
			{
				m_IndexProvider = new IndexProvider();
			}

			// All five buffer providers are created together; which of them take part is decided
			// later by each one's Enabled flag.
			if (Properties.Settings.Default.TbcBufEnable)
			{
				m_TbcBufProviders.Add(new SGBufProvider());
				m_TbcBufProviders.Add(new DdeTelborBufProvider());
				m_TbcBufProviders.Add(new DdeBufProvider());
				m_TbcBufProviders.Add(new CoreBufProvider());
				m_TbcBufProviders.Add(new CoreCBufAixProvider());
			}

			m_FallBackProvider = new FallBackProvider();

			// Static hook, so search code reaches this server without a reference being passed in.
			SearchHelper.CoreServ = this;

			ClusterManager.Instance.Initialize(Properties.Settings.Default.ClusterIdSeed, Properties.Settings.Default.FilterdClusterSlowMSeconds,
				Properties.Settings.Default.MaxClustersCount, Properties.Settings.Default.DebugMode);

			// The token pass key is replaced only when the setting is non-empty; otherwise
			// CoreToken keeps its own value.
			var passKey = Properties.Settings.Default.TokenPassKey;
			if (!String.IsNullOrEmpty(passKey))
			{
				CoreToken.PassKey = passKey;
			}

            // The Debug setting is split into words and stored in a case-insensitive set; a null
            // setting leaves m_Options null.
            if (Properties.Settings.Default.Debug != null)
            {
                m_Options = new HashSet<string>(Properties.Settings.Default.Debug.SplitToWords(), StringComparer.InvariantCultureIgnoreCase);
            }
		}

		/// <summary>
		///  gets the value and zero tray message
		/// </summary>
		/// <returns></returns>
		public string GetTrayMessage()
		{
			// Read-and-clear: after SetTrayMessage("a") and SetTrayMessage("b"), this returns
			// "a\nb" and the next call returns null.
			var res = m_TryMessage;
			m_TryMessage = null;
			return res;
		}

		/// <summary>
		/// sets the trey messge - show in the core tray icon
		/// </summary>
		/// <param name="s">the scransting message</param>
		public void SetTrayMessage(string s)
		{
			// Null or empty text is ignored, so it never adds a blank line.
			if (string.IsNullOrEmpty(s))
				return;
			if (!string.IsNullOrEmpty(m_TryMessage))
				m_TryMessage += "\n";
			m_TryMessage += s;
		}




		public bool ClientOnly // for consolidation purposes  - a Core that you can use as a library to run InfoObj.. but should not binsd sockets
		{
			get
			{
				// Always false for this server.
				return false;
			}
		}

		public CalculatorsProvider CalcsProvider // getter for the calculatorsprovider
		{
			get
			{
				return m_CalcsProvider;
			}
		}

		/// <summary>
		/// For AppData core uses..  CORE.NET has a different path than AOCcore
		/// </summary>
		/// <returns></returns>
		public string GetUserAppDataProperty()
		{
			// A configured AppDataFolder takes precedence over the per-user application data
			// folder.
			string userAppData = Properties.Settings.Default.AppDataFolder;
			if (String.IsNullOrEmpty(userAppData))
				return AceFile.Instance.UserAppData;
			else
				return userAppData; // allow to store blotters and other defaults reelvant to user where core installed to 
		}

		/// <summary>
		/// Used in xml for getting spind name of CORE from COBJ
		/// </summary>
		/// <returns></returns>
		public string GetCoreNetRoot()
		{
			// Always returns an empty string.
			return String.Empty; //dont support core.net
		}



		/// <summary>
		/// is Running as service?
		/// </summary>
		public bool IsService
		{
			get
			{
				return Program.m_IsService;
			}
		}

		/// <summary>
		/// Current Hub mode
		/// </summary>
		public CoreHubMode HubMode
		{
			get { return m_HubMode; }
		}

		public CoreMode Mode { get; internal set; }
		public LanralinDbUpdater LanralinMainUpdater { get; private set; }
		public LanralinDbUpdater LanralinDayUpdater { get; private set; }
		public bool IsDealerProxy { get; internal set; }
		public bool IsCoreHub { get; internal set; }
		public string HubBleachFolder { get; internal set; }
		public bool IsHubBleachMode => !string.IsNullOrEmpty(HubBleachFolder);



		public string BaseDownloadDir
		{
			get;
			private set;
		}

		internal void SaveCoreConfig()
		{
			// Writes the current CoreConfig, including properties set at runtime, back to RunDir.
			var configFile = Path.Combine(AceFile.Instance.RunDir, CoreConfigFile);
			m_CoreConfig.Save(configFile);
		}

		/// <summary>
		/// Returns false when the LanralinInfo service cannot be opened, the bleach folder cannot
		/// be created or data initialization fails. If the remaining WCF services failed but data
		/// initialized, it still returns false after leaving the status at Error. An invalid
		/// ClientDown folder makes it throw instead.
		/// </summary>
		internal bool Initialize()
		{
			bool res = false;
			SetStatus(LanralinCoreStatus.Pending);

			InitEnvironment();


			// Set the connection limit to 1000 by default - to allow more connections
			ServicePointManager.DefaultConnectionLimit = 1000;
			string downloadDir = Properties.HubClient.Default.DownloadDir;
			// With no DownloadDir setting, downloads go to RunDir\CoreDown.
			if (String.IsNullOrEmpty(downloadDir))
				downloadDir = "CoreDown";
			BaseDownloadDir = Path.Combine(AceFile.Instance.RunDir, downloadDir);

			string downloadUrl = Properties.Settings.Default.ClientDown;
			if (!String.IsNullOrEmpty(downloadUrl))
			{
				// A configured ClientDown must be an existing, writable folder, otherwise
				// Initialize throws AceException rather than returning false.
				if (!Directory.Exists(downloadUrl) || !AceFile.IsWritableFolder(downloadUrl))
					throw new AceException("Invalid ClientDown Directory {0}", downloadUrl);
				SolvelinDaily.CoreClientDown = downloadUrl;
			}

			// Enum.TryParse leaves the out value at the enum's default on failure, so the fallback
			// is assigned explicitly; the same holds for CoreMode below.
			if (!Enum.TryParse(Properties.Settings.Default.HubMode, out m_HubMode))
				m_HubMode = CoreHubMode.HubClientOnly;
			CoreMode mode;
			if (!Enum.TryParse(Properties.Settings.Default.CoreMode, out mode))
				mode = CoreMode.Normal;
			Mode = mode;
			int port      = Program.WCFTcpPort;
			int httpPortToUse = Program.WCFHttpPort;
			bool bDebug = Properties.WCFService.Default.EnableDebug;
			// A port of 0 means the HTTP endpoints are not opened.
			if (!Properties.WCFService.Default.allowHTTP)
				httpPortToUse = 0;// disable http services
			bool useSSL = Properties.WCFService.Default.SSL;
			res        = TryOpenLanralinInfoService(port, httpPortToUse, bDebug, useSSL);
			// A single retry with TCP only; failing that as well stops initialization.
			if (!res && httpPortToUse != 0)
			{
				// it may be 64bit and we can't get http port , let's try without
				AceLogger.WriteError("Failed to open LanralinInfo service with tcp port {0} and http port {1}. Retrying without http.", port, httpPortToUse);
				httpPortToUse = 0;
				res = TryOpenLanralinInfoService(port, httpPortToUse, bDebug, useSSL);
				if (res)
					Logger.WriteInfo("Initialization of LanralinInfo service without http successful. Note HTTP services will NOT be available!");
			}
			if (!res)
			{
				AceLogger.WriteError("Failed to start LanralinInfo service - cannot continue");
				return false;
			}

			var configFile = Path.Combine(AceFile.Instance.RunDir, CoreConfigFile);
			// A missing config file is not an error; the properties below are still set on the
			// empty config.
			if (File.Exists(configFile))
				m_CoreConfig.Read(configFile);

			m_CoreConfig.SetProperty("UserAppData", GetUserAppDataProperty(), false);
			m_CoreConfig.SetProperty("CoreClientDown", SolvelinDaily.CoreClientDown, false);

			var dwnSrv = Properties.Settings.Default.LanralinDownloadServer;
			if (!String.IsNullOrEmpty(dwnSrv))
			{
				m_CoreConfig.SetProperty("DownloadsServiceUrl", dwnSrv, false);
			}

			var httpUrl = Properties.HubClient.Default.HttpURL;
			if (!String.IsNullOrEmpty(httpUrl))
			{
				m_CoreConfig.SetProperty("CoreZServiceUrl", httpUrl, false);
			}

			// Case-insensitive, so "True" or "TRUE" in the config also count.
			bool configCoreHub = String.Compare(m_CoreConfig.GetProperty("CoreHub"), "true", true) == 0;
			// For example, Mode DealerProxyOnly with CoreHub not "true" gives IsDealerProxy true
			// and IsCoreHub false, while Mode CoreHub makes IsCoreHub true whatever the config
			// says.
			IsCoreHub = (m_HubMode & CoreHubMode.HubServerOnly) != 0 && configCoreHub;
			IsCoreHub = IsCoreHub || Mode == CoreMode.NewLogin || Mode == CoreMode.CoreHub;
			IsDealerProxy = configCoreHub || Mode == CoreMode.DealerProxyOnly;

			if (IsDealerProxy)
				Logger.WriteInfo("Core run as Dealer Proxy (IsCoreHub = {0})", IsCoreHub);

			// RSS URL is published only when this core is not a dealer proxy.
			if (!IsDealerProxy)
			{
				var rssUrl = Properties.Settings.Default.RssUrl;
				if (!String.IsNullOrEmpty(rssUrl))
				{
					m_CoreConfig.SetProperty("RssServiceUrl", rssUrl, false);
				}
			}

			// Bleach mode is set up only for a core hub, and a folder that cannot be created
			// aborts Initialize.
			if (IsCoreHub)
			{
				if (!InitBleachMode())
					return false;
			}
			// Initialize History Connection
			var root = m_CoreConfig.GetProperty("CoreRoot");
			var dataPath = AceFile.Instance.RunDir;

			string aochist = m_CoreConfig.GetProperty("HistDBConnection");
			// Without a configured connection string, the history database defaults to
			// db\aochist\aochist.db under RunDir; the day and main databases below follow the same
			// pattern.
			if (String.IsNullOrEmpty(aochist))
				aochist = @"Data Source="+Path.Combine(dataPath, @"db\aochist\aochist.db");

			if (String.IsNullOrEmpty(aochist))
			{
				AceLogger.WriteError("Missing aochist connection string");
				return false;
			}

			Logger.WriteInfo("Init aochist {0}", aochist);
			// History is initialized before the day and main updaters; all three are then handed
			// to DbSyncManager.
			HistRate.HistoricalDataManager.Instance.Initialize(aochist, this);

			string aocday = m_CoreConfig.GetProperty("AocdayDBConnection");
			if (String.IsNullOrEmpty(aocday))
				aocday = @"Data Source="+Path.Combine(dataPath, @"db\aocday\aocdaycli.db");
			if (String.IsNullOrEmpty(aocday))
			{
				AceLogger.WriteError("Missing aocday connection string");
				return false;
			};

			Logger.WriteInfo("Init aocday {0}", aocday);
			LanralinDayUpdater = new LanralinDbUpdater();
			LanralinDayUpdater.Initialize("aocday", "day", aocday, this);

			LanralinMainUpdater = new LanralinDbUpdater();
			string aocmain = m_CoreConfig.GetProperty("LanralinMainDBConnection");
			if (String.IsNullOrEmpty(aocmain))
				aocmain = @"Data Source="+Path.Combine(dataPath, @"db\aocmain\aocmain.db");
			if (String.IsNullOrEmpty(aocmain))
			{
				AceLogger.WriteError("Missing lanralin main db connection string");
				return false;
			}

			Logger.WriteInfo("Init lanralin main db {0}", aocmain);
			LanralinMainUpdater.Initialize("aocmain", "main", aocmain, this);

			// All three database items are registered before Start, and item types are loaded and
			// CoreBond started only after the sync manager runs.
			DbSyncManager.Instance.AddThreadItem(LanralinMainUpdater);
			DbSyncManager.Instance.AddThreadItem(LanralinDayUpdater);
			DbSyncManager.Instance.AddThreadItem(HistoricalDataManager.Instance);
			DbSyncManager.Instance.Start();
			LoadItemTypesFromDB();
			CoreBond.Start();

			// The inflation-set folder is CoreRoot\infset; with no CoreRoot the empty value is
			// passed through unchanged.
			var infSetXlFile = root;
			if (!string.IsNullOrEmpty(infSetXlFile))
				infSetXlFile = Path.Combine(infSetXlFile, "infset");

			InflationSetXlsxManager.Instance.Initialize(CoreBond, infSetXlFile);

			WelvaTia.QueryConfig.Instance.Init();

			// On the first run of a new version the old XML parameter trees are upgraded, and the
			// version file written next records that this run happened.
			if (FensaVio.Misc.CheckFirstRun(false))
			{
				Logger.WriteInfo("New Core version first run.");
				m_ParamManager.UpdateOldXmlTrees();
			}

			// first run file marker
			FensaVio.Misc.WriteVersionFile();

			InitHttpOptions();

			// Security is set up with the MaxUsers limit before the dealer proxy, which receives
			// the security manager.
			m_SecurityManager.Init(Properties.Settings.Default.MaxUsers);
			PackagesDownloader.Instance.Initialize(this);
			HubDownloadsServ.Instance.Initialize();

			// A core can be both dealer proxy and core hub, in which case
			// HubDealerProxy.Initialize runs twice, the second time with the trimmed DealerUrl.
			if (IsDealerProxy)
			{
				HubDealerProxy.Instance.Initialize(m_SecurityManager, m_CoreConfig.GetProperty("UploadSecurity"), null);
			}

			if (IsCoreHub)
			{
				HubDealerProxy.Instance.Initialize(m_SecurityManager, m_CoreConfig.GetProperty("UploadSecurity"), Properties.Connection.Default.DealerUrl?.Trim());
			}

			// A failure here is logged, but the HTTP service and data initialization still run.
			res = StartAllServices(port, httpPortToUse, bDebug, useSSL);
			if (res)
			{
				Logger.WriteVerbose("WCF services started");
			}
			else
			{
				AceLogger.WriteError("WCF services initialization failed");
			}

			// Started whether or not the WCF services started.
			StartHttpService();

			if (res)
			{
				SetStatus(LanralinCoreStatus.ConnectingToLanralin);
			}
			else
			{
				SetStatus(LanralinCoreStatus.Error);
			}

			// Instance is this same object, so this runs InitializeData on the current server.
			var dataInit = Instance.InitializeData();
			// The hub HTTP server starts for a hub-server mode bit or a dealer proxy, and the hub
			// client for the client bit; both can run. StartedTime is set only here, when services
			// and data both succeeded.
			if (dataInit && res)
			{
				if ((m_HubMode & CoreHubMode.HubServerOnly) != 0 || IsDealerProxy)
				{
					InitializeHttpHubServer();
				}
				if ((m_HubMode & CoreHubMode.HubClientOnly) != 0)
				{
					HubClientManager2.Instance.Initialize();
				}
				SetStatus(LanralinCoreStatus.CoreIsRunning);
				m_StartedTime = DateTime.Now;
			}
			else if (!dataInit)
			{
				// Data failure returns false straight away; status was already set to Error inside
				// InitializeData.
				AceLogger.WriteError("fail to init providers");
				return false;
			}
			return res;
		}

		/// <summary>
		/// Returns true with HubBleachFolder left unset when no folder is configured, so
		/// IsHubBleachMode stays false; returns false only when the folder cannot be created.
		/// </summary>
		private bool InitBleachMode()
		{
			var configHubBleachFolder = m_CoreConfig.GetProperty("HubBleachFolder");
			if (String.IsNullOrEmpty(configHubBleachFolder))
				return true;

			if (!Directory.Exists(configHubBleachFolder))
			{
				try
				{
					Directory.CreateDirectory(configHubBleachFolder);
				}
				catch (Exception ex)
				{
					AceLogger.WriteException(ex, "failto create HubBleachFolder folder at " + configHubBleachFolder);
					return false;
				}
			}
			HubBleachFolder = configHubBleachFolder;
			Logger.WriteInfo("Set Corehub Bleach (down) Dir to " + HubBleachFolder);
			return true;
		}



		/// <summary>
		/// Proxy mode and proxy URL are applied independently and only when their settings are
		/// non-empty.
		/// </summary>
		private void InitHttpOptions()
		{
			var proxyMode = Properties.Connection.Default.ProxyMode;
			var proxyUrl = Properties.Connection.Default.ProxyUrl;
			if (!String.IsNullOrEmpty(proxyMode))
			{
				Web.Http.SetProxyMode(proxyMode);
			}
			if (!String.IsNullOrEmpty(proxyUrl))
			{
				Web.Http.ProxyUrl = proxyUrl;
			}
		}

		/// <summary>
		/// indicates all data providers are initialzed
		/// </summary>
		public bool InitData
		{
			get { return m_InitData; }
		}

		/// <summary>
		/// Idempotent once it has succeeded. On failure m_InitData stays false, so a later call
		/// rebuilds the lists and creates new storage and UDF providers.
		/// </summary>
		public bool InitializeData()
		{
			if (m_InitData)
				return true;

			// The clears let a rerun after an earlier failure start clean; without clearing
			// m_UserProviders, its Add calls would throw on duplicate names.
			m_Providers.Clear();
			m_ProviderNames.Clear();
			m_UserProviders.Clear();
			var rootStoragePath = m_CoreConfig.GetProperty("CoreRoot");
			m_StroageProvider = new StoragesProvider(rootStoragePath);

			string cacheUDF = Properties.Settings.Default.UseUdfCacheOnLogin;

			// by default - cache udfs on login only in normal users
			bool useCacheUDF = true;
			// A valid boolean setting wins; if it is empty or unparseable (TryParse sets false),
			// the mode decides. For example, "yes" in Normal mode gives true, and in DealerProxy
			// mode gives false.
			if (String.IsNullOrEmpty(cacheUDF) || !Boolean.TryParse(cacheUDF, out useCacheUDF))
			{
				useCacheUDF = !(Mode == CoreMode.DealerProxy || Mode == CoreMode.CoreHubOnly);
			}

			m_UDFProvider = new UDFProvider(useCacheUDF, Properties.Settings.Default.DebugUdfCalc);

			// Initialization order: fast calculations first, the fallback provider last.
			List<ILanralinDataProvider> initProviders = new List<ILanralinDataProvider>();
			initProviders.Add(m_FastCalcProvider);
			if (m_K300Provider != null)
				initProviders.Add(m_K300Provider);
			if (m_M2kProvider != null)
				initProviders.Add(m_M2kProvider);
			if (m_IndexProvider != null)
				initProviders.Add(m_IndexProvider);
			if (Properties.Settings.Default.TbcBufEnable)
			{
				foreach (TbcBufProvider tblbufProvider in m_TbcBufProviders)
					if(tblbufProvider.Enabled)            // in order to not load mutiple dll in same proc
						initProviders.Add(tblbufProvider);
			}
			initProviders.Add(m_OuterFieldsProvider);

			initProviders.Add(m_StroageProvider);
			initProviders.Add(m_AccountProvider);
			initProviders.Add(m_BSCalcProvider);
			initProviders.Add(m_BondCalcProvider);
			initProviders.Add(m_OtherCalcProvider);
			initProviders.Add(m_CalcsProvider);
			initProviders.Add(m_XDataProvider);
			initProviders.Add(m_LanralinDbProvider);
			initProviders.Add(m_HubDbProvider);

			if (m_SACalcProvider != null)
				initProviders.Add(m_SACalcProvider);


			initProviders.Add(m_YahooProvider);
			initProviders.Add(m_GoogleProvider);
			initProviders.Add(m_UDFProvider);
			initProviders.Add(m_ItemMessagesProvider);
			initProviders.Add(m_FallBackProvider);

			// The second list keeps its own order: UDF, storage, XData and account providers
			// first, calculators next, external feeds later and the fallback provider last.
			m_Providers.Add(m_UDFProvider);
			m_Providers.Add(m_StroageProvider);
			m_Providers.Add(m_XDataProvider);
			m_Providers.Add(m_AccountProvider);

			m_Providers.Add(m_HubDbProvider);
			m_Providers.Add(m_LanralinDbProvider);

			m_Providers.Add(m_BSCalcProvider);
			m_Providers.Add(m_BondCalcProvider);
			m_Providers.Add(m_OtherCalcProvider);
			m_Providers.Add(m_CalcsProvider);
			// the index feed's own fields (e.g. change) before the fast calculators that derive them
			if (m_IndexProvider != null)
				m_Providers.Add(m_IndexProvider);
			m_Providers.Add(m_FastCalcProvider);
			m_Providers.Add(m_OuterFieldsProvider);
			if (Properties.Settings.Default.TbcBufEnable)
			{
				foreach (TbcBufProvider tblbufProvider in m_TbcBufProviders)
					if(tblbufProvider.Enabled)            // in order to not load mutiple dll in same proc
						m_Providers.Add(tblbufProvider);
			}

			if (m_K300Provider != null)
				m_Providers.Add(m_K300Provider);
			if (m_M2kProvider != null)
				m_Providers.Add(m_M2kProvider);

			if (m_SACalcProvider != null)
				m_Providers.Add(m_SACalcProvider);

			m_Providers.Add(m_YahooProvider);
			m_Providers.Add(m_GoogleProvider);

			m_Providers.Add(m_ItemMessagesProvider);
			m_Providers.Add(m_FallBackProvider);

			var timer = new Stopwatch();
			timer.Start();
			//Set the Configured properties to be the initialized values
			m_CoreConfig.SetProperty("SharedStoragePath", m_StroageProvider.SharedStoragePath, false);
			m_CoreConfig.SetProperty("RootStoragePath",   m_StroageProvider.RootStoragePath, false);
			m_CoreConfig.SetProperty("RootUDFPath",   m_UDFProvider.RootUDFPath, false);

			// Field defaults and the static CoreBase.CoreServer are set before the loop so
			// providers can use them during their own Initialize.
			BaseCalcProvider.ReadFieldsDefaults();
			CoreBase.CoreServer = this;
			// The first provider that fails stops the loop, sets status Error and returns false;
			// providers after it are not initialized.
			foreach (ILanralinDataProvider provider in initProviders)
			{
				Logger.WriteVerbose("Initializing provider {0}", provider.GetName());
				if (!provider.Initialize(this))
				{
					AceLogger.WriteError("Failed to initialize provider {0}, cannot continue", provider.GetName());
					SetStatus(LanralinCoreStatus.Error);
					return false;
				}
				else
				{
					Logger.WriteInfo("provider {0} initialized OK", provider.GetName());
				}
			}
			// a TBuf provider that found no configuration disabled itself in Initialize: it is ignored
			m_Providers.RemoveAll(p => p is TbcBufProvider && !((TbcBufProvider)p).Enabled);

			// Three providers are also registered by name as user-data providers.
			m_UserProviders.Add(m_StroageProvider.GetName(), m_StroageProvider);
			m_UserProviders.Add(m_UDFProvider.GetName(), m_UDFProvider);
			m_UserProviders.Add(m_YahooProvider.GetName(), m_YahooProvider);


			//Init NOTICATIONS
			InitNotifications();
			// Created after notifications are set up, with the M2k items manager as its item
			// source.
			m_RelItemsManager = new RelatedItemsManager(this, M2kItemsManager.Instance);

			//Init Snapshot
			InitSnapshots();
			FieldChainsManager.Instance.Initialize(this);

			// The client files watcher is created and initialized here.
			m_ClientFilesWatcher = new ClientFilesWatcher();
			m_ClientFilesWatcher.Initialize();

			// Takes the parameter manager and this server.
			NssManager.Instance.Initialize(m_ParamManager, this);

			InitCoreUpgradeManager();

			InitCoreDailyManager(); // initialize only after core is running, provider initialized and ready 

			ItemSearchHelper.Instance.Initialize(this);

			var fileCleanupNames = Properties.Settings.Default.FileCleanupNames;
			var subdirectories = Properties.Settings.Default.FileCleanupSubdirectories;
			var oldestFileAge = Properties.Settings.Default.FileCleanupDays;
			// Files are kept at least 7 days: FileCleanupDays 3 gives 7 days, 30 gives 30. A
			// failure here is only logged.
			if (!AceFileCleaner.Initialize(fileCleanupNames, subdirectories, new TimeSpan(Math.Max(oldestFileAge, 7), 0, 0, 0)))
			{
				AceLogger.WriteError("Failed to initialize file cleaner with: {0} , {1} , {2}", fileCleanupNames, subdirectories, oldestFileAge);
			}
			else
			{
				Logger.WriteInfo("Initialized file cleaner with: {0} , {1} , {2}", fileCleanupNames, subdirectories, oldestFileAge);
			}

			// The alerts manager is initialized first and then registered to receive core
			// notifications.
			AlertsManager.Instance.Initialize(Instance);			
			RegisterNotificationListener(AlertsManager.Instance);
			
			BsCommodInfoHelper.Instance.Initialize(this);
			BSLookupManager.Instance.Initialize(this);
			BSFindManager.Instance.Initialize(this);

			// When the core has its own token, it logs itself in with it before initialization is
			// marked complete.
			if (SecurityManager.HasOwnToken && SecurityManager.InternalCoreToken != null)
			{
				OnUserLogin(SecurityManager.InternalCoreToken, false);
			}

			FillIsinCache();
			TryUpgradingConfig();
			timer.Stop();
			Logger.WriteInfo("Server intialization took {0} msec", timer.ElapsedMilliseconds);
			// Set last, so InitData reports true only after every step above has run.
			m_InitData = true;
			return true;
		}



	}
}
