namespace Solvelin.Ace.AccountProvider
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Threading;
    using System.Xml;
    using System.IO;
    using Lanralin;
    using Lanralin.Core;
    using Lanralin.Core.Calculator;
    using System.Xml.Linq;

    /// <summary>
    /// This account manager connects to the Pozisia DB (accounts.setup database)
    /// To get account holdings
    /// </summary>
    public class PozisiaAccountManager : AccountManager
    {
        /// <summary>
        /// One-shot timer that is replaced after every check instead of running on a period, so a
        /// slow check never overlaps the next one.
        /// </summary>
        private Timer m_RescheduleTimer = null;
        private DateTime m_LastUpdateDate = DateTime.MinValue;
        private bool m_PozisiaDBAcessible = true;

        /// <summary>
        /// Filled only from the non-local securities export; holdings whose symbol is missing here
        /// fall back to ILS.
        /// </summary>
        private Dictionary<string, string> m_ItemCurrencyDictionary = new Dictionary<string, string>(); // this dictionary holds the items and their currency

        #region Life Cycle

        // construction, INitialization and clean up
        internal PozisiaAccountManager(ICoreServer core) : base(core) { }

        public override void Init()
        {
            Logger.WriteInfo("Init PozisiaAccountManager. Connection String = {0}", PozisiaConnectionString);

            this.CreateFields();
            LoadAccountFieldsData("PozisiaAccountColumns.ace");

            this.Calculator = new PozisiaCalculator();

            // now that we made sure that this is valid period, start the updates threads
            // the first time we use 0 as a time so it starts immediately
            m_RescheduleTimer = new Timer(this.CheckForUpdatesThreadMethod, 0, 0, Timeout.Infinite);
        }

        /// <summary>
        /// the connection string for the Pozisia DB, this is a configuration option
        /// </summary>
        public string PozisiaConnectionString
        {
            get
            {
                if (this.Options == null)
                    return null;
                else
                    return this.Options.ConnectionString;
            }
        } //PozisiaConnectionString

        private DateTime GetDateTime(object o)
        {
            // A NULL or DBNull date maps to DateTime.MinValue, which the update check reads as an
            // empty database.
            if ((o == null) || (o is DBNull))
                return DateTime.MinValue;
            else
                return (DateTime)o;
        } //GetDateTime



        /// <summary>
        /// check if it is a new day, i.e. we need to start with the sims from 0
        /// </summary>
        private void CheckForUpdatesThreadMethod(object o)
        {
            // Timer callbacks run on pool threads, so this marks and names whichever pool thread
            // runs the check.
            Thread.CurrentThread.IsBackground = true;
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "AccountsUpdateChecker";
            SqlConnection conn = null;
            try
            {
                // 1. check if there were updates
                conn = new SqlConnection(this.PozisiaConnectionString);
                string sql = "SELECT dbo.dbver2()";
                SqlCommand cmd = new SqlCommand(sql, conn);
                SqlDataReader dr;

                DateTime newDate = DateTime.MinValue;
                conn.Open();

                string dbversion = string.Empty;
                // The timeout is the check period in minutes turned into seconds, e.g. a 5-minute
                // period gives 300 seconds, so one query never outlasts the interval.
                cmd.CommandTimeout = this.Options.CheckForUpdatesPeriod * 60;
                dr = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                if (dr.HasRows)
                {
                    dr.Read();
                    dbversion = (string)dr[0];
                }
                dr.Close();

                // The union gives the latest change date of each table, and sorting descending
                // puts the newer one first, so the first row read is the overall latest change.
                sql = "(select max(upd_dt)as d from bank_Input union select max(rec_dt)as d from sec_state_override) order by d desc";
                SqlCommand cmd2 = new SqlCommand(sql, conn);
                dr = cmd2.ExecuteReader(System.Data.CommandBehavior.SingleResult);

                m_PozisiaDBAcessible = true;
                bool dataChanged = false;

                if (dr.HasRows)
                {
                    dr.Read();
                    newDate = GetDateTime(dr[0]);
                    // MinValue here means both maxima were NULL, so the tables hold no rows.
                    if (newDate == DateTime.MinValue)
                    {
                        m_PozisiaDBAcessible = false;
                        AceLogger.WriteError("PozisiaAccountManager: DB is empty");
                    }
                    else
                    {
                        // Only a strictly newer date clears the cache, so the next lookups reload
                        // every account from the database.
                        if (newDate > m_LastUpdateDate)
                        {
                            m_LastUpdateDate = newDate;
                            lock (m_AccountsCache)
                                m_AccountsCache.Clear();

                            dataChanged = true;
                            Logger.WriteInfo("PozisiaAccountManager: DB version {0}. data date {1}", dbversion, newDate);
                        }
                    }
                }
                dr.Close();

                if (dataChanged)
                {
                    // Rebuilt from scratch each time the data changes, so symbols that left the
                    // export do not keep an old currency.
                    lock (m_ItemCurrencyDictionary)
                        m_ItemCurrencyDictionary.Clear();

                    XElement root = XElement.Parse(@"<AceExternalItems></AceExternalItems>");
                    root.Add(new XAttribute(@"Source", @"Pozisia"));
                    root.Add(new XAttribute(@"Version", @"ll"));
                    root.Add(new XAttribute(@"CreateAT", DateTime.Now.ToString()));

                    // add the cash item
                    root.Add(new XElement(@"AceItem",
                        new XAttribute(@"Symbol", @"ACE999999"),
                        new XAttribute(@"Name", @"מזומן לקבל"),
                        new XAttribute(@"SourceCurrency",@"ILS")));

                    // 2. read the DB
                    cmd = new SqlCommand("tNonTaseSecs4Ace", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Clear();

                    dr = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                    if (dr.HasRows)
                    {
                        XElement itemsElemant;

                        while (dr.Read())
                        {
                            // Only rows of kind 1 are exported as items; holdings of other kinds
                            // become cash in the account loader.
                            if (dr["Bal_kind"].ToString() != "1")
                                continue;

                            string symbol = dr["pisin"].ToString();
                            string code = dr["ISA_Code"].ToString();

                            XElement itemEl = new XElement(@"AceItem",new XAttribute(@"Symbol", symbol),
                                new XAttribute(@"SourceSymbol", symbol),
                                new XAttribute(@"Name", dr["Disp_name"].ToString()),
                                new XAttribute(@"SourceCurrency", code));
                            itemEl.Add(new XElement(@"FieldValue",
                                new XAttribute(@"Field", @"type"),
                                new XAttribute(@"Value", dr["Channel_descp"].ToString())));
                            itemEl.Add(new XElement(@"FieldValue",
                                new XAttribute(@"Field", @"branch"),
                                new XAttribute(@"Value", dr["Sub_channel_descp"].ToString())));
                            itemEl.Add(new XElement(@"FieldValue",
                                new XAttribute(@"Field", @"currency"),
                                new XAttribute(@"Value", code)));

                            root.Add(itemEl);

                            // The symbol is the raw pisin, while holdings look up the item symbol;
                            // the two match only where the item symbol equals the pisin.
                            lock (m_ItemCurrencyDictionary)
                                m_ItemCurrencyDictionary[symbol] = code;
                        } // while there are records

                        itemsElemant = XElement.Parse(@"<AceExternalFields></AceExternalFields>");
                        itemsElemant.Add(
                            new XElement("Field",
                                new XAttribute(@"Symbol", @"symbol"),
                                new XAttribute(@"Caption", @"סמל"),
                                new XAttribute(@"Description", @"סמל נייר הערך"),
                                new XAttribute(@"DataType", @"System.String"),
                                new XAttribute(@"KnownField", @"Symbol"),
                                new XAttribute(@"Category", @"Basic")
                            )
                        );
                        itemsElemant.Add(
                            new XElement("Field",
                                new XAttribute(@"Symbol", @"name"),
                                new XAttribute(@"Caption", @"שם"),
                                new XAttribute(@"Description", @"שם נייר הערך"),
                                new XAttribute(@"DataType", @"System.String"),
                                new XAttribute(@"KnownField", @"Name"),
                                new XAttribute(@"Category", @"Basic")
                                )
                        );
                        itemsElemant.Add(
                            new XElement("Field",
                                new XAttribute(@"Symbol", @"lasttrade"),
                                new XAttribute(@"Caption", @"שער אחרון"),
                                new XAttribute(@"Description", @"שער אחרון"),
                                new XAttribute(@"DataType", @"System.Double"),
                                new XAttribute(@"KnownField", @"Lasttrade"),
                                new XAttribute(@"Category", @"Trade")
                            )
                        );
                        itemsElemant.Add(
                            new XElement("Field",
                                new XAttribute(@"Symbol", @"type"),
                                new XAttribute(@"Caption", @"type"),
                                new XAttribute(@"Description", @"type of this item"),
                                new XAttribute(@"DataType", @"System.String")
                            )
                        );
                        itemsElemant.Add(
                            new XElement("Field",
                                new XAttribute(@"Symbol", @"branch"),
                                new XAttribute(@"Caption", @"branch"),
                                new XAttribute(@"Description", @"branch of this item"),
                                new XAttribute(@"DataType", @"System.String")
                                )
                        );
                        itemsElemant.Add(
                            new XElement("Field",
                                new XAttribute(@"Symbol", @"currency"),
                                new XAttribute(@"Caption", @"מטבע"),
                                new XAttribute(@"Description", @"currency of this item"),
                                new XAttribute(@"DataType", @"System.String")
                                )
                        );

                        // get it to XData folder
                        string directory = @"XData";
                        int retries = 0;
                        // Saving is tried up to 10 times, 500 ms apart, because the files may be
                        // held open by readers; after the tenth failure the listeners are notified
                        // anyway.
                        while (retries < 10)
                        {
                            try
                            {
                                // The fields file is written before the items file, so if the
                                // second save fails the whole pair is written again on the retry.
                                itemsElemant.Save(Path.Combine(directory, @"Xfields.ace"));
                                root.Save(Path.Combine(directory, @"Xitems.ace"));
                                break;
                            }
                            catch (Exception)
                            {
                                Thread.Sleep(500); // retry after half a second
                                retries++;
                            }
                        }

                        m_Core.NotifyListeners(null, "XData:Reload:" + Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, directory));
                    } // there was NonTase data

                    this.OnAccountsRefresh();
                } // the data changed
            }
            catch (SqlException ex)
            {
                AceLogger.WriteException(ex, "CheckForUpdates: Failed to read the Pozisia database");
                m_PozisiaDBAcessible = false;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "CheckForUpdates: Failed to check for updates");
            }
            finally
            {
                if (conn != null)
                    conn.Close();

                // now make sure we get rescheduled for next updates frequency time
                m_RescheduleTimer = new Timer(this.CheckForUpdatesThreadMethod, 0, TimeSpan.FromMinutes(Options.CheckForUpdatesPeriod), TimeSpan.FromMilliseconds(-1));
            } // of finally
        } //CheckForUpdatesThreadMethod ////


        private void CreateFields()
        {
            this.DefineField("AvgBuyRate", @"שער קניה ממוצע", typeof(double));
            this.DefineField("BuyAmount", @"יתרה נוכחית", typeof(double));
            this.DefineField("MorningParVal", @"יתרת בוקר", typeof(double));
            this.DefineField("SimAmount", @"יתרת סימולציות", typeof(double));
            this.DefineField("AvgSimBuyRate", @"שער קניה ממוצע לסימולציות", typeof(double));
            this.DefineField("BankValue", @"שווי בנק בש""ח", typeof(double));
            this.DefineField("BankRate", @"שער בנק בש""ח", typeof(double));
            this.DefineField("Currency", @"מטבע", typeof(string));
            this.DefineField("BalanceKind", @"סוג אחזקה", typeof(double));
        } //CreateFields

        #endregion

        #region IAceAccountsProvider Members

        public override string ChooserTypeName
        {
            get { return "Solvelin.Ace.UI.PozAccountChooserControl"; }
        }

        public override bool Enabled
        {
            get
            {
                return (m_AccountsCache != null);
            }
        }

        /// <summary>
        /// Typically we get the accounts from db that the user can read, this is for trading
        /// for pozisia account we use only user's own account from DB so we return null
        /// </summary>
        /// <param name="userId">the ID of the user</param>
        /// <returns>List of IAceAccount objects</returns>
        public override List<IAceAccount> GetAccounts(string userId)
        {
            //Deprecated!
            return null;
        } //GetAccounts

        public override AceAccountHoldings GetHoldings(string userId, IAceAccount account)
        {
            lock (m_AccountsCache)
            {
                // A cache miss returns null and starts a background load; the caller gets the
                // holdings on a later call.
                if (m_AccountsCache.ContainsKey(account.Id))
                {
                    return m_AccountsCache[account.Id].AccountHoldings;
                }
                else
                {
                    // The cast throws if the account passed in is not a PozisiaAccount.
                    GetDBData((PozisiaAccount)account);
                    return null; // account->holdings is null, next time when the data is in acemgr, we will have holdings
                } // do we have this account in the cache
            } // lock cache
        } //GetHoldings ///

        #endregion

        #region private implementation

        public override void SetAccount(IAceAccount account)
        {
            throw new NotSupportedException();
        }

        public override IAceAccount GetAccountById(string userId, string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            lock (m_AccountsCache)
            {
                if (m_AccountsCache.ContainsKey(id))
                {
                    return m_AccountsCache[id];
                }
                else
                {
                    // we just created this account with empty holdings
                    // there are 2 options:
                    // 1. block until we get the GetDBData to "return" the AccountHoldings field.
                    // 2. return it as null now and every time, then when it is ready results are
                    // 3. as #1 but try to synch using the lock notification

                    PozisiaAccount account = new PozisiaAccount(id);
                    // next call starts a background thread that fills the account holdings
                    GetDBData(account);
                    return account;
                } // didn't have it in the cache
            } // lock cache
        } //GetAccountById



        /// <summary>
        /// returns the data for the given field MAY BLOCK for db or calculations!!!
        /// </summary>
        public override object GetData(string userId
            , Item item
            , Field field
            , Context context
            , out DateTime update)
        {
            update = DateTime.MinValue;

            if (item == null || field == null || context == null)
            {
                return null;
            }

            // handle all the pozisia fields on the build in account and on the account from DB
            // do not handle calc fields since these are calculated out of other fields
            PozisiaAccount account = this.GetAccountById(userId, context["account"]) as PozisiaAccount;
            if (account == null)
            {
                return null;
            }

            // GetAccountById has already put the account in the cache, so the miss branch below
            // runs only if the cache was cleared in between.
            lock (m_AccountsCache)
            {
                if (!m_AccountsCache.ContainsKey(account.Id))
                {
                    this.GetDBData(account);
                    return null; // will be available next time
                }

                IAceAccount acc = m_AccountsCache[account.Id];
                if (acc == null)
                    return null;

                if (acc.AccountHoldings == null)
                    return null; // from here I assume it is legal

                if (!acc.AccountHoldings.ContainsKey(item))
                    return null;

                AceHolding h = acc.AccountHoldings[item];

                if (h == null)
                    return null;

                // The field symbols are matched in lower case, while CreateFields defines them in
                // mixed case.
                switch (field.Symbol)
                {
                    case "buyamount":
                        return h.CurrentParVal;

                    case "avgbuyrate":
                        return h.AvgBuyRate;

                    case "morningparval":
                        return h.MorningParVal;

                    case "simamount":
                        return h.SimParVal;

                    case "avgsimbuyrate":
                        return h.SimAvgBuyRate;

                    case "bankvalue":
                        return h.BankValue;

                    case "bankrate":
                        return h.BankRate;

                    case "currency":
                        return h.Currency;

                    case "balancekind":
                        return h.BalanceKind;
                } // switch on field name

            } // lock cache
            return null;
        } //GetData

        /// <summary>
        /// tries to send the account to the cache and start a background thread creating (or refreshing) 
        /// its data. 
        /// </summary>
        private void GetDBData(PozisiaAccount account)
        {
            // 1. try to add the account to the dictionary, if it is already there this guarantees that the thread will not be created
            lock (m_AccountsCache)
            {
                if (m_AccountsCache.ContainsKey(account.Id))
                {
                    return;
                }
                else
                {
                    m_AccountsCache.Add(account.Id, account);
                }
            } // lock

            // 2. start thread method, it will be blocked by the mgr lock
            Thread t = new Thread(GetDBAccountDataThreadMethod);
            t.IsBackground = true;
            t.Start(account);
        } //GetDBData


        /// <summary>
        /// updates the holdings for this account, the account will never be locked from this thread
        /// </summary>
        private void GetDBAccountDataThreadMethod(object o)
        {
            PozisiaAccount a = o as PozisiaAccount;
            int id;
            // Ids that are not numbers, or are 0, are marked as a missing account and never
            // queried.
            if (a == null || !int.TryParse(a.Id, out id) || id == 0)
            {
                a.Name = a.AccountName = @"חשבון לא קיים";
                return;
            }

            // Each change is made under the cache lock, but readers may still see partial
            // holdings while the load runs.
            lock (m_AccountsCache)
                a.AccountHoldings.Clear();

            RefreshSimulationsInCache(a);

            // now do it all over again from the DB
            SqlConnection conn = new SqlConnection(this.PozisiaConnectionString);
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "tHoldings4AceClient";

            cmd.Parameters.AddWithValue("PfSelectionId", id);

            SqlDataReader dr = null;
            double nonTaseCashAmount = 0.0;
            try
            {
                conn.Open();
                // Each result set is read in full before the next; the first set only needs to
                // exist, and its absence means the account does not exist.
                cmd.CommandTimeout = 90;

                dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                m_PozisiaDBAcessible = true;
                if (dr.HasRows)
                {
                    // first result set has details about the account and the client, ignore it
                    while (dr.Read())
                    {
                    }
                }
                else
                {
                    a.Name = a.AccountName = @"חשבון לא קיים";
                    return;
                }

                // move to balances
                if (dr.NextResult() && dr.HasRows)
                {
                    while (dr.Read())
                    {
                        Item item = null;
                        string pisin = dr["pisin"].ToString();
                        // The pattern drops the IIL prefix, its leading zeros and the last
                        // character, e.g. IIL00012345 gives the code 1234.
                        if (pisin.StartsWith(@"IIL"))
                        {
                            // remove leading zeros 
                            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(pisin, @"(^IIL0*)(?<SecCode>.+)(.$)");
                            item = new Item(match.Groups["SecCode"].Value);
                        }
                        else
                        {
                            // create a pisin item
                            item = new Item("Xdata:" + pisin);
                        }

                        // Kind 1 rows are real holdings keyed by item; a repeated item overwrites
                        // the earlier values instead of adding to them.
                        if ((int)dr["bal_kind"] == 1) // 1 is for a real holding
                        {
                            AceHolding h;

                            lock (m_AccountsCache)
                            {
                                if (a.AccountHoldings.ContainsKey(item))
                                {
                                    h = a.AccountHoldings[item];
                                }
                                else
                                {
                                    h = new AceHolding(item);
                                    a.AccountHoldings.Add(item, h);
                                }
                            }

                            h.CurrentParVal = (double)dr["Par_val"];
                            h.AvgBuyRate = (double)dr["Avg_buy_rate"];
                            h.MorningParVal = (double)dr["Par_val"]; // there is no difference in Pozisia AccountManager
                            h.BankValue = (double)dr["Nis_val"];
                            h.BankRate = (double)dr["Rate_nis"];
                            h.BalanceKind = (int)dr["Bal_kind"];

                            string currency;
                            lock (this.m_ItemCurrencyDictionary)
                            {
                                if (!this.m_ItemCurrencyDictionary.TryGetValue(item.Symbol,out currency))
                                    currency = @"ILS";
                            }

                            h.Currency = currency;
                        }
                        else // any other kind is a non-tase balance
                        {
                            // we use 1.0 as the par value for this asset
                            nonTaseCashAmount += (double)dr["Nis_val"];
                        }
                    } // read all balances
                } // there are more result sets with balance details

                // add cash to holdings;
                Item cash = new Item("Xdata:ACE999999");
                AceHolding holding = new AceHolding(cash);
                holding.BankValue = holding.CurrentParVal = nonTaseCashAmount;
                holding.Currency = "ILS";
                // Add throws if this item is already present; that exception is caught below and
                // logged as a database failure.
                lock (m_AccountsCache)
                    a.AccountHoldings.Add(cash, holding);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "GetDBAccountDataThreadMethod: Failed to read the Pozisia database");
                m_PozisiaDBAcessible = false;
            }
            finally
            {
                if (dr != null)
                    dr.Close();

                conn.Close();

                // we will refresh the data even if we got no holdings, next time the call are on the sims the data will be accurate
                this.OnAccountChanged(a);
            }
        } //GetDBAccountDataThreadMethod

        #endregion

        #region IXmlDataAppendStatus
        public override void AppendStatus(XmlDocument doc, XmlElement root)
        {
            root.SetAttribute("ConnectionString",PozisiaConnectionString);
            root.SetAttribute("Connected",m_PozisiaDBAcessible.ToString());
            root.SetAttribute("Update",m_LastUpdateDate.ToString(@"dd-MM-yy HH:mm:ss"));
        } //AppendStatus
        #endregion
    } //class
} //ns
