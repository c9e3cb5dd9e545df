/*
 * Exposes the securities held in m_SecDict, keyed by integer security code, to the core server. It
 * builds message groups from message, announcement or report-list fields, resolves item names and
 * item types, and lists all items and fields. Item names and types are looked up first through
 * CoreServer's db-backed fields and then from values stored in the SecRow. GetSnapshotForSave and
 * LoadFromSnapshot convert rows and trade lists to and from the generic snapshot shapes. Other
 * members append manual breaking messages, report status as XML, and load daily index pages whose
 * lines become rate updates, with each row write bracketed by StartUpdate and EndUpdate.
 */
namespace Lanralin.Core
{
    #region Using Directives

        using System;
        using System.Data;
        using System.Xml;
        using System.Text;
        using System.Threading;
        using System.Threading.Tasks;
        using System.Collections.Generic;
        using System.Collections.Concurrent;
        using Lanralin;

        using FensaVio;
        using Lanralin.Core.K300;
    #endregion

    public partial class K300Provider : ExternalProvider
    {
        #region GetMsgGroup

        /// <summary>
        /// Uses the first present of Messages, Announce and MayaReportsList as the message source.
        /// Returns NotFound for a non-numeric id, an unknown security or an empty source, and
        /// InternalError when none of the three fields exist. Links come from the report list or
        /// from MayaReportNumbers, and times come from MessagesTimes. Each of these must have
        /// exactly one entry per message, or the whole group is NotFound, because items are paired
        /// by index.
        /// </summary>
        private object GetMsgGroup(string itemid)
        {
            UInt32 seccode = 0;
            // Parsing as UInt32 rejects text and negative ids before the dictionary lookup.
            if (!UInt32.TryParse(itemid, out seccode))
            {
                return CoreResult.NotFound;
            }
            K300.SecRow sr = null;
            string[] msgsArray = null;
            string[] linksArray = null;
            string[] timesArray = null;
            if (!m_SecDict.TryGetValue((int)seccode, out sr))
            {
                return CoreResult.NotFound;
            }

            if (sr.Exist(K300.TAFeedField.Messages))
            {
                var msgs = sr.GetValue(K300.TAFeedField.Messages) as string;
                if (String.IsNullOrEmpty(msgs))
                {
                    return CoreResult.NotFound;
                }
                var msgsSeparators = new string[] { System.Environment.NewLine };
                // StringSplitOptions.None keeps empty entries so positions stay aligned with the
                // links and times fields, which are split the same way. For example "a", NewLine,
                // NewLine, "b" gives three entries. Text ending in NewLine yields a trailing empty
                // entry, and because AddBreakingMessage appends one line to every parallel field,
                // the counts still match.
                msgsArray = msgs.Split(msgsSeparators, StringSplitOptions.None);
            }
            else if (sr.Exist(K300.TAFeedField.Announce))
            {
                // Announce holds a ready string array rather than one NewLine-joined string.
                msgsArray = sr.GetValue(K300.TAFeedField.Announce) as string[];
                if (msgsArray == null || msgsArray.Length == 0)
                {
                    return CoreResult.NotFound;
                }
            }
            else if (sr.Exist(K300.TAFeedField.MayaReportsList)) // maya is an omni channel
            {
                var reportsList = sr.GetValue(K300.TAFeedField.MayaReportsList) as K300.MayaReportList;
                if (reportsList == null || reportsList.Count == 0)
                {
                    return CoreResult.NotFound;
                }

                // Report i fills cells 3i, 3i+1 and 3i+2, so two reports give six entries.
                // linksArray is set here, which makes the MayaReportNumbers block below skip.
                msgsArray = new string[reportsList.Count * 3]; // every report is split into 3 cells (caption, full message, codes list)
                linksArray = new string[reportsList.Count * 3];
                var idx = 0;
                // The enumeration runs under a lock on the list instance, so code locking the same
                // instance cannot change it during the loop.
                lock (reportsList)
                {
                    foreach (var r in reportsList)
                    {
                        // First cell: a fixed prefix plus the caption, linked to the report.
                        msgsArray[idx * 3] = "כותרת: מאיה: " + r.Caption;
                        linksArray[idx * 3] = r.Link;

                        // Second cell: a fixed prefix followed by the raw link value, also linked
                        // to the report.
                        msgsArray[idx * 3 + 1] = "ההודעה המלאה: " + r.Link;
                        linksArray[idx * 3 + 1] = r.Link;

                        // Third cell: the codes in bracketed 8-character groups; its empty link
                        // makes GetMayaLink return null.
                        msgsArray[idx * 3 + 2] = GetFormattedCodesList(r.CodesList);
                        linksArray[idx * 3 + 2] = string.Empty;
                        idx++;
                    }
                }
            }

