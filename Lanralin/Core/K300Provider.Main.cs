using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using FensaVio;
using Lanralin.Core.K300;
using TaltaVan.Spider;

namespace Lanralin.Core
{
    /// <summary>
    /// The exchange's real-time feed. In center mode the provider reads the feed itself (SpiderComm:
    /// a reader thread queues the records, the dequeue thread parses and handles them) and publishes
    /// its rows and trades to the hub tables "data", "trades" and "tradesotc"; a hub client (slave)
    /// gets them from those tables. Settings: the applicationSettings section
    /// Lanralin.Core.Properties.K300Provider of the program's .config; tables: K300Tables.ace, fields:
    /// K300Fields.ace, beside Lanralin.dll (and the dump files, unless DumpDir names another folder).
    /// </summary>
    public partial class K300Provider : ExternalProvider
    {
        internal const string AppConfigSectionName = "applicationSettings/Lanralin.Core.Properties.K300Provider";
        internal const string MessageTimeFormat = "dd/MM/yyyy HH:mm:ss";
        internal const string OTCTradesTableName = "tradesotc";
        const int MaxMessagesQueued = 100000;
        const uint m_cUnknownMessagesItem = 9999999;
        const string TablesFileName = "K300Tables.ace";
        const string FieldsFileName = "K300Fields.ace";

        ConcurrentDictionary<int, SecRow> m_SecDict = new ConcurrentDictionary<int, SecRow>();
        K300FieldsManager m_FieldsManager;
        ItemNames m_ItemNames;
        HubTablesManager m_HubTables;
        K300Trades m_K300Trades;
        K300OTCTrades m_K300OTCTrades;
        K300Dump m_DataDump;
        K300Dump m_TradesDump;
        K300Dump m_TradesOTCDump;
        SpiderComm m_Spider;
        LanralinServiceStatus m_SpiderStatus = new LanralinServiceStatus("k300", "spider", 1);
        bool m_IsCenterMode;
        int m_Delay;

        // feed processing
        ConcurrentQueue<SpiderRecord> m_MsgQ = new ConcurrentQueue<SpiderRecord>();
        AutoResetEvent m_QueueWakeEvent = new AutoResetEvent(false);
        Thread m_DequeueThread;
        readonly object m_HandleLock = new object();
        TAFeedState m_TAFeedState = TAFeedState.Created;
        DateTime m_LastMsgTaseTime = DateTime.MinValue;
        DateTime m_LastMsgDate = DateTime.MinValue;
        int m_LastReceivedSeq = -1;
        int m_StartRequest = -1;
        DateTime m_LastMoveBackTime = DateTime.MinValue;
        bool m_InReadFromFile;
        DateTime m_LastDumpTime = DateTime.Now;
        TLV_Announce m_CurrentAnnounce;

        // trade sequence (the day's security lists)
        TimeSpan m_TradeSequenceStart = TimeSpan.Zero;
        TimeSpan m_TradeSequenceEnd = new TimeSpan(23, 59, 59);
        Dictionary<string, TradeSequenceType> m_TradeSequenceSeccodes = new Dictionary<string, TradeSequenceType>();
        Dictionary<string, int> m_MaxItemsToRemove = new Dictionary<string, int>();

        // K300Tables.ace
        Dictionary<Tuple<MessagesType, int>, uint> m_MessagesSymbols = new Dictionary<Tuple<MessagesType, int>, uint>();
        Dictionary<string, Tuple<string, string>> m_TradingMethodItems = new Dictionary<string, Tuple<string, string>>();
        Dictionary<int, Tuple<string, string, string>> m_CurrencyItems = new Dictionary<int, Tuple<string, string, string>>();
        Dictionary<Tuple<int, int>, Tuple<ItemType, string>> m_SecTypes = new Dictionary<Tuple<int, int>, Tuple<ItemType, string>>();
        Dictionary<uint, DailyIndexesPage> m_DailyIndexes = new Dictionary<uint, DailyIndexesPage>();
        Dictionary<int, Tuple<string, string>> m_IndexesTA = new Dictionary<int, Tuple<string, string>>();
        Tuple<string, string> m_QueryIndexesTA = new Tuple<string, string>(null, null);
        HashSet<int> m_AlreadyReported = new HashSet<int>();

