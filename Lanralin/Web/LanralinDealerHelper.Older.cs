/*
 * Talks to a dealer web server over HTTP to get and renew tokens and to poll file listings. Each
 * GetToken first calls CheckVersion. An empty version sends the work to IISPermsHelper, otherwise
 * form posts go to "ext/" endpoints and JSON replies come back. Failures are kept in
 * ConnectionError with "!dealer!" prefixes and returned as strings starting with "!error!" rather
 * than thrown. Every request goes through SetReqProxy. A one-shot timer, rearmed after each pass,
 * compares listed files with a local folder. Shared download state is guarded by locking
 * m_DownloadInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Lanralin.Web;
using fastJSON;
using System.Web;


namespace Lanralin.Web
{
    public class LanralinDealerHelper
    {
        public enum WebProxyMode { 
            Default, //# use the default proxy
            None,    //# do not use a proxy at all
            DefaultCredentials, //# same as network proxy, but setting credentials
            DefaultNetworkCredentials //# same as default proxy, but also setting cenetwork credentials
        };
        

        /// <summary>
        /// Stays DefaultCredentials unless the constructor string is exactly none, default or
        /// network.
        /// </summary>
        public WebProxyMode ProxyMode = WebProxyMode.DefaultCredentials; 
        /// <summary>
        /// Static, so it applies to every instance; a non-empty PrivProxyUrl on one instance takes
        /// precedence.
        /// </summary>
        public static string ProxyUrl { get; set; }
        public string PrivProxyUrl { get; set; }

        /// <summary>
        /// Null or empty gives no proxy. Text ending in ':' and digits is split into host and port,
        /// e.g. "proxy.local:8080" gives host "proxy.local", port 8080. Otherwise the whole text is
        /// the host and port 80 is used. Digits too large for an int make int.Parse throw.
        /// </summary>
        public static WebProxy CreateProxy(string proxyUrl)
        {
            if (string.IsNullOrEmpty(proxyUrl)) return null;

            string host = proxyUrl;
            int port = 80;
            if (proxyUrl.Match(@"^(.*?):(\d+)$"))
            {
                host = RE.D1;
                port = int.Parse(RE.D2);
            }
            
            WebProxy result = new WebProxy(host, port);
            result.BypassProxyOnLocal = false;
            result.Credentials = CredentialCache.DefaultNetworkCredentials;
            return result;
        }
    
        /// <summary>
        /// An explicit proxy URL wins over ProxyMode. None removes the proxy. The two credential
        /// modes only add credentials to the request's existing proxy. Default mode leaves the
        /// request untouched.
        /// </summary>
        void SetReqProxy(HttpWebRequest webRequest)
        {
            WebProxy prox = CreateProxy(!string.IsNullOrEmpty(PrivProxyUrl) ? PrivProxyUrl : ProxyUrl);
            if (prox != null)
            {
                webRequest.Proxy = prox;
                return;
            }

            if (ProxyMode == WebProxyMode.None)
            {
                webRequest.Proxy = null;
                return;
            }

            if (ProxyMode == WebProxyMode.DefaultCredentials && webRequest.Proxy != null)
            {
                webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                return;
            }

            if (ProxyMode == WebProxyMode.DefaultNetworkCredentials && webRequest.Proxy != null)
            {
                webRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
        }

        /// <summary>
        /// Holds the last error text. None of these methods reset it on success, so it can be
        /// stale.
        /// </summary>
        public string ConnectionError = "";
        
        IISPermsHelper m_OldHelper;        
        string m_Version;
        
        /// <summary>
        /// The raw proxy string, null included, also goes to the old helper. The protocol flags are
        /// OR-ed into the process-wide ServicePointManager, so they affect all later requests in
        /// the process, not just this instance.
        /// </summary>
        public LanralinDealerHelper(string proxy)
        {
            m_OldHelper = new IISPermsHelper(proxy);

            // enable SSL3, TLS1.2 and TLS1.3 in addition to the current protocols
            System.Net.ServicePointManager.SecurityProtocol |= (SecurityProtocolType)(48 | 3072 | 12288);
            if (proxy == null) return;
            
            if (System.Text.RegularExpressions.Regex.IsMatch(proxy, "^none$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
	            ProxyMode = WebProxyMode.None; 
            else if (System.Text.RegularExpressions.Regex.IsMatch(proxy, "^default$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
	            ProxyMode = WebProxyMode.Default;
            else if (System.Text.RegularExpressions.Regex.IsMatch(proxy, "^network$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            	ProxyMode = WebProxyMode.DefaultNetworkCredentials;

        }

		#region version

        public string Version { get { return m_Version; } }

        /// <summary>
        /// Sends a GET to the base URL plus "ext/version", e.g. "base" becomes "base/ext/version".
        /// Any failure, including an unreachable server or unparsable JSON, sets m_Version to null,
        /// which makes later calls use the old helper.
        /// </summary>
        public void CheckVersion(string url)
        {
            if (url == null) throw new Exception("Dealer.CheckVersion - url is null");
            if (!url.EndsWith("/")) url += "/";
            url += "ext/version";

        	try
        	{
	        	HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
	            SetReqProxy(webRequest);
	
	            // parse  results string
	            StreamReader result1 = new StreamReader(webRequest.GetResponse().GetResponseStream());
	            string res = result1.ReadToEnd();
	            result1.Close();
				
	            VersionRespJs vrs = fastJSON.json.ToObject<VersionRespJs>(res);

	            if (string.IsNullOrEmpty(vrs.error))
	            {
	                m_Version = vrs.version;
	            }
	            else
	            {
	                ConnectionError = "!dealer!ver!" + vrs.error;
	                m_Version = null;
	            }
        	}
        	catch (Exception ex)
        	{
                ConnectionError = "!dealer!ver!" + ex.Message;
                m_Version = null;
        	}
		}
        
        /// <summary>
        /// The lowercase field names are the JSON keys fastJSON matches.
        /// </summary>
        public class VersionRespJs
        {
			public string version;
			public string error;
        }
        	

		#endregion

        #region token
		/// return the token and set the info collection
		public string GetToken(string url, string user, string password, string program, string machine, ref Dictionary<string, string> info)
		{
			// url must not be null. Calling CheckVersion on every call picks the protocol afresh.
			// info must be non-null, since both paths write into it.
			if (url == null) throw new Exception("Dealer.GetToken - url is null");
			Logger.WriteInfo("Dealer login/gettoken to {0} user={1} software={2} proxymode={3} ver={4}", url, user ?? "null", program ?? "null", ProxyMode, Version);
			CheckVersion(url);
			if (string.IsNullOrEmpty(m_Version))
			{
				if (!m_OldHelper.Login(url, user, password, program))
				{
					ConnectionError = m_OldHelper.ConnectionError;
					return "!error!iis login";
				}
				
				// Only on a successful old-protocol token is a "downloads" entry added, pointing
				// at the base URL plus "Downloads".
				string tok = m_OldHelper.GetToken(url, program, machine, "", "", ref info);
				if (tok != null && !tok.StartsWith("!error!"))
				{
                    string fullUrl = url;
                    if (!fullUrl.EndsWith("/")) fullUrl += "/";
                    fullUrl += "Downloads";
					info["downloads"] = fullUrl;
				}
				return tok;
			}
			
			try
			{
				// NEW prolicol
                string postData = string.Format("username={0}&password={1}&program={2}&machine={3}", HttpUtility.UrlEncode(user), HttpUtility.UrlEncode(password), HttpUtility.UrlEncode(program), HttpUtility.UrlEncode(machine));
                string res = GetHttpPostResponse(url, "login", postData);

				TokenRespJs jvrs = fastJSON.json.ToObject<TokenRespJs>(res);

	            if (!string.IsNullOrEmpty(jvrs.error))
	            {
	                ConnectionError = "!dealer!login!" + jvrs.error;
	                return "!error!token!" + jvrs.error;
	            }
	            
	            // update services
	            foreach (string k in jvrs.services.Keys)
	            {
	            	string nm = k;
	            	if (k == "toren") nm = "TorenUrl";
	            	if (k == "core") nm = "CoreUrl";
	            	info[nm] = jvrs.services[k].url;
	            }
	            
	            return jvrs.token;
			}
        	catch (Exception ex)
        	{
                ConnectionError = "!dealer!login!" + ex.Message;
                return "!error!" + ex.Message;
        	}
		}

        /// <summary>
        /// Does not call CheckVersion itself, so the protocol depends on the last CheckVersion or
        /// GetToken. Before either has run, m_Version is null and the old helper is used.
        /// </summary>
        public string RenewToken(string url, string token)
        {
            if (url == null) throw new Exception("url is null");

            if (string.IsNullOrEmpty(m_Version))
			{
            	return m_OldHelper.RenewToken(url, token);
			}
            
			try
			{
				// NEW prolicol
                string postData = string.Format("oldToken={0}", HttpUtility.UrlEncode(token));
                string res = GetHttpPostResponse(url, "renewtoken", postData);

				TokenRespJs jvrs = fastJSON.json.ToObject<TokenRespJs>(res);
				
	            if (!string.IsNullOrEmpty(jvrs.error))
	            {
	                ConnectionError = "!dealer!token!" + jvrs.error;
	                return "!error!token!" + jvrs.error;
	            }
	            
	            return jvrs.token;
			}
        	catch (Exception ex)
        	{
                ConnectionError = "!dealer!token!" + ex.Message;
                return "!error!" + ex.Message;
        	}
        }
        
        public class ServiceInfoJs
        {
        	public string id;
        	public string url;
        }
        
        public class TokenRespJs
        {
			/// <summary>
			/// expire is parsed from the reply but not read by these methods.
			/// </summary>
			public string expire;
			public string token;
			public string error;
			public Dictionary<string, ServiceInfoJs> services;
        }
        #endregion
        
        #region downloads
        public class DealerFileInfo
        {
            public DateTime Date;
            public long Size;
            public string Name;
        } 
        
       	/// <summary>
       	/// Posts form data to the base URL plus "ext/" and the topic. Redirects are not followed,
       	/// so a 302 Found counts as success alongside 200 OK. Error statuses make GetResponse throw
       	/// a WebException, which the callers catch. Other unexpected statuses return "!error!http".
       	/// </summary>
       	string GetHttpPostResponse(string url, string topic, string postData)
        {
            if (!url.EndsWith("/")) url += "/";
            url = url + "ext/" + topic;

            HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
            webRequest.KeepAlive = true;
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
            webRequest.AllowAutoRedirect = false;

            SetReqProxy(webRequest);
            
            StreamWriter writer = new StreamWriter(webRequest.GetRequestStream());
            writer.Write(postData);
            writer.Close();

            WebResponse webResponse = webRequest.GetResponse();
            HttpWebResponse webResponse2 = webResponse as HttpWebResponse;
            if (webResponse2 == null || (webResponse2.StatusCode != HttpStatusCode.Found && webResponse2.StatusCode != HttpStatusCode.OK))
            {
            	ConnectionError = "!dealer!http response";
            	if (webResponse2 == null) Logger.WriteError("Failed to login to {0}. bad http response", url);
            	else Logger.WriteError("Failed to login to {0}. Http error = {1} {2}", url, webResponse2.StatusCode, webResponse2.StatusDescription);
                return "!error!http";
            }

            WebResponse webResponse1 = webRequest.GetResponse();
            StreamReader reader = new StreamReader(webResponse1.GetResponseStream());
            string res = reader.ReadToEnd();
            webResponse.Close();
            return res;
        }
        
        
        class DownloadInfo
        {
            public string Url;
            public string User;
            public string LocalDir;
        };
        
        /// <summary>
        /// Also serves as the lock object for all download state. m_Timer being null means
        /// downloads are stopped.
        /// </summary>
        DownloadInfo m_DownloadInfo = new DownloadInfo();
        System.Threading.Timer m_Timer = null;
       	/// <summary>
       	/// Throws if downloads are already running, so EndDownloads must come before starting
       	/// again. The first check runs 10 s later, once; DownloadTimer rearms it.
       	/// </summary>
       	public void StartDownloads(string url, string user, string localdir)
        {
            lock (m_DownloadInfo)
            {
                if (m_Timer != null) throw new AceException("Cant start multiple downloads");
                m_DownloadInfo.Url = url;
                m_DownloadInfo.User = user;
                m_DownloadInfo.LocalDir = localdir;
                
                m_Timer = new System.Threading.Timer(DownloadTimer, null, 10000, System.Threading.Timeout.Infinite);
            }
        }
        
        /// <summary>
        /// Calling this when nothing is running does nothing. A pass already running sees the null
        /// timer at its end and does not rearm.
        /// </summary>
        public void EndDownloads()
        {
            lock (m_DownloadInfo)
            {
                if (m_Timer == null) return;
                
                m_Timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                m_Timer.Dispose();
                m_Timer = null;
            }
        }
        
        /// <summary>
        /// Disarms the timer before working, so a slow pass cannot overlap the next one. It rearms
        /// for 600000 ms, ten minutes, only if EndDownloads has not run meanwhile. m_DownloadInfo
        /// fields are read outside the lock.
        /// </summary>
        void DownloadTimer(object state)
        {
            lock (m_DownloadInfo)
            {
                if (m_Timer == null) return;
                m_Timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }

            Logger.WriteVerbose("Checking download files...");
            
        	try
        	{
	            List<DealerFileInfo> avail = GetAvailableFiles(m_DownloadInfo.Url, m_DownloadInfo.User);
	            if (avail != null)
	            {
		            foreach (DealerFileInfo dfi in avail)
		            {
		                string localName = Path.GetFileName(dfi.Name);
		                string locfile = Path.Combine(m_DownloadInfo.LocalDir, localName);
		                
		                FileInfo fi = new FileInfo(locfile);
		                if (fi.Exists)
		                {
		                    Logger.WriteVerbose("Check download file {0}: {1} vs {2}, {3} vs {4}", dfi.Name, dfi.Date, fi.LastWriteTime, dfi.Size, fi.Length);
		                    // A file is skipped only when both its write time and length match the
		                    // listing exactly. A listing date that failed to parse is MinValue and
		                    // never matches a real file.
		                    if (fi.LastWriteTime == dfi.Date && fi.Length == dfi.Size)
		                    {
		                        continue;
		                    }
		                }
		
		                string url = m_DownloadInfo.Url;
						 
		                if (DownLoadFile(url, dfi, m_DownloadInfo.LocalDir))
		                    Logger.WriteVerbose("Sucessfully downloaded file {0} from {1} to {2}", dfi.Name, url, m_DownloadInfo.LocalDir);
		                else
		                    Logger.WriteWarning("Failed to download file {0} from {1} to {2}", dfi.Name, url, m_DownloadInfo.LocalDir);
		            }
	            }
        	}
            catch (Exception ex)
            {
                Logger.WriteException(ex, "error downloading files");
            }

            lock (m_DownloadInfo)
            {
                if (m_Timer != null)
                    m_Timer.Change(600000, System.Threading.Timeout.Infinite);
            }
        }
        
        /// <summary>
        /// Merges the common listing with the user's subdirectory listing. User files replace
        /// common files of the same name, ignoring case, and are renamed with a "user/" prefix. For
        /// example, common [a.msi, b.msi] plus user "bob" with [A.MSI] gives [b.msi, bob/A.MSI].
        /// With no user, or no user directory, the common listing is returned alone.
        /// </summary>
        List<DealerFileInfo> GetAvailableFiles(string url, string user)
        {
            List<LanralinDealerHelper.DealerFileInfo> dfis = GetAvailableFiles(url);
            if (string.IsNullOrEmpty(user)) return dfis;

            // Slashes are trimmed on both sides so exactly one joins them, e.g. "base/" and "/bob"
            // give "base/bob".
            url = url.TrimEnd('/') + '/' + user.TrimStart('/');
            // Errors are not logged here, because a missing user directory is an expected case.
            List<LanralinDealerHelper.DealerFileInfo> dfis2 = GetAvailableFiles(url, false);
            if (dfis2 == null)
            {
                Logger.WriteVerbose("No user downloads directory: {0}", url);
                return dfis;
            }

            // the overload
            List<LanralinDealerHelper.DealerFileInfo> overloaded = new List<LanralinDealerHelper.DealerFileInfo>();
            foreach (LanralinDealerHelper.DealerFileInfo dfi2 in dfis2)
            {
                string n2 = dfi2.Name;
                foreach (LanralinDealerHelper.DealerFileInfo dfi in dfis)
                    if (dfi.Name.Equals(n2, StringComparison.OrdinalIgnoreCase))
                        overloaded.Add(dfi);

                dfi2.Name = user + "/" + n2;
                foreach (LanralinDealerHelper.DealerFileInfo dfi in overloaded) dfis.Remove(dfi);
            }
            
            // the rest of the files
            dfis.AddRange(dfis2);
            return dfis;
		}

        /// <summary>
        /// Returns null when the request or read fails and an empty list when the page has no
        /// entries that match. Each entry is one "&lt;br&gt;", a date and time, a size in digits,
        /// then a link whose text is the file name.
        /// </summary>
        List<DealerFileInfo> GetAvailableFiles(string url, bool dispErr = true)
        {
            if (url == null) throw new AceException("url is null");

            string res = "";
            try
            {
                HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
                SetReqProxy(webRequest);

                StreamReader result1 = new StreamReader(webRequest.GetResponse().GetResponseStream());
                res = result1.ReadToEnd();
                result1.Close();
            }
            catch (Exception ex)
            {
                if (dispErr) Logger.WriteException(ex, "bad directory listing response for " + url); 
                return null; 
            }

            // extract updated file info from http response
            // allow installers that are only partly downloaded
            System.Text.RegularExpressions.Regex strRegex = new System.Text.RegularExpressions.Regex(@"<br>\s*([^<>]*?)\s+(\d+)\s*<a href=[^>]+>([^<]+)</a?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            System.Text.RegularExpressions.MatchCollection strMactches = strRegex.Matches(res);
            List<DealerFileInfo> res2 = new List<DealerFileInfo>();
            foreach (System.Text.RegularExpressions.Match m in strMactches)
            {
                DealerFileInfo dfi = new DealerFileInfo();
                string dt = m.Groups[1].Value;
                string sz = m.Groups[2].Value;
                dfi.Name = m.Groups[3].Value;

                // web.config entries are never offered for download.
                if (System.Text.RegularExpressions.Regex.IsMatch(dfi.Name, @"\bweb\.config$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                
                // Collapses double spaces from padded listing columns so the single-space date
                // format can match. Three spaces in a row still leave two, and that date then
                // falls back to MinValue.
                dt = System.Text.RegularExpressions.Regex.Replace(dt, "  ", " ");
                if (!DateTime.TryParseExact(dt, "M/d/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dfi.Date))
                    dfi.Date = DateTime.MinValue;
                
                // Sizes too large for a long become 0.
                if (!long.TryParse(sz, out dfi.Size)) dfi.Size = 0;
                
                res2.Add(dfi);
            }
            return res2;
        }
        
        bool DownLoadFile(string url, DealerFileInfo dfi, string downDir)
        {
        	return false;
        }
        #endregion
    }   
}
