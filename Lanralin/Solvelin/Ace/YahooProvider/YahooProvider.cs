/*
 * Serves market data from the Yahoo feed to the core server. Initialize loads a chain tree of
 * known items and a field list from XML files, then creates the YahooFetcher, which receives this
 * provider. GetData does not fetch anything itself: it records requested symbols in an active list
 * with a last-request time. SetData stores fetched values in an in-memory table that GetData then
 * reads. Symbols not defined in the files are tracked as unknown, good or bad, and users can add
 * private items, which are saved to a per-user file and shown as a private chain under the root
 * chain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using Lanralin;
using Lanralin.Core;
using FensaVio;

using System.Xml.Linq;

namespace Solvelin.Ace.YahooProvider
{
    /// <summary>
    /// Holds all provider state in memory; the concurrent dictionaries and the locked collections
    /// are shared by request threads and by the fetcher's callbacks (SetData, SetGoodItem,
    /// SetBadItem).
    /// </summary>
    public class YahooProvider : ILanralinDataProvider, ICoreNotify, ILanralinUserDataProvider
    {
        /// <summary>
        /// Static, and set by Initialize; SetGoodItem calls ClearProvidersCache on it, so it must
        /// not run before Initialize.
        /// </summary>
        public static ICoreServer CoreServer;

        /// <summary>
        /// Disabled and Uninitialized come from this class itself; the remaining states are
        /// reported by the fetcher once it exists.
        /// </summary>
        public enum ConnectionStatus
        {
            Disabled = 0,
            Uninitialized,
            Initialized,
            Connected,
            Disconnected,
            Blocked
        }

        /// <summary>
        /// Stays null until Initialize has loaded both files, so Status reports Uninitialized if
        /// either load fails.
        /// </summary>
        private YahooFetcher m_Fetcher = null;
        /// <summary>
        /// Maps a lower-case item id to a map of field id to its last value, filled only by
        /// SetData; lock the outer map to find or add a row and lock the row itself to read or
        /// write it.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> m_BigTable = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>
        /// Each entry holds the core symbol, the Yahoo symbol and the last time it was requested;
        /// GetActiveSymbolsList returns only entries requested within the last minute.
        /// </summary>
        private List<Tuple<string, string, DateTime>> m_ActiveSymbols = new List<Tuple<string, string, DateTime>>();

        /// <summary>
        /// These three sets sort dynamic symbols that are not in the items file; every access to
        /// any of them holds the lock on m_UnknownItems.
        /// </summary>
        private HashSet<string> m_UnknownItems = new HashSet<string>();
        private HashSet<string> m_BadItems = new HashSet<string>();
        private HashSet<string> m_GoodItems = new HashSet<string>();

        private const string cItemsFilename = "YahooItems.ace";
        private const string cFieldsFilename = "YahooFields.ace";
        private const string cUserItemsFilename = "YahooItems.User.ace";

        private ConcurrentDictionary<string, YahooItemInfo> m_ItemsDictionary = new ConcurrentDictionary<string, YahooItemInfo>();
        /// <summary>
        /// Maps a Yahoo symbol back to the lower-case core symbol, so GetSymbolFromYahooSymbol can
        /// translate fetched data.
        /// </summary>
        private ConcurrentDictionary<string, string> m_YahooToCoreSymbols = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, ChainNode> m_ChainsDictionary = new ConcurrentDictionary<string, ChainNode>();

        private Dictionary<string, YField> m_FieldsDictionary = new Dictionary<string, YField>();

        private long m_MinimalFetcherTimer = -1;

        private string m_RootChainSymbol = string.Empty;

        public enum DownloadMode
        {
            SingleItem,
            AllItems,
        }

        private DownloadMode m_DownloadMode = DownloadMode.AllItems;

        /// <summary>
        /// The mode text is compared without regard to case, so "SingleItem" or "SINGLEITEM"
        /// selects SingleItem; anything else, including null, keeps AllItems.
        /// </summary>
        public YahooProvider(bool enabled, long minTimer, string downloadMode)
        {
            Enabled = enabled;
            m_MinimalFetcherTimer = minTimer;
            if (!string.IsNullOrEmpty(downloadMode))
            {
                if (downloadMode.ToLower() == "singleitem")
                {
                    m_DownloadMode = DownloadMode.SingleItem;
                }
            }
        }

        public bool Enabled { get; set; }
        /// <summary>
        /// Disabled takes precedence, so a disabled provider never reports the fetcher's state.
        /// </summary>
        public ConnectionStatus Status
        {
            get
            {
                if (!Enabled)
                {
                    return ConnectionStatus.Disabled;
                }

                if (m_Fetcher == null)
                {
                    return ConnectionStatus.Uninitialized;
                }
                else
                {
                    return m_Fetcher.ConnectionStatus;
                }
            }
        }

        #region ILanralinDataProvider Members

        public string GetName()
        {
            return "yahoo";
        }

        public string GetAttribute()
        {
            return null;
        }

        public virtual bool SupportParmLess
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Builds a status element named after the provider, with counts of items, fields and
        /// chains, the dynamic-item tally and, once the fetcher exists, a child Updates element
        /// with the fetcher's counters.
        /// </summary>
        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            XmlElement rc = doc.CreateElement(GetName());

            rc.SetAttribute("Enabled", Enabled.ToString());
            rc.SetAttribute("Status", Status.ToString());

            DateTime itemChange = GetLastItemsUpdate(userId);
            rc.SetAttribute("LastItemsChanged", itemChange.ToString("dd-MM-yy HH:mm:ss"));

            rc.SetAttribute("TotalItems", m_ItemsDictionary.Keys.Count.ToString());
            rc.SetAttribute("ActiveItems", m_ActiveSymbols.Count.ToString());
            rc.SetAttribute("TotalFields", m_FieldsDictionary.Keys.Count.ToString());
            rc.SetAttribute("TotalChains", m_ChainsDictionary.Keys.Count.ToString());

            // The three sets are read under one lock so the counts are consistent; with 2 bad, 5
            // unknown and 1 good item the attribute reads "2B/5U/1G".
            lock (m_UnknownItems)
            {
                rc.SetAttribute("TotalNewItems", string.Format("{0}B/{1}U/{2}G", m_BadItems.Count, m_UnknownItems.Count, m_GoodItems.Count));
                rc.SetAttribute("Dynamic", m_GoodItems.Count.ToString());
            }

            string dataStatus = "delayed";
            if (YahooLogin.IsRealtime())
            {
                dataStatus = "realtime";
            }

            rc.SetAttribute("DataStatus", dataStatus);

            XmlElement state = doc.CreateElement("Updates");

            if (m_Fetcher != null)
            {
                state.SetAttribute("Items", m_Fetcher.GoodItems.ToString());

                string lastUpdate = "";
                if (m_Fetcher.LastUpdate != DateTime.MinValue)
                {
                    lastUpdate = m_Fetcher.LastUpdate.ToString("dd-MM-yy HH:mm:ss");
                }

                state.SetAttribute("Time", lastUpdate);
                state.SetAttribute("CurrentRequests", m_Fetcher.RequestsCount.ToString());
                state.SetAttribute("Errors", m_Fetcher.ValueErrors.ToString());
            }
            rc.AppendChild(state);

            return rc;
        }

        /// <summary>
        /// Returns the newer write time of the shared items file and the user's private items file;
        /// a failure reading either time is ignored, leaving MinValue or the shared file's time.
        /// </summary>
        private DateTime GetLastItemsUpdate(string userId)
        {
            string fieldFile = Path.Combine(Misc.GetApplicationDirectory(), cItemsFilename);

            DateTime lastWriteTime = DateTime.MinValue;

            try
            {
                lastWriteTime = File.GetLastWriteTime(fieldFile);
            }
            catch(Exception)
            {
            }

            string userFile = AceFile.Instance.FindUserFile(userId, cUserItemsFilename);
            if (string.IsNullOrEmpty(userFile))
            {
                return lastWriteTime;
            }

            try
            {
                DateTime userItemsWriteTime = File.GetLastWriteTime(userFile);
                if (userItemsWriteTime > lastWriteTime)
                {
                    lastWriteTime = userItemsWriteTime;
                }
            }
            catch (Exception)
            {
            }

            return lastWriteTime;
        }

        /// <summary>
        /// Loads the user's private items each time they log in, so items saved by SetUserMetadata
        /// are present for that user.
        /// </summary>
        public void OnUserLogin(string user, string software, string version)
        {
            string fileName = AceFile.Instance.FindUserFile(user, cUserItemsFilename);
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                // no user item file for this user
                return;
            }

            InitUserItems(user, fileName);
        }

        public void OnUserLogoff(string user, string token)
        {
        }

        /// <summary>
        /// Lower-cased so it matches the lower-case keys of m_ChainsDictionary.
        /// </summary>
        private string GetPrivateSymbol(string user)
        {
            return ("Yahoo." + user + ".Private").ToLower();
        }

        private string GetDynamicSymbol()
        {
            return "Yahoo.Dynamic";
        }

        /// <summary>
        /// Builds or replaces the user's private chain from the file. The root element must be a
        /// chain, and any item whose symbol is already known is reused through ChainInit rather
        /// than created again.
        /// </summary>
        private void InitUserItems(string user, string fileName)
        {
            XmlDocument doc = Misc.ReadFromFile(fileName, false);
            if (doc == null)
            {
                Logger.WriteInfo("YahooProvider: failed to load user items from {0}", fileName);
                return;
            }

            XmlElement root = doc.DocumentElement;
            if (root == null)
            {
                return;
            }

            if (root.Name != "Solvelin.Ace.Finance.Chain")
            {
                AceLogger.WriteError("YahooProvider: {0} document must have chain as root element", fileName);
                return;
            }

            string symbol = GetPrivateSymbol(user);
            ChainNode chain = new ChainNode(symbol, "פרטי");
            m_ChainsDictionary[symbol.ToLower()] = chain;

            ChainInit(chain, root);
        }

        /// <summary>
        /// Order matters: items come before fields, and the fetcher is created last so it never
        /// runs against empty tables. Returning false at either file leaves m_Fetcher null.
        /// </summary>
        public bool Initialize(ICoreServer server)
        {
            CoreServer = server;

            XmlDocument doc = Misc.ReadFromFile(cItemsFilename, false);
            if (doc == null)
            {
                Logger.WriteInfo("YahooProvider: failed to load items from {0}", cItemsFilename);
                return false;
            }

            InitItems(doc);

            Logger.WriteInfo("YahooProvider initialized with {0} chains and {1} items", m_ChainsDictionary.Keys.Count, m_ItemsDictionary.Keys.Count);

            // InitFields picks its attribute name from m_DownloadMode, so the mode set in the
            // constructor decides which symbols the fields get.
            doc = Misc.ReadFromFile(cFieldsFilename, false);
            if (doc == null)
            {
                Logger.WriteInfo("YahooProvider: failed to load fields from {0}", cFieldsFilename);
                return false;
            }

            InitFields(doc);

            m_Fetcher = new YahooFetcher(this, m_MinimalFetcherTimer, m_DownloadMode);

            Logger.WriteInfo("YahooProvider initialized with {0} items and {1} fields", m_ItemsDictionary.Keys.Count, m_FieldsDictionary.Keys.Count);

            return true;
        }

        /// <summary>
        /// Clears all three lookup tables before parsing, so a document with a missing or wrong
        /// root leaves the provider with no items and no chains.
        /// </summary>
        private void InitItems(XmlDocument doc)
        {
            m_ChainsDictionary.Clear();
            m_ItemsDictionary.Clear();

            m_YahooToCoreSymbols.Clear();

            XmlElement root = doc.DocumentElement;
            if (root == null)
            {
                return;
            }

            if (root.Name != "Solvelin.Ace.Finance.Chain")
            {
                AceLogger.WriteError("YahooProvider: {0} document must have chain as root element", cItemsFilename);
                return;
            }

            ChainNode rootChain = CreateChain(root);
            if (rootChain == null)
            {
                AceLogger.WriteError("YahooProvider: Failed to create root chain");
                return;
            }

            // Kept as written in the file; GetChain uses it when asked for the root with an empty
            // symbol.
            m_RootChainSymbol = rootChain.Symbol;

            ChainInit(rootChain, root);
        }

        public YField[] GetAllFields()
        {
            return m_FieldsDictionary.Values.ToArray();
        }

        /// <summary>
        /// Returns up to groupsize Yahoo symbols, starting at currindex and wrapping around the
        /// list, and moves currindex past the last entry checked so the next call continues from
        /// there. Only entries requested within the last minute are included, and the scan stops
        /// after one full pass, so it may return fewer symbols.
        /// </summary>
        public List<string> GetActiveSymbolsList(ref int currindex, int groupsize)
        {
            List<string> symbols = new List<string>();

            lock (m_ActiveSymbols)
            {
                int startIndex = currindex;
                int count = m_ActiveSymbols.Count;

                int groupCount = Math.Min(groupsize, count);
                if (groupCount == 0)
                {
                    return symbols;
                }

                // An index left past the end, for example after entries were removed, restarts the
                // scan at 0.
                if (startIndex >= count)
                    startIndex = 0;

                int i = startIndex;
                // Trace with 5 fresh entries, groupsize 3 and currindex 4: it takes entries 4, 0
                // and 1 and sets currindex to 2. If every entry is stale, it stops back at the
                // start, returns nothing and leaves currindex unchanged.
                while (symbols.Count < groupCount)
                {
                    if (i >= count)
                        i = 0;

                    if (m_ActiveSymbols[i].Item3.AddMinutes(1) > DateTime.Now)
                    {
                        symbols.Add(m_ActiveSymbols[i].Item2);
                    }

                    i++;
                    if (i >= count)
                        i = 0;
                    if (i == startIndex)
                    {
                        // we are back, so no more relevant items
                        break;
                    }
                }

                currindex = i;
            }

            return symbols;
        }

        /// <summary>
        /// Refreshes the request time of an existing entry and keeps its first Yahoo symbol;
        /// otherwise it appends a new entry, so a core symbol appears at most once.
        /// </summary>
        public void AddItem(string symbol, string ysymbol)
        {
            lock (m_ActiveSymbols)
            {
                Tuple<string, string, DateTime> pair = m_ActiveSymbols.Find(x => x.Item1 == symbol);
                if (pair != null && !string.IsNullOrEmpty(pair.Item1))
                {
                    int idx = m_ActiveSymbols.IndexOf(pair);
                    if (idx >= 0)
                    {
                        m_ActiveSymbols[idx] = Tuple.Create(pair.Item1, pair.Item2, DateTime.Now);
                    }
                }
                else
                {
                    m_ActiveSymbols.Add(Tuple.Create(symbol, ysymbol, DateTime.Now));
                }
            }
        }

        public void RemoveFromActive(string symbol)
        {
            lock (m_ActiveSymbols)
            {
                Tuple<string, string, DateTime> pair = m_ActiveSymbols.Find(x => x.Item1 == symbol);

                if (pair != null && !string.IsNullOrEmpty(pair.Item1))
                {
                    m_ActiveSymbols.Remove(pair);
                }
            }

            Logger.WriteInfo("YahooProvider: symbol {0} removed from active list", symbol);
        }

        /// <summary>
        /// Only refreshes the time of a symbol already in the active list; unlike AddItem it never
        /// adds one.
        /// </summary>
        private void ItemRequested(string symbol)
        {
            lock (m_ActiveSymbols)
            {
                Tuple<string, string, DateTime> pair = m_ActiveSymbols.Find(x => x.Item1 == symbol);
                if (pair == null || string.IsNullOrEmpty(pair.Item1))
                {
                    return;
                }

                int idx = m_ActiveSymbols.IndexOf(pair);
                if (idx >= 0)
                {
                    m_ActiveSymbols[idx] = Tuple.Create(pair.Item1, pair.Item2, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Accepts any letter case, because item keys are stored in lower case.
        /// </summary>
        public ItemInfo GetItem(string symbol)
        {
            symbol = symbol.FastToLower();

            if (m_ItemsDictionary.TryGetValue(symbol, out YahooItemInfo itemInfo))
            {
                return itemInfo.Item;
            }

            return null;
        }

        public object GetItemType(Item item)
        {
            return CoreResult.NotAvailable;
        }

        public object GetFieldInfo(string userId, Field f)
        {
            string fieldId = f.Symbol;

            return GetFieldInfo(fieldId);
        }

        /// <summary>
        /// Field keys are lower case and the lookup is case-sensitive, so callers must pass a
        /// lower-case field id.
        /// </summary>
        public FieldInfo GetFieldInfo(string symbol)
        {
            if (m_FieldsDictionary.ContainsKey(symbol))
            {
                return m_FieldsDictionary[symbol];
            }

            return null;
        }

        public void OnNotification(string msg)
        {
        }

        /// <summary>
        /// An empty symbol means the root chain. For the root, a user who has a private chain gets
        /// a new node whose content is the root content followed by that chain, for example [A, B]
        /// plus P gives [A, B, P], so the shared root node is left unchanged.
        /// </summary>
        public ChainNode GetChain(string userId, string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) // Root
            {
                symbol = m_RootChainSymbol;
            }

            symbol = symbol.ToLower();
            ChainNode chain = null;
            if (m_ChainsDictionary.ContainsKey(symbol))
            {
                chain = m_ChainsDictionary[symbol];
            }

            if (symbol == m_RootChainSymbol)
            {
                // if it's the main chain for Yahoo we need to check the private/user chain as well

                string privateSymbol = GetPrivateSymbol(userId);
                if (m_ChainsDictionary.TryGetValue(privateSymbol, out ChainNode userChain))
                {
                    // user has a private chain
                    // we need to combine him into a new chain copy (so that we won't change the original one)

                    ChainNode newChain = new ChainNode(chain.Symbol, chain.Name);
                    ItemInfoList content = new ItemInfoList(chain.Content);
                    content.Add(userChain);
                    newChain.Content = content.ToArray();
                    chain = newChain;
                }
            }

            return chain;
        }

        public ChainNode GetUserChain(string userId)
        {
            string privateSymbol = GetPrivateSymbol(userId).ToLower();
            if (m_ChainsDictionary.TryGetValue(privateSymbol, out ChainNode privatNode))
            {
                return privatNode;
            }

            return null;
        }

        /// <summary>
        /// Builds a new chain on each call, with one entry per good dynamic symbol that uses the
        /// symbol as both its id and its name.
        /// </summary>
        public ChainNode GetDynamicChain(string userId)
        {
            ChainNode chain = new ChainNode(GetDynamicSymbol(), "נוספים");

            ItemInfoList list = new ItemInfoList();
            lock (m_UnknownItems)
            {
                foreach (string ysymbol in m_GoodItems)
                {
                    ItemInfo item = new ItemInfo($"{ysymbol}", ysymbol);
                    list.Add(item);
                    // Content is reassigned inside the loop, so with no good items it stays as the
                    // constructor left it.
                    chain.Content = list.ToArray();
                }
            }

            return chain;
        }

        /// <summary>
        /// Fills the content of a chain from the child elements. Children without a Symbol are
        /// skipped, unrecognized element names are ignored, and sub-chains are filled recursively.
        /// A chain or item that already exists with the same symbol is reused, so repeated symbols
        /// share one node.
        /// </summary>
        private void ChainInit(ChainNode me, XmlElement el)
        {
            if (el == null)
            {
                return;
            }

            List<ItemInfo> children = new List<ItemInfo>();

            foreach (XmlNode node in el.ChildNodes)
            {
                if (node is XmlElement child)
                {
                    string xsymbol = child.GetAttribute("Symbol");
                    if (string.IsNullOrEmpty(xsymbol))
                    {
                        continue;
                    }

                    if (child.Name == "Solvelin.Ace.Finance.Chain")
                    {
                        ChainNode chain = GetChain("", xsymbol);
                        if (chain == null)
                        {
                            chain = CreateChain(child);
                        }

                        if (chain != null)
                        {
                            ChainInit(chain, child);
                            children.Add(chain);
                        }
                    }
                    else if (child.Name == "Solvelin.Ace.Finance.Item")
                    {
                        ItemInfo item = GetItem(xsymbol);
                        if (item == null)
                        {
                            item = CreateItem(child);
                        }

                        if (item != null)
                        {
                            children.Add(item);
                        }
                    }
                }
            }

            me.Content = children.ToArray();
        }

        /// <summary>
        /// Registers the new chain under its lower-case symbol and returns null when Symbol is
        /// missing; Name falls back to the symbol.
        /// </summary>
        private ChainNode CreateChain(XmlElement el)
        {
            if (el == null)
            {
                return null;
            }

            string symbol = el.GetAttribute("Symbol");
            string name = el.GetAttribute("Name");

            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = symbol;
            }

            ChainNode chain = new ChainNode(symbol, name);

            m_ChainsDictionary[symbol.ToLower()] = chain;

            return chain;
        }

        /// <summary>
        /// YahooSymbol and Name fall back to Symbol. An item that is already registered is returned
        /// as is, without changing its Yahoo symbol mapping.
        /// </summary>
        private ItemInfo CreateItem(XmlElement el)
        {
            if (el == null)
            {
                return null;
            }

            string symbol = el.GetAttribute("Symbol");
            string ysymbol = el.GetAttribute("YahooSymbol");
            if (string.IsNullOrEmpty(ysymbol))
            {
                ysymbol = symbol;
            }

            string name = el.GetAttribute("Name");

            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = symbol;
            }

            symbol = symbol.ToLower();

            if (m_ItemsDictionary.ContainsKey(symbol))
            {
                return m_ItemsDictionary[symbol].Item;
            }

            ItemType typeMapping = ItemType.None;
            string itemTypeTxt = el.GetAttribute("ItemType");

            if (!string.IsNullOrEmpty(itemTypeTxt))
            {
                // If parsing fails, Enum.TryParse leaves typeMapping at the enum's default value
                // rather than the ItemType.None set above.
                Enum.TryParse(itemTypeTxt, out typeMapping);
            }

            ItemInfo itemInfo = new ItemInfo(symbol, name, typeMapping);
            m_ItemsDictionary[symbol] = new YahooItemInfo { Item = itemInfo, YahooSymbol = ysymbol };

            m_YahooToCoreSymbols[ysymbol] = symbol;

            return itemInfo;
        }

        /// <summary>
        /// Reads each Field element into a YField keyed by its lower-case KnownField, which
        /// defaults to the internal symbol. Fields with no key are skipped, and a second field with
        /// the same key is logged and dropped, so the first one wins.
        /// </summary>
        private void InitFields(XmlDocument doc)
        {
            m_FieldsDictionary.Clear();
            XmlElement root = doc.DocumentElement;
            if (root == null)
            {
                return;
            }

            if (root.Name != "Fields")
            {
                AceLogger.WriteError("YahooProvider: {0} document must have 'Fields' as root element", cFieldsFilename);
                return;
            }

            XmlNodeList fieldNodes = root.SelectNodes("Solvelin.Ace.Finance.Field");

            string symbolAttributeName = m_DownloadMode == DownloadMode.SingleItem ? "NewInternalSymbol" : "InternalSymbol";  

            foreach (XmlNode fieldNode in fieldNodes)
            {
                if (fieldNode is XmlElement el)
                {
                    string internalSymbol = el.GetAttribute(symbolAttributeName);
                    string caption = el.GetAttribute("Caption");
                    string description = el.GetAttribute("Description");
                    string categoryTxt = el.GetAttribute("Category");
                    FieldCategory category = FieldCategory.None;
                    Enum.TryParse(categoryTxt, out category);

                    string dataTypeTxt = el.GetAttribute("DataType");
                    if (string.IsNullOrEmpty(dataTypeTxt))
                    {
                        dataTypeTxt = "System.String";
                    }

                    // Type.GetType returns null for a name it cannot resolve, and that null is
                    // passed into the YField.
                    Type dataType = Type.GetType(dataTypeTxt);

                    string knownField = el.GetAttribute("KnownField");
                    if (string.IsNullOrEmpty(knownField))
                    {
                        knownField = internalSymbol;
                    }
                    knownField = knownField.ToLower();

                    if (string.IsNullOrEmpty(knownField))
                    {
                        AceLogger.WriteError("YahooFields.ace contains field without symbol");
                        continue;
                    }

                    YField yfield = new YField(knownField, internalSymbol, caption, description, dataType);

                    if (m_FieldsDictionary.ContainsKey(knownField))
                    {
                        AceLogger.WriteError("YahooField with symbol {0} already defined", knownField);
                        continue;
                    }

                    m_FieldsDictionary.Add(knownField, yfield);
                }
            }
        }

        public object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
            {
                return CoreResult.InvalidParameters;
            }

            string itemId = item.Symbol;
            string fieldId = f.Symbol;

            string contextId = context == null ? null : context.Symbol;

            return GetData(itemId, fieldId, contextId);
        }

        /// <summary>
        /// Looks up a cached value and, unless onlyread is set, registers the item for fetching. An
        /// unknown field returns NotFound. An item not in the items file is classified first: the
        /// first request marks it unknown and returns NotFound, and later requests also return
        /// NotFound until the fetcher marks it good or bad. A predefined or good item with no
        /// fetched row yet returns null, meaning pending.
        /// </summary>
        public object GetDataInternal(string itemid, string fieldid, bool onlyread)
        {
            if (string.IsNullOrEmpty(itemid) || itemid.Length < 2)
            {
                return CoreResult.InvalidParameters;
            }

            itemid = itemid.ToLower();

            object field = GetFieldInfo(fieldid) as YField;
            if (field == null)
            {
                // Answers this one field for predefined or good items even though it is not in the
                // fields file.
                if (fieldid == "sec_type_code" && (m_ItemsDictionary.ContainsKey(itemid) || IsGoodItem(itemid)))
                {
                    return 15;
                }

                return CoreResult.NotFound;
            }

            bool isNewItem = false;

            YahooItemInfo itemInfo;
            if (!m_ItemsDictionary.TryGetValue(itemid, out itemInfo))
            {
                itemInfo = null;
                lock (m_UnknownItems)
                {
                    if (m_BadItems.Contains(itemid))
                    {
                        return CoreResult.NotFound;
                    }

                    if (m_UnknownItems.Contains(itemid))
                    {
                        return CoreResult.NotFound;
                    }

                    if (itemid == (rx)@"^\d+$")    // currently yahoo returns 404 for *MANY* items (lots of years in repeat)
                    {
                        return CoreResult.NotFound;
                    }

                    // Only the first request for a new symbol reaches this point; repeated
                    // requests stop at the unknown check above, so only that first call adds it to
                    // the active list below.
                    if (!m_GoodItems.Contains(itemid))
                    {
                        m_UnknownItems.Add(itemid);
                        isNewItem = true;
                    }

                    // else, it's already known as good
                }
            }

            // The disabled check comes after classification, so a disabled provider still records
            // new symbols as unknown.
            if (!Enabled)
            {
                if (fieldid == "name")
                {
                    return $"{itemid}: No Yahoo";
                }

                return "!error!YNA!Yahoo Not Available";
            }

            Dictionary<string, object> itemTable = null;
            lock (m_BigTable)
            {
                m_BigTable.TryGetValue(itemid, out itemTable);
            }

            if (itemTable == null)
            {
                if (!onlyread)
                {
                    // Predefined items are fetched by their own Yahoo symbol; dynamic ones use the
                    // item id itself.
                    string ysymbol = itemid;
                    if (itemInfo != null && !string.IsNullOrEmpty(itemInfo.YahooSymbol))
                    {
                        ysymbol = itemInfo.YahooSymbol;
                    }

                    AddItem(itemid, ysymbol);
                }

                if (isNewItem)
                {
                    return CoreResult.NotFound;
                }

                return null;
            }

            if (!onlyread)
            {
                ItemRequested(itemid);
            }

            object v = null;

            lock (itemTable)
            {
                if (!itemTable.TryGetValue(fieldid, out v))
                {
                    return CoreResult.NotFound;
                }
            }

            return v;
        }

        /// <summary>
        /// Reads the good set under the same lock that guards all three sets.
        /// </summary>
        private bool IsGoodItem(string itemid)
        {
            lock (m_UnknownItems)
            {
                return m_GoodItems.Contains(itemid);
            }
        }

        public object GetData(string itemid, string fieldid, string contextid = null)
        {
            return GetDataInternal(itemid, fieldid, false);
        }

        /// <summary>
        /// Stores one fetched value, creating the item's row on first use. A name that is empty or
        /// equal to the item id removes the item from the active list, but the value is still
        /// stored.
        /// </summary>
        public void SetData(string itemId, string fieldId, object v)
        {
            Dictionary<string, object> itemTable = null;
            itemId = itemId.ToLower();

            if (fieldId == "name")
            {
                string name = v as string;
                if (string.IsNullOrEmpty(name) || string.Compare(name, itemId, true) == 0)
                {
                    RemoveFromActive(itemId);
                }
            }

            // The outer lock is released before the row is locked, so the two locks are never held
            // together.
            lock (m_BigTable)
            {
                if (!m_BigTable.TryGetValue(itemId, out itemTable))
                {
                    itemTable = new Dictionary<string, object>();
                    m_BigTable.Add(itemId, itemTable);
                }
            }

            lock (itemTable)
            {
                if (itemTable.ContainsKey(fieldId))
                {
                    itemTable[fieldId] = v;
                }
                else
                {
                    itemTable.Add(fieldId, v);
                }
            }
        }

        /// <summary>
        /// Falls back to the given symbol when it has no mapping; the lookup is case-sensitive.
        /// </summary>
        public string GetSymbolFromYahooSymbol(string ysymbol)
        {
            if (m_YahooToCoreSymbols.TryGetValue(ysymbol, out string symbol))
            {
                return symbol;
            }

            return ysymbol;
        }

        /// <summary>
        /// Moves a dynamic symbol from unknown to bad, so GetDataInternal keeps returning NotFound
        /// for it, and drops it from the active list. Symbols that were never seen as unknown are
        /// ignored.
        /// </summary>
        public void SetBadItem(string itemid)
        {
            if (m_ItemsDictionary.ContainsKey(itemid))
            {
                // predefined item, no need to change it dynamically
                return;
            }

            lock (m_UnknownItems)
            {
                if (m_BadItems.Contains(itemid))
                {
                    // no need to mark as bad again...
                    return;
                }

                if (!m_UnknownItems.Contains(itemid))
                {
                    // not relevant item, ignore.
                    return;
                }

                m_BadItems.Add(itemid);
                m_UnknownItems.Remove(itemid);
            }

            RemoveFromActive(itemid);
        }

        /// <summary>
        /// Moves a dynamic symbol to the good set, taking it out of the bad or unknown set if it is
        /// there. After that, GetDataInternal serves its fetched values and GetDynamicChain lists
        /// it. The provider cache is cleared so earlier NotFound results are not reused.
        /// </summary>
        public void SetGoodItem(string itemid)
        {
            if (m_ItemsDictionary.ContainsKey(itemid))
            {
                // predefined item, no need to change it dynamically
                return;
            }

            lock (m_UnknownItems)
            {
                if (m_GoodItems.Contains(itemid))
                {
                    // no need to mark as good again...
                    return;
                }

                // remove from wherever it is (not assuming it's in unknown items)
                if (m_BadItems.Contains(itemid))
                {
                    m_BadItems.Remove(itemid);
                }
                else if (m_UnknownItems.Contains(itemid))
                {
                    m_UnknownItems.Remove(itemid);
                }

                m_GoodItems.Add(itemid);
            }

            CoreServer.ClearProvidersCache();

            // we do NOT keep it in active list. (it's readonly data anyway)
        }

        public FieldInfoList GetAllFields(string userId)
        {
            FieldInfoList fields = new FieldInfoList();
            fields.AddRange(m_FieldsDictionary.Values.ToArray());
            return fields;
        }

        public void Close()
        {
        }

        /// <summary>
        /// Lower-cases the symbol and strips a leading "yahoo:" prefix, so "Yahoo: AAPL" looks up
        /// "aapl".
        /// </summary>
        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            symbol = symbol.ToLower();
            symbol = RemoveOldPrefix(symbol);

            if (m_ItemsDictionary.TryGetValue(symbol, out YahooItemInfo itemInfo))
            {
                return itemInfo.Item;
            }

            return null;
        }

        /// <summary>
        /// Returns new ItemInfo copies: every chain first, flagged as a chain, then every item,
        /// including items users added privately.
        /// </summary>
        public ItemInfoList GetAllItems(string userId)
        {
            ItemInfoList list = new ItemInfoList();

            foreach (ChainNode chain in m_ChainsDictionary.Values)
            {
                list.Add(new ItemInfo(chain.Symbol, chain.Name, ItemType.None) { IsChain = true });
            }

            foreach (var v in m_ItemsDictionary.Values)
            {
                ItemInfo itemInfo = v.Item;
                list.Add(new ItemInfo(itemInfo.Symbol, itemInfo.Name, itemInfo.ItemType));
            }

            return list;
        }

        private const string Prefix = @"yahoo:";
        /// <summary>
        /// The prefix test ignores case; the remainder is trimmed only when the prefix is removed,
        /// so surrounding spaces are otherwise kept.
        /// </summary>
        public static string RemoveOldPrefix(string symbol)
        {
            if (symbol.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                symbol = symbol.Remove(0, Prefix.Length).Trim();
            }

            return symbol;
        }

        public FieldInfo[] GetFieldsInfo(string userId, string category)
        {
            return new FieldInfo[0];
        }

        private class YahooItemInfo
        {
            public string YahooSymbol;
            public ItemInfo Item;
        }

        /// <summary>
        /// Describes a single item by symbol and name in any letter case; a missing symbol or any
        /// exception comes back as an Error element rather than being thrown.
        /// </summary>
        public XElement GetUserMetadata(string userId, string symbol, UserActionType actionType)
        {
            // metadata can be an item or a chain
            // ATM only items

            try
            {
                if (!m_ItemsDictionary.TryGetValue(symbol.ToLower(), out YahooItemInfo itemInfo))
                {
                    return new XElement("Error", "Symbol not found " + symbol);
                }

                return new XElement("Item", new[]
                {
                    new XAttribute("Symbol", itemInfo.Item.Symbol),
                    new XAttribute("Name", itemInfo.Item.Name),
                });
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, string.Format("Failed to get Yahoo user item metadata for user {0} symbol {1} action {2}", userId, symbol, actionType.ToString()));
                return new XElement("Error", "Failed to get Yahoo User-item metadata:" + ex.Message);
            }
        }

        /// <summary>
        /// Adds a new private item for a user and returns null on success or a "!error!" text on
        /// failure. The metadata is an Item element whose Symbol, and YahooSymbol if given, are
        /// lower-cased. The file is written before any in-memory change, so a failed write leaves
        /// memory unchanged.
        /// </summary>
        public string SetUserMetadata(string userId, UserActionType actionType, string metadata)
        {
            // metadata is expected to be an item even if we add it to a chain

            try
            {
                if (actionType != UserActionType.Add)
                {
                    return string.Format("!error!action not supported: {0}",actionType);
                }

                XElement xmeta = XElement.Parse(metadata);

                var attr = xmeta.Attribute("Symbol");
                string symbol = attr?.Value.ToLower();

                if (string.IsNullOrEmpty(symbol))
                {
                    return "!error!invalid empty symbol";
                }

                string ysymbol = xmeta.Attribute("YahooSymbol")?.Value.ToLower();
                if (string.IsNullOrEmpty(ysymbol))
                {
                    ysymbol = symbol;
                }

                string itemName = xmeta.Attribute("Name")?.Value;
                string itemTypeTxt = xmeta.Attribute("ItemType")?.Value;

                // The item dictionary is shared by all users and the items file, so a symbol taken
                // by anyone is rejected.
                if (m_ItemsDictionary.ContainsKey(symbol))
                {
                    return $"!error!symbol {symbol} already exists";
                }

                // well, we need to add this item to the user's file
                XmlDocument doc = new XmlDocument();
                XmlElement root = null;
                // If the user has no file yet, a new document is started with an empty chain root.
                if (!AceFile.Instance.TryReadUserXmlFile(userId, doc, cUserItemsFilename))
                {
                    // create new document
                    root = doc.CreateElement("Solvelin.Ace.Finance.Chain");
                    doc.AppendChild(root);
                }
                else
                {
                    // file exists
                    root = doc.DocumentElement;
                }

                XmlElement el = doc.CreateElement("Solvelin.Ace.Finance.Item");
                el.SetAttribute("Symbol", symbol);
                el.SetAttribute("YahooSymbol", ysymbol);
                el.SetAttribute("Name", itemName);
                el.SetAttribute("ItemType", itemTypeTxt);

                root.AppendChild(el);

                if (!AceFile.Instance.TryWriteUserXmlFile(userId, doc, cUserItemsFilename))
                {
                    return "!error!Failed to write item to file";
                }

                ItemType type = ItemType.None;
                if (!string.IsNullOrEmpty(itemTypeTxt))
                {
                    Enum.TryParse(itemTypeTxt, out type);
                }

                ItemInfo itemInfo = new ItemInfo(symbol, itemName, type);
                m_ItemsDictionary[symbol] = new YahooItemInfo { Item = itemInfo, YahooSymbol = ysymbol };

                m_YahooToCoreSymbols[ysymbol] = symbol;

                // add it to the user chain
                string privateSymbol = GetPrivateSymbol(userId);
                // The private chain is created here if the user has none; its content array is
                // copied and replaced rather than changed in place.
                if (!m_ChainsDictionary.TryGetValue(privateSymbol, out ChainNode privatNode))
                {
                    privatNode = new ChainNode(privateSymbol, "פרטי");
                }

                ItemInfoList list = new ItemInfoList();
                if (privatNode.Content != null)
                {
                    list.AddRange(privatNode.Content);
                }

                list.Add(itemInfo);
                privatNode.Content = list.ToArray();

                m_ChainsDictionary[privateSymbol] = privatNode;

                return null;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, $"Failed to get yahoo item metadata. User {userId} action {actionType.ToString()} meta {metadata}");

                return "!error!" + ex.Message;
            }
        }

        #endregion
    }
}