        /// <summary>
        /// Raised when the last record of a day's security list has come.
        /// </summary>
        public event EventHandler SecListReceived;

        /// <summary>
        /// Field ids are the FieldIdAttr of a TAFeedField member, or its name in lower case.
        /// </summary>
        static K300Provider()
        {
            foreach (System.Reflection.FieldInfo fi in typeof(TAFeedField).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var attr = fi.GetCustomAttributes(typeof(FieldIdAttr), false).FirstOrDefault() as FieldIdAttr;
                m_IdToEnumDict[attr != null ? attr.id : fi.Name.ToLower()] = (TAFeedField)fi.GetValue(null);
            }
        }

        public K300Provider()
        {
            m_K300Trades = new K300Trades(null, this);
            m_K300OTCTrades = new K300OTCTrades(null, this);
            m_HubTables = new HubTablesManager(this, HubTablesManager.DataTableName, HubTablesManager.TradesTableName, OTCTradesTableName);
        }

        public override string GetName()
        {
            return "k300";
        }

        internal int Delay
        {
            get { return m_Delay; }
        }

        internal K300Trades K300Trades
        {
            get { return m_K300Trades; }
        }

        public override HubTablesManager HubTables
        {
            get { return m_HubTables; }
        }

        static string Setting(string key, string def)
        {
            return FensaVio.Misc.GetAppConfigString(AppConfigSectionName, key, def);
        }

        public override bool Initialize(ICoreServer server)
        {
            base.Initialize(server);
            m_K300Trades = new K300Trades(server, this);
            m_K300OTCTrades = new K300OTCTrades(server, this);
            m_IsCenterMode = (CoreServer.HubMode & HubMode.Client) == 0;
            LanralinSystemStatus.AddServiceStatus(m_SpiderStatus);

            string dir = Path.GetDirectoryName(typeof(K300Provider).Assembly.Location);
            m_FieldsManager = new K300FieldsManager(Path.Combine(dir, FieldsFileName));
            m_FieldsManager.Initialize();
            LoadK300Tables(Path.Combine(dir, TablesFileName));
            m_ItemNames = new ItemNames();

            TimeSpan ts;
            if (TimeSpan.TryParse(Setting("TradeSequenceStart", ""), out ts))
                m_TradeSequenceStart = ts;
            if (TimeSpan.TryParse(Setting("TradeSequenceEnd", ""), out ts))
                m_TradeSequenceEnd = ts;
            SetMaxItemsToRemove(Setting("MaxItemsToRemove", ""));

            string dumpDir = Setting("DumpDir", "");
            if (String.IsNullOrEmpty(dumpDir))
                dumpDir = dir;
            m_DataDump = new K300Dump(Path.Combine(dumpDir, "k300data.dmp"), K300Dump.DumpType.DATA, server, this);
            m_TradesDump = new K300Dump(Path.Combine(dumpDir, "k300trades.dmp"), K300Dump.DumpType.TRADES_NEW, server, this);
            m_TradesOTCDump = new K300Dump(Path.Combine(dumpDir, "k300tradesotc.dmp"), K300Dump.DumpType.TRADES_OTC_NEW, server, this);

            if (!m_IsCenterMode)
            {
                m_HubTables.StartSlaveMode();
                Logger.WriteInfo("K300Provider initialized as a hub client");
                return true;
            }

            m_HubTables.SetupTables();
            LoadDumps();
            m_Delay = FensaVio.Misc.GetAppConfigInt(AppConfigSectionName, "Delay", 0);
            if (m_Delay > 0)
            {
                InitializeDelays(m_Delay);
            }

            m_Spider = new SpiderComm(Setting("TaseIPAndPort", "127.0.0.1:0"), Setting("TaseUser", ""), Setting("TasePassword", ""),
                FensaVio.Misc.GetAppConfigBool(AppConfigSectionName, "Compressed", false),
                Setting("TradingDays", "Sunday,Monday,Tuesday,Wednesday,Thursday"), Setting("TradingHours", "07:00-19:00"));
            m_Spider.OnSpiderMessage += m_Spider_OnSpiderMessage;
            m_Spider.OnSpiderFatalError += m_Spider_OnSpiderFatalError;
            m_Spider.OnSpiderBeforeConnect += m_Spider_OnSpiderBeforeConnect;
            m_Spider.OnSpiderResetStartMessage += m_Spider_OnSpiderResetStartMessage;
            // the reader and dequeue threads start once the core's databases are loaded (OnNotification)
            Logger.WriteInfo("K300Provider initialized: feed {0}, {1} items from the dump", Setting("TaseIPAndPort", ""), m_SecDict.Count);
            return true;
        }

