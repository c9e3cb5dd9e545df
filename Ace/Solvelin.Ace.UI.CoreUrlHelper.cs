/*
 * Works out which dealer server URL the Ace UI should use, reading an install root from the
 * registry, building URLs from fixed addresses or a parsed host string, and probing local servers
 * over HTTP. GetDealerRealUrl is the central path: it turns an optional host string into a local
 * URL, then picks a result by connection mode, calling CheckUrlStatusHttpNS to probe the local
 * server and retry it with the other scheme. Helpers also open the password and server-lookup
 * dialogs modally, and IPItem pairs an IP with a path.
 */
using System;
using FensaVio;
using System.Windows.Forms;
using Lanralin.Web;
using Microsoft.Win32;

namespace Solvelin.Ace.UI
{
	public static class CoreUrlHelper
	{
        /// <summary>
        /// Returns false when the registry key is missing or reading throws. Because a default of
        /// "" is passed, a key that exists without the named value yields an empty string and
        /// counts as success.
        /// </summary>
        static bool TryGetRegistryValue(string key, string name, out string value)
        {
            value = null;
            try
            {
                object rett = Microsoft.Win32.Registry.GetValue(key, name, ""); 
                if (rett == null)
                {
                    return false;
                }
                value = rett.ToString();
                return true;
            }
            catch { return false; }
        }
        public static string GetThubPathFromReg()
        {
            string path = null;
            // The local-machine key is read first; the current-user key is tried only if that read
            // fails, and the short-circuit keeps the first successful value in path.
            if (
                TryGetRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\BizGraph\TradingHub", "root", out path)
                ||
                TryGetRegistryValue(@"HKEY_CURRENT_USER\Software\BizGraph\TradingHub", "root", out path)
            )
            {
                return path;
            }
            return null;
        }

        static public string GetDealerInternetUrl()
        {
            return "https://dealerzero.example";
        }
        static public string GetDealerLocalUrl()
        {
            return FensaVio.Misc.DefaultCoreHubUrl; 
        }
        static public string GetDealerLiteUrl()
        {
            return "http://localhost:133";
        }
        public static string GetTCPLocalUrl()
        {
            return "net.tcp://localhost:4070";
        }

        static public string GetInternalServicesUrl()
        {
            return "corez:*, downloads:*, rss: *, rsshttp: *";
        }


        static public bool IsTCPLocalUrl(string url)
        {
            // A null URL is rejected here rather than passed on to the comparison below.
            if (url == null) return false;
            return url == (Lanralin.rx)@"^!?net\.tcp://localhost:\d+$";
        }

        static public bool IsEmptyServiceUrl(string url)
        {
            return FensaVio.Misc.IsEmptyServiceUrl(url);
        }

