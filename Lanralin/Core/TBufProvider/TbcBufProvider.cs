/*
 * Exposes a buffer-backed data source to the core server and hands storage, the buffer file,
 * trades and hub tables to a TBufManager built with this provider. Initialize takes one of two
 * paths by hub mode: a slave restores its last saved image from files, while a master starts the
 * manager from the configuration file and sets up delays. The item add and remove callbacks run on
 * worker tasks that update the concurrent item map and raise a flag. OnIdle later turns that flag
 * into one item-list notification. The snapshot, memory-stream and config methods move the data
 * and trades tables in and out, keyed by numeric security codes held as strings.
 */
using Lanralin;
using Lanralin.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Solvelin.CSL;

namespace Lanralin.Core.TBufProvider
{
    /// <summary>
    /// Derived classes only pass their configuration file name to the constructor and supply
    /// GetName; all other behaviour is shared here.
    /// </summary>
    public abstract class TbcBufProvider : Lanralin.Core.ExternalProvider
    {
        /// <summary>
        /// Created in the constructor with this provider passed in, so it exists before Initialize
        /// and before any call that reads hub tables.
        /// </summary>
        internal TBufManager m_Manager;

        /// <summary>
        /// Cleared only when the master start fails; Initialize still returns true in that case, so
        /// the provider stays registered but is marked disabled.
        /// </summary>
        public bool Enabled { get; private set; } = true;
        string m_ConfigFileName;
        /// <summary>
        /// Known items, keyed by the security code written as a decimal string. Entries are written
        /// from tasks started by OnItemAdded and OnItemRemove as well as from callers' threads.
        /// </summary>
        ConcurrentDictionary<string, ItemInfo> m_Items = new ConcurrentDictionary<string, ItemInfo>();
        /// <summary>
        /// Set by every item-list change and cleared by OnIdle, so any number of changes between
        /// idle calls produce a single itemlistChanged notification.
        /// </summary>
        bool m_NeedRebuildHier = false;

        public TbcBufProvider(string fileName) : base()
        {
            m_Manager = new TBufManager(this);
            m_ConfigFileName = fileName;
        }
        public override HubTablesManager HubTables
        {
            get
            {
                return m_Manager.HubTables;
            }
        }
        public override bool Initialize(ICoreServer server)
        {
            base.Initialize(server);
            // Slave mode never reads the configuration file: it restores the saved image and
            // trades, and only a successful load seeds the hub tables with the saved time and
            // counters. Slave initialization reports success either way.
            if ((CoreServer.HubMode & HubMode._Slave) != 0)  // SLAVE MODE
            {
                m_Manager.StartSlave();
                if (m_Manager.LoadFromFile())
                {
                    Logger.WriteInfo("TBcBufProvider - loaded data & trades from files {0} & {1}. start pos = {2}", 
                        m_Manager.GetImageFileName(), m_Manager.GetTradesFileName(), m_Manager.m_BufFile.CurrPos);

                    InitializeHubTables(m_Manager.m_DataImageTime, m_Manager.m_DataImageCounter, m_Manager.m_TradesImageCounter);
                }
                else
                {
                    Logger.WriteInfo("TBcBufProvider - cant load data and/or trades from files {0} & {1}. start new (pos = {2})",
                        m_Manager.GetImageFileName(), m_Manager.GetTradesFileName(), m_Manager.m_BufFile.CurrPos);
                }
                return true;
            }
            // MASTER MODE
            if (!m_Manager.Start(m_ConfigFileName))
            {
                // Master start failure disables the provider but still returns true, so server
                // start-up goes on without it.
                AceLogger.WriteError("Failed to initialize {0} - this provider is ignored", GetName());
                this.Enabled = false;
                return true;
            }
            // The delay interval comes from the DelayIntl user setting; a missing or non-numeric
            // value becomes 0 before it reaches InitializeDelays.
            var f = "userSettings/Lanralin.Core.Properties.Settings";
            var s = FensaVio.Misc.GetAppConfigString(f, "DelayIntl", "");
            int iDelayInterval;
            if (!Int32.TryParse(s, out iDelayInterval))
            {
                iDelayInterval = 0;
            }
            InitializeDelays(iDelayInterval);
            Logger.WriteInfo("TbcBufProvider initialized OK");
            return true;
        }