        public override void Close()
        {
            if (m_Spider != null)
            {
                m_Spider.EndReceiverThread();
            }
            if (m_DequeueThread != null)
            {
                m_DequeueThread.Abort();
                m_DequeueThread = null;
            }
            if (m_IsCenterMode && m_DataDump != null)
            {
                SaveDumps();
            }
            base.Close();
        }

        #region sequence

        /// <summary>
        /// The sequence number of the last record read from the feed.
        /// </summary>
        public int SpiderSequenceNumber
        {
            get { return m_Spider == null ? m_LastReceivedSeq : m_Spider.SequenceNumber; }
        }

        /// <summary>
        /// Reads the feed again from the given sequence number: the reader reconnects asking for it.
        /// </summary>
        public void SetSpiderSequence(int seq)
        {
            Logger.WriteInfo("K300: reading the feed from message {0}", seq);
            m_StartRequest = seq;
            if (m_Spider != null)
            {
                m_Spider.ForceReconnect();
            }
        }

        private void m_Spider_OnSpiderBeforeConnect(SpiderComm s)
        {
            // a new connection goes on after the last record handled (a new day's from the start), unless
            // another start was asked for
            s.StartMessage = m_StartRequest >= 0 ? m_StartRequest : (m_LastMsgDate < DateTime.Today ? 0 : m_LastReceivedSeq + 1);
            m_StartRequest = -1;
        }

        private void m_Spider_OnSpiderResetStartMessage(SpiderComm s, int start)
        {
            // the feed is read again from its start: what comes is a new day's list
            Logger.WriteWarning("K300: the feed restarts from message {0}", start);
            m_LastReceivedSeq = -1;
            m_TAFeedState = TAFeedState.Unknown;
            m_SpiderStatus.SetStatus("Warning", "קריאה מחדש", "logon error - reading the feed again");
        }

        #endregion

        #region dequeue

        private void DoDequeue()
        {
            while (true)
            {
                m_QueueWakeEvent.WaitOne(1000);
                SpiderRecord sr;
                while (m_MsgQ.TryDequeue(out sr))
                {
                    HandleRecord(sr);
                    m_SpiderStatus.SetStatus("OK", "מקבל נתונים", "receiving the feed");
                }
                m_Spider.Resume();
                if ((DateTime.Now - m_LastDumpTime).TotalSeconds >= 60)
                {
                    SaveDumps();
                }
            }
        }

        /// <summary>
        /// Parses one record of the feed and hands it to its handler. A record whose sequence is not
        /// after the last one moves the sequence back for the day (see HandleSpiderMessage); a 95
        /// record sets the exchange's time, and its new date starts a new trading day.
        /// </summary>
        internal void HandleRecord(SpiderRecord sr)
        {
            lock (m_HandleLock)
            {
                DateTime time = sr.f_time != DateTime.MinValue ? sr.f_time : DateTime.Now;
                if (m_LastMsgDate != DateTime.MinValue && time.Date > m_LastMsgDate)
                {
                    Logger.WriteInfo("K300: new date {0} - waiting for the new day's lists", time.Date);
                    m_TAFeedState = TAFeedState.WaitingNewDate;
                    m_LastReceivedSeq = -1;
                }
                m_LastMsgDate = time.Date;
                if (m_LastReceivedSeq >= 0 && sr.f_seq <= m_LastReceivedSeq)
                {
                    Logger.WriteWarning("K300: sequence went back from {0} to {1}", m_LastReceivedSeq, sr.f_seq);
                    m_LastMoveBackTime = time;
                }
                m_LastReceivedSeq = sr.f_seq;

                string data = sr.f_data ?? "";
                string key = data.StartsWith("TLVANN") ? "TLVANN" : sr.f_type;
                SpiderMessageData md = new SpiderMessageData() { Type = key, Time = time, OriginalData = data };
                try
                {
                    byte[] buf = Encoding.ASCII.GetBytes(data);
                    md.Message = SpiderParser.Deserialize(key, buf, key == "TLVANN" ? key.Length : 0, buf.Length);
                    md.Message.SeqNumber = sr.f_seq;
                    md.SecurityId = GetSecurityId(key, md.Message);
                    if (md.Message is N95Message)
                    {
                        var n95 = (N95Message)md.Message;
                        m_LastMsgTaseTime = n95.Date.Date + n95.Time.TimeOfDay;
                    }
                    if (md.Message.GetType() == typeof(SpiderMessageBase))
                    {
                        md.Type = "?" + key; // no parser for it: kept as an unknown message
                    }
                    HandleSpiderMessage(md);
                }
                catch (Exception ex)
                {
                    AceLogger.WriteError("K300: failed to handle message {0} ({1}): {2}", sr.f_seq, data, ex.Message);
                    if (md.Message == null)
                    {
                        HandleUnknownMessage(data, time);
                    }
                }
            }
        }

