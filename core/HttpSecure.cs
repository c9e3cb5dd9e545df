/*
 * Exposes two single-instance WCF services: one for login, token renewal, disconnect and session
 * listing, and one for status, core info and properties. Most operations first add a wildcard
 * cross-origin header through HttpSecurity and add one to a per-operation counter. The real work
 * goes to NorvaNoServer.Instance and its SecurityManager. Each service keeps its counters in an
 * int array indexed by a private enum, and GetCounters and ResetCounters read and clear them.
 * ProjectInstaller registers the process as a Windows service that runs under LocalSystem.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Lanralin.Core {
  /// <summary>
  /// Sets the CORS header on the current WCF web response.
  /// </summary>
  public static class HttpSecurity {
    public static void AllowCrossDomain() {
      // Outside a WCF web operation there is no current context, so nothing is set.
      if (WebOperationContext.Current == null)
        return;

      const string Origin = "Access-Control-Allow-Origin";
      WebHeaderCollection headers =
          WebOperationContext.Current.OutgoingResponse.Headers;
      // The header is already '*' when one operation calls another, as GetCoreInfo does with
      // GetStatus, and adding it again would append a second value.
      if (headers.Get(Origin) == "*")
        return;
      headers.Add(Origin, "*");
    }
  }

  /// <summary>
  /// RunInstaller lets installer tools find this class. Its ServiceName matches the one Program
  /// sets, CoreService.
  /// </summary>
  [RunInstaller(true)]
  public class ProjectInstaller : Installer {
    private ServiceProcessInstaller process;
    private ServiceInstaller service;

    public ProjectInstaller() {
      process = new ServiceProcessInstaller();
      process.Account = ServiceAccount.LocalSystem;
      service = new ServiceInstaller();
      service.ServiceName = "CoreService";
      Installers.Add(process);
      Installers.Add(service);
    }
  }

  /// <summary>
  /// A single instance with Multiple concurrency serves all calls in parallel on one object, which
  /// is why counters change only through Interlocked.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
      ConcurrencyMode = ConcurrencyMode.Multiple,
      MaxItemsInObjectGraph = 1048576)]
  [ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
  public class LanralinSession : ILanralinSession, IHaveCounters {
    public static readonly LanralinSession Instance;
    public const string Name = "Lanralin/Core/LanralinSession";

    static LanralinSession() {
      Instance = new LanralinSession();
    }

    /// <summary>
    /// The initial value is replaced through the out parameter in the constructor.
    /// </summary>
    internal Collections.DSi<WebGetAttribute> m_GetAttributes = new Collections.DSi<WebGetAttribute>();
    /// <summary>
    /// There is one slot per Cnt member, and m_CntNames comes from the same enum. The enum order is
    /// the index, so adding a member needs no other change.
    /// </summary>
    private int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length];
    private string[] m_CntNames = Enum.GetNames(typeof(Cnt));
    private enum Cnt {
      Login,
      RenewToken,
      Disconnect,
    }


    private LanralinSession() {
      NorvaNoServer.CollectWebAttributes(typeof(ILanralinSession), out m_GetAttributes);
      ResetCounters();
    }

    /// <summary>
    /// Returns errorMsg when SecurityManager reports one, or when it returns a token that is
    /// neither empty, "ok" nor the token passed in. Otherwise returns userToken, so for token "abc"
    /// both "abc" and "ok" mean success. Exceptions are logged and rethrown.
    /// </summary>
    private string Login(string userid, string token, Dictionary<string,string> services) {
      // Only the presence of the token is logged, never its value.
      Lanralin.Logger.WriteVerbose("LanralinSession.Login({0},{1},{2})", userid??"null", token != null ? "***" : "null", services!=null ? services.Count.ToString() : "null");
      try {
        HttpSecurity.AllowCrossDomain();
        IncrementCounter(Cnt.Login);

        string errorMsg;
        string userToken = NorvaNoServer.Instance.SecurityManager.Login(userid, token, services, out errorMsg);

        // && binds tighter than ||, so the token checks form one group.
        if (!String.IsNullOrEmpty(errorMsg) 
            || !String.IsNullOrEmpty(userToken) && userToken != "ok" && userToken != token) {
          Lanralin.Logger.WriteWarning("Login error for user {0}: {1}", userid, errorMsg);
          return errorMsg;
        }

        // update good logins counter
        string status;
        // The lookup uses the token passed in, not the returned one. A null result only skips the
        // per-user stat.
        var stok = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(token, out status);
        if (stok != null)
          NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(stok.Id, m_CntNames[(int)Cnt.Login], 1);
        return userToken;
      }
      catch (Exception ex) {
        AceLogger.WriteException(ex, "exception in LanralinSession.Login()");
        throw;
      }
    }

    public string Login(string userid, string token) {
      return Login(userid, token, null);
    }

    /// <summary>
    /// A null info returns the InvalidParameters name as text without calling Login, so no header
    /// is set and no counter changes.
    /// </summary>
    public string LoginExt(string userid, LoginInfo info) {
      if (info == null)
        return CoreResult.InvalidParameters.ToString();
      return Login(userid, info?.Token, info?.GetServices());
    }

    public string RenewToken(string sid, string token) {
      HttpSecurity.AllowCrossDomain();
      IncrementCounter(Cnt.RenewToken);

      return NorvaNoServer.Instance.SecurityManager.RenewToken(sid, token);
    }

    /// <summary>
    /// Returns "no user found" when sid resolves to no token, and the status text when the lookup
    /// reported one. Otherwise it removes the token and returns an empty string.
    /// </summary>
    public string Disconnect(string sid) {
      HttpSecurity.AllowCrossDomain();
      IncrementCounter(Cnt.Disconnect);

      string status;
      var tok = NorvaNoServer.Instance.SecurityManager.GetUserToken(sid, out status);
      if (tok == null)
        return "no user found";
      // The internal token reset runs before the status check, so it happens even when a status
      // text is returned.
      if (NorvaNoServer.Instance.SecurityManager.ResetInternalToken(tok)) {
        Logger.WriteInfo("Session Disconnect: reset internal core token");
      }
      if (!String.IsNullOrEmpty(status))
          return status;
      NorvaNoServer.Instance.SecurityManager.RemoveToken(tok);
      return "";
    }

    public SessionUser[] GetSessions() {
      HttpSecurity.AllowCrossDomain();
      var users = NorvaNoServer.Instance.GetSessions();
      return users.ToArray();
    }

    private void IncrementCounter(Cnt c) {
			System.Threading.Interlocked.Increment(ref m_Cnt[(int)c]);
		}

    /// <summary>
    /// Pairs each counter name with its current value, in enum order.
    /// </summary>
    public List<Tuple<String, int>> GetCounters() {
      List<Tuple<String, int>> res = new List<Tuple<string, int>>();
      for (int n = 0; n < m_Cnt.Length; n++) {
        res.Add(new Tuple<string, int>(m_CntNames[n], m_Cnt[n]));
      }
      return res;
    }

    /// <summary>
    /// Also called by the constructor so that counting starts from zero.
    /// </summary>
    public void ResetCounters() {
      for (int n = 0; n < m_Cnt.Length; n++) {
        m_Cnt[n]=0;
      }
    }
  }

  /// <summary>
  /// Follows the same single-instance, counter and header pattern as LanralinSession.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
      ConcurrencyMode = ConcurrencyMode.Multiple,
      MaxItemsInObjectGraph = 1048576)]
  [ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
  public class LanralinInfo : ILanralinInfo, IHaveCounters {
    public static readonly LanralinInfo Instance;

    public const string Name = "Lanralin/Core/LanralinInfo";

    static LanralinInfo() {
      Instance = new LanralinInfo();
    }

    internal Collections.DSi<WebGetAttribute> m_GetAttributes = new Collections.DSi<WebGetAttribute>();
    private int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length];
    private string[] m_CntNames = Enum.GetNames(typeof(Cnt));
    private enum Cnt {
      GetStatus,
      GetCoreInfo,
      GetCoreProperty,
      GetUserProperty,
      GetStatusExt,
    }

    private LanralinInfo() {
      NorvaNoServer.CollectWebAttributes(typeof(ILanralinInfo), out m_GetAttributes);
      ResetCounters();

    }


    public LanralinCoreStatus GetStatus() {
      HttpSecurity.AllowCrossDomain();
      IncrementCounter(Cnt.GetStatus);

      return NorvaNoServer.Instance.CoreStatus();
    }

    public CoreSystemStatus GetStatusExt(bool? includeUsers) {
      HttpSecurity.AllowCrossDomain();
      IncrementCounter(Cnt.GetStatusExt);

      // A null includeUsers counts as true.
      return NorvaNoServer.Instance.CoreStatusExt(includeUsers.GetValueOrDefault(true));
    }

    /// <summary>
    /// Returns null when core status isn't Ok, when sid doesn't resolve cleanly, or when the
    /// document is empty or fails to parse. Calling GetStatus also counts one GetStatus call.
    /// </summary>
    public XElement GetCoreInfo(string sid) {
      HttpSecurity.AllowCrossDomain();
      IncrementCounter(Cnt.GetCoreInfo);

      if (GetStatus() != LanralinCoreStatus.Ok)
        return null;
      string result = string.Empty;
      var tok = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out result);
      if (tok == null || !String.IsNullOrEmpty(result)) {
        AceLogger.WriteError("LanralinInfo GetCoreInfo(): unable to get session for {0} ({1})", sid, result ?? "null");
        return null;
      }

      var doc = NorvaNoServer.Instance.GetCoreInfo(tok.Id);
      if (doc == null || doc.DocumentElement == null)
        return null;
      try {
        // Converts the XmlDocument root to an XElement by parsing its outer XML again.
        return XElement.Parse(doc.DocumentElement.OuterXml);
      }
      catch {
        AceLogger.WriteError("LanralinInfo GetCoreInfo(): Failed to Parse {0}", doc.DocumentElement.OuterXml);
        return null;
      }
    }

    /// <summary>
    /// The sid only gates access. The property is read server-wide, while GetUserProperty reads it
    /// for tok.Id.
    /// </summary>
    public string GetCoreProperty(string sid, string pname) {
      HttpSecurity.AllowCrossDomain();
      IncrementCounter(Cnt.GetCoreProperty);

      string result = string.Empty;
      var tok = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out result);
      if (tok == null || !String.IsNullOrEmpty(result))
        return null;
      return NorvaNoServer.Instance.GetCoreProperty(pname);
    }

    public string GetUserProperty(string sid, string pname) {
      HttpSecurity.AllowCrossDomain();
      IncrementCounter(Cnt.GetUserProperty);

      string result = string.Empty;
      var tok = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out result);
      if (tok == null || !String.IsNullOrEmpty(result))
        return null;
      return NorvaNoServer.Instance.GetUserProperty(tok.Id, pname);
    }

    /// <summary>
    /// Sets no header and changes no counter. Returns null unless sid resolves with an empty
    /// status.
    /// </summary>
    public string GetSecret(string sid) {
      string result = string.Empty;
      var tok = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out result);
      if (tok == null || !String.IsNullOrEmpty(result))
        return null;
      return NorvaNoServer.Instance.Secret;
    }

    private void IncrementCounter(Cnt c) {
			System.Threading.Interlocked.Increment(ref m_Cnt[(int)c]);
		}

    public List<Tuple<String, int>> GetCounters() {
      List<Tuple<String, int>> res = new List<Tuple<string, int>>();
      for (int n = 0; n < m_Cnt.Length; n++) {
        res.Add(new Tuple<string, int>(m_CntNames[n], m_Cnt[n]));
      }
      return res;
    }

    public void ResetCounters() {
      for (int n = 0; n < m_Cnt.Length; n++) {
        m_Cnt[n]=0;
      }
    }
  }
}
