/*
 * Keeps one background thread reading the hub's /hubtables stream and applying each message to the
 * core's providers. The stream is a series of length-prefixed messages: a configuration list, full
 * table images, and numbered updates that must follow each table's last counter. When the stream
 * fails, goes silent, ends, or an update is out of step, the response is closed and the thread
 * reconnects after a backoff that grows with consecutive failures. After each message it may post
 * an alive report, built from per-table counters recorded as images and updates are applied. The
 * stop, resume, pause and reset methods steer that thread through the shared stop flag, pause time
 * and current response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using fastJSON;
using Lanralin.Core.Properties;

namespace Lanralin.Core
{
    /// <summary>
    /// The hub client of a core: reads the hub tables stream of its core hub (HubHttpServer,
    /// at the corez service URL, else the default core hub) into its providers - the
    /// configurations, each table's image and then its updates - reconnecting when the stream
    /// breaks or stays silent longer than HubClient.UpdatesTimeout, and tells the hub its state
    /// (alive) every AliveSeconds.
    /// </summary>
    public class HubClientManager2
    {
        /// <summary>
        /// Single shared instance; the constructor is private, so this is the only one.
        /// </summary>
        public static readonly HubClientManager2 Instance = new HubClientManager2();

        /// <summary>
        /// Minimum number of seconds between two alive posts from SendAlive.
        /// </summary>
        private const int AliveSeconds = 10;
        private Thread m_Thread;
        /// <summary>
        /// Written by other threads (StopConnection, ResumeConnection) and read by the receive
        /// thread, hence volatile.
        /// </summary>
        private volatile bool m_Stopped;
        /// <summary>
        /// Set by the receive thread while connected; other threads close it through Reconnect so
        /// that the blocking read fails and the loop reconnects.
        /// </summary>
        private volatile HttpWebResponse m_Response;
        /// <summary>
        /// Receive waits before reading each message until this local time has passed.
        /// </summary>
        private DateTime m_PauseUntil = DateTime.MinValue;
        private DateTime m_LastAlive = DateTime.MinValue;
        /// <summary>
        /// Consecutive failed connections; reset to 0 by each complete message, it drives the
        /// backoff and the choice between Warning and Error status.
        /// </summary>
        private int m_Fails;
        private readonly LanralinServiceStatus m_Status = new LanralinServiceStatus("hub", "client", 2);
        /// <summary>
        /// Per-table alive info keyed "provider:table", accessed only under its own lock.
        /// </summary>
        private readonly Dictionary<string, HubTableAliveInfo> m_Tables = new Dictionary<string, HubTableAliveInfo>();

        /// <summary>
        /// Totals for the status output, changed only through Interlocked.
        /// </summary>
        public long Images, Updates, Bytes, Connects;
        public DateTime LastMessage { get; private set; }
        /// <summary>
        /// True from a successful GetResponse until the receive loop's finally clears the response.
        /// </summary>
        public bool Connected { get { return m_Response != null; } }

        private HubClientManager2()
        {
        }

        public string HubUrl
        {
            get
            {
                string url = NorvaNoServer.Instance.GetServiceUrl("corez");
                if (FensaVio.Misc.IsEmptyServiceUrl(url))
                    url = FensaVio.Misc.DefaultCoreHubUrl;
                return url.TrimEnd('/');
            }
        }

        public void Initialize()
        {
            // A second call does nothing once the thread exists.
            if (m_Thread != null)
                return;
            LanralinSystemStatus.AddServiceStatus(m_Status);
            m_Thread = new Thread(ReceiveThread) { Name = "HubClient", IsBackground = true };
            m_Thread.Start();
        }

        private void ReceiveThread()
        {
            // The loop never exits; while stopped it only polls the flag every 500 ms.
            while (true)
            {
                if (m_Stopped)
                {
                    Thread.Sleep(500);
                    continue;
                }
                try
                {
                    Receive();
                }
                catch (Exception e)
                {
                    // A failure caused by a stop (StopConnection closing the response) is not
                    // counted or reported.
                    if (!m_Stopped)
                    {
                        m_Fails++;
                        // Status turns Error once the failure count reaches MaxKeepAliveFails, and
                        // stays Warning below it.
                        m_Status.SetStatus(m_Fails >= HubClient.Default.MaxKeepAliveFails ? "Error" : "Warning", "אין חיבור לקור האב", "hub connection failed: " + e.Message);
                        Logger.WriteWarning("HubClient: {0} failed ({1})", HubUrl, e.Message);
                    }
                }
                finally
                {
                    // The response is taken and cleared before closing, so Connected reads false
                    // and later Reconnect calls find nothing to close.
                    var r = m_Response;
                    m_Response = null;
                    if (r != null)
                        r.Close();
                }
                // Backoff grows by one second per consecutive failure and is capped at 30 s, e.g.
                // 3 failures wait 3100 ms and 40 failures wait 30100 ms; after a clean return
                // (out-of-step update) with no failures it waits only 100 ms.
                Thread.Sleep(Math.Min(1000 * m_Fails, 30000) + 100);
            }
        }

        private void Receive()
        {
            var core = NorvaNoServer.Instance;
            // Without an internal token the empty string is sent; it is URL-encoded and also
            // reused for the alive posts.
            string token = core.SecurityManager.InternalCoreToken == null ? "" : core.SecurityManager.InternalCoreToken.ToString();
            string url = string.Format("{0}/hubtables?token={1}&version={2}", HubUrl, HttpUtility.UrlEncode(token), core.GetVersion());
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = HubClient.Default.Timeout;
            // ReadWriteTimeout bounds each read, so a stream that stays silent longer than
            // UpdatesTimeout throws and leads to a reconnect.
            request.ReadWriteTimeout = HubClient.Default.UpdatesTimeout;
            m_Response = (HttpWebResponse)request.GetResponse();
            Interlocked.Increment(ref Connects);
            Logger.WriteInfo("HubClient: connected to {0}", HubUrl);
            using (var reader = new BinaryReader(m_Response.GetResponseStream(), Encoding.UTF8))
            {
                while (!m_Stopped)
                {
                    // A pause only delays reading; unread data stays in the stream until the pause
                    // ends.
                    while (DateTime.Now < m_PauseUntil)
                        Thread.Sleep(100);
                    // Each message is a 4-byte length followed by that many bytes; ReadBytes
                    // returns fewer bytes when the stream ends, which is turned into an exception
                    // below.
                    int len = reader.ReadInt32();
                    byte[] msg = reader.ReadBytes(len);
                    if (msg.Length != len)
                        throw new EndOfStreamException("hub stream ended");
                    // Any complete message, alive messages included, counts as a healthy
                    // connection.
                    m_Fails = 0;
                    m_Status.SetStatus("Ok", "מחובר לקור האב", "connected to " + HubUrl);
                    LastMessage = DateTime.Now;
                    Interlocked.Add(ref Bytes, len);
                    // False means a missed update: returning closes the response in
                    // ReceiveThread's finally, and the new connection starts again with the
                    // configuration and fresh images.
                    if (!ProcessMessage(new BinaryReader(new MemoryStream(msg), Encoding.UTF8)))
                        return;
                    // Called after every message, but SendAlive itself limits the posts to one per
                    // AliveSeconds.
                    SendAlive(token);
                }
            }
        }

        /// <summary>
        /// Applies one message of the stream; false when the tables are out of step (a missed
        /// update), so the connection is made again for new images.
        /// </summary>
        private bool ProcessMessage(BinaryReader msg)
        {
            // The first byte is the message kind, as written by HubHttpServer.
            byte kind = msg.ReadByte();
            if (kind == HubHttpServer.MsgConfig)
            {
                var tables = new List<HubTableInfo>();
                int n = msg.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    string provider = msg.ReadString();
                    string config = msg.ReadString();
                    // The server writes "" for a provider without configuration, which becomes
                    // null here.
                    tables.Add(new HubTableInfo { ProviderName = provider, Config = config == "" ? null : XElement.Parse(config) });
                }
                NorvaNoServer.Instance.ProcessHubTablesInfo(tables);
                return true;
            }
            // Any other kind, such as the hub's alive message, has no content to apply.
            if (kind != HubHttpServer.MsgImage && kind != HubHttpServer.MsgUpdate)
                return true;
            string pname = msg.ReadString();
            string tname = msg.ReadString();
            var provider2 = NorvaNoServer.Instance.GetProviderByName(pname) as ExternalProvider;
            if (kind == HubHttpServer.MsgImage)
            {
                // Image fields are read in full before the provider check; an image for an unknown
                // provider, or one without hub tables, is dropped.
                var time = new DateTime(msg.ReadInt64());
                int counter = msg.ReadInt32();
                byte[] image = msg.ReadBytes(msg.ReadInt32());
                if (provider2 == null || provider2.HubTables == null)
                    return true;
                var table = new HubDataTable(tname, provider2, new MemoryStream(image), time, counter);
                // The image is counted and recorded only when the provider's hub tables accept it;
                // the counter is stored as both requested and last, and the time is now, so its
                // delay is zero.
                if (provider2.HubTables.OnHubDataTable(table))
                {
                    Interlocked.Increment(ref Images);
                    SetTableInfo(pname, tname, counter, counter, DateTime.UtcNow);
                }
                return true;
            }
            int upd = msg.ReadInt32();
            // The update's hub time is taken as UTC, matching the UtcNow times compared with it in
            // the alive stats.
            var updTime = new DateTime(msg.ReadInt64(), DateTimeKind.Utc);
            byte[] bytes = msg.ReadBytes(msg.ReadInt32());
            if (provider2 == null || provider2.HubTables == null)
                return true;
            HubDataTable t = provider2.HubTables.GetHubTable(tname);
            // Only the exact next counter is applied: with LastUpdate 41, update 42 is applied,
            // while 43 (a gap) or 41 (a repeat) returns false; a table without an image also
            // returns false.
            if (t == null || t.LastUpdate + 1 != upd)
            {
                Logger.WriteWarning("HubClient: {0}:{1} update {2} out of step ({3}) - getting new images", pname, tname, upd, t == null ? -1 : t.LastUpdate);
                return false;
            }
            provider2.AddHubUpdate(tname, bytes);
            Interlocked.Increment(ref Updates);
            SetTableInfo(pname, tname, upd, upd, updTime);
            return true;
        }

        /// <summary>
        /// The table's state for the hub's alive stats: the counters applied, the hub's time (UTC)
        /// of the update applied (an image is current) and when it was applied here (their
        /// difference is this core's delay).
        /// </summary>
        private void SetTableInfo(string provider, string table, int requested, int last, DateTime time)
        {
            lock (m_Tables)
            {
                HubTableAliveInfo info;
                // The entry is created the first time a table is seen and kept afterwards.
                if (!m_Tables.TryGetValue(provider + ":" + table, out info))
                    m_Tables[provider + ":" + table] = info = new HubTableAliveInfo { Provider = provider, Table = table };
                info.CounterRequested = requested;
                info.CounterLast = last;
                // Times are written as round-trip ("o") strings, which the hub parses back with
                // DateTime.TryParse.
                info.TimeRequested = time.ToString("o");
                info.TimeLast = DateTime.UtcNow.ToString("o");
            }
        }

        /// <summary>
        /// Tells the hub, at most every AliveSeconds, the tables' counters and this core.
        /// </summary>
        private void SendAlive(string token)
        {
            // m_LastAlive starts at DateTime.MinValue, so the first call always posts.
            if (m_LastAlive.AddSeconds(AliveSeconds) > DateTime.Now)
                return;
            m_LastAlive = DateTime.Now;
            var core = NorvaNoServer.Instance;
            var info = new HubAliveInfo { SendingUpdates = !m_Stopped };
            // The list is copied under the lock so serialization runs outside it.
            lock (m_Tables)
                info.Tables = m_Tables.Values.ToArray();
            info.CoreInfo = new HubCoreInfoJs
            {
                Version = core.GetVersion().ToString(),
                Machine = Environment.MachineName,
                HubMode = core.HubMode.ToString(),
                StartedAt = core.StartedTime.ToString("o"),
                Status = core.CoreStatus().ToString()
            };
            info.SystemStatus = LanralinSystemStatus.GetSystemStatus() ?? new LanralinServiceStatus();
            // The form body carries the token and the whole HubAliveInfo as JSON in "info", as the
            // hub's alive command reads them.
            string body = "token=" + HttpUtility.UrlEncode(token) + "&info=" + HttpUtility.UrlEncode(json.stringify(info));
            // Posted from the thread pool so the receive loop never waits for it; a failed post is
            // only logged at verbose level.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        wc.UploadString(HubUrl + "/hubcmd?cmd=alive", body);
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteVerbose("HubClient: alive to {0} failed ({1})", HubUrl, e.Message);
                }
            });
        }

        /// <summary>
        /// Closing the response makes the blocked read throw, so ReceiveThread reconnects; without
        /// a connection this does nothing.
        /// </summary>
        private void Reconnect()
        {
            var r = m_Response;
            if (r != null)
                r.Close();
        }

        public void OnDealerServicesChanged()
        {
            Logger.WriteInfo("HubClient: dealer services changed - reconnecting to {0}", HubUrl);
            Reconnect();
        }

        /// <summary>
        /// Clears the providers' hub tables and takes them again from the hub.
        /// </summary>
        public void ForceResetTables()
        {
            Logger.WriteInfo("HubClient: resetting the hub tables");
            foreach (var p in NorvaNoServer.Instance.DataProviders.OfType<ExternalProvider>())
            {
                if (p.HubTables != null)
                    p.HubTables.ResetAllTables();
            }
            // After the local tables are cleared, the new connection brings fresh images from the
            // hub.
            Reconnect();
        }

        public void StopConnection()
        {
            Logger.WriteInfo("HubClient: connection stopped");
            // The flag is set before the response is closed, so the resulting read failure is
            // neither counted nor reported and the loop then idles.
            m_Stopped = true;
            Reconnect();
            m_Status.SetStatus("Maintain", "החיבור לקור האב הופסק", "hub connection stopped");
        }

        public void ResumeConnection()
        {
            Logger.WriteInfo("HubClient: connection resumed");
            // The idle loop notices the flag within 500 ms and connects again.
            m_Stopped = false;
        }

        public void PauseReceive(int seconds)
        {
            Logger.WriteInfo("HubClient: pausing for {0} seconds", seconds);
            // Takes effect between messages; a new call replaces the previous pause time.
            m_PauseUntil = DateTime.Now.AddSeconds(seconds);
        }

        public string GetMemoryInfo()
        {
            return string.Format("Images={0} Updates={1} Bytes={2}", Images, Updates, Bytes);
        }

        public XmlElement GetStatus(XmlDocument doc)
        {
            var el = doc.CreateElement("HubClient");
            el.SetAttribute("Url", HubUrl);
            el.SetAttribute("Connected", Connected.ToString());
            el.SetAttribute("Stopped", m_Stopped.ToString());
            el.SetAttribute("Connects", Connects.ToString());
            el.SetAttribute("Images", Images.ToString());
            el.SetAttribute("Updates", Updates.ToString());
            el.SetAttribute("Bytes", Bytes.ToString());
            // LastMessage is local time and is DateTime.MinValue until a message arrives.
            el.SetAttribute("LastMessage", LastMessage.ToString("dd-MM-yy HH:mm:ss"));
            return el;
        }
    }
}
