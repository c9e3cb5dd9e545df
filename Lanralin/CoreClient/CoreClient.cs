/*
 * Keeps one shared client link to the core server. It builds WCF net.tcp channels under the core
 * url and gets a login token from a dealer web service, builds an internal token, or uses an empty
 * one for anonymous use. A one-second connection timer logs in, rebuilds faulted channels and
 * moves the state from None through Connecting to Online. Background threads then poll the core
 * for cluster cells, historical data, trades and status; each sleeps on an event that the
 * Force…Now methods set. Request methods return a default error value unless Online, log
 * communication and timeout failures, and rethrow other exceptions.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.Threading;
using System.Timers;
using System.Xml.Linq;
using System.Xml.XPath;
using Lanralin.Core;
using Lanralin.CoreClient.Services;
using Lanralin.Web;
using FensaVio;
using Lanralin.Utils;
using LorroRix;

namespace Lanralin.CoreClient
{
    public class CoreClient : ICoreClient, ICoreBase, ISpreadCoreClient
    {
        /// <summary>
        /// Thrown by request methods whose service client is still null, that is before Initialize
        /// has built the channels. The message names the caller and the service: ("GetData", "RT")
        /// gives "CoreClient.GetData() - no RTService Client?".
        /// </summary>
        class NoServiceException : AceException
        {
            public NoServiceException(string methodName, string serviceName)
                : base("CoreClient." + methodName + "() - no " + serviceName + "Service Client?")
            { }
        }

        /// <summary>
        /// When true, the worker loops start after a short delay and write verbose traces, and the
        /// throttle in ForceClustersUpdatesNow logs refused calls. Under DEBUG the cluster loop
        /// also idles while not Online instead of working its refresh queue.
        /// </summary>
        public bool DEBUG = false;

        /// <summary>
        /// Channel for status, core info, properties and the session secret. DoCheckConnection
        /// treats a null value as "not initialized yet" and does nothing, so this field is the
        /// first sign that InitAllServices has run.
        /// </summary>
        private Services.LanralinInfoClient m_LanralinInfo;

        /// <summary>
        /// Main real-time channel. Most item, field, chain, cluster-id and account requests go
        /// through it, and InitAllServices lifts its serializer object-graph limit.
        /// </summary>
        private Services.RTServiceClient m_LanralinRT;

        /// <summary>
        /// Second channel to the same RT address. The cluster update thread and
        /// GetClusterValuesInChunks use it, so their polling does not share a channel with the
        /// other RT calls.
        /// </summary>
        private Services.RTServiceClient m_LanralinRT2;

        /// <summary>
        /// Spread service channel. RtdList serves batched sheet functions, and KeepSpreadAlive
        /// calls GetStatus on it every minute.
        /// </summary>
        private Services.SpreadServiceClient m_Spread;

        /// <summary>
        /// Historical data channel, used by GetHistData, MultiGetHistData, MultiGetAggTrades and
        /// GetKnownRate, and so by the hist worker thread.
        /// </summary>
        private Services.LanralinHistService m_LanralinHist;

        private Services.NewsService m_NewsService;

        /// <summary>
        /// Day service channel. It serves queries and is the fallback for LanralinDB calls on cores
        /// older than 4.8.
        /// </summary>
        private Services.LanralinDayService m_LanralinDayService;

        /// <summary>
        /// Channel to the DB service. Queries use it only when IsRequiredVersion(4.8) passes;
        /// otherwise only the "day" db is served, through the day service.
        /// </summary>
        private Services.LanralinDBService m_LanralinDBService;

        private Services.WebMiscClient m_WebMisc;

        /// <summary>
        /// Session channel, used for login, token renewal and disconnect.
        /// </summary>
        private Services.LanralinSessionClient m_SessionClient;

        /// <summary>
        /// Trades channel, used by the trades worker through MultiGetTradesEx and by GetTradesEx
        /// and GetOtcTrades.
        /// </summary>
        private Services.LanralinTradeService m_LanralinTrade;

        private Services.AlertServiceClient m_AlertClient;

        /// <summary>
        /// Default reply of request methods when the state is not Online or the call failed, so
        /// callers see an error string instead of an exception. The static constructor sets it
        /// before Instance is built.
        /// </summary>
        private static string NoCommErr;

        public const string SmartMoneyPerm = "sm";

        /// <summary>
        /// Upper bound on symbols sent in one multi-info request by InitFieldsCache and
        /// InitItemsCache. The extra symbols are dropped from the front of the list.
        /// </summary>
        private const int MaxSymbolsCacheCount = 1000;

        /// <summary>
        /// Fires TokenTimer to renew a dealer token. It is armed 60 s after each parsable dealer
        /// token and disposed before a new token is requested.
        /// </summary>
        System.Threading.Timer m_TokenTimer;

        /// <summary>
        /// One-shot timer that GetAccountName arms 10 ms ahead, so account names are fetched on a
        /// timer thread instead of the caller's thread.
        /// </summary>
        System.Threading.Timer m_AccNameTimer;

        /// <summary>
        /// Count of cells updated since the last hourly statistics line. DoClusterUpdates logs it
        /// and resets it to zero once an hour.
        /// </summary>
        private int m_UpdatedCells;

        /// <summary>
        /// Batches spreadsheet function requests. GetSpreadSheetData hands calls to it, and it
        /// reaches the core through GetSpreadSheetDataInternal.
        /// </summary>
        private GetSpreadDataHelper m_SpreadHelper = new GetSpreadDataHelper();

        /// <summary>
        /// Static fields are set in order here: NoCommErr first, then the single Instance. The
        /// constructor is private, so Instance is the only CoreClient there is.
        /// </summary>
        static CoreClient()
        {
            NoCommErr = "!error!COM!No Connection";
            Instance = new CoreClient();
        }

        /// <summary>
        /// Registers this client's connection entry in the system status list. The field
        /// initializer has already built the entry, and SetConnected, SetDisconnected and
        /// SetCoreStatusExt change its state later.
        /// </summary>
        private CoreClient()
        {
            LanralinSystemStatus.AddServiceStatus(m_CoreStatus);
        }

        public int SpreadNicDuration
        {
            get;
            set;
        }

        /// <summary>
        /// Always true on this client.
        /// </summary>
        public bool ClientOnly
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Every symbol is allowed on this client; the argument is not checked.
        /// </summary>
        public bool ItemHasPermission(string symbol)
        {
            return true;
        }

        /// <summary>
        /// Maps a base asset name to (order index, chain symbol). The index keeps the order in
        /// which InitBaseAssets met the assets. An empty map means "not loaded", so the getters
        /// below load it lazily.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<int, string>> m_BaseAssetsChains = new ConcurrentDictionary<string, Tuple<int, string>>();

        /// <summary>
        /// inits the m_BaseAssetsChains dictionary, that maps between 
        /// base asset symbol (D1.ISR) to its chain (opt$.SE.D1.ISR)
        /// </summary>
        private void InitBaseAssets()
        {
            var deriv = GetChain("derivatives");
            if (deriv == null || !deriv.IsChain || deriv.IsEmpty || deriv.Content == null)
            {
                Logger.WriteWarning("AceBase.InitBaseAssets() - no root chain for derivatives");
                return;
            }
            int i = 0;
            // Only child chains are considered. Plain items under the root are skipped without a
            // warning; chains that fail a check are logged and skipped.
            foreach (var der in deriv.Content)
            {
                if (der.IsChain)
                {
                    if (der.Symbol != (rx_i)"der$")
                    {
                        Logger.WriteWarning("AceBase.InitBaseAssets() - bad root chain symbol {0}", der.Symbol);
                        continue;
                    }
                    // Each accepted child is fetched again to read its own content. Its first
                    // content entry is the subchain whose symbol and name are checked below.
                    var asset = GetChain(der.Symbol);
                    if (asset == null || !asset.IsChain || asset.IsEmpty || asset.Content == null || asset.Content.Length == 0)
                    {
                        Logger.WriteWarning("AceBase.InitBaseAssets() - no chain {0}", der.Symbol);
                        continue;
                    }
                    var subchain = asset.Content[0];
                    var symbol = subchain.Symbol;
                    var name = subchain.Name;
                    if (symbol != (rx_i)"opt$")
                    {
                        Logger.WriteWarning("AceBase.InitBaseAssets() - bad chain symbol {0}", symbol);
                        continue;
                    }
                    if (name != (rx)"^אופציות\\s+(.*?)\\s+CALL PUT$")
                    {
                        Logger.WriteWarning("AceBase.InitBaseAssets() - bad chain name {0}", name);
                        continue;
                    }
                    name = rx.D1;
                    // i grows only for accepted assets, so the indexes have no gaps: three
                    // accepted assets get 0, 1 and 2 even when rejected chains lie between them. A
                    // repeated name replaces the earlier entry and gets a new index.
                    m_BaseAssetsChains[name] = Tuple.Create(i++, symbol);
                }
            }
            Logger.WriteInfo("AceBase.InitBaseAssets() - {0} asset chains", m_BaseAssetsChains.Count);
        }

        /// <summary>
        /// Names sorted by the order index from InitBaseAssets. The map is loaded first when it is
        /// empty.
        /// </summary>
        public List<string> GetAvailableBaseAssetsNames()
        {
            if (!IsBaseAssetsInitialized())
            {
                InitBaseAssets();
            }
            return new List<string>(m_BaseAssetsChains.OrderBy(x => x.Value.Item1).Select(x => x.Key));
        }

        /// <summary>
        /// Same order as GetAvailableBaseAssetsNames, with each name paired with its chain symbol.
        /// </summary>
        public List<Tuple<string, string>> GetAvailableBaseAssets()
        {
            if (!IsBaseAssetsInitialized())
            {
                InitBaseAssets();
            }
            return new List<Tuple<string, string>>(m_BaseAssetsChains.OrderBy(x => x.Value.Item1).Select(x => Tuple.Create(x.Key, x.Value.Item2)));
        }

        /// <summary>
        /// An unknown asset gives "" rather than null, so callers must test for an empty string.
        /// </summary>
        public string GetBaseAssetChain(string asset)
        {
            if (!IsBaseAssetsInitialized())
            {
                InitBaseAssets();
            }
            Tuple<int, string> ch;
            if (!m_BaseAssetsChains.TryGetValue(asset, out ch))
            {
                return "";
            }
            return ch.Item2;
        }

        /// <summary>
        /// "Initialized" only means "not empty": a load that found no assets counts as not loaded,
        /// and every getter retries it.
        /// </summary>
        public bool IsBaseAssetsInitialized()
        {
            return m_BaseAssetsChains.Count > 0;
        }

        /// <summary>
        /// OnHierarchyChanged also clears the map, so the next query rebuilds it from the current
        /// chains.
        /// </summary>
        public void ClearBaseAssets()
        {
            m_BaseAssetsChains.Clear();
        }

        /// <summary>
        /// Synchronous HTTP GET that returns the whole body as text. Any exception is logged with
        /// the url and gives null, so callers test for null instead of catching.
        /// </summary>
        private string WebGet(string url)
        {
            try
            {
                // Create a new HttpWebRequest Object to the mentioned URL.
                HttpWebRequest httpRequest = Lanralin.Web.Http.GetHttpWebRequest(url, null);

                // Assign the response object of HttpWebRequest to a HttpWebResponse variable.
                StreamReader httpResponse = new StreamReader(httpRequest.GetResponse().GetResponseStream());
                string res = httpResponse.ReadToEnd();
                httpResponse.Close();
                return res;
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "Exception in CoreClient.WebGet "+url);
                return null;
            }
        }

        /// <summary>
        /// HTTP variant of MultiGetTradesEx. The request object is turned into a string by its
        /// TypeConverter, sent with the session in the query string, and the JSON reply is reshaped
        /// and parsed by fastJSON. Each step that fails returns null.
        /// </summary>
        private MultiLanralinTradeExResponse HttpMultiGetTradesEx(MultiLanralinTradeRequest requests)
        {
            var reqstr = ConvertParam(requests.GetType(), requests);
            if (reqstr == null)
            {
                return null;
            }
            // Reading SessionId may renew an internal token as a side effect; see the SessionId
            // getter.
            reqstr = "requests=" + reqstr + "&session=" + SessionId;
            // Null when no dealer-supplied http url exists and the core url or http port is
            // missing; the trades request is then dropped.
            var url = GetCoreHttpUrl();
            if (url == null)
            {
                return null; // no http url
            }
            if (url != (rx_i)"^http")
            {
                url = "http://" + url;
            }
            var SvcName = "MultiGetTradesEx";
            url = url + "LanralinTrade/" + SvcName + "?" + reqstr;
            var res = WebGet(url);
            if (res == null)
            {
                return null;
            }
            res += (rx)("\\{\"" + SvcName + "Result\":(.*)\\}$") / "$1";
            // fastJSON builds the response object from the reshaped text; a parse exception is not
            // caught in this method.
            return fastJSON.json.ToObject<MultiLanralinTradeExResponse>(res);
        }

        /// <summary>
        /// Uses the TypeConverter registered for the type. Gives null when the converter cannot
        /// produce a string or the conversion throws, so callers only need a null test.
        /// </summary>
        private string ConvertParam(Type type, object val)
        {
            var converter = TypeDescriptor.GetConverter(type);

            if (converter == null || !converter.CanConvertTo(typeof(string)))
            {
                return null;
            }
            try
            {
                return converter.ConvertToString(val);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Always null on this client.
        /// </summary>
        public HashSet<string> Options
        {
            get 
            {
                return null;
            }
        }

        // Webservice Service Client
        internal Services.LanralinInfoClient LanralinInfo
        {
            get
            {
                return m_LanralinInfo;
            }
        }

        internal Services.RTServiceClient LanralinRT
        {
            get
            {
                return m_LanralinRT;
            }
        }

        /// <summary>
        /// The same helper object for the whole life of the client; sheet callers reach the
        /// batching state through it.
        /// </summary>
        public GetSpreadDataHelper SpreadHelper
        {
            get
            {
                return m_SpreadHelper;
            }
        }

        internal Services.SpreadServiceClient Spread
        {
            get
            {
                return m_Spread;
            }
        }

        internal Services.LanralinHistService LanralinHist
        {
            get
            {
                return m_LanralinHist;
            }
        }

        internal Services.NewsService NewsService
        {
            get
            {
                return m_NewsService;
            }
        }

        internal Services.LanralinDayService LanralinDayService
        {
            get
            {
                return m_LanralinDayService;
            }
        }

        internal Services.LanralinDBService LanralinDBService
        {
            get
            {
                return m_LanralinDBService;
            }
        }

        internal Services.WebMiscClient WebMisc
        {
            get
            {
                return m_WebMisc;
            }
        }

        internal Services.LanralinSessionClient SessionClient
        {
            get
            {
                return m_SessionClient;
            }
        }

        internal Services.LanralinTradeService LanralinTrade
        {
            get
            {
                return m_LanralinTrade;
            }
        }

        /// <summary>
        /// Result limit passed to SearchItem and SearchItemEx. Values below 5 are raised to 5:
        /// setting 2 stores 5, setting 80 stores 80.
        /// </summary>
        public int MaxItemSearchResult
        {
            get
            {
                return m_MaxItemSearchResult;
            }
            set
            {
                m_MaxItemSearchResult = Math.Max(5, value);
            }
        }

        private int m_MaxItemSearchResult = 50;

        /// <summary>
        /// Connection entry shown as service "core", sub-service "connection", priority 1.
        /// </summary>
        private LanralinServiceStatus m_CoreStatus = new LanralinServiceStatus("core", "connection", 1);

        /// <summary>
        /// Core version taken from core info. It is -1 while disconnected, so IsRequiredVersion
        /// fails every positive minimum; 0 passes every check.
        /// </summary>
        private double m_CoreVersion = -1.0;

        /// <summary>
        /// HTTP port used by GetCoreHttpUrl when no dealer url is available. SetConnectedCoreInfo
        /// replaces it from core info; -1 means the core reported "none" and no HTTP url is built.
        /// </summary>
        private int m_CoreHttpPort = 4071;

        /// <summary>
        /// The only instance, created by the static constructor.
        /// </summary>
        public static readonly CoreClient Instance;

        /// <summary>
        /// net.tcp base url of the core. A non-null value also marks Initialize as done. A dealer
        /// token may replace it, and ChangeCore or ReinitConnection set it directly.
        /// </summary>
        private string m_CoreUrl;

        /// <summary>
        /// Core url as given by the caller. It is passed to the dealer on each token request, and
        /// when it is non-empty it wins over the core url the dealer returns.
        /// </summary>
        private string m_OriginalCoreUrl;

        /// <summary>
        /// True when the core answered login with a numeric session id. SessionId then returns that
        /// id instead of the token, and token renewal leaves it as it is.
        /// </summary>
        private bool m_OldSessionId;

        /// <summary>
        /// Session id sent to the core: "", a numeric id, a token hash, or null. The SessionId
        /// getter decides when the token itself is used instead.
        /// </summary>
        private string m_SessionId = "";

        /// <summary>
        /// Dealer url that gave the current token. Renewal and logout go to it.
        /// </summary>
        private string m_ActualDealerUrl;

        /// <summary>
        /// Dealer urls from Initialize or ReinitConnection. A non-empty list is what HasDealer
        /// means.
        /// </summary>
        private List<string> m_DealerUrls = new List<string>();

        private string m_UserId;

        /// <summary>
        /// Service url overrides from the caller, cleaned by FixOverrideServices and written over
        /// the dealer's service map.
        /// </summary>
        private Dictionary<string, string> m_OverrideServices;

        private string m_Password;

        private string m_Software;

        private string m_Version;

        /// <summary>
        /// Token sent to the core: a dealer token, an internal CoreToken string, "" for anonymous
        /// use, or null when a new one must be fetched.
        /// </summary>
        internal string m_LoginToken;

        /// <summary>
        /// Expiry of the current dealer token; it is sent with each renewal request.
        /// </summary>
        internal DateTime m_TokenExpireAt = DateTime.MinValue;

        /// <summary>
        /// Service map from the dealer with the overrides applied. It is sent to the core in
        /// LoginInfo at login.
        /// </summary>
        private Dictionary<string, string> m_TokenServices;

        /// <summary>
        /// Downloads folder handed to the dealer helper when it starts downloads.
        /// </summary>
        private string m_ClientDownDir;

        /// <summary>
        /// Cleared on each service init and token renewal. AllowPermission treats this and
        /// m_LoginToken both being null as "not logged in".
        /// </summary>
        private Token m_Token;

        /// <summary>
        /// Toren url from the dealer, or null. Null also makes GetAccountName return a placeholder
        /// unless the core is local.
        /// </summary>
        string m_TorenUrl;

        string m_ChatUrl;

        string m_RssUrl;

        /// <summary>
        /// Core HTTP url from the dealer. GetCoreHttpUrl prefers it, but it is only stored when the
        /// caller gave no core url of its own.
        /// </summary>
        string m_CoreHttpUrl;

        /// <summary>
        /// None, then Connecting once GetStatus is OK, then Online after login. Every request
        /// method checks for Online.
        /// </summary>
        private ConnectionStatus m_ConnectionStatus = ConnectionStatus.None;

        /// <summary>
        /// One-shot timer that runs DoCheckConnection and is rearmed for 1 s after each run.
        /// </summary>
        System.Threading.Timer m_ConnectionTimer;

        /// <summary>
        /// Any thread may set this to ask the next connection check to rebuild all channels. It is
        /// volatile because timer, worker and caller threads all write it.
        /// </summary>
        volatile bool m_NeedReinit = false;

        /// <summary>
        /// Set on exit so later connection checks no longer log in.
        /// </summary>
        bool m_OnExit = false;

        /// <summary>
        /// Id of the parsed dealer token. It is stored only when a Toren url came with the token.
        /// </summary>
        string m_TokenId;

        /// <summary>
        /// update thread for register clusters
        /// </summary>
        System.Threading.Thread m_ClusterUpdatesThread;

        /// <summary>
        /// Dealer helper, created lazily. It saves each LoginToken set through the property, runs
        /// downloads and keeps the last connection error.
        /// </summary>
        Lanralin.Web.LanralinDealerHelper m_Helper;

        public double CoreVersion
        {
            get
            {
                return m_CoreVersion;
            }
        }

        /// <summary>
        /// Value from GetSecret for the current session, fetched again at each login.
        /// </summary>
        public string Secret
        {
            get;
            private set;
        }

        public string UserId
        {
            get
            {
                return m_UserId;
            }
            set
            {
                m_UserId = value;
            }
        }

        /// <summary>
        /// Setting through the property also saves the token with the dealer helper. Code that
        /// writes m_LoginToken directly skips that step.
        /// </summary>
        public string LoginToken
        {
            get
            {
                return m_LoginToken;
            }
            private set
            {
                m_LoginToken = value;
                if (m_Helper != null)
                {
                    m_Helper.SaveToken(m_LoginToken);
                }
            }
        }

        public Dictionary<string, string> TokenServices
        {
            get
            {
                return m_TokenServices;
            }
        }

        /// <summary>
        /// Strings accepted by CoreResult.IsCoreError are logged as they are, so failures stay
        /// readable in logs; any other token is shown as "***", and null as "null".
        /// </summary>
        private static string MaskToken(string token)
        {
            if (token == null)
            {
                return "null";
            }
            return CoreResult.IsCoreError(token) ? token : "***";
        }

        /// <summary>
        /// get current connection status
        /// </summary>
        /// <returns></returns>
        public ConnectionStatus GetConnectionStatus()
        {
            return m_ConnectionStatus;
        }

        /// <summary>
        /// Empty unless a dealer is configured and its helper exists.
        /// </summary>
        public string GetInternetConnectionLastError()
        {
            if (!HasDealer || m_Helper == null)
            {
                return "";
            }
            return m_Helper.ConnectionError;
        }

        public string GetInternetConnectionLastErrorDetails()
        {
            if (!HasDealer || m_Helper == null)
            {
                return "";
            }
            return m_Helper.ConnectionErrorDetails;
        }

        /// <summary>
        /// Resets the version to -1, so version-gated calls return their defaults until the next
        /// connect supplies a version.
        /// </summary>
        private void SetDisconnected()
        {
            m_ConnectionStatus = ConnectionStatus.None;
            m_CoreVersion = -1.0;
            m_CoreStatus.SetStatus("Error", "מנותק", "Disconnected");
        }

        /// <summary>
        /// Moves the client Online after a login. Core info is read first, the item cache is
        /// rebuilt, the state is set, the field cache and clusters are refreshed, and then every
        /// registered user gets OnConnected.
        /// </summary>
        private void SetConnected()
        {
            Logger.WriteInfo("Set connection status to online");

            // The entry stays in this warning state until SetCoreStatusExt marks it "Ok" after the
            // first extended status poll.
            m_CoreStatus.SetStatus("Warning", "מתחבר", "Connected - waiting for statuses");
            // Drops status entries that were copied from the previous core session.
            LanralinSystemStatus.RemoveServiceStatusBySource("core");

            // Read with onConnect=true because the state is not yet Online. This gives the version
            // and http port that the cache loads below depend on; a null result leaves them
            // unchanged.
            var coreinfo = GetCoreInfo(true);
            if (coreinfo != null)
            {
                SetConnectedCoreInfo(coreinfo);
            }
            // Runs before Online is set; InitItemsCache itself does not test the state.
            ResetItemsCache();

            // Must come before ResetFieldsCache, because InitFieldsCache refuses to run unless the
            // state is Online.
            m_ConnectionStatus = ConnectionStatus.Online;

            ResetFieldsCache();
            // Every cluster gets a fresh placeholder id, so the update thread asks the new session
            // for real ids.
            RefreshAllClusters();
            m_AccountNamesCache.Clear();

            // Users are copied under the lock and called outside it, so an OnConnected handler can
            // register or unregister users without deadlock.
            ICoreClientBase[] users = null;
            lock (m_CoreUsers)
            {
                users = new ICoreClientBase[m_CoreUsers.Count];
                m_CoreUsers.CopyTo(users);
            }
            foreach (ICoreClientBase user in users)
            {
                user.OnConnected();
            }
        }

        /// <summary>
        /// Stops the timer while the check runs, so a slow check cannot overlap the next tick, then
        /// rearms it for one second.
        /// </summary>
        private void CheckConnectionTimer(object state)
        {
            m_ConnectionTimer.Change(-1, -1);
            DoCheckConnection();
            m_ConnectionTimer.Change(1000, -1);
        }

        /// <summary>
        /// True when any checked channel is Faulted. The DB channel counts only when the version
        /// test for 4.8 passes, and News is tested last.
        /// </summary>
        private bool IsAnyServiceFaulted()
        {
            if (m_LanralinRT.State != CommunicationState.Faulted
            && m_Spread.State != CommunicationState.Faulted
            && m_LanralinHist.State != CommunicationState.Faulted
            && m_SessionClient.State != CommunicationState.Faulted
             && m_AlertClient.State != CommunicationState.Faulted
             && m_WebMisc.State != CommunicationState.Faulted
             && m_LanralinTrade.State != CommunicationState.Faulted
             && m_LanralinInfo.State != CommunicationState.Faulted
             && m_LanralinDayService.State != CommunicationState.Faulted)
            {
                if (!IsRequiredVersion(4.8) || m_LanralinDBService.State != CommunicationState.Faulted)
                {
                    return m_NewsService.State == CommunicationState.Faulted;
                }
            }
            return true;
        }

        private void SetNeedReinit()
        {
            SetDisconnected();
            m_NeedReinit = true;
        }

        /// <summary>
        /// One connection step per tick. It rebuilds the channels when asked or when one is
        /// faulted; otherwise it polls the status, and when the status is OK but not yet Online it
        /// logs in and goes Online. A successful rebuild leaves the state None, so login follows on
        /// a later tick.
        /// </summary>
        private void DoCheckConnection()
        {
            // Skips while a rebuild runs or before Initialize has created the channels.
            if (OnReinitServices || m_LanralinInfo == null)
            {
                return;
            }

            if (m_NeedReinit || IsAnyServiceFaulted())
            {
                if (m_NeedReinit)
                {
                    Logger.WriteInfo("about to reinit services");
                }
                else
                {
                    LogFaultedServices();
                    AceLogger.WriteError(String.Format("Service(s) faulted. Trying to reconnect"));
                }

                // Cleared before ReinitServices, so a request made during the rebuild stays set
                // for the next tick.
                m_NeedReinit = false;
                ReinitServices();
                return;
            }

            try
            {
                if (DEBUG && m_ConnectionStatus != ConnectionStatus.Online)
                {
                    Logger.WriteVerbose("CheckConnectionTimer before GetStatus");
                }
                // A throw here means the core is unreachable; the catch below asks for a rebuild
                // and sets the state to None.
                LanralinCoreStatus status = m_LanralinInfo.GetStatus();
                if (DEBUG && m_ConnectionStatus != ConnectionStatus.Online)
                {
                    Logger.WriteVerbose("CheckConnectionTimer after GetStatus {0}", status);
                }
                // Only a non-Online client moves to Connecting. An Online client keeps polling
                // here and returns below.
                if (status == LanralinCoreStatus.OK && m_ConnectionStatus != ConnectionStatus.Online)
                {
                    m_ConnectionStatus = ConnectionStatus.Connecting;
                }
            }
            catch (Exception)
            {
                m_NeedReinit = true;
                m_ConnectionStatus = ConnectionStatus.None;
            }
            if (m_ConnectionStatus == ConnectionStatus.None)
            {
                return;
            }

            // Online clients stop here; only Connecting goes on to log in.
            if (m_ConnectionStatus != ConnectionStatus.Connecting)
            {
                return;
            }

            if (m_OnExit)
            {
                return;
            }

            // An empty token means anonymous use (no dealer and no user id): there is no login
            // call and no session id, and the client goes Online at once.
            if (m_LoginToken == "")
            {
                m_Token = null;
                m_SessionId = null;
                SetConnected();
                return;
            }
            Logger.WriteInfo("login with user {0}", m_UserId);
            string resLogin = null;
            try
            {
                LoginInfo info = new LoginInfo();
                info.Token = m_LoginToken;
                info.SetServices(m_TokenServices);
                // Login sends the user id with the token and the dealer's service map.
                resLogin = m_SessionClient.LoginExt(m_UserId, info);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
                return;
            }
            // A null or "!error!" reply fails the login. The main client gets a message and the
            // channels are rebuilt on the next tick.
            if (resLogin == null || resLogin.StartsWith("!error!"))
            {
                m_SessionId = null;
                AceLogger.WriteError("Error login to core: {0}", resLogin ?? "null");
                string msg;
                if (resLogin == null)
                {
                    msg = "Cant Login to Core - unknown error";
                }
                else
                {
                    resLogin -= (rx)"^!error!([^!]+!)?(.*)$" / "$2";
                    msg = string.Format("Cant Login to Core - error {0}", resLogin);
                }
                if (m_CoreMainClient != null)
                {
                    m_CoreMainClient.OnCoreLoginError(msg);
                }
                SetNeedReinit();
                return;
            }
            // An empty reply gives an empty session id. A numeric reply is an old-style id kept as
            // is. Any other reply means the session is known by the hash of the token, which is
            // recomputed on each renewal.
            if (resLogin == "")
            {
                m_SessionId = "";
            }
            else if (m_LoginToken == null)
            {
                m_SessionId = null;
            }
            else if (resLogin == (rx)@"^\d+$")
            {
                m_SessionId = resLogin;
                m_OldSessionId = true;
            }
            else
            {
                m_SessionId = LorroRix.Security.CalcTokenHash(m_LoginToken).ToString();
                m_OldSessionId = false;
            }
            try
            {
                // The secret is fetched with the new session id. If it fails, the channels are
                // rebuilt instead of going Online.
                string secret = m_LanralinInfo.GetSecret(m_SessionId);
                Secret = secret;
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
                return;
            }
            SetConnected();
        }

        /// <summary>
        /// Logs each faulted channel by name, RT2 included, before a rebuild.
        /// </summary>
        private void LogFaultedServices()
        {
            if (m_LanralinRT.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("LanralinRT is faulted");
            }
            if (m_LanralinRT2.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("LanralinRT2 is faulted");
            }
            if (m_Spread.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("Spread is faulted");
            }
            if (m_LanralinHist.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("LanralinHist is faulted");
            }
            if (m_LanralinDayService.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("LanralinDayService is faulted");
            }
            if (m_LanralinDBService.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("LanralinDBService is faulted");
            }
            if (m_SessionClient.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("sessionClient is faulted");
            }
            if (m_AlertClient.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("AlertClient is faulted");
            }
            if (m_WebMisc.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("WebMisc is faulted");
            }
            if (m_LanralinTrade.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("LanralinTrade is faulted");
            }
            if (m_LanralinInfo.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("LanralinInfo is faulted");
            }
            if (m_NewsService.State == CommunicationState.Faulted)
            {
                AceLogger.WriteError("NewsService is faulted");
            }
        }

        /// <summary>
        /// Opens a throwaway Info channel to uri and returns true only when GetStatus answers OK.
        /// Any exception gives false, and the channel is aborted on the success path.
        /// </summary>
        public bool TestConnection(string uri)
        {
            try
            {
                NetTcpBinding bind2;
                EndpointAddress ed;
                GetServiceInfo(uri + "/Lanralin/Core/LanralinInfo", out bind2, out ed);
                var testInfoClient = new LanralinInfoClient(bind2, ed);
                LanralinCoreStatus statusa = testInfoClient.GetStatus();
                testInfoClient.Abort();
                if (statusa == LanralinCoreStatus.OK)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Checks that a core at url accepts a login. It builds an internal token valid for
        /// m_RemoteTokenDuration, logs in, and on success disconnects that token again. errMsg gets
        /// the failing reply, which may be null.
        /// </summary>
        public bool PingCoreUrl(string url, string userid,string software,string version,out string errMsg)
        {
            NetTcpBinding binding;
            EndpointAddress edaddr;
            GetServiceInfo(url + "/Lanralin/Core/LanralinSession", out binding, out edaddr);
            var sessclient = new LanralinSessionClient(binding, edaddr);
            errMsg = "";
            var token = (new CoreToken("internal", userid, url,software ,version, FensaVio.Misc.GetUserMachineInfo(), DateTime.Now.Add(m_RemoteTokenDuration))).ToString(false);
            var ret = sessclient.Login(userid, token);
            // done is true for a null or "!error!" reply, and the method returns its negation.
            var done=(ret == null || ret.StartsWith("!error!"));
            if (done)
            {
                errMsg = ret;
            }
            else
            {
                sessclient.Disconnect(token);
            }
            sessclient.Abort();
            return !done;
        }

        /// <summary>
        /// Lifetime of internal tokens, 5 minutes by default. The SessionId getter rebuilds a token
        /// once it is within 15 s of expiry.
        /// </summary>
        TimeSpan m_RemoteTokenDuration = new TimeSpan(0, 5, 0);
        public void SetRemoteTokenDuration(TimeSpan ts)
        {
            m_RemoteTokenDuration = ts;
        }

        /// <summary>
        /// The operation's serializer behavior; Mono's WCF gives a client's operations none before the
        /// channel opens, so one is added then.
        /// </summary>
        public static DataContractSerializerOperationBehavior SerializerBehavior(OperationDescription op)
        {
            var b = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
            if (b == null)
            {
                b = new DataContractSerializerOperationBehavior(op);
                op.Behaviors.Add(b);
            }
            return b;
        }

        /// <summary>
        /// Gets a login token, then creates a channel object for each core service under the core
        /// url; nothing is opened here. It returns false, after SetNeedReinit, when there is no
        /// core url or no usable token.
        /// </summary>
        private bool InitAllServices()
        {
            m_Token = null;

            NetTcpBinding bind2;
            EndpointAddress ed;
            // Token source: the dealer when one is configured, otherwise an internal token for the
            // user id, otherwise an empty token for anonymous use.
            if (HasDealer)
            {
                if (!GetTokenFromDealer())
                {
                    return false;
                }
            }
            else if (!string.IsNullOrEmpty(m_UserId))
            {
                LoginToken = (new CoreToken("internal", m_UserId, m_CoreUrl,m_Software, m_Version, FensaVio.Misc.GetUserMachineInfo(), DateTime.Now.Add(m_RemoteTokenDuration))).ToString(false);
            }
            else
            {
                LoginToken = "";
            }

            // Also fails when the token from the dealer is an error string; the next connection
            // tick then tries again.
            if (m_CoreUrl == null || m_LoginToken == null || m_LoginToken == (rx_i)"!error!")
            {
                SetNeedReinit();
                return false;
            }

            string url1 = this.m_CoreUrl;
            if (url1 == "")
            {
                // An empty core url means a core on this machine at port 4070.
                url1 = "net.tcp://localhost:4070";
            }

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinInfo", out bind2, out ed);
            m_LanralinInfo = new LanralinInfoClient(bind2, ed);

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinSession", out bind2, out ed);
            m_SessionClient = new LanralinSessionClient(bind2, ed);

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinRT", out bind2, out ed);
            m_LanralinRT = new RTServiceClient(bind2, ed);
            // RT2 shares binding and address with RT but is a separate channel with its own state.
            m_LanralinRT2 = new RTServiceClient(bind2, ed);

            foreach (OperationDescription op in m_LanralinRT.Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior =
                SerializerBehavior(op);
                // Lifts the serializer object-graph limit for each RT operation, so large replies
                // such as cluster updates can deserialize. Hist, Day, DB and Trade get the same
                // setting below.
                dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
            }
            foreach (OperationDescription op in m_LanralinRT2.Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = SerializerBehavior(op);
                dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
            }

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinSpread", out bind2, out ed);
            m_Spread = new SpreadServiceClient(bind2, ed);

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinHist", out bind2, out ed);
            m_LanralinHist = new LanralinHistService(bind2, ed);
            foreach (OperationDescription op in m_LanralinHist.Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = SerializerBehavior(op);
                dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
            }

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinDay", out bind2, out ed);
            m_LanralinDayService = new LanralinDayService(bind2, ed);
            foreach (OperationDescription op in m_LanralinDayService.Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = SerializerBehavior(op);
                dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
            }

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinDB", out bind2, out ed);
            m_LanralinDBService = new LanralinDBService(bind2, ed);
            foreach (OperationDescription op in m_LanralinDBService.Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = SerializerBehavior(op);
                dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
            }
            
            GetServiceInfo(url1 + "/Lanralin/Core/LanralinWebMisc", out bind2, out ed);
            m_WebMisc = new WebMiscClient(bind2, ed);

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinTrade", out bind2, out ed);
            m_LanralinTrade = new Services.LanralinTradeService(bind2, ed);
            foreach (OperationDescription op in m_LanralinTrade.Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = SerializerBehavior(op);
                dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
            }

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinAlert", out bind2, out ed);
            m_AlertClient = new AlertServiceClient(bind2, ed);

            GetServiceInfo(url1 + "/Lanralin/Core/LanralinNews", out bind2, out ed);
            m_NewsService = new NewsService(bind2, ed);

            return true;
        }

        /// <summary>
        /// Copies the override map, so later changes to the caller's dictionary do not leak into
        /// m_OverrideServices. A null map stays null, and each value may be rewritten by the test
        /// below.
        /// </summary>
        Dictionary<string, string> FixOverrideServices(Dictionary<string, string> overrides)
        {
            if (overrides == null)
            {
                return null;
            }
            var ret = new Dictionary<string, string>();
            foreach(var k in overrides.Keys)
            {
                var v = overrides[k];
                if (v != null && v == (rx)"^!")
                {
                    v = rx.Post;
                }
                ret[k] = v;
            }
            return ret;
        }

        /// <summary>
        /// Writes every override into the dealer map, replacing dealer values with the same key,
        /// and returns that same dictionary object.
        /// </summary>
        Dictionary<string, string> SetOverrideServices(Dictionary<string, string> tokenInfo)
        {
            if (m_OverrideServices == null)
            {
                return tokenInfo;
            }
            foreach(string k in m_OverrideServices.Keys)
            {
                var key = k;
                tokenInfo[key] = m_OverrideServices[k];
            }
            return tokenInfo;
        }

        /// <summary>
        /// connect to dealer and get token for connect to core and toren services.
        /// sets m_CoreUrl, m_LoginToken, m_TokenServices.
        /// if token is null, m_NeedReinit is set
        /// </summary>
        /// <returns></returns>
        private bool GetTokenFromDealer()
        {
            var urls = m_DealerUrls.ToArray();
            // check if last token is still OK
            if (!string.IsNullOrEmpty(m_LoginToken))
            {
                if (!CoreResult.IsCoreError(m_LoginToken))
                {
                    string err;
                    var token = Token.Parse(m_LoginToken,new LorroRix.Security.Config(),out err);
                    if (string.IsNullOrEmpty(err) && token!=null)
                    {
                        if (token.ExpiresAt > DateTime.Now.AddSeconds(30))
                        {
                            return true; // last token is still usable
                        }
                    }
                }
            }

            string dealerUrl = null;
            if (urls.Length > 0)
            {
                // Each url is probed up to three times, 100 ms apart, and the first one that
                // answers is used. Two dead urls cost six sleeps, about 600 ms, before failing.
                foreach (var url in urls)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        bool urlOk =Lanralin.Web.Http.CheckUrlStatus(url);
                        Logger.WriteInfo("Dealer URL '{0}' Status: '{1}'",url ?? "",urlOk ? "OK" : "Not Available" );
                        if (urlOk)
                        {
                            dealerUrl = url;
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    if (dealerUrl != null)
                    {
                        break;
                    }
                }
            }
            else
            {
                dealerUrl = LanralinDealerHelper.DefaultEmptyDealerUrl;
            }
            string errorDet = null;
            if (String.IsNullOrEmpty(dealerUrl))
            {
                errorDet = "!error!Dealer URL is not accessible";
                AceLogger.WriteError("Dealer URL is not accessible, please check Dealer URL(s) {0}", String.Join(" , ", urls));
            }
            // On failure the Toren and service state is cleared. A helper created here only
            // carries the error text for GetInternetConnectionLastError and its details.
            if (!String.IsNullOrEmpty(errorDet) || !GetTokenFromDealer(dealerUrl, out errorDet))
            {
                m_TorenUrl = null;
                m_TokenId = null;
                m_TokenServices = null;
                if (m_Helper == null)
                {
                    m_Helper = new Lanralin.Web.LanralinDealerHelper(true);
                    m_Helper.ConnectionError = errorDet;
                    m_Helper.ConnectionErrorDetails = string.Format("{0}\nfail to get Token from dealer. url {1}", m_Helper.ConnectionError, dealerUrl ?? "null");
                }
                return false;
            }
            // Only a successful token fixes the dealer that renewal and logout will use.
            m_ActualDealerUrl = dealerUrl;
            return true;
        }

        private string GetDealerUrl(string baseurl,int count)
        {
            if (baseurl == null)
            {
                return null;
            }
            if (baseurl != (rx)@"^([^.]+)(\d?)\.")
            {
                return baseurl;
            }
            var prefix = rx.D1;
            var app = rx.D2;
            var post = rx.Post;
            if (count > 1)
            {
                app = count.ToString();
            }
            else
            {
                app = "";
            }
            var ret = prefix + app + "." + post;
            Logger.WriteInfo("Dealer Url is: {0}", ret);
            return ret;
        }

        /// <summary>
        /// Fetches a token from url. When a Toren url came with it, the token must also parse with
        /// an id, which becomes TokenId; otherwise this counts as a failure.
        /// </summary>
        private bool GetTokenFromDealer(string url,out string err)
        {
            err = null;
            // The call also fills m_TokenServices and, for a parsable token, m_CoreUrl, m_TorenUrl
            // and the other service urls.
            LoginToken=GetTokenFromDealer(url, m_OriginalCoreUrl, m_UserId, m_Password, m_Software, m_Version, FensaVio.Misc.GetUserMachineInfo(),out m_TokenServices);
            if (m_LoginToken == null || CoreResult.IsCoreError(m_LoginToken))
            {
                err = m_LoginToken ?? "!error!empty token";
                AceLogger.WriteError("error token: {0}", err);
                return false;
            }
            if (m_TorenUrl == null)
            {
                return true;
            }
            string err2;
            var tok = Token.Parse(this.m_LoginToken, new LorroRix.Security.Config(), out err2);
            if (string.IsNullOrEmpty(err2) && tok != null && !string.IsNullOrEmpty(tok.Id))
            {
                m_TokenId = tok.Id;
                return true;
            }

            err = "!error!Could not connect to Toren";
            AceLogger.WriteError("Could not connect to Toren {0}", string.IsNullOrEmpty(err2) ? "" : err2);
            return false;
        }

        public string CoreUrl
        {
            get
            {
                return m_CoreUrl;
            }
        }

        /// <summary>
        /// True when Initialize or ReinitConnection left at least one dealer url.
        /// </summary>
        public bool HasDealer
        {
            get
            {
                return m_DealerUrls.Count > 0;
            }
        }

        public string ActualDealerUrl
        {
            get
            {
                return m_ActualDealerUrl;
            }
        }

        public string DealerVersion
        {
            get
            {
                if (m_Helper == null)
                {
                    return null;
                }
                return m_Helper.Version;
            }
        }
        public string TorenUrl
        {
            get
            {
                return m_TorenUrl;
            }
        }

        public string TokenId
        {
            get
            {
                return m_TokenId;
            }
        }

        /// <summary>
        /// returns the url of chat service if available.
        /// returns chat urls from dealer or property from core ad fallback
        /// </summary>
        /// <returns></returns>
        public string GetChatUrl()
        {
            // Uses the dealer's chat url when a dealer is configured, even when it is null. Only
            // dealer-less clients ask the core property.
            if (HasDealer)
            {
                return m_ChatUrl;
            }
            else
            {
                return GetCoreProperty("ChatServerUrl");
            }
        }

        /// <summary>
        /// returns the url of feeder service for web rss
        /// </summary>
        /// <returns></returns>
        public string GetRssUrl()
        {
            // Tries the dealer's url first, then the core's RssServiceUrl property, then the
            // built-in default. FensaVio.Misc.IsEmptyServiceUrl decides at each step whether to
            // fall through.
            string ret = m_RssUrl;
            if (FensaVio.Misc.IsEmptyServiceUrl(ret))
            {
                ret = GetCoreProperty("RssServiceUrl");
            }

            if (FensaVio.Misc.IsEmptyServiceUrl(ret))
            {
                ret = FensaVio.Misc.DefaultCoreHubRssUrl;
            }
            return ret;
        }

        /// <summary>
        /// returns the http url of core services
        /// </summary>
        /// <returns></returns>
        public string GetCoreHttpUrl()
        {
            string url = null;
            if (!HasDealer || m_CoreHttpUrl == null)
            {
                if (m_CoreHttpPort == -1 || string.IsNullOrEmpty(m_CoreUrl))
                {
                    return null;
                }
                else
                {
                    UriBuilder b = new UriBuilder(m_CoreUrl);
                    b.Port = m_CoreHttpPort;
                    b.Scheme = "";
                    url = b.ToString();
                }
            }
            else
            {

                url = m_CoreHttpUrl;
            }
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            url += "Lanralin/Core/";
            return url;
        }

        /// <summary>
        /// Rooted paths are returned as they are. Other folders are combined under a share path
        /// built from the core url plus "\lanralinCore".
        /// </summary>
        public string GetCorePath(string folder)
        {
            if (Path.IsPathRooted(folder))
            {
                return folder;
            }
            var path = m_CoreUrl.ToLower();
            path -= (rx)@"net.tcp://(.*?):\d+$" / "$1";
            path = @"\\" + path + @"\lanralinCore";
            return Path.Combine(path, folder);
        }

        /// <summary>
        /// returns current session id, which is actually the login token
        /// </summary>
        public string SessionId
        {
            // For a user without a dealer, the internal token is rebuilt when it is missing,
            // cannot be parsed or expires within 15 s, and the session id is reset with it. Then a
            // null session id (not old-style) yields the token itself, otherwise the stored id.
            // Reading this property can therefore change LoginToken.
            get
            {
                if (!HasDealer && !String.IsNullOrEmpty(m_UserId))
                {
                    bool renewNeeded = true;
                    if (m_LoginToken != null)
                    {
                        string err2;
                        var token2 = Token.Parse(this.m_LoginToken, new LorroRix.Security.Config(), out err2);
                        if (string.IsNullOrEmpty(err2) && token2 != null)
                        {
                            if (DateTime.Now.AddSeconds(15) < token2.ExpiresAt)
                            {
                                renewNeeded = false;
                            }
                        }
                    }
                    if (renewNeeded)
                    {
                        LoginToken = new CoreToken("internal", m_UserId, m_CoreUrl, m_Software, m_Version, FensaVio.Misc.GetUserMachineInfo(), DateTime.Now.Add(m_RemoteTokenDuration)).ToString(false);
                        m_SessionId = null;
                    }
                }
                if (m_SessionId == null && !m_OldSessionId && m_LoginToken != null)
                {
                    return m_LoginToken;
                }
                return m_SessionId;
            }
        }

        /// <summary>
        /// Initialize the class object and open RT service
        /// function must be called first by client to get data
        /// </summary>
        /// <param name="iis">dealer url (http)</param>
        /// <param name="uri">url to core</param>
        /// <returns>true if succeed</returns>
        public bool Initialize(string iis, string uri, string userid, string password,string software,string version,int updInterval,string clientDownDir,Dictionary<string,string> svcList)
        {
            Logger.WriteInfo("Initializing core client with: dealer={0} uri={1} user={2} software={3} interval={4} downdir={5}",
                iis??"null",uri??"null",userid??"null",software??"null",updInterval, clientDownDir??"null");
            if (m_CoreUrl != null)
            {
                throw new Exception("CoreClient multiple initialization forbidden");
            }

            #region initialization of services
            m_CoreUrl = uri;
            m_OriginalCoreUrl = m_CoreUrl;
            m_DealerUrls.Clear();
            if (iis != null)
            {
                // Several dealers may be given separated by ';'. Empty parts are dropped, so
                // "a;;b" gives two urls.
                m_DealerUrls.AddRange(iis.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            if (m_DealerUrls.Count == 1)
            {
                // A single dealer gets a backup url from the helper, so GetTokenFromDealer always
                // has two to try.
                m_DealerUrls.Add(LanralinDealerHelper.GetBackupDealer(m_DealerUrls[0]));
            }
            m_UserId = userid;
            m_Password = password;
            m_Software = software;
            m_Version = version;
            UpdatesInterval = updInterval;
            m_ClientDownDir = clientDownDir;
            m_OverrideServices = FixOverrideServices(svcList);
            // No channel is opened here; the first connection tick logs in.
            if (!InitAllServices())
            {
                AceLogger.WriteError("Failed to init services");
                m_CoreUrl = null;
                return false;
            }
            #endregion

            Logger.WriteInfo("init services - ok");

            // init timer callback for connection
            // will be immediate
            TimerCallback tcbc = new TimerCallback(CheckConnectionTimer);
            // (started once the field holds it: the callback uses it)
            m_ConnectionTimer = new System.Threading.Timer(tcbc, null, Timeout.Infinite, Timeout.Infinite);
            // The first connection check runs at once.
            m_ConnectionTimer.Change(0, Timeout.Infinite);

            // run thread for get clusters updates
            m_ClusterUpdatesThread = new Thread(DoClusterUpdates);
            m_ClusterUpdatesThread.IsBackground = true;
            m_ClusterUpdatesThread.Name = "Core Clusters Manager";
            m_ClusterUpdatesThread.Start();

            // These worker loops idle until the state turns Online.
            StartLanralinHistThread();
            StartTradesThread();
            StartCoreInfoThread();

            TimerCallback tcbd = new TimerCallback(KeepLanralinDayAlive);
            // The keep-alive timers first fire after one minute and then rearm themselves every
            // minute.
            m_LanralinDayTimer = new System.Threading.Timer(tcbd, null, 60000, Timeout.Infinite);

            TimerCallback tcbs = new TimerCallback(KeepSpreadAlive);
            m_SpreadTimer = new System.Threading.Timer(tcbs, null, 60000, Timeout.Infinite);


            TimerCallback tgan = new TimerCallback(GetAccountNameTimer);
            // Created stopped; GetAccountName arms it on demand.
            m_AccNameTimer = new System.Threading.Timer(tgan,null,Timeout.Infinite,Timeout.Infinite);
            Logger.WriteVerbose("CoreClient Initialize ok");
            return true;
        }

        /// <summary>
        /// connect to dealer and get a toke for connecting to core
        /// </summary>
        /// <param name="iisUrl">dealer url</param>
        /// <param name="coreUrl">optional path to core</param>
        /// <param name="userId">os user to use</param>
        /// <param name="password">dealer password if needed</param>
        /// <param name="software">software id</param>
        /// <param name="version">software version</param>
        /// <param name="machine">unique id of machine</param>
        /// <returns>token as string or null</returns>
        string GetTokenFromDealer(string iisUrl, string coreUrl, string userId, string password,string software,string version,string machine, out Dictionary<string, string> services)
        {
            if (m_TokenTimer != null)
            {
                // An older renewal timer is dropped, so only the newest token is renewed.
                m_TokenTimer.Dispose();
            }
            m_TokenTimer = null;
            services = new Dictionary<string, string>() { { "coretcp", null },{ "torentcp", null },{"chathttp",null} };
            if (m_Helper == null)
            {
                m_Helper = new LanralinDealerHelper(true);
            }
            // Running downloads are stopped; they restart below with the new service map.
            m_Helper.EndDownloads();
            string ret = m_Helper.GetToken(iisUrl, userId, password, software+" v"+version, machine, ref services);
            Logger.WriteInfo("Dealer GetToken returned: {0}", new object[]{MaskToken(ret)});
            services = SetOverrideServices(services);
            string coreToConnect;
            // Without a "core" entry nothing is stored, but the token is still returned to the
            // caller, who checks it.
            if (!services.TryGetValue("core", out coreToConnect) || String.IsNullOrEmpty(coreToConnect))
            {
                AceLogger.WriteError("bad Dealer token - no core to connect to");
                return ret;
            }
            if (!String.IsNullOrEmpty(coreUrl))
            {
                // An explicit core url from the caller overrides the dealer's choice.
                coreToConnect = coreUrl;
            }
            string coreHttp;
            if (!services.TryGetValue("corehttp", out coreHttp) || coreHttp == "")
            {
                coreHttp = null;
            }
            string torenToConnect;
            if (!services.TryGetValue("toren", out torenToConnect) || torenToConnect == "")
            {
                torenToConnect = null;
            }
            string chatToConnect;
            if (!services.TryGetValue("chat", out chatToConnect) || chatToConnect == "")
            {
                chatToConnect = null;
            }
            string rssToConnect;
            if (!services.TryGetValue("rsshttp", out rssToConnect) || rssToConnect == "")
            {
                rssToConnect = null;
            }
            string updToConnect;
            if (!services.TryGetValue("downloads", out updToConnect) || updToConnect == "")
            {
                updToConnect = null;
            }
            CoreToken cctok;
            if (ret != null && CoreToken.TryParse(ret, out cctok,true,false))
            {
                Logger.WriteVerbose("Dealer token ok. core to connect is {0} toren to connect is {1} chat to connect is {2}",
                    coreToConnect,torenToConnect,chatToConnect);
                this.m_CoreUrl = coreToConnect;
                // The dealer's http url is only used when the dealer's core is used; with an
                // explicit core, GetCoreHttpUrl builds the url from the core url instead.
                if (string.IsNullOrEmpty(coreUrl))
                {
                    m_CoreHttpUrl = coreHttp;
                }
                m_TorenUrl = torenToConnect;
                m_ChatUrl = chatToConnect;
                m_RssUrl = rssToConnect;
                // The first renewal check comes 60 s after the token arrives; TokenTimer rearms
                // itself after that.
                m_TokenTimer = new System.Threading.Timer(TokenTimer, null, 60000, -1);
                if (updToConnect != null)
                {
                    // An empty downloads url falls back to the dealer url itself, which is also
                    // written back into the map.
                    if (FensaVio.Misc.IsEmptyServiceUrl(updToConnect))
                    {
                        updToConnect = iisUrl;
                        services["downloads"] = updToConnect;
                    }
                    m_Helper.StartDownloads(updToConnect, userId, m_ClientDownDir);
                }
                m_TokenExpireAt = cctok.ExpiresAt;
                return ret;
            }
            AceLogger.WriteError("bad Dealer token - null/parse error");
            return ret;
        }

        /// <summary>
        /// Asks the dealer to renew oldToken, passing its expiry; the helper's reply is returned as
        /// it is.
        /// </summary>
        string RefreshDealerToken(string iisUrl,string oldToken,DateTime expireAt)
        {
            Logger.WriteVerbose("Dealer RenewToken old = {0}",MaskToken(oldToken));
            return m_Helper.RenewToken(iisUrl,oldToken, expireAt);
        }

        /// <summary>
        /// Renews the dealer token and tells the core. A reply equal to token!Rejected or
        /// token!Invalid drops the token and rebuilds the channels with the error token. A bad http
        /// reply retries sooner, and an unparsable token forces a rebuild. The finally block always
        /// rearms the timer: 60000 ms normally, 5000 ms after a bad http reply.
        /// </summary>
        void TokenTimer(object state)
        {
            int intervalMinutes = 60;
            try
            {
                // Stopped while working, so a slow renewal is not entered twice.
                m_TokenTimer.Change(-1, -1);
                m_Token = null;
                var newtoken = RefreshDealerToken(m_ActualDealerUrl,m_LoginToken,m_TokenExpireAt);
                Logger.WriteVerbose("IIS RenewToken returned: {0}", MaskToken(newtoken));
                CoreToken cctok;
                if (newtoken != null && newtoken == (rx_i)"^!error!")
                {
                    string err = rx.Post;
                    AceLogger.WriteError("Token renewal failed. mesg={0}. dealer={1} user={2}",newtoken,m_ActualDealerUrl,m_UserId);
                    if (err == "token!Rejected" || err == "token!Invalid")
                    {
                        this.m_LoginToken = null;
                        // Connection checks pause while the channels are rebuilt here and restart
                        // at once afterwards.
                        m_ConnectionTimer.Change(-1, -1);
                        m_SessionClient.RenewToken(SessionId, newtoken);
                        // Passing the error token lets ReinitServices show the "rejected" message
                        // to the user.
                        ReinitServices(newtoken);
                        m_ConnectionTimer.Change(0, -1);
                    }
                    else if (err == (rx_i)"^token!bad http response")
                    {
                        intervalMinutes = 5;
                    }
                    return;
                }
                if (newtoken == null || !CoreToken.TryParse(newtoken, out cctok,true,false))
                {
                    AceLogger.WriteError("Renew token returned bad token {0} from {1} for {2}",
                        MaskToken(newtoken),m_ActualDealerUrl,m_UserId);
                    LoginToken = null;
                    SetNeedReinit();
                    return;
                }
                try
                {
                    // For hash-based sessions the id is cleared first, so SessionId returns the
                    // new token during the RenewToken call. Afterwards the id becomes the new
                    // token's hash. Old numeric ids stay unchanged.
                    if (!m_OldSessionId)
                    {
                        m_SessionId = null;
                    }
                    LoginToken = newtoken;
                    m_TokenExpireAt = cctok.ExpiresAt;
                    string res = m_SessionClient.RenewToken(SessionId, newtoken);
                    // The core answers "" or "ok" on success; anything else forces a rebuild.
                    if (res != "" && res != "ok")
                    {
                        AceLogger.WriteError("Failed to renew token in core: " + res);
                        SetNeedReinit();
                        return;
                    }
                    Logger.WriteVerbose("Dealer token renewal ok");
                    if (!m_OldSessionId)
                    {
                        m_SessionId = LorroRix.Security.CalcTokenHash(newtoken).ToString();
                    }
                }
                catch (Exception e)
                {
                    AceLogger.WriteException(e, "Failed to renew token in core/toren");
                    SetNeedReinit();
                    return;
                }
            }
            catch (Exception e2)
            {
                AceLogger.WriteException(e2, "Exception in TokenTimer");
            }
            finally
            {
                try
                {
                    if (m_TokenTimer != null)
                    {
                        m_TokenTimer.Change(intervalMinutes * 1000, -1);
                    }
                }
                catch { };
            }
        }

        /// <summary>
        /// reinit connection. reconnect with new dealer if needed.
        /// keep any other change (e.g. client downloads dir)
        /// </summary>
        /// <param name="iis"></param>
        /// <param name="uri"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool ReinitConnection(string iis,string uri,string userid,string software,string password,Dictionary<string,string> svcList)
        {
            Logger.WriteInfo("Reinit connection: dealer={0}({1}) core={2}({3}) user={4}({5})",
                m_ActualDealerUrl,iis,m_CoreUrl,uri,m_UserId,userid);
            m_CoreUrl = uri;
            m_OriginalCoreUrl = m_CoreUrl;
            m_UserId = userid;
            m_Password = password;
            m_OverrideServices = FixOverrideServices(svcList);
            m_DealerUrls.Clear();
            if (iis != null)
            {
                m_DealerUrls.AddRange(iis.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            if (m_DealerUrls.Count == 1)
            {
                m_DealerUrls.Add(LanralinDealerHelper.GetBackupDealer(m_DealerUrls[0]));
            }
            m_LoginToken = null;
            m_TokenServices = null;
            return ReinitServices();
        }

        /// <summary>
        /// Abort closes each listed channel at once, without a graceful close.
        /// </summary>
        private void AbortAllServices()
        {
            m_LanralinInfo.Abort();
            m_LanralinRT.Abort();
            m_LanralinRT2.Abort();
            m_Spread.Abort();
            m_AlertClient.Abort();
            m_SessionClient.Abort();
            m_LanralinHist.Abort();
            m_WebMisc.Abort();
            m_LanralinTrade.Abort();
            m_LanralinDayService.Abort();
            m_LanralinDBService.Abort();
        }

        /// <summary>
        /// Guard against overlapping rebuilds; DoCheckConnection also skips its tick while it is
        /// set.
        /// </summary>
        volatile bool m_OnReinitServices = false;
        private bool ReinitServices()
        {
            return ReinitServices(m_LoginToken);
        }

        public bool OnReinitServices
        {
            get
            {
                return m_OnReinitServices;
            }
            private set
            {
                m_OnReinitServices = value;
            }
        }

        /// <summary>
        /// recreates all services to core
        /// </summary>
        /// <returns>true if done ok</returns>
        private bool ReinitServices(string token)
        {
            if (OnReinitServices)
            {
                return false;
            }
            OnReinitServices = true;
            Logger.WriteWarning("Reconnecting to core - reinit services");
            AbortAllServices();

            //tell the world we are disconnected
            SetDisconnected();

            if (token != null && token == (rx_i)"!error!")
            {
                if (rx.Post == "token!Rejected")
                {
                    string mesg = "לחץ על אישור על מנת להתחבר מחדש";
                    mesg = String.Format("המשתמש {0} נותק מהמערכת",m_UserId) + Environment.NewLine + "(חיבור נוסף ממחשב אחר?)" + Environment.NewLine + mesg;
                    if (m_CoreMainClient != null)
                    {
                        m_CoreMainClient.OnCoreErrorMessage(mesg);
                    }
                }
                else
                {
                    AceLogger.WriteError("Bad token {0} - reconnecting",token);
                }
            }

            bool ret = InitAllServices();

            if (!ret && this.IsDealerPasswordExpired())
            {
                string msg = "יש להפעיל את התוכנה מחדש ולבחור סיסמה חדשה";
                if (m_CoreMainClient != null)
                {
                    m_CoreMainClient.OnCoreErrorMessage(msg);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, msg, "שגיאת חיבור");
                }
                // Exit code 0 ends the whole process; nothing after this runs.
                Environment.Exit(0);
            }

            OnReinitServices = false;

            return ret;
        }
        /// <summary>
        /// Looks for the known markers in the lower-cased dealer error text. No helper or no error
        /// text means false.
        /// </summary>
        bool IsDealerPasswordExpired()
        {
            string errMsg = this.m_Helper?.ConnectionError?.ToLower();
            if (string.IsNullOrEmpty(errMsg))
            {
                return false;
            }
            return errMsg.Contains("passwordexpired") || errMsg.Contains("passwordneedchange") || errMsg.Contains("badpasswordandneedchange");
        }

        /// <summary>
        /// Does nothing when the url is unchanged. Otherwise the channels are rebuilt against the
        /// new url, which the dealer may override again when a dealer is configured.
        /// </summary>
        public void ChangeCore(string url)
        {
            if (m_CoreUrl == url)
            {
                return;
            }
            Logger.WriteInfo("Changing core to {0}", url);
            m_CoreUrl = url;
            ReinitServices();
        }

        /// <summary>
        /// helper function to create webservice binding for a given url
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="bind"></param>
        /// <param name="ed"></param>
        public void GetServiceInfo(string uri, out NetTcpBinding bind, out EndpointAddress ed)
        {
            int maxSize = 9999999;
            ed = new EndpointAddress(uri);
            bind = Type.GetType("Mono.Runtime") != null ? new OneCallAtATimeNetTcpBinding(SecurityMode.None, false) : new NetTcpBinding(SecurityMode.None, false);
            bind.MaxBufferSize = maxSize;
            bind.MaxReceivedMessageSize = maxSize;
            bind.ReaderQuotas.MaxStringContentLength = maxSize;
            bind.ReceiveTimeout = TimeSpan.MaxValue;
        }

        /// <summary>
        /// Version 0 passes every check; -1 (disconnected) fails every positive minimum.
        /// </summary>
        private bool IsRequiredVersion(double minVersion)
        {
            return m_CoreVersion == 0 || m_CoreVersion >= minVersion;
        }

        /// <summary>
        /// disconnect from core
        /// </summary>
        public void DisconnectFromCore()
        {
            if (m_Helper != null && m_ActualDealerUrl != null && m_LoginToken != null)
            {
                m_Helper.Logout(m_ActualDealerUrl, m_LoginToken);
            }
            if (!IsRequiredVersion(3.31))
            {
                return;
            }
            string res = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    res = m_SessionClient.Disconnect(SessionId);
                }
            }
            catch (ActionNotSupportedException e)
            {
                AceLogger.WriteException(e);
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            if (!string.IsNullOrEmpty(res))
            {
                AceLogger.WriteError("Error in DisconnectFromCore: {0}", res);
            }
        }


        /// <summary>
        /// gets the status of core
        /// </summary>
        /// <returns></returns>
        public LanralinCoreStatus CoreStatus()
        {
            if (m_LanralinInfo == null)
            {
                return LanralinCoreStatus.NotAvailable;
            }

            LanralinCoreStatus ret = LanralinCoreStatus.Invalid;

            try
            {
                ret = m_LanralinInfo.GetStatus();
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                ret = LanralinCoreStatus.NotAvailable;
            }
            return ret;
        }

        /// <summary>
        /// Get one property from CC 
        /// usefull for Agent/User/Exchange
        /// </summary>
        /// <param name="pname">my:Agent/my:User </param>
        /// <returns></returns>
        public string GetCoreProperty(string pname)
        {
            try
            {
                if (m_LanralinInfo != null && m_ConnectionStatus == ConnectionStatus.Online)
                {
                    return m_LanralinInfo.GetCoreProperty(SessionId, pname);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return String.Empty;
        }

        /// <summary>
        /// Get one property from CC - user properties
        /// usefull for Agent/User/Exchange
        /// </summary>
        /// <param name="pname">my:Agent/my:User </param>
        /// <returns></returns>
        public string GetCoreUserProperty(string pname)
        {
            try
            {
                if (m_LanralinInfo != null && m_ConnectionStatus == ConnectionStatus.Online)
                {
                    return m_LanralinInfo.GetUserProperty(SessionId, pname);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return String.Empty;
        }

        /// <summary>
        /// sends a commmand to core rt service
        /// </summary>
        /// <param name="cmd"></param>
        public void ProviderCommand(string cmd)
        {
            if (m_LanralinRT == null)
            {
                return;
            }
            try
            {
                m_LanralinRT.ProviderCommand(cmd);
            }
            catch (CommunicationException)
            {
                AceLogger.WriteError("Failed to send provider command to core - core is not available. command = {0}", cmd);
            }
            catch (TimeoutException)
            {
                AceLogger.WriteError("Failed to send provider command to core - core is not available (timeout). command = {0}", cmd);
            }
        }

        /// <summary>
        /// Stops the connection timer and sets m_OnExit, so no tick can log in again while the
        /// application closes.
        /// </summary>
        public void SetDisconnectedOnExit()
        {
            if (m_ConnectionTimer != null)
            {
                m_ConnectionTimer.Change(-1, -1);
            }
            m_OnExit = true;
            SetDisconnected();
        }

        /// <summary>
        /// sends exit command to core
        /// </summary>
        public void ExitCommand(bool closeCore = true)
        {
            Logger.WriteInfo("CoreClient.ExitCommand");
            SetDisconnectedOnExit();
            if (closeCore)
            {
                ProviderCommand("exit");
            }
            AbortAllServices();
        }

        /// <summary>
        /// gets "about" info from core
        /// </summary>
        /// <returns></returns>
        public XElement GetCoreInfo(bool onConnect = false)
        {
            if (m_LanralinInfo == null)
            {
                throw new AceException("GetCoreInfo LanralinInfo service is unavailable");
            }

            XElement ret = new XElement(XName.Get("Error"), "No Connection");
            try
            {
                if (onConnect || m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinInfo.GetCoreInfo( SessionId);
                    if (ret == null)
                    {
                        Logger.WriteInfo("GetCoreInfo with session id {0} returned null. Will reinit connection.",MaskToken(SessionId));
                        SetNeedReinit();
                        return null;
                    }
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// gets extended status from core
        /// </summary>
        /// <returns></returns>
        public CoreSystemStatus GetCoreStatusExt(bool includeUsers)
        {
            if (m_LanralinInfo == null)
            {
                throw new AceException("GetCoreStatusExt LanralinInfo service is unavailable");
            }

            CoreSystemStatus ret = new CoreSystemStatus();
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinInfo.GetStatusExt(includeUsers);
                    return ret;
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                return null;
            }
            return ret;
        }

        /// <summary>
        /// Copies each service entry into the system status list, creating missing entries tagged
        /// with source "core" so SetConnected can drop them on the next connect. Then this
        /// connection's entry is marked Ok.
        /// </summary>
        private void SetCoreStatusExt(CoreSystemStatus status)
        {
            if (status == null)
            {
                return;
            }
            var services = status.Services;
            if (services == null)
            {
                return;
            }
            foreach(var svc in services)
            {
                if (svc == null)
                {
                    continue;
                }
                var existing = LanralinSystemStatus.GetServiceStatus(svc.Service, svc.SubService);
                if (existing == null)
                {
                    existing = new LanralinServiceStatus(svc.Service, svc.SubService, svc.Priority);
                    existing.Source = "core";
                    LanralinSystemStatus.AddServiceStatus(existing);
                }
                existing.SetStatus(svc.Status, svc.Display, svc.FullStatus);
            }

            m_CoreStatus.SetStatus("Ok", "מחובר", "Connected");

        }

        /// <summary>
        /// Registered users. The set is locked for every change and copied before callbacks are
        /// made.
        /// </summary>
        HashSet<ICoreClientBase> m_CoreUsers=new HashSet<ICoreClientBase>();
        /// <summary>
        /// At most one main client. It receives login and error messages for the user.
        /// </summary>
        ICoreMainClient m_CoreMainClient;

        /// <summary>
        /// register a user of core client functionality (a SpreadCell, a ClientCluster etc.)
        /// </summary>
        /// <param name="user"></param>
        public void RegisterCoreClientUser(ICoreClientBase user)
        {
            lock (m_CoreUsers)
            {
                m_CoreUsers.Add(user);
                var ccmu = user as ICoreMainClient;
                if (ccmu != null)
                {
                    if (m_CoreMainClient != null)
                    {
                        throw new Exception("Cant have more than one main core client registered!");
                    }
                    m_CoreMainClient = ccmu;
                }
            }
        }

        /// <summary>
        /// unregister a user of core client functionality (a SpreadCell, a ClientCluster etc.)
        /// </summary>
        /// <param name="user"></param>
        public void UnRegisterCoreClientUser(ICoreClientBase user)
        {
            lock (m_CoreUsers)
            {
                if (m_CoreUsers.Contains(user))
                {
                    m_CoreUsers.Remove(user);
                }
                if (m_CoreMainClient == user)
                {
                    m_CoreMainClient = null;
                }
            }
        }

        System.Threading.Thread m_CoreInfoThread;

        /// <summary>
        /// Starts the background thread running DoCoreInfoUpdate; as a background thread it does
        /// not keep the process alive.
        /// </summary>
        private void StartCoreInfoThread()
        {
            m_CoreInfoThread = new Thread(DoCoreInfoUpdate);
            m_CoreInfoThread.IsBackground = true;
            m_CoreInfoThread.Name = "Core Info Manager";
            m_CoreInfoThread.Start();
        }

        /// <summary>
        /// Set from core info on every poll, and false when the core info call fails.
        /// </summary>
        private bool m_IsM2kDataConnected = true;

        public bool IsM2kDataConnected
        {
            get
            {
                return m_IsM2kDataConnected;
            }
            set
            {
                m_IsM2kDataConnected = value;
            }
        }

        public string M2KConnectionMode
        {
            get;
            private set;
        }

        public string M2KTcpServe
        {
            get;
            private set;
        }

        public bool M2KEnabled
        {
            get;
            private set;
        }

        public string Core1Connection
        {
            get;
            private set;
        }

        public bool IsCore0
        {
            get;
            private set;
        }

        public string UpCoreName
        {
            get;
            private set;
        }

        public bool IsCoreUpgrading
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads a DateTime attribute of a child element. A missing element or attribute, or a
        /// parse failure, gives DateTime.MinValue, which SetCoreInfo treats as "not seen".
        /// </summary>
        private DateTime GetLastUpdate(XElement elm, string node, string att)
        {
            if (elm == null)
            {
                return DateTime.MinValue;
            }
            var subelm = elm.Element(XName.Get(node));
            if (subelm == null)
            {
                return DateTime.MinValue;
            }
            var xa = subelm.Attribute(XName.Get(att));
            if (xa == null || xa.Value == null)
            {
                return DateTime.MinValue;
            }
            DateTime ret;
            if (!DateTimeParser.TryParseExact(xa.Value, out ret))
            {
                return DateTime.MinValue;
            }
            return ret;
        }

        /// <summary>
        /// Splits the ':'-separated list into permission keys with an integer level, 1 by default
        /// and replaced when the entry is rewritten below. A repeated key keeps its last level, and
        /// AllowPermission treats a level above 0 as granted.
        /// </summary>
        private static ConcurrentDictionary<string, int> ParsePerms(string s)
        {
            var ret = new ConcurrentDictionary<string, int>();
            foreach (var p in s.Split(':'))
            {
                var perm = p;
                int private_ = 1; // public
                if (perm == (rx)@"^(\d+)(.+)")
                {
                    perm = rx.D2;
                    private_ = Int32.Parse(rx.D1);
                }
                ret[perm] = private_;
            }
            return ret;
        }

        /// <summary>
        /// Aliases map to the stored change times: "hier" and "hierarchy" give the hierarchy time,
        /// "udf" the formula time, "perm", "perms" and "permissions" the permissions time. Null or
        /// unknown names give MinValue.
        /// </summary>
        public DateTime GetInfoLastUpdate(string prop)
        {
            if (prop == null)
            {
                return DateTime.MinValue;
            }
            switch (prop.FastToLower())
            {
                case "hier":
                case "hierarchy":
                    return m_LastHierChanged;
                case "udf":
                    return m_LastUdfChanged;
                case "perm":
                case "perms":
                case "permissions":
                return m_LastPermsChanged;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Permission levels parsed from the session's Permissions attribute. The whole dictionary
        /// is replaced when the string changes, so readers never see a half-built one.
        /// </summary>
        ConcurrentDictionary<string,int> m_PermsDic = new ConcurrentDictionary<string,int>();
        private System.String PermissionsString = "";

        /// <summary>
        /// Applies one core info element: m2k provider flags, hub and upgrade state, a token wait,
        /// permissions, change times that trigger cache resets and user notices, hist db settings
        /// and db update times.
        /// </summary>
        private void SetCoreInfo(XElement elm)
        {
            if (elm == null)
            {
                return;
            }

            //m2k data
            bool isOn = false;
            // Defaults used when the core info has no m2k provider.
            string connectionmode = "thub_tcp";
            string tcpserver = "";
            XElement m2k = elm.XPathSelectElement("./Providers/m2k");
            if (m2k != null)
            {
                M2KEnabled = true;
                var dc = m2k.Attribute(XName.Get("M2kDataConnected"));
                if (dc != null)
                {
                    bool.TryParse(dc.Value, out isOn);
                }
                dc = m2k.Attribute(XName.Get("M2kConnectionMode"));
                if (dc != null)
                {
                    connectionmode = dc.Value;
                }
                dc = m2k.Attribute(XName.Get("M2kTcpServer"));
                if (dc != null)
                {
                    tcpserver = dc.Value;
                }
            }
            else
            {
                M2KEnabled = false;
            }
            IsM2kDataConnected = isOn;
            M2KConnectionMode = connectionmode;
            M2KTcpServe = tcpserver;

            Core1Connection = GetCore1Mode(elm);
            IsCore0 = IsMyCore0(elm);

            var upg = elm.Element(XName.Get("Upgrade"));
            if (upg != null)
            {
                var ou = upg.Attribute(XName.Get("OnUpgrade"));
                bool on = false;
                if (Boolean.TryParse(ou.Value, out on))
                {
                    IsCoreUpgrading = on;
                }
            }
            var cs = elm.Element(XName.Get("ConnectionSession"));
            if (cs != null)
            {
                var wf = cs.Attribute(XName.Get("WaitingForToken"));
                bool b = false;
                if (!Boolean.TryParse(wf.Value, out b))
                {
                    b = false;
                }
                // The core waits for a new token; dropping the token makes the next rebuild fetch
                // a fresh one.
                if (b)
                {
                    Logger.WriteInfo("SetCoreInfo - core is WaitingForToken - restarting connection to get new token");
                    this.m_LoginToken = null;
                    m_NeedReinit = true;
                }
                var p = cs.Attribute(XName.Get("Permissions"));
                string perms = "";
                if (p != null)
                {
                    perms = p.Value;
                }
                // Parsed again only when the string changes, so polls with the same string keep
                // the same dictionary.
                if (perms != null && perms != PermissionsString)
                {
                    PermissionsString = perms;
                    m_PermsDic = ParsePerms(PermissionsString);
                }
            }
            var hierc = GetLastUpdate(elm, "hier", "HierarchyChanged");
            // A first seen time is only stored; a later different time triggers
            // OnHierarchyChanged. The accounts and permissions times below follow the same rule.
            if (m_LastHierChanged == DateTime.MinValue)
            {
                m_LastHierChanged = hierc;
            }
            else if (m_LastHierChanged != hierc)
            {
                m_LastHierChanged = hierc;
                OnHierarchyChanged();
            }

            var providersNode = elm.Element(XName.Get("Providers"));
            var udfc = GetLastUpdate(providersNode, "userformula", "LoadedAt");
            // Unlike the other change times, any difference, including the first non-MinValue
            // time, resets the fields cache.
            if (m_LastUdfChanged != udfc)
            {
                m_LastUdfChanged = udfc;
                ResetFieldsCache();
            }

            var accountc = GetLastUpdate(providersNode,"Account","Update");
            if (m_LastAccountsChanged == DateTime.MinValue)
            {
                m_LastAccountsChanged = accountc;
            }
            else if (m_LastAccountsChanged != accountc)
            {
                m_LastAccountsChanged = accountc;
                OnAccountsChanged();
            }

            var permsc = GetLastUpdate(elm, "perms", "LastChanged");
            if (m_LastPermsChanged == DateTime.MinValue)
            {
                m_LastPermsChanged = permsc;
            }
            else if (m_LastPermsChanged != permsc)
            {
                m_LastPermsChanged = permsc;
                OnPermissionsChanged();
            }

            //LANRALIN hist data
            XElement ocHist = elm.Element(XName.Get("LanralinHist"));
            if (ocHist != null)
            {
                var CT = ocHist.Attribute(XName.Get("Connectiontype"));
                LanralinHistDbType = "";
                if (CT != null)
                {
                    LanralinHistDbType = CT.Value;
                }
                IsNetLanralinHistDb = false;

                var Net = ocHist.Attribute(XName.Get("UseNetConnection"));
                if (Net !=null)
                {
                    bool b;
                    if (!Boolean.TryParse(Net.Value, out b))
                    {
                        b = false;
                    }
                    IsNetLanralinHistDb = b;
                }
            }

            // up core
            XElement upconn = elm.Element(XName.Get("HubClient"));
            if (upconn != null)
            {
                // Keeps null when the HubClient element has no UpCoreName attribute.
                UpCoreName = upconn.Attribute(XName.Get("UpCoreName"))?.Value;
            }

            SetDbsUpdates(elm);
        }

        /// <summary>
        /// LanralinHist is read from attribute UpdateDate, aocday and aocmain from UpdateTime.
        /// Missing or unparsable values are ignored.
        /// </summary>
        private void SetDbsUpdates(XElement elm)
        {
            foreach(var db in new string[] {"LanralinHist","aocday","aocmain"})
            {
                var d = elm.Element(XName.Get(db));
                if (d != null)
                {
                    var s = "UpdateTime";
                    if (db == "LanralinHist")
                    {
                        s = "UpdateDate";
                    }
                    var a = d.Attribute(XName.Get(s));
                    DateTime dtLast;
                    if (a != null && a.Value != null && DateTimeParser.TryParseExact(a.Value, out dtLast))
                    {
                        SetLastDbUpdate(db, dtLast);
                    }
                }
            }
        }

        Dictionary<string, DateTime> m_LastDbUpdated = new Dictionary<string, DateTime>();

        /// <summary>
        /// A first or changed aocmain time resets the items cache; the other dbs only record their
        /// time.
        /// </summary>
        private void SetLastDbUpdate(string db,DateTime dt)
        {
            DateTime last;
            if (!m_LastDbUpdated.TryGetValue(db, out last) || dt != last)
            {
                if (db == "aocmain")
                {
                    // hierarchy changed
                    ResetItemsCache();
                }
            }
            m_LastDbUpdated[db] = dt;
        }

        /// <summary>
        /// True only when the HubMode attribute equals "Server".
        /// </summary>
        private bool IsMyCore0(XElement elm)
        {
            if (elm == null)
            {
                return false;
            }
            var a = elm.Attribute(XName.Get("HubMode"));
            if (a == null)
            {
                return false;
            }
            return a.Value == "Server";
        }

        /// <summary>
        /// Last seen change times. MinValue means "not seen yet", so the first value is stored
        /// without a notice.
        /// </summary>
        DateTime m_LastHierChanged = DateTime.MinValue;
        DateTime m_LastUdfChanged = DateTime.MinValue;
        DateTime m_LastAccountsChanged = DateTime.MinValue;
        DateTime m_LastPermsChanged = DateTime.MinValue;

        /// <summary>
        /// Drops all info caches and pending symbol lists, then calls OnPermissions for each user
        /// in a copy taken under the lock.
        /// </summary>
        private void OnPermissionsChanged()
        {
            ClearAllCache();
            ICoreClientBase[] users = null;
            lock (m_CoreUsers)
            {
                users = new ICoreClientBase[m_CoreUsers.Count];
                m_CoreUsers.CopyTo(users);
            }
            foreach (ICoreClientBase user in users)
            {
                user.OnPermissions();
            }
        }

        /// <summary>
        /// get core1 last connection
        /// </summary>
        /// <param name="elm"></param>
        /// <returns></returns>
        private string GetCore1Mode(XElement elm)
        {
            if (elm == null)
            {
                return null;
            }

            var snap = elm.Attribute(XName.Get("Snapshot"));
            if (snap != null && !string.IsNullOrEmpty(snap.Value))
            {
                return "snapshot";
            }

            var hc = elm.Element(XName.Get("HubClient"));
            if (hc == null)
            {
                // no hubclient connection
                return null;
            }

            var attr = hc.Attribute(XName.Get("Status"));
            if (attr == null || attr.Value == null)
            {
                return "error";
            }
            if (attr.Value == (rx_i)"^!error!")
            {
                return rx.Post;
            }
            return "ok";
        }

        public bool IsNetLanralinHistDb
        {
            get;
            private set;
        }

        public string LanralinHistDbType
        {
            get;
            private set;
        }

        /// <summary>
        /// Clusters waiting for a core id. The update thread takes them under SyncObject.
        /// </summary>
        Queue<ClientCluster> m_ClustersToRefreshQueue = new Queue<ClientCluster>();

        /// <summary>
        /// Registered clusters. The set also serves as SyncObject, the lock for all cluster state.
        /// </summary>
        HashSet<ClientCluster> m_Clusters = new HashSet<ClientCluster>();

        /// <summary>
        /// Owner-to-cluster map; it is used to refuse a second cluster for the same owner.
        /// </summary>
        Dictionary<object, ClientCluster> m_Owners = new Dictionary<object, ClientCluster>();

        /// <summary>
        /// Core ids of unregistered clusters. The update thread sends a delete for each one on its
        /// next pass.
        /// </summary>
        HashSet<string> m_ClustersToRemove = new HashSet<string>();

        /// <summary>
        /// Wakes DoClusterUpdates early; RefreshCluster, RefreshAllClusters and
        /// ForceClustersUpdatesNow set it.
        /// </summary>
        AutoResetEvent ClustersUpdatesEvent = new AutoResetEvent(false);

        DateTime m_LastUpdStatsReset = DateTime.Now;

        /// <summary>
        /// Earliest time of the next cluster poll; ForceClustersUpdatesNow sets it to now.
        /// </summary>
        DateTime m_NextClustersUpdate = DateTime.MinValue;

        /// <summary>
        /// Poll period in ms, 200 by default. Initialize replaces it with updInterval.
        /// </summary>
        int UpdatesInterval = 200;

        /// <summary>
        /// The queue is emptied first, so no cluster is queued twice. Every registered cluster then
        /// gets a fresh placeholder id and is queued, and the update thread is woken.
        /// </summary>
        public void RefreshAllClusters()
        {
            lock (SyncObject)
            {
                m_ClustersToRefreshQueue.Clear();
                foreach (ClientCluster cluster in m_Clusters)
                {
                    cluster.ClusterId = GetNoClusterId();
                    m_ClustersToRefreshQueue.Enqueue(cluster);
                }
                ClustersUpdatesEvent.Set();
            }
        }

        /// <summary>
        /// Moves every cached symbol into the to-cache set, swaps in empty caches and reloads them
        /// with one multi request. The name cache is emptied too.
        /// </summary>
        private void ResetItemsCache()
        {
            if (m_CachedItems!=null)
            {
                foreach (var key in m_CachedItems.Keys)
                {
                    if (!String.IsNullOrEmpty(key) && !m_ItemsToCache.Contains(key))
                    {
                        m_ItemsToCache.Add(key);
                    }
                }
            }
            m_CachedItems = new ConcurrentDictionary<string, ItemInfo>(StringComparer.OrdinalIgnoreCase);
            m_ItemNamesCache = new ConcurrentDictionary<string, string>();
            InitItemsCache();
        }

        /// <summary>
        /// Same as ResetItemsCache, for fields. The old dictionary is locked while its keys are
        /// copied.
        /// </summary>
        private void ResetFieldsCache()
        {
           if (m_CachedFields!=null)
           {
               lock (m_CachedFields)
               {
                   foreach (var key in m_CachedFields.Keys)
                   {
                       if (!String.IsNullOrEmpty(key) && !m_FieldsToCache.Contains(key))
                       {
                           m_FieldsToCache.Add(key);
                       }
                   }
               }
           }
            m_CachedFields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
            InitFieldsCache();
        }

        /// <summary>
        /// Unlike the Reset methods, this also forgets the symbols, so nothing is loaded again
        /// until infos are asked for.
        /// </summary>
        public void ClearAllCache()
        {
            m_FieldsToCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            m_CachedFields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);

            m_ItemsToCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            m_CachedItems = new ConcurrentDictionary<string, ItemInfo>(StringComparer.OrdinalIgnoreCase);

            m_ItemNamesCache = new ConcurrentDictionary<string, string>();

            m_AccountNamesCache.Clear();
        }

        /// <summary>
        /// Makes each cluster parse its query again and collects the owners of enabled clusters. A
        /// cluster whose parse throws is logged and skipped.
        /// </summary>
        private HashSet<IClusterUser> ReparseAllClusters()
        {
            var ret=new HashSet<IClusterUser>();
            lock (SyncObject)
            {
                foreach (ClientCluster cluster in m_Clusters)
                {
                    cluster.Query = null; // for reparse
                    try
                    {
                        cluster.Parse(cluster.Query);
                    }
                    catch (Exception e)
                    {
                        AceLogger.WriteException(e, "failed to reparse cluster");
                        continue;
                    }
                    if (cluster.Enabled)
                    {
                        var o = cluster.Owner;
                        if (o != null)
                        {
                            ret.Add(o);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// response to core hierarchy changes
        /// </summary>
        public void OnHierarchyChanged()
        {
            if (m_ConnectionStatus == ConnectionStatus.Online)
            {
                ResetItemsCache();
            }
            m_BaseAssetsChains.Clear();
            var filterers = ReparseAllClusters();
            RefreshAllClusters();
            foreach(var f in filterers)
            {
                f.OnHierarchyChanged();
            }
        }

        /// <summary>
        /// Empties the account name cache and calls OnAccountName(null) once for each distinct
        /// owner of an enabled cluster.
        /// </summary>
        private void OnAccountsChanged()
        {
            m_AccountNamesCache.Clear();
            HashSet<IClusterUser> toNotify = new HashSet<IClusterUser>();
            foreach (ClientCluster cluster in m_Clusters)
            {
                if (cluster.Enabled)
                {
                    var o = cluster.Owner;
                    if (o != null)
                    {
                        toNotify.Add(o);
                    }
                }
            }
            foreach(var not in toNotify)
            {
                not.OnAccountName(null);
            }
        }

        /// <summary>
        /// Sets the core version to Major plus Minor/10000 and reads the RT http port. An Http
        /// value of "none" sets the port to -1. A value that Uri cannot parse is logged and leaves
        /// the port unchanged.
        /// </summary>
        private void SetConnectedCoreInfo(XElement elm)
        {
            if (elm == null)
            {
                return;
            }
            var ver = elm.Attribute(XName.Get("Version"));
            if (ver != null && !string.IsNullOrEmpty(ver.Value))
            {
                var fver = new Version(ver.Value);
                this.m_CoreVersion = fver.Major + fver.Minor / 10000.0;
            }

            var svcs = elm.Element(XName.Get("Services"));
            if (svcs == null)
            {
                return;
            }
            var rts = svcs.Element(XName.Get("LanralinRT"));
            if (rts == null)
            {
                return;
            }
            var http = rts.Attribute(XName.Get("Http"));
            if (http == null)
            {
                return;
            }
            if (http.Value == "none")
            {
                m_CoreHttpPort = -1;
                return;
            }
            try
            {
                Uri uri = new Uri(http.Value + (rx)"[*+]" / "localhost");
                m_CoreHttpPort = uri.Port;
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
            }
        }

        /// <summary>
        /// loop to update core info and core status once in a while.
        /// if core is not online, nothing is done.
        /// every round, send the core info to all registered core info users.
        /// </summary>
        void DoCoreInfoUpdate()
        {
            if (DEBUG)
            {
                int delay = 5000;
                Logger.WriteVerbose("CoreClient.DoCoreInfoUpdate called. waiting {0}ms",delay);
                Thread.Sleep(delay);
                Logger.WriteVerbose("CoreClient.DoCoreInfoUpdate starting");
            }
            var infousers = new List<ICoreInfoUser>();
            while (true)
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    bool hasUsers;
                    lock (m_CoreUsers)
                    {
                        hasUsers = m_CoreUsers.Count > 0;
                        if (hasUsers)
                        {
                            // enumerate items that needs core status
                            infousers.Clear();
                            foreach (var user in m_CoreUsers)
                            {
                                var iu = user as ICoreInfoUser;
                                if (iu != null)
                                {
                                    infousers.Add(iu);
                                }
                            }
                        }
                    }
                    if (hasUsers)
                    {
                        // get status from core
                        var status = GetCoreStatusExt(false);
                        if (status != null)
                        {
                            SetCoreStatusExt(status);
                        }
                        var coreinfo = GetCoreInfo();
                        if (coreinfo == null)
                        {
                            IsM2kDataConnected = false;
                            Core1Connection = null;
                        }
                        else
                        {
                            SetCoreInfo(coreinfo);
                            // send core status to all simple users
                            foreach (var iu in infousers)
                            {
                                iu.ProcessResult(coreinfo);
                            }
                            // The hub is waiting for a token; a rebuild fetches a new one from the
                            // dealer.
                            if (Core1Connection == "wait for token")
                            {
                                Logger.WriteInfo("CoreClient.DoCoreInfoUpdate status is {0} - reiniting connection to get new token",Core1Connection);
                                SetNeedReinit();
                            }
                        }
                    }
                }
                Thread.Sleep(IsLocalCore() ? 3000 : 10000);
            }
        }

        /// <summary>
        /// The sid argument is ignored; the client's own SessionId is used.
        /// </summary>
        public object GetData(string sid,Item item,Field field,Context context=null)
        {
            return GetData(item, field, context);
        }

        public object GetData(string sid,string item,string field,string context=null)
        {
            return GetData(item, field, context);
        }

        /// <summary>
        /// gets data from core 
        /// </summary>
        /// <param name="item"></param>
        /// <param name="field"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public object GetData(Item item, Field field, Context context=null)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetData","RT");
            }
            if (item == null || field == null)
            {
                throw new AceException("GetData() - null param");
            }
            if (context == null)
            {
                context = new Context("");
            }
            return GetData(item.Symbol, field.FullSymbol, context.Symbol);
        }

        /// <summary>
        /// Returns NoCommErr when not Online or after a communication or timeout failure, so
        /// callers check for an error string rather than an exception.
        /// </summary>
        public object GetData(string item, string field, string context = null)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetData(str)", "RT");
            }
            object data = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    data = m_LanralinRT.GetData( SessionId, item, field, context);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return data;
        }

        /// <summary>
        /// updates data in core 
        /// </summary>
        /// <param name="item"></param>
        /// <param name="field"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public string UpdateData(string item, string field, string context,string value)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("UpdateData", "RT");
            }
            string res = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    res = m_LanralinRT.UpdateData(SessionId, item, field, context, value);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return res;
        }

        /// <summary>
        /// get fields list from core
        /// </summary>
        /// <returns>list of full symbols as FieldList</returns>
        public FieldList GetAllFields()
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetAllFields", "RT");
            }
            string[] fds = new string[0];
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    fds = m_LanralinRT.GetAllFields(SessionId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            FieldList lst = new FieldList();
            foreach (var f in fds)
            {
                lst.Add(new Field(f));
            }
            return lst;
        }

        /// <summary>
        /// Caption for placeholder infos; the text differs between not yet Online and a failure
        /// while Online.
        /// </summary>
        private string GetErrorCaption()
        {
            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                return "מתעדכן";
            }
            return "שגיאה";
        }
        
        /// <summary>
        /// gets info about a field from core or cache
        /// </summary>
        /// <param name="field"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public FieldInfo GetFieldInfo(string field,string userId="")
        {
            if (!String.IsNullOrEmpty(userId))
            {
                throw new AceException("bad user {0} in coreclient.GetFieldInfo()",userId);
            }
            FieldInfo ret;

            lock (m_CachedFields)
            {
                if (m_CachedFields.TryGetValue(field, out ret))
                {
                    return new FieldInfo(ret);
                }
            }

            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetFieldInfo","RT");
            }
            ret = new FieldInfo(field, GetErrorCaption());

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    var fi = m_LanralinRT.GetFieldInfo( SessionId, field);
                    if (fi != null)
                    {
                        lock (m_CachedFields)
                        {
                            m_CachedFields[field] = fi;
                        }
                        ret = fi;
                    }
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return new FieldInfo(ret);
        }

        /// <summary>
        /// Keys ignore case. The dictionary is locked for access and replaced whole by
        /// ResetFieldsCache and ClearAllCache.
        /// </summary>
        private Dictionary<string, FieldInfo> m_CachedFields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Field symbols to load on the next cache reset, such as a reconnect. Keys ignore case.
        /// </summary>
        HashSet<string> m_FieldsToCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// set a list of fields symbols to get info into the cache
        /// (during next GetInfoFields /e.g. reconnection/)
        /// </summary>
        /// <param name="fields"></param>
        public void SetFieldsToCache(IEnumerable<string> fields)
        {
            foreach (var field in fields)
            {
                lock (m_FieldsToCache)
                {
                    if (!m_FieldsToCache.Contains(field))
                    {
                        m_FieldsToCache.Add(field);
                    }
                }
            }
        }

        /// <summary>
        /// returns a list of all field symbols in the two caches
        /// (current, and list for initial caching)
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetCachedFields()
        {
            HashSet<string> ret = new HashSet<string>();
            lock (m_CachedFields)
            {
                foreach (var key in m_CachedFields.Keys)
                {
                    if (!ret.Contains(key))
                    {
                        ret.Add(key);
                    }
                }
            }
            lock (m_FieldsToCache)
            {
                foreach (var key in m_FieldsToCache)
                {
                    if (!ret.Contains(key))
                    {
                        ret.Add(key);
                    }
                }
            }
            return ret;
        }
        
        /// <summary>
        /// get all info about fields known in the system and cache it
        /// </summary>
        private void InitFieldsCache()
        {
            if (InitFieldsCache(m_FieldsToCache))
            {
                lock (m_FieldsToCache)
                {
                    m_FieldsToCache.Clear();
                }
            }
        }

        /// <summary>
        /// get all info about fields known in the system and cache it
        /// </summary>
        private bool InitFieldsCache(IEnumerable<string> fieldSymbols)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("InitFieldsCache", "RT");
            }

            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                AceLogger.WriteError("InitFieldsCache called when not connected");
                return false;
            }

            if (!IsRequiredVersion(2.52))
            {
                AceLogger.WriteError("InitFieldsCache - multi FieldInfo not supported by core ver {0}", CoreVersion);
                return false;
            }
            try
            {
                var fds = fieldSymbols.ToArray();
                // Keeps the last MaxSymbolsCacheCount symbols: 1500 symbols copy indexes 500 to
                // 1499.
                if (fds.Length > MaxSymbolsCacheCount)
                {
                    Logger.WriteWarning("InitFieldsCache - too many fields ({0}). Setting only {1} fields", fds.Length, MaxSymbolsCacheCount);
                    fds = new string[MaxSymbolsCacheCount];
                    fieldSymbols.ToList().CopyTo(fieldSymbols.Count() - MaxSymbolsCacheCount, fds, 0, MaxSymbolsCacheCount);
                }
                MultiSymbolRequest mre = new MultiSymbolRequest();
                mre.Symbols = fds;

                var multifi = m_LanralinRT.GetMultiFieldInfo(SessionId, mre);
            
                foreach (var fi in multifi)
                {
                    // Answers without a symbol are skipped; the others are keyed by FullSymbol.
                    if (!string.IsNullOrEmpty(fi.Symbol))
                    {
                        lock (m_CachedFields)
                        {
                            m_CachedFields[fi.FullSymbol] = fi;
                        }
                    }
                }
             }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// get a list of fields that can be displyed for a given field
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns></returns>
        public FieldChain GetFieldChain(string symbol)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetFieldChain", "RT");
            }
            FieldChain ret = new FieldChain(symbol, GetErrorCaption());

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetFieldChain(SessionId, symbol);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// search fields by pattern
        /// </summary>
        /// <param name="searchPattern"></param>
        /// <param name="fieldSearchOption"></param>
        /// <returns></returns>
        public FieldInfo[] SearchField(string searchPattern, FieldSearchOptions fieldSearchOption)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SearchField", "RT");
            }
            FieldInfo[] ret = new FieldInfo[0];

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.SearchField(SessionId, searchPattern, fieldSearchOption);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Only a ClientCluster carries a core id; any other Cluster gets an empty array.
        /// </summary>
        public FieldInfo[] GetClusterColumns(Cluster cluster)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetClusterColumns", "RT");
            }
            ClientCluster ccluster = cluster as ClientCluster;
            if (ccluster == null)
            {
                return new FieldInfo[0];
            }

            FieldInfo[] ret = new FieldInfo[0];

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetClusterColumns(SessionId, ccluster.ClusterId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        // key is item symbol
        private ConcurrentDictionary<string, ItemInfo> m_CachedItems = new ConcurrentDictionary<string, ItemInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// gets info about an item from core
        /// </summary>
        /// <param name="item"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public ItemInfo GetItemInfo(string item,string userId="")
        {
            if (!String.IsNullOrEmpty(userId))
            {
                throw new AceException("bad user {0} in coreClient.GetItemInfo()", userId);
            }
            ItemInfo ret;
            if (m_CachedItems.TryGetValue(item, out ret))
            {
                return new ItemInfo(ret);
            }

            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetItemInfo","RT");
            }
            
            ret = new ItemInfo(item, GetErrorCaption());

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    var conninfo = m_LanralinRT.GetItemInfo(SessionId, item);
                    if (conninfo!=null && !String.IsNullOrEmpty(conninfo.Symbol) && !String.IsNullOrEmpty(conninfo.Name))
                    {
                        m_CachedItems[item] = conninfo;
                    }
                    ret = conninfo;
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return new ItemInfo(ret);
        }

        /// <summary>
        /// Item symbols to load on the next reset; keys ignore case.
        /// </summary>
        HashSet<string> m_ItemsToCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// set a list of items symbols to get info into the cache
        /// (during next GetInfoItems /e.g. reconnection/)
        /// </summary>
        /// <param name="items"></param>
        public void SetItemsToCache(IEnumerable<string> items)
        {
            foreach (var item in items)
            {
                lock (m_ItemsToCache)
                {
                    if (!m_ItemsToCache.Contains(item))
                    {
                        m_ItemsToCache.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// returns a list of all item symbols in the two caches
        /// (current, and list for initial caching)
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetCachedItems()
        {
            HashSet<string> ret = new HashSet<string>();
            foreach (var key in m_CachedItems.Keys)
            {
                if (!ret.Contains(key))
                {
                    ret.Add(key);
                }
            }
            lock (m_ItemsToCache)
            {
                foreach (var key in m_ItemsToCache)
                {
                    if (!ret.Contains(key))
                    {
                        ret.Add(key);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// gets info about all items from core and caches info
        /// </summary>
        private void InitItemsCache()
        {
            if (InitItemsCache(m_ItemsToCache))
            {
                lock (m_ItemsToCache)
                {
                    m_ItemsToCache.Clear();
                }
            }
        }

        /// <summary>
        /// Does not test for Online; SetConnected runs it before the state is set. Only answers
        /// with both a symbol and a name are cached.
        /// </summary>
        private bool InitItemsCache(IEnumerable<string> itemSymbols)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("InitItemsCache", "RT");
            }
            if (!IsRequiredVersion(2.52)) //ver 2.52 and up for get multi items
            {
                AceLogger.WriteError("InitItemsCache - multi itemInfo not supported by core ver {0}", CoreVersion);
                return false;
            }
            try
            {
                var itms = itemSymbols.ToArray();
                if (itms.Length > MaxSymbolsCacheCount)
                {
                    Logger.WriteWarning("InitItemsCache - too many items ({0}). Setting only {1} items",itms.Length,MaxSymbolsCacheCount);
                    itms = new string[MaxSymbolsCacheCount];
                    itemSymbols.ToList().CopyTo(itemSymbols.Count() - MaxSymbolsCacheCount, itms, 0, MaxSymbolsCacheCount);
                }
                MultiSymbolRequest mre = new MultiSymbolRequest();
                mre.Symbols = itms;

                var multii = m_LanralinRT.GetMultiItemInfo(SessionId, mre);
                foreach (var ci in multii)
                {
                    if (!string.IsNullOrEmpty(ci.Symbol) && !String.IsNullOrEmpty(ci.Name))
                    {
                        m_CachedItems[ci.Symbol] = ci;
                    }
                }
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Filled only through SetItemNameCache; a miss falls back to GetItemInfo and its own
        /// cache.
        /// </summary>
        private ConcurrentDictionary<string, string> m_ItemNamesCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// returns the name (long name) of an item.
        /// uses an internal cache
        /// </summary>
        /// <param name="item">item to get name for</param>
        /// <returns>name or null if not available</returns>
        public string GetItemName(Item item)
        {
            if (item == null)
            {
                return null;
            }
            return GetItemName(item.Symbol);
        }

        /// <summary>
        /// Null or empty input is returned as it is. On a miss the name comes from GetItemInfo and
        /// is not added to this cache.
        /// </summary>
        public string GetItemName(string item)
        {
            if (string.IsNullOrEmpty(item))
            {
                return item;
            }

            string ret;

            if (m_ItemNamesCache.TryGetValue(item, out ret))
            {
                return ret;
            }

            var ii = GetItemInfo(item);

            if (ii != null)
            {
                return ii.Name;
            }
            return null;
        }

        public void SetItemNameCache(string item, string name)
        {
            m_ItemNamesCache[item] = name;
        }

        /// <summary>
        /// get an item from core. item is created but not assigned to cluster
        /// (so no data comes)
        /// </summary>
        /// <param name="symbol">symbol of item</param>
        /// <returns>info about item or symbol, name==error</returns>
        public Item GetItem(string symbol)
        {
            return new Item(symbol);
        }

        /// <summary>
        /// create a filed from core.
        /// </summary>
        /// <param name="symbol">symbol of field</param>
        /// <returns>info about field or symbol, name==error</returns>
        public Field GetField(string symbol)
        {
            return new Field(symbol);
        }

        /// <summary>
        /// gets a chain node from core.
        /// </summary>
        /// <param name="symbol">symbol of chain</param>
        /// <returns>info about chain or symbol, name==error</returns>
        public ChainNode GetChain(string symbol)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetChain","RT");
            }
            ChainNode ret = new ChainNode(symbol, "שגיאה");
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetChain(SessionId, symbol);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// gets user info about layout, formulas or alerts for a
        /// given item. ret value is xml with format <CoreObjMetadata><Filenames><Item>...
        /// the filename are stored at core and are in GetSymbolReplaceable() format.
        /// to open all those, a client is expected to call AceBase.LoadLayoutFile()
        /// </summary>
        /// <param name="kind">layouts/formulas/alerts</param>
        /// <param name="symbol">item symbol or specific/global i/icon</param>
        /// <param name="actionType">load/save</param>
        /// <returns>metadata as xml element, contains error if fail</returns>
        public XElement GetUserMetadata(string kind, string symbol, UserActionType actionType)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetUserObjMetadata", "RT");
            }
            XElement ret=new XElement(XName.Get("Error"), "No Connection");

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetUserMetadata(SessionId, kind, symbol, actionType);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// saves user metadata about layouts to core.
        /// </summary>
        /// <param name="kind">layouts/alerts/formulas</param>
        /// <param name="metadata">xml in GetUserObjMetadata() format</param>
        public string SetUserMetadata(string kind,UserActionType action,string metadata)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SetUserObjMetadata", "RT");
            }
            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.SetUserMetadata(SessionId, kind, action, metadata);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Calls GetStatus every minute while Online to keep the spread session alive. Cores older
        /// than 3.15 are skipped, errors are swallowed, and the finally block always rearms the
        /// timer.
        /// </summary>
        private void KeepSpreadAlive(object state)
        {
            m_SpreadTimer.Change(-1, -1);
            try
            {
                if (!IsRequiredVersion(3.15))
                {
                    return; //ver 3.15 and up for live process
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    var status = m_Spread.GetStatus(SessionId); // keep alive
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_SpreadTimer.Change(60000, -1);
            }
        }

        /// <summary>
        /// Called by the spread helper. Returns null when not Online or when the core is older than
        /// 2.11, and rethrows any call failure after logging it.
        /// </summary>
        internal string[] GetSpreadSheetDataInternal(SpreadFuncInfo[] funcs)
        {
            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                return null;
            }
            if (m_Spread == null)
            {
                throw new NoServiceException("GetSpreadSheetDataInternal", "Spread");
            }
            if (!IsRequiredVersion(2.11))
            {
                return null; // ver 2.11 and up for MultiSpread
            }
            try
            {
                return m_Spread.RtdList(SessionId, funcs);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
        }

        /// <summary>
        /// "#N/A" while not Online; otherwise the helper serves the value, from its batch.
        /// </summary>
        public object GetSpreadSheetData(string func, string cellContext, string[] args)
        {
            if (m_Spread == null)
            {
                throw new NoServiceException("GetSpreadSheetData", "Spread");
            }
            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                return "#N/A";
            }
            return m_SpreadHelper.GetData(func, cellContext, args);
        }

        /// <summary>
        /// Wakes the helper's fetch at once; does nothing while not Online.
        /// </summary>
        public void ForceGettingSpreadDataNow()
        {
            if (m_Spread == null)
            {
                throw new NoServiceException("ForceGettingSpreadDataNow", "Spread");
            }
            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                return;
            }
            m_SpreadHelper.WakeupGettingData();
        }
        
        /// <summary>
        /// Empty array for cores older than 2.03, when not Online, or on a logged failure.
        /// </summary>
        public ItemInfo[] GetRelatedItems(string item)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetRelatedItems", "RT");
            }

            ItemInfo[] ret = new ItemInfo[0];

            if (!IsRequiredVersion(2.03))
            {
                return ret; // ver 2.03 or up for get related items
            }

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetRelatedItems(SessionId, item);
                }
            }
            catch (ActionNotSupportedException e)
            {
                AceLogger.WriteException(e);
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// how many times a cluster was built in core
        /// </summary>
        public int ClusterRefreshCount
        {
            get;
            private set;
        }

        /// <summary>
        /// how many cluster updates were gotten from core
        /// </summary>
        public int ClusterUpdCount
        {
            get;
            private set;
        }
        
        /// <summary>
        /// ow many clusters are active
        /// </summary>
        public int ActiveClustersCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Counter for placeholder ids; it only grows while the process runs.
        /// </summary>
        long m_NoClusterCount = 0;

        /// <summary>
        /// retuerns a id for a cluster that was not yet prepared in core
        /// </summary>
        /// <returns>id to use</returns>
        internal string GetNoClusterId()
        {
            string ret;
            lock (SyncObject)
            {
                ret = "nocluster" + (m_NoClusterCount++);
            }
            return ret;
        }

        /// <summary>
        /// create a cluster and register this core client
        /// </summary>
        /// <param name="cluster">cluster query</param>
        /// <param name="user">owner. can be a cell, a datacell.</param>
        /// <returns>an id for the cluster</returns>
        public ClientCluster CreateCluster(string cluster, IClusterUser user)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("CreateCluster", "RT");
            }
            ClientCluster ret = new ClientCluster(GetNoClusterId(), this, user);
            ret.Query = cluster;
            RefreshCluster(ret);
            return ret;
        }

        /// <summary>
        /// get a new real cluster for a cluster (a new query was sent)
        /// </summary>
        /// <param name="cluster"></param>
        internal void RefreshCluster(ClientCluster cluster)
        {
            lock (SyncObject)
            {
                if (!m_ClustersToRefreshQueue.Contains(cluster))
                {
                    m_ClustersToRefreshQueue.Enqueue(cluster);
                    ClustersUpdatesEvent.Set();
                }
            }
        }

        /// <summary>
        /// check if a cluster is available
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private bool ClusterIdExists(string s)
        {
            lock (SyncObject)
            {
                return m_Clusters.FirstOrDefault(x => x.ClusterId == s) != null;
            }
        }

        /// <summary>
        /// The cluster set itself is the lock for all cluster collections and the placeholder
        /// counter.
        /// </summary>
        public object SyncObject
        {
            get { return m_Clusters; }
        }

        /// <summary>
        /// register a prepared cluster in this core client
        /// </summary>
        public void RegisterCluster(ClientCluster cluster, bool ignoreDupException = false)
        {
            lock (SyncObject)
            {
                if (cluster.Owner != null && m_Owners.ContainsKey(cluster.Owner))
                {
                    if (ignoreDupException || m_Owners[cluster.Owner]==cluster)
                    {
                        m_Clusters.Add(cluster);
                        return;
                    }
                    AceLogger.WriteError("!!!Trying to insert duplicate owner!!! for {0} new: {1}", m_Owners[cluster.Owner],cluster);
                    System.Diagnostics.Debugger.Break();
                    return;
                }
                m_Clusters.Add(cluster);
                if (cluster.Owner != null)
                {
                    m_Owners.Add(cluster.Owner, cluster);
                }
            }
        }

        /// <summary>
        /// unregister a cluster from this core client.
        /// </summary>
        public bool UnRegisterCluster(ClientCluster cluster)
        {
            lock (SyncObject)
            {
                if (m_Clusters.Contains(cluster))
                {
                    m_ClustersToRemove.Add(cluster.ClusterId);
                    m_Clusters.Remove(cluster);
                    if (cluster.Owner != null)
                    {
                        m_Owners.Remove(cluster.Owner);
                    }
                    cluster.Destroy();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// get one update from core.
        /// if cluster id is dead in core, null is returned
        /// </summary>
        /// <param name="clusterId"></param>
        /// <returns></returns>
        internal CellArrayResponse GetClusterUpdatesInternal(string clusterId, int rowStart, int rowEnd,
            int colStart, int colEnd)
        {
            CellArrayResponse ret = new CellArrayResponse();
            ret.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT2.GetClusterUpdates(SessionId, clusterId, rowStart, rowEnd, colStart, colEnd);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }

            ClusterUpdCount++;

            return ret;
        }

        /// <summary>
        /// call core to get multi cluster updates
        /// </summary>
        /// <param name="clusters"></param>
        /// <returns></returns>
        internal MultiClusterResponse GetMultiClusterUpdatesInternal(List<ClusterRequest> clusters)
        {
            MultiClusterResponse ret = new MultiClusterResponse();
            ret.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    MultiClusterRequest req = new MultiClusterRequest(clusters);
                    ret = m_LanralinRT2.GetMultiClustersUpdates(SessionId, req);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }

            ClusterUpdCount += clusters.Count; 

            return ret;
        }

        /// <summary>
        /// Picks faster info polls and looser force throttles for a core on this machine.
        /// </summary>
        bool IsLocalCore()
        {
            return m_CoreUrl == (rx_i)"localhost";
        }

        DateTime m_PrevForceClusterUpdates = DateTime.MinValue;

        /// <summary>
        /// Throttled unless force is set: at most once a second for a remote core and once per 5 ms
        /// for a local one. It wakes the update thread and makes its next pass run at once.
        /// </summary>
        public void ForceClustersUpdatesNow(bool force=false)
        {
            if (!force)
            {
                if (!IsLocalCore())
                {
                    if (m_PrevForceClusterUpdates.AddSeconds(1) > DateTime.Now)
                    {
                        if (DEBUG)
                        {
                            Logger.WriteWarning("ForceClustersUpdatesNow - cant force in non local - too soon");
                        }
                        return;
                    }
                }
                else if (m_PrevForceClusterUpdates.AddMilliseconds(5) > DateTime.Now)
                {
                    if (DEBUG)
                    {
                        Logger.WriteWarning("ForceClustersUpdatesNow - cant force - too soon");
                    }
                    return;
                }
            }
            if (DEBUG)
            {
                Logger.WriteVerbose("ForceClustersUpdatesNow");
            }
            m_NextClustersUpdate = DateTime.Now;
            ClustersUpdatesEvent.Set();
            m_PrevForceClusterUpdates = DateTime.Now;
        }

        /// <summary>
        /// end updates - called usually on exit to ensure that the core updates task ends fast
        /// </summary>
        public void EndUpdates()
        {
            // Thread.Abort raises ThreadAbortException in each worker loop, ending it.
            if (m_ClusterUpdatesThread != null)
            {
                m_ClusterUpdatesThread.Abort();
            }
            if (m_CoreInfoThread != null)
            {
                m_CoreInfoThread.Abort();
            }
            if (m_LanralinHistDataThread!=null)
            {
                m_LanralinHistDataThread.Abort();
            }
            if (m_TradesThread != null)
            {
                m_TradesThread.Abort();
            }
        }

        /// <summary>
        /// loop to update clusters.
        /// if connection is not online or no clusters, waits for 10ms and retries.
        /// </summary>
        private void DoClusterUpdates()
        {
            if (DEBUG)
            {
                int delay = 500;
                Logger.WriteVerbose("CoreClient.DoClusterUpdates called. waiting {0}ms",delay);
                Thread.Sleep(delay);
                Logger.WriteVerbose("CoreClient.DoClusterUpdates starting");
            }
            while (true)
            {
                // main loop
                if (DEBUG && m_ConnectionStatus!=ConnectionStatus.Online)
                {
                    // Under DEBUG the loop idles while offline. Otherwise it still works the
                    // refresh queue, which GetIdForClusters refills when not Online.
                    ClustersUpdatesEvent.WaitOne(10);
                    continue;
                }
                List<ClientCluster> clustersNoId=null;
                lock (SyncObject)
                {
                    clustersNoId = GetClustersToRefresh();
                }
                if (clustersNoId!=null && clustersNoId.Count > 0)
                {
                    if (DEBUG)
                    {
                        Logger.WriteVerbose("DoClusterUpdates() - getting cluster id for {0} clusters",clustersNoId.Count);
                    }
                    try
                    {
                        // get cluster names of all clusterNoId
                        GetIdForClusters(clustersNoId);
                    }
                    catch (Exception e)
                    {
                        AceLogger.WriteException(e, "GetIdForClusters() threw an exception");
                        lock (SyncObject)
                        {
                            // restore the queue. failure of any request of it will requeue all of them
                            foreach (var cluster in clustersNoId)
                            {
                                // Only clusters not already queued again are put back.
                                if (!m_ClustersToRefreshQueue.Contains(cluster))
                                {
                                    m_ClustersToRefreshQueue.Enqueue(cluster);
                                }
                            }
                        }
                    }
                }
                // Waits in 10 ms steps until the next update time, unless ForceClustersUpdatesNow
                // or RefreshCluster sets the event.
                if (m_Clusters.Count == 0 || m_ConnectionStatus != ConnectionStatus.Online
                    || m_NextClustersUpdate>DateTime.Now)
                {
                    // no clusters or not connected
                    if (DEBUG && m_Clusters.Count>0)
                    {
                        Logger.WriteVerbose("DoClusterUpdates() - not getting updates because next = {0}",m_NextClustersUpdate);
                    }
                    ClustersUpdatesEvent.WaitOne(10);
                    continue;
                }

                // get a copy of all clusters
                var clusterArr = null as ClientCluster[];
                var clusterRemove = null as string[];

                lock (SyncObject)
                {
                    clusterArr = new ClientCluster[m_Clusters.Count];
                    m_Clusters.CopyTo(clusterArr);
                    clusterRemove = new string[m_ClustersToRemove.Count];
                    m_ClustersToRemove.CopyTo(clusterRemove);
                    // Removal ids are taken only once; a failed poll does not send them again.
                    m_ClustersToRemove.Clear();
                }
                DateTime now = DateTime.Now;
                var requestsList = new List<ClusterRequest>();
                var currentClusters = new Dictionary<string, ClientCluster>();
                int currentCount = 0;
                foreach (var remid in clusterRemove)
                {
                    try
                    {
                        if (remid.StartsWith("nocluster"))
                        {
                            // not yet in core, no one to remove
                            continue;
                        }
                        var req = new ClusterRequest();
                        // A delete is a request for id "del:<id>" with UpdatesCount -1.
                        req.ClusterId = "del:" + remid;
                        req.UpdatesCount = -1;
                        requestsList.Add(req);
                    }
                    catch (Exception e)
                    {
                        AceLogger.WriteException(e, "error getting cluster data for removal. cluster=" + remid);
                    }
                }
                foreach (var cluster in clusterArr)
                {
                    try
                    {
                        if (!cluster.Enabled)
                        {
                            continue;
                        }
                        // Clusters with neither a query nor a served query have nothing to poll.
                        if (cluster.Query == "" && cluster.PrevQuery == "")
                        {
                            continue;
                        }
                        if (cluster.ClusterId.StartsWith("nocluster"))
                        {
                            // not yet in core - no point getting updates
                            continue;
                        }
                        if (cluster.LastUpdate > DateTime.MinValue)
                        {
                            // Per-cluster throttle: with an interval of 1000 ms and the last
                            // update 400 ms ago, this pass skips the cluster.
                            if (cluster.LastUpdate.AddMilliseconds(cluster.UpdatesInterval) > now)
                            {
                                continue;
                            }
                        }
                        currentCount++;
                        var req = new ClusterRequest();
                        req.ClusterId = cluster.ClusterId;
                        cluster.GetBounds(out req.RowStart, out req.RowEnd, out req.ColumnStart, out req.ColumnEnd);
                        req.UpdatesCount = cluster.LastUpdatesCount;
                        requestsList.Add(req);
                        currentClusters.Add(cluster.ClusterId, cluster);
                    }
                    catch (Exception e)
                    {
                        AceLogger.WriteException(e, "error getting cluster data for updates. cluster=" + cluster.ClusterId);
                    }
                }

                // Ascending UpdatesCount puts deletes (-1) first and quiet clusters before busy
                // ones.
                requestsList = requestsList.OrderBy(x=>x.UpdatesCount).ToList();

                ActiveClustersCount = currentCount;
                // The next pass is timed from the start of this one: starting at t with 200 ms
                // gives t+200, even if the call takes 150 ms.
                m_NextClustersUpdate = now.AddMilliseconds(UpdatesInterval);

                if (DEBUG)
                {
                    Logger.WriteVerbose("DoClusterUpdates() - getting updates for {0} clusters",requestsList.Count);
                }
                var multires = GetMultiClusterUpdatesInternal(requestsList);
                // After an error reply no wait happens here; the next pass sees
                // m_NextClustersUpdate ahead and waits in 10 ms steps.
                if (multires.Error == "")
                {
                    if (DEBUG)
                    {
                        Logger.WriteVerbose("DoClusterUpdates() - updates received");
                    }
                    // parse all responses
                    foreach (var response in multires.Response)
                    {
                        try
                        {
                            ProcessClusterResponse(response, currentClusters);
                        }
                        catch (Exception e)
                        {
                            AceLogger.WriteException(e, "failed processing cluster response. cluster=" + response.ClusterId);
                        }
                    }

                    // An hourly line reports cells updated; the counter restarts from zero.
                    if (m_LastUpdStatsReset.AddHours(1) < DateTime.Now)
                    {
                        Logger.WriteInfo("{0} Cells were updated in the past hour",m_UpdatedCells);
                        m_UpdatedCells = 0;
                        m_LastUpdStatsReset = DateTime.Now;
                    }
                    // wait for the next request...
                    int msToWait = (int)((m_NextClustersUpdate - DateTime.Now).TotalMilliseconds);
                    // At least 5 ms, so a late reply still yields before the next pass.
                    if (msToWait<5)
                    {
                        msToWait = 5;
                    }
                    ClustersUpdatesEvent.WaitOne(msToWait);
                }
            }
        }

        /// <summary>
        /// returns list of clusters that needs refresh in core
        /// </summary>
        /// <returns></returns>
        private List<ClientCluster> GetClustersToRefresh()
        {
            List<ClientCluster> clustersNoId = new List<ClientCluster>();
            var queue = new Queue<ClientCluster>();
            while(m_ClustersToRefreshQueue.Count>0)
            {
                var clu = m_ClustersToRefreshQueue.Dequeue();
                if (clu.Enabled)
                {
                    clustersNoId.Add(clu);
                }
                else if (clu.Owner != null || clu.Query != "")
                {// no owner - don't requeue
                    queue.Enqueue(clu); //not enabled but has query - refresh later
                }
            } 
            m_ClustersToRefreshQueue = queue;
            return clustersNoId;
        }

        /// <summary>
        /// convert a list of clusters that needs refresh to clusters in core,
        /// and set each cluster id
        /// </summary>
        /// <param name="clustersNoId"></param>
        private void GetIdForClusters(List<ClientCluster> clustersNoId)
        {
            List<ClientCluster> removeQueue = new List<ClientCluster>();
            foreach (var cluster in clustersNoId)
            {
                if (string.IsNullOrEmpty(cluster.Query) && string.IsNullOrEmpty(cluster.PrevQuery))
                {
                    // leftover cluster without query or prevquery
                    removeQueue.Add(cluster);
                }
            }
            foreach (var cluster in removeQueue)
            {
                clustersNoId.Remove(cluster);
                // Leftovers get a new placeholder id and leave the batch.
                cluster.ClusterId = GetNoClusterId();
            }

            if (clustersNoId.Count == 0)
            {
                return; //all processed
            }

            string[] clstRequest = new string[clustersNoId.Count];

            // build requests
            for (int i = 0; i < clstRequest.Length; i++)
            {
                // Requests stay index-aligned with clustersNoId, so response i belongs to cluster
                // i.
                if (clustersNoId[i].Enabled)
                {
                    clstRequest[i] = clustersNoId[i].ToString();
                    if (DEBUG)
                    {
                        Logger.WriteVerbose("GetIdForClusters() - cluster {0} = {1}", i, clstRequest[i]);
                    }
                }
            }

            string[] clstResponse = new string[clstRequest.Length];

            // get the ids
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    if (IsRequiredVersion(2.48))
                    // Ver 2.48 or up
                    {
                        // One multi request replaces one call per cluster.
                        MultiClusterIdRequest m = new MultiClusterIdRequest(clstRequest);
                        clstResponse = m_LanralinRT.GetMultiClusterId(SessionId, m);
                    }
                    else
                    {
                        for (int i = 0; i < clstRequest.Length; i++)
                        {
                            clstResponse[i] = m_LanralinRT.GetClusterId(SessionId, clstRequest[i]);
                        }
                    }
                    if (DEBUG && clstResponse.Length > 0)
                    {
                        Logger.WriteVerbose("GetIdForClusters() - got result");
                    }
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
            }

            lock (SyncObject)
            {
                for (int i = 0; i < clstResponse.Length; i++)
                {
                    var resp = clstResponse[i];
                    var cluster = clustersNoId[i];

                    // Null, an error text, or an id another cluster already uses puts the cluster
                    // back in the queue. When the state was not Online, every response is null and
                    // every cluster is requeued.
                    if (String.IsNullOrEmpty(resp) || resp.Contains("error") || ClusterIdExists(resp))
                    {
                        m_ClustersToRefreshQueue.Enqueue(cluster); //error / duplicate - requeue
                    }
                    else
                    {
                        ClusterRefreshCount++;
                        cluster.ClusterId = resp;
                        if (cluster.Owner != null)
                        {
                            cluster.Owner.OnClusterId(resp);
                        }
                    }
                }
            }
            if (DEBUG && clstResponse.Length > 0)
            {
                Logger.WriteVerbose("GetIdForClusters() - done");
            }
        }

        /// <summary>
        /// process a response from core + update cluster
        /// </summary>
        /// <param name="cresp"></param>
        /// <param name="clustersDict"></param>
        private void ProcessClusterResponse(ClusterResponse cresp, Dictionary<string, ClientCluster> clustersDict)
        {
            ClientCluster Cluster;

            if (!clustersDict.TryGetValue(cresp.ClusterId, out Cluster))
            {
                AceLogger.WriteError("Clusters Updates: Response for unknown cluster {0}", cresp.ClusterId);
                return;
            }

            CellArrayResponse resp = cresp.Response;

            // Records that the current query was served; the poll filter then counts the cluster
            // as having a query.
            Cluster.PrevQuery = Cluster.Query;

            if (resp == null || resp.Error != "")
            {
                if (resp != null && resp.Error != null && resp.Error.StartsWith("!error!nof!", StringComparison.OrdinalIgnoreCase))
                {
                    // A "!error!nof!" reply makes the cluster ask for a new id.
                    Cluster.GetNewClusterId(false);
                }
                Cluster.OnError(resp == null || resp.Error == null ? "" : resp.Error);
                return;
            }

            // A reply for a cluster whose id changed meanwhile is dropped.
            if (cresp.ClusterId != Cluster.ClusterId)
            {
                AceLogger.WriteError("Cluster Id mismatch in cluster upd response: {0} vs {1}",cresp.ClusterId,Cluster.ClusterId);
                return;
            }

            Cluster.OnUpdate(resp);

            if (resp.Cells != null)
            {
                // The cell count becomes next pass's UpdatesCount, used to order requests.
                Cluster.LastUpdatesCount = resp.Cells.Length;
            }
            else
            {
                Cluster.LastUpdatesCount = 0;
            }
            
            m_UpdatedCells += Cluster.LastUpdatesCount;
        }

        /// <summary>
        /// pure function that gets an existing cluster and returns the data
        /// </summary>
        /// <param name="cluster"></param>
        /// <returns></returns>
        public CellArrayResponse GetClusterValues(string cluster)
        {
            CellArrayResponse ret=new CellArrayResponse();
            ret.Error=NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetClusterValues(SessionId, cluster);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Returns -1 for cores older than 2.12, when not Online, or after a communication or
        /// timeout failure.
        /// </summary>
        public int GetClusterRowsCount(string cluster)
        {
            int ret = -1;
            if (!IsRequiredVersion(2.12))
            {
                return ret;
            }
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetClusterRowsCount(SessionId, cluster);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        public delegate void GetClusterValuesProgress(string text);
        /// <summary>
        /// pure function that gets an existing cluster and returns the data in chunks of rows
        /// </summary>
        /// <param name="cluster"></param>
        /// <returns></returns>
        public CellArrayResponse GetClusterValuesInChunks(string cluster, int chunk=100,int timeout_secs=5)
        {
            return GetClusterValuesInChunks(s => { }, cluster, chunk, timeout_secs);
        }

        /// <summary>
        /// Reads a whole cluster without the update thread. It gets an id on RT2, waits for
        /// filtering, and then reads the rows in chunks until every cell is in cache, all within
        /// one timeout. Then it deletes the temporary cluster in core. Any error returns early with
        /// ret.Error set.
        /// </summary>
        public CellArrayResponse GetClusterValuesInChunks(GetClusterValuesProgress progress,string cluster, int chunk = 100, int timeout_secs = 5)
        {
            CellArrayResponse ret = new CellArrayResponse() { Error = NoCommErr};
            string cid = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    cid = m_LanralinRT2.GetClusterId(SessionId, cluster);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                ret.Error = "!error!COM!Communication Exception";
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                ret.Error = "!error!COM!Timeout Exception";
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            if (cid == null)
            {
                return ret;
            }
            if (CoreResult.IsCoreError(cid))
            {
                ret.Error = cid;
                return ret;
            }

            FieldInfo[] columns = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    columns = m_LanralinRT2.GetClusterColumns(SessionId, cid);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                ret.Error = "!error!COM!Communication Exception";
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                ret.Error = "!error!COM!Timeout Exception";
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            if (columns == null)
            {
                return ret;
            }

            // One more than the reported columns; the chunk size math uses this count.
            int columnsCount = columns.Length + 1;
            int startRow = 1;
            int rowsCount = -1;
            List<RTCell> cells = new List<RTCell>();

            // One deadline covers filtering and every chunk.
            DateTime timeout = DateTime.UtcNow.Add(new TimeSpan(0, 0, timeout_secs));

            while(true)
            {
                if (DateTime.UtcNow >= timeout)
                {
                    ret.Error = CoreResult.Timeout.ToString();
                    return ret;
                }
                try
                {
                    if (m_ConnectionStatus == ConnectionStatus.Online)
                    {
                        if (m_LanralinRT2.IsClusterFilterDone(SessionId, cid))
                        {
                            break;
                        }
                        Thread.Sleep(10);
                        continue;
                    }
                }
                catch (CommunicationException e)
                {
                    AceLogger.WriteException(e);
                    ret.Error = "!error!COM!Communication Exception";
                }
                catch (TimeoutException e)
                {
                    AceLogger.WriteException(e);
                    ret.Error = "!error!COM!Timeout Exception";
                }
                catch (Exception e)
                {
                    AceLogger.WriteException(e);
                    throw;
                }
                // Not Online, or a logged failure: return with the error set so far.
                return ret;
            }

            var cellsCache = new Dictionary<Tuple<int, int>, RTCell>();

            int rowsInChunk = chunk;
            // Keeps rows times columns below Cluster.MaxClusterUpdates. With a limit of 1000 and
            // 20 columns (21 counted), 100 rows would be 2100 cells, so rowsInChunk becomes
            // 1000/21 - 1 = 46.
            if ((rowsInChunk * columnsCount) >= Cluster.MaxClusterUpdates)
            {
                rowsInChunk = (Cluster.MaxClusterUpdates / columnsCount) - 1;
            }
            if (rowsInChunk < 1)
            {
                ret.Error = "!error!INT!Too many columns";
                return ret;
            }
            progress(string.Format("Filtering Done. Getting values for {0} rows and {1} columns in chunks of {2} rows", rowsCount, columnsCount, rowsInChunk));

            // rowsCount is -1 until the first reply, so at least one chunk is read. With 120 rows
            // in chunks of 46, rows 1-46, 47-92 and 93-120 are read.
            while (startRow <= rowsCount || rowsCount == -1)
            {
                int endRow=-1;
                if (rowsCount != -1)
                {
                    endRow = rowsCount;
                }
                if (endRow == -1 || endRow-startRow >= rowsInChunk)
                {
                    endRow = startRow + rowsInChunk - 1;
                }
                CellArrayResponse resp = GetClusterUpdatesInternal(cid, startRow, endRow, 0, 0);
                if (resp.Error != "")
                {
                    ret.Error = resp.Error;
                    return ret;
                }
                if (DateTime.UtcNow >= timeout)
                {
                    ret.Error = CoreResult.Timeout.ToString();
                    return ret;
                }
                if (resp.RowsCount != rowsCount)
                {
                    progress(string.Format("Rows Count = {0}",resp.RowsCount));
                }
                rowsCount = resp.RowsCount;
                foreach (var cell in resp.Cells)
                {
                    Tuple<int, int> rc = Tuple.Create<int, int>(cell.Column, cell.Row);
                    RTCell existing;
                    // A repeated cell updates the stored one in place, so later chunks refresh
                    // values already collected.
                    if (cellsCache.TryGetValue(rc, out existing))
                    {
                        // update
                        existing.Value = cell.Value;
                        existing.Stance = cell.Stance;
                    }
                    else
                    {
                        cells.Add(cell);
                        cellsCache.Add(rc, cell);
                    }
                }
                // When a collected cell still reports not-in-cache, reading restarts from that row
                // instead of moving on; later rows are read again.
                int addInCache = NotInCacheRow(cells);
                if (addInCache == -1)
                {
                    startRow = endRow + 1;
                    progress(string.Format("Getting values from row {0}",startRow));
                }
                else if (addInCache != startRow)
                {
                    progress(string.Format("Getting values from row {0}", addInCache));
                    startRow = addInCache;
                }
                Thread.Sleep(10);
            }

            ret.Error = "";
            ret.RowsCount = rowsCount;
            ret.Cells = cells.ToArray();
            // The temporary cluster is deleted in core through a "del:" id; the reply is ignored.
            GetClusterUpdatesInternal("del:" + cid,0,0,0,0); // delete cluster in core
            return ret;
        }

        /// <summary>
        /// Returns the row of the first data cell (row and column above 0) whose value
        /// CoreResult.IsNic accepts, or -1 when none does.
        /// </summary>
        private int NotInCacheRow(IEnumerable<RTCell> cells)
        {
            foreach (var cell in cells)
            {
                if (cell.Row > 0 && cell.Column > 0 && CoreResult.IsNic(cell.Value))
                {
                    return cell.Row;
                }
            }
            return -1;
        }

        /// <summary>
        /// Cluster ids are joined with commas. The reply is NoCommErr with position -1 for cores
        /// older than 2.1, when not Online, or after a logged failure.
        /// </summary>
        public ClusterSearchResponse FindItemInClusters(List<string> clusters, string itemSymbol)
        {
            string listStr = String.Join(",", clusters);

            ClusterSearchResponse ret = new ClusterSearchResponse(NoCommErr, -1);

            if (!IsRequiredVersion(2.1))
            {
                return ret; // ver 2.1 and up for multi filtering
            }

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.FindItemInClusters(SessionId, listStr, itemSymbol);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Empty array for cores older than 5.03, when not Online, or after a logged failure.
        /// </summary>
        public ChainNode[] GetItemChains(string itemSymbol)
        {
            ChainNode[] ret = new ChainNode[0];

            if (!IsRequiredVersion(5.03))
            {
                return ret;
            }

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetItemChains(SessionId, itemSymbol);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// False when not Online or after a communication or timeout failure, so callers polling it
        /// keep waiting rather than failing.
        /// </summary>
        public bool IsClusterFilterDone(string clusterId)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("IsClusterFilterDone", "RT");
            }

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    return m_LanralinRT.IsClusterFilterDone(SessionId, clusterId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
                return false;
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
                return false;
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return false;
        }

        /// <summary>
        /// gets a chain node from core.
        /// </summary>
        /// <param name="symbol">symbol of chain</param>
        /// <returns>info about chain or symbol, name=[ERROR}</returns>
        public ChainNode GetCoreChain(string symbol)
        {
            return GetChain(symbol);
        }

        /// <summary>
        /// searches core for items
        /// </summary>
        /// <param name="searchPattern"></param>
        /// <param name="itemSearchOptions"></param>
        /// <param name="typesToSearch"> semicolon seperated list of 'Types' node type attributes</param>
        /// <returns></returns>
        public ItemSearchInfo[] SearchItemEx(string searchPattern,ItemSearchOptions itemSearchOptions,string typesToSearch)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SearchItemEx", "RT");
            }

            ItemSearchInfo[] ret = new ItemSearchInfo[0];

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online && IsRequiredVersion(2.46))
                {
                    ret = m_LanralinRT.SearchItemEx(SessionId, searchPattern, itemSearchOptions, typesToSearch,MaxItemSearchResult);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Same rules as SearchItemEx, without search options or type filter.
        /// </summary>
        public ItemSearchInfo[] SearchItem(string searchPattern)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SearchItem", "RT");
            }

            ItemSearchInfo[] ret = new ItemSearchInfo[0];

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online && IsRequiredVersion(2.46))
                {
                    ret = m_LanralinRT.SearchItem(SessionId, searchPattern,MaxItemSearchResult);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Returns null when the reply carries an error, NoCommErr when offline included, and an
        /// empty array when there are no values.
        /// </summary>
        public AceExecution[] GetItemSimulationTrades(string itemid, string context)
        {
            ExecutionResponse resp = new ExecutionResponse();
            resp.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = m_LanralinRT.GetItemSimulationTrades(SessionId, itemid, context);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }


            if (!string.IsNullOrEmpty(resp.Error))
            {
                AceLogger.WriteError("GetItemSimulationTrades returned error {0}", 
                    resp.Error);
                return null;
            }
            if (resp.Values == null)
            {
                return new AceExecution[0];
            }
            return resp.Values.ToArray();
        }

        /// <summary>
        /// creates a simulated trade
        /// </summary>
        /// <param name="itemid"></param>
        /// <param name="amount"></param>
        /// <param name="price"></param>
        /// <param name="commission"></param>
        /// <param name="time"></param>
        /// <param name="context"></param>
        /// <returns>$Error$a on add error or trademark on ok</returns>
        public string AddSimulation(string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context)
        {
            string resp = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = m_LanralinRT.AddSimulation(SessionId, itemid, amount, price, commission, time, context);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            Logger.WriteVerbose("AddSimulation: {0}", resp);
            return resp;
        }

        /// <summary>
        /// delete a simulated trade
        /// </summary>
        /// <param name="tradeid">trade mark</param>
        /// <param name="context">account -within</param>
        public void DeleteSimulation(string tradeid, string context)
        {
            string resp = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = m_LanralinRT.DeleteSimulation(SessionId, tradeid, context);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            Logger.WriteVerbose("DeleteSimulation: {0}", resp);
        }

        /// <summary>
        /// delete all simulated trades of a context and item symbol
        /// </summary>
        /// <param name="itemid">item symbol</param>
        /// <param name="context">account -within</param>
        public void DeleteSimulationsForItem(string itemid, string context)
        {
            string resp = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = m_LanralinRT.DeleteSimulationsForItem(SessionId, itemid, context);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            Logger.WriteVerbose("DeleteSimulationsForItem: {0}", resp);
        }

        /// <summary>
        /// delete all simulated trades of a context
        /// </summary>
        /// <param name="context">account -within</param>
        public void DeleteAllAccountSimulations(string context)
        {
            string resp = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = m_LanralinRT.DeleteAllAccountSimulations(SessionId, context);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            Logger.WriteVerbose("DeleteAllAccountSimulation: {0}", resp);
        }

        
        /// <summary>
        /// use  GetHistData or LanralinHistHelper
        /// </summary>
        /// <param name="seccode"></param>
        /// <param name="startdt"></param>
        /// <param name="enddt"></param>
        /// <param name="datakind"></param>
        /// <param name="cycle"></param>
        /// <param name="tradestage"></param>
        /// <returns></returns>
        public HistDataResponse GetHistData(string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            if (LanralinHist == null)
            {
                throw new NoServiceException("GetHistData", "LanralinHist");
            }

            HistDataResponse ret = new HistDataResponse();
            ret.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.GetHistData(SessionId, seccode, datakind, cycle, tradestage, startdt, enddt);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Same as GetHistData, but calls the core's timeout variant.
        /// </summary>
        public HistDataResponse GetHistDataTimeout(string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            if (LanralinHist == null)
            {
                throw new NoServiceException("GetHistDataTimeout", "LanralinHist");
            }

            HistDataResponse ret = new HistDataResponse();
            ret.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.GetHistDataTimeout(SessionId,seccode, datakind, cycle, tradestage, startdt, enddt);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Used by the hist worker once per pass. The reply holds NoCommErr when not Online or
        /// after a logged failure.
        /// </summary>
        public MultiHistDataResponse MultiGetHistData(MultiHistDataRequest reqs)
        {
            if (LanralinHist == null)
            {
                throw new NoServiceException("MultiGetHistData", "LanralinHist");
            }

            MultiHistDataResponse ret = new MultiHistDataResponse();
            ret.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.MultiGetHistData(SessionId,reqs);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e,"MultiGetHistData");
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e, "MultiGetHistData");
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Batch aggregated trades; same error rules as MultiGetHistData.
        /// </summary>
        public MultiAggTradesResponse MultiGetAggTrades(MultiHistDataRequest reqs)
        {
            if (LanralinHist == null)
            {
                throw new NoServiceException("MultiGetHistData", "LanralinHist");
            }

            MultiAggTradesResponse ret = new MultiAggTradesResponse();
            ret.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.MultiGetAggTrades(SessionId, reqs);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e, "MultiGetHistData");
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e, "MultiGetHistData");
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }
        
        /// <summary>
        /// NoCommErr when not Online or after a communication or timeout failure.
        /// </summary>
        public string GetKnownRate(string seccode, DateTime date)
        {
            if (LanralinHist == null)
            {
                throw new NoServiceException("GetKnownRate", "LanralinHist");
            }

            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.GetKnownRate(SessionId, seccode, date);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Needs core 4.62 or newer; an older core gets an error text naming its version.
        /// </summary>
        public LanralinTradeExResponse GetTradesEx(string seccode,int lastCount)
        {
            if (m_LanralinTrade == null)
            {
                throw new NoServiceException("GetTradesEx", "LanralinTrade");
            }

            LanralinTradeExResponse ret = new LanralinTradeExResponse();
            ret.Error = NoCommErr;

            try
            {
                if (!IsRequiredVersion(4.62))
                {
                    ret.Error = string.Format("Trades - not supported by core ver {0}", CoreVersion);
                    AceLogger.WriteError("GetTradesEx - not supported by core ver {0}", CoreVersion);
                    return ret;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinTrade.GetTradesEx(SessionId, seccode,lastCount, null);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// The trades worker calls this each pass. It needs core 4.62 or newer, as GetTradesEx
        /// does.
        /// </summary>
        public MultiLanralinTradeExResponse MultiGetTradesEx(MultiLanralinTradeRequest requests)
        {
            MultiLanralinTradeExResponse ret = new MultiLanralinTradeExResponse();
            if (m_LanralinTrade == null)
            {
                throw new NoServiceException("MultiGetTradesEx", "LanralinTrade");
            }

            ret.Error = NoCommErr;

            try
            {
                if (!IsRequiredVersion(4.62))
                {
                    ret.Error = string.Format("Trades - not supported by core ver {0}", CoreVersion);
                    AceLogger.WriteError("MultiGetTradesEx - not supported by core ver {0}", CoreVersion);
                    return ret;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinTrade.MultiGetTradesEx(SessionId, requests);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e,"MultiGetTradesEx");
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e, "MultiGetTradesEx");
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Needs core 5.22 or newer; all OTC trades are asked with an empty symbol and count 0.
        /// </summary>
        public OtcTradeResponse GetOtcTrades()
        {
            if (m_LanralinTrade == null)
            {
                throw new NoServiceException("GetOtcTrades", "LanralinTrade");
            }

            OtcTradeResponse ret = new OtcTradeResponse();
            ret.Error = NoCommErr;

            try
            {
                if (!IsRequiredVersion(5.22))
                {
                    ret.Error = string.Format("OtcTrades - not supported by core ver {0}", CoreVersion);
                    AceLogger.WriteError("GetOtcTrades - not supported by core ver {0}", CoreVersion);
                    return ret;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinTrade.GetOtcTrades(SessionId,"",0);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// The user starts inactive, and the hist worker skips it until Active is set.
        /// </summary>
        public ILanralinHistUser CreateLanralinHistUser(Item item,HistSqlDataKind dataKind,string cycle,TradeStage stage,DateTime start,DateTime end)
        {
            ILanralinHistUser ret = new LanralinHistUser(item);

            ret.DataKind = dataKind;
            ret.Cycle = cycle;
            ret.TradeStage = stage;
            ret.StartDate = start;
            ret.EndDate = end;
            ret.Active = false;

            return ret;
        }

        /// <summary>
        /// One-shot fetch for the user's current settings, outside the worker loop.
        /// </summary>
        public HistDataResponse GetHistUserUpdates(ILanralinHistUser user)
        {
            return GetHistData(user.Item.Symbol, user.DataKind.ToString(), user.Cycle,
                user.TradeStage.ToString(), user.StartDate, user.EndDate);
        }


        System.Threading.Thread m_LanralinHistDataThread;

        /// <summary>
        /// Starts the background thread running DoLanralinHistData.
        /// </summary>
        private void StartLanralinHistThread()
        {
            m_LanralinHistDataThread = new Thread(DoLanralinHistData);
            m_LanralinHistDataThread.IsBackground = true;
            m_LanralinHistDataThread.Name = "Core LanralinHist Data Manager";
            m_LanralinHistDataThread.Start();

        }

        /// <summary>
        /// Wraps the user with an NA counter and indexes it by Id, so replies can be matched back.
        /// </summary>
        public void RegisterLanralinHistUser(ILanralinHistUser user)
        {
            lock (m_LanralinHistUsers)
            {
                LanralinHistUserInfo info = new LanralinHistUserInfo(user);
                m_LanralinHistUsers.Add(info);
                m_HistUserIdToInfo[user.Id] = info;
            }
        }

        /// <summary>
        /// An unknown id is ignored.
        /// </summary>
        public void UnRegisterLanralinHistUser(ILanralinHistUser user)
        {
            lock (m_LanralinHistUsers)
            {
                LanralinHistUserInfo info;
                if (m_HistUserIdToInfo.TryGetValue(user.Id, out info))
                {
                    if (m_LanralinHistUsers.Contains(info))
                    {
                        m_LanralinHistUsers.Remove(info);
                    }
                    m_HistUserIdToInfo.Remove(user.Id);
                }
            }
        }


        DateTime m_PrevForceHistUpdates = DateTime.MinValue;

        /// <summary>
        /// For a remote core, calls within a second of the last one are ignored. Otherwise the next
        /// pass runs at once.
        /// </summary>
        public void ForceHistUpdatesNow()
        {
            if (!IsLocalCore() && m_PrevForceHistUpdates.AddSeconds(1) > DateTime.Now)
            {
                return;
            }

            m_NextHistUpdate = DateTime.MinValue;
            HistUpdatesEvent.Set();
            m_PrevForceHistUpdates = DateTime.Now;
        }

        System.Threading.Timer m_LanralinDayTimer;

        /// <summary>
        /// Per-user state for the hist worker: the user and a count of successive not-available
        /// replies.
        /// </summary>
        class LanralinHistUserInfo
        {
            public ILanralinHistUser User;
            public LanralinHistUserInfo(ILanralinHistUser user)
            {
                User = user;
                UpdatesNACount = 0;
            }
            public int UpdatesNACount { get; set; }

            /// <summary>
            /// Builds the request from the user's current settings on every pass, so changes apply
            /// on the next poll.
            /// </summary>
            public HistDataRequest GetRequest()
            {
                return new HistDataRequest(){
                        ID = User.Id,Seccode = User.Item.Symbol,
                        DataKind = User.DataKind.ToString(),Cycle = User.Cycle,
                        TradeStage = User.TradeStage.ToString(),
                        StartDt = User.StartDate,EndDt = User.EndDate};
            }
        } 
        HashSet<LanralinHistUserInfo> m_LanralinHistUsers=new HashSet<LanralinHistUserInfo>();

        Dictionary<string, LanralinHistUserInfo> m_HistUserIdToInfo = new Dictionary<string, LanralinHistUserInfo>(); 

        AutoResetEvent HistUpdatesEvent = new AutoResetEvent(false);

        DateTime m_NextHistUpdate = DateTime.MinValue;

        /// <summary>
        /// Each pass sends one batch for every active user with a symbol, routes each reply by ID,
        /// and waits CoreUpdateInterval ms. After a not-available reply it waits
        /// ForceUpdateInterval ms instead.
        /// </summary>
        private void DoLanralinHistData()
        {
            if (DEBUG)
            {
                int delay = 2000;
                Logger.WriteVerbose("CoreClient.DoLanralinHistData called. waiting {0}ms", delay);
                Thread.Sleep(delay);
                Logger.WriteVerbose("CoreClient.DoLanralinHistData starting");
            }
            int dataLoopInterval = 20;
            // Not-available replies allowed before OnDataTimeOut: an interval of 1000 ms gives
            // 5000/1000 = 5, and anything over 5000 ms gives at least 1.
            int dataNAThreshold = 5000 / LanralinHistUser.CoreUpdateInterval;
            if (dataNAThreshold < 1)
            {
                dataNAThreshold = 1;
            }
            while (true)
            {
                // main loop
                if (m_ConnectionStatus != ConnectionStatus.Online || m_NextHistUpdate > DateTime.Now)
                {
                    HistUpdatesEvent.WaitOne(dataLoopInterval);
                    continue;
                }
                LanralinHistUserInfo[] dataArr = null;
                lock (m_LanralinHistUsers)
                {
                    if (m_LanralinHistUsers.Count == 0)
                    {
                        HistUpdatesEvent.WaitOne(dataLoopInterval);
                        continue;
                    }

                    dataArr = new LanralinHistUserInfo[m_LanralinHistUsers.Count];
                    m_LanralinHistUsers.CopyTo(dataArr);
                }
                List<HistDataRequest> requestsList = new List<HistDataRequest>();
                var currentDic = new Dictionary<string, LanralinHistUserInfo>();
                foreach (var user in dataArr)
                {
                    var hu = user.User;
                    if (hu.Active && hu.Item != null && !string.IsNullOrEmpty(hu.Item.Symbol))
                    {
                        var req = user.GetRequest();
                        requestsList.Add(req);
                        currentDic.Add(req.ID, user);
                     }
                }
                DateTime now = DateTime.Now;
                MultiHistDataRequest mreq = new MultiHistDataRequest(requestsList);
                var mhd = MultiGetHistData(mreq);
                if (mhd == null || !string.IsNullOrEmpty(mhd.Error))
                {
                    Lanralin.Logger.WriteVerbose("DoLanralinHistData: response Error");
                    HistUpdatesEvent.WaitOne(dataLoopInterval);
                    continue;
                }

                bool someTimedOut = false;
                for (int i = 0; i < mhd.Responses.Length; i++)
                {
                    var resp = mhd.Responses[i];
                    if (resp == null || resp.DataKind == "")
                    {
                        continue;
                    }
                    // update user
                    HistSqlDataKind kind;
                    if (!Enum.TryParse(resp.DataKind, out kind))
                    {
                        continue;
                    }
                    if (!currentDic.TryGetValue(resp.ID,out var user))
                    {
                        continue;
                    }
                    user.User.RealDataKind = kind;
                    user.User.LastUpdate = DateTime.Now;

                    // Not-in-cache and not-available replies count toward the timeout. Above the
                    // threshold the user gets OnDataTimeOut and the count restarts. LastUpdate
                    // goes back to MinValue either way.
                    if (resp.Error == "!error!NIC!Not In Cache" || resp.Error == "!error!N/A!Data is not available")
                    {
                        user.UpdatesNACount++;
                        if (user.UpdatesNACount > dataNAThreshold)
                        {
                            Lanralin.Logger.WriteInfo("Hist Data Timeout: {0}({2}) {1}", user.User.Item.Symbol,
                                user.UpdatesNACount,user.User.DataKind);
                            user.User.OnDataTimeOut();
                            user.UpdatesNACount = 0;
                        }
                        user.User.LastUpdate = DateTime.MinValue;
                        someTimedOut = true;
                        //ok not in cache - just try again
                    }
                    else if (!string.IsNullOrEmpty(resp.Error) && resp.Error != "!error!rng!No Data In Range" && resp.Values.Count==0)
                    {
                        // An error other than no-data-in-range with no values gets one NaN point
                        // dated today, so the user still receives an update.
                        resp.Values.Add(new ChartPointInfo(DateTime.Today, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN));
                    }
                    if (resp.Values.Count > 0)
                    {
                        user.User.OnDataUpdate(resp.Values);
                    }
                }

                int time2wait = LanralinHistUser.CoreUpdateInterval;
                if (someTimedOut)
                {
                    time2wait = LanralinHistUser.ForceUpdateInterval;
                }
                m_NextHistUpdate = now.AddMilliseconds(time2wait);

                int timeTowait = (int)((m_NextHistUpdate - DateTime.Now).TotalMilliseconds);
                if (timeTowait < dataLoopInterval)
                {
                    timeTowait = dataLoopInterval;
                }
                HistUpdatesEvent.WaitOne(timeTowait);
            }
        }

        /// <summary>
        /// Clients are grouped per symbol into one item client. The item client counts its
        /// registrations, so one request serves all of them.
        /// </summary>
        public void RegisterLanralinTradeClient(LanralinTradeClient client)
        {
            lock (m_TradeClients)
            {
                LanralinItemTradesClient cl;
                if (!m_TradeClients.TryGetValue(client.Item.Symbol, out cl))
                {
                    cl = new LanralinItemTradesClient(client.Item);
                    m_TradeClients.Add(client.Item.Symbol, cl);
                }
                cl.RegisterLanralinTradeClient(client);
            }
        }

        /// <summary>
        /// The item client is removed once its Refs reach zero.
        /// </summary>
        public void UnRegisterLanralinTradeClient(LanralinTradeClient client)
        {
            lock (m_TradeClients)
            {
                LanralinItemTradesClient tc;
                if (!m_TradeClients.TryGetValue(client.Item.Symbol, out tc))
                {
                    return;
                }
                tc.UnRegisterLanralinTradeClient(client);
                if (tc.Refs == 0)
                {
                    m_TradeClients.Remove(tc.Item.Symbol);
                }
            }
        }

        System.Threading.Thread m_TradesThread;

        /// <summary>
        /// Starts the background thread running DoTradesData.
        /// </summary>
        private void StartTradesThread()
        {
            m_TradesThread = new Thread(DoTradesData);
            m_TradesThread.IsBackground = true;
            m_TradesThread.Name = "Core Trades Manager";
            m_TradesThread.Start();

        }

        Dictionary<string,LanralinItemTradesClient> m_TradeClients = new Dictionary<string, LanralinItemTradesClient>(); 

        AutoResetEvent TradeUpdatesEvent = new AutoResetEvent(false);

        DateTime m_PrevForceTradeUpdates = DateTime.MinValue;

        /// <summary>
        /// For a remote core, calls within a second of the last one are ignored; otherwise the next
        /// pass runs at once.
        /// </summary>
        public void ForceTradeUpdatesNow()
        {
            if (!IsLocalCore() && m_PrevForceTradeUpdates.AddSeconds(1) > DateTime.Now)
            {
                return;
            }

            m_NextTradeUpdate = DateTime.MinValue;
            TradeUpdatesEvent.Set();
            m_PrevForceTradeUpdates = DateTime.Now;
        }


        DateTime m_NextTradeUpdate = DateTime.MinValue;

        /// <summary>
        /// Each pass sends one request for every item client with active users and routes each
        /// reply by symbol. Then it waits CoreUpdateInterval ms or until woken.
        /// </summary>
        private void DoTradesData()
        {
            if (DEBUG)
            {
                int delay = 3000;
                Logger.WriteVerbose("CoreClient.DoTradesData called. waiting {0}ms", delay);
                Thread.Sleep(delay);
                Logger.WriteVerbose("CoreClient.DoTradesData starting");
            }
            int dataLoopInterval = 20;
            DateTime lastEmptyLoop = DateTime.MinValue;

            while (true)
            {
                // main loop
                if (m_ConnectionStatus != ConnectionStatus.Online || m_NextTradeUpdate > DateTime.Now)
                {
                    TradeUpdatesEvent.WaitOne(dataLoopInterval);
                    continue;
                }
                LanralinItemTradesClient[] dataArr = null;
                var currentDic = new Dictionary<string, LanralinItemTradesClient>();
                lock (m_TradeClients)
                {
                    // periodically do getupdate even with no users: to force delete
                    if (m_TradeClients.Count == 0 && (lastEmptyLoop!=DateTime.MinValue && lastEmptyLoop.AddMinutes(1) > DateTime.Now))
                    {
                        TradeUpdatesEvent.WaitOne(dataLoopInterval);
                        continue;
                    }
                    dataArr = m_TradeClients.Values.ToArray();
                }

                List<LanralinTradeRequest> requestsList = new List<LanralinTradeRequest>();
                foreach (var user in dataArr)
                {
                    if (user.Actives != 0 && user.Item != null && !string.IsNullOrEmpty(user.Item.Symbol))
                    {
                        var req = user.GetRequest();
                        requestsList.Add(req);
                        currentDic.Add(req.Symbol, user);
                    }
                }

                // The next time is set before the call, so a slow reply does not lengthen the
                // period.
                m_NextTradeUpdate = DateTime.Now.AddMilliseconds(LanralinItemTradesClient.CoreUpdateInterval);

                MultiLanralinTradeRequest mreq = new MultiLanralinTradeRequest(requestsList);
                MultiLanralinTradeExResponse mtr = MultiGetTradesEx(mreq);
                lastEmptyLoop = DateTime.Now;
                if (mtr == null || mtr.Responses == null || !string.IsNullOrEmpty(mtr.Error))
                {
                    Lanralin.Logger.WriteVerbose("DoTradesData: response Error");
                    TradeUpdatesEvent.WaitOne(dataLoopInterval);
                    continue;
                }

                for (var i = 0; i < mtr.Responses.Length; i++)
                {
                    var resp = mtr.Responses[i];
                    // Replies with an error are skipped; the client keeps its previous data.
                    if (resp.Error != "")
                    {
                        continue;
                    }
                    // update user
                    LanralinItemTradesClient user;
                    if (!currentDic.TryGetValue(resp.Symbol, out user))
                    {
                        continue;
                    }
                    var trades = new TradeInfoExList();
                    trades.AddRange(resp.Values);
                    user.OnDataUpdate(trades,resp.TotalRefresh,resp.TotalTradeInfo);
                }

                int timeTowait = (int)((m_NextTradeUpdate - DateTime.Now).TotalMilliseconds);
                if (timeTowait < dataLoopInterval)
                {
                    timeTowait = dataLoopInterval;
                }
                TradeUpdatesEvent.WaitOne(timeTowait);
            }
        }

        /// <summary>
        /// Null when not Online or after a communication or timeout failure.
        /// </summary>
        public string GetAlertsEnvProperty(string prop)
        {
            string ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetProperty(SessionId, prop);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Null when not Online or after a logged failure; lastRequest is passed to the core
        /// unchanged.
        /// </summary>
        public AlertsOccurred GetAlertsOccurred(DateTime lastRequest)
        {
            AlertsOccurred ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlertsOccurred(SessionId,lastRequest);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Null when not Online or after a communication failure; other exceptions, timeouts
        /// included, are rethrown.
        /// </summary>
        public Alert GetAlert(string alertId, bool refreshData)
        {
            Alert ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlert(SessionId, alertId, refreshData);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Null when not Online or after a communication or timeout failure.
        /// </summary>
        public Alert[] GetAlerts(string itemId, bool refreshData)
        {
            Alert[] ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlerts(SessionId, itemId, refreshData);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e); 
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        public Alert ResetAlertData(string alertXml)
        {
            Alert ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.ResetAlertData(SessionId, alertXml);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        public Alert RefreshAlertToEdit(string alertXml, bool refreshParams)
        {
            Alert ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.RefreshAlertToEdit(SessionId,alertXml,refreshParams);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        public AlertTemplateInfo[] GetAlertsTemplates(string item)
        {
            AlertTemplateInfo[] ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlertsTemplates(SessionId,item);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        public Alert[] GetAlertsToEdit(string item)
        {
            Alert[] ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlertsToEdit(SessionId,item);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        public Alert CreateAlert(string templateId, string item)
        {
            Alert ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.CreateAlert(SessionId, templateId, item);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// NoCommErr when not Online; otherwise the core's reply.
        /// </summary>
        public string ModifyAlert(string alertXml)
        {
            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.ModifyAlert(SessionId,alertXml);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// NoCommErr when not Online; otherwise the core's reply.
        /// </summary>
        public string DeleteAlert(int alertId)
        {
            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.DeleteAlert(SessionId, alertId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// The reply holds NoCommErr when not Online or after a logged failure.
        /// </summary>
        public LanralinDayResponse LanralinDayQuery(string query, string symbol = null)
        {
            if (LanralinDayService == null)
            {
                throw new NoServiceException("LanralinDayQuery", "LanralinDay");
            }

            LanralinDayResponse resp = new LanralinDayResponse();
            resp.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = this.LanralinDayService.Query(SessionId, query, symbol);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return resp;
        }

        /// <summary>
        /// Field info for a day query; same error rules as LanralinDayQuery.
        /// </summary>
        public LanralinDayQueryInfoResponse LanralinDayQueryInfo(string query)
        {
            if (LanralinDayService == null)
            {
                throw new NoServiceException("LanralinDayQueryInfo", "LanralinDay");
            }

            LanralinDayQueryInfoResponse resp = new LanralinDayQueryInfoResponse();
            resp.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = this.LanralinDayService.QueryFieldsInfo(SessionId, query);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return resp;
        }

        public LanralinDayScalarResponse LanralinDayScalar(string query)
        {
            if (LanralinDayService == null)
            {
                throw new NoServiceException("LanralinDayQuery", "LanralinDay");
            }

            LanralinDayScalarResponse resp = new LanralinDayScalarResponse();
            resp.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = LanralinDayService.ExecuteScalar(SessionId, query);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return resp;
        }

        System.Threading.Timer m_SpreadTimer;

        /// <summary>
        /// Calls GetUpdateTime on the day service, and on the DB service for 4.8+ cores, every
        /// minute while Online. Errors are swallowed, and the finally block always rearms the
        /// timer.
        /// </summary>
        private void KeepLanralinDayAlive(object state)
        {
            m_LanralinDayTimer.Change(-1, -1);
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    if (IsRequiredVersion(4.8))
                    {
                        LanralinDBService.GetUpdateTime(SessionId, "main");
                    }
                    LanralinDayService.GetUpdateTime(SessionId);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_LanralinDayTimer.Change(60000, -1);
            }
        }
        
        /// <summary>
        /// For cores older than 4.8 only db "day" works, through the day service; other dbs get
        /// NotSupportedErr.
        /// </summary>
        public LanralinDBResponse LanralinDBQuery(string db, string query, string symbol = null)
        {
            if (LanralinDBService == null)
            {
                throw new NoServiceException("LanralinDBQuery", "LanralinDB");
            }

            LanralinDBResponse resp = new LanralinDBResponse();
            resp.Error = NoCommErr;

            try
            {
                if (!IsRequiredVersion(4.8))
                {
                    if (db == "day")
                    {
                        LanralinDayResponse aday = LanralinDayQuery(query, symbol);
                        return new LanralinDBResponse() { Error = aday.Error, Fields = aday.Fields, Records = aday.Records };
                    }
                    resp.Error = NotSupportedErr;
                    return resp;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = this.LanralinDBService.Query(SessionId,db, query, symbol);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return resp;
        }

        /// <summary>
        /// Same routing as LanralinDBQuery; the day fallback is converted to the DB info type.
        /// </summary>
        public LanralinDBQueryInfoResponse LanralinDBQueryInfo(string db, string query)
        {
            if (LanralinDBService == null)
            {
                throw new NoServiceException("LanralinDBQueryInfo", "LanralinDB");
            }

            LanralinDBQueryInfoResponse resp = new LanralinDBQueryInfoResponse();
            resp.Error = NoCommErr;

            try
            {
                if (!IsRequiredVersion(4.8))
                {
                    if (db == "day")
                    {
                        LanralinDayQueryInfoResponse aday = LanralinDayQueryInfo(query);
                        return ConvertToLanralinDBQueryInfoResponse(aday);
                    }
                    resp.Error = NotSupportedErr;
                    return resp;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = this.LanralinDBService.QueryFieldsInfo(SessionId,db, query);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return resp;
        }

        /// <summary>
        /// Copies the error and turns each field's type name into a Type with Type.GetType.
        /// </summary>
        private LanralinDBQueryInfoResponse ConvertToLanralinDBQueryInfoResponse(LanralinDayQueryInfoResponse r)
        {
            LanralinDBQueryInfoResponse gr = new LanralinDBQueryInfoResponse();
            gr.Error = r.Error;
            if (r.FieldInfoList != null)
            {
                gr.FieldInfoList = new LanralinDBFieldInfo[r.FieldInfoList.Length];
                for (int i = 0; i < r.FieldInfoList.Length; i++)
                {
                    var fi = r.FieldInfoList[i];
                    var t = Type.GetType(fi.Type);
                    gr.FieldInfoList[i] = new LanralinDBFieldInfo(fi.Name, t);
                }
            }
            return gr;
        }


        /// <summary>
        /// Same routing as LanralinDBQuery, for single-value queries.
        /// </summary>
        public LanralinDBScalarResponse LanralinDBScalar(string db, string query)
        {
            if (LanralinDBService == null)
            {
                throw new NoServiceException("LanralinDBQuery", "LanralinDB");
            }

            LanralinDBScalarResponse resp = new LanralinDBScalarResponse();
            resp.Error = NoCommErr;

            try
            {
                if (!IsRequiredVersion(4.8))
                {
                    if (db == "day")
                    {
                        LanralinDayScalarResponse aday = LanralinDayScalar(query);
                        return new LanralinDBScalarResponse() { Error = aday.Error, Type = aday.Type, value = aday.value };
                    }
                    resp.Error = NotSupportedErr;
                    return resp;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = LanralinDBService.ExecuteScalar(SessionId,db, query);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return resp;
        }

        /// <summary>
        /// Reads the column info first and stops on its error, then the records, and then builds
        /// the table. err carries the first error met. Instance is the same object as this.
        /// </summary>
        public DataTable ExecuteQuery(string db, string query, out string err)
        {
            var lanralinDBQueryInfoResponse = Instance.LanralinDBQueryInfo(db, query);
            err = lanralinDBQueryInfoResponse == null ? "fail to load query fields info" : lanralinDBQueryInfoResponse.Error;
            if (!String.IsNullOrEmpty(err))
            {
                return null;
            }

            var dbQResults = Instance.LanralinDBQuery( db, query);
            if (!String.IsNullOrEmpty(dbQResults.Error))
            {
                err = dbQResults.Error;
                return null;
            }

            return this.BuildDbQueryTable(lanralinDBQueryInfoResponse, dbQResults, out err);
        }

        /// <summary>
        /// creates a DataTable from db response and fields info. works with aocday.getsqlview and lanralinDb response
        /// </summary>
        /// <param name="queryInfo"></param>
        /// <param name="qResponse"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        public DataTable BuildDbQueryTable(LanralinDBQueryInfoResponse queryInfo, LanralinDBResponse qResponse, out string err)
        {
            DataTable ret = null;

            try
            {
                Trace.Assert(queryInfo.FieldInfoList.Length == qResponse.Fields.Length);

                DataTable dt = new DataTable();
                for (int i = 0; i < queryInfo.FieldInfoList.Length; i++)
                {
                    var fi = queryInfo.FieldInfoList[i];
                    dt.Columns.Add(fi.Name, Type.GetType(fi.Type));
                }
                for (int i = 0; i < qResponse.Records.Count; i++)
                {
                    string[] r = qResponse.Records[i];
                    var row = dt.NewRow();
                    for (int c = 0; c < r.Length; c++)
                    {
                        var fi = queryInfo.FieldInfoList[c];
                        string rc = r[c];
                        object value = DBNull.Value;
                        Type t = Type.GetType(fi.Type);
                        if (t == typeof (string))
                        {
                            value = rc;
                        }
                        else if (!String.IsNullOrEmpty(rc))
                        {
                            try
                            {
                                value = Convert.ChangeType(r[c], t);
                            }
                            catch
                            {
                                // continue with string
                                value = rc;
                            }
                        }
                        row[fi.Name] = value;
                    }
                    dt.Rows.Add(row);
                }
                ret = dt;
                err = String.Empty;
            }
            catch
            {
                err = "fail to build LanralinDB table";
            }

            return ret;
        }

        /// <summary>
        /// returns a list of primary items that belong to this context
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public List<Item> GetAccountItems(string userId, Context context)
        {
            return null;
        }

        /// <summary>
        /// returns a list of all items that belong to this context
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public List<Item> GetContextItems(string sid,Context context,bool headers=true)
        {
            return null;
        }

        /// <summary>
        /// in v5 get accounts from core
        /// </summary>
        /// <returns></returns>
        public XElement GetAllAccounts()
        {
            return GetAccountsFromCore();
        }

        public XElement GetAccountsFromCore()
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetAllAccounts", "RT");
            }
            XElement elm = new XElement(XName.Get("error"), NoCommErr);

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    elm = m_LanralinRT.GetAllAccounts(SessionId);
                }
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return elm;
        }
        /// <summary>
        /// Returns a cached name at once. Without a Toren url and a local core it returns a Hebrew
        /// "missing" placeholder. Otherwise the id is queued, a fetch is armed in 10 ms, and a
        /// Hebrew "updating" placeholder is returned; owners hear OnAccountName when the name
        /// arrives.
        /// </summary>
        public string GetAccountName(string id)
        {
            if (id == null)
            {
                return null;
            }
            string ret;
            if (m_AccountNamesCache.TryGetValue(id, out ret))
            {
                return ret;
            }
            if (m_TorenUrl == null && !IsLocalCore())
            {
                return "חסר";
            }
            m_AccountsToGet.TryAdd(id, true);
            m_AccNameTimer.Change(10, -1);
            return "מתעדכן";
        }

        /// <summary>
        /// Account names by id. Cleared on connect, on account changes and by ClearAllCache.
        /// </summary>
        private ConcurrentDictionary<string,string> m_AccountNamesCache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Ids waiting for the timer fetch; the bool value is not read.
        /// </summary>
        private ConcurrentDictionary<string,bool> m_AccountsToGet = new ConcurrentDictionary<string,bool>();
        private string NotSupportedErr = "!error!VER!Ver Not Supported";

        private string GetAccountNameInternal(string id)
        {
            return GetAccountNameFromCore(id);
        }

        /// <summary>
        /// Fetches each queued name, caches it and notifies cluster owners. A failure stops the
        /// pass, and the ids still queued wait for the next time the timer is armed.
        /// </summary>
        private void GetAccountNameTimer(object state)
        {
            List<string> done=new  List<string>();
            if (DEBUG && m_AccountsToGet.Count>0)
            {
                Logger.WriteVerbose("GetAccountNameTimer - {0} accounts",m_AccountsToGet.Count);
            }
            foreach (var context in m_AccountsToGet.Keys)
            {
                string name = null;
                try
                {
                    name = GetAccountNameInternal(context);
                }
                catch (Exception)
                {
                    AceLogger.WriteError("GetAccountNameTimer() - failed to get name for {0}",context);
                    return;
                }
                // AddOrUpdate keeps a value already in the cache and only adds new ids.
                m_AccountNamesCache.AddOrUpdate(context, name, (k,v)=>v);
                NotifyAccountNameChanged(context);
                done.Add(context);
            }
            foreach(var d in done)
            {
                bool b;
                m_AccountsToGet.TryRemove(d,out b);
            }
        }

        /// <summary>
        /// Calls OnAccountName on the owner of each enabled cluster, under SyncObject.
        /// </summary>
        public void NotifyAccountNameChanged(string context)
        {
            lock (SyncObject)
            {
                foreach (ClientCluster cluster in m_Clusters)
                {
                    if (cluster.Enabled)
                    {
                        var o = cluster.Owner;
                        if (o != null)
                        {
                            o.OnAccountName(context);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// NoCommErr when not Online; every exception is logged and rethrown, which the timer turns
        /// into a stopped pass.
        /// </summary>
        private string GetAccountNameFromCore(string context)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetAccountName", "RT");
            }
            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetAccountName(SessionId, context);
                }
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// A null srvkind becomes "generalurlformat". Any exception is logged and gives "".
        /// </summary>
        public string GetItemUrl(string url, string srvkind)
        {
            if (m_WebMisc == null)
            {
                throw new NoServiceException("LanralinWebMisc", "WebMisc");
            }
            if (srvkind == null)
            {
                srvkind = "generalurlformat";
            }
            try
            {
                return this.m_WebMisc.ItemUrl(SessionId, url, srvkind, string.Empty);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "GetItemUrl");
            }
            return string.Empty;
        }

        /// <summary>
        /// NoCommErr when not Online or after a communication or timeout failure.
        /// </summary>
        public string GetBondCalcData(string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetBondCalcData", "RT");
            }
            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetBondCalcData(SessionId, symbol, bondfield, rate, calcDate, nextMontInf, couponPerYear, nextVariableCoupon);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// The reply holds NoCommErr when not Online or after a logged failure.
        /// </summary>
        public ArrayResponse GetManyFields(string seccode, string fieldlist, string context)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetManyFields", "RT");
            }
            ArrayResponse ret = new ArrayResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetManyFields(SessionId, seccode, fieldlist, context);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// NoCommErr when not Online or after a communication failure; timeouts are rethrown.
        /// </summary>
        public string GetIntegrateFlow(string symbol, double rate, double capital)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetIntegrateFlow", "RT");
            }
            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetIntegrateFlow(SessionId, symbol, rate, capital);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// NoCommErr when not Online or after a communication or timeout failure.
        /// </summary>
        public string GetParams()
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetParams", "RT");
            }
            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetParams(SessionId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// NoCommErr when not Online; otherwise the core's reply.
        /// </summary>
        public string SetParams(string xml)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SetParams", "RT");
            }
            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.SetParams(SessionId, xml);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        public object GetParamValue(string itemSymbol, string param)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetParamValue", "RT");
            }
            object ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetParamValue(SessionId, itemSymbol, param);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Null for cores older than 3.22, when not Online, or after a logged failure.
        /// </summary>
        public string[] GetInflationSets()
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetInflationSets", "RT");
            }
            string[] ret = null;
            try
            {
                if (!IsRequiredVersion(3.22))
                {
                    AceLogger.WriteError("GetInflationSets - not supported by core ver {0}", CoreVersion);
                    return null;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetInflationSets(SessionId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Same version and state rules as GetInflationSets.
        /// </summary>
        public string InflationSetCmd(string id,string header,string cmd)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("InflationSetCmd", "RT");
            }
            string ret = null;
            try
            {
                if (!IsRequiredVersion(3.22))
                {
                    AceLogger.WriteError("InflationSetCmd - not supported by core ver {0}", CoreVersion);
                    return null;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.InflationSetCmd(SessionId, id, header, cmd);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Null when not Online or after a communication or timeout failure.
        /// </summary>
        public InfoPage GetInfoPage(string pageId)
        {
            if (m_NewsService == null)
            {
                throw new NoServiceException("GetInfoPage", "News");
            }
            InfoPage ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_NewsService.GetInfoPage(SessionId, pageId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        public MsgGroup GetMsgGroup(string pageId)
        {
            if (m_NewsService == null)
            {
                throw new NoServiceException("GetMsgGroup", "News");
            }
            MsgGroup ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_NewsService.GetMsgGroup(SessionId, pageId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        public string GetNewsPagesPath()
        {
            if (m_NewsService == null)
            {
                throw new NoServiceException("GetNewsPagesPath", "News");
            }
            string ret = null;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_NewsService.GetNewsPagesPath(SessionId);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }

            return ret;
        }

        public object SetParamValue(string param, string selKind, string value)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SetParamValue", "RT");
            }
            object ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.SetParamValue(SessionId,param, selKind, value);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Reads sec_type_code through GetData. Codes 23, 24 and 49 to 55 count as foreign: "50"
        /// gives true, "48" false, and text that does not parse, such as NoCommErr, becomes 0 and
        /// gives false.
        /// </summary>
        public bool isStockForeign(Item item)
        {
            int sec_type_code; 
            object o = GetData(item.Symbol, "sec_type_code");
            if (o == null)
            {
                return false;
            }
            int.TryParse(o.ToString(), out sec_type_code);
            if (sec_type_code == 23 || sec_type_code == 24 || sec_type_code >=49 && sec_type_code<=55 )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// get hodek history from hod service - cleared and explained
        /// </summary>
        /// <param name="item"></param>
        /// <returns>LanralinDayResponse</returns>
        public LanralinDayResponse Hodek(Item item)
        {
            if (m_LanralinDayService == null)
            {
                throw new NoServiceException("Hodek", "LanralinDay");
            }
            LanralinDayResponse ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinDayService.Hodek(SessionId,item.Symbol);
                }
            }
            catch (CommunicationException e)
            {
                AceLogger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                AceLogger.WriteException(e);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Cores older than 4.8 serve only db "day", through the day service with the item's
        /// symbol; other dbs get a fixed error.
        /// </summary>
        public LanralinDBResponse LanralinDbQ(Item item, string db, string query)
        {
            if (!IsRequiredVersion(4.8))
            {
                if (db != "day")
                {
                    return new LanralinDBResponse() { Error = "!error!Db!bad db" };
                }
                LanralinDayResponse aday = LanralinDayQuery(query, item.Symbol);
                return new LanralinDBResponse() { Error=aday.Error, Fields=aday.Fields, Records = aday.Records };
            }
            return LanralinDBQuery(db, query, item.Symbol);
        }

        /// <summary>
        /// Needs a service name, Online state, a token, and the key present with a level above 0.
        /// Any missing condition gives false.
        /// </summary>
        public bool AllowPermission(string perm, string service = null)
        {
            if (service == null)
            {
                return false;
            }
            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                return false;
            }
            if (m_Token == null && m_LoginToken == null)
            {
                return false;
            }
            int sec;
            if (!m_PermsDic.TryGetValue(perm, out sec))
            {
                return false;
            }
            return sec > 0;
        }

        /// <summary>
        /// The raw Permissions string from the last core info, "" before the first.
        /// </summary>
        public string GetPermissionsString()
        {
            return PermissionsString;
        }
    }


}