        /// <summary>
        /// Seeds each hub table the manager lists with a start time and an update counter: data and
        /// trades get their own saved counters, and every other table gets -1.
        /// </summary>
        internal void InitializeHubTables(DateTime time, int counter_data, int counter_trades)
        {
            List<string> names = new List<string>(m_Manager.HubTables.Tables);
            foreach (string name in names)
            {
                int counter;
                if (name == "data")
                    counter = counter_data;
                else if (name == "trades")
                    counter = counter_trades;
                else
                    counter = -1;   // undefined
                base.InitializeHubTable(name, time, counter);
            }
        }

        /// <summary>
        /// State is saved to file before the manager is ended, and the base close runs last.
        /// </summary>
        public override void Close()
        {
            m_Manager.SaveToFile();
            m_Manager.End();
            base.Close();
        }

        public override object GetTrades(string itemid)
        {
            return m_Manager.GetTrades(itemid);
        }

        public override object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
                return CoreResult.InvalidParameters;

            var fs = f.Symbol;

            // Only one leading underscore is stripped, so _maxvalue2sec and maxvalue2sec resolve
            // to the same branch.
            if (fs != null && fs.StartsWith("_", StringComparison.Ordinal))
                fs = fs.Remove(0, 1);

            // This internal field returns the whole trade object for the item instead of a single
            // value.
            if (fs == "trades_internal_")
            {
                return GetTrades(item.Symbol);
            }
            // These three aggregate fields are computed from trades, with the context symbol as
            // the channel when a context is given; the item symbol is passed as text, not parsed.
            if (fs == "sumjumbovalue2sec" ||
                    fs == "maxvalue2sec" ||
                    fs == "registered_trades"
                    )
            {
                string channel = null;
                if (context != null)
                    channel = context.Symbol;
                return GetTradesData(item.Symbol, fs, channel);
            }

            // Every other field needs a numeric item symbol: "1234" is looked up as security code
            // 1234, while "ABC" gives NotFound.
            int seccode = 0;
            if (!Int32.TryParse(item.Symbol, out seccode))
                return CoreResult.NotFound;
            return m_Manager.GetData(seccode, fs);
        }
        public override bool SetData(string value, string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
                return false;

            // Unlike GetData, the field symbol is used without stripping an underscore, and it
            // must be a field the manager knows, or false is returned.
            var fs = f.Symbol;
            FieldInfo fieldInfo = m_Manager.getFieldInfoInternal(fs);
            if (fieldInfo == null)
                return false;
            int seccode = 0;
            if (!Int32.TryParse(item.Symbol, out seccode))
                return false;
            // The text is converted to the field's declared type, except that the PRX_NULL marker
            // stores null instead.
            var v = ConvertToType(value, fieldInfo.DataType);
            if (value != null && value == Constants.PRX_NULL)
                v = null;
            m_Manager.SetData(seccode, fs, v);
            return true;
        }
        public override bool RemoveItem(Item item)
        {
            // A null item clears the whole item map and the manager's data table.
            if (item == null)
            {
                m_Items.Clear();
                m_Manager.ClearDataTable();
                return true;
            }
            ItemInfo removed;
            // The map entry is removed before the symbol is parsed, so a non-numeric symbol leaves
            // the map but returns false. True needs both the map removal and the manager removal
            // to succeed.
            var r = m_Items.TryRemove(item.Symbol, out removed);
            int seccode = 0;
            if (!Int32.TryParse(item.Symbol, out seccode))
                return false;
            return m_Manager.RemoveItem(seccode) && r;
        }
        /// <summary>
        /// The user id is not used; every caller gets the same list of items.
        /// </summary>
        public override ItemInfoList GetAllItems(string userId)
        {
            return new ItemInfoList(m_Items.Values);
        }

