/*
 * Serves account lists and per-account holdings, orders, executions and cash figures from a SQL
 * Server database, keeping each loaded account in m_AccountsCache. Init defines the fields and
 * starts a one-shot timer whose callback polls the database and then schedules the next poll. A
 * poll either rebuilds m_AccountsList and empties the cache when the pf table changed, or evicts
 * single cached accounts whose rows are newer than what was loaded. Lookups answer from the cache;
 * on a miss, GetDBData adds the account to the cache at once and loads it on a background thread,
 * and the lookup returns null. Locks on m_AccountsCache and m_AccountsList guard the state shared
 * by the timer thread, the fetch threads and callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Lanralin;
using Lanralin.Core;
using System.Data.SqlClient;
using System.Xml;

namespace Solvelin.Ace.AccountProvider
{
    /// <summary>
    /// AccountManager, responsible for all provider methods
    /// </summary>
    public class PelicanAccountManager : AccountManager
    {
        /// <summary>
        /// Earliest pf Upd_dt seen at the last list rebuild; a later minimum on a poll triggers
        /// another rebuild.
        /// </summary>
        private DateTime m_LastUpdateDate = DateTime.MinValue;
        /// <summary>
        /// pf row count at the last rebuild. Both this and m_LastUpdateDate start empty, so the
        /// first poll rebuilds whenever the table has rows; an empty table (count 0, minimum
        /// MinValue) goes to the per-account branch instead.
        /// </summary>
        private int m_PFCount;
        /// <summary>
        /// Set true by each successful query and false by each failure, so the poll's pop-up
        /// appears only when the flag was still true, not on every failed poll.
        /// </summary>
        private bool m_PelicanDBAcessible = true;

        // Account updates scheduler
        private Timer m_RescheduleTimer;

        internal PelicanAccountManager(ICoreServer core) : base(core)
        {
        }

        #region AccountManager Members

        /// <summary>
        /// Do one-time initialization for the provider
        /// </summary>
        public override void Init()
        {
            // Create our account fields
            CreateFields();

            // Load field data
            LoadAccountFieldsData("PelicanAccountColumns.ace");

            // Set our calculator
            Calculator = new PelicanCalculator();
            // Due time 0 and period -1 fire the check once, immediately; each run creates the next
            // one-shot timer in its finally block, so a check never starts before the previous one
            // has ended.
            m_RescheduleTimer = new Timer(CheckForUpdatesThreadMethod, 0, 0, -1);
        }

        public string PelicanConnectionString
        {
            get { return Options == null ? null : Options.ConnectionString; }
        }

        private void CheckForUpdatesThreadMethod(object o)
        {
            Thread.CurrentThread.IsBackground = true;
            // Timer callbacks may run on a reused pool thread, and in .NET Framework a thread name
            // can be set only once, so the name is assigned only when none is set yet.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "AccountsUpdateChecker";
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(PelicanConnectionString);
                // Returns one aggregate row; on an empty table Min and Max come back as DBNull,
                // which the checks below leave as DateTime.MinValue.
                SqlCommand command = new SqlCommand("SELECT count(*), Min(Upd_dt), Max(Upd_dt) from dbo.pf", conn);
                int nRows = 0;
                DateTime minUpdate = DateTime.MinValue, maxUpdate = DateTime.MinValue;
                conn.Open();
                SqlDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                if (reader.HasRows && reader.Read())
                {
                    nRows = (int) reader[0];
                    if (!(reader[1] is DBNull))
                        minUpdate = (DateTime) reader[1];
                    if (!(reader[2] is DBNull))
                        maxUpdate = (DateTime) reader[2];
                }
                reader.Close();

                // Reaching this point means the query succeeded, so a later failure can raise the
                // pop-up again.
                m_PelicanDBAcessible = true;

                // A different row count or a later minimum date means the set of accounts changed.
                // Example: the last rebuild saw 120 rows and this poll sees 121, so the list is
                // rebuilt; with equal counts and dates, only cached accounts are checked for
                // staleness.
                if (nRows != m_PFCount || minUpdate > m_LastUpdateDate)
                {
                    // Account list changed
                    m_LastUpdateDate = minUpdate;
                    m_PFCount = nRows;
                    // Emptying the cache drops every loaded account, so each is reloaded on demand
                    // by the next lookup that misses.
                    lock (m_AccountsCache)
                        m_AccountsCache.Clear();
                    lock (m_AccountsList)
                        m_AccountsList.Clear();

                    // Get list of accounts
                    command = new SqlCommand("select Bank, Branch, Account, Name from cust join pf on cust.cust_id=pf.cust_id", conn);
                    // CloseConnection closes conn when this reader closes; the later conn.Close in
                    // finally is harmless, since SqlConnection allows Close on a closed
                    // connection.
                    reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult | System.Data.CommandBehavior.CloseConnection);
                    if (reader.HasRows)
                    {
                        lock (m_AccountsList)
                        {
                            while (reader.Read())
                            {
                                // List entries carry only their key columns and name; holdings,
                                // orders and figures stay unloaded until a lookup calls GetDBData.
                                PelicanAccount a = new PelicanAccount(this);
                                a.Bank = (int) reader["Bank"];
                                a.Branch = (int) reader["Branch"];
                                a.Account = (int) reader["Account"];
                                a.Name = (string) reader["Name"];
                                m_AccountsList.Add(a);
                            }
                        }
                    }
                    reader.Close();
                    // Raised only after the new list is complete and the reader is closed.
                    OnAccountsRefresh();
                }
                else
                {
                    // The cache stays locked for the whole scan, so lookups and fetch threads
                    // wait, and the cached set cannot change while its Values are enumerated.
                    lock (m_AccountsCache)
                    {
                        command =
                            new SqlCommand(
                                "Select Max(Pf.Upd_dt) as PfDate, Max(Balances.Upd_dt) as BalancesDate from Pf Join Balances on Pf.Pf_Id = Balances.Pf_Id where Bank=@Bank and Branch=@Branch and Account=@Account",
                                conn);
                        
                        // Accounts to evict are collected first, because removing from the
                        // dictionary while enumerating its Values would throw.
                        List<PelicanAccount> accountsToRefresh = new List<PelicanAccount>();

                        // Has anything changed in a specific account?
                        foreach (PelicanAccount account in m_AccountsCache.Values)
                        {
                            // The single command is reused across accounts, so the previous
                            // account's parameters are cleared before adding the next.
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@Bank", account.Bank);
                            command.Parameters.AddWithValue("@Branch", account.Branch);
                            command.Parameters.AddWithValue("@Account", account.Account);
                            // No CloseConnection here, since conn must stay open for the next
                            // account in the loop.
                            reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                            DateTime pfDate = DateTime.MinValue, balancesDate = DateTime.MinValue;
                            if (reader.HasRows && reader.Read())
                            {
                                if (!(reader["PfDate"] is DBNull))
                                    pfDate = (DateTime) reader["PfDate"];
                                if (!(reader["BalancesDate"] is DBNull))
                                    balancesDate = (DateTime) reader["BalancesDate"];
                            }

                            // Refresh if the pf row is newer than the loaded UpdateTime, or the
                            // newest Balances row is newer than the newest holding (MinValue when
                            // there are no holdings, so any dated balance counts). Example: newest
                            // holding 09:00 and newest balance 09:05 gives a refresh.
                            if (pfDate > account.UpdateTime ||
                                balancesDate >
                                (account.AccountHoldings.Count() > 0
                                    ? account.AccountHoldings.Max(x => x.Value.Upd_dt)
                                    : DateTime.MinValue))
                                accountsToRefresh.Add(account);
                            reader.Close();
                        }

                        // After removal, the next lookup for the account misses the cache and
                        // calls GetDBData, which reloads it from the database.
                        foreach (PelicanAccount a in accountsToRefresh)
                        {
                            // Update cache for this account, invalidate the cache for this account
                            m_AccountsCache.Remove(a.Id);
                            // Notify chooser to re-query for this account
                            OnAccountChanged(a);
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Lanralin.AceLogger.WriteException(ex, "CheckForUpdates: Failed to read the Pelican database");
                // The pop-up is shown only when the flag was still true, so repeated failed polls
                // log each time but pop up once.
                if (m_PelicanDBAcessible)
                    AceLogger.PopUpMessage(TraceEventType.Error, "מנהל חשבונות", "בסיס נתונים פליקן", "לא נגיש");

                m_PelicanDBAcessible = false;
            }
            finally
            {
                // Runs on success and on SqlException; the new timer fires once after
                // CheckForUpdatesPeriod minutes, since a -1 ms period disables repetition.
                conn.Close();
                // Reschedule update check
                m_RescheduleTimer = new Timer(CheckForUpdatesThreadMethod, 0, TimeSpan.FromMinutes(Options.CheckForUpdatesPeriod),
                    TimeSpan.FromMilliseconds(-1));
            }
        }

        /// <summary>
        /// Create Pelican account fields
        /// </summary>
        private void CreateFields()
        {
            // GetData compares field.Symbol with lowercase forms of these names (buyamount,
            // cash_ils, marginsoverdrawpercentage...), so renaming a field here requires changing
            // those cases too.
            DefineField("MorningAvgBuyRate", "שער קניה ממוצע בוקר", typeof (double));
            DefineField("AvgBuyRate", "שער קניה ממוצע", typeof (double));
            DefineField("BuyAmount", "יתרה נוכחית", typeof (double));
            DefineField("MorningParVal", "יתרת בוקר", typeof (double));

            DefineField("SimAmount", "יתרת סימולציות", typeof (double));
            DefineField("AvgSimBuyRate", "שער קניה ממוצע לסימולציות", typeof (double));

            DefineField("Cash_ILS", "מזומן בש\"ח", typeof (double));
            DefineField("Credit_ILS", "אשראי", typeof (double));
            DefineField("Margins", "בטחונות", typeof (double));
            DefineField("MarginsOverdrawPercentage", "בטחונות יתר", typeof (double));
        }

        public override string ChooserTypeName
        {
            get { return "Solvelin.Ace.UI.PelicanAccountChooser"; }
        }

        public override bool Enabled
        {
            // Depends only on m_AccountsCache existing, not on whether the database is reachable.
            get { return m_AccountsCache != null; }
        }

        /// <summary>
        /// Return the list of accounts which can be chosen by the specified user
        /// </summary>
        /// <param name="userId">User ID asking for the account choice.  This value is the value which should be authenticated with the external entitlement service to determine this user's permissions</param>
        /// <returns>List of account information</returns>
        public override List<IAceAccount> GetAccounts(string userId)
        {
            // Returns a new list copy, so callers' enumeration is unaffected by later rebuilds;
            // userId does not filter, so every caller gets every account.
            return new List<IAceAccount>(m_AccountsList);
        }

        /// <summary>
        /// Get the specified account's folder listing
        /// </summary>
        /// <param name="userId">User ID asking for the account choice.  This value is the value which should be authenticated with the external entitlement service to determine this user's permissions</param>
        /// <param name="account">Account for which to retrieve listing</param>
        /// <returns>Account folder listing</returns>
        public override AceAccountHoldings GetHoldings(string userId, IAceAccount account)
        {
            // A hit returns the cached holdings object itself, which a fetch thread may still be
            // filling. A miss starts a background load and returns null. account must be a
            // PelicanAccount, or the cast throws.
            lock (m_AccountsCache)
                if (m_AccountsCache.ContainsKey(account.Id))
                    return m_AccountsCache[account.Id].AccountHoldings;
                else
                {
                    GetDBData((PelicanAccount) account);
                    return null;
                }
        }

        /// <summary>
        /// Set the account to be used by the data provider, all data retrieval methods after this call
        /// should reference the account set here
        /// </summary>
        /// <param name="account">Account to use</param>
        public override void SetAccount(IAceAccount account)
        {
        }

        /// <summary>
        /// Get an already known account by its unique key Id
        /// </summary>
        /// <param name="userId">User ID asking for the account choice.  This value is the value which should be authenticated with the external entitlement service to determine this user's permissions</param>
        /// <param name="id">Account ID to retrieve</param>
        /// <returns>The Chooser's account object, previously retrieved by a GetAccounts() call.  This value can be null if the account is not known or found</returns>
        public override IAceAccount GetAccountById(string userId, string id)
        {
            // Null or empty ids return null before the cache is touched.
            if (string.IsNullOrEmpty(id))
                return null;

            lock (m_AccountsCache)
                if (m_AccountsCache.ContainsKey(id))
                    return m_AccountsCache[id];
                else
                {
                    // An unknown id yields a new account built from the id alone. GetDBData caches
                    // it and loads it in the background, so the returned object fills in later. An
                    // id that matches no row stays cached, named with a fixed placeholder if no
                    // Balances rows are found.
                    PelicanAccount ret = new PelicanAccount(this, id);
                    GetDBData(ret);

                    return ret;
                }
        }

        /// <summary>
        /// Retrieve the value of a specific data point within the current account
        /// </summary>
        /// <param name="userId">User ID asking for the account choice.  This value is the value which should be authenticated with the external entitlement service to determine this user's permissions</param>
        /// <param name="item">Item for which to retrieve the data</param>
        /// <param name="field">Field for which to retrieve the data</param>
        /// <param name="context">Query context (with values filled in for each of the symbols specified in RequiredContext property for the provided field)</param>
        /// <param name="update">To allow the data provider to tell when this value was last updated, pass in DateTime.MinValue to signify it is unknown</param>
        /// <returns>Retrieved value of Item:Field:Context, including an error object if any error occurred</returns>
        public override object GetData(string userId, Item item, Field field, Context context, out DateTime update)
        {
            // update is not assigned anywhere else, so every caller receives MinValue (unknown).
            update = DateTime.MinValue;
            if (item == null || field == null || context == null)
                return null;

            // Get account
            IAceAccount acc = GetAccountById(userId, context["account"]);
            if (acc == null)
                return null;

            PelicanAccount account = acc as PelicanAccount;
            if (account == null)
                return null;

            // Get account from cache
            lock (m_AccountsCache)
                if (!m_AccountsCache.ContainsKey(account.Id))
                {
                    // GetAccountById has already put unknown ids into the cache, so this branch is
                    // normally reached only if the account was evicted between the two locks.
                    // Otherwise the cached object is read even while its load is still running.
                    GetDBData(account);
                    return null;
                }
                else
                {
                    PelicanAccount pelicanAccount = m_AccountsCache[account.Id] as PelicanAccount;
                    if (pelicanAccount == null)
                        return null;

                    // Account-level figures are answered without regard to item; every other
                    // symbol requires the item to be among the account's holdings.
                    switch (field.Symbol)
                    {
                        case "cash_ils":
                            return pelicanAccount.ValueNis;
                        case "credit_ils":
                            return pelicanAccount.Credit;
                        case "margins":
                            return pelicanAccount.Margins;
                        case "marginsoverdrawpercentage":
                            return pelicanAccount.MarginsOverdrawPerc;
                        default:
                            if (!pelicanAccount.AccountHoldings.ContainsKey(item))
                                return null;
                            break;
                    }

                    AceHolding holding = pelicanAccount.AccountHoldings[item];
                    if (holding == null)
                        return null;

                    // Symbols matching neither switch, including unknown ones, end with null.
                    switch (field.Symbol)
                    {
                        case "buyamount":
                            return holding.CurrentParVal;
                        case "avgbuyrate":
                            return holding.AvgBuyRate;
                        case "morningavgbuyrate":
                            return holding.MorningAvgBuyRate;
                        case "morningparval":
                            return holding.MorningParVal;
                        case "simamount":
                            return holding.SimParVal;
                        case "avgsimbuyrate":
                            return holding.SimAvgBuyRate;
                    }

                    return null;
                }
        }

        /// <summary>
        /// Checking and adding under one lock means concurrent misses for the same id start only
        /// one fetch thread. If the id is already cached, the passed object is ignored even when it
        /// is a different instance.
        /// </summary>
        private void GetDBData(PelicanAccount account)
        {
            lock (m_AccountsCache)
            {
                if (m_AccountsCache.ContainsKey(account.Id))
                    return;
                m_AccountsCache.Add(account.Id, account);
            }
            // Each load runs on its own thread; IsBackground keeps it from holding the process
            // open.
            Thread t = new Thread(GetDBAccountDataThreadMethod);
            t.IsBackground = true;
            t.Name = "PelicanDBFetcher";
            t.Start(account);
        }

        private void GetDBAccountDataThreadMethod(object o)
        {
            PelicanAccount account = o as PelicanAccount;
            if (account == null)
                return;

            // Cleared under the cache lock because GetData and the order and execution getters
            // read these collections under that same lock.
            lock (m_AccountsCache)
            {
                account.AccountHoldings.Clear();
                account.Orders.Clear();
                account.Executions.Clear();
            }

            RefreshSimulationsInCache(account);

            SqlConnection conn = new SqlConnection(PelicanConnectionString);
            SqlCommand command =
                new SqlCommand(
                    "select Pf_id, Bank, Branch, Account, Name, Val_nis, Credit,Margins,Margins_overdraw_perc, pf.Upd_dt from cust join pf on cust.cust_id=pf.cust_id where bank=@bank and branch=@branch and account=@account",
                    conn);
            command.Parameters.AddWithValue("@Bank", account.Bank);
            command.Parameters.AddWithValue("@Branch", account.Branch);
            command.Parameters.AddWithValue("@Account", account.Account);
            SqlDataReader reader = null;

            try
            {
                conn.Open();
                reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                m_PelicanDBAcessible = true;
                int pfId = 0;

                // If several pf rows match, the last one wins; if none match, pfId stays 0 and the
                // account keeps its previous figures.
                if (reader.HasRows)
                    while (reader.Read())
                    {
                        account.ValueNis = (double) reader["Val_nis"];
                        account.Credit = (double) reader["Credit"];
                        account.Margins = (double) reader["Margins"];
                        account.MarginsOverdrawPerc = (double) reader["Margins_overdraw_perc"];
                        account.AccountName = (string) reader["Name"];
                        account.UpdateTime = (DateTime) reader["Upd_dt"];
                        pfId = (int) reader["Pf_id"];
                    }
                reader.Close();

                command = new SqlCommand("Select Poz_sec_code, Par_val, Avg_buy_rate, Upd_dt from Balances Where Pf_id = @Pf_id", conn);
                command.Parameters.AddWithValue("@Pf_id", pfId);
                reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                // When no Balances rows come back, the account's Name and AccountName are both set
                // to a fixed placeholder text.
                if (reader.HasRows)
                    while (reader.Read())
                    {
                        // Holding keys use the code's text, as the deals loop below also does, so
                        // deals are later compared against items built the same way.
                        Item i = new Item(reader["Poz_sec_code"].ToString());
                        AceHolding holding;
                        // Only the dictionary lookup and insert are locked; the field assignments
                        // below are not.
                        lock (m_AccountsCache)
                        {
                            if (account.AccountHoldings.ContainsKey(i))
                                holding = account.AccountHoldings[i];
                            else
                            {
                                holding = new AceHolding(i);
                                account.AccountHoldings.Add(i, holding);
                            }
                        }
                        holding.CurrentParVal = (double) reader["Par_val"];
                        // Morning and current figures start equal; the deals pass below then moves
                        // only the current ones.
                        holding.MorningAvgBuyRate = holding.AvgBuyRate = (double) reader["Avg_buy_rate"];
                        holding.MorningParVal = (double) reader["Par_val"];
                        holding.Upd_dt = (DateTime) reader["Upd_dt"];
                    }
                else
                    account.Name = account.AccountName = "חשבון לא קיים";

                reader.Close();

                // Rows with Kind "O" become orders and rows with "E" become executions; any other
                // kind is skipped.
                command =
                    new SqlCommand(
                        "Select * from Deals1 where Bank=@Bank and Branch=@Branch and Account=@Account",
                        conn);
                command.Parameters.AddWithValue("@Bank", account.Bank);
                command.Parameters.AddWithValue("@Branch", account.Branch);
                command.Parameters.AddWithValue("@Account", account.Account);
                reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                if (reader.HasRows)
                    while (reader.Read())
                    {
                        string kind = (string)reader["Kind"];
                        Item item = new Item(((int)reader["Poz_sec_code"]).ToString());
                        double amount = (double)reader["Par_val"];
                        DateTime tm = (DateTime)reader["Tm"];
                        double rate = (double)reader["Rate"];
                        int seq = (int)reader["Seq"];

                        if (kind == "O")            // Ordered
                        {
                            // The sign of Par_val sets the direction: positive is BUY, while zero
                            // or negative is SELL.
                            AceOrder i = new AceOrder(item)
                            {
                                OrderAmount = amount,
                                BuySell = (amount > 0) ? "BUY" : "SELL",
                                OrderTime = tm,
                                Price = rate,
                                OrderID = seq,
                                OrderSource = ""
                            };

                            account.Orders.Add(i);
                        }
                        else if (kind == "E")       // Executed
                        {
                            // Amount keeps its sign, so sells subtract in the holding totals
                            // below.
                            AceExecution i = new AceExecution(item)
                            {
                                Amount = amount,
                                Price = rate,
                                TradeTime = tm,
                                Type = ExecutionType.Actual,
                                TradeID = seq
                            };

                            account.Executions.Add(i);
                        }
                    }

                reader.Close();

                // Only items with a Balances row are recomputed; deals on other items stay in
                // Orders and Executions but create no holding. The foreach body runs on this
                // thread; AsParallel affects only the queries.
                foreach (AceHolding holding in account.AccountHoldings.Values.AsParallel())
                {
                    var execs = account.Executions.AsParallel().Where(x => x.Item == holding.Item);
                    var ordrs = account.Orders.AsParallel().Where(x => x.Item == holding.Item);

                    if (execs.Count() > 0)
                    {
                        // Example: morning 1000, executions +200 and -50 give 1150.
                        holding.CurrentParVal = holding.MorningParVal + execs.Sum(x => x.Amount);
                        // Weighted by absolute deal value: morning 1000 at 10 plus an execution of
                        // +200 at 12 gives (10000 + 2400) / (1000 + 200) = 10.33.
                        holding.AvgBuyRate = (Math.Abs(holding.MorningParVal * holding.MorningAvgBuyRate) + execs.Sum(x => Math.Abs(x.Price * x.Amount)))
                            / (holding.MorningParVal + execs.Sum(x => Math.Abs(x.Amount)));
                    }

                    if (ordrs.Count() > 0)
                    {
                        // Buy and sell totals are kept separately, and the sell total stays
                        // negative: orders +300, -100 and -50 give a buy total of 300 and a sell
                        // total of -150.
                        holding.OpenBuyOrdersParVal = ordrs.Where(x => x.OrderAmount > 0).Sum(x => x.OrderAmount);
                        holding.OpenSellOrdersParVal = ordrs.Where(x => x.OrderAmount < 0).Sum(x => x.OrderAmount);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure here only logs and clears the flag; no pop-up is shown.
                Lanralin.AceLogger.WriteException(ex, "GetDBAccountDataThreadMethod: Failed to read the Pelican database");
                m_PelicanDBAcessible = false;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
                // Raised on success and on failure. After a failure the account stays cached with
                // whatever was loaded, and it is reloaded only when a poll evicts it or clears the
                // cache.
                OnAccountChanged(account);
            }
        }

        /// <summary>
        /// Retrieve the list of orders for the specified account
        /// </summary>
        /// <param name="account">Account for which to retrieve orders</param>
        /// <returns>List of orders</returns>
        public AceOrder[] GetAccountOrders(PelicanAccount account)
        {
            // Callers get new order objects built under the lock, so later clears do not affect
            // them; TASEOrderID and OrderID both take the cached OrderID. A miss starts a load and
            // returns null.
            lock (m_AccountsCache)
                if (m_AccountsCache.ContainsKey(account.Id))
                    return
                        ((PelicanAccount) m_AccountsCache[account.Id]).Orders.Select(
                            x =>
                                new AceOrder(x.Item)
                                {
                                    FilledAmount = x.FilledAmount,
                                    BuySell = x.BuySell,
                                    OrderAmount = x.OrderAmount,
                                    Price = x.Price,
                                    OrderTime = x.OrderTime,
                                    TASEOrderID = x.OrderID,
                                    OrderID = x.OrderID,
                                    OrderSource = x.OrderSource
                                }).ToArray();
                else
                {
                    GetDBData(account);
                    return null;
                }
        }

        /// <summary>
        /// Retrieve the list of execution for the specified account
        /// </summary>
        /// <param name="account">Account for which to retrieve executions</param>
        /// <returns>List of executions</returns>
        public AceExecution[] GetAccountExecutions(PelicanAccount account)
        {
            // Returns new execution objects with Type forced to Actual; a miss starts a load and
            // returns null.
            lock (m_AccountsCache)
                if (m_AccountsCache.ContainsKey(account.Id))
                    return
                        ((PelicanAccount) m_AccountsCache[account.Id]).Executions.Select(
                            x =>
                                new AceExecution(x.Item)
                                {
                                    Amount = x.Amount,
                                    Price = x.Price,
                                    Commission = x.Commission,
                                    TradeTime = x.TradeTime,
                                    TradeID = x.TradeID,
                                    Type = ExecutionType.Actual
                                }).ToArray();
                else
                {
                    GetDBData(account);
                    return null;
                }
        }

        public override void AppendStatus(XmlDocument doc, XmlElement root)
        {
            // The status element carries only the connection string, or no value when Options is
            // null.
            root.SetAttribute("ConnectionString", PelicanConnectionString);
        }

        #endregion
    }
}