            // Reached only when none of the three source fields exists on the row.
            if (msgsArray == null)
            {
                return CoreResult.InternalError;
            }

            // Links are read from MayaReportNumbers only for the Messages and Announce sources;
            // the report-list source already built its links.
            if (linksArray == null && sr.Exist(TAFeedField.MayaReportNumbers))
            {
                var links = sr.GetValue(TAFeedField.MayaReportNumbers) as string;
                if (String.IsNullOrEmpty(links))
                {
                    return CoreResult.NotFound;
                }

                var msgsSeparators = new string[] { System.Environment.NewLine };
                linksArray = links.Split(msgsSeparators, StringSplitOptions.None);
                // Links and messages are matched by position, so any difference in count rejects
                // the group.
                if (linksArray == null || linksArray.Length != msgsArray.Length)
                {
                    return CoreResult.NotFound;
                }
            }

            // Times apply to every source; for report lists the times field must hold three
            // entries per report to pass the length check.
            if (sr.Exist(K300.TAFeedField.MessagesTimes))
            {
                var times = sr.GetValue(K300.TAFeedField.MessagesTimes) as string;
                if (String.IsNullOrEmpty(times))
                {
                    return CoreResult.NotFound;
                }
                var msgsSeparators = new string[] { System.Environment.NewLine };
                timesArray = times.Split(msgsSeparators, StringSplitOptions.None);
                if (timesArray == null || timesArray.Length != msgsArray.Length)
                {
                    return CoreResult.NotFound;
                }
            }

            // One item per message. Link is set through GetMayaLink only when links exist. Time is
            // set only when the text parses, otherwise it keeps its default.
            var msggrpItems = new MsgGroupItem[msgsArray.Length];
            for (int idx = 0; idx < msgsArray.Length; idx++)
            {
                var mgi = new MsgGroupItem();
                mgi.Msg = msgsArray[idx];
                if (linksArray != null)
                {
                    mgi.Link = GetMayaLink(linksArray[idx]);
                }
                if (timesArray != null)
                {
                    DateTime msgTime;

                    if (DateTimeParser.TryParseExact(timesArray[idx], out msgTime))
                    {
                        mgi.Time = msgTime;
                    }
                }
                msggrpItems[idx] = mgi;
            }

            return new MsgGroup(itemid, msggrpItems);
        }

        /// <summary>
        /// Wraps each consecutive 8-character run in brackets, with the last run possibly shorter.
        /// For example "1234567890" gives "[12345678][90]", and an empty string gives "".
        /// </summary>
        private string GetFormattedCodesList(string codesList)
        {
            string formattedCodes = "";
            for (int pos = 0; pos < codesList.Length; pos += 8)
            {
                int len = 8;
                if (len > (codesList.Length - pos))
                {
                    len = codesList.Length - pos;
                }
                formattedCodes += "[" + codesList.Substring(pos, len) + "]";
            }

            return formattedCodes;
        }

        /// <summary>
        /// Returns null for an empty value or "0". A value starting with 'h' is returned unchanged
        /// as a full address. Anything else is treated as a report number and appended to a fixed
        /// base address, so "123" becomes that base followed by 123.
        /// </summary>
        private string GetMayaLink(string s)
        {
            if (string.IsNullOrEmpty(s) || (s == "0"))
            {
                return null;
            }
            if (s[0] == 'h')
            {
                // backward compatiblity
                return s;
            }
            return @"http://maya.tase.co.il/reports/details/" + s;
        }

        #endregion

        /// <summary>
        /// Only plain feed fields are described: unknown fields, calculated fields and fields with
        /// a Source are all reported as NotFound.
        /// </summary>
        public override object GetFieldInfo(string userId, Field f)
        {
            var kf = m_FieldsManager.GetField(f.Symbol);
            if (kf == null || kf.Calculated || !String.IsNullOrEmpty(kf.Source))
            {
                return CoreResult.NotFound;
            }
            return kf;
        }

        public override FieldInfoList GetAllFields(string userId)
        {
            return m_FieldsManager.GetFields();
        }

        public override ItemInfo GetItemInfo(string userId, string symbol)
        {
            int seccode = 0;
            if (!Int32.TryParse(symbol, out seccode))
            {
                return null;
            }

            var sr = GetSecRow(seccode);

            if (sr == null)
            {
                return null;
            }

            string name = m_ItemNames.GetName(symbol);
            if (string.IsNullOrEmpty(name))
            {
                name = this.CoreServer.GetData(userId, symbol, "name@@aocdb", null) as string;
                if ((String.IsNullOrEmpty(name)) || (CoreResult.IsCoreError(name)))
                {
                    name = sr.GetValue(TAFeedField.name) as string;
                }

                if ((String.IsNullOrEmpty(name)))
                {
                    name = sr.GetValue(TAFeedField.NameHeb) as string;
                }

                if ((String.IsNullOrEmpty(name)))
                {
                    name = symbol; // default
                }
            }

            return new ItemInfo(symbol, name, GetItemType(sr, seccode));
        }