        public override ItemInfo GetItemInfo(string userId, string symbol)
        {
            ItemInfo ii;
            if (m_Items.TryGetValue(symbol, out ii))
                return ii;
            return null;
        }

        public override FieldInfoList GetAllFields(string userId)
        {
            FieldInfoList list = new FieldInfoList();

            // A fresh list of the manager's field descriptions is built on each call.
            foreach(var fieldInfo in m_Manager.TBufFields.Values)
            {
                list.Add(fieldInfo);
            }

            return list;
        }

        public override object GetFieldInfo(string userId, Field f)
        {
            FieldInfo fi;
            // The symbol is matched exactly, with no underscore stripping as in GetData; unknown
            // symbols give NotFound.
            if (m_Manager.TBufFields.TryGetValue(f.Symbol, out fi))
                return fi;
            return CoreResult.NotFound;
        }
        public override void OnNotification(string msg)
        {
            // Either database notification re-reads the name and type of every known item; all
            // other messages are ignored.
            if(msg == CoreResult.lanralinDbNotify.ToString("main")
                || msg == CoreResult.dbPrefetchNotify.ToString())
            {
                ResetItemsInfo();
            }
        }
        void ResetItemsInfo()
        {
            // Keys are copied first, so the loop walks a fixed set while UpdateItemInfo overwrites
            // entries.
            List<string> list = new List<string>(m_Items.Keys);
            foreach(string s in list)
            {
                UpdateItemInfo(s);
            }
        }
        protected override void UpdateDelayRecord(DelayRecord dr)
        {
            // Only a TBufFile.TBuf session is handed back to the buffer file as a delayed record;
            // any other value is logged and dropped.
            TBufFile.TBuf session = dr.Values as TBufFile.TBuf;
            if(session == null)
            {
                AceLogger.WriteError("TbcBufProvider {0} - BAD delayed record! for item {1}", GetName(), dr.Symbol);
                return;
            }
            m_Manager.m_BufFile.AddDelayedRecord(session);
        }

        internal void OnItemAdded(int seccode)
        {
            // AddItem runs on a task, so the caller does not wait for the database lookups in
            // CreateItemInfo.
            Task.Factory.StartNew(() =>
            {
                AddItem(seccode);
            });
        }

        void AddItem(int seccode)
        {
            string symbol = seccode.ToString();
            ItemInfo ii = CreateItemInfo(symbol);
            // TryAdd keeps an existing entry for the same symbol, but the list is still marked as
            // changed.
            m_Items.TryAdd(symbol, ii);
            OnItemsListChanged();
        }
        void UpdateItemInfo(string symbol)
        {
            ItemInfo ii = CreateItemInfo(symbol);
            // Indexer assignment inserts or replaces, unlike TryAdd in AddItem.
            m_Items[symbol] = ii;
        }
        ItemInfo CreateItemInfo(string symbol)
        {
            // Name and type come from the core server's aocdb fields. A name that is not a string
            // becomes null, and a type that cannot be converted to an integer falls back to
            // ItemType.None.
            string name = CoreServer.GetData("", symbol, "name@@aocdb", null) as string;
            ItemType itemType = ItemType.None;
            object it = CoreServer.GetData("", symbol, "db_type@@aocdb", null);
            try
            {
                itemType = (ItemType)Convert.ToInt32(it);
            }
            catch
            {
                itemType = ItemType.None;
            }
            return new ItemInfo(symbol, name, itemType);
        }

        internal void OnItemRemove(int seccode)
        {
            // This calls the private RemoveItem(int), not the public RemoveItem(Item), so only the
            // item map changes and the manager's data is left as it is.
            Task.Factory.StartNew(() =>
            {
                RemoveItem(seccode);
            });
        }

        void RemoveItem(int seccode)
        {
            var symbol = seccode.ToString();
            ItemInfo removed;
            // A symbol missing from the map is logged and does not mark the list as changed.
            if (!m_Items.TryRemove(symbol, out removed))
            {
                Logger.WriteWarning("TbcBufProvider.{0} remove item {1} - item not found", GetName(), seccode);
                return;
            }
            OnItemsListChanged();
        }

