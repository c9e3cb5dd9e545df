/*
 * Manages authentication for the core by holding its tokens, checking user logins and tracking
 * per-user statistics. Init builds two Security instances. The first checks and stores the tokens
 * that users present. The second, with no server id or dealers and security off, only checks
 * tokens that the core gets for itself from a dealer. When HasOwnToken is true,
 * InitDealerConnection fetches that own token, and a one-shot TokenTimer renews it every minute,
 * falling back to a full reconnect on failure. Otherwise Login and RenewToken take
 * InternalCoreToken from a qualifying user login. A second one-shot timer prunes expired remote
 * sessions, and the statistics dictionaries are keyed by user and filled only while the user holds
 * a token.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Threading;
using System.Security;
using System.Threading.Tasks;
using System.Xml;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Net;
using System.Text;
using System.IO;
using System.Linq;
using htqp;
using Lanralin;
using Lanralin.Collections;
using FensaVio;
using Lanralin.Web;
using LorroRix;
using Lanralin.Core.Properties;

namespace Lanralin.Core
{
    public class SecurityManager : SecurityCallbacks
    {
        public readonly string LocalIp = "127.0.0.1";
        /// <summary>
        /// Only the permissions named here are compared by VerifySamePerms; any other permission
        /// may differ between the core's own token and a login token.
        /// </summary>
        List<string> m_PermsToVerify { get; set; } = new List<string>() { "td" };

        /// <summary>
        /// One-shot timer, re-armed by HandleTimer after each pass, so two session sweeps never run
        /// at once.
        /// </summary>
        private Timer m_Timer;
        private const int ClearSessionsTimeout = 60000;

        /// <summary>
        /// One-shot renewal timer for InternalCoreToken; it is created on the first successful
        /// dealer connection and re-armed only after a successful renewal or reconnect.
        /// </summary>
        private Timer m_TokenTimer;
        private const int TokenTimerInterval = 60000; 

        /// <summary>
        /// Created lazily by InitDealerConnection and reused across reconnects, so it stays null in
        /// a core that never fetches its own token.
        /// </summary>
        private LanralinDealerHelper m_Helper;

        private Security m_Security;
        public LanralinDealerHelper DealerHelper { get { return m_Helper; } }

        /// <summary>
        /// Checks only tokens that this core fetched from the dealer for itself; it is built with
        /// no server id or dealers and with security off, unlike m_Security.
        /// </summary>
        private Security m_OwnSecurity;

        public Security Security { get { return m_Security; } }

        private int m_MaxUsers;

        private bool m_WaitForToken = false;

        private volatile bool inited = false;

        public Token IamAnonymous { get; private set; }

        /// <summary>
        /// The dealer URL chosen at the last successful connection; TokenTimer renews against this
        /// same URL, not against the configured list.
        /// </summary>
        public string ActualDealerUrl { get; private set; }
        public Token InternalCoreToken { get; private set; }
        public Dictionary<string, string> InternalCoreTokenServices { get; private set; }

        public bool IsServerMode { get; private set; }
        public bool IsClientMode { get; private set; }
        /// <summary>
        /// True when the core gets its own token from a dealer: in Dealer or Dealer_StandBy mode,
        /// in server hub mode, or as a dealer proxy. When false, the core runs as a client, and
        /// InternalCoreToken comes from user logins instead.
        /// </summary>
        public bool HasOwnToken
        {
            get 
            { 
                return NorvaNoServer.Instance.Mode == CoreMode.Dealer || 
                    NorvaNoServer.Instance.Mode == CoreMode.Dealer_StandBy ||
                    IsServerMode || 
                    NorvaNoServer.Instance.IsDealerProxy; 
            }
        }

        /// <summary>
        /// The literal configuration value "NULL" is mapped to a null secret; any other value,
        /// including an empty string, is passed through unchanged.
        /// </summary>
        private string GetSecureSecret(string secret)
        {
            var lsecret = secret;
            if (lsecret == "NULL")
            {
                lsecret = null;
            }
            return lsecret;
        }

        internal string Secret { get; private set; }

        /// <summary>
        /// Maps a lower-case software name to the permissions it always holds; filled on first use
        /// by InitFixedSoftwarePerms.
        /// </summary>
        private ConcurrentDictionary<string, HashSet<string>> m_FixedSoftwarePerms = new ConcurrentDictionary<string, HashSet<string>>();

        /// <summary>
        /// Running byte totals per user id, added to by AddUsageStats; nothing in this class
        /// removes entries.
        /// </summary>
        private ConcurrentDictionary<string, long> m_UsageStats = new ConcurrentDictionary<string, long>();

        /// <summary>
        /// Must run before any other member that touches m_Security or the statistics dictionaries,
        /// since those are created only here. It throws when security is on but no dealers are
        /// configured.
        /// </summary>
        public void Init(int maxUsers)
        {
            var secure = Properties.Secure.Default;
            if (secure.Secured && secure.Dealers == "")
            {
                throw new Exception("SecurityMgr.Init() - bad dealers config: " + secure.Dealers);
            }

            // Normalises the token date format so that "o" always comes first. For example, empty
            // gives "o", "yyyyMMdd" gives "o;yyyyMMdd", and "a;b" or "O" are kept as they are.
            string tokenformat = secure.TokenDateFormat;
            if (string.IsNullOrEmpty(tokenformat))
                tokenformat = "o";
            else if (!tokenformat.Contains(";") && tokenformat.ToLower() != "o")
                tokenformat = "o;" + tokenformat;

            Secret = GetSecureSecret(secure.DealerKey);
            
            m_Security = new Security(secure.ServiceType, secure.ServerId, secure.Dealers,
                secure.Services, tokenformat, Secret, secure.Redirections, secure.Secured,
                secure.BackwardCompability, secure.BackwardDateFormat, secure.IgnoreCheckIp,
                null); // dont check ip 
            
            // Registers this manager as the callback client before any token is handled, so that
            // removals inside Security can reach OnRemoveSession.
            m_Security.Client = this;

            m_OwnSecurity = new Security(secure.ServiceType,
                null, null,
                secure.Services, tokenformat, Secret, secure.Redirections, false,
                secure.BackwardCompability, secure.BackwardDateFormat, secure.IgnoreCheckIp,
                null); // dont check ip

            IamAnonymous = new AnonymousToken();

            m_MaxUsers = maxUsers;

            wcfSessions = new ConcurrentDictionary<uint, HashSet<string>>();

            userStats = new ConcurrentDictionary<string, DSi<int>>();
            clusterStats = new ConcurrentDictionary<string, DSi<int>>();

            var mode = NorvaNoServer.Instance.HubMode;

            // HubMode is a flag set, so a core can be in server mode and client mode at the same
            // time.
            IsServerMode = (mode & CoreHubMode.Server) != 0;
            IsClientMode = (mode & CoreHubMode.Client) != 0;

            // The sweep timer is armed before the dealer connection is made, so session cleanup
            // starts even if getting the dealer token fails.
            m_Timer = new Timer(HandleTimer, null, ClearSessionsTimeout, Timeout.Infinite);

            InitDealerConnection();
        }

        /// <summary>
        /// Treats a dealer version with a major number of 8 or more as encrypting the token secret.
        /// For example, "7.2" gives false and "8.0" gives true. A null version, or one whose
        /// leading part does not parse, gives true.
        /// </summary>
        private bool IsTokenSecretEncripted(string dealerVer)
        {
            if (dealerVer == null)
                return true; // assume newer
            if (dealerVer == (rx)@"^(\d+)\.")
            {
                int old;
                if (int.TryParse(rx.D1, out old))
                    return old >= 8;
            }
            return true;
        }

        private string GetUnencryptedPassword()
        {
            return GetUnencryptedPassword(Properties.Connection.Default.Password);
        }

        /// <summary>
        /// Reverses the stored password forms, each by passing the inner text through
        /// XorStringWithPassword. The forms are a leading character with code 0x2380, a "!~!"
        /// prefix, and a "!~~!" prefix followed by Base64 of UTF-8 bytes. Any other value, null or
        /// empty is returned as it is. The "!~!" test does not match "!~~!" values, because their
        /// third characters differ.
        /// </summary>
        public string GetUnencryptedPassword(string pass)
        {
            if (pass == null || pass.Length == 0)
                return pass;

            if (pass[0] == 0x2380)
            {
                pass = FensaVio.Misc.XorStringWithPassword(pass.Substring(1));
            }
            else if (pass == (rx)@"^!~!")
            {
                pass = FensaVio.Misc.XorStringWithPassword(rx.Post);
            }
            else if (pass == (rx)@"^!~~!")
            {
                pass = FensaVio.Misc.XorStringWithPassword(Encoding.UTF8.GetString(Convert.FromBase64String(rx.Post)));
            }
            return pass;
        }

        /// <summary>
        /// Produces the "!~~!" form, which the third branch of GetUnencryptedPassword turns back
        /// into the plain password.
        /// </summary>
        public string GetEncryptedPassword(string pass)
        {
            return "!~~!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(FensaVio.Misc.XorStringWithPassword(pass)));
        }

        /// <summary>
        /// Fetches a fresh own token from the dealer, then publishes it to SelfPermsManager and the
        /// server. On success it arms the renewal timer and starts file downloads. Every failure
        /// path hands SelfPermsManager a null token. A bad token schedules another full attempt 60
        /// seconds later on a background task.
        /// </summary>
        private void InitDealerConnection() 
		{
            if (!HasOwnToken) // DealerHub or DealerHub_StandBy
			    return;

            var user = Properties.Connection.Default.UserName?.Trim();
            var iisUrl = Properties.Connection.Default.DealerUrl?.Trim();
            var password = GetUnencryptedPassword();

            if (string.IsNullOrEmpty(iisUrl) ||
                string.IsNullOrEmpty(user) ||
                string.IsNullOrEmpty(password))
            {
                Logger.WriteVerbose("SecurityManager: no dealer info in config");
                SelfPermsManager.Instance.SetToken(null);
                return;
            }

            // Renewal is paused while a new token is fetched, so TokenTimer cannot renew the old
            // token at the same time.
            if (m_TokenTimer != null)
                m_TokenTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // Empty entries are dropped, so "a;;b" gives two dealers. A single dealer is paired
            // with its backup so that GetDealerUrl always has a choice.
            var dealers = new List<string>(iisUrl.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            if (dealers.Count == 0)
            {
                Logger.WriteWarning("SecurityManager: dealer count is 0 ?! ({0})", iisUrl);
                SelfPermsManager.Instance.SetToken(null);
                return;
            }
			if (dealers.Count == 1)
            {
				dealers.Add(LanralinDealerHelper.GetBackupDealer(dealers[0]));
            }
            iisUrl = LanralinDealerHelper.GetDealerUrl(dealers);
            
            var services = new Dictionary<string, string>();
            if (m_Helper == null)
                m_Helper = new LanralinDealerHelper(true);
            // Stops downloads started by an earlier connection before a new token replaces the old
            // one; downloads restart further down only on success.
            m_Helper.EndDownloads();
            string token = m_Helper.GetToken(
                                iisUrl,
                                user,
                                password,
                                "core v" + NorvaNoServer.Instance.GetVersion().ToString(),
                                FensaVio.Misc.GetUserMachineInfo(),
								ref services,
                                null);
            
            Logger.WriteVerbose("Dealer GetToken returned: {0}", token ?? "null");

            string err;
            // The dealer's answer is checked with m_OwnSecurity, not m_Security, so the core's own
            // token does not enter the user token store.
            Token t = m_OwnSecurity.ChallengeToken(token, out err);
            if (err != null || t == null)
            {
                int wait = 60;
                AceLogger.WriteError("Bad token. retry in {0} seconds (err={1} token={2})", wait, err, token ?? "null");
                Task.Factory.StartNew(
                        () => 
                        {
                            System.Threading.Thread.Sleep(wait * 1000); 
                            InitDealerConnection();
                        });
                SelfPermsManager.Instance.SetToken(null);
                return;
            }

            // 65 seconds is just over the 60-second renewal interval, so a token this close to
            // expiry may lapse before the next renewal runs.
            if (t.ExpiresAt < DateTime.Now.AddSeconds(65))
            {
                Logger.WriteWarning("Token {0} expires soon!", token);
            }
			
			ActualDealerUrl = iisUrl;
            InternalCoreToken = t;
			InternalCoreTokenServices = services;
            SelfPermsManager.Instance.SetToken(InternalCoreToken);

            // A successful connection clears the waiting flag set by RequestNewToken, which
            // GetStatus reports.
            m_WaitForToken = false;

            NorvaNoServer.Instance.OnServicesChanged();
			
            NorvaNoServer.Instance.OnPermissionsChanged();

            // Armed here only after the token is stored, so TokenTimer can rely on
            // InternalCoreToken being set.
            if (m_TokenTimer == null)
                m_TokenTimer = new Timer(TokenTimer, null, TokenTimerInterval, Timeout.Infinite);
            else
                m_TokenTimer.Change(TokenTimerInterval, Timeout.Infinite);

            var downSvc = NorvaNoServer.Instance.GetDownloadsServiceUrl();
            if (!string.IsNullOrEmpty(downSvc))
            {
                string dlBase = NorvaNoServer.Instance.BaseDownloadDir;
                // In hub bleach mode, files go under HubBleachFolder instead of BaseDownloadDir;
                // the "core" subfolder is used either way.
                if (NorvaNoServer.Instance.IsHubBleachMode)
                    dlBase = NorvaNoServer.Instance.HubBleachFolder;

                var downDir = Path.Combine(dlBase, "core");
                try
                {
                    if (!Directory.Exists(downDir))
                        Directory.CreateDirectory(downDir);
                    m_Helper.StartDownloads(downSvc, user, downDir);
                    // A dealer proxy also fetches the three package feeds and the db downloads
                    // into their own folders, each created if missing.
                    if (NorvaNoServer.Instance.IsDealerProxy)
                    {
                        string[] packages = { "aocmain", "aochist", "aocday" };
                        var packagesDir = Path.Combine(dlBase, "Packages");
                        if (!Directory.Exists(packagesDir))
                            Directory.CreateDirectory(packagesDir);
                        for (int i = 0; i < packages.Length; ++i)
                        {
                            var dir = Path.Combine(packagesDir, packages[i]);
                            if (!Directory.Exists(dir))
                                Directory.CreateDirectory(dir);
                            m_Helper.AddDownloadInfo(downSvc, "packages/"+packages[i], user, dir);
                        }
                        var dbDir = Path.Combine(downDir, "db");
                        if (!Directory.Exists(dbDir))
                            Directory.CreateDirectory(dbDir);
                        m_Helper.AddDownloadInfo(downSvc, "downloads/db", user, dbDir);
                    }
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, string.Format("fail to download files to {0}", downDir));
                }
            }
        }

        /// <summary>
        /// Renews InternalCoreToken against ActualDealerUrl. The timer is stopped on entry, and it
        /// is re-armed only on success or on the 5-second retry. The reconnect paths leave it
        /// stopped and rely on InitDealerConnection to arm it again.
        /// </summary>
        private void TokenTimer(object state)
        {
            m_TokenTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (!HasOwnToken) // DealerHub or DealerHub_StandBy
                return;

            var iisUrl = ActualDealerUrl;
            string token = RefreshDealerToken(iisUrl, InternalCoreToken.ToString(), InternalCoreToken.ExpiresAt);

            Logger.WriteVerbose("Dealer RenewToken returned: {0}", token ?? "null");

            string newerr;
            // Errors come back as text rather than as exceptions, and errdsc holds the part tested
            // against each known reason. "Rejected" ends the process with exit code -3, and
            // "Invalid" triggers an immediate full reconnect. A bad HTTP response triggers a
            // reconnect only if the current token has already expired, and otherwise a retry in 5
            // seconds. Any other error text falls through to the challenge below.
            if (token != null && token == (rx_i)"^!error!")
            {
                var errdsc = rx.Post;
                AceLogger.WriteError("Token renewal failed. mesg={0}. dealer={1}", token, ActualDealerUrl);
                if (errdsc == "token!Rejected")
                {
                    Logger.WriteCritical("Token Rejected due to Multiple Same User {0} trying to connect. Aborting", Properties.Connection.Default.UserName?.Trim());
                    Environment.Exit(-3);
                    return;
                }
                if (errdsc == "token!Invalid")
                {
                    AceLogger.WriteError("Invalid token (renew). get new token (err={0})", errdsc);
                    Task.Factory.StartNew(
                            () => InitDealerConnection());
                    return;
                }
                if (errdsc == (rx_i)"^token!bad http response")
                {
                    if (InternalCoreToken == null || InternalCoreToken.ExpiresAt < DateTime.Now)
                    {
                        AceLogger.WriteError("Failed to renew token (expired). get new token (err={0})", errdsc);
                        Task.Factory.StartNew(
                            () => InitDealerConnection());
                        return;
                    }
                    else
                    {
                        // just try again
                        m_TokenTimer.Change(5000, Timeout.Infinite);
                        return;
                    }
                }
            }

            // A challenge failure here, including an unknown error string from the renewal, waits
            // 60 seconds and then reconnects from scratch.
            Token t = m_OwnSecurity.ChallengeToken(token, out newerr);
            if (newerr != null || t == null)
            {
                int wait = 60;
                AceLogger.WriteError("Bad token (renew). get new token in {0} seconds (err={1})", wait, newerr);
                Task.Factory.StartNew(
                        () =>
                        {
                            System.Threading.Thread.Sleep(wait * 1000);
                            InitDealerConnection();
                        });
                return;
            }

            InternalCoreToken = t;
            SelfPermsManager.Instance.SetToken(InternalCoreToken);

            m_TokenTimer.Change(TokenTimerInterval, Timeout.Infinite);
        }

        private string RefreshDealerToken(string iisUrl, string oldToken, DateTime expireAt)
        {
            Logger.WriteVerbose("Dealer RenewToken old = {0}", oldToken);

            return m_Helper.RenewToken(iisUrl, oldToken, expireAt);
        }
        
        public bool WaitingForToken { get { return m_WaitForToken; } }

        /// <summary>
        /// Sets the waiting flag even in client mode, where no fetch happens here; the flag is
        /// cleared later, when Login adopts a new internal token.
        /// </summary>
        public void RequestNewToken()
        {
            m_WaitForToken = true; // also in Status
            if (HasOwnToken) // DealerHub or DealerHub_StandBy
            {
                InitDealerConnection();
            }
        }

        private void HandleTimer(object state) // every minute
        {
            m_Timer.Change(Timeout.Infinite, Timeout.Infinite); // stop the curr timer so servics can run more than 1 min.

            ClearOldSessions();

            m_Timer.Change(ClearSessionsTimeout, Timeout.Infinite); // restart
        }

        /// <summary>
        /// An empty user name resolves without a lookup: a local caller gets the anonymous token,
        /// and any other caller gets the core's own token only if its software matches. When the
        /// name passes the pattern test, the lookup key is rebuilt from rx.D2 and rx.D1 joined by
        /// "!" and ends with the software, so the same name under two software values gives two
        /// different keys.
        /// </summary>
        public Token FindToken(string userName, string software)
        {
            if (string.IsNullOrEmpty(userName))
            {
                if (IsLocalClient())
                    return IamAnonymous;
                if (InternalCoreToken != null && InternalCoreToken.Software == software)
                    return InternalCoreToken;
                return null;
            }

            if (userName == (rx)@"^(\w+)@(\w+)$")
            {
                userName = rx.D2 + "!" + rx.D1 + "!" + software;
            }

            string e;
            Token t = m_Security.GetToken(userName, out e);
            if (e != null)
                return null;
            return t;
        }

        /// <summary>
        /// Clears InternalCoreToken only in client mode, and only when the given token has the same
        /// id. GetTokenId compares unwrapped ids, so a UserlessToken and the token it wraps count
        /// as the same.
        /// </summary>
        public bool ResetInternalToken(Token tokenTocheck)
        {
            if ((HasOwnToken) || (InternalCoreToken == null) || (tokenTocheck == null))
                return false;

            if (GetTokenId(tokenTocheck) == GetTokenId(InternalCoreToken))
            {
                InternalCoreToken = null;
                return true;
            }
            return false;
        }

        public void RemoveToken(Token t)
        {
            // redirect the request to security !! (that will redirect it here)
            if (t == null)
                return;
            m_Security.RemoveToken(t);
        }

        /// <summary>
        /// Null tokens are ignored; for any other token the server is told that the user logged
        /// off.
        /// </summary>
        public void OnRemoveSession(Token token)
        {
            if(token == null)
            {
                return;
            }
            NorvaNoServer.Instance.OnUserLogoff(token);
        }

        /// <summary>
        /// Only remote tokens are considered, so local tokens are never removed here. The loop
        /// returns after the first expired token it removes, so each timer pass removes at most
        /// one.
        /// </summary>
        void ClearOldSessions()
        {
            List<Token> ll = m_Security.GetAlltokens();
            foreach(Token t in ll)
            {
                if(!Security.IsLocalIp(t.Ip))
                {
                    if (t.Expired)
                    {
                        m_Security.RemoveToken(t);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Matches on dealer user and software only, so an expired token still counts as connected
        /// until it is removed.
        /// </summary>
        internal bool IsUserConnected(Token newtoken)
        {
            List<Token> ll = m_Security.GetAlltokens();
            foreach (Token t in ll)
            {
                if (t.DealerUser == newtoken.DealerUser && t.Software == newtoken.Software)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each entry is (dealer user, software, "L" for a local IP or "R" otherwise), and the set
        /// merges duplicate sessions. Expired tokens are skipped, and an empty set is returned
        /// before Init.
        /// </summary>
        public HashSet<Tuple<string, string, string>> GetUsers()
        {
            var connections = new HashSet<Tuple<string, string, string>>();
            if (m_Security == null)
                return connections;

            var ll = m_Security.GetAlltokens();
            foreach (var t in ll)
            {
                if (!t.Expired)
                {
                    var type = "R";
                    if(Security.IsLocalIp(t.Ip))
                    {
                        type = "L";
                    }
                    connections.Add(Tuple.Create(t.DealerUser, t.Software, type));
                }
            }
            return connections;
        }

        /// <summary>
        /// The WCF operation context is checked first, then the HTTP listener context. Null is
        /// returned when the call comes through neither.
        /// </summary>
        public static string GetClientIp()
        {
            try
            {
                OperationContext op = OperationContext.Current;

                if (op != null)
                    return Security.GetClientIp();

                HttpListenerContext ctx = HttpRPCServer.Context;

                return ctx == null ? null :
                        ctx.Request.RemoteEndPoint.Address.ToString();
            }
            catch (Exception e)
            {
                throw (E)("Cannot get client address: " + e.Message);
            }
        }

        /// <summary>
        /// Passes GetClientIp as a delegate, so the address is looked up only when Security needs
        /// it.
        /// </summary>
        public static bool IsLocalClient()
        {
            return Security.IsLocalClient(GetClientIp);
        }

        /// <summary>
        /// Checks a login in a fixed order: core readiness, non-null token text, non-empty user,
        /// and remote access only when HasOwnToken. Then the token is parsed and the user cap is
        /// checked. Only after these checks is the token challenged and stored. Errors are returned
        /// through errmsg with a "!error!" prefix, and the result is null on failure and "ok" on
        /// success.
        /// </summary>
        public string Login(string userid, string tokenstr, Dictionary<string, string> tservices, out string errmsg)
        {
            if (NorvaNoServer.Instance.CoreStatus() != LanralinCoreStatus.Ready)
            {
                Logger.WriteWarning("Login called before core is ready: user={0} token={1} services={2}",
                    userid, tokenstr ?? "null",
                    tservices == null ? "null" : string.Join(",", tservices.Select(x => x.Key+"="+x.Value)));
                errmsg = "!error!NOR!Core Not Ready";
                return null;
            }
            Logger.WriteVerbose("Login: user={0} token={1} services={2}", 
                userid, tokenstr ?? "null",
                    tservices == null ? "null" : string.Join(",", tservices.Select(x => x.Key + "=" + x.Value)));
			errmsg = "";
			bool isLocal = IsLocalClient();
            bool isAnon = string.IsNullOrEmpty(userid);
            if (tokenstr == null)
            {
                errmsg = CoreResult.InvalidParameters.ToString();
                return null;
            }
            if (isAnon)
            {
                errmsg = "!error!INV!Invalid empty user";
                return null;
            }
            if (!isLocal && !HasOwnToken) // DealerHub or DealerHub_StandBy
            {
                errmsg = "!error!INV!remote users not supported";
                return null;
            }

            Token flichecktoken = Token.Parse(tokenstr, m_Security.Options, out errmsg);
            if (errmsg != null)
            {
                errmsg = "!error!" + errmsg;
                return null;
            }
            // The cap applies only to remote callers. A user whose dealer user and software pair
            // already holds a token may log in again at the cap, for example to reconnect.
            if (!isLocal && (GetRemoteUsersCount() >= m_MaxUsers) && !IsUserConnected(flichecktoken))
            {
                errmsg = "!error!PRM!Too Many Users Connected";
                return null;
            }

            // The lookup happens before the challenge, to learn whether this login replaces an
            // existing token; that is passed to OnUserLogin as replaceToken.
            Token tokenToRemove = m_Security.GetToken(tokenstr, out errmsg);
            bool replaceToken = tokenToRemove != null;

            if (!VerifySamePerms(flichecktoken, out errmsg))
            {
                Logger.WriteWarning("Login for user {0} with token {1} denied: {2}", userid, tokenstr, errmsg);
                return null;
            }

            Token t = m_Security.ChallengeToken(tokenstr, out errmsg);
            if (errmsg != null)
            {
                errmsg = "!error!" + errmsg;
                return null;
            }
            if (t == null)
            {
                errmsg = "!error!unexpected null token";
                return null;
            }

            if (t.ExpiresAt < DateTime.Now.AddSeconds(65))
            {
                Logger.WriteWarning("Token for user {0} expires soon! ({1})", t.UserId, tokenstr);
            }

            // From here on the token may be a UserlessToken wrapper when NoUserData is set.
            // Comparisons below therefore use GetTokenId.
            t = GetToken(t);

            if (!HasOwnToken) // DealerHub or DealerHub_StandBy
            {
                // In client mode, a login is taken as the core's own token when no internal token
                // exists yet, when it has the same id as the current one, or when its software is
                // "ace".
                if (InternalCoreToken == null || 
                    GetTokenId(InternalCoreToken) == GetTokenId(t) ||
                    t.Software == "ace")
                {
                    // The changes are measured against the old token and services before they are
                    // replaced, so that only real changes raise the server events below.
                    bool perms_changed = IsTokenPermissionsChanged(InternalCoreToken, t);
                    bool services_changed = IsTokenServicesChanged(InternalCoreTokenServices, tservices);

                    Logger.WriteVerbose("Login for user={0} perms changed={1} services changed={2}", 
                        userid, perms_changed, services_changed);

                    InternalCoreToken = t;
                    InternalCoreTokenServices = tservices;

                    string chdns;
                    // The core hub DNS comes from the login's services when present, and otherwise
                    // falls back to BaseCoreHubDNS.
                    if (tservices == null || !tservices.TryGetValue(FensaVio.Misc.CoreHubDnsName, out chdns))
                        chdns = FensaVio.Misc.BaseCoreHubDNS;
                    FensaVio.Misc.SetCoreHubDns(chdns);

                    string strdate;
                    DateTime osupdtime;
                    // MinLanralinCertificateIssueDate is updated only when the services carry a
                    // MinOSUpgTime value that parses.
                    if (tservices != null && tservices.TryGetValue("MinOSUpgTime", out strdate) && DateTimeParser.TryParseExact(strdate, out osupdtime))
                    {
                        Logger.WriteInfo("Setting MinOSUpgTime to {0}", osupdtime);
                        Lanralin.Utils.Security.MinLanralinCertificateIssueDate = osupdtime;
                    }

                    m_WaitForToken = false;
                    if (services_changed)
                        NorvaNoServer.Instance.OnServicesChanged();
                    if (perms_changed)
                        NorvaNoServer.Instance.OnPermissionsChanged();
                }
            }

            NorvaNoServer.Instance.OnUserLogin(t, replaceToken);

            if (!isAnon && Properties.WCFService.Default.EnableInspection)
            {
                // Maps the token hash to the WCF session id, so FindByWcfSession can later find
                // the token from a session id alone.
                uint tsh = Security.CalcTokenHash(tokenstr);
                var opCtx = OperationContext.Current;
                if(opCtx != null)
                    AddWcfSession(tsh, opCtx.SessionId);  // hash from (token) --> http/wcf sessionid
                // else itsjust an http call
            }

            return isAnon ? "" : "ok";
        }

        /// <summary>
        /// Compares only the permissions listed in m_PermsToVerify between the core's own token and
        /// a login token. It always passes in client mode or before the core has its own token. Two
        /// null permission sets match, and one null set fails. For example, a current "td" of 2
        /// against a new "td" of 1 fails, and so does "td" being present on only one side.
        /// </summary>
        private bool VerifySamePerms(Token newtoken, out string err)
        {
            err = null;
            if (!HasOwnToken || InternalCoreToken == null) // DealerHub or DealerHub_StandBy
                return true;
            
            var curperms = m_Security.GetTokenPerms(InternalCoreToken);
            var newperms = m_Security.GetTokenPerms(newtoken);

            bool curz = curperms == null;
            bool newz = newperms == null;
            if (curz && newz)
                return true;
            if (curz || newz)
            {
                err = "!error!PERM!Permissions mismatch";
                return false;
            }
            foreach (string perm in curperms.Perms.Keys)
            {
                int curval = curperms.Perms[perm];
                if (m_PermsToVerify.Contains(perm))
                {
                    int newval;
                    if (!newperms.Perms.TryGetValue(perm, out newval) || newval != curval)
                    {
                        err = "!error!PERM!Permissions mismatch for " + perm;
                        return false;
                    }
                }
            }
            foreach (string perm in newperms.Perms.Keys)
            {
                if (m_PermsToVerify.Contains(perm) && !curperms.Perms.ContainsKey(perm))
                {
                    err = "!error!PERM!Permissions mismatch for " + perm;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A missing old token or old permission set counts as changed, and a missing new one
        /// counts as unchanged. Otherwise every permission and its value is compared in both
        /// directions, so an added, removed or altered entry counts as changed.
        /// </summary>
        private bool IsTokenPermissionsChanged(Token oldToken, Token newToken)
        {
            if (oldToken == null)
                return true;
            if (newToken == null)
                return false;

            var oldperms = m_Security.GetTokenPerms(oldToken);
            var newperms = m_Security.GetTokenPerms(newToken);
            if (oldperms == null)
                return true;
            if (newperms == null)
                return false;
            foreach (string perm in oldperms.Perms.Keys)
            {
                var val = oldperms.Perms[perm];
                int newval;
                if (!newperms.Perms.TryGetValue(perm, out newval) || newval != val)
                    return true;
            }
            foreach (string perm in newperms.Perms.Keys)
            {
                if (!oldperms.Perms.ContainsKey(perm))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same rules as IsTokenPermissionsChanged, applied to service maps. For example,
        /// {a=1} against {a=1,b=2} counts as changed because of the added key, and a null new map
        /// counts as unchanged.
        /// </summary>
        private bool IsTokenServicesChanged(Dictionary<string, string> oldServices, Dictionary<string, string> newServices)
        {
            if (oldServices == null)
                return true;
            if (newServices == null)
                return false;
            foreach (string svc in oldServices.Keys)
            {
                var val = oldServices[svc];
                string newval;
                if (!newServices.TryGetValue(svc, out newval) || newval != val)
                    return true;
            }
            foreach (string svc in newServices.Keys)
            {
                if (!oldServices.ContainsKey(svc))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a token hash to the WCF session ids that logged in with that token; it is filled by
        /// AddWcfSession.
        /// </summary>
        ConcurrentDictionary<uint, HashSet<string>> wcfSessions;

        /// <summary>
        /// Per-user named counters, keyed by user id. Each inner map is locked during reads and
        /// writes.
        /// </summary>
        ConcurrentDictionary<string, DSi<int>> userStats;
        ConcurrentDictionary<string, DSi<int>> clusterStats;

        /// <summary>
        /// In client mode, a renewal requires an existing internal token. A "Rejected" answer is
        /// handed back to the caller, and if the session's token is the internal one, that internal
        /// token is cleared first. A valid new token replaces InternalCoreToken only when the ids
        /// match, so renewals of other users' tokens leave it untouched.
        /// </summary>
        public string RenewToken(string sid, string newToken)
        {
            string err;

            if (!HasOwnToken) // DealerHub or DealerHub_StandBy
            {
                if (InternalCoreToken == null)
                    return "!error!TOK!Not logged in";
                if (newToken == "!error!token!Rejected")
                {
                    string err2;
                    Token tok = NorvaNoServer.Instance.SecurityManager.GetUserToken(sid, out err2);
                    if (ResetInternalToken(tok))
                    {
                        Logger.WriteInfo("RenewToken Rejected error: reset internal core token");
                    }
                    return newToken;
                }
            }

            Token t = m_Security.ChallengeToken(newToken, out err);
            if (err != null)
                return "!error!" + err;

            if (!HasOwnToken) // DealerHub or DealerHub_StandBy
            {
                t = GetToken(t);
                if (GetTokenId(t) == GetTokenId(InternalCoreToken))
                {
                    InternalCoreToken = t;
                }
            }
            return "ok";
        }
        /// <summary>
        /// Uses the wrapped token's id for a UserlessToken, so a wrapped and an unwrapped copy of
        /// the same token compare equal.
        /// </summary>
        public static string GetTokenId(Token token)
        {
            return token is UserlessToken ? ((UserlessToken)token).OrigToken.Id : token.Id;
        }

        /// <summary>
        /// Counts distinct (dealer user, software) pairs among unexpired remote tokens. In
        /// unsecured mode only intranet tokens count. An "excel" pair is skipped when the same user
        /// has another software pair. For example, alice/ace, alice/excel and bob/excel give a
        /// count of 2.
        /// </summary>
        internal int GetRemoteUsersCount()
        {
            HashSet<Tuple<string, string>> users = new HashSet<Tuple<string, string>>();
            var ll = m_Security.GetAlltokens();
            foreach (Token t in ll)
            {
                if (!t.Expired && !Security.IsLocalIp(t.Ip))
                {
                    if (!m_Security.Options.Secured && !t.IsIntranet)
                        continue;
                    Tuple<string, string> uk =
                        Tuple.Create(t.DealerUser, t.Software);
                    if (!users.Contains(uk))
                        users.Add(uk);
                }
            }
            int cnt = 0;
            foreach (Tuple<string, string> u in users)
            {
                if ((u.Item2 == "excel") &&
                    users.Count(x => x.Item1 == u.Item1) > 1)
                    continue;
                cnt++;
            }
            return cnt;
        }

        /// <summary>
        /// An empty user id gives InternalCoreToken in client mode, where it may be null, or when
        /// the core already holds its own token. A null id that reaches the check after that
        /// returns the "anon user" error, and other ids are looked up in m_Security.
        /// </summary>
        public Token GetUserToken(string userId, out string errmsg)
        {
            if (m_Security == null)
            {
                errmsg = "!erore!INT!need init";
                return null;
            }
            bool isanon = string.IsNullOrEmpty(userId);
            if (isanon)
            {
                if (!HasOwnToken || InternalCoreToken != null) // DealerHub or DealerHub_StandBy
                {
                    errmsg = null;
                    return InternalCoreToken;
                }
            }
            if (userId == null)
            {
                errmsg = "anon user";
                return null;
            }
            return m_Security.GetToken(userId, out errmsg);
        }

        /// <summary>
        /// An empty session id is accepted only from a local caller, and then the core's own token
        /// is returned if it is unexpired and has an "ht" permission above 0. With no internal
        /// token, GetTokenPermission returns -1, and the message stays "invalid session id". A
        /// non-empty id must be all digits or parse as a CoreToken before it is challenged.
        /// </summary>
        public Token GetSecuredToken(string sid, out string errmsg)
        {
            errmsg = null;
            if (string.IsNullOrEmpty(sid))
            {
                string mesg = "!error!INV!invalid session id";
                if (IsLocalClient())
                {
                    if (InternalCoreToken != null && InternalCoreToken.Expired)
                    {
                        mesg = "!error!tkn!token expired";
                    }
                    else if (GetTokenPermission(InternalCoreToken, "ht") > 0)
                    {
                        return GetToken(InternalCoreToken);
                    }
                    else if (InternalCoreToken != null)
                    {
                        mesg = "!error!prm!no API permission";
                    }
                }
                errmsg = mesg;
                return null;
            }

            CoreToken flichecktoken;
            if (sid != null && sid != (rx)@"^\d+$" && !CoreToken.TryParse(sid, out flichecktoken))
            {
                errmsg = "bad token id. NaN";
                return null;
            }

            Token t = m_Security.ChallengeToken(sid, out errmsg);
            if (errmsg != null)
                return null;
            if (t == null)
            {
                errmsg = "!error!INV!null token with no error description. oops.";
            }
            return GetToken(t);
        }

        /// <summary>
        /// When NoUserData is set, each returned token is wrapped in a new UserlessToken, so
        /// callers must compare tokens with GetTokenId rather than by reference.
        /// </summary>
        private Token GetToken(Token token)
        {
            return Properties.Settings.Default.NoUserData ? new UserlessToken(token) : token;
        }

        /// <summary>
        /// TryAdd leaves existing keys alone, so calling this more than once adds no duplicates.
        /// Each listed software gets the "ht" permission.
        /// </summary>
        private void InitFixedSoftwarePerms()
        {
            if (inited)
                return;

            m_FixedSoftwarePerms.TryAdd("ace", new HashSet<string> { "ht" });
            m_FixedSoftwarePerms.TryAdd("core", new HashSet<string> { "ht" });
            m_FixedSoftwarePerms.TryAdd("excel", new HashSet<string> { "ht" });
            m_FixedSoftwarePerms.TryAdd("wace", new HashSet<string> { "ht" });
            m_FixedSoftwarePerms.TryAdd("mz", new HashSet<string> { "ht" });
            m_FixedSoftwarePerms.TryAdd("angjack", new HashSet<string> { "ht" });
            m_FixedSoftwarePerms.TryAdd("pam", new HashSet<string> { "ht" });
            m_FixedSoftwarePerms.TryAdd("coreexport", new HashSet<string> { "ht" });
        }

        /// <summary>
        /// The lookup lower-cases both arguments, so ("Excel", "HT") returns true. An empty or null
        /// argument always returns false.
        /// </summary>
        public bool isSoftwareFixedPerm(string software, string perm)
        {
            if (string.IsNullOrEmpty(perm) || string.IsNullOrEmpty(software))
                return false;

            InitFixedSoftwarePerms();

            HashSet<string> perms;
            if (!m_FixedSoftwarePerms.TryGetValue(software.ToLower(), out perms) || !perms.Contains(perm.ToLower()))
                return false;
            return true;
        }

        /// <summary>
        /// Returns -1 when there is no user or no token, and 1 for a fixed software permission,
        /// whatever the token itself holds. Otherwise it returns the token's own value.
        /// </summary>
        public int GetPermission(string userId, string perm)
        {
            if (m_Security == null)
                return -1;
            string errmsg;
            Token t = GetUserToken(userId, out errmsg);
            if (!string.IsNullOrEmpty(errmsg) || t == null)
                return -1;

            if (isSoftwareFixedPerm(t.Software, perm))
                return 1;

            return GetTokenPermission(t, perm);
        }

        private int GetTokenPermission(Token token, string perm)
        {
            if (token == null || m_Security == null)
                return -1;
            return m_Security.GetTokenPermission(token, perm);
        }

        public string GetServicePermissions(string userId)
        {
            if (m_Security == null)
                return string.Empty;
            string errmsg;
            Token t = GetUserToken(userId, out errmsg);
            if (!string.IsNullOrEmpty(errmsg) || t == null)
                return string.Empty;
            return m_Security.GetTokenPermissions(t);
        }

        /// <summary>
        /// The Permissions attribute is added only in client mode; WaitingForToken is always
        /// written.
        /// </summary>
        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            XmlElement el = doc.CreateElement("ConnectionSession");
            el.SetAttribute("WaitingForToken", WaitingForToken.ToString());
            if (!HasOwnToken) // DealerHub or DealerHub_StandBy
            {
                el.SetAttribute("Permissions", GetServicePermissions(userId));
            }
            return el;
        }

        /// <summary>
        /// Scans every token hash for the session id, then looks up the token using the hash's
        /// decimal text. A lookup error returns null rather than going on to other hashes.
        /// </summary>
        public Token FindByWcfSession(string wcfsession)
        {
            if (string.IsNullOrEmpty(wcfsession))
                return null;
            foreach (uint sh in wcfSessions.Keys)
            {
                var sess = wcfSessions[sh];
                if (sess.Contains(wcfsession))
                {
                    string err;
                    Token t = m_Security.GetToken(sh.ToString(), out err);
                    if (err != null)
                        return null;
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the session id to the set for this token hash; the set is created when the hash is
        /// first seen.
        /// </summary>
        private void AddWcfSession(uint tokenhash, string wcfSessionId)
        {
            HashSet<string> hps = wcfSessions.GetOrAdd(tokenhash, new HashSet<string>());

            if (!hps.Contains(wcfSessionId))
                hps.Add(wcfSessionId);
        }

        /// <summary>
        /// Statistics are recorded only for users that currently hold a token. With doadd true the
        /// counter is added to the stored value, and with false it replaces it. For example, 5 then
        /// 3 gives 8 when adding, or 3 when replacing.
        /// </summary>
        public void AddUserStats(string userId, string statId, int counter, bool doadd = true)
        {
            if(!m_Security.UserHasToken(userId))
            {
                return;
            }

            DSi<int> userStat;
            if(!userStats.TryGetValue(userId, out userStat))
            {
                userStat = new DSi<int>();
                userStats.TryAdd(userId, userStat);
            }
            lock (userStat)
            {

                if (!userStat.ContainsKey(statId))
                {
                    userStat.Add(statId, counter);
                }
                else
                {
                    if (doadd)
                        userStat[statId] += counter;
                    else
                        userStat[statId] = counter;
                }
            }
        }

        /// <summary>
        /// Stores under the statistic id with ".Cnt" appended, so "quotes" becomes "quotes.Cnt",
        /// kept apart from the plain "quotes" value.
        /// </summary>
        public void AddUserCounterStats(string userId, string statId, int counter)
        {
            AddUserStats(userId, statId + ".Cnt", counter);
        }

        /// <summary>
        /// Always adds to the stored value, keyed by cluster id, in a separate map from userStats;
        /// users without a token are ignored.
        /// </summary>
        public void AddClusterStats(string userId, string clusterId, int counter)
        {
            if (!m_Security.UserHasToken(userId))
            {
                return;
            }

            DSi<int> userStat;
            if (!clusterStats.TryGetValue(userId, out userStat))
            {
                userStat = new DSi<int>();
                clusterStats.TryAdd(userId, userStat);
            }
            lock (userStat)
            {

                if (!userStat.ContainsKey(clusterId))
                {
                    userStat.Add(clusterId, counter);
                }
                else
                {
                    userStat[clusterId] += counter;
                }
            }
        }

        /// <summary>
        /// The list is built while holding the user's lock, so it is a snapshot that later updates
        /// do not change.
        /// </summary>
        public List<Tuple<string, int>> GetUserStats(string userId)
        {
            DSi<int> userStat;
            List<Tuple<string, int>> ret = new List<Tuple<string, int>>();
            if (!m_Security.UserHasToken(userId))
            {
                return ret;
            }
            if (!userStats.TryGetValue(userId, out userStat))
            {
                return ret;
            }

            lock (userStat)
            {
                foreach (string key in userStat.Keys)
                {
                    var item = new Tuple<string, int>(key, userStat[key]);
                    ret.Add(item);
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns 0 both for a missing statistic and for a user without a token, so 0 cannot tell
        /// these apart from a real zero.
        /// </summary>
        public int GetUserStat(string userId, string id)
        {
            DSi<int> userStat;
            if (!m_Security.UserHasToken(userId))
            {
                return 0;
            }
            if (!userStats.TryGetValue(userId, out userStat))
            {
                return 0;
            }

            int retval = 0;
            lock (userStat)
            {
                if (userStat.TryGetValue(id, out retval))
                    return retval;
                return 0;
            }
        }

        /// <summary>
        /// Each entry is (cluster id, counter, the value returned by GetClusterFromId divided by
        /// 1000 with integer division, so 2500 gives 2). Clusters that ClusterManager no longer
        /// knows are collected and removed after the loop, because the map cannot be changed while
        /// it is being enumerated.
        /// </summary>
        public List<Tuple<string, int, int>> GetClusterStats(string userId)
        {
            DSi<int> userStat;
            List<Tuple<string, int, int>> ret = new List<Tuple<string, int, int>>();
            if (!m_Security.UserHasToken(userId))
            {
                return ret;
            }
            if (!clusterStats.TryGetValue(userId, out userStat))
            {
                return ret;
            }

            HashSet<string> toRemove = new HashSet<string>();
            lock (userStat)
            {
                foreach (string key in userStat.Keys)
                {
                    int x;
                    Cluster c = ClusterManager.Instance.GetClusterFromId(key, out x);
                    if(c == null)
                    {
                        toRemove.Add(key);
                        continue;
                    }
                    var item = new Tuple<string, int, int>(key, userStat[key], x / 1000);
                    ret.Add(item);
                }
                foreach(string key in toRemove)
                {
                    userStat.Remove(key);
                }
                return ret;
            }
        }

        /// <summary>
        /// AddOrUpdate adds the bytes to any existing total, so 100 and then 50 for the same user
        /// gives 150. A null user id is ignored.
        /// </summary>
        public void AddUsageStats(string userId, long bytes)
        {
            if (userId == null)
                return;
            m_UsageStats.AddOrUpdate(userId, bytes, (k, v) => { v += bytes; return v; });
        }

        /// <summary>
        /// Count covers unexpired tokens only. TotalBytes sums every user ever recorded, including
        /// users whose tokens are gone.
        /// </summary>
        public ApiUsersData GetUsageStats()
        {
            var ret = new ApiUsersData();
            var tokens = m_Security.GetAlltokens();
            foreach (var t in tokens)
            {
                if (!t.Expired)
                {
                    ret.Count++;
                }
            }
            ret.TotalBytes = m_UsageStats.Sum(x => x.Value);
            return ret;
        }

    }
}
