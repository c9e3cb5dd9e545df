/*
 * Logs a user into a web site, then requests and renews access tokens using the cookies that login
 * collected. Login fetches the login page; if it holds a __VIEWSTATE field, it posts the ASP.NET
 * form with the page's hidden fields, and otherwise it posts a simple form to LoginJsUrl. The
 * m_IIS flag set there decides whether GetToken and RenewToken read XML or plain text and JSON, so
 * Login has to run first on the same instance. Each request goes through SetReqProxy, and request
 * failures surface as ConnectionError plus a false result or an "!error!" string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Lanralin;
using fastJSON;
using System.IO;
using Lanralin.Web;

namespace Lanralin.Web
{
    public class IISPermsHelper
    {
        /// <summary>
        /// Shape of the JSON token reply in the simple path; GetToken copies CoreID and TorenID
        /// into info as CoreUrl and TorenUrl.
        /// </summary>
        public class TokenDataJs
        {
            public string Token;
            public Dictionary<string, string> Services;
            public string CoreID;
            public string TorenID;
        }

        /// <summary>
        /// Login only ever sets this to true, so after one form login the instance keeps the XML
        /// reply handling for its later calls.
        /// </summary>
        public bool m_IIS;
        /// <summary>
        /// Shared by every request so the login session cookies reach GetToken and RenewToken;
        /// Login replaces it with an empty container.
        /// </summary>
        CookieContainer m_Cookies = new CookieContainer();
        /// <summary>
        /// Applies when the constructor gets null or a value that matches none of its patterns.
        /// </summary>
        public WebProxyMode ProxyMode = WebProxyMode.DefaultCredentials;


        /// <summary>
        /// Appended to the base URL for the login page; empty means the page is the base URL
        /// itself.
        /// </summary>
        public string LoginUrl = "";
        public string LoginJsUrl = "auth/loginext";
        /// <summary>
        /// These names and the button value are already percent-encoded and go into the body as
        /// they are.
        /// </summary>
        public string UserNameVariable = "ctl00%24MainContent%24LoginUser%24UserName";
        public string PasswordVariable = "ctl00%24MainContent%24LoginUser%24Password";
        public string LoginButtonVariable = "ctl00%24MainContent%24LoginUser%24ButtonLogin";
        public string LoginButtonValue = "%D7%94%D7%AA%D7%97%D7%91%D7%A8";

        public string ConnectionError = "";

        public enum WebProxyMode
        {
            Default = 0,
            None = 1,
            DefaultCredentials = 2,
            DefaultNetworkCredentials = 3,
        }

        /// <summary>
        /// Maps the proxy text to a mode using the patterns for none, default and network; anything
        /// else keeps DefaultCredentials.
        /// </summary>
        public IISPermsHelper(string proxy)
        {
            if (proxy == null)
                return;
            if (proxy == (rx_i)@"^none$")
            {
                ProxyMode = WebProxyMode.None;
                return;
            }
            if (proxy == (rx_i)@"^default$")
            {
                ProxyMode = WebProxyMode.Default;
                return;
            }
            if (proxy == (rx_i)@"^network$")
            {
                ProxyMode = WebProxyMode.DefaultNetworkCredentials;
            }
        }

        /// <summary>
        /// Default leaves the request's own proxy untouched; the credential modes act only when the
        /// request already has a proxy.
        /// </summary>
        void SetReqProxy(HttpWebRequest webRequest)
        {
            if (ProxyMode == WebProxyMode.None) {
            // don't set prox at all
                webRequest.Proxy = null;
                return;
            }
            if (ProxyMode == WebProxyMode.DefaultCredentials && webRequest.Proxy != null) {
                webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials ;
                return;
            }
            if (ProxyMode == WebProxyMode.DefaultNetworkCredentials && webRequest.Proxy != null) {
                webRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

        }

        /// <summary>
        /// Returns true only when the POST answers 302 or 200, the reply shows no error message,
        /// and either the status was 302 or the reply contains the user name. Any exception is
        /// caught and returns false with ConnectionError set, including one from a null url or a
        /// null software in the simple path.
        /// </summary>
        public bool Login(string url, string user, string password, string software)
        {
            Logger.WriteInfo("IIS login to {0} user={1} software={2} proxymode={3}", url, user ?? "null", software ?? "null", ProxyMode);
            try
            {
                ConnectionError = "";
                // A fresh container drops cookies from any earlier session before the login page
                // is fetched.
                m_Cookies = new CookieContainer();
                if (url == null)
                    throw new Exception("url is null");
                if (!url.EndsWith("/"))
                    url += "/";
                url += LoginUrl;

                HttpWebRequest webRequest = HttpWebRequest.Create(url) as HttpWebRequest;
                webRequest.CookieContainer = m_Cookies;
                // Logs the proxy and credential in use before and after SetReqProxy, showing the
                // password only as its length, or -1.
                if (webRequest.Proxy == null)
                {
                    Logger.WriteVerbose("Login(): HttpWebRequest.Proxy is null");
                }
                else
                {
                    var purl = new Uri(url);
                    var webproxy = webRequest.Proxy.GetProxy(purl);
                    var proxyCred = webRequest.Proxy.Credentials;
                    NetworkCredential cred = null;
                    if (proxyCred != null)
                        cred = proxyCred.GetCredential(purl, "Basic");
                    if (cred != null)
                    {
                        Logger.WriteVerbose("HttpWebRequest Proxy={0} Credentials={1}:{2}:{3}", webproxy, cred, cred.UserName, cred.SecurePassword == null ? -1 : cred.SecurePassword.Length);
                    }
                    else
                    {
                        Logger.WriteVerbose("HttpWebRequest Proxy={0} Credentials={1}", webproxy, proxyCred == null ? "null" : proxyCred.ToString());
                    }
                }

                SetReqProxy(webRequest);

                if (webRequest.Proxy == null)
                {
                    Logger.WriteVerbose("HttpWebRequest after setting proxy is null");
                }
                else if (webRequest.Proxy.Credentials != null)
                {
                    NetworkCredential cred = webRequest.Proxy.Credentials.GetCredential(new Uri(url), "Basic");
                    if (cred != null)
                    {
                        Logger.WriteVerbose("HttpWebRequest after setting proxy: credentials={0}:{1}:{2}", cred, cred.UserName, cred.SecurePassword == null ? -1 : cred.SecurePassword.Length);
                    }
                    else
                    {
                        Logger.WriteVerbose("HttpWebRequest after setting proxy: credentials={0}", webRequest.Proxy.Credentials);
                    }
                }

                webRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                var sr = new StreamReader(webRequest.GetResponse().GetResponseStream());
                var text = sr.ReadToEnd();
                sr.Close();

                // The presence of the __VIEWSTATE hidden field is what selects the form path.
                if (text.Contains("__VIEWSTATE")) m_IIS = true;

                string viewState = null;
                string eventValidation = null;

                if (m_IIS)
                {
                    viewState = ExtractViewState(text);
                    eventValidation = ExtractEventValidation(text);
                }
                else
                {
                    // The simple path posts to the base URL plus LoginJsUrl, so a base gains a
                    // trailing slash and then auth/loginext.
                    url += LoginJsUrl;
                }

                string request;

                if (m_IIS)
                {
                    // The form body echoes the page's view state and event validation, which the
                    // extraction has already URL-encoded, plus the encoded user and password under
                    // the page's field names.
                    request = string.Format(
                    "__EVENTTARGET=&" +
                    "__EVENTARGUMENT=&" +
                    "__VIEWSTATE={0}&__EVENTVALIDATION={1}&" +
                   "{2}={3}&" +
                   "{4}={5}&" +
                   "{6}={7}",
                   viewState, eventValidation, UserNameVariable, HttpUtility.UrlEncode(user), PasswordVariable, HttpUtility.UrlEncode(password), LoginButtonVariable, LoginButtonValue);
                }
                else
                {
                    // software is lowercased and sent without URL encoding, unlike user and
                    // password.
                    request = string.Format(
                    "username={0}&" +
                    "password={1}&" +
                    "program={2}&" +
                   "login=login", HttpUtility.UrlEncode(user), HttpUtility.UrlEncode(password), software.ToLower());
                }

                webRequest = HttpWebRequest.Create(url) as HttpWebRequest;
                webRequest.KeepAlive = true;
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                webRequest.CookieContainer = m_Cookies;
                // Redirects are not followed so that a 302 after a successful login is seen as
                // Found rather than as the page it points to.
                webRequest.AllowAutoRedirect = false;

                SetReqProxy(webRequest);

                var sw = new StreamWriter(webRequest.GetRequestStream());
                sw.Write(request);
                sw.Close();

                var resp = webRequest.GetResponse();
                var rw = resp as HttpWebResponse;
                if (rw == null || (rw.StatusCode != HttpStatusCode.Found && rw.StatusCode != HttpStatusCode.OK))
                {
                    ConnectionError = "!iiserr!login!http response";
                    Logger.WriteError("Failed to login to {0}. Http error = {1} {2}", url, rw.StatusCode, rw.StatusDescription);
                    return false;
                }
                resp = webRequest.GetResponse();

                sr = new StreamReader(resp.GetResponseStream());
                text = sr.ReadToEnd();

                resp.Close();

                string err;
                // An error message found in the reply fails the login even when the status was
                // acceptable.
                if (!VerifyLogin(text, out err))
                {
                    ConnectionError = "!iiserr!login!" + err;
                    Logger.WriteError("Failed to login to {0}. error = {1}", url, err);
                    return false;
                }
                return rw.StatusCode == HttpStatusCode.Found || text.Contains(user);
            }
            catch (WebException webException)
            {
                ConnectionError = "!iiserr!login!" + webException.Message;
                Logger.WriteException(webException, "web exception in login to IIS");
                return false;
            }
            catch (Exception e)
            {
                ConnectionError = "!iiserr!login!exception in login to IIS";
                Logger.WriteException(e, "exception in login to IIS");
                return false;
            }
        }

        /// <summary>
        /// Looks for the error box of the matching login page style: a flash div for the simple
        /// path and a validation summary for the form path. No match, or an empty message, counts
        /// as success; otherwise err holds the trimmed message.
        /// </summary>
        bool VerifyLogin(string s, out string err)
        {
            err = "";
            string pat = "<div class=\"flash[^>]+>([^<]*)</div>";
            if (m_IIS)
                pat = "class=\"validation-summary-errors\">\\s*(([^\\s<][^<]*))</";
            Match m = Regex.Match(s, pat, RegexOptions.Multiline);
            if (!m.Success) return true;
            err = m.Groups[1].Value.Trim();
            return string.IsNullOrEmpty(err);
        }


        /// <summary>
        /// Builds the GetToken query from the program, the machine name, the old token (null sends
        /// empty), an optional requested core and the current keys of info. It then fills info from
        /// the reply and returns the token. info must not be null; its entries may be added or
        /// overwritten. Reply errors and exceptions come back as a string starting with "!error!",
        /// with ConnectionError set, while a null url throws before any request.
        /// </summary>
        public string GetToken(string url, string program, string machine, string oldToken, string requestedCore, ref Dictionary<string, string> info)
        {
            if (url == null)
                throw new Exception("url is null");
            if (!url.EndsWith("/"))
                url += "/";
            url += string.Format("Lanralin/CorePerms.svc/GetToken?program={0}&machineName={1}&oldToken={2}",
                HttpUtility.UrlEncode(program), HttpUtility.UrlEncode(machine), (oldToken == null ? "" : HttpUtility.UrlEncode(oldToken)));
            if (!string.IsNullOrEmpty(requestedCore))
            {
                url += string.Format("&requestedCoreID={0}", HttpUtility.UrlEncode(requestedCore));
            }
            // Keys are joined with semicolons and not URL-encoded; for example, keys a and b give
            // &services=a;b.
            if (info.Count > 0)
            {
                string socs = "";
                foreach (string s in info.Keys)
                {
                    if (socs != "")
                        socs += ';';
                    socs += s;
                }
                url = url + "&services=" + socs;
            }

            try
            {
                var webRequest = HttpWebRequest.Create(url) as HttpWebRequest;
                webRequest.CookieContainer = m_Cookies;
                SetReqProxy(webRequest);

                var sr = new StreamReader(webRequest.GetResponse().GetResponseStream());
                string text = sr.ReadToEnd();
                sr.Close();
                if (m_IIS)
                {
                    var doc = new XmlDocument();
                    // With no resolver, external references in the reply are not fetched.
                    doc.XmlResolver = null;
                    doc.LoadXml(text);

                    string tok = null;

                    // Each child element except Token is copied into info under its element name,
                    // overwriting earlier values.
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        var el = node as XmlElement;
                        if (el != null)
                        {
                            if (el.Name == "Token")
                                tok = el.InnerText;
                            else
                            {
                                if (el.Name != null)
                                    info[el.Name] = el.InnerText;
                            }
                        }
                    }
                    // An error token is still returned, and ConnectionError is set as well.
                    if (tok == (rx)@"^!error!")
                    {
                        ConnectionError = "iiserr!token!" + rx.Post;
                    }
                    return tok;
                }
                else
                {
                    // Replies of the form token@@@services take this branch. Each ^-separated
                    // entry that fails the name pattern is logged and skipped, and the names toren
                    // and core are stored as TorenUrl and CoreUrl.
                    if (text == (rx_i)@"^(.+?)@@@(.+)$")
                    {
                        string token = rx.D1;
                        string srvs = rx.D2;
                        string[] svs = srvs.Split('^');
                        foreach (string srv in svs)
                        {
                            if (srv != (rx)@"^(\w+)\s*=\s*(\w+)@")
                            {
                                Logger.WriteError("Token bad service syntax: {0}", srv);
                                continue;
                            }
                            string name = rx.D1;
                            string core = rx.Post;
                            if (name == "toren")
                                name = "TorenUrl";
                            if (name == "core")
                                name = "CoreUrl";
                            info[name] = core;
                        }
                        return token;
                    }
                    else
                    {

                        // An error reply is returned as it is rather than parsed as JSON.
                        if (text == (rx)@"^!error!")
                        {
                            ConnectionError = "!iiserr!token!" + rx.Post;
                            return text;
                        }
                        // Otherwise the reply is read as TokenDataJs, and its Services entries are
                        // copied into info after the two URL keys, so a service with the same name
                        // overwrites them.
                        var d = fastJSON.json.ToObject<TokenDataJs>(text);
                        info["CoreUrl"] = d.CoreID;
                        info["TorenUrl"] = d.TorenID;

                        foreach (string s in d.Services.Keys)
                        {
                            info[s] = d.Services[s];
                        }

                        return d.Token;
                    }
                }
            }
            catch (Exception e)
            {
                ConnectionError = "!iiserr!token!" + e.Message;
                // Callers tell a failed call from a token by this prefix.
                return "!error!" + e.Message;
            }
        }

        /// <summary>
        /// Sends the old token to RenewToken and returns the new token. This is the root element's
        /// text on the form path, the raw reply otherwise, or "!error!" plus the message on
        /// failure.
        /// </summary>
        public string RenewToken(string url, string token)
        {
            if (url == null)
                throw new Exception("url is null");
            if (!url.EndsWith("/"))
                url += "/";
            url += string.Format("Lanralin/CorePerms.svc/RenewToken?oldToken={0}",
                HttpUtility.UrlEncode(token));
            try
            {
                var webRequest = HttpWebRequest.Create(url) as HttpWebRequest;
                webRequest.CookieContainer = m_Cookies;
                SetReqProxy(webRequest);

                var sr = new StreamReader(webRequest.GetResponse().GetResponseStream());
                string text = sr.ReadToEnd();
                sr.Close();
                if (m_IIS)
                {
                    var doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(text);
                    return doc.DocumentElement.InnerText;
                }
                return text;
            }
            catch (Exception e)
            {
                ConnectionError = "!iiserr!token!" + e.Message;
                return "!error!" + e.Message;
            }
        }

        string ExtractViewState(string s)
        {
            return ExtractParam(s, "__VIEWSTATE");
        }

        string ExtractEventValidation(string s)
        {
            return ExtractParam(s, "__EVENTVALIDATION");
        }

        /// <summary>
        /// Takes the quoted text after the first value=" that follows the first occurrence of
        /// param, and URL-encodes it for the form body; for example, value="a b" yields a+b.
        /// </summary>
        string ExtractParam(string s, string param)
        {
            int start = s.IndexOf(param);
            string needed = "value=\"";
            int pos = s.IndexOf(needed, start);
            int spos = pos + needed.Length;
            int endpos = s.IndexOf("\"", spos);
            return HttpUtility.UrlEncodeUnicode(s.Substring(spos, endpos - spos));
        }

    }
}