        internal void OnFileReset(bool newday)
        {
            // Only a new day is acted on. When there are items, a daily snapshot is saved before
            // the manager's new-day handling runs. The list is then marked as changed so that
            // OnIdle notifies listeners.
            if (!newday)
                return;
            Logger.WriteInfo("TbcBufProvider.{0} NEW DAY reset", GetName());
            if( m_Items.Count != 0)
                DailySnapshotSave(); // save snapshot for archive;
            m_Manager.OnNewDay();

            OnItemsListChanged();
        }

        internal void OnIdle()
        {
            if(m_NeedRebuildHier)
            {
                // The flag is cleared before notifying, so a change flagged during the
                // notification is kept for the next idle call.
                m_NeedRebuildHier = false;
                Logger.WriteInfo("TbcBufProvider: items changed (currently {0} items), rbuilding hierarchy", m_Items.Count);
                CoreServer.NotifyListeners(this, CoreResult.itemlistChangedNotify.ToString());
            }
        }
        void OnItemsListChanged()
        {
            m_NeedRebuildHier = true;
        }

        public override HubDataTable GetHubDataTable(string name)
        {
            return m_Manager.HubTables.GetHubTable(name);
        }

        public override bool OnHubDataTable(HubDataTable table)
        {
            if (table == null)
                return false;
            // The hub tables manager must accept the table first. Only then are the image counter
            // and time recorded, and these are the same fields a slave Initialize uses to seed hub
            // tables.
            if (!m_Manager.HubTables.OnHubDataTable(table, true))
                return false;
            if(table.Name == "data")
            {
                m_Manager.m_DataImageCounter = table.ImageUpdateCounter;
                m_Manager.m_DataImageTime = table.ImageTime;
            }
            else
            if(table.Name == "trades")
            {
                m_Manager.m_TradesImageCounter = table.ImageUpdateCounter;
                m_Manager.m_TradesImageTime = table.ImageTime;
            }
            return true;
        }

        public override void SetFromMemory(string name, MemoryStream dataTableStream)
        {
            // Data and trades are loaded by the manager, and any other table name goes to the base
            // provider.
            if (name == "data")
            {
                m_Manager.LoadFromMemory(dataTableStream);
            }
            else if (name == "trades")
            {
                m_Manager.LoadTradesFromMemory(dataTableStream);
            }
            else
                base.SetFromMemory(name, dataTableStream);
        }

        public override void UpdateFromMemory(string tabname, byte[] bytes)
        {
            // Bytes are wrapped in a stream and routed like SetFromMemory, but to the manager's
            // update methods.
            if(tabname == "data")
            {
                MemoryStream ms = new MemoryStream(bytes);
                m_Manager.UpdateFromMemory(ms);
            }
            else if (tabname == "trades")
            {
                MemoryStream ms = new MemoryStream(bytes);
                m_Manager.UpdateTradesFromMemory(ms);
            }
            else
                base.UpdateFromMemory(tabname, bytes);
        }

        public override MemoryStream GetDataMemory(string name)
        {
            // A serialization failure is logged and gives null rather than a partial stream.
            if (name == "data")
            {
                MemoryStream s = new MemoryStream();
                try
                {
                    m_Manager.SaveToMemory(s);
                }
                catch (Exception e)
                {
                    AceLogger.WriteError("TbcBufProvider.GetDataMemory for {0} failed {1}", name, e.Message);
                    return null;
                }
                Logger.WriteInfo("TbcBufProvider.GetDataMemory for {0} items = {1} bytes", m_Items.Count, s.Length);
                return s;
            }
            else if (name == "trades")
            {
                MemoryStream s = new MemoryStream();
                try
                {
                    m_Manager.SaveTradesToMemory(s);
                }
                catch (Exception e)
                {
                    AceLogger.WriteError("TbcBufProvider.GetDataMemory for {0} failed {1}", name, e.Message);
                    return null;
                }
                Logger.WriteInfo("TbcBufProvider.GetDataMemory for trades = {0} bytes", s.Length);
                return s;
            }
            else
                return base.GetDataMemory(name);
        }

