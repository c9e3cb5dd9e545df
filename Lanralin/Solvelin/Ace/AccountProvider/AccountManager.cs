/*
 * Serves as the base for account providers: subclasses supply accounts and holdings, while this
 * class answers the account-name field, builds item lists for an account context, keeps simulated
 * trades in an XML tree and triggers cache clears and recalculation when accounts change. The
 * constructor loads the simulations file and finds the highest simulated trade ID. Holding updates
 * then recompute simulated par value and weighted average rate from each account's simulation
 * trades, under a lock on the accounts cache. Account, holdings, data and new-order notifications
 * all go through one refresh that clears cluster caches for an account context, forces
 * recalculation and refreshes filtered clusters. Rate multipliers are computed once per symbol and
 * cached until a daily-file notification clears them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Lanralin;
using Lanralin.Collections;
using Lanralin.Core;
using Lanralin.Core.Calculator;

namespace Solvelin.Ace.AccountProvider
{
    public abstract class AccountManager : ICoreNotify
    {
        /// <summary>
        /// Root of the simulated-trades tree; the queries below read Account elements with an Id
        /// attribute, holding Item elements with an Id, whose Trans children carry a TradeID
        /// attribute.
        /// </summary>
        public XElement m_Simulations;
        /// <summary>
        /// Floor for simulated trade IDs, so the highest ID is never below this value even when the
        /// file holds smaller ones.
        /// </summary>
        private const int SimulationsTradeIDStartFromHere = 1000000000;
        /// <summary>
        /// Highest simulated TradeID seen at load time; nothing in this class increments it.
        /// </summary>
        public int m_HighestSimulationTradeID;
        private const string SimulationsFileName = "Simulations.xml";

        #region Members

        protected CalculatorsProvider m_CalculatorsProvider;
        protected ICoreServer m_Core;
        protected BaseCalculatorWithContext m_Calculator;

        #endregion

        #region Constructors

        private AccountManager()
        {
        }

        protected AccountManager(ICoreServer core)
        {
            m_Core = core;
            // Every manager starts with the accountname field, which is the only field the base
            // GetData answers.
            DefineField("accountname", "שם חשבון", typeof(string), null);

            // With no file there is nothing to scan, so the tree starts empty and the highest ID
            // starts at the floor.
            if (!(AceFile.Instance.FileExists(null, SimulationsFileName)))
            {
                m_Simulations = XElement.Parse("<Simulations></Simulations>");
                m_HighestSimulationTradeID = SimulationsTradeIDStartFromHere;
            }
            else
                try
                {
                    m_Simulations =
                        XElement.Load(AceFile.Instance.GetFile(null, SimulationsFileName, false));
                    // Max throws on a file with no Trans elements, and int.Parse throws on a bad
                    // TradeID; the catch then logs, keeps any loaded tree (or starts an empty one)
                    // and sets the highest ID to the floor.
                    m_HighestSimulationTradeID =
                        m_Simulations.Elements("Account").Elements("Item").Elements("Trans").Max(
                            x => int.Parse(x.Attribute("TradeID").Value));
                    // Example: if the largest TradeID in the file is 500, the result is
                    // 1000000000; if it is 1000000042, that value is kept.
                    m_HighestSimulationTradeID =
                        Math.Max(SimulationsTradeIDStartFromHere, m_HighestSimulationTradeID);
                }
                catch (Exception e)
                {
                    AceLogger.WriteException(e, "Simulations file read failure");
                    // The tree is still null here only when Load itself threw; if the file loaded
                    // but the ID scan failed, the loaded tree is kept.
                    if (m_Simulations == null)
                        m_Simulations = XElement.Parse("<Simulations></Simulations>");
                    m_HighestSimulationTradeID = SimulationsTradeIDStartFromHere;
                }
        }

        #endregion

        public CalculatorsProvider CalculatorsProvider
        {
            get => m_CalculatorsProvider;
            set => m_CalculatorsProvider = value;
        }

        #region Abstract Members

        public abstract void Init();

        public abstract string ChooserTypeName
        {
            get;
        }

        public abstract bool Enabled { get; }

        public abstract List<IAceAccount> GetAccounts(string userId);

        public abstract AceAccountHoldings GetHoldings(string userId, IAceAccount account);

        public abstract void SetAccount(IAceAccount account);

        public abstract IAceAccount GetAccountById(string userId, string id);

        public abstract void AppendStatus(XmlDocument doc, XmlElement root);
        #endregion

        #region AccountMangerControl declartion & initialization

        /// <summary>
        /// Also used as the lock object for holding and simulation updates, so those updates and
        /// OnAccountsRefresh's clear cannot interleave.
        /// </summary>
        protected Dictionary<string, IAceAccount> m_AccountsCache = new Dictionary<string, IAceAccount>();
        protected List<IAceAccount> m_AccountsList = new List<IAceAccount>();
        private List<AccountField> m_Fields = new List<AccountField>();
        private DSi<AccountField> m_FieldsDict = new DSi<AccountField>();
        /// <summary>
        /// Per-symbol cache of multipliers filled by GetRateMult; ClearRateMultiplersCache replaces
        /// it with a new instance instead of clearing it in place.
        /// </summary>
        private ConcurrentDictionary<string, double> rateMultipliers_ = new ConcurrentDictionary<string, double>();

        #endregion

        /// <summary>
        /// Recomputes one item's simulated par value and average rate from the account's simulation
        /// trades, adding a holding for the item if the account has none, then raises a change
        /// notification.
        /// </summary>
        public virtual void UpdateAccountSimulationHoldings(IAceAccount account, Item item)
        {
            bool isNewItem = false;
            bool isAllItemsProccessed = false;
            lock (m_AccountsCache)
            {
                var executes = account.GetItemSimulationTrades(item);

                if (!account.AccountHoldings.ContainsKey(item))
                {
                    account.AccountHoldings.Add(item, new AceHolding(item));
                    isNewItem = true;
                }
                if (executes.Count() > 0)
                {
                    account.AccountHoldings[item].SimParVal = executes.Sum(x => x.Amount);
                    // Average rate is the price weighted by absolute amount; e.g. trades +100 at
                    // 10 and -50 at 12 give par 50 and rate (1000+600)/150 ≈ 10.67.
                    account.AccountHoldings[item].SimAvgBuyRate =
                        executes.Select(x => Math.Abs(x.Amount)*x.Price).Sum()/executes.Sum(x => Math.Abs(x.Amount));
                }
                else
                {
                    // With no simulation trades left, the simulated values are zeroed instead of
                    // averaged, and the case is flagged for a full account refresh.
                    account.AccountHoldings[item].SimParVal = 0;
                    account.AccountHoldings[item].SimAvgBuyRate = 0;
                    isAllItemsProccessed = true;
                }
            }

            // A new holding or a cleared one triggers an account-level refresh; a plain value
            // change uses the holdings notification, which here refreshes the same account
            // context.
            if (isNewItem || isAllItemsProccessed)
            {
                OnAccountChanged(account);
            }
            else
            {
                OnAccountHoldingsChanged(account, item);
            }
        }

        public string GetToken(string userId, out string err)
        {
            return m_Core.GetUserToken(userId, true, out err);
        }

        /// <summary>
        /// Rebuilds the simulated part of an account's holdings: it zeroes every holding's
        /// simulated values, drops holdings that have no morning or current par value, then
        /// re-applies the holdings built from the simulations tree.
        /// </summary>
        public virtual void RefreshSimulationsInCache(IAceAccount account)
        {
            lock (m_AccountsCache)
            {
                var toDelete = new List<Item>();
                foreach (AceHolding h in account.AccountHoldings.Values)
                {
                    h.SimParVal = h.SimAvgBuyRate = 0;

                    if (h.MorningParVal == 0 && h.CurrentParVal == 0)
                    {
                        toDelete.Add(h.Item);
                    }
                }

                // Removal happens in a second loop because removing keys while enumerating the
                // dictionary's Values would throw.
                foreach (var i in toDelete)
                {
                    account.AccountHoldings.Remove(i);
                }

                foreach (AceHolding h in GetAccountSimulationHoldings(account))
                {
                    // Items held only in simulation are added as whole holdings; existing holdings
                    // keep their real values and take only the simulated ones.
                    if (!account.AccountHoldings.ContainsKey(h.Item))
                    {
                        account.AccountHoldings.Add(h.Item, h);
                    }
                    else
                    {
                        account.AccountHoldings[h.Item].SimParVal = h.SimParVal;
                        account.AccountHoldings[h.Item].SimAvgBuyRate = h.SimAvgBuyRate;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one holding per distinct item Id found under this account's Account element, each
        /// using the same sum and weighted-average rules as UpdateAccountSimulationHoldings.
        /// </summary>
        protected List<AceHolding> GetAccountSimulationHoldings(IAceAccount account)
        {
            var result = new List<AceHolding>();
            if (m_Simulations == null)
            {
                return result;
            }
            // Distinct collapses an item that appears in several Item elements for the account, so
            // it yields one holding.
            List<string> items =
                m_Simulations.Elements("Account").Where(x => x.Attribute("Id").Value == account.Id).Elements("Item").Select(
                    x => x.Attribute("Id").Value).Distinct().ToList();
            foreach (string item in items)
            {
                Item i = new Item(item);
                var list = account.GetItemSimulationTrades(i);
                AceHolding h = new AceHolding(i);
                h.SimParVal = list.Select(x => x.Amount).Sum();
                h.SimAvgBuyRate = list.Select(x => Math.Abs(x.Amount)*x.Price).Sum()/list.Select
                    (x => Math.Abs(x.Amount)).Sum();
                result.Add(h);
            }
            return result;
        }

        /// <summary>
        /// Writes the whole tree to the simulations file path; nothing here calls it, so callers
        /// decide when changes are persisted.
        /// </summary>
        public void SaveSimulations()
        {
            m_Simulations.Save(AceFile.Instance.GetFilePathForWrite(null, SimulationsFileName));
        }

        public AccountManagerOptions Options { get; set; }

        public BaseCalculatorWithContext Calculator
        {
            get => m_Calculator;
            set
            {
                // Assigning the same instance again is skipped, so it is not initialized twice or
                // added to the provider twice.
                if (m_Calculator == value)
                {
                    return;
                }
                m_Calculator = value;
                // The calculator is initialized with the provider before it is registered with
                // that provider.
                m_Calculator.Initialize(CalculatorsProvider);
                CalculatorsProvider.AddNewCalculator(m_Calculator);
            }
        }

        /// <summary>
        /// Resolves the context's account value to items: "all" and "all2" expand across every
        /// account of the user; otherwise one account's holdings are returned after a header, or an
        /// empty list when the account is unknown.
        /// </summary>
        public virtual List<Item> GetContextItems(string userId, Context context, bool headers)
        {
            if (context == null)
                return new List<Item>();
            string account = context["account"];

            if (account == "all")
                return GetAllAccountsItems(userId, headers);
            if (account == "all2")
            {
                return GetAllAccountsItems2(userId, headers);
            }
            var a = GetAccountById(userId, account);
            if (a == null)
                return new List<Item>();

            Item[] items = a.GetHoldings(userId);
            List<Item> holdings = new List<Item>();
            foreach (Item i in items)
            {
                Item i2 = new Item(i.FullSymbol);
                // Keeps any context the new item already has; otherwise it attaches the requesting
                // context so later lookups resolve against this account.
                if (i2.Context == null) i2.Context = context;
                holdings.Add(i2);
            }
            ItemHeader header = new ItemHeader("ניירות לחשבון " + a.Name, "", 1);
            header.Context = context;
            var result = new List<Item>();
            result.Add(header);
            result.AddRange(holdings);

            return result;

        }

        List<Item> GetAllAccountsItems(string userId, bool headers)
        {
            var list = new List<Item>();
            var accounts = GetAccounts(userId);
            foreach (IAceAccount account in accounts)
            {
                // An account whose Id is "all" is skipped, so the result is one header-plus-items
                // block per other account.
                if (account.Id == "all") continue;
                list.AddRange(GetContextItems(userId, new Context(account.Id), headers));
            }
            return list;
        }

        /// <summary>
        /// Inverts account-to-items into item-to-accounts, then emits one header per item, named by
        /// the core's name field, followed by one row per holding account with an account context.
        /// </summary>
        List<Item> GetAllAccountsItems2(string userId, bool headers)
        {
            var list = new List<Item>();
            var accounts = GetAccounts(userId);
            var allItems = new Dictionary<Item, List<IAceAccount>>();
            foreach (var account in accounts)
            {
                var itemsInList = account.GetHoldings(userId);
                foreach (Item i in itemsInList)
                {
                    List<IAceAccount> holders;
                    // Grouping relies on Item equality and hashing, so the same item reported by
                    // several accounts collects all of them under one key.
                    if (!allItems.TryGetValue(i, out holders))
                    {
                        holders = new List<IAceAccount>();
                        allItems[i] = holders;
                    }
                    holders.Add(account);
                }
            }

            foreach (Item i in allItems.Keys)
            {
                list.Add(new ItemHeader("חשבונות המחזיקים בנייר " + m_Core.GetData(userId, i, new Field("name")), "", 1));
                foreach (IAceAccount account in allItems[i])
                {
                    list.Add(new Item(i.FullSymbol) {Context = new Context("account:" + account.Id)});
                }
            }
            return list;
        }

        public virtual List<IAceAccount> SearchAccounts(string userId, string search, AccountSearchOptions options)
        {
            var accounts = GetAccounts(userId);
            List<IAceAccount> results = new List<IAceAccount>();
            foreach (IAceAccount account in accounts)
            {
                // The search string is a regular expression, and an invalid pattern makes
                // Regex.IsMatch throw; the else-if adds an account once even when both name and Id
                // match.
                if ((options & AccountSearchOptions.SearchName) != 0 &&
                    Regex.IsMatch(account.Name, search))
                {
                    results.Add(account);
                }
                else if ((options & AccountSearchOptions.SearchId) != 0 &&
                         Regex.IsMatch(account.Id, search))
                {
                    results.Add(account);
                }
            }
            return results;
        }

        public virtual void OnUserLogin(string user, string software, string version)
        {
        }

        public virtual void OnUserLogoff(string user, string token)
        {
        }

        protected void DefineField(string symbol, string caption, Type type, Formatter formatter = null,
                                   string stance = null)
        {
            var f = new AccountField(symbol, caption, type, formatter);
            // Stance text has the form word or word:text; a malformed one is logged and yields a
            // default Stance instead of failing.
            if (stance != null)
                f.Stance = ParseStance(stance, f.Symbol);

            AddField(f);
        }

        private Stance ParseStance(string stance, /* just for error msg */ string field)
        {
            // The pattern requires a leading run of word characters, optionally followed by a
            // colon and at least one more character.
            if (stance != (rx_i)@"^(\w+)(:.+)?$")
            {
                Logger.WriteError("Fail parse stance for field {0}", field);
                return new Stance(); // None
            }
            string stancetype = rx.D1;
            // The optional part still carries its colon, so Substring(1) drops it; e.g. "x:abc"
            // gives text "abc", and "x" gives an empty string.
            string stancetext = string.IsNullOrEmpty(rx.D2) ? "" : rx.D2.Substring(1);
            StanceType st;
            // The leading word must name a StanceType member, matched case-insensitively.
            if (!Enum.TryParse(stancetype, ignoreCase: true, result: out st))
            {
                Logger.WriteError("Fail parse stance enum {0} for field {1}", stancetype, field);
                return new Stance(); // None
            }
            return new Stance(st, stancetext);
        }


        private void AddField(AccountField f)
        {
            if (f == null)
                throw new AceException("AccountManager invalid field");
            // The list keeps definition order for GetFields, while the dictionary, keyed by
            // FullSymbol, serves lookups by symbol.
            m_Fields.Add(f);
            m_FieldsDict.Add(f.FullSymbol, f);
        }

        protected void ClearFields()
        {
            m_Fields.Clear();
            m_FieldsDict.Clear();
        }

        public IEnumerable<FieldInfo> GetFields()
        {
            return m_Fields;
        }

        public virtual object GetData(string userId, Item item, Field field, Context context, out DateTime update)
        {
            // The base implementation has no update time to report, so it always returns
            // DateTime.MinValue.
            update = DateTime.MinValue;

            if (context == null)
                return null;
            // Only the accountname field is answered, compared case-insensitively; any other
            // field, or a missing context or account, returns null.
            if (field == null || field.Symbol.FastToLower() != "accountname")
                return null;

            var account = context["account"];

            var a = GetAccountById(userId, account);

            if (a == null)
                return null;

            return a.Name;
        }

        public object GetData(string userId, Item item, Field field, Context context)
        {
            DateTime update;
            return GetData(userId, item, field, context, out update);
        }

        public object GetData(string userId, Field field, Context context)
        {
            return GetData(userId, null, field, context);
        }

        public FieldInfo GetFieldInfo(Field field)
        {
            string fieldSymbol = field.Symbol;
            AccountField result;
            return m_FieldsDict.TryGetValue(fieldSymbol, out result) ? result : null;
        }

        public virtual ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public virtual bool IsMyField(Item item, Field field)
        {
            return (field != null && m_FieldsDict.ContainsKey(field.Symbol));
        }

        public virtual XmlElement GetAccountColumnsXmlElement()
        {
            return m_AccountFieldsXmlElement;
        }

        #region Notify Handling

        public virtual void OnAccountsRefresh()
        {
            // The accounts cache is cleared under its lock; cluster caches for every context
            // (null) are then cleared and all calculators recalculated.
            lock (m_AccountsCache)
            {
                m_AccountsCache.Clear();
            }
            Cluster.ClearAllCache(null);
            CalculatorsProvider.ForceRecalcAll();
        }

        public void OnAccountChanged(IAceAccount account)
        {
            RefreshContext(new Context("account:" + account.Id));
        }

        public void OnAccountHoldingsChanged(IAceAccount account, Item item)
        {
            RefreshContext(new Context("account:" + account.Id));
        }

        public void OnAccountDataChanged(IAceAccount account)
        {
            RefreshContext(new Context("account:" + account.Id));
        }

        public void OnAccountNewOrder(IAceAccount a, long id)
        {
            // The context names both account and order, e.g. account A1 and order 7 give
            // "account:A1,order:7".
            RefreshContext(new Context(string.Format("account:{0},order:{1}", a.Id, id)));
        }

        /// <summary>
        /// Order and execution notifications are accepted but trigger no refresh.
        /// </summary>
        public void OnAccountOrderChanged(IAceAccount a, AceOrder o)
        {
            return;
        }

        public void OnAccountNewExecution(AceExecution e)
        {
            return;
        }

        public void OnAccountExecutionChanged(AceExecution e)
        {
            return;
        }

        private void RefreshContext(Context context)
        {
            // Cached values for the context are dropped before recalculation, and filtered
            // clusters are refreshed last, after the recalculation.
            Cluster.ClearAllCache(context);
            CalculatorsProvider.ForceRecalc(context);
            m_Core.RefreshFilteredClusters();
        }

        #endregion

        #region Accounts Columns File

        protected void LoadAccountFieldsData(string fileName)
        {
            // Reset first so a failed read leaves GetAccountColumnsXmlElement returning null
            // instead of an earlier definition.
            m_AccountFieldsXmlElement = null;
            XmlDocument doc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, fileName))
            {
                AceLogger.WriteError("AccountManager: Cant load accounts fields definition file {0}", fileName);
                return;
            }
            m_AccountFieldsXmlElement = doc.DocumentElement;
        }

        private XmlElement m_AccountFieldsXmlElement;

        #endregion

        /// <summary>
        /// Returns the multiplier for a symbol's rate: the cached value, then a subclass value,
        /// then the default rule; the chosen value is stored for later calls.
        /// </summary>
        public double GetRateMult(string symbol)
        {
            double mult;
            if (rateMultipliers_.TryGetValue(symbol, out mult))
                return mult;

            // Subclasses can override TryGetRateMult to supply a multiplier; the base version
            // always declines.
            if (TryGetRateMult(symbol, out mult))
            {
                rateMultipliers_[symbol] = mult;
                return mult;
            }

            mult = 1.0;
            var tradeplace = m_Core.GetData("", symbol, "trade_place", null) as string;
            // Only symbols whose trade place starts with this prefix can get 0.01; e.g. a stock
            // there maps to 0.01, while a missing ItemInfo leaves the type None and the multiplier
            // 1.0.
            if (!string.IsNullOrEmpty(tradeplace) && tradeplace.StartsWith("תל אביב"))
            {
                var type = ItemType.None;
                ItemInfo ii = m_Core.GetItemInfo(symbol, "");
                if (ii != null)
                    type = ii.ItemType;
                switch (type)
                {
                    case ItemType.Indices:
                    case ItemType.IndicesFunds:
                    case ItemType.Stocks:
                    case ItemType.Bonds:
                    case ItemType.BondsFunds:
					case ItemType.Forex:
					case ItemType.Etfs:
                        mult = 0.01;
                        break;
                }
            }

            rateMultipliers_[symbol] = mult;
            return mult;
        }

        protected virtual bool TryGetRateMult(string symbol, out double mult)
        {
            mult = Double.NaN;
            return false;
        }

        public void ClearRateMultiplersCache()
        {
            // Replacing the dictionary lets the next GetRateMult call recompute every symbol.
            rateMultipliers_ = new ConcurrentDictionary<string, double>();
        }

	    public virtual void DebugPopup(string userId)
	    {
	    }

		public virtual void OnNotification(string msg)
        {
            // A daily-file notification drops cached multipliers, so they are recomputed from
            // current item data.
            if (msg == CoreResult.coredailyFileNotify.ToString())
            {
                ClearRateMultiplersCache();
            }
        }
    }
}
