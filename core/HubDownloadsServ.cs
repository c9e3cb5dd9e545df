using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lanralin.Core
{
    /// <summary>
    /// The hub core as download server of its client cores: it serves what it downloaded itself
    /// from the dealer, the way the dealer serves it: /downloads (the core's files) and
    /// /packages/&lt;db&gt; (database packages). A folder gives the list the dealer helper reads
    /// ("&lt;br&gt; date size &lt;a href=...&gt;name&lt;/a&gt;" per file), a file its content. The
    /// request must carry a valid token (?token=).
    /// </summary>
    public class HubDownloadsServ
    {
        public static readonly HubDownloadsServ Instance = new HubDownloadsServ();

        private string m_BaseDir;

        public void Initialize()
        {
            var core = NorvaNoServer.Instance;
            m_BaseDir = core.IsHubBleachMode ? core.HubBleachFolder : core.BaseDownloadDir;
            Logger.WriteInfo("HubDownloadsServ serves {0}", m_BaseDir);
        }

        public static string GetReqClientIP(HttpListenerRequest request)
        {
            return request.RemoteEndPoint == null ? "" : request.RemoteEndPoint.Address.ToString();
        }

        /// <summary>
        /// The folder or file of a request: service is /downloads or /packages, path what follows.
        /// </summary>
        internal string GetLocalPath(string service, string path)
        {
            if (m_BaseDir == null)
                return null;
            path = Uri.UnescapeDataString(path ?? "").Trim('/');
            string dir = service == "/downloads" ? Path.Combine(m_BaseDir, "core") : Path.Combine(m_BaseDir, "Packages");
            return path == "" ? dir : Path.Combine(dir, path);
        }

        internal static bool IsValidToken(string token)
        {
            string err;
            var t = string.IsNullOrEmpty(token) ? null : LorroRix.Token.Parse(token, NorvaNoServer.Instance.Secure.Options, out err);
            return t != null && !t.Expired;
        }

        /// <summary>
        /// The listing of a folder in the form the dealer gives it.
        /// </summary>
        internal static string GetListing(string dir)
        {
            var sb = new StringBuilder("<html><body>");
            foreach (var f in new DirectoryInfo(dir).GetFiles())
            {
                sb.AppendFormat("<br> {0} {1} <a href=\"{2}\">{2}</a>\n",
                    f.LastWriteTime.ToString("M/d/yyyy h:mm tt", CultureInfo.InvariantCulture), f.Length, f.Name);
            }
            return sb.Append("</body></html>").ToString();
        }

        /// <summary>
        /// Answers a download request on a socket of the hub listener; always true (the request is
        /// answered and the socket is done).
        /// </summary>
        public bool HandleDownloadService(string service, Socket socket, string url, string query, string remoteAddress)
        {
            string token = null;
            int q = url.IndexOf('?');
            if (q >= 0)
                token = System.Web.HttpUtility.ParseQueryString(url.Substring(q + 1)).Get("token");
            if (!IsValidToken(token))
            {
                HubServerListener.SendStatus(socket, HttpStatusCode.Unauthorized, "text/plain", "invalid token", remoteAddress, true);
                return true;
            }
            string path = GetLocalPath(service, query);
            if (path != null && File.Exists(path))
            {
                Logger.WriteVerbose("HubDownloadsServ: sending {0} to {1}", path, remoteAddress);
                HubServerListener.SendFile(socket, path, remoteAddress, true);
            }
            else if (path != null && Directory.Exists(path))
                HubServerListener.SendStatus(socket, HttpStatusCode.OK, "text/html", GetListing(path), remoteAddress, true);
            else
                HubServerListener.SendStatus(socket, HttpStatusCode.NotFound, "text/plain", "not found", remoteAddress, true);
            return true;
        }
    }
}