        public override void SetConfig(XElement config)
        {
            // Both parts are parsed before either is applied. A missing BvkTable or Time element
            // is logged and installs an empty table or a default time conversion.
            var bvktable = GetBvkTable(config);
            var ct = GetConvertTime(config);
            Logger.WriteVerbose("SetConfig({0}): setting {1} bvk values. time delta={2} dst={3}", GetName(), bvktable.BvkCount, ct.DeltaHours, ct.UseTimezoneDaylight);
            m_Manager.m_BvkTable = bvktable;
            m_Manager.m_BufFile.CSLConvertTime = ct;
        }
        TBufManager.BvkTable GetBvkTable(XElement config)
        {
            var bvk = new TBufManager.BvkTable();
            var tt = config.Element("BvkTable");
            if( tt == null)
            {
                AceLogger.WriteError("SetConfig({0}): no BvkTable element", GetName());
                return bvk;
            }
            foreach (var v in tt.Elements("Row"))
            {
                int seccode;
                // A row whose Seccode is not an integer, or whose Bvk does not parse as BrValKind,
                // is logged and skipped.
                if (!Int32.TryParse(v.Attribute("Seccode").Value, out seccode))
                {
                    AceLogger.WriteError("SetConfig({0}): bad row seccode for {1}", GetName(), v.ToString());
                    continue;
                }
                BrValKind kind;
                if (!Enum.TryParse(v.Attribute("Bvk").Value, out kind))
                {
                    AceLogger.WriteError("SetConfig({0}): bad row bvk for {1}", GetName(), v.ToString());
                    continue;
                }
                double mult = 1.0;
                string smul = null;
                var m = v.Attribute("Multiplier");
                if (m != null)
                    smul = m.Value;
                // TryParse leaves mult at 0 on failure, so it is reset here: a missing, empty or
                // non-numeric Multiplier such as "abc" becomes 1.0.
                if (String.IsNullOrEmpty(smul) || !double.TryParse(smul, out mult))
                    mult = 1.0;

                bvk.AddSymbol(seccode, kind, v.Attribute("Field").Value, mult);
            }
            return bvk;
        }
        ConvertTime GetConvertTime(XElement config)
        {
            var e = config.Element("Time");
            if(e == null)
            {
                AceLogger.WriteError("SetConfig({0}): no Time element", GetName());
                return new ConvertTime();
            }

            int delta_hours;
            // With ?., a missing attribute passes null, and TryParse just fails. DeltaHours then
            // defaults to 0 and DST to true, so <Time DeltaHours="x"/> gives 0 hours with daylight
            // saving used.
            if (!Int32.TryParse(e.Attribute("DeltaHours")?.Value, out delta_hours))
                delta_hours = 0;
            bool dst;
            if (!Boolean.TryParse(e.Attribute("DST")?.Value, out dst))
                dst = true;
            return new ConvertTime()
            {
                DeltaHours = delta_hours,
                UseTimezoneDaylight = dst
            };
        }
        public override XElement GetConfig4Init(string xname)
        {
            // The BvkTable and Time elements are written in the form that SetConfig reads. Each
            // bvk entry maps a security code to field names with a kind and a multiplier.
            XElement init = base.GetConfig4Init(xname);

            XElement bvktable = new XElement("BvkTable");
            foreach(var s in m_Manager.m_BvkTable)
            {
                int seccode = s.Key;
                var dic = s.Value;
                foreach (var fn in dic.Keys)
                {
                    XElement row = new XElement("Row");
                    row.SetAttributeValue("Seccode", seccode);
                    row.SetAttributeValue("Bvk", dic[fn].Bvk);
                    row.SetAttributeValue("Field", fn);
                    double mult = dic[fn].Mult;
                    // A Multiplier attribute is written only for values other than 0 and 1;
                    // SetConfig reads a missing one as 1.0.
                    if(mult != 0.0 && mult != 1.0)
                        row.SetAttributeValue("Multiplier", mult);

                    bvktable.Add(row);
                }
            }

            init.Add(bvktable);

            var time = new XElement("Time");
            time.SetAttributeValue("DeltaHours", m_Manager.m_BufFile.CSLConvertTime.DeltaHours);
            time.SetAttributeValue("DST", m_Manager.m_BufFile.CSLConvertTime.UseTimezoneDaylight);
            init.Add(time);

            return init;
        }
        public override bool GetSnapshotForSave(out SnapshotData data, out SnapshotTrades trades, out DateTime date)
        {
            // Date stays MinValue when no item has trades.
            data = new SnapshotData();
            trades = new SnapshotTrades();
            date = DateTime.MinValue;

            foreach(string s in m_Items.Keys)
            {
                var dall = new Dictionary<string, object>();
                // The data entry is added before the key is checked, so a non-integer key still
                // appears with an empty dictionary.
                data.Add(s, dall);
                int seccode = 0;
                if(!Int32.TryParse(s, out seccode))
                {
                    AceLogger.WriteError("{0}.GetSnapshotForSave - bad item {1} - ignored.",  GetName(), s);
                    continue;
                }
                // build data
                foreach (string f in m_Manager.m_BvkTable.GetFields(seccode))
                {
                    dall.Add(f, m_Manager.GetData(seccode, f));
                }

                // build trades
                var ctrades = m_Manager.GetTrades(s) as Trades;
                if (ctrades != null)
                {
                    var list = ctrades.GetTradesList();
                    if (list.Count != 0)
                    {
                        var trs = new Trades(ctrades.CoreItem, list);
                        list = trs.GetTradesList();
                        // The date comes from the last trade in the rebuilt list. Before 04:00
                        // that trade counts toward the previous day, so 02:30 on the 10th gives
                        // the 9th and 15:00 gives the 10th. The latest such day over all items
                        // becomes the snapshot date.
                        DateTime d = list[list.Count - 1].Time;
                        if (d.Hour < 4)
                            d = d.Date.AddDays(-1);
                        else
                            d = d.Date;
                        if (d > date)
                            date = d;

                        List<SnapshotTradeInfo> all = new List<SnapshotTradeInfo>();
                        foreach (var t in list)
                        {
                            all.Add(ConvertToSnapshotTrade(t));
                        }
                        trades[s] = all;
                    }
                }

            }

            return true;
        }
        public override DateTime GetDateForSnapshot()
        {
            // Latest updatetime over items with numeric keys; values that are not DateTime are
            // ignored, and MinValue is returned when none qualify.
            DateTime m = DateTime.MinValue;
            foreach (string s in m_Items.Keys)
            {
                int seccode = 0;
                if (Int32.TryParse(s, out seccode))
                {
                    object updt = m_Manager.GetData(seccode, "updatetime");
                    if (updt is DateTime)
                    {
                        DateTime dt = (DateTime)updt;
                        if (dt > m)
                            m = dt;
                    }
                }
            }

            return m;
        }