        public static string GetDealerRealUrl(DealerConnection dealerConn, string url, string dnsToCheck, out DealerConnection realConn)
        {
            string realDns; return GetDealerRealUrl(dealerConn, url, dnsToCheck, out realConn, out realDns);
        }
        /// <summary>
        /// When dnsToCheck is empty, the local URL stays the default hub URL and is treated as
        /// plain HTTP. realConn starts equal to dealerConn and changes only in the Local and Auto
        /// branches.
        /// </summary>
        public static string GetDealerRealUrl(DealerConnection dealerConn, string url, string dnsToCheck, out DealerConnection realConn, out string realDnsName)
        {
            realDnsName = null;
            realConn = dealerConn;
            string localurl = FensaVio.Misc.DefaultCoreHubUrl;
            bool is_https = false;
            if (!string.IsNullOrEmpty(dnsToCheck))
            {
                string host; int port;
                if (FensaVio.Misc.TryParseCoreHubDns(dnsToCheck, out host, out port, out is_https))
                {
                    localurl = string.Format("http{2}://{0}:{1}", host, port, is_https ? "s" : "");
                }
                else
                {
                    // An unparsable host string ends the call with an empty URL before any mode is
                    // considered, leaving realConn as passed in.
                    return "";
                }
            }

            switch (dealerConn)
            {
                case DealerConnection.Internet:
                    return GetDealerInternetUrl();
                case DealerConnection.Lite:
                    return GetDealerLiteUrl();
                case DealerConnection.Custom:
                    if (String.IsNullOrEmpty(url))
                        url = localurl;
                    return url;
                // Local and Auto report Auto when the local probe answers. If it fails, Auto still
                // returns the local address, while Local falls back to the internet server and
                // reports Internet.
                case DealerConnection.Local:
                case DealerConnection.Auto:
                    realConn = DealerConnection.Auto;
                    string rname;
                    if (CheckUrlStatusHttpNS(localurl, is_https, out rname))
                    {
                        url = localurl;
                        // A non-empty rname means only the other scheme answered, so that URL is
                        // returned and also reported through realDnsName.
                        if (!string.IsNullOrEmpty(rname)) { realDnsName = rname; url = rname; }
                        return url;
                    }
                    if (dealerConn == DealerConnection.Auto)
                        return localurl;
                    realConn = DealerConnection.Internet;
                    return GetDealerInternetUrl();
                // Only enum values outside the handled cases reach this branch.
                default:
                    throw new Exception("unknown dealer connection option " + dealerConn.ToString());
            }
        }

        private static bool CheckUrlStatusHttpNS(string localurl, bool is_https, out string newUrl )
        {
            string url = localurl;
            newUrl = null;
            bool found = Lanralin.Web.Http.CheckUrlStatus(url);
            if (found) return found;
            string httpS = "http";
            string httpOtherS = "https";
            if (is_https)
            {
                httpS = "https";
                httpOtherS = "http";
            }
            // The pattern is anchored at the start and ignores case, so only a leading scheme,
            // after any whitespace, is replaced.
            var r = new System.Text.RegularExpressions.Regex(@"^\s*" + httpS, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            url = r.Replace(localurl, httpOtherS);
            found = Lanralin.Web.Http.CheckUrlStatus(url);
            if (found)
            {
                newUrl = url;
                return true;
            }
            return false;
        }


        /// <summary>
        /// ShowDialog blocks until the form closes, and the form is returned so the caller can read
        /// what the user chose.
        /// </summary>
        public static FindCoreUrl ShowFindCoreUrlForm(AceApplicationOptions options, bool supportLocal)
        {
            var f = new FindCoreUrl();
            f.AceOptions = options;
            f.LocalHostSupported = supportLocal;
            f.ShowDialog();
            return f;
        }

        /// <summary>
        /// The credentials are placed on the form before it is shown; the closed form is returned
        /// so its results can be inspected.
        /// </summary>
        public static ChangePasswordForm ShowChangePasswordForm(AceApplicationOptions options, string dealeUrl, string user, string password, bool isVerify=false)
        {
            var f = new ChangePasswordForm();
            f.AceOptions = options;
            f.DealerUrl = dealeUrl;
            f.UserName = user;
            f.CurrentPassWord = password;
            f.UseVerifyCode = isVerify;   
            f.ShowDialog();
            return f;

        }

        public static ForgotPasswordForm ShowForgotPasswordForm(AceApplicationOptions options,string dealeUrl, string user)
        {
            var f = new ForgotPasswordForm();
            f.AceOptions = options;
            f.DealerUrl = dealeUrl;
            f.UserName = user;
            
                        
            // The phone field is filled only when the options hold a recovery phone, and the
            // stored value is passed through the XOR helper first.
            if(!String.IsNullOrEmpty(options.RecoveryPhone))
            {
                f.PhoneNumber = FensaVio.Misc.XorStringWithPassword(options.RecoveryPhone);
            }
 
            f.ShowDialog();
            return f;
        }
    }

    public struct IPItem
    {
        public string IP;
        public string Path;

        public IPItem(string ip, string path)
        {
            IP = ip; Path = path;
        }
        public override string ToString()
        {
            return string.Format("{0} on {1}", IP, Path);
        }
    }
}