        private void SetSecListReceived()
        {
            m_TAFeedState = TAFeedState.Active;
            OnSecListReceived();
        }

        /// <summary>
        /// Reads the records of a feed file (one message a line, as the feed sends them) and handles
        /// them in order, waiting speed milliseconds between them; the day's list is taken at any hour.
        /// </summary>
        public bool ReadFromFile(string fileName, int speed)
        {
            if (!File.Exists(fileName))
            {
                AceLogger.WriteError("K300.ReadFromFile: no file {0}", fileName);
                return false;
            }
            Logger.WriteInfo("K300: reading messages from {0}", fileName);
            int seq = 0;
            m_InReadFromFile = true;
            try
            {
                foreach (string line in File.ReadLines(fileName, Encoding.GetEncoding(28591)))
                {
                    if (line.Trim().Length < 2 || line.StartsWith("#"))
                        continue;
                    HandleRecord(new SpiderRecord(++seq, line.Substring(0, 2), line));
                    if (speed > 0)
                        Thread.Sleep(speed);
                }
            }
            finally
            {
                m_InReadFromFile = false;
            }
            Logger.WriteInfo("K300: read {0} messages from {1}", seq, fileName);
            return true;
        }

        #endregion

        #region updates

        /// <summary>
        /// Ends a row's update: its changes go to the hub's data table. A row being updated after the
        /// delay (a copy) goes to the delay queue instead, unless the update is an initialization.
        /// </summary>
        void EndUpdate(SecRow s, bool isInit = false)
        {
            if (m_Delay > 0 && !isInit)
            {
                AddDelayRecord(s.GetUpdateItem().ToString(), s);
                return;
            }
            byte[] upd = s.EndUpdate();
            if (upd != null && m_IsCenterMode)
            {
                m_HubTables.AddUpdate(upd, HubTablesManager.DataTableName);
            }
        }

        protected override void UpdateDelayRecord(DelayRecord dr)
        {
            lock (m_HandleLock)
            {
                var ti = dr.Values as K300TradeInfo;
                if (ti != null)
                {
                    (ti is K300OTCTradeInfo ? (K300TradesBase)m_K300OTCTrades : m_K300Trades).Add(dr.Symbol, ti, true);
                    return;
                }
                var copy = dr.Values as SecRow;
                uint code;
                if (copy == null || !uint.TryParse(dr.Symbol, out code))
                {
                    AceLogger.WriteError("K300: bad delayed record for {0}", dr.Symbol);
                    return;
                }
                SecRow live = GetOrCreateSecRow(code, true);
                live.ApplyUpdates(copy);
                EndUpdate(live, true);
            }
        }

        /// <summary>
        /// Tells the hub's clients to clear a row's data (a negative item in the data table).
        /// </summary>
        void SendClearData(uint code)
        {
            if (!m_IsCenterMode)
                return;
            var ms = new MemoryStream();
            new BinaryWriter(ms).Write(-(int)code);
            m_HubTables.AddUpdate(ms.ToArray(), HubTablesManager.DataTableName);
        }

        /// <summary>
        /// Sends an item's trade to the hub's trades table (the OTC table for an OTC trade).
        /// </summary>
        internal void AddUpdate(string itemid, K300TradeInfo ti)
        {
            if (!m_IsCenterMode)
                return;
            var ms = new MemoryStream();
            K300TradesBase.WriteTrade(new BinaryWriter(ms), itemid, ti);
            m_HubTables.AddUpdate(ms.ToArray(), ti is K300OTCTradeInfo ? OTCTradesTableName : HubTablesManager.TradesTableName);
        }