        public override bool LoadFromSnapshot(SnapshotData data, SnapshotTrades trades, DateTime date, string version)
        {
            // needs slave only:
            if ((CoreServer.HubMode & HubMode._Master) != 0)
            {
                // Master mode returns false at once; only slaves load snapshots.
                Logger.WriteWarning("{0}.LoadFromSnapshot called - not implemented in server mode", GetName());
                return false;
            }
            Version v = new Version(version);
            // The version must equal m_SnapVersion exactly, so a different minor or build number
            // is also rejected.
            if (v != m_SnapVersion)
            {
                AceLogger.WriteError("{0}.LoadFromSnapshot - unsupported db version {1} (expect {2})", GetName(), version, m_SnapVersion.ToString(2));
                return false;
            }
            Logger.WriteVerbose("{0}.LoadFromSnapshot - start loading data", GetName());
            // first data:
            foreach (var s in data.Keys)
            {
                int seccode = 0;
                if (!Int32.TryParse(s, out seccode))
                {
                    AceLogger.WriteError("{0}.LoadFromSnapshot() - data item {1} not integer", GetName(), s);
                    continue;
                }
                var dall = data[s];
                foreach (var ds in dall.Keys)
                {
                    // Data values are written field by field over what is already held; items and
                    // fields absent from the snapshot are not cleared.
                    m_Manager.SetData(seccode, ds, dall[ds]);
                }
            }
            // then trades:
            Logger.WriteVerbose("{0}.LoadFromSnapshot - start loading trades", GetName());
            // Trades, unlike data, are cleared first and then rebuilt per item. Each trade is
            // linked to its owning Trades before it is added.
            m_Manager.ClearTrades();
            foreach(var s in trades.Keys)
            {
                var item = new Item(s);
                var trs = trades[s];
                Trades alltrades = new Trades(item);
                foreach(var t in trs)
                {
                    var atrade = ConvertToTradeInfo(t, item);
                    atrade.SetOwner(alltrades);
                    alltrades.AddInternal(atrade);
                }
                m_Manager.SetTrades(item, alltrades);
            }

            Logger.WriteVerbose("{0}.LoadFromSnapshot - end", GetName());
            return true;
        }

