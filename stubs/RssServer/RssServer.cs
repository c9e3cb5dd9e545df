// Stand-in for the messages (RSS) service, the vendor's server that cannot be had here. The client's messages
// manager (AceMessagesManager over RssHttpServiceClient: the sources tree, the messages views, their read marks)
// and the core's message counts (MessageServiceManager, ItemMessagesProvider; a hub core passes /lanralin/rss on
// to it, HubRssProxy) call it at <url>/Lanralin/Rss/Mesg/<operation>. It serves there, on 127.0.0.1, the project's
// own contract (IMessageAdminService, WCF's JSON over GET) with the operations those callers use:
//   GetUserId, AddUser                    the user of a login (a new login is added)
//   GetUserFeedsTree, SaveUserFeedsTree,  the user's sources tree (<Rss><Group Name=".."><RssFeed Id=".."/>...),
//   SetUserDefaultFeedsTree               the file's default tree until the user saves one of his own
//   GetSource, GetSourcesInfo             sources by id (all of them when none is given)
//   EditSource, DeleteSource              a source's caption (and url); a source out of the user's tree
//   GetMessagesRequestId,                 a request (sources, days back, top N, read or unread, securities, match
//   GetMessagesRequestUpdates,            text); its first updates give every message it matches, the next ones
//   CloseMessagesRequest                  what is new or changed and a Terminate for what no longer matches; the
//                                         read and unread lists sent with them are kept per user
//   GetSecuritiesWithMessages             per security, the messages of the last days that name it
// Users, sources and messages come from an XML file (messages.xml beside it, a sample), read again when it changes;
// what users change (new users, trees, read marks, captions) is written to it:
//   <Messages>
//     <Source Id="1" Caption=".." Url=".." Default="true"/>
//     <Rss>..the default tree..</Rss>
//     <User Id="1" Login=".." Read="2,5"><Rss>..his own tree..</Rss></User>
//     <Message Id="1" Source="1" Time="yyyy-MM-dd HH:mm | HH:mm (today) | -N HH:mm (N days ago)" Securities="142,1101">
//       <Title>..</Title><Body>..</Body></Message>
//   </Messages>
//   RssServer.exe [port (4090)] [data file (messages.xml beside it)]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lanralin.Message;

