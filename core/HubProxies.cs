using System;
using System.IO;
using System.Net;
using System.Text;

namespace Lanralin.Core
{
    /// <summary>
    /// The hub core's proxy to the dealer for its client cores (/ext, /upload, /uplog): requests
    /// are passed on to the dealer's URL, with uploads allowed as the UploadSecurity property says
    /// (all, log = log files only, none).
    /// </summary>
    public class HubDealerProxy : HubHttpProxy
    {
        public static readonly HubDealerProxy Instance = new HubDealerProxy();

        private SecurityManager m_Security;
        private string m_UploadSecurity = "none";
        private string m_DealerUrl;

        private HubDealerProxy()
        {
            Name = "HubDealerProxy";
        }

        /// <summary>The dealer given here, else the dealer the core got its token from.</summary>
        public override string ProxyUrl
        {
            get
            {
                var url = !string.IsNullOrEmpty(m_DealerUrl) ? m_DealerUrl : m_Security?.ActualDealerUrl;
                return url == null ? null : url.TrimEnd('/');
            }
            set { m_DealerUrl = value; }
        }

        public void Initialize(SecurityManager security, string uploadSecurity, string dealerUrl)
        {
            m_Security = security;
            m_UploadSecurity = string.IsNullOrEmpty(uploadSecurity) ? "none" : uploadSecurity.ToLower();
            if (!string.IsNullOrEmpty(dealerUrl))
                m_DealerUrl = dealerUrl.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)[0];
            IsInit = true;
            Logger.WriteInfo("HubDealerProxy initialized: dealer={0} upload={1}", ProxyUrl ?? "(from token)", m_UploadSecurity);
        }

        protected override bool IsAllowed(string url)
        {
            string path = (url ?? "").ToLower();
            if (path.StartsWith("/upload"))
                return m_UploadSecurity == "all";
            if (path.StartsWith("/uplog"))
                return m_UploadSecurity == "all" || m_UploadSecurity == "log";
            return true;
        }

        public override bool IsValid()
        {
            return IsInit && !string.IsNullOrEmpty(ProxyUrl);
        }

        public override void ResponseWrite(HttpListenerResponse response, string s)
        {
            HubHttpServer.WriteResponse(response, s);
        }
    }

    /// <summary>
    /// The hub core's proxy to the RSS (messages) service for its client cores (/lanralin/rss...).
    /// </summary>
    public class HubRssProxy : HubHttpProxy
    {
        public static readonly HubRssProxy Instance = new HubRssProxy();

        private HubRssProxy()
        {
            Name = "HubRssProxy";
            IsInit = true;
        }

        /// <summary>The RSS service of the core's token or settings.</summary>
        public override string ProxyUrl
        {
            get
            {
                var url = NorvaNoServer.Instance.GetRssProxyService();
                return url == null ? null : url.TrimEnd('/');
            }
            set { }
        }

        public override bool IsValid()
        {
            return !string.IsNullOrEmpty(ProxyUrl);
        }

        public override void ResponseWrite(HttpListenerResponse response, string s)
        {
            HubHttpServer.WriteResponse(response, s);
        }
    }
}
