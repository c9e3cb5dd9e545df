/*
 * Keeps, per security, a case-insensitive map of recent messages from a message service, refreshed
 * by a background thread. Initialize must run first: it checks whether RSS is allowed and, if so,
 * starts the thread. Each pass of the thread either connects, which reads the service address,
 * resolves the user id and fetches the list, or, when already Active, just fetches the list again.
 * ForceReconnect and Stop signal a shared event to cut the wait short. State is read by
 * GetSymbolMessagesData, which serves the map only while Active.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Lanralin.Message;

namespace Lanralin.Core
{
    /// <summary>
    /// The core's link to the message (RSS) service: resolves the core's user there through
    /// MessageServiceClient and keeps, per security, the messages of the last days, which
    /// ItemMessagesProvider serves. A thread refreshes the list; the service address is the core's
    /// rss proxy service.
    /// </summary>
    public class MessageServiceManager
    {
        public static readonly MessageServiceManager Instance = new MessageServiceManager();

        const int UpdateInterval = 30 * 1000;
        ICoreServer m_Server;
        int m_DaysBack;
        /// <summary>
        /// Stays -1 until Connect gets a positive id from the service.
        /// </summary>
        int m_UserId = -1;
        string m_Url;
        MessageHttpClient m_HttpClient = new MessageHttpClient();
        /// <summary>
        /// Update swaps in a whole new dictionary instead of editing this one, so a reader sees
        /// either the old map or the new one; volatile makes the new reference visible to reader
        /// threads.
        /// </summary>
        volatile Dictionary<string, LanralinSeurityMessage> m_Messages = new Dictionary<string, LanralinSeurityMessage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lets ForceReconnect and Stop wake the thread before its wait ends.
        /// </summary>
        AutoResetEvent m_Wait = new AutoResetEvent(false);
        Thread m_Thread;
        volatile bool m_Stop;

        MessageServiceManager()
        {
            State = AceMessagesManagerState.Disconnected;
        }

        public AceMessagesManagerState State { get; private set; }

        public bool AllowRSS
        {
            get
            {
                bool allow;
                // A null or unparsable property value counts as not allowed.
                return m_Server != null && bool.TryParse(m_Server.GetCoreProperty("AllowRss"), out allow) && allow;
            }
        }

        public string GetRssUrl()
        {
            return m_Server == null ? null : m_Server.GetRssProxyService();
        }

        public void Initialize(ICoreServer server, int daysBack)
        {
            m_Server = server;
            m_DaysBack = daysBack;
            if (!AllowRSS)
            {
                // No thread starts here, so callers get this state back as the status from
                // GetSymbolMessagesData.
                State = AceMessagesManagerState.NonFuctional;
                Logger.WriteInfo("MessageServiceManager: RSS is not allowed");
                return;
            }
            m_Stop = false;
            m_Thread = new Thread(DoUpdates);
            m_Thread.IsBackground = true;
            m_Thread.Name = "MessageServiceManager";
            m_Thread.Start();
        }

        /// <summary>
        /// The messages of a security; status tells why there are none to give (the service is
        /// not active), and is empty when the list is current.
        /// </summary>
        public LanralinSeurityMessage GetSymbolMessagesData(string symbol, out string status)
        {
            // A null result with a null status means the list is current but the symbol has no
            // messages.
            status = null;
            if (State != AceMessagesManagerState.Active)
            {
                status = State.ToString();
                return null;
            }
            LanralinSeurityMessage msgs;
            m_Messages.TryGetValue(symbol, out msgs);
            return msgs;
        }

        /// <summary>
        /// Reads the service's address again and resolves the user anew on the next pass.
        /// </summary>
        public void ForceReconnect()
        {
            m_Url = null;
            // Leaving Active makes the next pass call Connect; the Set wakes the thread now.
            State = AceMessagesManagerState.Disconnected;
            m_Wait.Set();
        }

        public void Stop()
        {
            // The flag is set before the Set, so the woken thread sees it and leaves the loop.
            m_Stop = true;
            m_Wait.Set();
            State = AceMessagesManagerState.Disconnected;
        }

        void DoUpdates()
        {
            while (!m_Stop)
            {
                int wait = UpdateInterval;
                try
                {
                    // Connect already runs Update on success, so no pass fetches twice. If there
                    // is no address the wait is 60 s; if an address is known but connecting fails,
                    // the wait is 10 s.
                    if (State != AceMessagesManagerState.Active && !Connect())
                        wait = string.IsNullOrEmpty(m_Url) ? 60 * 1000 : 10 * 1000;
                    else
                        Update();
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, "MessageServiceManager: fail to get data from the message service");
                    // The next pass reconnects from scratch after 10 s.
                    State = AceMessagesManagerState.Disconnected;
                    wait = 10 * 1000;
                }
                m_Wait.WaitOne(wait);
            }
        }

        bool Connect()
        {
            m_Url = GetRssUrl();
            if (FensaVio.Misc.IsEmptyServiceUrl(m_Url))
            {
                m_Url = null;
                return false;
            }
            string url = m_Url.ToLower().IndexOf("http") < 0 ? "http://" + m_Url : m_Url;
            url = url.TrimEnd('/') + "/Lanralin/Rss/Mesg";
            var client = new MessageServiceClient(new WebHttpBinding(), new EndpointAddress(url));
            client.Endpoint.Behaviors.Add(new WebHttpBehavior());
            try
            {
                string userName = WindowsIdentity.GetCurrent().Name;
                m_UserId = client.GetUserId(userName);
                // A user the service does not know yet is added, as the client's messages manager does.
                if (m_UserId <= 0)
                    m_UserId = client.AddUser(userName);
                client.Close();
            }
            catch
            {
                // Abort tears the channel down without the close handshake a failed call may not
                // allow; the rethrow reaches DoUpdates.
                client.Abort();
                throw;
            }
            // This also covers AddUser returning a non-positive id.
            if (m_UserId <= 0)
            {
                Logger.WriteError("MessageServiceManager: the message service gave no user id");
                return false;
            }
            m_HttpClient.RssUrl = url;
            Update();
            return State == AceMessagesManagerState.Active;
        }

        void Update()
        {
            LanralinSecurityMessageResult result = m_HttpClient.GetSecuritiesWithMessages(m_UserId, m_DaysBack);
            if (result == null || !string.IsNullOrEmpty(result.Error))
            {
                Logger.WriteError("MessageServiceManager: GetSecuritiesWithMessages failed: {0}", result == null ? "bad reply" : result.Error);
                State = AceMessagesManagerState.Disconnected;
                return;
            }
            // Assigned before State, so the state turns Active only after the new map is in place.
            m_Messages = new Dictionary<string, LanralinSeurityMessage>(result.SecuritysInfo, StringComparer.OrdinalIgnoreCase);
            State = AceMessagesManagerState.Active;
        }
    }
}
