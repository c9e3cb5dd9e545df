/*
 * Serves client cores over an HttpListener prefix, a socket port handled by HubServerListener, or
 * both. Each request is split into its first path part and its values, then sent to the tables
 * stream, commands, proxies or downloads. For /hubtables, StartSendNewProtocol holds the request's
 * thread for as long as the client stays, polling every provider's hub tables. Per table it writes
 * a full image when the client has none, the table was marked for resend, or GetUpdates returns
 * null, and otherwise each update after the last counter sent. Writing goes through an
 * IHubListener, which frames each flushed buffer with its length; this class is that listener for
 * HTTP responses. Other threads steer the streams through the shared connection list:
 * SetHubUpdateEvent wakes them, CancelUpdateThreads forces images, and DisconnectUser ends them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using fastJSON;

namespace Lanralin.Core
{
    /// <summary>
    /// The hub server of a core hub: client cores ask /hubtables (token, version) and get one
    /// endless stream of their providers' hub tables, in chunks, each chunk a message with its
    /// length first:
    /// <list type="bullet">
    /// <item>Config (first, once): count, then per provider its name and configuration (XML).</item>
    /// <item>Image: provider, table, image time (ticks), counter, length, image bytes.</item>
    /// <item>Update: provider, table, counter, time (ticks), length, update bytes.</item>
    /// <item>Alive: sent when nothing else was sent for AliveSeconds.</item>
    /// </list>
    /// A client gets every table's image and then its updates, or a new image when it fell too far
    /// behind. /hubcmd runs commands (alive: the client's state, as HubAliveInfo JSON in info).
    /// The hub also proxies its clients to the dealer (/ext, /upload, /uplog) and the RSS service
    /// (/lanralin/rss), and serves them its downloads (/downloads, /packages). It listens with an
    /// HTTP listener on the prefix, or on a socket port (HubServerListener).
    /// </summary>
    public class HubHttpServer : IHubListener
    {
        /// <summary>
        /// Kind bytes written first in each message and read by the client's ProcessMessage.
        /// </summary>
        public const byte MsgConfig = 1, MsgImage = 2, MsgUpdate = 3, MsgAlive = 4;
        /// <summary>
        /// After this many seconds with nothing sent, the stream loop sends a bare MsgAlive so the
        /// client's reads keep receiving data.
        /// </summary>
        internal const int AliveSeconds = 5;

        private readonly string m_Prefix;
        private readonly int m_Port;
        /// <summary>
        /// Only passed on to HubServerListener.
        /// </summary>
        private readonly bool m_ProxyOnly;
        private HttpListener m_Listener;
        private HubServerListener m_SocketListener;

        /// <summary>
        /// Per-user and per-address traffic and delay statistics, read by the stats command.
        /// </summary>
        internal HubServerStats m_ServerStats = new HubServerStats();
        /// <summary>
        /// Configuration per provider name, sent as the first message of each new stream; guarded
        /// by its own lock because UpdateHubTableConfig can change it.
        /// </summary>
        private readonly Dictionary<string, XElement> m_Configs = new Dictionary<string, XElement>();
        /// <summary>
        /// Streams currently running, guarded by its own lock; the signalling methods walk it.
        /// </summary>
        private readonly List<HubConnection> m_Connections = new List<HubConnection>();
        private long m_TotalEverUpdBytes;

        /// <summary>
        /// State of one stream, shared between its sending thread and the methods that wake, reset
        /// or close it.
        /// </summary>
        private class HubConnection
        {
            public string User, Address;
            public IDisposable Conn;
            public IHubListener Listener;
            /// <summary>
            /// An auto-reset event keeps a Set that arrives while the stream is busy for its next
            /// wait, so that wake-up is not lost.
            /// </summary>
            public AutoResetEvent UpdateEvent = new AutoResetEvent(false);
            /// <summary>
            /// Keys "provider:table" whose image must be sent again; guarded by locking the set
            /// itself.
            /// </summary>
            public HashSet<string> ResendTables = new HashSet<string>();
            /// <summary>
            /// Checked once per pass of the stream loop, which ends at the next check.
            /// </summary>
            public volatile bool Closed;
        }

        public HubHttpServer(string prefix, int port, bool proxyOnly)
        {
            m_Prefix = prefix;
            m_Port = port;
            m_ProxyOnly = proxyOnly;
        }

        public long TotalEverUpdBytes { get { return Interlocked.Read(ref m_TotalEverUpdBytes); } }

        public bool StartServer()
        {
            try
            {
                foreach (var p in NorvaNoServer.Instance.DataProviders.OfType<ExternalProvider>())
                {
                    if (p.HubTables == null)
                        continue;
                    // Tables are set up and configurations captured only for providers that have
                    // hub tables.
                    p.HubTables.SetupTables();
                    lock (m_Configs)
                        m_Configs[p.GetName()] = p.GetConfig4Init("Config");
                }
                if (!string.IsNullOrEmpty(m_Prefix))
                {
                    m_Listener = new HttpListener();
                    // HttpListener prefixes must end with "/", so one is added when missing.
                    m_Listener.Prefixes.Add(m_Prefix.EndsWith("/") ? m_Prefix : m_Prefix + "/");
                    m_Listener.Start();
                    // This thread only accepts requests; each request gets its own thread in
                    // ListenThread because a /hubtables request runs until its client leaves.
                    var t = new Thread(ListenThread) { Name = "HubHttpServer", IsBackground = true };
                    t.Start();
                }
                if (m_Port > 0)
                {
                    m_SocketListener = new HubServerListener(this, m_ProxyOnly);
                    m_SocketListener.Initialize(m_Port);
                    new Thread(m_SocketListener.ListenLoop) { Name = "HubServerListener", IsBackground = true }.Start();
                }
                // True when at least one of the two listeners was started; any exception reports
                // false.
                return m_Listener != null || m_SocketListener != null;
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "HubHttpServer: failed to start");
                return false;
            }
        }

        #region requests

        /// <summary>
        /// Splits a request URL: gives its first path part ("/hubcmd", "" for "/"), the rest of
        /// the path in service and the query's values; null when the URL is not a path.
        /// </summary>
        public static string ParseUrlValues(string url, out NameValueCollection query, out string service)
        {
            // Traced examples: "/hubcmd?cmd=alive" returns "/hubcmd" with service "" and
            // cmd=alive; "/downloads/a/b.zip" returns "/downloads" with service "/a/b.zip"; "/"
            // trims to "" and returns "".
            query = new NameValueCollection();
            service = null;
            if (string.IsNullOrEmpty(url) || url[0] != '/')
                return null;
            string path = url;
            int q = url.IndexOf('?');
            if (q >= 0)
            {
                path = url.Substring(0, q);
                query = HttpUtility.ParseQueryString(url.Substring(q + 1));
            }
            path = path.TrimEnd('/');
            // A path shorter than 2 characters ("" or "/x") has no second part.
            int p = path.Length < 2 ? -1 : path.IndexOf('/', 1);
            service = p < 0 ? "" : path.Substring(p);
            return p < 0 ? path : path.Substring(0, p);
        }

        /// <summary>
        /// As ParseUrlValues, with the form values of the posted data added to the query's.
        /// </summary>
        public static string ParsePostValues(string url, string postData, out NameValueCollection query, out string service)
        {
            string q = ParseUrlValues(url, out query, out service);
            if (q != null && !string.IsNullOrEmpty(postData))
                query.Add(HttpUtility.ParseQueryString(postData));
            return q;
        }

        private void ListenThread()
        {
            while (m_Listener.IsListening)
            {
                try
                {
                    var ctx = m_Listener.GetContext();
                    new Thread(() => HandleContext(ctx)) { Name = "HubHttpServer.Request", IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    // Errors after the listener has stopped are expected and not logged.
                    if (m_Listener.IsListening)
                        AceLogger.WriteException(e, "HubHttpServer: listener");
                }
            }
        }

        private void HandleContext(HttpListenerContext ctx)
        {
            var request = ctx.Request;
            string remote = "";
            try
            {
                remote = request.RemoteEndPoint == null ? "" : request.RemoteEndPoint.ToString();   // throws once the client is gone
                string postData = null;
                // Only a POST body is read, fully and as UTF-8, before dispatch.
                if (request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        postData = reader.ReadToEnd();
                }
                NameValueCollection query;
                string service;
                string q = ParsePostValues(request.RawUrl, postData, out query, out service);
                // A URL that does not start with "/" gives null, which also falls to the "" case
                // below.
                switch ((q ?? "").ToLower())
                {
                    case "/hubtables":
                        ctx.Response.ContentType = "application/octet-stream";
                        // Chunked because the stream has no length; the call below returns only
                        // when the client's stream ends.
                        ctx.Response.SendChunked = true;
                        StartSendNewProtocol(query.Get("token"), query.Get("version"), ctx.Response, remote, this);
                        return;
                    case "/hubcmd":
                        string outStr;
                        ctx.Response.StatusCode = (int)ProcessCommand(query.Get("cmd"), query, postData, remote, out outStr);
                        WriteResponse(ctx.Response, outStr);
                        return;
                    case "/ext":
                    case "/upload":
                    case "/uplog":
                        // The proxies take the whole context and write the response themselves.
                        HubDealerProxy.Instance.ProcessRequest(ctx);
                        return;
                    // Matches on the first path part only, so "/lanralin/rss" and any other
                    // "/lanralin/..." path go to the RSS proxy.
                    case "/lanralin":
                        HubRssProxy.Instance.ProcessRequest(ctx);
                        return;
                    case "/downloads":
                    case "/packages":
                        // The lower-cased first part is passed as GetLocalPath's service:
                        // "/downloads" maps to the core folder, anything else to Packages.
                        SendDownload(ctx, q.ToLower(), service, query.Get("token"));
                        return;
                    case "":
                        WriteResponse(ctx.Response, GetBasicHubInfo(remote, request.LocalEndPoint == null ? "" : request.LocalEndPoint.ToString()));
                        return;
                    default:
                        ctx.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        WriteResponse(ctx.Response, "bad service");
                        return;
                }
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "HubHttpServer: request from " + remote);
                // The client may already be gone, so a failing Abort is ignored.
                try { ctx.Response.Abort(); } catch { }
            }
        }

        private void SendDownload(HttpListenerContext ctx, string service, string path, string token)
        {
            var response = ctx.Response;
            // The token is checked before any path is looked at.
            if (!HubDownloadsServ.IsValidToken(token))
            {
                response.StatusCode = (int)HttpStatusCode.Unauthorized;
                WriteResponse(response, "invalid token");
                return;
            }
            string local = HubDownloadsServ.Instance.GetLocalPath(service, path);
            if (local != null && File.Exists(local))
            {
                response.ContentType = "application/octet-stream";
                response.AddHeader("Content-disposition", "attachment; filename=" + Path.GetFileName(local));
                using (var file = File.OpenRead(local))
                {
                    // The length is set from the file before copying, so the response is not
                    // chunked.
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }
                response.Close();
            }
            else if (local != null && Directory.Exists(local))
            {
                response.ContentType = "text/html";
                WriteResponse(response, HubDownloadsServ.GetListing(local));
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                WriteResponse(response, "not found");
            }
        }

        public static void WriteResponse(HttpListenerResponse response, string s)
        {
            // Null is sent as an empty body; the response is closed, so nothing can be written to
            // it afterwards.
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public string GetBasicHubInfo(string remoteAddress, string localAddress)
        {
            var core = NorvaNoServer.Instance;
            // A small JSON object for a request to the root path: server name, version, core
            // status and both endpoints.
            return json.stringify(new Dictionary<string, string>
            {
                { "hub", "NorvaNoServer" },
                { "version", core.GetVersion().ToString() },
                { "status", core.CoreStatus().ToString() },
                { "client", remoteAddress },
                { "server", localAddress }
            });
        }

        /// <summary>
        /// alive: a client's state (HubAliveInfo as JSON in info) into its statistics;
        /// stats: the statistics of the clients (XML).
        /// </summary>
        public HttpStatusCode ProcessCommand(string cmd, NameValueCollection query, string postData, string remoteAddress, out string outStr)
        {
            switch ((cmd ?? "").ToLower())
            {
                case "alive":
                    HubAliveInfo info;
                    try
                    {
                        // The info is parsed before the token is checked, so malformed JSON
                        // answers 400 even with a bad token.
                        info = json.ToObject<HubAliveInfo>(query.Get("info"));
                    }
                    catch (Exception e)
                    {
                        outStr = "bad alive info: " + e.Message;
                        return HttpStatusCode.BadRequest;
                    }
                    // The user is the token's DealerUser; null for a missing, unparsable or
                    // expired token.
                    string user = GetTokenUser(query.Get("token"));
                    if (user == null)
                    {
                        outStr = "invalid token";
                        return HttpStatusCode.Unauthorized;
                    }
                    // A report without tables only validates the token.
                    foreach (var t in info.Tables ?? new HubTableAliveInfo[0])
                    {
                        DateTime requested, last;
                        // A time that fails to parse stays DateTime.MinValue.
                        DateTime.TryParse(t.TimeRequested, out requested);
                        DateTime.TryParse(t.TimeLast, out last);
                        // The counter lag is last minus requested; HubClientManager2 sends equal
                        // counters, so for its tables this lag is 0 and the delay comes from the
                        // two times.
                        m_ServerStats.AddAliveDelayStats(user, remoteAddress, t.Provider, t.Table, t.CounterLast - t.CounterRequested, requested, last);
                    }
                    outStr = "ok";
                    return HttpStatusCode.OK;
                case "stats":
                    outStr = m_ServerStats.GetStats().ToString();
                    return HttpStatusCode.OK;
                default:
                    outStr = "unknown command " + cmd;
                    return HttpStatusCode.BadRequest;
            }
        }

        private static string GetTokenUser(string token)
        {
            string err;
            var t = string.IsNullOrEmpty(token) ? null : LorroRix.Token.Parse(token, NorvaNoServer.Instance.Secure.Options, out err);
            // An expired token counts as invalid, like an unparsable one.
            return t == null || t.Expired ? null : t.DealerUser;
        }

        #endregion

        #region the tables stream

        /// <summary>
        /// Streams the hub tables to one client until it goes away; returns when the connection
        /// is closed.
        /// </summary>
        public void StartSendNewProtocol(string token, string version, IDisposable conn, string remoteAddress, IHubListener listener)
        {
            string user = GetTokenUser(token);
            var c = new HubConnection { User = user, Address = remoteAddress, Conn = conn, Listener = listener };
            // Every message is built in this memory buffer; OnFlush copies it out with its length
            // and empties it for the next message.
            var writer = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
            // A refused client is closed without being added to the connections or the statistics.
            if (user == null)
            {
                Logger.WriteWarning("HubHttpServer: refused hub client {0} - invalid token", remoteAddress);
                listener.OnClose(conn);
                return;
            }
            Logger.WriteInfo("HubHttpServer: hub client {0}@{1} (version {2}) connected", user, remoteAddress, version);
            m_ServerStats.SetInfo(user, remoteAddress, version, token);
            lock (m_Connections)
                m_Connections.Add(c);
            // Per table, the last counter this client was sent, keyed by the table object returned
            // by GetHubTable.
            var counters = new Dictionary<HubDataTable, int>();
            try
            {
                // The configuration message goes first and only once per stream.
                writer.Write(MsgConfig);
                KeyValuePair<string, XElement>[] configs;
                lock (m_Configs)
                    configs = m_Configs.ToArray();
                writer.Write(configs.Length);
                foreach (var kv in configs)
                {
                    writer.Write(kv.Key);
                    // A null configuration is written as "", which the client turns back into
                    // null.
                    writer.Write(kv.Value == null ? "" : kv.Value.ToString());
                }
                listener.OnFlush(writer, conn, true);

                DateTime lastSent = DateTime.Now;
                // Each pass walks every provider's tables, sending what each one needs.
                while (!c.Closed)
                {
                    bool sent = false;
                    foreach (var p in NorvaNoServer.Instance.DataProviders.OfType<ExternalProvider>())
                    {
                        if (p.HubTables == null)
                            continue;
                        foreach (string name in p.HubTables.Tables)
                        {
                            HubDataTable table = p.HubTables.GetHubTable(name);
                            if (table == null)
                                continue;
                            string key = p.GetName() + ":" + name;
                            bool resend;
                            lock (c.ResendTables)
                                resend = c.ResendTables.Remove(key);
                            int counter;
                            List<HubUpdate> updates = null;
                            // Updates are asked for only when this client has the table and it is
                            // not marked for resend; a null from GetUpdates falls back to a full
                            // image.
                            if (!resend && counters.TryGetValue(table, out counter))
                                updates = table.GetUpdates(counter);
                            if (updates == null)
                            {
                                byte[] image = table.GetTableImage();
                                // A table without an image yet is skipped and tried again on the
                                // next pass.
                                if (image == null)
                                    continue;
                                writer.Write(MsgImage);
                                writer.Write(p.GetName());
                                writer.Write(name);
                                writer.Write(table.ImageTime.Ticks);
                                writer.Write(table.ImageUpdateCounter);
                                writer.Write(image.Length);
                                writer.Write(image);
                                // The client's counter becomes the image's update counter, so the
                                // next pass asks for updates from there.
                                counters[table] = table.ImageUpdateCounter;
                                Send(c, writer, p.GetName(), name, image.Length);
                                sent = true;
                                continue;
                            }
                            foreach (var upd in updates)
                            {
                                writer.Write(MsgUpdate);
                                writer.Write(p.GetName());
                                writer.Write(name);
                                writer.Write(upd.Counter);
                                writer.Write(upd.Time.Ticks);
                                writer.Write(upd.Update.Length);
                                writer.Write(upd.Update);
                                counters[table] = upd.Counter;
                                Send(c, writer, p.GetName(), name, upd.Update.Length);   // one update a message, as the client reads them
                            }
                            // An empty update list sends nothing and leaves sent unchanged.
                            if (updates.Count > 0)
                            {
                                int left;
                                DateTime counterTime, lastTime;
                                // When the table reports its status, the remaining backlog and
                                // times are recorded as this client's send delay.
                                if (table.GetUpdatesStatus(counters[table], out left, out counterTime, out lastTime))
                                    m_ServerStats.AddSendDelayStats(user, remoteAddress, p.GetName(), name, left, counterTime, lastTime);
                                sent = true;
                            }
                        }
                    }
                    if (sent)
                    {
                        lastSent = DateTime.Now;
                        // After anything was sent the loop polls again at once, without waiting,
                        // to drain further updates.
                        continue;
                    }
                    // Waits up to 1 s for a wake-up; on a timeout an alive is sent only when more
                    // than AliveSeconds passed since the last send, e.g. with the last send at 0 s
                    // the check fails at 5 s and sends at about 6 s.
                    if (!c.UpdateEvent.WaitOne(1000) && lastSent.AddSeconds(AliveSeconds) < DateTime.Now)
                    {
                        writer.Write(MsgAlive);
                        listener.OnFlush(writer, conn, true);
                        m_ServerStats.AddStats(user, remoteAddress, null, null, 1);   // the client's traffic: it stays in the stats
                        lastSent = DateTime.Now;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteVerbose("HubHttpServer: hub client {0}@{1} gone ({2})", user, remoteAddress, e.Message);
            }
            finally
            {
                lock (m_Connections)
                {
                    m_Connections.Remove(c);
                    if (!m_Connections.Any(x => x.User == user))   // the stats are the user's: a new stream of his keeps them
                        m_ServerStats.RemoveStat(user, remoteAddress);
                }
                // Close and dispose are guarded separately so a failing close still lets dispose
                // run.
                try { listener.OnClose(conn); } catch { }
                try { listener.OnDispose(conn); } catch { }
            }
        }

        /// <summary>
        /// Flushes the buffered message as one framed message; only the payload length, not the
        /// header, is added to the totals.
        /// </summary>
        private void Send(HubConnection c, BinaryWriter writer, string provider, string table, int bytes)
        {
            c.Listener.OnFlush(writer, c.Conn, true);
            Interlocked.Add(ref m_TotalEverUpdBytes, bytes);
            m_ServerStats.AddStats(c.User, c.Address, provider, table, (uint)bytes);
        }

        /// <summary>
        /// Wakes the streams (all, or the user's) to send what was added to the tables.
        /// </summary>
        public bool SetHubUpdateEvent(string user)
        {
            // A null user wakes every stream; the result tells whether any stream matched.
            bool any = false;
            lock (m_Connections)
            {
                foreach (var c in m_Connections)
                {
                    if (user == null || c.User == user)
                    {
                        c.UpdateEvent.Set();
                        any = true;
                    }
                }
            }
            return any;
        }

        /// <summary>
        /// A table was reset: every stream sends its image again.
        /// </summary>
        public void CancelUpdateThreads(string provider, string table)
        {
            // Marks the table for every stream regardless of user, then wakes them so the images
            // go out at once.
            lock (m_Connections)
            {
                foreach (var c in m_Connections)
                {
                    lock (c.ResendTables)
                        c.ResendTables.Add(provider + ":" + table);
                    c.UpdateEvent.Set();
                }
            }
        }

        public void UpdateHubTableConfig(string provider, XElement config)
        {
            // Only streams started afterwards get the new configuration; running streams sent
            // theirs at the start.
            lock (m_Configs)
                m_Configs[provider] = config;
        }

        public void DisconnectUser(string user)
        {
            lock (m_Connections)
            {
                // The stream ends at its next check after finishing its current pass; its finally
                // then closes the response.
                foreach (var c in m_Connections.Where(x => x.User == user))
                {
                    c.Closed = true;
                    c.UpdateEvent.Set();
                }
            }
        }

        public XmlElement GetStatus(XmlDocument doc)
        {
            var el = doc.CreateElement("HubServer");
            el.SetAttribute("Prefix", m_Prefix ?? "");
            el.SetAttribute("Port", m_Port.ToString());
            lock (m_Connections)
                el.SetAttribute("Clients", m_Connections.Count.ToString());
            el.SetAttribute("TotalBytes", TotalEverUpdBytes.ToString());
            return el;
        }

        #endregion

        #region IHubListener: the stream over an HTTP response

        public void OnFlush(BinaryWriter writer, IDisposable obj, bool sendLen)
        {
            var response = (HttpListenerResponse)obj;
            // Casts assume the writer wraps a MemoryStream and the connection is an
            // HttpListenerResponse, as StartSendNewProtocol and HandleContext set them up.
            var ms = (MemoryStream)writer.BaseStream;
            byte[] bytes = ms.ToArray();
            // Truncating resets the buffer for the next message.
            ms.SetLength(0);
            var output = response.OutputStream;
            // The length is the 4 BitConverter bytes of an Int32, e.g. a lone MsgAlive is length 1
            // followed by the byte 4.
            if (sendLen)
                output.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            output.Write(bytes, 0, bytes.Length);
            // Flushing pushes each message out as soon as it is written instead of waiting for
            // more data.
            output.Flush();
        }

        /// <summary>
        /// An HTTP response needs nothing beyond OnClose.
        /// </summary>
        public void OnDispose(IDisposable obj)
        {
        }

        public void OnClose(IDisposable obj)
        {
            ((HttpListenerResponse)obj).Close();
        }

        #endregion
    }
}
