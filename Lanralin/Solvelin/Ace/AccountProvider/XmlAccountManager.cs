/*
 * Loads accounts and their per-item holdings from a file named by a definitions file: an .xlsx
 * workbook, a CSV file, or an XML accounts file. It serves them through account lookups and
 * per-item field data. Init reads the definition and starts a background thread in CheckFile; that
 * thread calls Load on start, on each CheckInterval timeout, or when m_LoadFileEvent is set. Load
 * re-parses only when the file's write time differs from m_LastUpdateTime, then swaps the result
 * into m_AccountsList. It evicts changed or vanished accounts from m_AccountsCache and raises
 * change events. PlaceAccountInCache refills that cache lazily, and GetData reads from it.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Lanralin;
using Lanralin.Core;
using Lanralin.Collections;
using Solvelin.Ace;

using Field = Lanralin.Core.Field;
using Item = Lanralin.Core.Item;
using Formatter = Lanralin.Core.Formatter;

namespace Solvelin.Ace.AccountProvider
{
    public class XmlAccountManager : AccountManager
    {
        /// <summary>
        /// Set together with m_LoadFileEvent by ReloadAccountDefinition and OnNotification.
        /// CheckFile consumes it by resetting m_LastUpdateTime, so the next Load parses the file
        /// even if its write time has not changed.
        /// </summary>
        bool m_ForceReload;
        /// <summary>
        /// Directory that GetfileName uses to resolve relative file names. OnNotification compares
        /// it with CoreRoot\Accounts to decide whether a reload is needed.
        /// </summary>
        string m_DefaultAccountsPath;

        /// <summary>
        /// Chooses which loader Load calls. LoadAccountDefinition resets it from whether the
        /// definitions file loaded and from the data file's extension.
        /// </summary>
        FileType m_FileType = FileType.XlsX;
        string m_DefinitionsFileName = "AceExcelAccounts.xml";
        string m_XmlAccountsFileName = "AceAccounts.ace";
        /// <summary>
        /// Holds the data file name, check interval, row range, sheet name and column mappings.
        /// LoadAccountDefinition replaces it with a new instance on every call.
        /// </summary>
        AceExcelAccountsDefinition m_XlsDefinitions = new AceExcelAccountsDefinition();
        /// <summary>
        /// Auto-reset, so each Set wakes the polling thread for one pass only. The reload paths set
        /// it to cut the CheckInterval wait short.
        /// </summary>
        AutoResetEvent m_LoadFileEvent = new AutoResetEvent(false);
        /// <summary>
        /// Write time of the last parsed file, recorded by the loaders themselves. Load skips
        /// parsing while the file's LastWriteTime equals it; MinValue makes the next Load parse.
        /// </summary>
        DateTime m_LastUpdateTime = DateTime.MinValue;

        // whether to override definitions when local path starts with CoreRoot
        bool AllowOverrideLocalAccounts = true; 

        internal XmlAccountManager(ICoreServer core)
            : base(core)
        {
        }

        public bool Inited { get; private set; }

        /// <summary>
        /// Guarded by Inited, which is set before any work, so a second call does nothing even if
        /// the first is still running. Definitions come from the relative "Accounts" directory; the
        /// polling thread is a background thread, so it does not keep the process alive.
        /// </summary>
        public override void Init()
        {
            if (Inited) return;
            Inited = true;

            string def_path = "Accounts";
            // onInit is true only here, so only this first definition decides
            // AllowOverrideLocalAccounts for the rest of the run.
            LoadAccountDefinition(def_path, true);

            Calculator = new XmlAccountCalculator();
            // The thread runs CheckFile's endless loop. Its first pass loads right away, so
            // accounts appear without waiting for the first interval.
            Thread t = new Thread(new ParameterizedThreadStart(CheckFile))
            {
                IsBackground = true,
                Name = m_FileType.ToString() + " Account File Read"
            };
            t.Start();
        }

        /// <summary>
        /// Sets m_DefaultAccountsPath first, because GetfileName resolves relative names against
        /// it. If the definitions XML fails to load, it falls back to the fixed XML accounts file
        /// with no polling interval. Otherwise it resolves the file named in the definition and
        /// picks the type from its extension. In both cases it then reloads column data, recreates
        /// the fixed fields and, for spreadsheets, defines the extra columns as fields.
        /// </summary>
        void LoadAccountDefinition(string path, bool onInit = false)
        {
            m_DefaultAccountsPath = path;
            m_XlsDefinitions = new AceExcelAccountsDefinition();
            if (!m_XlsDefinitions.Load(Path.Combine(path, m_DefinitionsFileName)))
            {
                //! only first listed definition files matter                
                if(onInit)
                    AllowOverrideLocalAccounts = !Path.IsPathRooted(m_XlsDefinitions.ExcelFileName);

                m_FileType = FileType.Xml;
                // Resolved relative to the same path, so the fallback file for path "Accounts" is
                // looked up as Accounts\AceAccounts.ace through AceFile.
                m_XlsDefinitions.ExcelFileName = GetfileName(m_XmlAccountsFileName);
                // MaxValue makes CheckFile wait with timeout -1, that is, indefinitely. An XML
                // accounts file is therefore re-read only after an explicit signal, not by
                // polling.
                m_XlsDefinitions.CheckInterval = System.TimeSpan.MaxValue;
                Logger.WriteInfo("XmlAccountManager Init: Read from Xml file {0}", m_XlsDefinitions.ExcelFileName);
            }
            else
            {
                //! only first listed definition files matter; 
                if(onInit)
                    AllowOverrideLocalAccounts = !Path.IsPathRooted(m_XlsDefinitions.ExcelFileName);

                m_XlsDefinitions.ExcelFileName = GetfileName(m_XlsDefinitions.ExcelFileName);
                // Lowercased so the match ignores case. For example, "Data.CSV" gives ".csv" and
                // Csv, "acc.ace" gives Xml, and ".xlsx" or any other extension falls to XlsX.
                var ext = Path.GetExtension(m_XlsDefinitions.ExcelFileName).ToLower();
                if(ext == ".csv")
                    m_FileType = FileType.Csv;
                else if (ext == ".xml" || ext == ".ace")
                    m_FileType = FileType.Xml;
                else
                    m_FileType = FileType.XlsX;
                Logger.WriteInfo("XmlAccountManager Init: Read from Excel file {0} (type {1}) interval {2}", m_XlsDefinitions.ExcelFileName, m_FileType, m_XlsDefinitions.CheckInterval);
            }
            // Runs before CreateFields, which clears the field set and defines the fixed fields
            // again.
            LoadAccountFieldsData("AccountColumns.ace");
            CreateFields();

            // Only the spreadsheet formats have definition columns beyond the fixed holding
            // columns; the XML format reads a fixed set of attributes.
            if (m_FileType == FileType.Csv || m_FileType == FileType.XlsX)
                AddMissingFields();
        }

        /// <summary>
        /// Holds lock(this), the same lock Load uses when it swaps the account list, while it
        /// replaces the definition. It then flags a forced reload and wakes the polling thread, so
        /// the new file is parsed even if its write time matches the old one.
        /// </summary>
        void ReloadAccountDefinition(string path)
        {
            lock (this)
            {
                Logger.WriteInfo("XmlAccountManager: Reloead account from {0}", path);
                LoadAccountDefinition(path);
                m_ForceReload = true;
                m_LoadFileEvent.Set();
            }
        }

        //! adapting old settings vs new columns
        private void AddMissingFields()
        {
            // Lowercase names of the columns that FillExcelAccounts maps onto AceHolding
            // properties. These are skipped because the holding fields already cover them. The
            // comparison lowercases each column name, so "BuyRate" is skipped too.
            HashSet<string> missingSet = new HashSet<string> { "id", "buyrate", "avgbuyrate", "amount", "currentparval", "morningavgbuyrate", "morningparval" };
            // Iterates the mapped field names (the dictionary's values), not the column letters
            // used as keys.
            foreach (string fieldColumn in m_XlsDefinitions.FieldsDictionary.Values)
            {
                if (missingSet.Contains(fieldColumn.FastToLower()))
                    continue;
                var fld = new Field(fieldColumn);
                // A non-null result means the field is already defined, for example by
                // CreateFields, so it is not defined twice.
                var f = this.GetFieldInfo(fld);
                if (f != null)
                    continue;

                Formatter formatter = null;
                string formatterString = m_XlsDefinitions.GetFieldFormatter(fieldColumn);
                if (!String.IsNullOrEmpty(formatterString))
                    formatter = new Formatter(formatterString);
                // Every extra column becomes a double field, even if its cells later hold dates or
                // text. Those values still reach GetData through ItemValues.
                DefineField(fieldColumn, m_XlsDefinitions.GetFieldName(fieldColumn), typeof(double), formatter, m_XlsDefinitions.GetFieldStance(fieldColumn));
            }
            
        }

        /// <summary>
        /// A null name passes through as null, and rooted paths are returned unchanged. A relative
        /// name such as "acc.xlsx" under path "Accounts" becomes AceFile.Instance.GetFile(null,
        /// "Accounts\acc.xlsx", false).
        /// </summary>
        string GetfileName(string fileName)
        {
            if (fileName == null)
                return null;

            if (!Path.IsPathRooted(fileName))
                fileName = AceFile.Instance.GetFile(
                                                null, 
                                                Path.Combine(m_DefaultAccountsPath, fileName),
                                                false);

            return fileName;
        }

        /// <summary>
        /// Clears all fields and defines six fixed ones. Their lowercased symbols, apart from
        /// accountname, are the names GetData's switch answers from the holding itself; the Hebrew
        /// strings are display names.
        /// </summary>
        void CreateFields()
        {
            // clear regular fields ...
            ClearFields();

            // ... and refine by those in XLS or CSV
            DefineField("accountname", "שם חשבון", typeof(string), null, null);
            DefineField("AvgBuyRate", "שער קניה ממוצע", typeof(double), null, null);
            DefineField("BuyAmount", "יתרה נוכחית", typeof(double), null, null);
            DefineField("MorningParVal", "יתרת בוקר", typeof(double), null, null);
            DefineField("SimAmount", "יתרת סימולציות", typeof(double), null, null);
            DefineField("AvgSimBuyRate", "שער קניה ממוצע לסימולציות", typeof(double), null, null);
        }

        /// <summary>
        /// First pass loads at once. Later passes wait on the event for CheckInterval, or without
        /// limit when it is MaxValue, and a forced reload skips the wait. Example: with a 30 second
        /// interval the thread calls WaitOne(30000), and Load then returns early if the write time
        /// has not changed.
        /// </summary>
        void CheckFile(object state)
        {
            bool firstTime = true;
            while (true)
            {
                // A signal arrives while the thread waits in WaitOne, so that pass runs Load with
                // the old m_LastUpdateTime and may skip. The next pass sees the flag, clears the
                // time without waiting, and forces a full parse.
                if (m_ForceReload)
                {
                    m_LastUpdateTime = DateTime.MinValue;
                    m_ForceReload = false;
                }
                else if (!firstTime)
                {
                    int timeOut = -1;
                    if (m_XlsDefinitions.CheckInterval != TimeSpan.MaxValue)
                        timeOut = (int)m_XlsDefinitions.CheckInterval.TotalMilliseconds;
                    m_LoadFileEvent.WaitOne(timeOut);
                }
                firstTime = false;
                Load();
            }
        }

        /// <summary>
        /// Returns quietly when the file is missing or unchanged. Otherwise it parses with the
        /// loader for m_FileType and swaps the new list in under lock(this). When the set of
        /// account ids is the same, it just clears the whole cache. Otherwise it compares each
        /// cached account with its new counterpart, evicts those that differ, and raises events
        /// outside the cache lock.
        /// </summary>
        void Load()
        {
            try
            {
                var fileName = m_XlsDefinitions.ExcelFileName;
                if (!File.Exists(fileName))
                {
                    Logger.WriteInfo("{0} Accounts: file {1} not found", m_FileType, fileName);
                    return;
                }


                var fileInfo = new FileInfo(fileName);
                Logger.WriteVerbose("XmlAccountManager - checking file update time: {0} vs prev {1}", fileInfo.LastWriteTime, m_LastUpdateTime);
                // The loaders update m_LastUpdateTime only after a full parse. A loader that
                // returns an empty list early, or an exception before that point, leaves the old
                // time in place, so the next pass tries again.
                if (fileInfo.LastWriteTime == m_LastUpdateTime)
                    return;

                Logger.WriteInfo("XmlAccountManager: new/updated file {0} - loading", fileInfo.LastWriteTime);

                List<IAceAccount> oldAccounts, newAccounts, removed = new List<IAceAccount>();
                Dictionary<IAceAccount, List<Item>> changed;

                switch (m_FileType)
                {
                    case FileType.XlsX:
                        newAccounts = LoadAccountsFromXls(m_XlsDefinitions);
                        break;
                    case FileType.Csv:
                        newAccounts = LoadAccountsFromCsv(m_XlsDefinitions);
                        break;
                    case FileType.Xml:
                        newAccounts = LoadAccountsFromXml(m_XlsDefinitions.ExcelFileName);
                        break;
                    default:
                        AceLogger.WriteError("XmlAccountManager: unknown file type {0} for file {1}", m_FileType, fileName);
                        return;
                }
                // Same lock as ReloadAccountDefinition, so a definition swap and a list swap do
                // not interleave.
                lock (this)
                {
                    oldAccounts = m_AccountsList;
                    m_AccountsList = newAccounts;
                    // Ids are compared after sorting, so order does not matter: old {B, A} and new
                    // {A, B} count as the same accounts. Holdings may still differ, so the whole
                    // cache is cleared and later lookups fetch the new objects.
                    var orig = oldAccounts.Select(x => x.Id).OrderBy(x => x);
                    var two = m_AccountsList.Select(x => x.Id).OrderBy(x => x);
                    if (orig.SequenceEqual(two)) // same accounts
                    {
                        lock (m_AccountsCache)
                        {
                            m_AccountsCache.Clear();
                        }
                        OnAccountsRefresh();
                        return;
                    }
                }

                // Update Cache accounts: remove deleted accounts, remove unknown holdings from existing accounts, measure
                removed = new List<IAceAccount>();
                changed = new Dictionary<IAceAccount, List<Item>>();
                lock (m_AccountsCache)
                {
                    foreach (var cached in m_AccountsCache.Values)
                    {
                        // Cache entries that are not AceXmlAccount are always evicted, so the next
                        // lookup resolves them against the new list.
                        var cachedXml = cached as AceXmlAccount;
                        if (cachedXml == null)
                        {
                            removed.Add(cached);
                            continue;
                        }

                        var newAcc = m_AccountsList.Find(x => x.Id == cachedXml.Id);
                        if (newAcc == null) // account no longer in file
                        {
                            removed.Add(cachedXml);
                            continue;
                        }
                        var newAccXml = newAcc as AceXmlAccount;

                        var cachedHoldings = cachedXml.AccountHoldings;
                        var newHoldings = newAcc.AccountHoldings;

                        // An account that is still in the file but has no holdings is evicted, and
                        // OnAccountsRefresh is raised once for each such account.
                        if (newHoldings.Count == 0) // remove entire account
                        {
                            removed.Add(cachedXml);
                            OnAccountsRefresh();
                            continue;
                        }

                        // Compares sorted holding symbols. If the sets differ, for example cached
                        // {X, Y} against new {X, Z}, the whole account is evicted instead of being
                        // compared holding by holding.
                        if (!cachedHoldings.Select(x => x.Value.Item.Symbol).OrderBy(x => x).SequenceEqual(newHoldings.Select(x => x.Value.Item.Symbol).OrderBy(x => x)))
                        {
                            removed.Add(cachedXml);
                            continue;
                        }
                        // update changed holdings
                        foreach (var cachedHolding in cachedHoldings)
                        {
                            // Symbol sets are equal at this point, so First finds the matching new
                            // holding. A holding counts as changed if the AceHolding differs or
                            // its extra item values differ by SameItemValues.
                            bool same = cachedHolding.Value.Equals(newHoldings.First(y => y.Value.Item.Equals(cachedHolding.Value.Item)).Value);
                            same &= SameItemValues(cachedXml.ItemValues, newAccXml.ItemValues, cachedHolding.Key.Symbol);
                            if (!same)
                            {
                                if (!changed.ContainsKey(cachedXml))
                                    changed.Add(cachedXml, new List<Item>());
                                changed[cachedXml].Add(cachedHolding.Value.Item);
                            }
                        }
                    }

                    // Materialized with ToList before removing, because the dictionary cannot be
                    // modified while its keys are being enumerated. This drops every key whose
                    // cached value is in removed.
                    foreach (var key in m_AccountsCache.Keys.Where(k => removed.Contains(m_AccountsCache[k])).ToList())
                        m_AccountsCache.Remove(key);

                    // Accounts with changed holdings are evicted by id. The next GetAccountById
                    // then caches the new object from m_AccountsList.
                    foreach (var account in changed.Keys)
                        m_AccountsCache.Remove(account.Id);

                } // unlock cached

                // Raised after the cache lock is released, so handlers that call back into
                // GetAccountById do not run under that lock.
                foreach (var fallen in removed)
                    OnAccountChanged(fallen);

                // One event for each changed item, carrying the cached account object that was
                // just evicted.
                foreach (var account in changed.Keys)
                    foreach (var holding in changed[account])
                        OnAccountHoldingsChanged(account, holding);
            } // try 
            catch (System.Exception e)
            {
                // Any failure is logged and swallowed, so the polling thread keeps looping.
                AceLogger.WriteException(e, "failed to read accounts from file");
            }
        }

        /// <summary>
        /// True when neither side has values for the item, and false when only one side does.
        /// Otherwise every key of v1 must exist in v2: doubles must agree within 1e-6, dates
        /// exactly, and strings by ordinal equality. Only v1's keys are walked, so keys present
        /// only in v2 do not change the result. Example: 1.0000001 against 1.0000005 differ by 4e-7
        /// and count as the same.
        /// </summary>
        bool SameItemValues(DSi<AceXmlAccItemValues> iv1, DSi<AceXmlAccItemValues> iv2, string item)
        {
            AceXmlAccItemValues v1, v2;
            bool exists1 = iv1.TryGetValue(item, out v1);
            bool exists2 = iv2.TryGetValue(item, out v2);
            if (!exists1 && !exists2)
                return true;
            if ((exists1 && !exists2) || (!exists1 && exists2))
                return false;
            foreach (var name in v1.Vals.Keys)
            {
                var val = v1.Vals[name];
                double val2;
                if (!v2.Vals.TryGetValue(name, out val2))
                    return false;
                if (Math.Abs(val - val2) > 1e-6)
                    return false;
            }
            foreach (var name in v1.DateVals.Keys)
            {
                var dt = v1.DateVals[name];
                DateTime dt2;
                if (!v2.DateVals.TryGetValue(name, out dt2))
                    return false;
                if (dt != dt2)
                    return false;
            }
            foreach (var name in v1.StringVals.Keys)
            {
                var val = v1.StringVals[name];
                string val2;
                if (!v2.StringVals.TryGetValue(name, out val2))
                    return false;
                if (val != val2)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A missing or unreadable file gives an empty list and leaves m_LastUpdateTime unchanged.
        /// The file holds Account elements under the root, each with Id and Name attributes and
        /// Item children carrying Id, Amount and BuyRate.
        /// </summary>
        List<IAceAccount> LoadAccountsFromXml(string fileName)
        {
            var ret = new List<IAceAccount>();

            if (!AceFile.Instance.FileExists(null, fileName))
                return ret;

            XmlDocument doc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, fileName))
            {
                AceLogger.WriteError("Cant load accounts file {0}.", fileName);
                return ret;
            }
    
            XmlElement root = doc.DocumentElement;
            XmlNodeList accounts = root.SelectNodes("Account");
            foreach (XmlNode node in accounts)
            {
                XmlElement accElem = node as XmlElement;
                string id = accElem.GetAttribute("Id");
                string name = accElem.GetAttribute("Name");
                // An empty Id attribute still creates an account, because GetAttribute returns an
                // empty string for a missing attribute.
                AceXmlAccount account = new AceXmlAccount(id);
                account.Name = name;
                ret.Add(account);

                XmlNodeList items = node.SelectNodes("Item");
                foreach (XmlNode itemNode in items)
                {
                    XmlElement itemElem = itemNode as XmlElement;
                    string item = itemElem.GetAttribute("Id");
                    string amount = itemElem.GetAttribute("Amount");
                    string buyRate = itemElem.GetAttribute("BuyRate");
                    string value = itemElem.GetAttribute("Value");
                    if (string.IsNullOrEmpty(item))
                    {
                        Logger.WriteWarning("LoadAccounts() - cant make Item from invalid id in account {0}", name);
                        continue;
                    }

                    Item account_item = new Item(item);
                    AceHolding holding;
                    // Repeated item ids in one account share a single holding, and the later
                    // element's values overwrite the earlier ones.
                    if (account.AccountHoldings.ContainsKey(account_item))
                        holding = account.AccountHoldings[account_item];
                    else
                    {
                        holding = new AceHolding(account_item);
                        account.AccountHoldings.Add(account_item, holding);
                    }

                    double bValue = 0;
                    // An empty BuyRate is accepted as 0. A non-numeric one skips the rest of the
                    // item, but the holding was already added to the account and keeps its prior
                    // values.
                    if (buyRate != "" && !double.TryParse(buyRate, out bValue))
                    {
                        Logger.WriteWarning(
                            "LoadAccounts() - bad buy rate {0} for item {1} in account {2}",
                            buyRate, item, name);
                        continue;
                    }
                    holding.AvgBuyRate = bValue;

                    // Amount is required. An empty or non-numeric value skips the item after
                    // AvgBuyRate has already been set. Parsing uses the current culture's number
                    // format.
                    if (!double.TryParse(amount, out bValue))
                    {
                        Logger.WriteWarning(
                            "LoadAccounts() - bad amount {0} for item {1} in account {2}",
                            amount, item, name);
                        continue;
                    }
                    holding.CurrentParVal = bValue;
                }
            }

            var fileInfo = new FileInfo(AceFile.Instance.GetFile(null, fileName, false));
            string msg = "קובץ חשבונות נטען.\n" + "קובץ מעודכן ל- " + fileInfo.LastWriteTime.ToString();
            Logger.WriteInfo("LoadAccounts: {0}", msg);
            // Records the write time, so Load skips this file until it changes.
            m_LastUpdateTime = fileInfo.LastWriteTime;
            return ret;
        }

        /// <summary>
        /// userId is not used, and every caller gets the shared list. Load replaces the reference
        /// rather than changing the old list.
        /// </summary>
        public override List<IAceAccount> GetAccounts(string userId)
        {
            return m_AccountsList;
        }

        public override void SetAccount(IAceAccount account)
        {
            throw new NotSupportedException();
        }


        

        /// <summary>
        /// Goes through PlaceAccountInCache, so repeated calls return the holdings of the same
        /// cached object until Load evicts or clears it.
        /// </summary>
        public override AceAccountHoldings GetHoldings(string userId, IAceAccount account)
        {
            return PlaceAccountInCache(account.Id).AccountHoldings;
        }

        public override string ChooserTypeName
        {
            get { return "Solvelin.Ace.UI.AccountChooser"; }
        }

        /// <summary>
        /// userId is not used; lookups are by id only and go through the cache.
        /// </summary>
        public override IAceAccount GetAccountById(string userId, string id)
        {
            return PlaceAccountInCache(id);
        }

        /// <summary>
        /// Null or empty ids give null. A cached id returns its cached object. Otherwise the
        /// account is found in m_AccountsList, or a placeholder DummyAccount stands in for an
        /// unknown id. That placeholder is cached too, so the miss is not looked up again until
        /// Load clears or evicts it.
        /// </summary>
        IAceAccount PlaceAccountInCache(string id)
        {
            if (id == null)
                return null;
            if (id == string.Empty)
                return null;
            lock (m_AccountsCache)
            {
                if (m_AccountsCache.ContainsKey(id))
                    return m_AccountsCache[id];
                IAceAccount acc = m_AccountsList.Where(x => x.Id == id).FirstOrDefault();
                if (acc == null)
                    acc = new DummyAccount("חשבון לא קיים", "");
                m_AccountsCache.Add(id, acc);

                /*! מכיון שכשטוענים את החשבונות יתכן שחשבונות אלו מכילים סימולציות בפורטפוליו שלהן שעדיין לא נמצאות בקאש של הסימולציות
                    אנחנו צריכים גם שיחשב מייד את החשבונות 
                */
                RefreshSimulationsInCache(acc);

                return acc;
            }
        }

        public override bool Enabled
        {
            // True once any account list has been set; an empty list still counts.
            get { return m_AccountsList != null; }
        }

        /// <summary>
        /// Tries the base class first. It then needs an item, a field, and a context holding
        /// "account", and that account must be an AceXmlAccount. It reads from the cached object,
        /// answers the fixed fields from the holding, and looks other fields up in the account's
        /// ItemValues for the item's symbol. Example: field "Sector" is looked up as "sector" in
        /// Vals, then DateVals, then StringVals.
        /// </summary>
        public override object GetData(string userId, Item item, Field field, Context context, out DateTime update)
        {
            object ret1 = base.GetData(userId, item, field, context, out update);
            if (ret1 != null)
                return ret1;

            // Every path after the base call reports MinValue as the update time.
            update = DateTime.MinValue;
            if (item == null || field == null)
                return null;

            if (context == null)
                return null;

            var account = GetAccountById(userId, context["account"]) as AceXmlAccount;
            if (account == null) // not AceXmlAccount
                return null;

            IAceAccount accountLive;
            lock (m_AccountsCache)
            {
                // Checked again under the lock because Load may have evicted the account since
                // GetAccountById cached it. In that case the result is null until the next lookup.
                if (!m_AccountsCache.ContainsKey(account.Id))
                    return null;
                accountLive = m_AccountsCache[account.Id];
            }
            if (accountLive == null)
                return null; // ??? should not happen
            if (accountLive.AccountHoldings == null)
                return null; // ??? should not happen
            if (!accountLive.AccountHoldings.ContainsKey(item))
                return null;
            AceHolding holding = accountLive.AccountHoldings[item];
            if (holding == null)
                return null;

            // get as regular values
            switch (field.Symbol)
            {
                case "buyamount":
                    return holding.CurrentParVal;
                case "avgbuyrate":
                    return holding.AvgBuyRate;
                case "morningparval":
                    return holding.MorningParVal;
                case "simamount":
                    return holding.SimParVal;
                case "avgsimbuyrate":
                    return holding.SimAvgBuyRate;
            }

            var accLive = accountLive as AceXmlAccount; // live account cache
            if (accLive == null)
                return null;

            AceXmlAccItemValues vals;
            if (!accLive.ItemValues.TryGetValue(item.Symbol, out vals))
                return null;
            // FillExcelAccounts stores these keys lowercased, so lowercasing the field symbol
            // lines the two up.
            var key = field.Symbol.FastToLower();
            double val;
            if (vals.Vals.TryGetValue(key, out val))
                return val;
            DateTime date;
            if (vals.DateVals.TryGetValue(key, out date))
                return date;
            string str;
            if (vals.StringVals.TryGetValue(key, out str))
                return str;
            return null;
        }

        /// <summary>
        /// Writes the file name, the last load time in day-month-year form, and the account and
        /// cache counts. A count is written as an empty string when its collection is null.
        /// </summary>
        public override void AppendStatus(XmlDocument doc, XmlElement root)
        {
            root.SetAttribute("FileName", m_XlsDefinitions.ExcelFileName);
            root.SetAttribute("Update", m_LastUpdateTime.ToString("dd-MM-yy HH:mm:ss"));
            root.SetAttribute("Accounts", m_AccountsList != null ? m_AccountsList.Count.ToString() : "");
            root.SetAttribute("CachedAccounts", m_AccountsCache != null ? m_AccountsCache.Count.ToString() : "");
        }

        /// <summary>
        /// After ISIN data is loaded, spreadsheet files are reloaded, but only when the definition
        /// supports ISIN. A forced reload then maps item ids through Isin2Symbol again. Other file
        /// types only get the base handling.
        /// </summary>
        public override void OnNotification(string msg)
        {
            base.OnNotification(msg);
            if (msg == CoreResult.isinLoadedNotify.ToString())
            {
                if (m_FileType == FileType.XlsX || m_FileType == FileType.Csv)
                {
                    if (m_XlsDefinitions.SupportISIN)
                    {
                        m_ForceReload = true;
                        m_LoadFileEvent.Set();
                    }
                }
                return;
            }

            // When the core root changes, local accounts are re-read from CoreRoot\Accounts,
            // unless the first definition named an absolute data file.
            if (msg == CoreResult.coreRootDirNotify.ToString())
            {
                if (!AllowOverrideLocalAccounts)
                    return;
                string core_root = m_Core.GetCoreProperty("CoreRoot");
                if (!string.IsNullOrEmpty(core_root))
                    core_root = Path.Combine(core_root, "Accounts");
                // new path? reload data
                if (m_DefaultAccountsPath == core_root || !Directory.Exists(core_root))
                    return;
                ReloadAccountDefinition(core_root);
            }
        }

        /// <summary>
        /// Raw strings gathered from sheet or CSV rows. Properties maps account property names to
        /// values, and a later row overwrites an earlier one. Items maps each item id to field name
        /// and value, and the first value for a field wins.
        /// </summary>
        class XlsAccount
        {
            public Dictionary<string, string> Properties = new Dictionary<string, string>();
            public Dictionary<string, Dictionary<string, string>> Items = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// A null result from the reader means the account limit was hit, and it becomes an empty
        /// list. Copy or open errors propagate to Load's catch.
        /// </summary>
        List<IAceAccount> LoadAccountsFromXls(AceExcelAccountsDefinition def)
        {
            var ret = new List<IAceAccount>();

            var accounts = InternalLoadXlsAccounts(def);
            if (accounts == null)
            {
                Logger.WriteWarning("Failed to load xls accounts from file {0}", def.ExcelFileName);
                return ret;
            }
            FillExcelAccounts(def, ret, accounts);
            return ret;
        }

        /// <summary>
        /// Turns the raw strings into AceXmlAccount objects. Each value is tried as a double and as
        /// a DateTime, and an empty value becomes 0. Known columns set holding properties; other
        /// columns go into ItemValues under the lowercased column name, stored as a number if it
        /// parses, else as a date, else as a string. Example: "5" goes to Vals and "abc" to
        /// StringVals.
        /// </summary>
        private void FillExcelAccounts(AceExcelAccountsDefinition def, List<IAceAccount> ret, Dictionary<string, XlsAccount> accounts)
        {
            foreach (var acct_num in accounts.Keys)
            {
                XlsAccount accInfo = accounts[acct_num];
                AceXmlAccount account = new AceXmlAccount(acct_num);
                // An account whose rows supplied no Name gets an empty name.
                string accName;
                account.Name = accInfo.Properties.TryGetValue("Name", out accName) ? accName : string.Empty;
                ret.Add(account);

                foreach (var itemId in accInfo.Items.Keys)
                {
                    var holding = accInfo.Items[itemId];
                    if (string.IsNullOrEmpty(itemId))
                    {
                        Logger.WriteWarning(
                            "LoadXlsAccounts() - cant make Item from invalid id in account {0} {1}",
                            acct_num, account.Name);
                        continue;
                    }

                    // Item ids pass through GetSymbol, so two ids that map to the same symbol
                    // share one holding.
                    var itemSymbol = GetSymbol(itemId);
                    Item item = new Item(itemSymbol);
                    AceHolding accItemHolding;
                    if (account.AccountHoldings.ContainsKey(item))
                        accItemHolding = account.AccountHoldings[item];
                    else
                    {
                        accItemHolding = new AceHolding(item);
                        account.AccountHoldings.Add(item, accItemHolding);
                    }
                    foreach (var key in holding.Keys)
                    {
                        var val = holding[key];
                        // convert string to double/DateTime for later use
                        double dval = double.NaN;
                        DateTime dtval = DateTime.MinValue;
                        var sval = val;
                        // Empty cells give dval 0, so an empty custom column is stored as 0 in
                        // Vals rather than as a string.
                        if (string.IsNullOrEmpty(val))
                            dval = 0;
                        else
                        {
                            // A failed parse leaves NaN. For the holding columns below, NaN is
                            // assigned as is, for example when AvgBuyRate reads "n/a".
                            if (!double.TryParse(val, out dval))
                                dval = double.NaN;
                            if (!DateTime.TryParse(val, out dtval))
                                dtval = DateTime.MinValue;
                        }
                        switch (key.FastToLower())
                        {
                            case "id":
                                if (val != itemId)
                                    AceLogger.WriteError("Internal error: bad item id {0} vs {1}", val, itemId);
                                break;
                            case "buyrate":
                            case "avgbuyrate":
                                accItemHolding.AvgBuyRate = dval;
                                break;
                            case "amount":
                            case "currentparval":
                                accItemHolding.CurrentParVal = dval;
                                break;
                            case "morningavgbuyrate":
                                accItemHolding.MorningAvgBuyRate = dval;
                                break;
                            case "morningparval":
                                accItemHolding.MorningParVal = dval;
                                break;

                            default:
                                AceXmlAccItemValues accValues;
                                if (!account.ItemValues.TryGetValue(itemSymbol, out accValues))
                                {
                                    accValues = new AceXmlAccItemValues();
                                    account.ItemValues[itemSymbol] = accValues;
                                }
                                var fkey = key.FastToLower();
                                if (!double.IsNaN(dval))
                                    accValues.Vals[fkey] = dval;
                                else if(dtval != DateTime.MinValue)
                                    accValues.DateVals[fkey] = dtval;
                                else
                                    accValues.StringVals[fkey] = sval;
                                break;
                        }
                    }
                }
            }

            // Records the write time of the definition's data file after all accounts are built,
            // so Load skips the file until it changes.
            var fileInfo = new FileInfo(def.ExcelFileName);
            string msg = "קובץ חשבונות נטען.\n" + "קובץ מעודכן ל- " + fileInfo.LastWriteTime.ToString();
            Logger.WriteInfo("LoadXlsAccounts: {0}", msg);
            m_LastUpdateTime = fileInfo.LastWriteTime;
        }

        string GetSymbol(string itemId)
        {
            if (itemId == null)
                return null;
            // Lowercased first, then passed to the core's Isin2Symbol.
            return m_Core.Isin2Symbol(itemId.FastToLower());
        }

        /// <summary>
        /// Reads from a uniquely named temporary copy and deletes it in finally, including on the
        /// early null return. It reads every sheet, or only the one named in the definition,
        /// matched ignoring case. Rows outside StartRow and EndRow are skipped, and an EndRow of 0
        /// or less means no upper bound. Each row must yield an account id and an item id before
        /// its fields are stored.
        /// </summary>
        private static Dictionary<string, XlsAccount> InternalLoadXlsAccounts(AceExcelAccountsDefinition def)
        {
            var accounts = new Dictionary<string, XlsAccount>();

            string src_path = def.ExcelFileName;
            string temp_name = Path.Combine(Path.GetTempPath(), "AceExcelAcc-" + Guid.NewGuid() + ".xlsx");
            Logger.WriteInfo("Copying excel source file {0} to '{1}' to avoid locking issues", src_path, temp_name);
            File.Copy(src_path, temp_name);

            var valueTrim = def.TrimValues;

            Logger.WriteVerbose("Opening excel file {0}", temp_name);
            try
            {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(temp_name, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                foreach (Sheet sheet in workbookPart.Workbook.Sheets)
                {
                    WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
                    Logger.WriteVerbose("sheet name='{0}'", sheet.Name);

                    if (!String.IsNullOrEmpty(def.Sheet) && !def.Sheet.Equals(sheet.Name, StringComparison.CurrentCultureIgnoreCase))
                        continue;

                    Logger.WriteVerbose("reading from sheet '{0}'", sheet.Name);
                    SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                    foreach (Row row in sheetData.Elements())
                    {
                        Logger.WriteVerbose("row {0}", row.RowIndex);
                        // RowIndex is the sheet's own row number, which starts at 1, and it is
                        // compared directly with StartRow.
                        if (row.RowIndex < def.StartRow)
                            continue;
                        if (def.EndRow > 0 && row.RowIndex > def.EndRow)
                            continue;
                        Logger.WriteVerbose("Processing row {0}", row.RowIndex);
                        var vals = new Dictionary<string, string>(); // key column
                        foreach (Cell cell in row.Elements())
                        {
                            var colref = cell.CellReference.Value;
                            // Trailing digits are stripped and the rest lowercased, so "AB12"
                            // becomes "ab", matching the lowercase column keys in the definition
                            // dictionaries.
                            colref = Regex.Replace(colref, @"\d+$", "");
                            colref = colref.ToLower();
                            if (!def.AccountPropsDictionary.ContainsKey(colref) && !def.FieldsDictionary.ContainsKey(colref))
                                continue;
                            string val = null;
                            try
                            {
                                val = GetCellValue(workbookPart, cell);
                            }
                            catch (System.Exception ex)
                            {
                                AceLogger.WriteError("xls account load: failed to retrieve value for cell {0}: error = {1}", cell.CellReference.Value, ex.Message);
                            }
                            // Cells that yield null, because they have no value or failed to read,
                            // are not stored, so later lookups treat that column as absent for the
                            // row.
                            if (val != null)
                                vals[colref] = valueTrim ? val.Trim() : val; // column reference to cell value
                        }
                        if (vals.Count == 0)
                        {
                            Logger.WriteVerbose("no values found in row {0}", row.RowIndex);
                            continue;
                        }
                        string accountId = null;
                        if (!vals.TryGetValue(def.AccountIdColumn, out accountId))
                        {
                            AceLogger.WriteError("xls account load: No account id for row {0}", row.RowIndex);
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(accountId))
                        {
                            Logger.WriteVerbose("empty account in row {0}", row.RowIndex);
                            continue;
                        }
                        if (valueTrim)
                            accountId = accountId.Trim();
                        XlsAccount accInfo = null;
                        if (!accounts.TryGetValue(accountId, out accInfo))
                        {
                            // Checked only when a new account id appears. With MaxAccounts 100 and
                            // 100 accounts already gathered, the first row with a new id aborts
                            // the whole load with null.
                            if (accounts.Count >= def.MaxAccounts)
                            {
                                AceLogger.WriteError("Xls accounts: Too many accounts (max={0}) - aborting", def.MaxAccounts);
                                return null;
                            }
                            accInfo = new XlsAccount();
                            accounts.Add(accountId, accInfo);
                        }

                        // set account properties 
                        foreach (var acc_column in def.AccountPropsDictionary.Keys)
                        {
                            string val = null;
                            if (!vals.TryGetValue(acc_column, out val))
                            {
                                Logger.WriteError("No account value in row {0} column {1} - ignoring", row.RowIndex, acc_column);
                                continue;
                            }
                            accInfo.Properties[def.AccountPropsDictionary[acc_column]] = val;
                        }

                        // get item id 
                        string itemId = null;
                        if (!vals.TryGetValue(def.ItemIdColumn, out itemId))
                        {
                            AceLogger.WriteError("No item id for row {0}", row.RowIndex);
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(itemId))
                        {
                            Logger.WriteVerbose("empty item for account {0} in row {1}", accountId, row.RowIndex);
                            continue;
                        }
                        if (valueTrim)
                            itemId = itemId.Trim();
                        // now set regular fields
                        foreach (var col in def.FieldsDictionary.Keys)
                        {
                            string val = null;
                            if (!vals.TryGetValue(col, out val))
                            {
                                AceLogger.WriteError("No item field value in row {0} column {1} - ignoring", row.RowIndex, col);
                                continue;
                            }

                            // An item's dictionary is created only when at least one field column
                            // is present in the row.
                            if (!accInfo.Items.ContainsKey(itemId))
                                accInfo.Items.Add(itemId, new Dictionary<string, string>());

                            var keyval = def.FieldsDictionary[col];
                            // The first value seen for an account, item and field wins; later rows
                            // only log a warning.
                            if (accInfo.Items[itemId].ContainsKey(keyval))
                            {
                                Logger.WriteWarning("multiple values for same account,item,field ({0},{1},{2}) - ignoring", accountId, itemId, keyval);
                                continue;
                            }
                            accInfo.Items[itemId].Add(keyval, val);
                        }
                    }
                }
            }
            }
            finally
            {
                File.Delete(temp_name);
            }
            return accounts;
        }

        /// <summary>
        /// Cells without a DataType hold a number or raw value. That value is converted to a date
        /// string when its style's number format is a date format: ids 14 to 22, or a custom format
        /// whose code contains "mm" or "yy", ignoring case. Dates are written with the current
        /// culture's ToString, which FillExcelAccounts later reads back with DateTime.TryParse.
        /// </summary>
        private static string GetCellValue(WorkbookPart wbPart, Cell cell)
        {
            // Get the string table part containing the values. 
            // Note that this could be null if there are no string values.
            SharedStringTable sst = wbPart.GetPartsOfType<SharedStringTablePart>().Select(p => p.SharedStringTable).FirstOrDefault();

            // Get the cell styles part containing the cell formats and number formats.
            CellFormats cellFormats = wbPart.GetPartsOfType<WorkbookStylesPart>().First().Stylesheet.CellFormats;

            if (cell.DataType == null)
            {
                if (cell.CellValue == null)
                    return null;

                CellFormat cellFormat = null;
                if (cell.StyleIndex != null)
                    cellFormat = cellFormats.Descendants<CellFormat>().ElementAt(Convert.ToInt32(cell.StyleIndex.Value));

                if (cellFormat != null)
                {
                    bool _isDate = cellFormat.NumberFormatId >= 14 && cellFormat.NumberFormatId <= 22;

                    if (!_isDate)
                    {
                        var nfs = wbPart.WorkbookStylesPart.Stylesheet.ChildElements.OfType<NumberingFormats>();
                        bool found = false;

                        foreach (var numberingFormat in nfs)
                        { // Loop through child numberingFormat's...
                            var nfElements = numberingFormat.ChildElements.OfType<NumberingFormat>();
                            foreach (var nfElement in nfElements)
                            {
                                if (nfElement.NumberFormatId.Value == cellFormat.NumberFormatId)
                                {
                                    // The pattern also matches minute formats such as "hh:mm", so
                                    // those cells are converted as dates too.
                                    _isDate = Regex.IsMatch((String)nfElement.FormatCode ?? "", "mm|yy", RegexOptions.IgnoreCase);
                                    found = true;
                                    break;
                                }
                            }
                            if (found)
                                break;
                        }
                    }

                    if (_isDate)
                    {
                        return DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text)).ToString();
                    }
                }

                return cell.CellValue.Text;
            }


            // The code handles strings, Booleans and dates
            // individually. For shared strings, the code looks up the corresponding
            // value in the shared string table. For Booleans, the code converts 
            // the value into the words true or false.
            switch (cell.DataType.Value)
            {
                // Handle shared string.
                case CellValues.SharedString:
                    // Get the shared string item specified by the cell value. The cell value is the zero-based 
                    // index of the shared string item in the shared string table.                
                    return sst.ChildElements[Convert.ToInt32(cell.CellValue.Text)].InnerText;

                // Handle Boolean.
                case CellValues.Boolean:
                    // Any stored text other than "1" gives "false".
                    return (cell.CellValue.Text == "1") ? "true" : "false";

                // Handle date
                case CellValues.Date:
                    return DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text)).ToString();

                // Handle all else.
                default:
                    if (cell.CellValue != null)
                        return cell.CellValue.Text;
                    return null;
            }
        }        

        enum FileType
        {
            None,
            Xml,
            XlsX,
            Csv
        }

        /// <summary>
        /// Same flow as LoadAccountsFromXls, but the raw data comes from the CSV reader.
        /// </summary>
        List<IAceAccount> LoadAccountsFromCsv(AceExcelAccountsDefinition def)
        {
            var ret = new List<IAceAccount>();
            var accounts = InternalLoadCsvAccounts(def);
            if (accounts == null)
            {
                Logger.WriteWarning("Failed to load excel CSV accounts from file {0}", def.ExcelFileName);
                return ret; 
            }
            FillExcelAccounts(def, ret, accounts);
            return ret;
        }

        /// <summary>
        /// Copies the file to a temporary file with the same extension, which DeleteOnClose removes
        /// when the stream closes. Text is decoded as ISO-8859-8-I. Lines are filtered by
        /// zero-based index against StartRow and EndRow. Unlike the xlsx path, values are not
        /// trimmed, and empty cells are dropped before the account and item checks.
        /// </summary>
        private static Dictionary<string, XlsAccount> InternalLoadCsvAccounts(AceExcelAccountsDefinition def)
        {
            var accounts = new Dictionary<string, XlsAccount>();

            string src_path = def.ExcelFileName;
            string temp_name = Path.Combine(Path.GetTempPath(), "AceExcelAcc-" + Guid.NewGuid() + Path.GetExtension(src_path));
            Logger.WriteInfo("Copying excel source file {0} to '{1}' to avoid locking issues", src_path, temp_name);
            File.Copy(src_path, temp_name);

            Logger.WriteVerbose("Reading excel CSV file {0}", temp_name);
            using (var fs = new FileStream(temp_name, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose))
            {
                CSVReader csv = new CSVReader(fs, Encoding.GetEncoding("ISO-8859-8-I"));
                int linecount = csv.GetLineCount();
                if (linecount == 0)
                    return accounts;
                for (int i = 0; i < linecount; i++)
                {
                    var list = csv.GetCSVLine();
                    // GetCSVLine is called before the row checks, so skipped lines are still
                    // consumed and the reader stays aligned with i.
                    if (i < def.StartRow)
                        continue;
                    if (def.EndRow > 0 && i > def.EndRow)
                        continue;

                    Logger.WriteVerbose("LoadAccountsFromCsv({0}) - Processing row {1}", src_path, i);

                    var vals = new Dictionary<string, string>(); // key column

                    for (int j = 0; j < list.Count; j++)
                    {
                        // Column position becomes a letter, so position 0 is "a" and position 3 is
                        // "d", matching the definition's lowercase column keys.
                        char ch = (char)('a' + (byte)j);
                        var colref = ch.ToString();

                        if (!def.AccountPropsDictionary.ContainsKey(colref) && !def.FieldsDictionary.ContainsKey(colref))
                            continue;
                        string val = list[j];
                        if (!string.IsNullOrEmpty(val))
                            vals[colref] = val;
                    }

                    if (vals.Count == 0)
                    {
                        Logger.WriteVerbose("LoadAccountsFromCsv({0}) no values found in row {1}", src_path, i);
                        continue;
                    }

                    string accountId = null;
                    if (!vals.TryGetValue(def.AccountIdColumn, out accountId))
                    {
                        AceLogger.WriteError("csv account load: No account id for row {0}", i);
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(accountId))
                    {
                        Logger.WriteVerbose("empty account in row {0}", i);
                        continue;
                    }

                    XlsAccount accInfo = null;
                    if (!accounts.TryGetValue(accountId, out accInfo))
                    {
                        // Same limit rule as the xlsx reader: the first new account id past
                        // MaxAccounts makes the whole CSV load return null.
                        if (accounts.Count >= def.MaxAccounts)
                        {
                            AceLogger.WriteError("Xls accounts: Too many accounts (max={0}) - aborting", def.MaxAccounts);
                            return null;
                        }
                        accInfo = new XlsAccount();
                        accounts.Add(accountId, accInfo);
                    }

                    // set account properties 
                    foreach (string lowerAccCol in def.AccountPropsDictionary.Keys)
                    {
                        // Lowercased before both lookups, so a definition key is matched against
                        // the lowercase letters built above.
                        var accountCol = lowerAccCol.FastToLower();

                        string val = null;
                        if (!vals.TryGetValue(accountCol, out val))
                        {
                            Logger.WriteError("No account value in row {0} column {1} - ignoring", i, accountCol);
                            continue;
                        }

                        accInfo.Properties[def.AccountPropsDictionary[accountCol]] = val;
                    }

                    string itemId;
                    if (!vals.TryGetValue(def.ItemIdColumn, out itemId))
                    {
                        AceLogger.WriteError("No item id for row {0}", i);
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(itemId))
                    {
                        Logger.WriteVerbose("empty item for account {0} in row {1}", accountId, i);
                        continue;
                    }
                    // now set regular fields
                    foreach (var col in def.FieldsDictionary.Keys)
                    {
                        string val = null;
                        if (!vals.TryGetValue(col, out val))
                        {
                            AceLogger.WriteError("No item field value in row {0} column {1} - ignoring", i, col);
                            continue;
                        }

                        if (!accInfo.Items.ContainsKey(itemId))
                            accInfo.Items.Add(itemId, new Dictionary<string, string>());

                        var keyval = def.FieldsDictionary[col];
                        if (accInfo.Items[itemId].ContainsKey(keyval))
                        {
                            Logger.WriteWarning("multiple values for same account,item,field ({0},{1},{2}) - ignoring", accountId, itemId, keyval);
                            continue;
                        }
                        // The first value for an account, item and field wins, as in the xlsx
                        // reader; the dictionary is returned while the stream is still open, and
                        // closing it deletes the temporary copy.
                        accInfo.Items[itemId].Add(keyval, val);
                    }
                }
                
                return accounts;
            }
        }
    }
}
