/*
 * Connects spreadsheet real-time topics to a remote spread data service and keeps a cache of their
 * latest values. Initialize reads connection settings from the current user's registry and builds
 * either HTTP or net.tcp service clients. It then starts repeating work in one of two ways: clock
 * thread items, or one-shot timers that re-arm themselves. That work checks the connection, logs
 * in when needed and polls values in batches. The host calls AddTopic and RemoveTopic to register
 * topics and GetData to read them. The poller writes results into the same dictionary under a lock
 * on m_DataCache, and Close stops all scheduled work and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Text;
using Microsoft.Win32;
using System.IO;
using Lanralin;
using Lanralin.Core;
using Lanralin.Web;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Lanralin.CoreClient.Services;
using Lanralin.CoreClient.Http;
using System.Timers;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Linq;
namespace JalnoVan
{
    using TokenNameToServiceMap = Dictionary<string, string>;
    using Timer = System.Threading.Timer;
    
    
    public class AceFunctions
    {
        
        #region Data Members
        
        /// <summary>
        /// Static, so every instance shares the most recently built clients; InitAllServices
        /// replaces them and the data poller and connection check read them.
        /// </summary>
        private static ISpreadService m_DataService = null;
        private static ILanralinSession m_SessionClient = null;
        
        #region Information on software usage
        
        /// <summary>
        /// Set by InitSoftwareInfo before services are built, then sent in the internal token that
        /// SessionId creates.
        /// </summary>
        private static string Software = null;
        private static string Version = null;
        private static string MachineName = null;
        #endregion

        private string m_CoreUrl;
        private string m_IISUrl;
        private string m_UserId; 
        private string m_Password;
        private string m_ProxyUrl;
        private bool m_UseHttp;

        /// <summary>
        /// Default only; SetDataTimerInterval overwrites it with a value of at least 200 ms, or
        /// 1000 ms when an IIS URL is configured.
        /// </summary>
        private int m_DataTimerInterval = 500;      // 0.5 sec (per ACE)

        private LanralinDealerHelper m_Helper;

        private string m_SessionId = "";
        private Timer m_DataTimer;
        /// <summary>
        /// True when the last login returned an all-digit session id; it stops SessionId from
        /// falling back to the login token.
        /// </summary>
        bool m_OldSessionId = false;
        /// <summary>
        /// Topic key to server-backed function; this dictionary's monitor also guards
        /// m_LocalDataFunc, m_NewArgs and the call counters.
        /// </summary>
        Dictionary<string, SpreadFuncInfo> m_DataCache = new Dictionary<string, SpreadFuncInfo>();
        /// <summary>
        /// Topic key to functions answered locally by GetData without a server call.
        /// </summary>
        Dictionary<string, LocalFuncInfo> m_LocalDataFunc = new Dictionary<string, LocalFuncInfo>();
        /// <summary>
        /// Running totals since start; RequestFuncs and ReceivFuncs are the per-connection counts
        /// that the Connected setter resets.
        /// </summary>
        private double TotalRequestFuncs, TotalReceivFuncs;
        private double RequestFuncs, ReceivFuncs;
        /// <summary>
        /// Incremented once a second by two different timer types, so the diagnostics can show
        /// whether each timer kind is still firing.
        /// </summary>
        private double ThCounter, TCounter;
        private Timer m_CounterThTimer = null;
        private System.Timers.Timer m_CounterTTimer = null;
        private ClockItem m_DataThreadItem;
        private volatile bool m_Connected;
        /// <summary>
        /// Set and cleared only by the "pause" and "play" diagnostic commands; while set,
        /// OnGettingData skips polling.
        /// </summary>
        private volatile bool m_PauseGettingData;      // mainly for NorvaNo commands
        /// <summary>
        /// An empty string means services were built without a dealer token, and DoCheckConnection
        /// then marks itself connected without calling LoginExt.
        /// </summary>
        private string m_LoginToken;
        private Dictionary<string, string> m_TokenServices;
        string m_LastExError = string.Empty;
        /// <summary>
        /// Guard read by ReinitServices so that a second call does not start while one is already
        /// rebuilding.
        /// </summary>
        private volatile bool m_OnReinitServices;
        private Timer m_TokenTimer;
        private ClockItem m_TokenThreadItem;
        private Timer m_ConnectionTimer;
        private ClockItem m_ConnectionThreadItem;
        /// <summary>
        /// Chooses between clock thread items and self-rearming System.Threading timers; read from
        /// settings in Initialize.
        /// </summary>
        private bool ThreadMode = true;
        private double m_AddTopicCalls;
        private double m_RemoveTopicCalls;
        private double m_GetDataCalls;
        /// <summary>
        /// Lifetime of the internal token that SessionId builds when no IIS URL is set;
        /// SetRemoteTokenDuration can change it.
        /// </summary>
        private TimeSpan m_RemoteTokenDuration = new TimeSpan(0, 5, 0);
        private DateTime m_RemoteTokenExpireTime = DateTime.MinValue;
        private ErrorMsgInfo ErrorMsgInfo = new ErrorMsgInfo();
        /// <summary>
        /// Reused buffer for JoinLongStrings; safe to share only because its caller holds the
        /// m_DataCache lock.
        /// </summary>
        private List<string> m_NewArgs;
        /// <summary>
        /// limit items 4 each get call (to prevent 2 large response)
        /// use: 700 or 1000
        /// </summary>
        int Items4Call = 1000;
        #endregion non-static members


        /// <summary>
        /// Connection state used to gate polling; each real change of state zeroes the
        /// per-connection request and receive counters.
        /// </summary>
        public bool Connected
        {
            get { return m_Connected; }

            set
            {
                // Assigning the same value returns early, so repeated failures do not reset the
                // counters.
                if (m_Connected == value)
                    return;
                m_Connected = value;
                this.RequestFuncs = 0;
                this.ReceivFuncs = 0;
            }
        }

        #region Constructor and Initialization

        /// <summary>
        /// All fields of the *Helper object are private. 
        /// We just want to provide built the object to the business logic with
        /// a part cpnstructor
        /// </summary>
        public AceFunctions()
        {
            // The proxy mode must be set before Initialize, which can open HTTP clients.
            Http.SetProxyMode(JalnoVan.Properties.Settings.Default.WebProxyMode);
            m_Helper = new LanralinDealerHelper();
            Initialize();
        }
        /// <summary>
        /// Stops all scheduled work and empties the topic cache. Each timer is stopped with
        /// Change(-1,-1) before it is disposed, so no further callback is queued.
        /// </summary>
        public void Close()
        {
            Logger.WriteInfo("Closing Ace Functions");
            // Clock items are removed from the shared clock thread first, so polling and
            // connection checks stop running.
            foreach (ClockItem item in new[] { m_DataThreadItem, m_ConnectionThreadItem, m_TokenThreadItem })
                ClockThread.Instance.RemoveThreadItem(item);
            m_DataThreadItem = m_ConnectionThreadItem = m_TokenThreadItem = null;
            if (m_CounterThTimer != null)
                m_CounterThTimer.Dispose();
            if (m_CounterTTimer != null)
                m_CounterTTimer.Dispose();
            if (m_DataTimer != null)
            {
                m_DataTimer.Change(-1, -1);
                m_DataTimer.Dispose();
                m_DataTimer = null;
            }
            if (m_ConnectionTimer != null)
            {
                m_ConnectionTimer.Change(-1, -1);
                m_ConnectionTimer.Dispose();
                m_ConnectionTimer = null;
            }
            // Cleared under the lock, so a poll that is in progress cannot write into the
            // dictionary while it is being cleared.
            lock (m_DataCache)
                m_DataCache.Clear();
            if (m_TokenTimer != null)
            {
                m_TokenTimer.Change(-1, -1);
                m_TokenTimer.Dispose();
                m_TokenTimer = null;
            }
            Logger.WriteInfo("===========================================================");
            Logger.WriteInfo("Close Ace Functions");
            Logger.WriteInfo("===========================================================");
            Logger.Flush();
        }
        /// <summary>
        /// Get the connection parameters from the registry.
        /// Set the session, functions and start a timer.
        /// </summary>
        public bool Initialize()
        {
            ThreadMode = JalnoVan.Properties.Settings.Default.ThreadMode;
            
            string appFolder = GetAppFolder();
            Logger.InitShare(appFolder, "AceExcelAddIn", false);
            // In thread mode each clock item is created only when missing, so a repeated
            // Initialize does not register duplicates.
            if (ThreadMode)
            {
                if (m_DataThreadItem == null)
                {
                    m_DataThreadItem = new ClockItem(OnDataThread, "DataThread", m_DataTimerInterval);
                    ClockThread.Instance.AddThreadItem(m_DataThreadItem);
                }
                if (m_ConnectionThreadItem == null)
                {
                    // 1 sec interval
                    m_ConnectionThreadItem = new ClockItem(CheckConnectionThreadItem, "ConnectionThread", 1000);
                    ClockThread.Instance.AddThreadItem(m_ConnectionThreadItem);
                }
                if (m_TokenThreadItem == null)
                {
                    // 1 minute interval
                    m_TokenThreadItem = new ClockItem(TokenThreadItemCallback, "TokenThreadItem", 60000);
                    ClockThread.Instance.AddThreadItem(m_TokenThreadItem);
                }
            }
            else
            {
                if (m_DataTimer != null)
                    m_DataTimer.Dispose();
                
                // Created without a due time; OpenServiceClient starts it with its first immediate
                // tick.
                m_DataTimer = new Timer(OnDataTimer);
            }
            string fileVerbosity = JalnoVan.Properties.Settings.Default.FileVerbosity;
            try
            {
                // The setting must name a SourceLevels member, for example "Verbose"; an unknown
                // name is logged and recorded for the diagnostics instead of stopping
                // initialization.
                if (!string.IsNullOrEmpty(fileVerbosity))
                {
                    Logger.FileVerbosity = (SourceLevels)Enum.Parse(typeof(SourceLevels), fileVerbosity);
                }
            }
            catch (Exception  ex)
            {

                Logger.WriteError("Cannot set file verbostiy level to: " + fileVerbosity);
                this.ErrorMsgInfo.LastSetVerbose = "Cannot set file verbostiy level to " + fileVerbosity + ": " + ex.Message;
            }
            Logger.WriteInfo("===========================================================");
            Logger.WriteInfo(string.Format("Initialize Ace Functions - Thread Mode = {0}", ThreadMode));
            Logger.WriteInfo("===========================================================");
            try 
            {

            // Order matters: the registry must be read before OpenServiceClient, which uses the
            // URLs, the user and the HTTP flag.
            InitCounterTimers();
            GetConnectionInfoFromRegistry();
            // At least one of the two URLs is required; with neither set, no clients are built.
            if (string.IsNullOrEmpty(m_IISUrl) && string.IsNullOrEmpty(m_CoreUrl))
            {
                Logger.WriteError("Missing Core Url and IIS Url");
                return false;
            }
            if (!OpenServiceClient())
                return false;
            Logger.WriteVerbose("Connect to LanralinCoreServer successfully ");
            return true;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Failed init LanralinCoreServer: " + ex.Message);
                this.ErrorMsgInfo.InitCoreServ = "Failed init LanralinCoreServer: " + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Starts two one-second counters, one on a System.Threading.Timer and one on a
        /// System.Timers.Timer; diagnostic commands "4" and "5" restart them.
        /// </summary>
        void InitCounterTimers()
        {
            m_CounterThTimer = new Timer(OnThTimer);
            m_CounterThTimer.Change(0, 1000);

            m_CounterTTimer = new System.Timers.Timer(1000);
            m_CounterTTimer.Elapsed += new ElapsedEventHandler(m_CounterTTimer_Elapsed);
            m_CounterTTimer.Start();
        }
        void m_CounterTTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.TCounter++;
        }
        void OnThTimer(object stat)
        {
            this.ThCounter++;
        }
        #region service agents

        /// <summary>
        /// Marks the instance disconnected, then rebuilds the clients; the connection check later
        /// logs in and sets Connected again. In timer mode it also starts the data timer and a
        /// fresh connection timer, each firing once at once and then re-arming itself.
        /// </summary>
        bool OpenServiceClient()
        {
            Connected = false;
            try
            {
                Logger.WriteInfo("Open Services: on IIS={0}, Core={1}, User={2}", m_IISUrl ?? "null",
                    m_CoreUrl ?? "null", m_UserId ?? "null");
                InitSoftwareInfo();
                // The result of building the clients is what the method returns, even after the
                // timers below are started.
                bool initServices = InitAllServices();

                if (!ThreadMode)
                {
                    // 0 sec start delay
                    if (m_DataTimer != null)
                        m_DataTimer.Change(0, -1);

                    TimerCallback tm = new TimerCallback(CheckConnectionTimer);
                    if (m_ConnectionTimer != null)
                        m_ConnectionTimer.Dispose();
                    m_ConnectionTimer = new Timer(tm, null, 0, Timeout.Infinite);
                }

                Logger.WriteInfo("All services Init Ok - {0}", initServices.ToString());
                return initServices;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Cannot connect to Core: " + ex.Message);
                this.ErrorMsgInfo.OpenServiceClient = "Cannot connect to Core: " + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Fills the static software, version and machine fields that go into the internal
        /// CoreToken.
        /// </summary>
        private void InitSoftwareInfo()
        {
            Software = "excel";
            Version = GetVersion();
            MachineName = GetMachineName();
        }
        /// <summary>
        /// Returns the physical address of the first interface that is up, as hex digits with no
        /// separators, or an empty string when no interface is up.
        /// </summary>
        private static string GetMacAddress()
        {
            string macAddresses = string.Empty;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    macAddresses += nic.GetPhysicalAddress().ToString();
                    break;
                }
            }

            return macAddresses;
        }

        /// <summary>
        /// Produces "machine:&lt;name&gt;,user:&lt;name&gt;,MAC:&lt;hex&gt;". Every '-' in the
        /// whole string, names included, becomes '_'.
        /// </summary>
        private static string GetMachineName()
        {
            string machine = Environment.MachineName;
            string user = Environment.UserName;
            string mac = GetMacAddress();
            string machineName = string.Format("machine:{0},user:{1},MAC:{2}", machine, user, mac);
            return machineName.Replace('-', '_');
        }

        /// <summary>
        /// Takes the version number from the assembly's full name; "no ver" is returned when the
        /// pattern does not match or reading fails.
        /// </summary>
        private static string GetVersion()
        {
            string ver = "no ver";
            try
            {
                string assembly = Assembly.GetExecutingAssembly().FullName;
                if (assembly == (rx)@"Version=([\d\.]+)")
                {
                    ver = rx.D1;
                }
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "fail to get assembly version");
            }
            return ver;
        }

        public void SetRemoteTokenDuration(TimeSpan ts)
        {
            this.m_RemoteTokenDuration = ts;
        }
        /// <summary>
        /// Resets the token state and builds the session and spread clients for m_CoreUrl,
        /// returning false when no core URL is set. Over HTTP both clients take the base URL as
        /// given. Over net.tcp, fixed service paths are appended to it.
        /// </summary>
        private bool InitAllServices()
        {
            m_TokenServices = null;
            m_LoginToken = "";
            if (string.IsNullOrEmpty(m_CoreUrl) || m_LoginToken == null || m_LoginToken == (rx_i)"!error!")
            {
                Logger.WriteInfo("Init Ervices Error: CoreUrl={0}, LoginToken={1}", 
                    m_CoreUrl == null ? "" : m_CoreUrl, 
                    m_LoginToken == null ? "" : m_LoginToken );
                return false;
            }

            string std = m_CoreUrl;
            if(m_UseHttp)
            {
                string uri2 = std;
                m_DataService = new SpreadHttpServiceClient(uri2);
                m_SessionClient = new LanralinSessionHttpServiceClient(uri2);
            }
            else
            {
                NetTcpBinding ntb;
                EndpointAddress ea;
                GetServiceInfo(std + "/Lanralin/Core/LanralinSession", out ntb, out ea);
                m_SessionClient = new LanralinSessionClient(ntb, ea);

                GetServiceInfo(std + "/Lanralin/Core/LanralinSpread", out ntb, out ea);
                m_DataService = new SpreadServiceClient(ntb, ea);
                // Raises the object-graph limit on every operation of the spread contract, so
                // large batches of function values can be deserialized.
                OperationDescriptionCollection ops = (m_DataService as SpreadServiceClient).Endpoint.Contract.Operations;
                foreach (OperationDescription op in ops)
                {
                    DataContractSerializerOperationBehavior b = Lanralin.CoreClient.CoreClient.SerializerBehavior(op);
                    b.MaxItemsInObjectGraph = int.MaxValue;
                }
            }
            return true;
        }

        /// <summary>
        /// Abort all services, ignoring their state.
        /// </summary>
        private void AbortAllServices()
        {
            Connected = false;
            if(!m_UseHttp)
            {
                if (m_DataService != null)
                    (m_DataService as SpreadServiceClient).Abort();
                if (m_SessionClient != null)
                    (m_SessionClient as LanralinSessionClient).Abort();
            }
            Logger.WriteInfo("Abort All Services - connect={0}", Connected);
        }

        public bool OnReinitServices
        {
            get { return m_OnReinitServices; }
            private set { m_OnReinitServices = value; }
        }

        /// <summary>
        /// Aborts and rebuilds the clients after a fault. The finally block clears the guard even
        /// when rebuilding throws, so later checks can try again.
        /// </summary>
        private void ReinitServices()
        {
            if (OnReinitServices)
                return;
            try
            {
                OnReinitServices = true;
                Logger.WriteInfo("Reinit Services...");
                AbortAllServices();
                InitAllServices();
            }
            finally
            {
                OnReinitServices = false;
            }
        }


        /// <summary>
        /// Builds an unsecured net.tcp binding with buffer, message and string limits of 999999 and
        /// an unlimited receive timeout, so idle channels are not closed by the receive timer.
        /// </summary>
        public void GetServiceInfo(string uri, out NetTcpBinding bind, out EndpointAddress ed)
        {
            ed = new EndpointAddress(uri);
            bind = new NetTcpBinding(SecurityMode.None, false);
            bind.MaxBufferSize = 999999;
            bind.MaxReceivedMessageSize = 999999;
            bind.ReaderQuotas.MaxStringContentLength = 999999;
            bind.ReceiveTimeout = TimeSpan.MaxValue;
        }
        /// <summary>
        /// Asks the dealer helper for a login token and fills the services map that it passes by
        /// reference. The map starts with three keys set to null. A non-empty core URL argument
        /// overrides the host the dealer returned. The token is kept only when CoreToken.TryParse
        /// accepts it, and on success m_CoreUrl is updated and, in timer mode, a token timer is
        /// armed for one minute.
        /// </summary>
        private string GetTokenFromDealer(string iisUrl,
            string coreUrl,
            string userId,
            string password,
            string software,
            string version,
            string machine,
            out TokenNameToServiceMap services)
        {
            if (!ThreadMode)
            {
                if (m_TokenTimer != null)
                    m_TokenTimer.Dispose();
                m_TokenTimer = null;
            }
            Dictionary<string, string> services2 = new Dictionary<string, string>()
            {
                {"coretcp", null},
                {"corehttp", null},
                {"torentcp", null}
            };
            services = services2;
            if (m_Helper == null)
                m_Helper = new LanralinDealerHelper();
            string token = m_Helper.GetToken(iisUrl, userId, password, software + " v" + version, machine, 
                ref services2);
            Logger.WriteVerbose("Dealer GetToken returned: {0}", token == null ? "null" : token);
            string urlKey = (m_UseHttp) ? "corehttp" : "CoreUrl";   // take tcp only by register
            string hostUrl;
            // When the chosen key is missing or empty, the raw token is returned without being
            // parsed and m_CoreUrl is left unchanged.
            if (!services2.TryGetValue(urlKey, out hostUrl) || string.IsNullOrEmpty(hostUrl)) 
            {
                Logger.WriteError("bad IIS token - no core to connect to");
                return token;
            }
            if (!string.IsNullOrEmpty(coreUrl))
                hostUrl = coreUrl;
            CoreToken ct;
            if (token != null && CoreToken.TryParse(token, out ct, true, false))
            {
                Logger.WriteVerbose("IIS token ok. core to connect is {0}", hostUrl);
                m_CoreUrl = hostUrl;
                if (!ThreadMode)
                    m_TokenTimer = new Timer(TokenTimer, null, 60000, Timeout.Infinite);
                return token;
            }
            else
            {
                Logger.WriteError("bad IIS token - null/parse error");
                return null;
            }
        }
        /// <summary>
        /// Asks the dealer helper to renew the old token, requesting DateTime.MaxValue as the
        /// expiry.
        /// </summary>
        private string RefreshDealerToken(string iisUrl, string oldToken)
        {
            Logger.WriteVerbose("Dealer RenewToken old = {0}", oldToken);
            string newToken = m_Helper.RenewToken(iisUrl, oldToken, DateTime.MaxValue);
            return newToken;
        }
        /// <summary>
        /// Stops the timer while the work runs and re-arms it for 60 s afterward, so two runs never
        /// overlap even when a run takes longer than the period.
        /// </summary>
        private void TokenTimer(object state)
        {
            if (m_TokenTimer != null)
                m_TokenTimer.Change(-1, Timeout.Infinite);
            DoTokenTimer();
            if (m_TokenTimer != null)
                m_TokenTimer.Change(60000, Timeout.Infinite);
        }
        private void TokenThreadItemCallback()
        {
            DoTokenTimer();
        }

        /// <summary>
        /// Returns at once without an IIS URL, a user or a session client; otherwise it only writes
        /// a log line and does not renew the token.
        /// </summary>
        private void DoTokenTimer()
        {
            if (string.IsNullOrEmpty(m_IISUrl) || string.IsNullOrEmpty(m_UserId) || m_SessionClient == null)
                return;

            Logger.WriteVerbose("IIS RenewToken returned: Ignored!!");
        }
        /// <summary>
        /// only use registry when no other option (desktop or other failed connection
        /// </summary>
        /// <returns></returns>
        private static Uri GetUrlFromRegistry()
        {
            string keyPath = @"SOFTWARE\Solvelin\LanralinValServ";
            Uri uri = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key == null)
                    return null;
                object o = key.GetValue("HttpUrl");
                if (o == null)
                    return null;
                UriBuilder ub = new UriBuilder(o.ToString());
                ub.Scheme = "net.tcp";
                ub.Port--;
                ub.Path = "Lanralin/Core/LanralinSpread";
                uri = ub.Uri;
            }
            return uri;
        }
        /// <summary>
        /// Uses the larger of the configured interval and a floor. With an IIS URL the floor is
        /// 1000 ms, without it 200 ms. A configured value of 500 therefore gives 1000 ms with IIS
        /// and 500 ms without it.
        /// </summary>
        private void SetDataTimerInterval()
        {
            // reconfigure time by connection type
            bool using_iis = !string.IsNullOrEmpty(m_IISUrl);
            int iiminTimer = (using_iis) ? 1000 : 200;
            m_DataTimerInterval = Math.Max(iiminTimer, JalnoVan.Properties.Settings.Default.DataInterval);
            Logger.WriteInfo("DataTimer interval {0} ms", m_DataTimerInterval);
        }
        /// <summary>
        /// registry settings under HKCU:
        /// SOFTWARE/Solvelin/CoreClient
        ///     User
        ///     Password (encrypted, @see CoreClient\LanralinProductUserControl.cs)
        ///     IISUrl
        ///     Core   (for open minded installations)
        /// </summary>
        private void GetConnectionInfoFromRegistry()
        {
            string regKey = @"CoreClient";
            m_IISUrl = GetFromRegistry(regKey, "IISUrl");
            m_CoreUrl = GetFromRegistry(regKey, "CoreUrl");
            m_UserId = GetFromRegistry(regKey, "User");
            string sUseHttp = GetFromRegistry(regKey, "UseHttp");
            // Applies XorStringWithPassword to the stored value with PasswordKey; a null or empty
            // stored value passes through unchanged.
            m_Password = XorStringWithPassword(GetFromRegistry(regKey, "Password"), PasswordKey);
            m_ProxyUrl = GetFromRegistry(regKey, "ProxyUrl");
            Http.ProxyUrl = m_ProxyUrl;
            m_UseHttp = false;
            // Over HTTP only when the value parses as a boolean "true"; a missing or unparsable
            // value keeps net.tcp.
            if (!string.IsNullOrEmpty(sUseHttp))
            {
                bool bUseHttp = false;
                if (bool.TryParse(sUseHttp, out bUseHttp))
                    m_UseHttp = bUseHttp;
            }
            // The batch size defaults to 1000 when missing or not an integer, and values below 1
            // become 1; for example, "0" gives 1 and "abc" gives 1000.
            string sItems4Call = GetFromRegistry(regKey, "ItemsCall");
            int itemsCall = 1000;
            if(string.IsNullOrEmpty(sItems4Call) || !int.TryParse(sItems4Call,out itemsCall))
                itemsCall = 1000;
            this.Items4Call = (itemsCall < 1) ? 1 : itemsCall;
            
            SetDataTimerInterval();
        }
        /// <summary>
        /// Reads a value under HKCU at SOFTWARE\Solvelin, optionally under a product subkey. The
        /// value is returned as a string, or null when the key or the value is absent.
        /// </summary>
        public static string GetFromRegistry(string productName, string regKey)
        {
            string keyPath = @"SOFTWARE\Solvelin";
            if (!string.IsNullOrEmpty(productName))
                keyPath += @"\" + productName;
            string value = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key == null)
                    return null;
                object o = key.GetValue(regKey);
                if (o != null)
                    value = o.ToString();
            }
            return value;
        }
        public static string PasswordKey = "AceEncrypt";
        /// <summary>
        /// XORs each character with the key character at position i modulo the key length;
        /// character 12 with a 10-character key uses key character 2. Applying it twice with the
        /// same key gives back the input. A null or empty input or key returns the input unchanged.
        /// </summary>
        public static string XorStringWithPassword(string s, string password)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(password))
                return s;
            string sResult = "";
            for (int i = 0; i < s.Length; i++)
            {
                int passIndex = i % password.Length;
                char keyChar = password[passIndex];
                char ch = s[i];
                keyChar ^= ch;
                sResult += keyChar;
            }
            return sResult;
        }


        /// <summary>
        /// Returns the add-in folder under the roaming application data folder. A failure to create
        /// it is swallowed, so the path is returned even if the folder does not exist.
        /// </summary>
        private string GetAppFolder()
        {
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AceExcelAddin");
            if (!Directory.Exists(appFolder))
            {
                try
                {
                    Directory.CreateDirectory(appFolder);
                }
                catch (Exception e)
                {
                    
                }
            }
            return appFolder;
        }
        /// <summary>
        /// Returns the identifier sent with each data request. Without an IIS URL but with a user,
        /// it builds a fresh internal CoreToken when none exists or when one expires within 15 s.
        /// For example, with a duration of 5 minutes, a token made at t=0 expires at t+300 s, and
        /// any read from t+285 s on replaces it.
        /// </summary>
        public string SessionId
        {
            get
            {
                // we don't have password
                if (string.IsNullOrEmpty(m_IISUrl))
                {
                    // always keep local m_LoginToken fo use if access to Core supplied.
                    if (!string.IsNullOrEmpty(m_UserId)
                        && (m_RemoteTokenExpireTime == DateTime.MinValue
                        || (DateTime.Now.AddSeconds(15) >= m_RemoteTokenExpireTime)))
                    {
                        m_RemoteTokenExpireTime = DateTime.Now.Add(m_RemoteTokenDuration);

                        // create new CoreToken string here if we don't have Password
                        CoreToken ct = new CoreToken("internal", m_UserId, m_CoreUrl, Software, Version, MachineName, m_RemoteTokenExpireTime);
                        m_LoginToken = ct.ToString(false);
                        // Clearing the session id makes the return below hand out the new login
                        // token, unless an all-digit session id is in use.
                        m_SessionId = null;
                    }
                }
                if (m_SessionId == null && !m_OldSessionId && m_LoginToken != null)
                    return m_LoginToken;
                return m_SessionId;
            }
        }

        /// <summary>
        /// Stops the timer during the check and re-arms it for one second afterward, so checks
        /// never overlap.
        /// </summary>
        void CheckConnectionTimer(object state)
        {
            if (m_ConnectionTimer != null)
                m_ConnectionTimer.Change(-1, Timeout.Infinite);
            DoCheckConnection();
            if (m_ConnectionTimer != null)
                m_ConnectionTimer.Change(1000, Timeout.Infinite);
        }
        private void CheckConnectionThreadItem()
        {
            DoCheckConnection();
        }
        /// <summary>
        /// Runs once a second. A faulted net.tcp client causes the clients to be rebuilt. When
        /// disconnected, it logs in and decides which identifier SessionId returns. When already
        /// connected and nothing is faulted, it does nothing.
        /// </summary>
        private void DoCheckConnection()
        {
            if (m_SessionClient == null)
            {
                Connected = false;
                return;
            }
            if (IsAnyServiceFaulted())
            {
                Connected = false;
                this.ErrorMsgInfo.ServiceFailed = string.Format("Connection fail, reinit services. Connected = {0}", Connected);
                Logger.WriteError("Connection fail, Service Faulted");
                ReinitServices();
                return;
            }
            if (!Connected)
            {
                // An empty login token is what InitAllServices leaves, so the connection is marked
                // up without a LoginExt call; polling then uses whatever SessionId returns.
                if (m_LoginToken == "" || (m_LoginToken == null && !string.IsNullOrEmpty(m_UserId)))
                {
                    m_SessionId = null;
                    Connected = true;
                    Logger.WriteInfo("Connected = {0}", Connected);
                    return;
                }

                try
                {
                    string sessionId = null;
                    LoginInfo login = new LoginInfo();
                    login.Token = this.m_LoginToken;
                    login.SetServices(this.m_TokenServices);
                    sessionId = m_SessionClient.LoginExt(m_UserId, login);

                    // A null reply or one starting with "!error!" counts as a failed login; the
                    // check runs again on the next tick.
                    if (sessionId == null || sessionId.StartsWith("!error!"))
                    {
                        m_SessionId = null;
                        string error = "fail to login: ";
                        string errMsg = "null session Id";
                        if (sessionId != null)
                            errMsg = sessionId;
                        Logger.WriteError(error + errMsg);

                        Connected = false;
                        Logger.WriteInfo("Connected = {0}", Connected);
                        this.ErrorMsgInfo.SessionLogin = string.Format("{0} {1} connected={2}", error, errMsg, Connected);
                        return;
                    }
                    // Maps the reply to a session identifier. An empty reply keeps an empty id. An
                    // all-digit reply is kept as the id and marks it as an old-style session. Any
                    // other reply means the login token itself is used as the id.
                    if (sessionId == "")
                    {
                        m_SessionId = "";
                    }
                    else if (m_LoginToken == null)
                    {
                        m_SessionId = null;
                    }
                    else if (sessionId == (rx)@"^\d+$")
                    {
                        m_SessionId = sessionId;
                        m_OldSessionId = true;
                    }
                    else
                    {
                        m_SessionId = m_LoginToken;
                        m_OldSessionId = false;
                    }

                    Connected = true;
                    Logger.WriteInfo("Connected = {0}", Connected);
                }
                catch (Exception ex)
                {
                    Connected = false;
                    this.ErrorMsgInfo.SessionLogin = string.Format("Check connection error: connected={0} : {1}", Connected, ex.Message);
                    Logger.WriteException(ex, string.Format("Check connection error: connected={0}", Connected));
                }

            }
        }
        /// <summary>
        /// check the status of the proxies. If one has failed,
        /// we should re-initialize the connection.
        /// </summary>
        /// <returns></returns>
        private bool IsAnyServiceFaulted()
        {
            return !m_UseHttp
                && ((m_DataService != null &&
                (m_DataService as SpreadServiceClient).State == CommunicationState.Faulted) ||
                (m_SessionClient != null &&
                (m_SessionClient as LanralinSessionClient).State == CommunicationState.Faulted));
        }
        #endregion
        #endregion

        #region Methods for Excel Interaction
        /// <summary>
        /// Registers a topic under the cache lock, first joining arguments that end with '&amp;'.
        /// Local functions go to m_LocalDataFunc, and the rest go to the polled cache with
        /// "#NotArrived" until the first value arrives. Dictionary.Add throws when the key is
        /// already registered.
        /// </summary>
        internal void AddTopic(string key, string funcName, string[] args)
        {
            lock (m_DataCache)
            {
                this.m_AddTopicCalls++;
                string[] fixedArgs = JoinLongStrings(args);
                if (fixedArgs == null)
                    fixedArgs = args;
                if (LocalFuncInfo.IsLocalFunc(funcName))
                {
                    LocalFuncInfo info = new LocalFuncInfo(funcName, fixedArgs);
                    info.Value = "#NotArrived";
                    m_LocalDataFunc.Add(key, info);
                    return;
                }
                SpreadFuncInfo funcInfo = new SpreadFuncInfo(funcName, fixedArgs);
                funcInfo.LastAccess = DateTime.Now;
                funcInfo.Value = "#NotArrived";
                m_DataCache.Add(key, funcInfo);
            }
        }

        /// <summary>
        /// Removes the key from both dictionaries; a missing key is ignored. A poll in progress
        /// then skips this key when writing results.
        /// </summary>
        internal void RemoveTopic(string key)
        {
            lock (m_DataCache)
            {
                this.m_RemoveTopicCalls++;
                m_DataCache.Remove(key);
                m_LocalDataFunc.Remove(key);
            }
        }

        #endregion Methods for Excel Interaction

        /// <summary>
        /// Same stop, run and re-arm pattern as the other timers, using the current
        /// m_DataTimerInterval as the delay.
        /// </summary>
        private void OnDataTimer(object state)
        {
            if (m_DataTimer != null)
                m_DataTimer.Change(-1, Timeout.Infinite);
            OnGettingData();
            if (m_DataTimer != null)
                m_DataTimer.Change(m_DataTimerInterval, Timeout.Infinite);
        }
        private void OnDataThread()
        {
            OnGettingData();
        }
        /// <summary>
        /// Takes a snapshot of keys and values under the lock, then requests values in batches of
        /// Items4Call without holding the lock. Each result is written back only if its key is
        /// still registered. With 2500 topics and a batch size of 1000, it makes requests of 1000,
        /// 1000 and 500.
        /// </summary>
        private void OnGettingData()
        {
            try
            {
                if (!Connected || m_PauseGettingData)
                    return;

                if (m_DataService == null)
                    return;
                SpreadFuncInfo[] arFuncInfo;
                string[] keys;
                lock (m_DataCache)
                {
                    // Returning on an empty cache is required: with a count of 0 the do-while loop
                    // below would never reach its exit condition.
                    if (m_DataCache.Count == 0)
                        return;

                    // Keys and Values of the same unchanged dictionary enumerate in the same
                    // order, so keys[index + i] matches the i-th value of each batch.
                    arFuncInfo = m_DataCache.Values.ToArray<SpreadFuncInfo>();
                    keys = m_DataCache.Keys.ToArray<string>();
                }

                SpreadFuncInfo[] arFuncInfoPacket = null;
                int index = 0;
                int count = arFuncInfo.Count<SpreadFuncInfo>();
                int len = this.Items4Call;
                // we don;'t want too long FuncInfosRequest
                do
                {
                    // Only the last batch is shortened; the packet array is reallocated only when
                    // its length changes, so full batches reuse one array.
                    if (count - index < len)
                    {
                        len = count - index;
                    }
                    if (arFuncInfoPacket == null || len != arFuncInfoPacket.Length)
                        arFuncInfoPacket = new SpreadFuncInfo[len];

                    Array.Copy(arFuncInfo, index, arFuncInfoPacket, 0, len);
                    string[] arValues = null;
                    try
                    {
                        if (arFuncInfoPacket != null && arFuncInfoPacket.Length > 0)
                        {
                            this.TotalRequestFuncs += arFuncInfoPacket.Length;
                            this.RequestFuncs += arFuncInfoPacket.Length;
                        }
                        else
                        {
                            this.ErrorMsgInfo.LastReqDataErr = string.Format("{0}: Requested {1} - total = {2}", DateTime.Now,
                                arFuncInfoPacket == null ? "null" : "0", this.TotalRequestFuncs);
                        }
                        if(m_UseHttp)
                        {
                            SpreadFuncRequest func = new SpreadFuncRequest();
                            func.Functions = arFuncInfoPacket;
                            arValues = m_DataService.RtdListEx(SessionId, func);
                        }
                        else
                            arValues = m_DataService.RtdList(SessionId, arFuncInfoPacket);
                        // A missing reply, or one with a different count than requested, stops the
                        // remaining batches for this tick; earlier batches keep their values.
                        if (arValues == null || arValues.Length != arFuncInfoPacket.Length)
                        {
                            this.ErrorMsgInfo.LastRecvDataErr = string.Format("{0} Received {1} - total = {2}", DateTime.Now,
                                arFuncInfoPacket == null ? "null" : "0",
                                this.TotalReceivFuncs);
                            // silently ignore, as happens now on old versions of BE
                            break;
                        }
                        else
                        {
                            this.TotalReceivFuncs += (ulong)arValues.Length;
                            this.ReceivFuncs += (ulong)arValues.Length;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!ex.Message.Equals(m_LastExError))
                        {
                            Logger.WriteVerbose("Failed to get data from LanralinCoreServer: " + ex.Message);
                        }
                        m_LastExError = ex.Message;
                        this.ErrorMsgInfo.LastExError = ex.Message;
                        // ignore
                    }

                    for (int i = 0; arValues != null && i < arValues.Length; i++)
                    {
                        object valueObj = ParseToObj(arValues[i]);
                        lock (m_DataCache)
                        {
                            string key = keys[index + i];
                            SpreadFuncInfo fi;
                            if (m_DataCache.TryGetValue(key, out fi))
                            {
                                // A null reply item becomes "#N/A"; other replies are stored as
                                // parsed by ParseToObj.
                                if (valueObj == null)
                                {
                                    fi.Value = "#N/A";
                                }
                                else
                                {
                                    fi.Value = valueObj;
                                }
                            }
                            if (valueObj == null || fi.Value.ToString() == "#N/A")
                            {
                                this.ErrorMsgInfo.LastRecvNaValue = string.Format("err val: {0} ({1}) = {2}", fi.FuncName, LocalFuncInfo.ArrayToString(fi.Args), arValues[i]);
                            }
                        }
                    }

                    index += len;
                } while (index != count);
            }
            catch (Exception ex)
            {
                this.ErrorMsgInfo.DataTimerError = string.Format("DataTimer Error: {0}", ex.Message);
                Logger.WriteException(ex, "DataTimer Error");
            }
        }

        /// <summary>
        /// Tries a double first, then a DateTime, both with the current culture, and otherwise
        /// keeps the string; for example, "12.5" becomes a double and "abc" stays a string.
        /// </summary>
        private object ParseToObj(string s)
        {
            if (s == null)
                return null;
            double d;
            if (double.TryParse(s, out d))
                return d;
            DateTime dt;
            if (DateTime.TryParse(s, out dt))
                return dt;
            return s;
        }
        /// <summary>
        /// Gathers connection state, counters and settings into one diagnostics object; the cache
        /// count is read under the lock.
        /// </summary>
        private NorvaNoData GetNorvaNoData()
        {
            // prepare some data - not fast, but OK since this is just some debug diagnostics method, 
            // not designed for speed.
            NorvaNoData acData = new NorvaNoData();
            acData.CoreUrl = m_CoreUrl;
            acData.IISUrl = m_IISUrl;
            acData.UserId = m_UserId;
            acData.IsConnected = Connected;
            lock (m_DataCache)
                acData.ChachedDataCount = m_DataCache.Count;
            acData.SessionId = m_SessionId;
            acData.AppFolder = GetAppFolder();
            acData.LoginToken = m_LoginToken;

            acData.ThCounter = ThCounter;
            acData.TCounter = TCounter;
            acData.DataTimerInterval = m_DataTimerInterval;
            acData.RequestFuncs = RequestFuncs;
            acData.ReceivFuncs = ReceivFuncs;
            acData.AddTopicCalls = m_AddTopicCalls;
            acData.RemoveTopicCalls = m_RemoveTopicCalls;
            acData.GetDataCalls = m_GetDataCalls;
            acData.TotalRequestFuncs = this.TotalRequestFuncs;
            acData.TotalReceivFuncs = this.TotalReceivFuncs;
            return acData;
        }
        /// <summary>
        /// Treats each argument as a command and runs it only when NorvaNoData.AllowCommand permits
        /// it. Allowed commands are recorded with their time. It then returns the full diagnostics
        /// text, including the recorded error messages. Commands "2" and "3" do something only in
        /// timer mode, since thread mode has no such timers.
        /// </summary>
        private object GetNorvaNoData(LocalFuncInfo lfi)
        {
            for (int i = 0; i < lfi.Args.Length; i++)
            {
                string cmd = lfi.Args[i];
                if (NorvaNoData.AllowCommand(cmd))
                {
                    NorvaNoData.AddCommandTime(cmd);
                    switch (cmd)
                    {
                        case "1":
                            Logger.WriteInfo("NorvaNo perform command {0}: open services", cmd);
                            OpenServiceClient();
                            break;
                        case "2":
                            Logger.WriteInfo("NorvaNo perform command {0}: re-start data timer", cmd);
                            if (ThreadMode ||  m_DataTimer == null)
                                break;
                            m_DataTimer.Change(0, Timeout.Infinite);  // start, disable auto-repeat
                            break;
                        case "3":
                            Logger.WriteInfo("NorvaNo perform command {0}: re-start connection timer", cmd);
                            if (ThreadMode || m_ConnectionTimer == null)
                                break;
                            m_ConnectionTimer.Change(0, Timeout.Infinite);  // start, disable auto-repeat
                            break;
                        case "4":
                            Logger.WriteInfo("NorvaNo perform command {0}: re-start Threads timer", cmd);
                            ThCounter = 0;
                            if (m_CounterThTimer != null)
                                m_CounterThTimer.Change(0, 1000);
                            break;
                        case "5":
                            Logger.WriteInfo("NorvaNo perform command {0}: re-start Timers timer", cmd);
                            if (m_CounterTTimer != null)
                            {
                                m_CounterTTimer.Stop();
                                TCounter = 0;
                                m_CounterTTimer.Start();
                            }
                            break;
                        case "6":
                            Logger.WriteInfo("NorvaNo perform command {0}: Initializr()", cmd);
                            this.Initialize();
                            break;
                        case "play":
                                m_PauseGettingData = false;
                            break;
                        case "pause":
                            // well, only 'play' can start
                                m_PauseGettingData = true;
                            break;
                    }
                }
            }
            NorvaNoData acoreData = GetNorvaNoData();
            return acoreData.ToFullString(this.ErrorMsgInfo);
        }

        /// <summary>
        /// Answers a cell read under the cache lock. "norvano" returns the diagnostics text and
        /// runs any commands in its arguments. "acexll" returns the current time as text. Other
        /// local names return the function name. A registered topic still waiting for its first
        /// value, or an unknown key, returns "#NA".
        /// </summary>
        internal object GetData(string topicKey)
        {
            lock (m_DataCache)
            {
                this.m_GetDataCalls++;
                LocalFuncInfo lfi;
                if (m_LocalDataFunc.TryGetValue(topicKey, out lfi))
                {
                    string s = lfi.FuncName.ToLower();
                    if (s == "norvano")
                    {
                        return this.GetNorvaNoData(lfi);
                    }
                    else if (s == "acexll")
                    {
                        return DateTime.Now.ToString();
                    }
                    else 
                    {
                        return lfi.FuncName;
                    }
                }
                SpreadFuncInfo funcInfo;
                if (m_DataCache.TryGetValue(topicKey, out funcInfo))
                {
                    if (funcInfo.Value != null && funcInfo.Value.ToString() == "#NotArrived")
                    {
                        this.ErrorMsgInfo.LastRetNaValue = string.Format("found in cach val: {0} ({1}) = {2}", 
                            funcInfo.FuncName, LocalFuncInfo.ArrayToString(funcInfo.Args), @"#NA"); 
                        return "#NA";
                    }
                    return funcInfo.Value;
                }

                this.ErrorMsgInfo.LastRetNaValue = string.Format("not in cach val: {0} = {1}", topicKey, @"#NA"); 
                return "#NA";
            }
        }
        /// <summary>
        /// LiveCash(_ProcedureName,Symbol,LimitLength,"ApplyDate",ApplyDate,"SymbolInfoId",SymbolInfoId,"ProductType",ProductType,"DataType",DataType,"LastTime&",LastTime,"Privacy",Privacy,"Market",Market,"BarCount&",BarCount,"GetSyncMore&",GetSyncMore,"Scheduled",Scheduled,"Reference",Reference,"RuleId",RuleId,"IntervalMode",IntervalMode,"BidAsk","Both","Top",3)
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string[] JoinLongStrings(string[] args)
        {
            int i = 0;
            for (; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.IsNullOrEmpty(arg))
                    continue;
                if (arg[arg.Length - 1] == '&')
                    break;
            }
            if (i == args.Length)
                return null;
            int copyFrom = i;
            if (m_NewArgs == null)
                m_NewArgs = new List<string>();
            else
                m_NewArgs.Clear();
            for (i = 0; i < copyFrom; i++)
                m_NewArgs.Add(args[i]);
            StringBuilder sb = new StringBuilder();
            // The loop increment also runs after an empty or final argument, so i points past it
            // and the copy below continues with the next argument.
            for (bool bEnd = false; i < args.Length && !bEnd; i++)
            {
                string s = args[i];
                if (string.IsNullOrEmpty(s))
                {
                    bEnd = true;
                    continue;
                }
                if (s[s.Length - 1] != '&')
                {
                    sb.Append(s);
                    bEnd = true;
                    continue;
                }
                sb.Append(s.Substring(0, s.Length - 1));
            }
            m_NewArgs.Add(sb.ToString());
            for (; i < args.Length; i++)
                m_NewArgs.Add(args[i]);
            // Returns a new array, so the caller keeps its own copy while m_NewArgs is cleared and
            // reused on the next call.
            return m_NewArgs.ToArray();
        }
    }

}