        /// <summary>
        /// Returns null rather than throwing when the code is not in m_SecDict.
        /// </summary>
        internal K300.SecRow GetSecRow(int seccode)
        {
            K300.SecRow sr = null;

            if (!m_SecDict.TryGetValue(seccode, out sr))
            {
                return null;
            }

            return sr;
        }

        internal ItemType GetItemType(int seccode)
        {
            var sr = GetSecRow(seccode);
            return GetItemType(sr, seccode);
        }

        internal ItemType GetItemType(K300.SecRow sr, int seccode)
        {
            var it = default(ItemType);

            // fast return - try get from db
            object o = this.CoreServer.GetData("", seccode.ToString(), "db_type@@aocdb", null);
            // Convert.ToInt32 throws on a non-numeric value, and the catch resets to the default
            // so the row-based fallback still runs. A null result converts to 0, which also falls
            // through when 0 is the default.
            try
            {
                if (!(o is CoreError))
                {
                    it = (ItemType)Convert.ToInt32(o);
                }
            }
            catch
            {
                it = default(ItemType);
            }
            if (it != default(ItemType))
            {
                return it;
            }

            if (sr == null)
            {
                return default(ItemType);
            }

            object isrObj = sr.GetValue(K300.TAFeedField.CodeBankIsr);
            // Any value other than null and NotAvailable marks the security as forex, and this is
            // checked before Type and SubType.
            if ((isrObj != null) && (isrObj != CoreResult.NotAvailable))
            {
                // fast return for forex
                return ItemType.Forex;
            }

            object typeObj = sr.GetValue(K300.TAFeedField.Type);
            int type = 0;
            if ((typeObj == null) || (!Int32.TryParse(typeObj.ToString(), out type)))
            {
                return default(ItemType);
            }

            var subTypeObj = sr.GetValue(K300.TAFeedField.SubType);
            int subType = 0;
            if ((subTypeObj == null) || (!Int32.TryParse(subTypeObj.ToString(), out subType)))
            {
                return default(ItemType);
            }

            return GetItemType(type, subType);
        }

        /// <summary>
        /// CoreServer's mapping wins whenever it returns something other than Unknown. Only then is
        /// m_SecTypes consulted. Tuple equality compares values, so a newly built (type, subtype)
        /// key finds the stored entry, and a missing pair gives Unknown.
        /// </summary>
        internal ItemType GetItemType(int type, int subtype)
        {
            ItemType it = ItemType.Unknown;
            it = this.CoreServer.GetItemType(type, subtype);
            if (it != ItemType.Unknown)
            {
                return it;
            }
            var st = new Tuple<int, int>(type, subtype);
            Tuple<ItemType, String> st2 = null;
            if (!m_SecTypes.TryGetValue(st, out st2))
            {
                return ItemType.Unknown;
            }
            else
            {
                return st2.Item1;
            }
        }

        /// <summary>
        /// Builds ItemInfo from each dictionary key as a decimal string; rows for which GetItemInfo
        /// returns null are left out.
        /// </summary>
        public override ItemInfoList GetAllItems(string userId)
        {
            ItemInfoList l = new ItemInfoList();
            foreach (var seccode in m_SecDict.Keys)
            {
                ItemInfo ii = GetItemInfo(userId, seccode.ToString());
                if (ii != null)
                {
                    l.Add(ii);
                }
            }
            return l;
        }




        #region IsSecClosed

        private static Dictionary<string, Lanralin.Core.K300.TAFeedField> m_IdToEnumDict = new Dictionary<string, Lanralin.Core.K300.TAFeedField>();

        #endregion

        #region ReverseTables

        /// <summary>
        /// Holds a type name, a set of codes and a HasFirst flag. The HashSet stores each code
        /// once, however often it is added.
        /// </summary>
        internal class TradeSequenceType
        {
            public string Type;

            public HashSet<UInt32> Codes = new HashSet<UInt32>();

            public bool HasFirst;

            public TradeSequenceType(string type)
            {
                this.Type = type;
            }
        }

        /// <summary>
        /// One index to extract from a daily page: its security code, the line pattern carrying its
        /// value, and optional After and Before markers that bound where the pattern is tested.
        /// </summary>
        private class DailyIndex
        {
            public UInt32 Code;
            public string Regex;
            public string After;
            public string Before;
        }

        /// <summary>
        /// A page security code, the header pattern that must appear with today's date, and the
        /// indexes to read from that page. LoadDailyIndexes fills it and stores it in
        /// m_DailyIndexes under Code.
        /// </summary>
        private class DailyIndexesPage
        {
            public UInt32 Code;
            public string Header;
            public List<DailyIndex> Indexes = new List<DailyIndex>();
        }

