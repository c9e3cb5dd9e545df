/*
 * Builds HttpWebRequest objects with a proxy chosen by process-wide settings, and offers POST
 * creation and a HEAD status check on top of them. ProxyMode and ProxyUrl are static and shared by
 * every request. SetReqProxy uses an explicit or configured proxy URL when one is present and
 * otherwise applies ProxyMode. GetHttpWebRequest is the common entry point and turns any setup
 * exception into a null return.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;

namespace Lanralin.Web
{
    public static class Http
    {
        public static LanralinDealerHelper.WebProxyMode ProxyMode { get; private set; } = LanralinDealerHelper.WebProxyMode.DefaultCredentials;

        /// <summary>
        /// A null argument or an unrecognised string leaves the current mode unchanged, so the mode
        /// stays DefaultCredentials until a match is found.
        /// </summary>
        public static void SetProxyMode(string proxy)
        {
            if (proxy == null) { return;  }
            if (proxy == (rx_i)"^none$")
            {
                ProxyMode = LanralinDealerHelper.WebProxyMode.None;
                return;
            }

            if (proxy == (rx_i)"^default$")
            {
                ProxyMode = LanralinDealerHelper.WebProxyMode.Default;
                return;
            }

            if (proxy == (rx_i)"^network$")
            {
                ProxyMode = LanralinDealerHelper.WebProxyMode.DefaultNetworkCredentials;
            }
        }

        // overrides the proxy mode
        public static string ProxyUrl { get; set; }

        public static WebProxy CreateProxy(string proxyUrl)
        {
            if (string.IsNullOrEmpty(proxyUrl)) { return null; }

            // Without a match the whole string is used as the host and the port stays 80.
            var ipAddress = proxyUrl;
            var port = 80;
            if (proxyUrl == (rx)@"^(.*?):(\d+)$")
            {
                ipAddress = rx.D1;
                port = int.Parse(rx.D2);
            }

            return new WebProxy(ipAddress, port)
            {
                BypassProxyOnLocal = false,
                Credentials = CredentialCache.DefaultNetworkCredentials
            };
        }

        /// <summary>
        /// make webrequest use correct proxy
        /// </summary>
        /// <param name="proxyUrl">overrides ProxyUrl</param>
        private static void SetReqProxy(HttpWebRequest webRequest, string proxyUrl = null)
        {
            // An explicit proxyUrl wins over ProxyUrl. If both are null or empty, CreateProxy
            // returns null and the mode is applied instead.
            var proxy = CreateProxy(proxyUrl ?? ProxyUrl);
            if (proxy != null)
            {
                webRequest.Proxy = proxy;
                return;
            }

            SetWebProxyFromMode(webRequest, ProxyMode);
        }

        private static void SetWebProxyFromMode(HttpWebRequest webRequest, LanralinDealerHelper.WebProxyMode proxyMode)
        {
            // WebProxyMode.Default has no case here, so it reaches the default branch, which logs
            // a warning and leaves the request's proxy as WebRequest.Create set it.
            switch (proxyMode)
            {
                case LanralinDealerHelper.WebProxyMode.None:
                    webRequest.Proxy = null;
                    break;

                case LanralinDealerHelper.WebProxyMode.DefaultCredentials:
                    // Credentials are only set on an existing proxy, so no proxy is created here.
                    if (webRequest.Proxy != null)
                    {
                        webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    break;

                case LanralinDealerHelper.WebProxyMode.DefaultNetworkCredentials:
                    if (webRequest.Proxy != null)
                    {
                        webRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                    break;

                default:
                    Logger.WriteWarning("Unknown proxy mode {0}", proxyMode.ToString());
                    break;
            }
        }

        public static HttpWebRequest GetHttpWebRequest(string url, string proxy = null)
        {
            HttpWebRequest webRequest = null;
            try
            {
                // The cast throws for URLs whose scheme does not create an HttpWebRequest. That
                // exception is caught below and gives a null result, the same as a malformed URL.
                webRequest = (HttpWebRequest)WebRequest.Create(url);
                // With buffering off, the body is streamed directly, so ContentLength must be set
                // before anything is written to the request stream.
                webRequest.AllowWriteStreamBuffering = false;

                SetReqProxy(webRequest, proxy);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "bad url " + url);
                webRequest = null;
            }

            return webRequest;
        }

        public static HttpWebRequest CreateHttpPostRequest(string url, string postData, string contentType, string proxy, bool jsonData = false)
        {
            var encoding = new System.Text.UTF8Encoding();
            var byteData = encoding.GetBytes(postData);
            var postReq = GetHttpWebRequest(url, proxy);
            postReq.KeepAlive = true;

            postReq.Method = "POST";
            if (contentType != null)
            {
                postReq.ContentType = contentType;
            }
            else
            {
                postReq.ContentType = "application/x-www-form-urlencoded";
                // jsonData only matters when contentType is null. An explicit content type always
                // takes precedence.
                if (jsonData) { postReq.ContentType = "application/json"; }
            }
            postReq.ContentLength = byteData.Length;
            postReq.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
            postReq.AllowAutoRedirect = false;

            // The body is written and the stream closed here. The caller only needs to call
            // GetResponse on the returned request.
            Stream postStream = postReq.GetRequestStream();
            postStream.Write(byteData, 0, byteData.Length);
            postStream.Flush();
            postStream.Close();
            return postReq;
        }

        public static bool CheckUrlStatus(string Url, string proxy = null)
        {
            try
            {
                var req = GetHttpWebRequest(Url, proxy);
                // Only a 200 answer counts as success. GetResponse throws a WebException for error
                // statuses, which the catch turns into false, as it does for a null request from a
                // bad URL.
                req.Method = "HEAD";
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("failed to get Url Status: {0}: {1}", Url, ex.Message);
                return false;
            }
        }

        public static void AcceptallSslCertificates()
        {
            Logger.WriteInfo("Http.AcceptallSslCertificates");
            ServicePointManager.ServerCertificateValidationCallback += delegate { return true; };
        }
    }
}