        public string CachedMemoryString()
        {
            // Reports the data-table count and the bvk-table count, e.g. 200 and 15 print "200 *
            // 15", followed by current and total trade counts.
            return string.Format($"{GetName()}: Data Cache = {m_Manager.m_BufFile.DataTable.Count} * {m_Manager.m_BvkTable.Count}" +
                $"   Trades Cache = {m_Manager.TradesCount} ({m_Manager.TradesTotalCount})");
        }

        public int BufPosition
        {
            get
            {
                return m_Manager.m_BufFile.CurrPos;
            }
            set
            {
                // Values below 0 or above BufLength are ignored, but BufLength itself is accepted:
                // with size 1000, 1000 is set and 1001 is not.
                if (value < 0 || value > BufLength)
                    return;
                m_Manager.m_BufFile.CurrPos = value;
            }
        }
        public int BufLength
        {
            get
            {
                return m_Manager.m_BufFile.BufferSize;
            }
        }

        public override XmlElement GetStatus(string userId, XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("BufProvider." + GetName());
            // Without a core server, only the empty root element is returned.
            if (CoreServer == null)
                return root;

            if ((CoreServer.HubMode & HubMode._Slave) != 0)
            {
                root.SetAttribute("Mode", "Slave");
                Dictionary<string, int> upds = m_Manager.HubTables.LastUpdates;
                // Joining the dictionary gives key/value pairs in the form "[name, count]"
                // separated by " , ".
                root.SetAttribute("LastUpdate", String.Join(" , ", upds));

            }
            else
            {
                TBufFile the_file = m_Manager.m_BufFile;
                root.SetAttribute("Mode", the_file.Mode.ToString());
                int the_size = the_file.BufferSize;
                // Position is reported as CurrPos minus BufferSize, so CurrPos 1500 with size 1000
                // shows 500.
                int cpos = the_file.CurrPos - the_size;
                root.SetAttribute("Size", the_size.ToString());
                root.SetAttribute("Position", cpos.ToString());
            }
            var data_element = doc.CreateElement("Data");
            data_element.SetAttribute("Items", m_Items.Count.ToString());
            // The items count and the data-table count are reported separately and can differ.
            data_element.SetAttribute("DataTableCount", m_Manager.m_BufFile.DataTable.Count.ToString());
            root.AppendChild(data_element);

            var trades_element = doc.CreateElement("Trades");
            trades_element.SetAttribute("Count", m_Manager.TradesCount.ToString());
            trades_element.SetAttribute("Total", m_Manager.TradesTotalCount.ToString());

            root.AppendChild(trades_element);

            return root;
        }
    }
}