        #region TrendRateVsBook

        /// <summary>
        /// Each trend character maps to a distinct code from 1 to 9, so the map can be inverted
        /// one-to-one into the reverse table below.
        /// </summary>
        private static Dictionary<char, byte> m_TrendRateVsBookTrans = new Dictionary<char, byte>()
        {
            {'B', 1}, {'b', 2}, {'k', 3}, {'A', 4}, {'a', 5}, {'m', 6}, {'U', 7}, {'D', 8}, {'N', 9}
        };

        private static ConcurrentDictionary<byte, char> m_ReverseTrendVsBookTrans = new ConcurrentDictionary<byte, char>();

        #endregion

        #region TrendRateTrans

        /// <summary>
        /// Three characters mapped to distinct codes 0 to 2, so this map can also be inverted
        /// one-to-one.
        /// </summary>
        private static Dictionary<char, byte> m_TrendRateTrans = new Dictionary<char, byte>()
        {
            {'^', 0}, {'v', 1}, {'-', 2}
        };

        private static ConcurrentDictionary<byte, char> m_ReverseTrendRateTrans = new ConcurrentDictionary<byte, char>();

        #endregion

        #region TrendBookTrans

        /// <summary>
        /// Each character maps to a distinct code from 1 to 8, so the map is invertible.
        /// </summary>
        private static Dictionary<char, byte> m_TrendBookTrans = new Dictionary<char, byte>()
        {
            {'D', 1}, {'U', 2}, {'C', 3}, {'E', 4}, {'B', 5}, {'b', 6}, {'A', 7}, {'a', 8}
        };

        private static ConcurrentDictionary<byte, char> m_ReverseTrendBookTrans = new ConcurrentDictionary<byte, char>();

        #endregion

        #endregion ReverseTables

        #region Enums

        /// <summary>
        /// These numeric values are paired with an int in the tuple keys of m_MessagesSymbols, for
        /// example (BreakingNews, 0).
        /// </summary>
        private enum MessagesType
        {
            ImportantMessage = 0,
            BreakingNews = 1,
            Announce = 2,
            MayaReports = 3,
        }

        public enum TAFeedState
        {
            Created = 0,
            ReceivingSecList = 1,
            Active = 2,
            WaitingNewDate = 3,
            TimeSyncronizing = 4,
            Unknown = 5,
        }

        #endregion

        #region OnNotification

