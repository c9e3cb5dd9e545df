/*
 * Keeps a single process-wide manager that links UI listeners to an RSS message server over HTTP.
 * A background thread started by Initialize runs DoGetUpdates in an endless loop. When the state
 * is not Active or the core client's RSS url has changed, it reconnects, resolves the user and
 * rebuilds the tree of source groups from server XML. On every pass it refreshes source captions
 * and urls and polls each registered listener's server request for new messages. Read and unread
 * marks are buffered locally and sent with the next update call. Shared maps are guarded by
 * TimedLock, and m_DoGetUpdatesWait lets OnConnected or a new registration cut the thread's wait
 * short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Lanralin.Http;
using Lanralin;
using Lanralin.Data;
using Lanralin.Message;
using System.Windows;
using System.Windows.Forms;
using Lanralin.CoreClient;
using System.Threading;
using System.Security.Principal;
using System.Diagnostics;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Manages the RSS message sources and the message listeners against the RSS server.
    /// </summary>
    public class AceMessagesManager : ICoreClientBase
    {
        public static string MesgFolderRelName = "MessagesCenter";
        /// <summary>
        /// A path relative to the messages folder, formed by combining the two folder names.
        /// </summary>
        public static string TempFolderRelName = Path.Combine(MesgFolderRelName, "Temp");
        /// <summary>
        /// The message shown to the user through DisplayErrorMessage when adding, editing, deleting
        /// or saving on the server fails; the detail goes to the log.
        /// </summary>
        public static string CommonError = "הפעולה בשרת ההודעות נכשלה";

        private RssHttpServiceClient m_ServiceHttpClient = null;
        /// <summary>
        /// Listeners told by GetSourcesInfo when a known source's caption or url differs from the
        /// server's.
        /// </summary>
        List<IAceMessageSourceListener> m_SourceListeners = new List<IAceMessageSourceListener>();
        /// <summary>
        /// Each messages listener with the request it registered; DoGetUpdates works on a copy and
        /// rechecks this map before delivering, using the string form of the request.
        /// </summary>
        Dictionary<IAceMessagesListener, LanralinMessageRequest> m_MessagesListeners = new Dictionary<IAceMessagesListener, LanralinMessageRequest>();
        AceMessagesSourcesGroup m_SourcesRootGroup = null;
        /// <summary>
        /// -1 means the server user is not yet resolved: LoadSourcesTree then calls SetUserId, and
        /// OnConnected sets -1 again when the RSS url changes.
        /// </summary>
        int m_UserId = -1;
        /// <summary>
        /// One AceMessageSource object per server id; groups in the tree hold these same objects,
        /// so a caption change made here is seen in the tree as well.
        /// </summary>
        Dictionary<int, AceMessageSource> m_SourcesById;
        /// <summary>
        /// Keyed by "MessageType:Caption" and rebuilt in full from m_SourcesById whenever sources
        /// change.
        /// </summary>
        Dictionary<string, int> m_SrcName2Id = new Dictionary<string, int>();
        AceApplicationOptions m_Options = null;
        /// <summary>
        /// Pending read flags by message id, where the last mark wins; GetMessagesUpdates drains it
        /// into the next server call.
        /// </summary>
        Dictionary<int, bool> m_MessagesReadCache = new Dictionary<int, bool>();
        /// <summary>
        /// Auto-reset, so each Set releases a single wait early; the update thread is the one that
        /// waits on it.
        /// </summary>
        AutoResetEvent m_DoGetUpdatesWait = new AutoResetEvent(false);
        /// <summary>
        /// Milliseconds. It is 10 s until Initialize replaces it with the option value times 1000,
        /// or with 30000 when that value is zero or negative.
        /// </summary>
        int UpdateInterval = 10 * 1000;
        Thread m_UpdThread = null;
        /// <summary>
        /// The url the current service client was built from; it is compared with the core client's
        /// url on each loop pass.
        /// </summary>
        string m_RssUrl = string.Empty;

        /// <summary>
        /// Assigned once, by the static constructor.
        /// </summary>
        public static readonly AceMessagesManager Instance = null;


        /// <summary>
        /// Gets a reference to the single instance of AceMessagesManager.
        /// </summary>
        static AceMessagesManager()
        {
            Instance = new AceMessagesManager();
        }

        /// <summary>
        /// When the application options are not ready yet, Initialize waits for the application's
        /// Initialized event; the handler unsubscribes itself first, so that event starts
        /// Initialize only once.
        /// </summary>
        AceMessagesManager()
        {
            State = AceMessagesManagerState.Disconnected;
            m_SourcesById = new Dictionary<int, AceMessageSource>();
            m_SourcesRootGroup = new AceMessagesSourcesGroup("Messages", LanralinMessageType.Root);

            if (MziGui.Application.Options != null)
            {
                Initialize();
            }
            else
            {
                MziGui.Application.AceApplicationEvent += new AceApplicationEventHandler(Application_AceApplicationEvent);
            }
        }

        public AceMessagesSourcesGroup SourcesRootGroup
        {
            get { return m_SourcesRootGroup; }
        }

        public AceMessagesManagerState State { get; private set; }

        public event EventHandler StateChanged;
        public event EventHandler MessagesPerItemCountChanged;
        public event LanralinMessageSourceRemovedHandler SourceRemoved;

        void Application_AceApplicationEvent(object sender, AceApplicationEventArgs e)
        {
            if (e.EventType == AceApplicationEventType.Initialized)
            {
                MziGui.Application.AceApplicationEvent -= new AceApplicationEventHandler(Application_AceApplicationEvent);

                Initialize();
            }
        }

        /// <summary>
        /// Reads the polling interval, registers with CoreClient and starts the update thread. The
        /// thread does the connecting itself, so this method returns without contacting the server.
        /// </summary>
        public void Initialize()
        {
            m_Options = AceBase.Application.Options as AceApplicationOptions;

            if (m_Options != null)
            {
                int val = m_Options.RssUpdateInterval;
                // Example: an option of 15 gives 15000 ms, while 0 gives 30000 ms.
                UpdateInterval = (val > 0) ? val * 1000 : 30000;
            }

            CoreClient.Instance.RegisterCoreClientUser(this);

            m_UpdThread = new Thread(DoGetUpdates);
            // A background thread does not keep the process alive when the application exits.
            m_UpdThread.IsBackground = true;
            m_UpdThread.Name = "AceMessagesManagerThread";
            m_UpdThread.Start();
        }

        public void StopUpdate()
        {
            // Aborting ends the endless loop; the catch filter in DoGetUpdates lets the abort
            // through.
            if (m_UpdThread != null) { m_UpdThread.Abort(); }
        }

        /// <summary>
        /// Does nothing when the url is unchanged. Otherwise it forgets the user id, which belongs
        /// to the old server, stores the new url and wakes the thread.
        /// </summary>
        public void OnConnected()
        {
            Logger.WriteVerbose("AceMessagesManager: Core connected");
            var newRssUrl = CoreClient.Instance.GetRssUrl();
            if (newRssUrl == m_RssUrl)
                return;
            Logger.WriteVerbose($"AceMessagesManager: Core new RSS url: {newRssUrl} [was {m_RssUrl}]");
            m_UserId = -1;
            m_RssUrl = newRssUrl;
            // m_RssUrl already matches the core url at this point, so the loop's url check would
            // pass; it is the Disconnected state that makes the thread rebuild the client and
            // reload the tree.
            if (m_ServiceHttpClient != null)
                SetState(AceMessagesManagerState.Disconnected);
            m_DoGetUpdatesWait.Set();
        }

        public void OnPermissions()
        {
        }

        /// <summary>
        /// Builds a fresh service client from the core client's RSS url and returns false when no
        /// url is known, in which case the loop waits 60 s.
        /// </summary>
        bool InitWcfService()
        {
            m_RssUrl = CoreClient.Instance.GetRssUrl();
            if (string.IsNullOrEmpty(m_RssUrl))
            {
                // With a debugger attached a fixed address is stored but false is still returned,
                // so that pass fails and the loop waits 10 s rather than 60 s because m_RssUrl is
                // no longer empty.
                if (Debugger.IsAttached)
                    m_RssUrl = "http://rssproxy.example:4071";
                return false;
            }
            var isInitializing = m_ServiceHttpClient == null;
            var url = m_RssUrl;
            if (m_RssUrl.ToLower().IndexOf("http") < 0)
            {
                url = "http://" + url;
            }
            m_ServiceHttpClient = new RssHttpServiceClient(url + "/Lanralin/Rss");
            Logger.WriteInfo($"MessagesManager: {(isInitializing ? "set" : "update" )} Rss url to {url}");
            return true;
        }

        /// <summary>
        /// Called off the UI thread while the bar exists, it reposts itself with BeginInvoke and
        /// returns; the reposted call then finds InvokeRequired false and shows the box on the
        /// bar's thread.
        /// </summary>
        void ShowErrorMessage(string err)
        {
            if (MziGui.Application.AceBar != null && !MziGui.Application.AceBar.IsDisposed && MziGui.Application.AceBar.InvokeRequired)
            {
                Action act = () => ShowErrorMessage(err);
                MziGui.Application.AceBar.BeginInvoke(act);
                return;
            }
            AceMessageBox.Show("חיבור RSS", err);
        }

        /// <summary>
        /// The update thread's body. The top block reconnects when needed, and the try block then
        /// refreshes sources and pulls message updates for every listener before sleeping until the
        /// interval ends or the event is set.
        /// </summary>
        void DoGetUpdates()
        {
            while (true)
            {
                // A changed core url also forces a reconnect here, even without OnConnected.
                if (State != AceMessagesManagerState.Active || m_RssUrl != CoreClient.Instance.GetRssUrl())
                {
                    SetState(AceMessagesManagerState.Disconnected);
                    if (!InitWcfService())
                    {
                        // Seconds: 10 after a failure with a url known, 60 when there is none.
                        int wait = 10;
                        if (string.IsNullOrEmpty(m_RssUrl))
                            wait = 60;
                        AceLogger.WriteError("AceMessagesManager: fail to initialize RSS service");
                        m_DoGetUpdatesWait.WaitOne(wait * 1000);
                        continue;
                    }
                    // Loads the tree without first resetting it to the server defaults.
                    if (!LoadSourcesTree(false))
                    {
                        int wait = 60;
                        AceLogger.WriteError($"RSS fail to load sources tree. wait {wait} seconds before next try");
                        SetDissconnect(wait);
                    }
                    else
                    {
                        Logger.WriteInfo("AceMessagesManager: RSS service initialize ok");
                        SetState(AceMessagesManagerState.Active);
                    }
                }

                try
                {
                    // Throttled inside to one server call per second.
                    GetSourcesInfo();

                    //Copy dictionary to avoid blocking
                    Dictionary<IAceMessagesListener, LanralinMessageRequest> list = null;
                    using (TimedLock.Lock(this.m_MessagesListeners))
                    {
                        // The copy lets listeners register or unregister while the HTTP calls
                        // below run; changes made meanwhile are caught by the recheck under the
                        // lock further down.
                        list = new Dictionary<IAceMessagesListener, LanralinMessageRequest>(this.m_MessagesListeners);
                    }

                    foreach (KeyValuePair<IAceMessagesListener, LanralinMessageRequest> kvp in list)
                    {
                        var listener = kvp.Key;
                        var request = kvp.Value;

                        // A request id is obtained lazily. When the server refuses, the listener
                        // is skipped and tried again on the next pass.
                        if (listener.MessagesRequestId == null)
                        {
                            listener.MessagesRequestId = GetMessagesRequestId(request);
                            if (listener.MessagesRequestId == null)
                            {
                                continue;
                            }
                        }

                        var reqId = listener.MessagesRequestId;
                        // Passed by ref because GetMessagesUpdates sets it to null when the server
                        // no longer knows the id.
                        var messages = GetMessagesUpdates(ref reqId);
                        if (reqId == null)
                        {
                            // Rss server werent familiar with the request id.
                            listener.MessagesRequestId = null;
                        }
                        else if (messages == null)
                        {
                            Logger.WriteWarning("DoGetUpdates: req=" + reqId + " messages == null");
                            continue;
                        }
                        else if (!(listener.TotalRefreshRequest || messages.Count != 0))
                        {
                            continue;
                        }
                        else if (messages != null)
                        {
                            using (TimedLock.Lock(m_MessagesListeners))
                            {
                                // A control in the middle of being disposed gets nothing; its
                                // Disposed handler unregisters it.
                                if (listener is Control ctrl && ctrl.Disposing)
                                    continue;
                                // The listener fails this check when it was unregistered during
                                // the pass, or when it re-registered with a request whose string
                                // form differs.
                                if (!m_MessagesListeners.TryGetValue(listener, out LanralinMessageRequest v) || v == null || !EqualsRequest(v, request))
                                {
                                    // Listener overlapped, let the other thread continue
                                    listener.MessagesRequestId = null;
                                    continue;
                                }
                            }
                            // Called outside the lock and on this background thread; listeners
                            // that touch UI must marshal the call themselves.
                            listener.OnMessagesRefresh(messages);
                        }
                    }
                    m_DoGetUpdatesWait.WaitOne(UpdateInterval);
                }
                // StopUpdate's abort ends the loop; it is no failure of the server
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    // Any failure other than an abort marks the manager Disconnected and waits 10
                    // s, so the next pass reconnects and reloads.
                    AceLogger.WriteException(ex, "Failed to get data from LanralinRssServer");
                    SetDissconnect();
                }
            }
        }

        /// <summary>
        /// Sleeps on the update event, so RegisterMessagesListener or OnConnected can end the wait
        /// early.
        /// </summary>
        void SetDissconnect(int wait = 10)
        {
            SetState(AceMessagesManagerState.Disconnected);
            m_DoGetUpdatesWait.WaitOne(wait * 1000);
        }

        /// <summary>
        /// Requests count as equal when their ToString output matches.
        /// </summary>
        bool EqualsRequest(LanralinMessageRequest req1, LanralinMessageRequest req2)
        {
            return req1.ToString().Equals(req2.ToString());
        }

        // Calls rss server to hantle a message request
        // Returns the request id or null
        private string GetMessagesRequestId(LanralinMessageRequest request)
        {
            try
            {
                // Example: source ids 3 and 7 are sent as "3,7".
                var sourcesIds = string.Join(",", request.SourcesIds);
                var messages = m_ServiceHttpClient.GetMessagesRequestId(m_UserId, sourcesIds, request.DaysBack, request.TopN, request.ReadFilter,
                    request.SecSymbols, request.FilterByString, request.BodyLength, request.LastMessageId);
                // The server reports failure as null or as text beginning with "!error!"; both
                // give null, so the caller retries on the next pass.
                if (messages == null || messages.StartsWith("!error!"))
                {
                    AceLogger.WriteError("Failed to get message for request {0} - {1}", request, messages ?? "");
                    return null;
                }
                return messages;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, $"Failed to get message for request {request}");
                return null;
            }
        }

        // Gets messages updates for a request id
        // If the request id isn't known to rss server - the ref reqId will be set to null
        // if there are NO NEW updates with exesting id - an empty list will be returned
        private List<LanralinMessage> GetMessagesUpdates(ref string requestId)
        {
            try
            {
                Dictionary<int, bool> messagesRead = null;

                // Taking and clearing the cache under the lock means marks made during the HTTP
                // call land in the emptied cache and go out with the next call.
                lock (m_MessagesReadCache)
                {
                    if (m_MessagesReadCache.Count > 0)
                    {
                        messagesRead = new Dictionary<int, bool>(m_MessagesReadCache);
                        m_MessagesReadCache.Clear();
                    }
                }

                string messagesReadIds = null;
                string messagesUnreadIds = null;
                if (messagesRead != null)
                {
                    // Example: {5: read, 8: unread, 9: read} is sent as read "5,9" and unread "8".
                    messagesReadIds = string.Join(",", messagesRead.Where(x => x.Value).Select(y => y.Key));
                    messagesUnreadIds = string.Join(",", messagesRead.Where(x => !x.Value).Select(y => y.Key));
                }

                var messagesResult = m_ServiceHttpClient.GetMessagesRequestUpdates(requestId, messagesReadIds, messagesUnreadIds);
                if (!string.IsNullOrEmpty(messagesResult.Error))
                {
                    // The drained marks are put back on error. Marks made meanwhile for the same
                    // id are newer, so they are kept.
                    if (messagesRead != null)
                    {
                        lock (m_MessagesReadCache)
                        {
                            foreach (var msgRead in messagesRead)
                            {
                                if (!m_MessagesReadCache.ContainsKey(msgRead.Key))
                                {
                                    m_MessagesReadCache.Add(msgRead.Key, msgRead.Value);
                                }
                            }
                        }
                    }
                    // Only this prefix means the id is unknown. Other errors keep the id and
                    // return null, and the loop then skips the listener for this pass.
                    if (messagesResult.Error.StartsWith("!error!RssReqId"))
                    {
                        requestId = null;
                    }
                    AceLogger.WriteError("Failed to get message for requestId {0} - {1}", requestId == null ? "no id" : requestId, messagesResult.Error);
                    return null;
                }
                return messagesResult.Messages;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, $"Failed to get message for request {requestId}");
                return null;
            }
        }

        /// <summary>
        /// Raises StateChanged only on a real change, on the calling thread, which is usually the
        /// update thread, and returns the state now in force.
        /// </summary>
        AceMessagesManagerState SetState(AceMessagesManagerState state)
        {
            if (state == this.State) { return this.State; }
            Logger.WriteVerbose("RSS set status to {0} (was {1})", state, this.State);
            this.State = state;
            if (this.StateChanged != null)
            {
                this.StateChanged.Invoke(this, EventArgs.Empty);
            }
            return this.State;
        }

        /// <summary>
        /// Time of the last server call made by GetSourcesInfo, used to throttle it.
        /// </summary>
        DateTime lastCheck = DateTime.MinValue;

        /// <summary>
        /// Sources the server returns but that are not in m_SourcesById are ignored. Known ones get
        /// their caption and url copied, the source listeners are told, and the name map is rebuilt
        /// because captions are part of its keys.
        /// </summary>
        bool GetSourcesInfo()
        {
            var now = DateTime.Now;
            // Calls less than one second after the previous one return false without asking the
            // server.
            if (now - lastCheck < TimeSpan.FromSeconds(1))
                return false;
            lastCheck = now;
            var list = m_ServiceHttpClient.GetSources(null);
            if (list == null)
                return false;
            bool updated = false;
            foreach (var src in list)
            {
                AceMessageSource item;
                if (m_SourcesById.TryGetValue(src.Id, out item))
                {
                    bool nameOrUrlDiffer = false;
                    if (string.Compare(item.Caption, src.Caption) != 0)
                    {
                        item.Caption = src.Caption;
                        nameOrUrlDiffer = true;
                    }
                    if (string.Compare(item.Url, src.Url) != 0)
                    {
                        item.Url = src.Url;
                        nameOrUrlDiffer = true;
                    }
                    if (nameOrUrlDiffer)
                    {
                        using (TimedLock.Lock(m_SourceListeners))
                        {
                            foreach (var l in m_SourceListeners)
                            {
                                l.OnSourceInfoChanged(item);
                            }
                        }
                        updated = nameOrUrlDiffer;
                        // Reset items in the name to id list
                        BuildSourceName2Id();
                    }
                }
            }
            return updated;
        }


        public static void DisplayErrorMessage(string err)
        {
            SystemMessage.PublishError("שרת הודעות", err);
        }


        /// <summary>
        /// Resolves the user when needed and rebuilds the tree from the server's XML under a lock
        /// on the root group. It returns false, after logging, on empty XML, a parse error text or
        /// any exception, including the one thrown by SetUserId.
        /// </summary>
        bool LoadSourcesTree(bool setToDefaults)
        {
            try
            {
                if (m_UserId == -1) { SetUserId(); }

                XmlReader reader = null;
                string xml = null;

                if (setToDefaults)
                {
                    // The tree used is always the one read back on the next line.
                    xml = m_ServiceHttpClient.SetUserDefaultFeedsTree(m_UserId);
                }
                xml = m_ServiceHttpClient.GetUserSourcesTree(m_UserId);
                if (string.IsNullOrEmpty(xml))
                {
                    AceLogger.WriteError("Failed to load feed tree xml from db - no data?");
                    return false;
                }


                reader = XmlReader.Create(new StringReader(xml));
                using (TimedLock.Lock(m_SourcesRootGroup))
                {
                    var err = SetSourcesFromXml(reader);
                    if (!string.IsNullOrEmpty(err) || m_SourcesRootGroup == null)
                    {
                        AceLogger.WriteError("Failed to load feed tree xml from db -" + err);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "RSS Init failed: LoadSourcesTree");
                return false;
            }
        }

        /// <summary>
        /// Looks the user up by the current Windows identity's name and adds a new server user when
        /// the id is 0 or less; a second non-positive id throws.
        /// </summary>
        void SetUserId()
        {
            WindowsIdentity myIdentity = WindowsIdentity.GetCurrent();
            WindowsPrincipal myPrincipal = new WindowsPrincipal(myIdentity);
            string userName = myPrincipal.Identity.Name;
            m_UserId = m_ServiceHttpClient.GetUserId(userName);
            if (m_UserId <= 0)
            {
                m_UserId = m_ServiceHttpClient.AddUser(userName);
                if (m_UserId <= 0)
                {
                    throw new Exception("Unable to add new user to LanralinRssServer: " + userName);
                }
                Logger.WriteInfo("Add new rss user- {0}", userName);
            }
        }

        /// <summary>
        /// Clears the source map and the root's contents, then walks the XML with a stack of open
        /// groups. It returns null on success or an error text, and an error can leave the tree
        /// partly filled.
        /// </summary>
        private string SetSourcesFromXml(XmlReader reader)
        {
            // Clear tree
            m_SourcesById.Clear();
            m_SourcesRootGroup.Sources.Clear();
            m_SourcesRootGroup.SubGroups.Clear();
            // Start inside a new document
            if (!reader.Read())
            {
                // Read returns false for an empty document.
                return " Bad or empty xml";
            }
            // The root keeps the name it was made with when the tree's first node gives none (the
            // <Rss> element has no value).
            if (!string.IsNullOrEmpty(reader.Value))
                m_SourcesRootGroup.Name = reader.Value;
            var parents = new Stack<AceMessagesSourcesGroup>();
            AceMessagesSourcesGroup curr = m_SourcesRootGroup;

            while (reader.Read())
            {
                var name = reader.LocalName;
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Element names are matched ignoring case; "InfoPage" is the only Type that
                    // changes a group's kind.
                    if (string.Compare(name, "Group", true) == 0)
                    {
                        var msgType = LanralinMessageType.Group;
                        var type = reader.GetAttribute("Type");
                        if (!string.IsNullOrEmpty(type))
                        {
                            if (type == "InfoPage")
                                msgType = LanralinMessageType.InfoPage;
                        }
                        name = reader.GetAttribute("Name");
                        var newGroup = new AceMessagesSourcesGroup(name, msgType);
                        curr.SubGroups.Add(newGroup);
                        // Every open group level is remembered, so after closing a group, later
                        // items go back to the group that contained it. An empty group has no end
                        // element and is not entered.
                        if (!reader.IsEmptyElement)
                        {
                            parents.Push(curr);
                            curr = newGroup;
                        }
                    }
                    else if (string.Compare(name, "RssFeed", true) == 0)
                    {
                        if (!reader.MoveToAttribute("Id"))
                        {
                            return "Missing critical attribute - Id ";
                        }
                        // A non-numeric Id throws here, and LoadSourcesTree's catch turns that
                        // into false.
                        var srcId = Convert.ToInt32(reader.Value);
                        // Each feed costs its own server call; an id the server does not return is
                        // left out of the tree.
                        var src = m_ServiceHttpClient.GetSource(srcId);
                        if (src != null)
                        {
                            using (TimedLock.Lock(m_SourcesById))
                            {
                                // An id that appears twice in the tree shares one source object.
                                if (!m_SourcesById.ContainsKey(src.Id))
                                {
                                    m_SourcesById.Add(src.Id, new AceMessageSource(src));
                                }
                                curr.Sources.Add(m_SourcesById[src.Id]);
                            }
                        }
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // Reached the end of the element 
                    if (string.Compare(name, "Group", true) == 0)
                    {
                        // An unmatched end element leaves curr unchanged.
                        if (parents.Count > 0)
                        {
                            curr = parents.Pop();
                        }
                    }
                }
            }
            using (TimedLock.Lock(m_SourcesById))
            {
                BuildSourceName2Id();
            }
            return null;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, including the server calls.
        /// </summary>
        public void ReloadDefaults()
        {
            LoadSourcesTree(true);
        }

        /// <summary>
        /// Tries the name key first, then a numeric id. Example: "Group:News" resolves through the
        /// name map, while "12" has no colon, misses that map and is parsed as id 12; an unknown
        /// value gives null.
        /// </summary>
        public AceMessageSource GetMessageSource(string idOrSymbol)
        {
            if (m_SourcesById == null || string.IsNullOrEmpty(idOrSymbol))
                return null;

            using (TimedLock.Lock(m_SourcesById))
            {
                if (!m_SrcName2Id.TryGetValue(idOrSymbol, out int srcId)
                    && !int.TryParse(idOrSymbol, out srcId))
                    return null;

                if (!m_SourcesById.TryGetValue(srcId, out AceMessageSource sourc))
                    return null;
                return sourc;
            }
        }

        /// <summary>
        /// Two sources with the same type and caption share a key, and the later one enumerated
        /// wins.
        /// </summary>
        void BuildSourceName2Id()
        {
            // Reset items in the name to id list
            m_SrcName2Id.Clear();
            foreach (var src in m_SourcesById.Values)
            {
                m_SrcName2Id[$"{ src.MessageType}:{ src.Caption}"] = src.Id;
            }
        }

        /// <summary>
        /// A null result or one of Root type counts as failure, and in the Root case the caption
        /// carries the error text. Only the source map changes, not any group, and when the id is
        /// already known the existing object is returned.
        /// </summary>
        public AceMessageSource AddSource(string caption, string url)
        {
            var src = m_ServiceHttpClient.AddSource(m_UserId, LanralinMessageType.Group, caption, url);
            if (src == null || src.MessageType == LanralinMessageType.Root)
            {
                DisplayErrorMessage(CommonError);
                if (src != null)
                {
                    AceLogger.WriteError($"Rss: error: {src.Caption}");
                }
                return null;
            }
            using (TimedLock.Lock(m_SourcesById))
            {
                if (!m_SourcesById.ContainsKey(src.Id))
                {
                    m_SourcesById.Add(src.Id, new AceMessageSource(src));
                }
                // Reset items in the name to id list
                BuildSourceName2Id();
                return m_SourcesById[src.Id];
            }
        }

        /// <summary>
        /// An unknown id does nothing. The server call runs under the lock, and on success only the
        /// source map and the name map change.
        /// </summary>
        public void DeleteSource(AceMessageSource source)
        {
            using (TimedLock.Lock(m_SourcesById))
            {
                if (!m_SourcesById.ContainsKey(source.Id))
                {
                    return;
                }
                var err = m_ServiceHttpClient.DeleteSource(m_UserId, source.Id);
                if (!string.IsNullOrEmpty(err))
                {
                    AceLogger.WriteError("Failed to delete source in rss service: " + err);
                    DisplayErrorMessage(CommonError);
                    return;
                }
                m_SourcesById.Remove(source.Id);
                // Reset items in the name to id list
                BuildSourceName2Id();
            }
        }

        /// <summary>
        /// The lock is released during the server call. Only the caption is set locally; a new url
        /// reaches the object when GetSourcesInfo next sees it differ.
        /// </summary>
        public void EditSource(AceMessageSource source, string caption, string url)
        {
            using (TimedLock.Lock(m_SourcesById))
            {
                if (!m_SourcesById.ContainsKey(source.Id))
                {
                    return;
                }
            }
            var err = m_ServiceHttpClient.EditSource(m_UserId, source.Id, caption, url);
            if (!string.IsNullOrEmpty(err))
            {
                AceLogger.WriteError("Cannot modify source in rss service: " + err);
                DisplayErrorMessage(CommonError);
                return;
            }
            using (TimedLock.Lock(m_SourcesById))
            {
                m_SourcesById[source.Id].Caption = caption;
                // Reset items in the name to id list
                BuildSourceName2Id();
            }
        }

        /// <summary>
        /// Adopts the caller's group tree as the root and saves its XML form for the user; failures
        /// are logged and shown to the user.
        /// </summary>
        public void UpdateFeedsTree(AceMessagesSourcesGroup rootGroup)
        {
            if (rootGroup == null)
            {
                return;
            }
            m_SourcesRootGroup = rootGroup;
            var xmlRoot = new XElement("Rss");
            var xml = GetGroupAsXmlElement(this.m_SourcesRootGroup, xmlRoot);
            if (xml == null || xml.Value == null)
            {
                AceLogger.WriteError("Failed to save user rss tree");
                DisplayErrorMessage(CommonError);
                return;
            }
            if (!m_ServiceHttpClient.SaveUserFeedsTree(m_UserId, xml.ToString()))
            {
                AceLogger.WriteError("RSS Manager: fail to update feeds tree");
                DisplayErrorMessage(CommonError);
            }
        }

        /// <summary>
        /// Recursive. The root element is passed in, so it is written as &lt;Rss&gt; with no Name.
        /// Within each group, subgroups are written before feeds, for example &lt;Rss&gt;&lt;Group
        /// Name="A"&gt;&lt;RssFeed Id="1"/&gt;&lt;/Group&gt;&lt;RssFeed Id="2"/&gt;&lt;/Rss&gt;.
        /// </summary>
        XElement GetGroupAsXmlElement(AceMessagesSourcesGroup group, XElement rootEl = null)
        {
            XElement curr = rootEl;
            if (curr == null) { curr = new XElement("Group", new XAttribute("Name", group.Name)); }
            foreach (var sub in group.SubGroups)
            {
                curr.Add(GetGroupAsXmlElement(sub));
            }
            foreach (var src in group.Sources)
            {
                curr.Add(new XElement("RssFeed", new XAttribute("Id", src.Id)));
            }
            return curr;
        }


        /// <summary>
        /// Adds a listener that GetSourcesInfo will notify of caption or url changes.
        /// </summary>
        internal void RegisterSourceUser(IAceMessageSourceListener sourcesListener)
        {
            using (TimedLock.Lock(m_SourceListeners))
            {
                m_SourceListeners.Add(sourcesListener);
            }
        }

        internal void UnregisterSourceUser(IAceMessageSourceListener sourcesListener)
        {
            using (TimedLock.Lock(m_SourceListeners))
            {
                m_SourceListeners.Remove(sourcesListener);
            }
        }

        /// <summary>
        /// Let StoryCenter tell the AceMessagesManager who's interested in it's updates.
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="request"></param>
        public void RegisterMessagesListener(IAceMessagesListener listener, LanralinMessageRequest request)
        {
            // A null listener is ignored. Registering again replaces the request and clears the
            // request id, so the thread opens a new server request; Set then wakes the thread so
            // it does not wait a full interval.
            if (listener == null)
                return;
            using (TimedLock.Lock(m_MessagesListeners))
            {
                // remove the listener when it is disposed
                if (listener is Control ctrl)
                    ctrl.Disposed += HandleListenerDisposed;
                listener.MessagesRequestId = null;
                m_MessagesListeners[listener] = request;
            }
            m_DoGetUpdatesWait.Set();
        }

        /// <summary>
        /// Closes the server request first, where errors are only logged, and then drops the
        /// listener, which also stops its Disposed handler.
        /// </summary>
        public virtual void UnRegisterMessagesListener(IAceMessagesListener listener)
        {
            if (listener.MessagesRequestId != null)
            {
                try
                {
                    m_ServiceHttpClient.CloseMessagesRequest(listener.MessagesRequestId);
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, $"Failed to close messages request {listener.MessagesRequestId}");
                }
            }
            using (TimedLock.Lock(this.m_MessagesListeners))
            {
                if (listener is Control ctrl)
                    ctrl.Disposed -= HandleListenerDisposed;
                m_MessagesListeners.Remove(listener);
            }
        }

        /// <summary>
        /// A one-shot fetch with the same parameters as GetMessagesRequestId; it returns the
        /// messages directly, or null on an error text or an exception.
        /// </summary>
        private List<LanralinMessage> GetMessages(LanralinMessageRequest request)
        {
            try
            {
                var sourcesIds = string.Join(",", request.SourcesIds);
                var messages = m_ServiceHttpClient.GetMessages(m_UserId, sourcesIds, request.DaysBack, request.TopN, request.ReadFilter, 
                                                                request.SecSymbols, request.FilterByString, request.BodyLength, request.LastMessageId);
                if (!string.IsNullOrEmpty(messages.Error))
                {
                    AceLogger.WriteError("Failed to get message for request {0} - {1}", request, messages.Error);
                    return null;
                }
                return messages.Messages;

            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, $"Failed to get message for request {request}");
                return null;
            }
        }

        /// <summary>
        /// Builds the HTML from the message body and calls the listener back on the calling thread
        /// before returning.
        /// </summary>
        public virtual void BeginGettingMessageHtml(IAceMessagesListener listener, LanralinMessage message)
        {
            listener.OnMessageHtmlTextReceived(message, message.GetBodyAsHtml());
        }

        /// <summary>
        /// Sets each message's Read flag at once, but only queues the change; it reaches the server
        /// with the next GetMessagesUpdates call.
        /// </summary>
        public void MarkMessages(List<LanralinMessage> messagesToMark, bool read)
        {
            if (messagesToMark == null || messagesToMark.Count == 0) { return; }
            using (TimedLock.Lock(this.m_MessagesReadCache))
            {
                foreach (var message in messagesToMark)
                {
                    message.Read = read;
                    m_MessagesReadCache[message.Id] = read;
                }
            }
        }

        internal void MarkMessage(LanralinMessage messageToMark, bool read)
        {
            List<LanralinMessage> mesgList = new List<LanralinMessage>();
            mesgList.Add(messageToMark); MarkMessages(mesgList, read);
        }

        /// <summary>
        /// Unhooks itself, then unregisters, which also closes the listener's server request.
        /// </summary>
        private void HandleListenerDisposed(object sender, EventArgs e)
        {
            if (sender is Control ctrl)
                ctrl.Disposed -= HandleListenerDisposed;
            if (sender is IAceMessagesListener listener)
            {
                this.UnRegisterMessagesListener(listener);
            }
        }

        protected void OnMessagesPerItemCountChanged()
        {
            if (this.MessagesPerItemCountChanged != null)
            {
                this.MessagesPerItemCountChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised only when there are subscribers and the source is not null.
        /// </summary>
        protected void OnSourceRemoved(AceMessageSource removedSource)
        {
            if (this.SourceRemoved != null && removedSource != null)
            {
                this.SourceRemoved(this, new AceMessageSourceRemovedEventArgs(removedSource));
            }
        }

        #region SourceManagement

        /// <summary>
        /// Asks the server each time, without throttling, and returns new objects that are separate
        /// from those in m_SourcesById; it returns an empty list when the server returns none.
        /// </summary>
        public List<AceMessageSource> GetAvailableSources()
        {
            var res = new List<AceMessageSource>();
            var list = m_ServiceHttpClient.GetSources(null);
            if (list == null)
                return res;
            foreach(var src in list)
            {
                res.Add(new AceMessageSource(src));
            }
            return res;
        }

        #endregion
    }

    public class AceMessageSourceRemovedEventArgs : EventArgs
    {
        AceMessageSource m_RemovedSource;
        public AceMessageSourceRemovedEventArgs(AceMessageSource removedSource)
        {
            m_RemovedSource = removedSource;
        }

        public AceMessageSource RemovedSource { get { return m_RemovedSource; } }
    }
    public class AceMessageSourceAfterEditEventArgs : EventArgs
    {
        LanralinMessageSource m_EditedSource;

        public AceMessageSourceAfterEditEventArgs(LanralinMessageSource editedSource)
        {
            m_EditedSource = editedSource;
        }
        public LanralinMessageSource EditedSource { get { return m_EditedSource; } }
    }
    public class MessagesReadChangedEventArgs : EventArgs
    {
        Dictionary<int, bool> m_MessagesReadStatuses = new Dictionary<int, bool>();

        /// <summary>
        /// Takes a snapshot of read flags by message id; a message id listed twice keeps the later
        /// flag.
        /// </summary>
        public MessagesReadChangedEventArgs(List<LanralinMessage> messages)
        {
            foreach (var message in messages)
            {
                m_MessagesReadStatuses[message.Id] = message.Read;
            }
        }
        public Dictionary<int, bool> MessagesReadStatuses { get { return m_MessagesReadStatuses; } }
    }
}
