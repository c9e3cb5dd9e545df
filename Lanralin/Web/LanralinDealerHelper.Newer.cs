/*
 * Talks to a dealer server over HTTP. It fetches the server version, logs in, and renews, checks
 * and releases tokens. It also runs password-change and phone flows, and mirrors files from dealer
 * download listings into local folders. Token calls post through GetHttpPostResponse to the base
 * url plus ext/ and a topic name, and failures come back as strings starting with "!error!".
 * GetToken, RenewToken and CheckToken all depend on the version cached by CheckVersion. Errors are
 * kept in ConnectionError and ConnectionErrorDetails and mirrored into two LanralinServiceStatus
 * objects, one for tokens and one for downloads. File mirroring runs on a one-shot timer that
 * re-arms itself, with the timer and the source list guarded by a lock on m_DownloadInfo.
 */
using Lanralin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Lanralin.Web
{
    /// <summary>
    /// Helper class for dealing with the dealer: version check, login and token services,
    ///  and periodic download of files from the dealer
    /// </summary>
    public class LanralinDealerHelper
    {
        /// <summary>
        /// debug purpose data of last version response from dealer
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter")]
        public string VersionResponse;
        /// <summary>
        /// debug purpose data of last login response from dealer
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter")]
        public string LoginResponse;

        /// <summary>
        /// debug purpose data of last renew response from dealer
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter")]
        public string RenewResponse;

        /// <summary>
        /// the last versoin received from dealer
        /// </summary>
        private string m_Version;

        /// <summary>
        /// Set after a failed renewal and cleared by GetToken and by a successful renewal.
        /// RenewToken reads it so that only the first bare transport failure in a row is reported
        /// with Ok severity.
        /// </summary>
        private bool m_RenewFailed;

        /// <summary>
        /// Set by SaveToken and sent as the token query parameter on every listing request in
        /// GetAvailableFiles; until it is set, the parameter is sent empty.
        /// </summary>
        private string m_SavedToken;

        /// <summary>
        /// describe the service status
        /// </summary>
        private LanralinServiceStatus m_TokenStatus = new LanralinServiceStatus("dealer", "token", LanralinServiceStatus.LanralinServiceLevel.Critical);


        /// <summary>Initializes a new instance of the <see cref="LanralinDealerHelper" /> class.</summary>
        /// <param name="addStatus">if set to <c>true</c> [add status].</param>
        public LanralinDealerHelper(bool addStatus = false)
        {
            // When addStatus is false neither status object is registered, although the methods
            // below still update both. m_FileDownloadStatus is declared further down, but field
            // initializers run before this body, so it is not null here.
            if (addStatus)
            {
                LanralinSystemStatus.AddServiceStatus(m_TokenStatus);
                LanralinSystemStatus.AddServiceStatus(m_FileDownloadStatus);
            }
        }


        /// <summary>
        /// Substituted for any url that FensaVio.Misc.IsEmptyServiceUrl reports as empty, in
        /// GetToken, RenewToken, Logout and CheckToken; CheckVersion does no such substitution.
        /// </summary>
        public static string DefaultEmptyDealerUrl { get { return FensaVio.Misc.DefaultCoreHubUrl; } }

        /// <summary>
        /// Set by GetToken to the url actually used, after the empty-url substitution, and kept
        /// even when the login later fails.
        /// </summary>
        public string LoginUrl { get; private set; }

        /// <summary>
        /// Null until CheckVersion succeeds, and reset to null by every CheckVersion failure.
        /// </summary>
        public string Version
        {
            get
            {
                return m_Version;
            }
        }


        /// <summary>
        /// call version service on dealer
        /// </summary>
        /// <param name="url"></param>
        /// <param name="proxy"></param>
        /// <exception cref="Exception"></exception>
        public void CheckVersion(string url, string proxy = null)
        {
            // No default url is substituted here; GetToken does that before it calls in, so direct
            // callers must pass a real url.
            if (url == null)
            {
                throw new Exception("Dealer.CheckVersion - url is null");
            }

            url = url.Trim();
            // The slash is added only when missing, so a base url with or without one yields the
            // same request ending in ext/version.
            if (!url.EndsWith("/"))
            {
                url += "/";
            }

            url += "ext/version";
            try
            {
                // This is a plain request read in full, not a post through GetHttpPostResponse.
                // Its status code is not checked here, so an error status surfaces as a
                // WebException from GetResponse and lands in the outer catch.
                HttpWebRequest req = Http.GetHttpWebRequest(url, proxy);
                // A null request is treated as a malformed url and recorded without throwing.
                if (req == null)
                {
                    ConnectionError = "!dealer!ver!bad url";
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to get dealer version. bad url {url}";

                    m_Version = null;
                    m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Error, "אין חיבור", "Failed to check dealer version in " + url);
                    return;
                }

                var sr = new StreamReader(req.GetResponse().GetResponseStream());
                string respout = sr.ReadToEnd();
                sr.Close();

                Logger.WriteVerbose("LanralinDealerHelper.CheckVersion got {0}", respout);
                // Kept for debugging even when the body then fails to parse.
                VersionResponse = respout;

                VersionRespJs verres;
                // A separate catch reports a body that is not valid JSON as a bad response, not as
                // a connection exception.
                try
                {
                    verres = fastJSON.json.ToObject<VersionRespJs>(respout);
                }
                catch
                {
                    ConnectionError = "!dealer!ver!bad response";
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to get dealer version. url {url}.\n server response:\n{(respout ?? "null")}";

                    m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Error, "אין חיבור", $"Error in dealer version from {url} (response {respout})");
                    m_Version = null;
                    return;
                }

                // Only an empty error member lets the version through. The version value itself
                // may still be null or empty, and GetToken treats that as failure too.
                if (string.IsNullOrEmpty(verres.error))
                {
                    m_Version = verres.version;
                }
                else
                {
                    ConnectionError = "!dealer!ver!" + verres.error;
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to get dealer version. url {url}.\n server response:\n{(respout ?? "null")}";

                    m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Error, "אין חיבור", $"Error in dealer version in {url} (error {verres.error})");
                    m_Version = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including error statuses raised by GetResponse, clears the cached
                // version and is folded into the "!dealer!ver!" code.
                ConnectionError = "!dealer!ver!" + ex.Message;
                ConnectionErrorDetails = $"{ConnectionError}\nfail to get dealer version. url {url}.\n exception:\n{ex.Message}";

                m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Error, "אין חיבור", $"Failed to get dealer version in {url} (exception {ex.Message})");
                m_Version = null;
            }
        }

        /// <summary>
        /// call to dealer and perform login task on it:
        ///     first check version
        ///     then call login api
        /// </summary>
        /// <param name="url"> url of dealer </param>
        /// <param name="user"> username </param>
        /// <param name="password"> password hash </param>
        /// <param name="program"> software name </param>
        /// <param name="machine"> computer name </param>
        /// <param name="info"> output data as key value paris </param>
        /// <returns></returns>
        public string GetToken(string url, string user, string password, string program, string machine, ref Dictionary<string, string> info, string proxy = null)
        {
            // A null url throws. An empty url is replaced by the default below, and every other
            // failure returns a string starting with "!error!" instead of throwing.
            if (url == null)
            {
                throw new Exception("Dealer.GetToken - url is null");
            }

            // Clearing the flag makes the next failed renewal after a fresh login count as the
            // first in a row again.
            m_RenewFailed = false;
            if (FensaVio.Misc.IsEmptyServiceUrl(url))
            {
                url = DefaultEmptyDealerUrl;
            }
            Logger.WriteInfo("Dealer login/gettoken to {0} user={1} software={2} proxymode={3} proxyurl={4} ver={5}",
                    url, user ?? "null", program ?? "null", Http.ProxyMode, Http.ProxyUrl, Version);
            this.LoginUrl = url;

            // Status is Warning while connecting and ends as Ok or Error, depending on which path
            // below returns.
            m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Warning, "מתחבר", string.Format("Login to {0}", url));
            // first check version
            CheckVersion(url, proxy);

            Logger.WriteInfo("Dealer Version = {0}", m_Version != null ? m_Version : "null");

            // CheckVersion has just refreshed m_Version, so a null or empty value means the
            // version call failed, and no login request is sent.
            if (string.IsNullOrEmpty(m_Version))
            {
                AceLogger.WriteError("Dealer Error in getting version - {0}", this.ConnectionError);
                return "!error!login!version";
            }

            // second get token
            string postdata = $"username={HttpUtility.UrlEncode(user)}&password={HttpUtility.UrlEncode(password)}&program={HttpUtility.UrlEncode(program)}&machine={HttpUtility.UrlEncode(machine)}";

            try
            {
                // jsonData is false, so the form-encoded string goes out as the body, each field
                // url-encoded so a value containing & or = stays in its own field. A WebException
                // inside GetHttpPostResponse comes back as a null body with err set instead of
                // throwing.
                var respout = GetHttpPostResponse(url, "login", postdata, out var err, false, proxy);
                LoginResponse = respout;

                // Transport errors are checked before parsing because respout is null on that
                // path.
                if (!string.IsNullOrEmpty(err))
                {
                    Logger.WriteVerbose("Dealer login to {0}: error= {1}", url, err);
                    m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Error, "אין חיבור", string.Format("Error in dealer login to {0} (error {1})", url, err));

                    this.ConnectionError = "!dealer!login!" + err;
                    this.ConnectionErrorDetails = $"{ConnectionError}\nfail to login to dealer. url {url}.\n postdata:\n{postdata + (rx)"password=[^&|$]+" / "password=****"}";

                    return "!error!" + err;
                }

                // The token is masked in the log: group 1 keeps the "token": prefix, and
                // everything up to the next quote becomes ****.
                Logger.WriteVerbose("Dealer login response= {0}", Regex.Replace(respout ?? "", "(\"token\"\\s*:\\s*\")[^\"]*", "$1****"));
                TokenRespJs resobj = fastJSON.json.ToObject<TokenRespJs>(respout);
                // A reply that parsed but carries an error member is a rejected login. The
                // "!error!token!" prefix sets it apart from transport failures, which use
                // "!error!" plus the message.
                if (!string.IsNullOrEmpty(resobj.error))
                {
                    this.ConnectionError = "!dealer!login!" + resobj.error;
                    this.ConnectionErrorDetails = $"{ConnectionError}\nfail to login to dealer. url {url}.\n postdata:\n{postdata + (rx)"password=[^&|$]+" / "password=****"}\nresponse: {respout}";

                    m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Error, "שגיאה בחיבור", string.Format("Error in dealer token from {0} (error {1})", url, resobj.error));
                    return "!error!token!" + resobj.error;
                }


                // minOSUpgTime is a day count from the base date below, and values outside 1 to
                // 49999 leave the current minimum certificate date untouched. For example, 366
                // lands exactly one year after the base, since 2020 has 366 days.
                if (resobj.minOSUpgTime > 0)
                {
                    int minGmtDay = resobj.minOSUpgTime;
                    if (minGmtDay > 0 && minGmtDay < 50000)
                    {
                        // convert the day count (counted from 1.1.2020) to DateTime
                        DateTime dtBase = new DateTime(2020, 1, 1);
                        DateTime minCertDate = dtBase.AddDays(minGmtDay);
                        Lanralin.Utils.Security.MinLanralinCertificateIssueDate = minCertDate;
                    }
                }

                // Service names are trimmed before use as keys, and existing entries with the same
                // key are overwritten. Two names differing only by surrounding spaces collapse
                // into one key, and the later url wins.
                foreach (string skey in resobj.services.Keys)
                {
                    string key = skey.Trim();
                    info[key] = resobj.services[skey].url;
                }

                // The empty-version check above has already returned on failure, so on this path
                // DealerVersion gets filled.
                if (this.m_Version != null)
                {
                    info["DealerVersion"] = this.m_Version;
                }
                // The "O" round-trip format keeps full date-time precision, so readers of info can
                // parse it back exactly. It is written even when this reply left the value
                // unchanged.
                info["MinOSUpgTime"] = Lanralin.Utils.Security.MinLanralinCertificateIssueDate.ToString("O");
                m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Ok, "מחובר בהצלחה", string.Format("Login successful to {0}", url));

                // A token containing ! is returned unchanged because that character marks error
                // strings. Any other token is base64url-decoded and XORed by DecodeEncryptedToken
                // before it is handed back.
                string token = resobj.token;
                if (token != null && !token.Contains("!"))
                {
                    token = DecodeEncryptedToken(token);
                }
                return token;
            }
            catch (Exception ex)
            {
                // Exceptions raised while mapping or reading the reply end here too, for example
                // when fastJSON cannot map the body.
                this.ConnectionError = "!dealer!login!" + ex.Message;
                this.ConnectionErrorDetails = $"{ConnectionError}\nfail to login to dealer. url {url}.\n postdata:\n{postdata + (rx)"password=[^&|$]+" / "password=****"}\n exception: {ex.Message}";

                m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Error, "שגיאת חיבור", string.Format("Error in dealer login to {0} (exception {1})", url, ex.Message));
                return "!error!" + ex.Message;
            }
        }

        /// <summary>
        /// renew token with dealer
        /// </summary>
        /// <param name="url"> url of dealer </param>
        /// <param name="otoken"> old token to be renewed </param>
        /// <param name="expireAt"> expire date of token </param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string RenewToken(string url, string otoken, DateTime expireAt)
        {
            // Null throws, and empty urls fall back to the default, as in GetToken.
            if (url == null)
            {
                throw new Exception("url is null");
            }

            if (FensaVio.Misc.IsEmptyServiceUrl(url))
            {
                url = DefaultEmptyDealerUrl;
            }

            // Without a version cached by an earlier GetToken or CheckVersion, no request is sent.
            if (string.IsNullOrEmpty(m_Version))
            {
                return "!error!token!no version";
            }

            // Severity follows the old token's remaining life. Expiring within 10 seconds, or
            // already expired, means Error; otherwise Warning. So an expireAt five minutes ahead
            // gives Warning, and five seconds ahead gives Error.
            string errSeverity = LanralinServiceStatus.LanralinStatus.Error;
            if (expireAt >= DateTime.Now.AddSeconds(10))
            {
                errSeverity = LanralinServiceStatus.LanralinStatus.Warning;
            }

            // The message shown to users follows the severity chosen just above.
            string errMessage = "תקלת חיבור";
            if (errSeverity != LanralinServiceStatus.LanralinStatus.Error)
            {
                errMessage = "חיבור לדילר";
            }

            // A null old token is sent as an empty value rather than left out.
            string postdata = $"oldToken={HttpUtility.UrlEncode(otoken ?? "")}";
            try
            {
                // No proxy is passed, so GetHttpPostResponse gets a null proxy and posts the form
                // body.
                var respout = GetHttpPostResponse(url, "renewtoken", postdata, out var err);
                RenewResponse = respout;

                if (!string.IsNullOrEmpty(err))
                {
                    Logger.WriteVerbose("Dealer renewtoken to {0}: error= {1}", url, err);

                    this.ConnectionError = "!dealer!token!" + err;
                    this.ConnectionErrorDetails = $"{ConnectionError}\nfail to renewtoken, dealer. url {url}.\n postdata:\n{postdata}";

                    // GetHttpPostResponse returns null with an err starting "bad http" only for a
                    // WebException. The first such failure after a success or a fresh login is
                    // downgraded to Ok, and m_RenewFailed makes any repeat use the time-based
                    // severity. A status other than OK or Found that did not throw gives "http
                    // request fail" instead, which is never downgraded.
                    if (respout == null && err.StartsWith("bad http") && !m_RenewFailed)
                    {
                        errSeverity = LanralinServiceStatus.LanralinStatus.Ok;
                    }
                    m_RenewFailed = true;

                    Logger.WriteVerbose("Dealer renewtoken setting status to {0} ({1})", errSeverity, errMessage);
                    m_TokenStatus.SetStatus(errSeverity, errMessage, string.Format("Error in dealer renewtoken to {0} (error {1})", url, err));

                    return "!error!token!" + err;
                }

                TokenRespJs resobj = fastJSON.json.ToObject<TokenRespJs>(respout);
                // A server-side error marks the renewal as failed, so a following transport
                // failure is not downgraded.
                if (!string.IsNullOrEmpty(resobj.error))
                {
                    m_RenewFailed = true;
                    this.ConnectionError = "!dealer!token!" + resobj.error;
                    this.ConnectionErrorDetails = $"{ConnectionError}\nfail to renewtoken, dealer. url {url}.\n postdata:\n{postdata}\n response: {respout}";

                    m_TokenStatus.SetStatus(errSeverity, errMessage, string.Format("dealer renewtoken to {0} returned error {1}", url, resobj.error));

                    return "!error!token!" + resobj.error;
                }

                // Success clears the flag, so the next bare transport failure is tolerated once
                // more.
                m_RenewFailed = false;

                m_TokenStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Ok, "מחובר", string.Format("renewtoken successful to {0}", url));

                // Same decoding rule as in GetToken: tokens with ! pass through untouched.
                string token = resobj.token;
                if (token != null && !token.Contains("!"))
                {
                    token = DecodeEncryptedToken(token);
                }
                return token;
            }
            catch (Exception ex)
            {
                // Exceptions that GetHttpPostResponse does not absorb, such as JSON mapping
                // failures, use the time-based severity without the one-time downgrade and leave
                // m_RenewFailed as it was. The "tokenex" marker separates them from
                // server-reported errors.
                this.ConnectionError = "!dealer!token!" + ex.Message;
                this.ConnectionErrorDetails = $"{ConnectionError}\nfail to renewtoken, dealer. url {url}.\n postdata:\n{postdata}\n exception: {ex.Message}";

                Logger.WriteVerboseException(ex, string.Format("Exception in RenewToken to {0}", url));

                m_TokenStatus.SetStatus(errSeverity, errMessage, string.Format("Exception in dealer renewtoken to {0} (error {1})", url, ex.Message));

                return "!error!tokenex!" + ex.Message;
            }
        }

        /// <summary>
        /// call dealear logout api
        /// </summary>
        /// <param name="url"></param>
        /// <param name="token"></param>
        /// <exception cref="Exception"></exception>
        public void Logout(string url, string token)
        {
            // Apart from the null check, logout reports nothing back: errors and unexpected
            // replies are only logged, and exceptions are swallowed.
            if (url == null)
            {
                throw new Exception("url is null");
            }

            if (FensaVio.Misc.IsEmptyServiceUrl(url))
            {
                url = DefaultEmptyDealerUrl;
            }

            string postdata = $"token={HttpUtility.UrlEncode(token ?? "")}";
            try
            {
                var respout = GetHttpPostResponse(url, "logout", postdata, out var err);
                if (!string.IsNullOrEmpty(err))
                {
                    Logger.WriteWarning("Dealer logout from {0}: error= {1}", url, err);
                }
                // An empty body or an empty JSON object is the normal reply and is not logged.
                if (!string.IsNullOrEmpty(respout) && respout != "{}")
                {
                    Logger.WriteInfo("Dealer logout from {0} returned {1}", url, respout);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteVerboseException(ex, string.Format("Exception in logout to {0}", url));
            }
        }

        /// <summary>
        /// call dealer checktoken api
        /// </summary>
        /// <param name="url"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string CheckToken(string url, string token)
        {
            if (url == null)
            {
                throw new Exception("url is null");
            }

            if (FensaVio.Misc.IsEmptyServiceUrl(url))
            {
                url = DefaultEmptyDealerUrl;
            }

            // Like RenewToken, this needs a cached version and sends nothing without one.
            if (string.IsNullOrEmpty(m_Version))
            {
                return "!error!token!no version";
            }

            string postdata = $"token={HttpUtility.UrlEncode(token ?? "")}";
            try
            {
                var respout = GetHttpPostResponse(url, "checktoken", postdata, out var err);
                // Failures here are recorded only in ConnectionError and ConnectionErrorDetails;
                // m_TokenStatus keeps its previous state.
                if (!string.IsNullOrEmpty(err))
                {
                    Logger.WriteVerbose("Dealer checktoken to {0}: error= {1}", url, err);

                    this.ConnectionError = "!dealer!token!" + err;
                    this.ConnectionErrorDetails = $"{ConnectionError}\nfail to checktoken, dealer. url {url}.\n postdata:\n{postdata}";

                    return "!error!token!" + err;
                }

                TokenRespJs resobj = fastJSON.json.ToObject<TokenRespJs>(respout);
                if (!string.IsNullOrEmpty(resobj.error))
                {
                    this.ConnectionError = "!dealer!token!" + resobj.error;
                    this.ConnectionErrorDetails = $"{ConnectionError}\nfail to checktoken, dealer. url {url}.\n postdata:\n{postdata}\n response: {respout}";

                    return "!error!token!" + resobj.error;
                }

                // Unlike GetToken and RenewToken, the token from the reply is returned as
                // received, without DecodeEncryptedToken.
                return resobj.token;
            }
            catch (Exception ex)
            {
                this.ConnectionError = "!dealer!token!" + ex.Message;
                this.ConnectionErrorDetails = $"{ConnectionError}\nfail to checktoken, dealer. url {url}.\n postdata:\n{postdata}\n exception: {ex.Message}";

                // Exceptions give "!error!" plus the message, without the token marker used for
                // server and transport errors above.
                return "!error!" + ex.Message;
            }
        }

        /// <summary>
        /// changeUserPassword
        /// </summary>
        /// <param name="url"></param>
        /// <param name="user"></param>
        /// <param name="program"></param>
        /// <param name="password"></param>
        /// <param name="newPassword"></param>
        /// <returns></returns>
        public List<string> ChangeUserPassword(string url, string user, string program, string password, string newPassword, string verifyCode)
        {
            // This call sends JSON rather than form data, and the url is used as given, with no
            // empty-url substitution.
            var dataToSend = new ChangePassDataJs { username = user, password = password, newpassword = newPassword, program = program, verificationcode = verifyCode };
            var json_data = fastJSON.json.stringify(dataToSend);

            string err = null;
            // jsonData is true, so Http.CreateHttpPostRequest receives the serialized object as a
            // JSON body.
            var rd = GetHttpPostResponse(url, "changepass", json_data, out err, true);

            // The result is null on success and otherwise a list of messages to show: the
            // transport error, one entry per rule in info, or the server's error text.
            List<string> ret = new List<string>();
            if (!string.IsNullOrEmpty(err))
            {
                AceLogger.WriteError("failed to change user '{0}' password: err = {1}", user, "!error!chgpass!" + err);
                ret.Add(err);
                return ret;
            }

            // info arrives as a string holding JSON, so ParseChangePassToObject parses it a second
            // time into rule objects.
            ChangePassResJs v = ParseChangePassToObject(rd);
            if (v == null)
            {
                string err2 = "!error!chgpass!unknown error";
                AceLogger.WriteError("failed to change user '{0}' password: err = {1}, res={2}", user, err2, rd ?? "");
                ret.Add("שגיאה לא ידועה");
                return ret;
            }
            else
            {
                if (string.IsNullOrEmpty(v?.error))
                {
                    Logger.WriteInfo("change user '{0}' password: ok", user);
                    return null;
                }
                else if (v.info != null && v.info.Length > 0)
                {
                    for (int i = 0; i < v.info.Length; i++)
                    {
                        var info = v.info[i];
                        // A rule without a message falls back to its pattern text, so each rule
                        // yields one entry.
                        string imsg = info.message ?? info.pattern;
                        ret.Add(imsg);
                    }
                }
                else
                {
                    ret.Add(v.error);
                }
                return ret;
            }
        }

        /// <summary>
        /// Two-stage parse. The first pass reads info as a raw string, which is wrapped in an
        /// object with a single info member and parsed again into ChangePassInfoJs entries. An info
        /// string holding an array of two rule objects becomes a two-element info array. With an
        /// empty info the result keeps a null info array, and error is copied across in both cases.
        /// </summary>
        private ChangePassResJs ParseChangePassToObject(string responseData)
        {
            ChangePassResJs_ res = fastJSON.json.ToObject<ChangePassResJs_>(responseData);
            var ret = new ChangePassResJs();
            if (!string.IsNullOrEmpty(res.info))
            {
                var nres = "{ \"info\" : " + res.info + "  }";
                ret = fastJSON.json.ToObject<ChangePassResJs>(nres);
            }
            ret.error = res.error;

            return ret;
        }

        /// <summary>
        /// find user with a given phone number in the users DB
        /// </summary>
        /// <param name="url"></param>
        /// <param name="user"></param>
        /// <param name="phone"></param>
        /// <param name="software"></param>
        /// <returns></returns>
        public string FindMyPhone(string url, string user, string phone, string software)
        {
            // Returns null when the server reports no error, and otherwise the error text: the
            // transport err or the server's error member. A reply that maps to null also returns
            // null through the v?. check.
            var dataToSend = new FindMyPhoneDataJs { username = user, phonenumber = phone, program = software };
            var json_data = fastJSON.json.stringify(dataToSend);

            string err = null;
            // The url is used as given, and only WebException is caught below it, so a null url
            // throws to the caller.
            var rd = GetHttpPostResponse(url, "findme", json_data, out err, true);

            if (!string.IsNullOrEmpty(err))
            {
                AceLogger.WriteError("failed to find phone number '{0}' for user '{1}' err = {2}", phone, user, err);
                return err;
            }

            FindMyPhoneRespJs v = fastJSON.json.ToObject<FindMyPhoneRespJs>(rd);

            if (string.IsNullOrEmpty(v?.error))
            {
                Logger.WriteInfo("FindMyPhone for phone number '{0}' and user '{1}' returned ok", phone, user);
                return null;
            }

            Logger.WriteWarning("FindMyPhone for phone number '{0}' and user '{1}' returned err = {2}", phone, user, v.error);
            return v.error;
        }


        /// <summary>
        /// Same pattern as FindMyPhone on the verify-phone topic: null on success and error text
        /// otherwise, with server-side errors returned without a warning log.
        /// </summary>
        public string VerifyPhone(string url, string phone, string code)
        {
            var dataToSend = new VerifyPhoneDataJs { phonenumber = phone, confirmCode = code };
            var json_data = fastJSON.json.stringify(dataToSend);

            string err = null;
            var rd = GetHttpPostResponse(url, "verify-phone", json_data, out err, true);

            if (!string.IsNullOrEmpty(err))
            {
                AceLogger.WriteError("failed to verify phone number '{0}' err = {1}", phone, err);
                return err;
            }

            VerifyPhoneRespJs v = fastJSON.json.ToObject<VerifyPhoneRespJs>(rd);

            if (string.IsNullOrEmpty(v?.error))
            {
                Logger.WriteInfo("VerifyPhone for '{0}' returned ok", phone);
                return null;
            }

            return v.error;
        }

        /// <summary>
        /// save token for file download service
        /// </summary>
        /// <param name="token">the token received from core (from diffenert system too)</param>
        public void SaveToken(string token)
        {
            // Only stored here. GetAvailableFiles reads it on every listing request, so a token
            // saved during a cycle applies from the next listing call.
            m_SavedToken = token;
        }

        /// <summary>CreateDealerHttpPostRequest to core.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        /// <param name="contentType"></param>
        /// <param name="proxy"></param>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpWebRequest CreateDealerHttpPostRequest(string url, string postData, string contentType, string proxy, bool jsonData = false)
        {
            // Masks secrets only in the logged copy; the real postData is sent unchanged. The
            // case-insensitive pattern catches form fields and JSON members alike, including
            // oldToken and newpassword. password=abc&x=1 logs as password=****&x=1, and
            // "password":"abc" logs as "password":"****".
            string safePostData = Regex.Replace(postData ?? "", "((?:password|token)\"?\\s*[=:]\\s*\"?)[^&\"]*", "$1****", RegexOptions.IgnoreCase);
            Logger.WriteVerbose("Start Http post from {0}.  postdata: {1}", url, safePostData);
            return Http.CreateHttpPostRequest(url, postData, contentType, proxy, jsonData);
        }


        /// <summary> GetHttpPostResponse from dealer
        /// </summary>
        /// <param name="url"></param> url of dealer's service
        /// <param name="topic"></param> the topic of the service
        /// <param name="postData"></param> the data to send on post for the service
        /// <param name="err"></param> error response on failure
        /// <param name="jsonData"></param>
        /// <param name="proxy"></param>
        /// <returns></returns>
        public string GetHttpPostResponse(string url, string topic, string postData, out string err, bool jsonData = false, string proxy = null)
        {

            err = null;
            // Only WebException is caught, so a null url or any other failure propagates to the
            // caller, whose own catch handles it.
            try
            {
                // Builds the endpoint as the base url with one trailing slash, then ext/ and the
                // topic, so a base ending in /dealer and the login topic give /dealer/ext/login.
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }

                url = url + "ext/" + topic;

                var req = CreateDealerHttpPostRequest(url, postData, null, proxy, jsonData);

                var resp = req.GetResponse();
                var httpResp = resp as HttpWebResponse;
                // Only OK and Found count as success. Any other status that GetResponse returned
                // without throwing sets err, and an error body is returned instead of the
                // response.
                if (httpResp == null
                    || (httpResp.StatusCode != HttpStatusCode.Found
                    && httpResp.StatusCode != HttpStatusCode.OK))
                {
                    string simsg = "bad http response";
                    if (httpResp != null)
                    {
                        simsg = string.Format(" Http error = ({0}) {1}", httpResp.StatusCode, httpResp.StatusDescription);
                    }
                    AceLogger.WriteError("http request fail to {0}. {1}", url, simsg);
                    err = "http request fail " + simsg;
                    return "{{\"error\":\"!error!http\"}}";
                }

                var resp2 = req.GetResponse();
                var streamReader = new StreamReader(resp2.GetResponseStream());
                string respout = streamReader.ReadToEnd();

                resp.Close();

                return respout;
            }
            catch (WebException ex)
            {
                // Callers rely on this path returning null with an err starting "bad http";
                // RenewToken tests that prefix.
                err = $"bad http response: ex ({ex.Status}) {ex.Message}";
                return null;
            }
        }

        /// <summary>Gets the dealer URL.</summary>
        /// <param name="dealers">The dealers.</param>
        /// <returns></returns>
        public static string GetDealerUrl(List<string> dealers)
        {
            // Probes each candidate in list order and returns the first that Http.CheckUrlStatus
            // accepts. If none answers, the first entry is returned anyway so callers still get a
            // url. An empty list gives null, and a null list throws NullReferenceException at
            // Count.
            if (dealers.Count == 0)
            {
                AceLogger.WriteError("Dealer GetDealerUrl - list is empty!");
                return null;
            }

            foreach (string durl in dealers)
            {
                var stat = Http.CheckUrlStatus(durl, null);
                Logger.WriteInfo("Dealer URL '{0}' Status: '{1}'", durl ?? "", stat ? "OK" : "Not Available");
                if (stat)
                {
                    return durl;
                }
            }
            AceLogger.WriteError("Dealer NO Valid URL found. Returning {0}", dealers[0]);
            return dealers[0];
        }

        /// <summary>
        /// receive url and return another one
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetBackupDealer(string url)
        {
            // Derives another url from the given one by changing a number in it. A url matching
            // neither pattern is returned unchanged.
            string ss, s3;
            int ii;

            if (url == (rx)(rx_i)@"^(https?://)?([\d.]+\.)(\d+)(:\d+)?$") // first check ip (url == "192.168.0.2:80")
            {
                ss = rx.D1 + rx.D2;
                s3 = rx.D4;
                // The first branch adds 10 to the parsed number, starting from 0 when parsing
                // fails.
                if (!int.TryParse(rx.D3, out ii)) ii = 0;
                ii += 10;
                return ss + ii.ToString() + s3;
            }

            if (url == (rx)(rx_i)@"^(https?://)?([a-z\d]+)(/d)?(\..*)$") // second check url
            {
                ss = rx.D1 + rx.D2;
                s3 = rx.D4;
                // The second branch adds 1, starting from 1 when parsing fails, so a missing
                // number yields 2.
                if (!int.TryParse(rx.D3, out ii)) ii = 1;
                ii++;
                return ss + ii.ToString() + s3;
            }

            return url;
        }


        /// <summary>Decodes token from core cloud</summary>
        /// <param name="token">encoded token</param>
        /// <returns></returns>
        private static string DecodeEncryptedToken(string token)
        {
            // Refuses tokens containing !, because callers treat that character as the error
            // marker, and returns an internal-error string instead.
            if (token.Contains("!"))
            {
                // the token can not include '!' which can be the the signal of an error
                AceLogger.WriteError("DecodeEncryptedToken token contains invalid character: ${token}");

                return "!error!token!internal error";
            }
            // Order matters: base64url decoding first yields the XORed text, then xor restores the
            // token. Malformed base64 throws FormatException, which the calling GetToken or
            // RenewToken catch turns into an error string.
            var base64UrlDecoded = base64UrlDecode(token);
            var decoded = xor(base64UrlDecoded);
            return decoded;
        }

        /// <summary>
        /// decode string with the mechanism shared between the services
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string xor(string s)
        {
            // The key is the 16-significant-digit text of sin(1) followed by that of cos(1).
            // ToString uses the current culture, so the decimal separator in the key follows it,
            // and the encoding side must produce the same key text.
            var key = Math.Sin(1).ToString("G16") + Math.Cos(1).ToString("G16");
            var ret = "";

            // Character i is XORed with key character i modulo the key length, so the key repeats
            // over long input. Applying xor twice with the same key returns the original text.
            for (int i = 0; i < s.Length; i++)
            {
                ret += ((char)(s[i] ^ key[i % key.Length])).ToString();
            }

            return ret;
        }

        /// <summary>
        /// decode base 64 url code received from services
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string base64UrlDecode(string input)
        {
            // Maps the url-safe alphabet back to standard base64 and pads with = to a multiple of
            // four: a 10-character input gains two = signs, and a 12-character input none. Bytes
            // are read as ASCII, so any byte above 127 becomes ? in the result.
            input = input.Replace('-', '+').Replace('_', '/');
            while (input.Length % 4 != 0)
                input += "=";

            var data = Convert.FromBase64String(input);
            var txt = Encoding.ASCII.GetString(data);
            return txt;
        }


        #region FILE DOWNLOAD

        /// <summary>describes the download info, as received from core
        /// </summary>
        private class DownloadInfo
        {
            /// <summary>
            /// Full listing url: the base url with one slash, followed by the path.
            /// </summary>
            public string Url;
            public string User;
            public string LocalDir;
            /// <summary>
            /// Path used only as a label in the idle status text built by DownloadTimer.
            /// </summary>
            public string info;
        }

        /// <summary>describe a file on dealer machine
        /// </summary>
        public class DealerFileInfo
        {
            public DateTime Date; // last write time
            public long Size; // data size in bytes
            public string Name; // filename
        }


        /// <summary>A custom class that inherits WebClient
        /// </summary>
        public class DownloadWebClient : WebClient
        {
            /// <summary>
            /// Creates an instance of the class and stores the uri
            /// </summary>
            /// <param name="uri">The remote uri to download from</param>
            public DownloadWebClient(Uri uri, DealerFileInfo dfi, string tempfile)
            {
                // The client carries its own file description, temp path and destination, so the
                // shared completion and progress handlers can act on it from the sender alone.
                m_RemoteUri = uri;
                DealerFileInfo = dfi;
                m_TempFile = tempfile;
            }

            public DealerFileInfo DealerFileInfo { get; set; }
            public string DestDownloadDir { get; set; }
            public string DestFileName { get; set; }

            private Uri m_RemoteUri;
            public Uri RemoteUri { get { return m_RemoteUri; } }

            private string m_TempFile;
            public string TempFileName { get { return m_TempFile; } }

            /// <summary>
            /// Written by the progress handler on each progress event.
            /// </summary>
            public int ProgressPercentage { get; set; }
        }

        /// <summary>web proxy modes values
        /// </summary>
        public enum WebProxyMode
        {
            Default, // default proxy
            None, // force no proxy
            DefaultCredentials, // use credentials
            DefaultNetworkCredentials, // use user/pass/domain
        }

        #endregion // FILE DOWNLOAD

        #region json helper classes

        public class VersionRespJs
        {
            public string version;
            public string error;
        }

        public class ServiceInfoJs
        {
            public string id;
            public string url;
        }

        public class TokenRespJs
        {
            public string expire;
            public string token;
            public string error;
            /// <summary>
            /// Maps service names to entries whose url GetToken copies into its info dictionary.
            /// </summary>
            public Dictionary<string, ServiceInfoJs> services;
            public string op;
            public bool isPwdAboutToExpire;
            public int pwdDaysLeft;
            public string serverTime;
            /// <summary>
            /// Day count from a fixed base date; GetToken applies it only when it is between 1 and
            /// 49999.
            /// </summary>
            public int minOSUpgTime;
        }

        public class ChangePassDataJs
        {
            [DataMember]
            public string username;
            [DataMember]
            public string password;
            [DataMember]
            public string newpassword;
            [DataMember]
            public string program;
            [DataMember]
            public string verificationcode;
        }

        public class ChangePassInfoJs
        {
            public string pattern;
            public string message;
            public bool ok;
        }

        public class ChangePassResJs_
        {
            public string error;
            /// <summary>
            /// Kept as a raw string so ParseChangePassToObject can parse it again into
            /// ChangePassInfoJs entries.
            /// </summary>
            public string info;
        }

        public class ChangePassResJs
        {
            public string error;
            public ChangePassInfoJs[] info;
        }

        public class FindMyPhoneDataJs
        {
            [DataMember]
            public string username;
            [DataMember]
            public string phonenumber;
            [DataMember]
            public string program;
        }

        public class FindMyPhoneRespJs
        {
            public string error;
        }

        public class VerifyPhoneDataJs
        {
            [DataMember]
            public string phonenumber;
            [DataMember]
            public string confirmCode;
        }

        public class VerifyPhoneRespJs
        {
            public string error;
        }


        #endregion // json helper classes

        /// <summary>
        /// Optional service level, unlike the Critical token status, and registered with the system
        /// status only when the constructor gets addStatus true.
        /// </summary>
        private LanralinServiceStatus m_FileDownloadStatus = new LanralinServiceStatus("dealer", "filedown", LanralinServiceStatus.LanralinServiceLevel.Optional);

        /// <summary>
        ///                 message to dispaly if fail to connect to dealer
        /// </summary>
        public string ConnectionError = "";
        /// <summary>
        /// Holds the latest error code plus url, post data, response or exception text. Neither
        /// field is reset on success, so they describe the last failure rather than the current
        /// state.
        /// </summary>
        public string ConnectionErrorDetails = "";


        /// <summary>Gets or sets the download timeout.</summary>
        /// <value>The download timeout.</value>
        public int DownloadTimeout { get; set; } = 1800000; // 30 min


        /// <summary>
        /// Besides being the default source, this object is the lock for the timer and
        /// DownloadInfoList, so replacing it would break that locking.
        /// </summary>
        private DownloadInfo m_DownloadInfo = new DownloadInfo();

        /// <summary>
        /// Read only as an array copy taken under the lock, so the timer thread iterates a snapshot
        /// while AddDownloadInfo appends.
        /// </summary>
        private List<DownloadInfo> DownloadInfoList = new List<DownloadInfo>();

        /// <summary>
        /// Starts file download service
        /// </summary>
        /// <param name="url">url of dealer</param>
        /// <param name="user">the user identifier (employerCode)</param>
        /// <param name="localdir"> the local directory to download the files</param>
        public void StartDownloads(string url, string user, string localdir)
        {
            // Throws while a timer exists, so EndDownloads must run before a restart.
            lock (m_DownloadInfo)
            {
                if (m_Timer != null)
                {
                    throw new AceException("Cant start multiple downloads");
                }

                if (url != (rx)"/$")
                {
                    url += "/";
                }
                // The default source is the base url with a slash, followed by downloads.
                m_DownloadInfo.Url = url + "downloads";
                m_DownloadInfo.User = user;
                m_DownloadInfo.LocalDir = localdir;
                m_DownloadInfo.info = "downloads";

                // The list is cleared first, so sources added through AddDownloadInfo before this
                // call are dropped; add extra sources after starting.
                this.DownloadInfoList.Clear();
                this.DownloadInfoList.Add(this.m_DownloadInfo);
                m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Ok, "מאותחל", $"initialize ok - downloads/");

                // One-shot timer: the first check runs after 10000 ms, and a period of -1 disables
                // repeats. DownloadTimer re-arms it after each cycle.
                m_Timer = new Timer(new TimerCallback(DownloadTimer), null, 10000, -1);
            }
        }

        public void AddDownloadInfo(string baseUrl, string urlPath, string user, string localdir)
        {
            // With a urlPath of reports, the source url is the base with one slash and reports,
            // and reports is also its label. The new source is picked up by the next cycle's
            // snapshot.
            DownloadInfo info = new DownloadInfo();
            string url = baseUrl;
            if (url != (rx)"/$")
            {
                url += "/";
            }
            info.Url = url + urlPath;
            info.User = user;
            info.LocalDir = localdir;
            info.info = urlPath;

            lock (m_DownloadInfo)
            {
                this.DownloadInfoList.Add(info);
            }
            // Set outside the lock, and the text names only the newest path.
            m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Ok, "מאותחל", $"initialize ok - download from: downloads/, {urlPath}");
        }


        private Timer m_Timer;

        /// <summary>
        /// Ends the download service
        /// </summary>
        public void EndDownloads()
        {
            lock (m_DownloadInfo)
            {
                // A second call returns at once because the timer is already null.
                if (m_Timer == null) return;
                m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Maintain, "הפסקת השירות", "end download service");
                // Stopping and disposing under the lock, together with the null checks in
                // DownloadTimer, makes a callback firing later return without work and without
                // re-arming.
                m_Timer.Change(-1, -1);
                m_Timer.Dispose();
                m_Timer = null;
            }

        }

        /// <summary>
        /// checks if there are files on server to download and activte this download
        /// </summary>
        /// <param name="state"></param>
        private void DownloadTimer(object state)
        {
            DownloadInfo[] infoList = null;

            lock (m_DownloadInfo)
            {
                // Stopping the timer first keeps a slow cycle from overlapping the next. The
                // source list is copied so the lock is not held during downloads.
                if (m_Timer == null) return;
                m_Timer.Change(-1, -1);
                infoList = DownloadInfoList.ToArray();
            }

            Logger.WriteVerbose("Checking download files...");
            try
            {
                m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Maintain, "בודק קבצים", "check files to download");

                bool isIdle = true;
                string infoList2 = "";
                for (int i = 0; i < infoList.Length; i++)
                {
                    var downInfo = infoList[i];
                    // Sources with a label are collected as comma-separated [label] entries for
                    // the idle status.
                    if (downInfo.info != null)
                    {
                        if (!string.IsNullOrEmpty(infoList2))
                        {
                            infoList2 += ",";
                        }
                        infoList2 += $"[{downInfo.info}]";
                    }

                    // A listing failure gives null, and that source is skipped for this cycle
                    // without affecting the others.
                    var list = GetAvailableFiles(downInfo.Url);
                    if (list != null)
                    {
                        foreach (var info in list)
                        {
                            string fname = Path.GetFileName(info.Name);

                            string localFile = Path.Combine(downInfo.LocalDir, fname);
                            var localfi = new FileInfo(localFile);
                            // A local file counts as current only when both its last write time
                            // and its length equal the listing. Any difference, or a missing file,
                            // triggers a download.
                            if (localfi.Exists)
                            {
                                Logger.WriteVerbose("Check download file {0}: {1} vs {2}, {3} vs {4}",
                                    info.Name, info.Date, localfi.LastWriteTime, info.Size, localfi.Length);
                                if (localfi.LastWriteTime == info.Date && localfi.Length == info.Size)
                                {
                                    continue;
                                }
                            }

                            isIdle = false;
                            m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Maintain, "מוריד " + info.Name, "downloading " + info.Name);

                            var url = downInfo.Url;

                            // DoDownloadFile blocks this timer thread until the transfer completes
                            // or times out, so files are fetched one at a time. Its return value
                            // is ignored, and a file that did not arrive still differs next cycle
                            // and is attempted again.
                            DoDownloadFile(url, info, downInfo.LocalDir);
                        }
                    }
                }

                // Idle status is set only when no file in any source needed downloading; otherwise
                // the status of the last download stays.
                if (isIdle)
                {
                    m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Ok, "בהמתנה", "idle" + (!string.IsNullOrEmpty(infoList2) ? ": " + infoList2 : ""));
                }
            }
            catch (Exception ex)
            {
                m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Error, "שגיאה בהורדת קבצים", "error downloading files");
                AceLogger.WriteException(ex, "error downloading files");
            }

            lock (m_DownloadInfo)
            {
                // The next cycle starts 600000 ms, ten minutes, after this one ends, unless
                // EndDownloads cleared the timer in the meantime.
                if (m_Timer != null)
                {
                    // restart the service to activate another cycle
                    m_Timer.Change(600000, -1);
                }
            }
        }


        /// <summary>
        /// get information on the files in the download service on dealer
        /// </summary>
        /// <param name="url">the url of the download service</param>
        /// <param name="dispErr"></param>
        /// <returns></returns>
        public List<DealerFileInfo> GetAvailableFiles(string url, bool dispErr = true)
        {
            if (url == null)
            {
                throw new AceException("url is null");
            }
            // The saved token is appended as a query string; with none saved, the parameter is
            // empty.
            url += $"?token={HttpUtility.UrlEncode(m_SavedToken ?? "")}";

            string respout = "";
            try
            {
                HttpWebRequest req = Http.GetHttpWebRequest(url, null);

                var sr = new StreamReader(req.GetResponse().GetResponseStream());
                respout = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception ex)
            {
                // dispErr only controls logging; any failure returns null.
                if (dispErr)
                {
                    AceLogger.WriteException(ex, "bad GetAvailableFiles response for " + url);
                }
                return null;
            }

            // Parses an HTML directory listing where each entry is <br>, a date and time, a byte
            // size, and a link whose text is the file name. Group 1 is the date text, group 2 the
            // size and group 3 the name.
            Regex ree = new Regex("<br>\\s*([^<>]*?)\\s+(\\d+)\\s*<a href=[^>]+>([^<]+)</a?", RegexOptions.IgnoreCase);

            var mat = ree.Matches(respout);

            var ret = new List<DealerFileInfo>();
            foreach (Match m in mat)
            {
                var fi = new DealerFileInfo();

                string sdate = m.Groups[1].Value;
                string slen = m.Groups[2].Value;
                fi.Name = m.Groups[3].Value;
                if (fi.Name == (rx)(rx_i)@"\bweb\.config$")
                {
                    continue;
                }
                // Each pair of spaces becomes one so the text fits the format below. A run of
                // three spaces still leaves two and fails parsing.
                sdate = Regex.Replace(sdate, "  ", " ");
                // Invariant culture with an AM/PM designator. An unparsable date becomes
                // DateTime.MinValue and an unparsable size becomes 0, and the entry is still
                // returned.
                if (!DateTime.TryParseExact(sdate, "M/d/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fi.Date))
                {
                    fi.Date = DateTime.MinValue;
                }
                if (!long.TryParse(slen, out fi.Size))
                {
                    fi.Size = 0;
                }
                ret.Add(fi);
            }

            return ret;
        }

        /// <summary>
        /// True while a transfer started by DoDownloadFile runs; the completion handler or the
        /// timeout in DoDownloadFile clears it.
        /// </summary>
        public bool OnDownload { get; private set; } = false;

        #region download with web client

        /// <summary>
        /// download one file
        /// </summary>
        /// <param name="url"> the url where the file is located </param>
        /// <param name="dfi">  describe the file we want to download </param>
        /// <param name="downDir"> the directory we want to move the file to after it is downloaded </param>
        /// <returns></returns>

        public bool DownLoadFile(string url, DealerFileInfo dfi, string downDir)
        {
            // Synchronous variant: fetches the file to a temp name, then moves it into downDir
            // with the listing date, and reports any exception as false.
            if (url == null)
            {
                throw new Exception("url is null");
            }

            var fname = dfi.Name;

            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            // The listing name is appended to the url as is, while only its last path segment is
            // used for the local name.
            url += fname;

            try
            {
                var client = new WebClient();
                var proxy = Http.CreateProxy(Http.ProxyUrl);
                if (proxy != null)
                {
                    client.Proxy = proxy;
                }

                fname = Path.GetFileName(fname);
                var temp = AceFile.Instance.GetTempFileName("", fname);
                client.DownloadFile(url, temp);

                string tfile = Path.Combine(downDir, fname);

                // The move receives the listing date, which DownloadTimer later compares with the
                // local last write time.
                var retOk = AceFile.MoveFileWithTime(temp, tfile, dfi.Date);
                return retOk;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, $"exception in download file {dfi.Name} from {url} to {downDir}");
                return false;
            }
        }


        /// <summary>
        ///  download one file with asynch download webclient
        /// </summary>
        /// <param name="url">the url where the file is located </param>
        /// <param name="dfi"> describe the file we want to download </param>
        /// <param name="downDir"> the directory we want to move the file to after it is downloaded </param>
        /// <param name="timeout">Default to 30 minutes if less than 10ms</param>
        /// <param name="wait">Time to sleep when testing if download completed.</param>
        /// <returns></returns>
        public bool DoDownloadFile(string url, DealerFileInfo dfi, string downDir, int timeout = -1, int wait = 50)
        {
            // One transfer at a time: a call made while another is running returns false
            // immediately.
            if (OnDownload) return false;
            // Timeouts under 10 ms, including the default -1, use DownloadTimeout, which starts at
            // 1800000 ms.
            if (timeout < 10) timeout = DownloadTimeout;
            OnDownload = true;
            int running = 0;
            var client = DownLoadFileSync(url, dfi, downDir);
            if (client == null)
            {
                OnDownload = false;
                return false;
            }
            // Polls the flag every wait ms; with the defaults, 50 ms steps reach the 30-minute
            // limit after 36000 polls. A true result means only that the completion handler ran;
            // its outcome is in the download status.
            while (OnDownload)
            {
                Thread.Sleep(wait);
                running += wait;
                if (running >= timeout)
                {
                    // On timeout the flag is cleared, so a later call may start a new transfer,
                    // and false is returned.
                    OnDownload = false;
                    m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Maintain, "הורדה הופסקה", $"download {dfi.Name} canceled since timeout");
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Downloads the file async.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="dfi">The dfi.</param>
        /// <param name="downDir">The down dir.</param>
        /// <returns></returns>
        /// <exception cref="Exception">url is null</exception>
        private DownloadWebClient DownLoadFileSync(string url, DealerFileInfo dfi, string downDir)
        {
            // Starts an asynchronous transfer and returns right away with the client; completion
            // is signalled through WebCli_DownloadFileCompleted.
            if (url == null)
            {
                throw new Exception("url is null");
            }

            var fname = dfi.Name;

            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            url += fname;

            try
            {
                fname = Path.GetFileName(fname);
                var temp = AceFile.Instance.GetTempFileName("", fname);


                var uri = new Uri(url);

                var client = new DownloadWebClient(uri, dfi, temp);
                client.DestDownloadDir = downDir;
                client.DestFileName = fname;
                var proxy = Http.CreateProxy(Http.ProxyUrl);
                if (proxy != null)
                {
                    client.Proxy = proxy;
                }
                // Handlers are attached before DownloadFileAsync starts, so no progress or
                // completion event is missed.
                client.DownloadProgressChanged += WebCli_DownloadProgressChanged;
                client.DownloadFileCompleted += WebCli_DownloadFileCompleted;

                m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Maintain, "מוריד " + dfi.Name, "downloading " + dfi.Name);

                client.DownloadFileAsync(uri, temp);

                return client;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, $"exception in download file {dfi.Name} from {url} to {downDir}");
                // A null return tells DoDownloadFile that nothing started, so it clears OnDownload
                // itself.
                return null;
            }
        }


        /// <summary>sender is of type DownloadWebClient
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WebCli_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // Everything the handler needs comes from the DownloadWebClient sender.
                var cli = sender as DownloadWebClient;
                if (cli == null)
                {
                    AceLogger.WriteError("dealerHelper.download error: bad client");
                    return;
                }
                string destfile = cli.DestFileName;

                // Cancelled and failed transfers leave the temp file where it is and only record a
                // Warning.
                if (e.Cancelled)
                {
                    m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Warning, "ההורדה בוטלה " + destfile, "calnceled download " + destfile);
                    AceLogger.WriteError($"dealerHelper:download {destfile} canceled");
                    return;
                }

                if (e.Error != null)
                {
                    m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Warning, "ההורדה נכשלה " + destfile, "fail to download " + destfile);
                    AceLogger.WriteError($"dealerHelper:download {destfile} error: {e.Error}");
                    return;
                }

                var dldfi = cli.DealerFileInfo;
                var fname = destfile;
                string tfile = Path.Combine(cli.DestDownloadDir, fname);

                // The temp file is moved into the destination and given the listing date.
                bool retOk = AceFile.MoveFileWithTime(cli.TempFileName, tfile, dldfi.Date);
                if (!retOk)
                {
                    m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Ok, "ההורדה נכשלה " + destfile, "fail to move file temp file to" + destfile);
                    AceLogger.WriteError($"dealerHelper:download {destfile} failed to move file");
                }

                m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Ok, "ירד בהצלחה", "downloaded ok: " + destfile);
                AceLogger.WriteError($"dealerHelper:download {destfile} finished");
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("dealerHelper:download err: {0} ", ex.Message);
            }
            finally
            {
                // Clearing OnDownload in finally releases the wait loop in DoDownloadFile on every
                // path, including the early returns above.
                OnDownload = false;
            }
        }


        /// <summary>
        /// CLIENT ON DOWNLOAD NOTIFY ON PROGRESS
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WebCli_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            var cli = sender as DownloadWebClient;
            if (cli == null)
            {
                AceLogger.WriteError("dealerHelper.download error: bad client");
                return;
            }
            string destfile = cli.DestFileName;

            // The percentage is stored on the client and shown in the status. {0:P2} formats the
            // fraction, so 45 percent becomes 0.45 and prints with two decimals.
            cli.ProgressPercentage = e.ProgressPercentage;
            // Calculate and display the progress.
            m_FileDownloadStatus.SetStatus(LanralinServiceStatus.LanralinStatus.Maintain, $"{e.ProgressPercentage}% מוריד נתונים", string.Format("Downloading {1} file - {0:P2}", e.ProgressPercentage / 100.0, destfile));
        }
        #endregion //download with web client
    }
}