        /// <summary>
        /// Only the dbPrefetchNotify message is acted on. The work runs on a task so the caller is
        /// not blocked. A failed index reload is logged and swallowed, so center mode still starts.
        /// In center mode the spider receiver and the dequeue thread are started only while
        /// m_DequeueThread is still null, so later notifications just reload the indexes.
        /// </summary>
        public override void OnNotification(string msg)
        {
            if (msg == CoreResult.dbPrefetchNotify.ToString())
            {
                Logger.WriteVerbose("K300Provider notified on main db update - reloading tase indexes from db");
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        LoadTaseIndexesFromDb(m_QueryIndexesTA.Item1, m_QueryIndexesTA.Item2);
                    }
                    catch (Exception ex)
                    {
                        AceLogger.WriteException(ex, "K300Provider Failed to load Tase Indexes from DB");
                    }

                    // In slave mode the notification only reloads the indexes.
                    if (!m_IsCenterMode)
                        return;
                    // don't run in center mode twice
                    if (m_DequeueThread != null)
                        return;
                    
                    // spider after db load
                    m_Spider.BeginReceiverThread();

                    // start process thread
                    m_DequeueThread = new Thread(new ThreadStart(DoDequeue));
                    m_DequeueThread.Name = "K300 Dequeue Thread";
                    m_DequeueThread.Start();
                    m_SpiderStatus.SetStatus("Unknown", "מתחיל לקרוא", "starting spider receive");
                });
            }
        }

        #endregion

        public DateTime LastMsgTaseTime => m_LastMsgTaseTime;

        #region Snapshot

        /// <summary>
        /// Stores each row's fields under the decimal security code, with field names lowercased.
        /// Each item's trades are converted through ConvertToSnapshotTrade, and the date comes from
        /// GetDateForSnapshot. The method returns true on every path.
        /// </summary>
        public override bool GetSnapshotForSave(out ExternalProvider.SnapshotData data, out ExternalProvider.SnapshotTrades trades, out DateTime date)
        {
            // m_SecDict
            data = new ExternalProvider.SnapshotData();
            foreach (int seccode in m_SecDict.Keys)
            {
                K300.SecRow sr = null;
                // A key seen during enumeration can be gone by the time it is looked up; such a
                // row is logged and skipped.
                if (!m_SecDict.TryGetValue(seccode, out sr))
                {
                    Logger.WriteWarning("K300 GetSnapshotForSave - item {0} removed from SecDict !?", seccode);
                    continue;
                }
                string key = seccode.ToString();
                var allData = sr.GetAllData();

                var itemData = new Dictionary<string, object>();
                foreach (var field in allData.Keys)
                {
                    // Enum names are lowercased, so UpdateTime is stored as updatetime;
                    // LoadFromSnapshot maps these names back through GetTAFeedField.
                    string fieldName = field.ToString().FastToLower();
                    itemData[fieldName] = allData[field];
                }

                data[key] = itemData;
            }

            // traders
            trades = new ExternalProvider.SnapshotTrades();
            List<string> allKeys = m_K300Trades.GetAllItems();
            foreach (string key in allKeys)
            {
                Trades tt = m_K300Trades.GetTrades(key) as Trades;
                if (tt != null)
                {
                    // The trades are rewrapped with the item's current ItemInfo, looked up with an
                    // empty user id, before conversion.
                    tt = new Trades(GetItemInfo("", key), tt.GetTradesList());
                    var trList = tt.GetTradesList();
                    var snapList = new List<ExternalProvider.SnapshotTradeInfo>();
                    foreach (CoreBaseTradeInfo ti in trList)
                    {
                        snapList.Add(ConvertToSnapshotTrade(ti));
                    }
                    trades[key] = snapList;
                }
            }

            // date
            date = GetDateForSnapshot();

            return true;
        }

        /// <summary>
        /// Returns the UpdateTime of row 9999012 when that row exists, otherwise DateTime.MinValue.
        /// </summary>
        public override DateTime GetDateForSnapshot()
        {
            var sr = FindSecRow(9999012, false);
            if (sr != null)
            {
                return (DateTime)sr.GetValue(TAFeedField.UpdateTime);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Adds the K300 message number in Extra1 on top of the base conversion; for other trade
        /// kinds Extra1 is null.
        /// </summary>
        protected override ExternalProvider.SnapshotTradeInfo ConvertToSnapshotTrade(CoreBaseTradeInfo ti)
        {
            // SnapshotTradeInfo
            var sti = base.ConvertToSnapshotTrade(ti);

            // K300TradeInfo
            K300TradeInfo kti = ti as K300TradeInfo;
            if(kti != null)
            {
                sti.Extra1 = kti.MessageNum;
            }
            else
            {
                sti.Extra1 = null;
            }

            return sti;
        }

        /// <summary>
        /// A missing or non-numeric Extra1 gives message number 0. A Special value of "J" or "B"
        /// sets the corresponding boolean argument, and any other value leaves both false.
        /// </summary>
        protected override CoreBaseTradeInfo ConvertToTradeInfo(ExternalProvider.SnapshotTradeInfo sti, Item item)
        {
            // Extra1 we non-null only for k300
            if(sti.Extra1 == null || !int.TryParse(sti.Extra1.ToString(), out int msgNum))
            {
                msgNum = 0;
            }

            // simple contructor has no flags - ok here
            return new K300TradeInfo(null, msgNum, -1, sti.Time, sti.Rate, sti.Volume, sti.Value, sti.Trades, sti.Special == "J", sti.Special == "B", sti.TradeStage, sti.Bid, sti.Ask);
        }

        /// <summary>
        /// Refuses to load when HubMode includes the Hub flag. The version must equal m_SnapVersion
        /// exactly; Version equality compares every component, so "1.0" and "1.0.0" differ because
        /// the missing build part is -1. Existing rows and all trades are cleared before loading,
        /// so the snapshot replaces the current state rather than merging into it.
        /// </summary>
        public override bool LoadFromSnapshot(ExternalProvider.SnapshotData data, ExternalProvider.SnapshotTrades trades, DateTime date, string version)
        {
             if((this.CoreServer.HubMode & HubMode.Hub) != 0)
            {
                Logger.WriteWarning("k300.LoadFromSnapshot called - not implemented in server mode");
                return false;
            }

            // data "version"
            Version v = new Version(version);
            if (v != m_SnapVersion)
            {
                AceLogger.WriteError("k300.LoadFromSnapshot - unsupported db version {0} (expect {1})", version, m_SnapVersion.ToString(2));
                return false;
            }

            // data
            Logger.WriteVerbose("k300.LoadFromSnapshot - start loading data");
            m_SecDict.Clear();
            foreach (string key in data.Keys)
            {
                int seccode;
                // Keys that are not integers are logged and skipped, and the remaining items still
                // load.
                if (!int.TryParse(key, out seccode))
                {
                    AceLogger.WriteError("K300Provider.LoadFromSnapshot() - data item {0} not integer", key);
                    continue;
                }
                var itemData = data[key];

                K300.SecRow sr = GetOrCreateSecRow((UInt32)seccode, false);
                foreach (string fieldName in itemData.Keys)
                {
                    // Each stored name is mapped back to its feed field and written into the
                    // recreated row.
                    K300.TAFeedField field = GetTAFeedField(fieldName);
                    sr.SetValue(field, itemData[fieldName], true);
                }
            }

            // trades
            Logger.WriteVerbose("k300.LoadFromSnapshot - start loading trades");
            this.K300Trades.ClearAllTrades();
            foreach (string key in trades.Keys)
            {
                Item item = new Item(key);
                var snapTradesList = trades[key];
                Trades tt = new Trades(item);
                foreach(var snapTi in snapTradesList)
                {
                    // Every trade gets tt as its owner before it is added, and the finished list
                    // is then registered for the item.
                    var ti = ConvertToTradeInfo(snapTi, item);
                    ti.SetOwner(tt);
                    tt.AddInternal(ti);
                }
                this.K300Trades.SetTrades(item, tt);
            }

            Lanralin.Logger.WriteVerbose("k300.LoadFromSnapshot - end");
            return true;
        }

        /// <summary>
        /// Writes to the security mapped to (BreakingNews, 0) in m_MessagesSymbols and returns
        /// silently if none is configured. It appends exactly one line to each of Messages,
        /// MessagesTimes, MessagesCompanyNumbers and MayaReportNumbers, keeping the four
        /// NewLine-separated fields equal in length so GetMsgGroup can pair them by index. All
        /// writes happen between StartUpdate and EndUpdate.
        /// </summary>
        public void AddBreakingMessage(string message, string link = null)
        {
            Logger.WriteInfo("K300: Adding Manual Breaking Message for {0}", message);
            UInt32 seccode;
            var tupleKey = new Tuple<MessagesType, int>(MessagesType.BreakingNews, 0);
            if (!m_MessagesSymbols.TryGetValue(tupleKey, out seccode))
            {
                return;
            }

            var sr = GetOrCreateSecRow(seccode, false);
            sr.StartUpdate(seccode);
            string data = sr.GetValue(TAFeedField.Messages) as string;
            if (data == null)
            {
                data = String.Empty;
            }
            StringBuilder sb = new StringBuilder(data);
            sb.AppendLine(message);
            sr.SetValue(TAFeedField.Messages, sb.ToString(), false);


            data = sr.GetValue(TAFeedField.MessagesTimes) as string;
            if (data == null)
            {
                data = String.Empty;
            }
            sb = new StringBuilder(data);
            // Local time formatted with MessageTimeFormat; GetMsgGroup later parses it with
            // DateTimeParser.TryParseExact and leaves Time unset if that fails.
            var time = DateTime.Now.ToString(MessageTimeFormat);
            sb.AppendLine(time);
            sr.SetValue(TAFeedField.MessagesTimes, sb.ToString(), false);

            data = sr.GetValue(TAFeedField.MessagesCompanyNumbers) as string;
            if (data == null)
            {
                data = string.Empty;
            }
            sb = new StringBuilder(data);
            // An empty line is appended only to keep this field's line count aligned with the
            // messages.
            sb.AppendLine(string.Empty);
            sr.SetValue(TAFeedField.MessagesCompanyNumbers, sb.ToString(), false);

            data = sr.GetValue(TAFeedField.MayaReportNumbers) as string;
            if (data == null)
            {
                data = String.Empty;
            }
            sb = new StringBuilder(data);
            // With no link an empty line is written, which GetMayaLink turns into a null link.
            sb.AppendLine(link ?? string.Empty);
            sr.SetValue(TAFeedField.MayaReportNumbers, sb.ToString(), false);

            EndUpdate(sr, false);
        }

        #endregion Snapshot

        #region CachedMemoryString

        /// <summary>
        /// The delay-queue size is appended only when m_Delay is positive.
        /// </summary>
        public string CachedMemoryString()
        {
            string s = String.Format("K300: Secs Cache = {0}  Trades Cache = {1} ({2}) OTC Trades Cache = {3} ({4})",
                    m_SecDict.Count, m_K300Trades.Count, m_K300Trades.TotalCount, m_K300OTCTrades.Count, m_K300OTCTrades.TotalCount);
            if (m_Delay > 0)
            {
                s += $" Delay {m_DelayQueue.Records.Count}";
            }
            return s;
        }

        #endregion

        #region GetStatus

        /// <summary>
        /// Builds an element named after the provider. Slave mode reports the hub tables' last
        /// updates joined by " , ". Master mode reports the spider's connection state, IP, the
        /// configured user name and the sequence number. A Data child holds item and field counts,
        /// and Trades and TradesOTC children are added only when their collections exist.
        /// </summary>
        public override XmlElement GetStatus(string userId, XmlDocument doc)
        {
            XmlElement el = doc.CreateElement(GetName());
            if (!m_IsCenterMode)
            {
                el.SetAttribute("Mode", "Slave");
                var updates = m_HubTables.LastUpdates;
                el.SetAttribute("LastUpdate", String.Join(" , ", updates));
            }
            else
            {
                el.SetAttribute("Mode", "Master");
                el.SetAttribute("Connected", m_Spider.Connected.ToString());
                el.SetAttribute("IP", m_Spider.ConnectedIP);
                el.SetAttribute("UserName", FensaVio.Misc.GetAppConfigString(AppConfigSectionName, "TaseUser", ""));
                el.SetAttribute("Sequence", m_Spider.SequenceNumber.ToString());
            }

            XmlElement xeK300Data = doc.CreateElement("Data");
            if (m_SecDict != null)
            {
                xeK300Data.SetAttribute("Items", m_SecDict.Count.ToString());
            }
            xeK300Data.SetAttribute("Fields", m_FieldsManager.Count.ToString());
            // The Unhandled attribute is written only when the unknown-messages row exists and has
            // at least one non-empty line.
            var sr = FindSecRow(m_cUnknownMessagesItem, false);
            if (sr != null)
            {
                var data = sr.GetValue(TAFeedField.UnknownMessages) as String;
                var unhCount = 0;
                if (data != null)
                {
                    var msgsSeparators = new string[] { System.Environment.NewLine };
                    // RemoveEmptyEntries keeps a trailing NewLine from being counted, so "x",
                    // NewLine, "y", NewLine gives 2.
                    unhCount = data.Split(msgsSeparators, StringSplitOptions.RemoveEmptyEntries).Length;
                }
                if (unhCount > 0)
                {
                    xeK300Data.SetAttribute("Unhandled", unhCount.ToString());
                }
            }
            el.AppendChild(xeK300Data);

            // trades
            if (m_K300Trades != null)
            {
                XmlElement xeTrades = doc.CreateElement("Trades");
                xeTrades.SetAttribute("Count", m_K300Trades.Count.ToString());
                xeTrades.SetAttribute("Total", m_K300Trades.TotalCount.ToString());
                el.AppendChild(xeTrades);
            }

            //trades otc
            if (m_K300OTCTrades != null)
            {
                XmlElement xeK300OtcTrades = doc.CreateElement("TradesOTC");
                xeK300OtcTrades.SetAttribute("Count", m_K300OTCTrades.Count.ToString());
                xeK300OtcTrades.SetAttribute("Total", m_K300OTCTrades.TotalCount.ToString());
                el.AppendChild(xeK300OtcTrades);
            }

            return el;
        }

        #endregion

        #region DailyIndexes

        /// <summary>
        /// Each child element of TaseTables/DailyIndexes is a page that needs a numeric Page
        /// attribute and a non-empty Header. Each child of a page needs a numeric Symbol and a
        /// non-empty Regex, while After and Before are optional and read as empty when absent.
        /// Invalid pages or entries are logged and skipped, and a page with no valid entries is
        /// still stored.
        /// </summary>
        private void LoadDailyIndexes(XmlDocument doc)
        {
            var root = "TaseTables/DailyIndexes";
            var xeRoot = doc.SelectSingleNode(root) as XmlElement;
            if (xeRoot != null)
            {
                foreach (XmlNode xn in xeRoot.ChildNodes)
                {
                    var xe = xn as XmlElement;
                    if (xe != null)
                    {
                        var name = xe.Name;
                        string page = xe.GetAttribute("Page");
                        UInt32 pageCode;
                        if (String.IsNullOrEmpty(page) || !UInt32.TryParse(page, out pageCode))
                        {
                            AceLogger.WriteError("LoadK300Tables: DailyIndexes: page is not defined in {0} for {1}", root, name);
                            continue;
                        }
                        var header = xe.GetAttribute("Header");
                        if (String.IsNullOrEmpty(header))
                        {
                            AceLogger.WriteError("LoadK300Tables: DailyIndexes: header regex is not defined for {0} {1}", name, page);
                            continue;
                        }
                        DailyIndexesPage p = new DailyIndexesPage() { Code = pageCode, Header = header };
                        foreach (XmlNode xi in xn.ChildNodes)
                        {
                            var xe2 = xi as XmlElement;
                            if (xe2 != null)
                            {
                                var symbol = xe2.GetAttribute("Symbol");
                                if (String.IsNullOrEmpty(symbol))
                                {
                                    AceLogger.WriteError("LoadK300Tables: DailyIndexes: Symbol is not defined in {0}/{1}/{2} ", root, name, xe2.Name);
                                    continue;
                                }
                                var regex = xe2.GetAttribute("Regex");
                                if (String.IsNullOrEmpty(regex))
                                {
                                    AceLogger.WriteError("LoadK300Tables: DailyIndexes: Regex is not defined for {0} in {1}/{2}/{3} ", symbol, root, name, xe2.Name);
                                    continue;
                                }

                                var after = xe2.GetAttribute("After");
                                var before = xe2.GetAttribute("Before");

                                UInt32 seccode = 0;
                                if (!UInt32.TryParse(symbol, out seccode))
                                {
                                    AceLogger.WriteError("LoadK300Tables: {0} - invalid symbol:{1}", root, symbol);
                                    continue;
                                }
                                p.Indexes.Add(new DailyIndex() { Code = seccode, Regex = regex, After = after, Before = before });
                            }
                        }
                        // The indexer overwrites, so when two pages share a Page code the later
                        // one wins.
                        m_DailyIndexes[pageCode] = p;
                        Logger.WriteVerbose("LoadK300Tables: loaded {0} indexes for page {1}", p.Indexes.Count, pageCode);
                    }
                }
            }
            else
            {
                Logger.WriteWarning("LoadK300Tables: {0} is not defined", root);
            }
        }

        /// <summary>
        /// Runs only for a security code that has a configured page, and only if some line matches
        /// the page header combined with today's date. Each index then scans the lines in order. A
        /// Before marker ends its scan, and an After marker enables testing from the next line.
        /// When no Before is set, every line is tested. Scanning continues after a hit, so each
        /// matching line produces an update and adds to count.
        /// </summary>
        private void UpdateDailyIndexes(uint seccode, string[] msgsArray)
        {
            DailyIndexesPage page;
            if (!m_DailyIndexes.TryGetValue(seccode, out page))
            {
                return;
            }
            string header = page.Header;
            var now = DateTime.Now;
            // Today's date is formatted as two-digit day, month and year in the invariant culture
            // and combined with the header through rx, so a page carrying another day's date does
            // not pass.
            string headerRegex = header + (rx)@"%T" / now.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture);
            bool found = false;
            foreach (string s in msgsArray)
            {
                if (s != null && s == (rx)headerRegex)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                return;
            }

            Logger.WriteVerbose("k300 UpdateDailyIndexes({0}) - FOUND regex={1} starting update", seccode, headerRegex);
            int count = 0;

            foreach (var item in page.Indexes)
            {
                UInt32 code = item.Code;
                string regex = item.Regex;
                string after = item.After;
                string before = item.Before;
                bool checkregex = false;
                foreach (string s in msgsArray)
                {
                    if (s != null)
                    {
                        if (String.IsNullOrEmpty(before) == false)
                        {
                            if (s == (rx)before)
                            {
                                break;
                            }
                        }
                        if (String.IsNullOrEmpty(after) == false)
                        {
                            if (s == (rx)after)
                            {
                                checkregex = true;
                                continue;
                            }
                        }
                        if (String.IsNullOrEmpty(before) == true || checkregex == true)
                        {
                            if (s != (rx)regex)
                            {
                                continue;
                            }
                            // The value captured in rx.D1 must be non-empty and parse as a double,
                            // otherwise the line is logged and skipped.
                            string match = rx.D1;
                            double rate;
                            if (String.IsNullOrEmpty(match) || !double.TryParse(match, out rate))
                            {
                                Logger.WriteWarning("k300 UpdateDailyIndexes({0}) - bad matched val {1} for index {2} in line {3}", seccode, match, code, s);
                                continue;
                            }
                            Logger.WriteVerbose("k300 UpdateDailyIndexes - Index {0} RATE {1}", code, rate);
                            UpdateDailyIndex(now, code, rate);
                            count++;
                        }
                    }
                }
            }
            Logger.WriteInfo("k300 UpdateDailyIndexes({0}) - updated {1} indexes", seccode, count);
        }

        /// <summary>
        /// The first update on a new day moves the previous Final into Base, provided Final is
        /// available and UpdateTime is from an earlier day or missing. For example, with Final 100
        /// from yesterday and rate 101, Base becomes 100 and Final and Last become 101. A second
        /// update the same day to 102 leaves Base at 100.
        /// </summary>
        private void UpdateDailyIndex(DateTime now, UInt32 code, double rate) // assume match is valid
        {
            var sr = GetOrCreateSecRow(code, false);
            sr.StartUpdate(code);
            object oFinal = sr.GetValue(TAFeedField.Final);
            object oTime = sr.GetValue(TAFeedField.UpdateTime);
            DateTime dt = DateTime.MinValue;
            if ((oTime is DateTime))
            {
                dt = ((DateTime)oTime).Date;
            }
            if (oFinal != CoreResult.NotAvailable && dt < now.Date)
            {
                sr.SetValue(TAFeedField.Base, oFinal, false);
            }
            sr.SetValue(TAFeedField.Final, rate, false);
            sr.SetValue(TAFeedField.Last, rate, false);
            sr.SetValue(TAFeedField.UpdateTime, now, false);
            this.EndUpdate(sr, false);
        }

        #endregion
    }
}