        public override HubDataTable GetHubDataTable(string name)
        {
            return m_HubTables.GetHubTable(name);
        }

        public override bool OnHubDataTable(HubDataTable table)
        {
            return m_HubTables.OnHubDataTable(table, true);
        }

        K300TradesBase GetTradesOfTable(string name)
        {
            if (name == HubTablesManager.TradesTableName)
                return m_K300Trades;
            if (name == OTCTradesTableName)
                return m_K300OTCTrades;
            return null;
        }

        public override MemoryStream GetDataMemory(string name)
        {
            var ms = new MemoryStream();
            if (name == HubTablesManager.DataTableName)
            {
                K300Dump.SaveToMemory(ms, m_SecDict);
                return ms;
            }
            var trades = GetTradesOfTable(name);
            if (trades == null)
                return base.GetDataMemory(name);
            trades.SaveToMemory(ms);
            return ms;
        }

        public override void SetFromMemory(string name, MemoryStream dataTableStream)
        {
            if (name == HubTablesManager.DataTableName)
            {
                m_SecDict = K300Dump.LoadFromMemory(dataTableStream);
                CoreServer.ClearProvidersCache();
                return;
            }
            var trades = GetTradesOfTable(name);
            if (trades == null)
            {
                base.SetFromMemory(name, dataTableStream);
                return;
            }
            trades.LoadFromMemory(dataTableStream);
        }

        /// <summary>
        /// Applies an update of a hub table: a row's changed fields (or, for a negative item, the
        /// clearing of its data), or a trade.
        /// </summary>
        public override void UpdateFromMemory(string tabname, byte[] bytes)
        {
            var r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            if (tabname == HubTablesManager.DataTableName)
            {
                int item = r.ReadInt32();
                SecRow row = GetOrCreateSecRow((uint)Math.Abs(item), true);
                if (item < 0)
                {
                    row.ClearData();
                    return;
                }
                int count = r.ReadByte();
                for (int i = 0; i < count; i++)
                {
                    TAFeedField ff = (TAFeedField)r.ReadByte();
                    row.SetValue(ff, SecRow.ReadObject(r), false);
                }
                return;
            }
            var trades = GetTradesOfTable(tabname);
            if (trades == null)
            {
                base.UpdateFromMemory(tabname, bytes);
                return;
            }
            string itemid;
            K300TradeInfo ti = trades.ReadTrade(r, true, out itemid);
            trades.Add(itemid, ti, false);
        }

        #endregion

        #region dumps

        /// <summary>
        /// Restores the rows and trades saved by an earlier run, and the sequence to read the feed
        /// from; without a valid data dump the next list starts the day anew.
        /// </summary>
        void LoadDumps()
        {
            int seq, counter;
            DateTime taseTime;
            var dict = m_DataDump.LoadFromFile(out seq, out taseTime, out counter) as ConcurrentDictionary<int, SecRow>;
            if (dict == null)
            {
                m_TAFeedState = TAFeedState.Unknown;
                return;
            }
            m_SecDict = dict;
            m_LastReceivedSeq = seq;
            m_LastMsgTaseTime = taseTime;
            m_LastMsgDate = m_DataDump.LastSave.Date;
            m_TAFeedState = seq >= 0 ? TAFeedState.Active : TAFeedState.Unknown;

            int tseq, tcounter;
            var trades = m_TradesDump.LoadFromFile(out tseq, out taseTime, out tcounter) as K300Trades;
            if (trades != null)
            {
                m_K300Trades = trades;
            }
            var otc = m_TradesOTCDump.LoadFromFile(out tseq, out taseTime, out tcounter) as K300OTCTrades;
            if (otc != null)
            {
                m_K300OTCTrades = otc;
            }
        }

        void SaveDumps()
        {
            m_LastDumpTime = DateTime.Now;
            int seq = m_LastReceivedSeq;
            m_DataDump.Save(seq, m_LastMsgTaseTime, m_HubTables.GetHubTable(HubTablesManager.DataTableName).LastUpdate, m_SecDict);
            m_TradesDump.Save(seq, m_LastMsgTaseTime, m_HubTables.GetHubTable(HubTablesManager.TradesTableName).LastUpdate, m_K300Trades);
            m_TradesOTCDump.Save(seq, m_LastMsgTaseTime, m_HubTables.GetHubTable(OTCTradesTableName).LastUpdate, m_K300OTCTrades);
        }