namespace RssServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MessageService : IMessageAdminService
    {
        class Request
        {
            public LanralinMessageRequest Filter;
            public Dictionary<int, string> Sent;
        }

        readonly string m_File;
        readonly object m_Lock = new object();
        readonly Dictionary<string, Request> m_Requests = new Dictionary<string, Request>();
        XDocument m_Data;
        DateTime m_Stamp;
        int m_NextRequest;

        public MessageService(string file)
        {
            m_File = file;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4090;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "messages.xml");
            var host = Start(new MessageService(Path.GetFullPath(file)), port);
            Console.WriteLine("RssServer: listening on {0}, data {1}", host.BaseAddresses[0], file);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public static WebServiceHost Start(MessageService service, int port)
        {
            var host = new WebServiceHost(service, new Uri(string.Format("http://127.0.0.1:{0}/Lanralin/Rss/Mesg", port)));
            host.AddServiceEndpoint(typeof(IMessageAdminService), new WebHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, "");
            host.Open();
            return host;
        }

        XElement Data
        {
            get
            {
                DateTime stamp = File.GetLastWriteTimeUtc(m_File);
                if (m_Data == null || stamp != m_Stamp)
                {
                    m_Data = XDocument.Load(m_File);
                    m_Stamp = stamp;
                }
                return m_Data.Root;
            }
        }

        void Save()
        {
            m_Data.Save(m_File);
            m_Stamp = File.GetLastWriteTimeUtc(m_File);
        }

        static int Id(XElement e, string name = "Id")
        {
            return (int?)e.Attribute(name) ?? 0;
        }

        XElement User(int userId)
        {
            return Data.Elements("User").FirstOrDefault(u => Id(u) == userId);
        }

        XElement SourceElement(int sourceId)
        {
            return Data.Elements("Source").FirstOrDefault(s => Id(s) == sourceId);
        }

        static HashSet<string> List(string commaList)
        {
            return new HashSet<string>((commaList ?? "").Split(',').Select(x => x.Trim()).Where(x => x != ""), StringComparer.OrdinalIgnoreCase);
        }

        #region Users and sources tree

        public int GetUserId(string userLogin)
        {
            lock (m_Lock)
            {
                var user = Data.Elements("User").FirstOrDefault(u => string.Equals((string)u.Attribute("Login"), userLogin, StringComparison.OrdinalIgnoreCase));
                return user == null ? -1 : Id(user);
            }
        }

        public int AddUser(string loginName)
        {
            lock (m_Lock)
            {
                int id = GetUserId(loginName);
                if (id > 0 || string.IsNullOrEmpty(loginName))
                    return id;
                id = Data.Elements("User").Select(u => Id(u)).DefaultIfEmpty(0).Max() + 1;
                Data.Add(new XElement("User", new XAttribute("Id", id), new XAttribute("Login", loginName)));
                Save();
                return id;
            }
        }

        /// <summary>The user's own tree, else the file's default one; null for an unknown user.</summary>
        public string GetUserSourcesTree(int userId)
        {
            lock (m_Lock)
            {
                var user = User(userId);
                if (user == null)
                    return null;
                var tree = user.Element("Rss") ?? Data.Element("Rss") ?? new XElement("Rss");
                return tree.ToString(SaveOptions.DisableFormatting);
            }
        }

        public string SetUserDefaultFeedsTree(int userId)
        {
            lock (m_Lock)
            {
                var user = User(userId);
                if (user != null && user.Element("Rss") != null)
                {
                    user.Element("Rss").Remove();
                    Save();
                }
                return GetUserSourcesTree(userId);
            }
        }

        public bool SaveUserFeedsTree(int userId, string feedsTree)
        {
            lock (m_Lock)
            {
                var user = User(userId);
                XElement tree;
                try
                {
                    tree = XElement.Parse(feedsTree);
                }
                catch (Exception)
                {
                    return false;
                }
                if (user == null || tree.Name != "Rss")
                    return false;
                user.Elements("Rss").Remove();
                user.Add(tree);
                Save();
                return true;
            }
        }

        #endregion

        #region Sources

        static LanralinMessageSource Source(XElement s)
        {
            return new LanralinMessageSource(LanralinMessageType.RSS, Id(s), (string)s.Attribute("Caption"), (string)s.Attribute("Url"),
                (bool?)s.Attribute("Default") ?? false, null);
        }

        public LanralinMessageSource GetSource(int sourceId)
        {
            lock (m_Lock)
            {
                var s = SourceElement(sourceId);
                return s == null ? null : Source(s);
            }
        }

        public List<LanralinMessageSource> GetSources(string sourcesIds)
        {
            lock (m_Lock)
            {
                var ids = List(sourcesIds);
                return Data.Elements("Source").Where(s => ids.Count == 0 || ids.Contains(Id(s).ToString())).Select(Source).ToList();
            }
        }

        public string EditSource(int userId, int sourceId, string newCaption, string newUrl)
        {
            lock (m_Lock)
            {
                var s = SourceElement(sourceId);
                if (s == null || User(userId) == null)
                    return "!error!source " + sourceId;
                if (!string.IsNullOrEmpty(newCaption))
                    s.SetAttributeValue("Caption", newCaption);
                if (!string.IsNullOrEmpty(newUrl))
                    s.SetAttributeValue("Url", newUrl);
                Save();
                return "";
            }
        }

        /// <summary>The source leaves the user's tree (his own from then on); the source stays for the others.</summary>
        public string DeleteSource(int userId, int sourceId)
        {
            lock (m_Lock)
            {
                var user = User(userId);
                if (SourceElement(sourceId) == null || user == null)
                    return "!error!source " + sourceId;
                var tree = XElement.Parse(GetUserSourcesTree(userId));
                tree.Descendants("RssFeed").Where(f => Id(f) == sourceId).Remove();
                user.Elements("Rss").Remove();
                user.Add(tree);
                Save();
                return "";
            }
        }

        #endregion

        #region Messages

        static DateTime Time(string s)
        {
            var m = Regex.Match(s ?? "", @"^\s*(?:(-\d+)\s+)?(\d\d?:\d\d)\s*$");
            if (m.Success)
                return DateTime.Today.AddDays(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0) + TimeSpan.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>The file's messages as the user sees them (his read marks), newest first.</summary>
        List<LanralinMessage> Messages(int userId)
        {
            var user = User(userId);
            var read = List(user == null ? null : (string)user.Attribute("Read"));
            var sources = Data.Elements("Source").ToDictionary(s => Id(s), s => (string)s.Attribute("Caption"));
            var list = new List<LanralinMessage>();
            foreach (var e in Data.Elements("Message"))
            {
                int source = Id(e, "Source");
                DateTime time = Time((string)e.Attribute("Time"));
                string caption;
                sources.TryGetValue(source, out caption);
                list.Add(new LanralinMessage(Id(e), source, caption, LanralinMessageType.RSS, (string)e.Element("Title"), (string)e.Element("Body"),
                    true, time, time, null, null, 0, LanralinMessageTextType.Text)
                {
                    RelatedItems = (string)e.Attribute("Securities"),
                    Read = read.Contains(Id(e).ToString()),
                });
            }
            return list.OrderByDescending(m => m.Published).ToList();
        }

        /// <summary>The messages a request matches: its sources, days back (1: today), read state, securities, text, top N.</summary>
        List<LanralinMessage> Matching(LanralinMessageRequest r)
        {
            var sources = new HashSet<string>(r.SourcesIds ?? new string[0]);
            var secs = List(r.SecSymbols);
            DateTime from = DateTime.Today.AddDays(-Math.Max(r.DaysBack - 1, 0));
            return Messages(r.UserId).Where(m =>
                (sources.Count == 0 || sources.Contains(m.SourceId.ToString()))
                && m.Published >= from
                && (r.ReadFilter == LanralinReadState.All || m.Read == (r.ReadFilter == LanralinReadState.Read))
                && (secs.Count == 0 || List(m.RelatedItems).Overlaps(secs))
                && (string.IsNullOrEmpty(r.FilterByString) || (m.Subject + " " + m.MessageBody).IndexOf(r.FilterByString, StringComparison.OrdinalIgnoreCase) >= 0))
                .Take(r.TopN > 0 ? r.TopN : int.MaxValue).ToList();
        }

        public string GetMessagesRequestId(int userId, string sourcesIds, int daysBack, int topN, LanralinReadState read = LanralinReadState.All,
            string secsSymbols = null, string matchString = null, int bodyLength = -1, int lastMessageId = -1, int maxItems = 0)
        {
            lock (m_Lock)
            {
                if (User(userId) == null)
                    return "!error!user " + userId;
                string id = (++m_NextRequest).ToString();
                m_Requests[id] = new Request { Filter = new LanralinMessageRequest(userId, sourcesIds, daysBack, topN, read, secsSymbols, matchString) };
                return id;
            }
        }

        public void CloseMessagesRequest(string requestId)
        {
            lock (m_Lock)
                m_Requests.Remove(requestId ?? "");
        }

        /// <summary>
        /// Keeps the read and unread marks first, then gives the request's messages: all of them the first time, then
        /// the new or changed ones and a Terminate message for each one sent that no longer matches.
        /// </summary>
        public LanralinMessagesResult GetMessagesRequestUpdates(string requestId, string readList, string unreadList)
        {
            lock (m_Lock)
            {
                Request req;
                if (!m_Requests.TryGetValue(requestId ?? "", out req))
                    return new LanralinMessagesResult { Error = LanralinMessagesResult.ErrorRequestId + " " + requestId };
                var user = User(req.Filter.UserId);
                var read = List((string)user.Attribute("Read"));
                int count = read.Count;
                read.UnionWith(List(readList));
                read.ExceptWith(List(unreadList));
                if (count != read.Count || List(unreadList).Count > 0)
                {
                    user.SetAttributeValue("Read", string.Join(",", read.OrderBy(x => x.Length).ThenBy(x => x)));
                    Save();
                }
                var matching = Matching(req.Filter);
                var now = matching.ToDictionary(m => m.Id, m => string.Join("|", m.SourceId, m.Published.Ticks, m.Read, m.Subject, m.MessageBody, m.RelatedItems));
                var result = new LanralinMessagesResult { Kind = req.Sent == null ? LanralinRssResultKind.All : LanralinRssResultKind.Updates };
                result.Messages = matching.Where(m => req.Sent == null || !req.Sent.ContainsKey(m.Id) || req.Sent[m.Id] != now[m.Id]).ToList();
                if (req.Sent != null)
                    result.Messages.AddRange(req.Sent.Keys.Where(id => !now.ContainsKey(id))
                        .Select(id => new LanralinMessage(id, 0, null, LanralinMessageType.Terminate, null, null)));
                req.Sent = now;
                return result;
            }
        }

        /// <summary>Per security, the messages of today and the daysBack days before that name it.</summary>
        public LanralinSecurityMessageResult GetSecuritiesWithMessages(int userId, int daysBack)
        {
            lock (m_Lock)
            {
                var result = new LanralinSecurityMessageResult { SecuritysInfo = new Dictionary<string, LanralinSeurityMessage>() };
                DateTime from = DateTime.Today.AddDays(-Math.Max(daysBack, 0));
                foreach (var m in Messages(userId).Where(m => m.Published >= from))
                    foreach (string sec in List(m.RelatedItems))
                    {
                        LanralinSeurityMessage info;
                        if (!result.SecuritysInfo.TryGetValue(sec, out info))
                            result.SecuritysInfo[sec] = info = new LanralinSeurityMessage { Symbol = sec, MessageIds = new List<int>() };
                        info.MessageIds.Add(m.Id);
                        info.Count++;
                    }
                return result;
            }
        }

        #endregion

        #region Not called by the project's code

        public LanralinMessageSource AddSource(int userId, LanralinMessageType mtype, string caption, string url) { throw new NotSupportedException(); }
        public LanralinMessagesResult GetMessages(int userId, string sourcesIds, int daysBack, int topN, LanralinReadState read, string secsSymbols, string matchString, int bodyLength, int lastMessageId) { throw new NotSupportedException(); }
        public LanralinMessagesResult GetMessages2(int userId, string sourcesIds, int daysBack, int topN, int bodyLength) { throw new NotSupportedException(); }
        public bool MarkMessagesAsRead(int userId, string messagesIds, bool read) { throw new NotSupportedException(); }
        public string GetMessageBody(int userId, int messageId) { throw new NotSupportedException(); }
        public List<string> GetMessageSecurities(int userId, int messageId) { throw new NotSupportedException(); }

        #endregion
    }
}