        #endregion

        #region tables

        /// <summary>
        /// K300Tables.ace: the rows of the message pages (Messages), of the trading methods'
        /// statistics (TradingMethods), of the currencies' rates (Currencies), the item types of the
        /// security types (SecTypes), the query of the exchange's indexes (IndexesTA) and the indexes
        /// read from the daily bulletin (DailyIndexes).
        /// </summary>
        void LoadK300Tables(string fileName)
        {
            XmlDocument doc = FensaVio.Misc.ReadFromFile(fileName, false);
            if (doc == null)
            {
                AceLogger.WriteError("K300Provider: cannot read {0}", fileName);
                return;
            }
            foreach (XmlElement e in doc.SelectNodes("TaseTables/Messages/*"))
            {
                MessagesType mt;
                uint symbol;
                int code;
                int.TryParse(e.GetAttribute("Code"), out code);
                if (Enum.TryParse(e.GetAttribute("Type"), out mt) && uint.TryParse(e.GetAttribute("Symbol"), out symbol))
                    m_MessagesSymbols[new Tuple<MessagesType, int>(mt, code)] = symbol;
                else
                    AceLogger.WriteError("K300 tables: bad message row {0}", e.OuterXml);
            }
            foreach (XmlElement e in doc.SelectNodes("TaseTables/TradingMethods/*"))
            {
                m_TradingMethodItems[e.GetAttribute("MarketID")] = new Tuple<string, string>(e.GetAttribute("Symbol"), e.GetAttribute("Name"));
            }
            foreach (XmlElement e in doc.SelectNodes("TaseTables/Currencies/*"))
            {
                int code;
                if (int.TryParse(e.GetAttribute("Code"), out code))
                    m_CurrencyItems[code] = new Tuple<string, string, string>(e.GetAttribute("Symbol"), e.GetAttribute("SecCode"), e.GetAttribute("Name"));
            }
            foreach (XmlElement e in doc.SelectNodes("TaseTables/SecTypes/*"))
            {
                int type, subType;
                ItemType it;
                if (int.TryParse(e.GetAttribute("Type"), out type) && int.TryParse(e.GetAttribute("SubType"), out subType) && Enum.TryParse(e.GetAttribute("ItemType"), out it))
                    m_SecTypes[new Tuple<int, int>(type, subType)] = new Tuple<ItemType, string>(it, e.GetAttribute("Name"));
                else
                    AceLogger.WriteError("K300 tables: bad security type row {0}", e.OuterXml);
            }
            var q = doc.SelectSingleNode("TaseTables/IndexesTA") as XmlElement;
            if (q != null)
            {
                m_QueryIndexesTA = new Tuple<string, string>(q.GetAttribute("Query"), q.GetAttribute("Db"));
            }
            LoadDailyIndexes(doc);
            Logger.WriteInfo("K300 tables loaded from {0}: {1} message pages, {2} trading methods, {3} currencies, {4} security types",
                fileName, m_MessagesSymbols.Count, m_TradingMethodItems.Count, m_CurrencyItems.Count, m_SecTypes.Count);
        }

        /// <summary>
        /// The exchange's indexes by index number: the query's rows give the number, the item's symbol
        /// and its name (the first three columns).
        /// </summary>
        void LoadTaseIndexesFromDb(string query, string db)
        {
            if (String.IsNullOrEmpty(query))
                return;
            string err;
            DataTable t = CoreServer.LanralinDayQuery(query, out err);
            if (!String.IsNullOrEmpty(err) || t == null)
            {
                AceLogger.WriteError("K300: cannot load the exchange's indexes from {0}: {1}", db, err);
                return;
            }
            var indexes = new Dictionary<int, Tuple<string, string>>();
            foreach (DataRow r in t.Rows)
            {
                int code;
                if (int.TryParse(Convert.ToString(r[0]), out code))
                    indexes[code] = new Tuple<string, string>(Convert.ToString(r[1]), Convert.ToString(r[2]));
            }
            m_IndexesTA = indexes;
            Logger.WriteInfo("K300: {0} exchange indexes loaded from {1}", indexes.Count, db);
        }

        #endregion
    }
}
