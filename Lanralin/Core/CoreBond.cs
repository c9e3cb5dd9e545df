/*
 * Provides bond calculations: bond records are loaded from the database with a CPI multiplier,
 * per-user parameter values and an inflation set are turned into BondMath objects, and these are
 * cached per user and queried for yields, flows and other outputs. It can also solve backwards for
 * the rate that gives a target yield. Start loads the data and creates two timers. One adds a
 * record for each makam until all have one. The other recomputes two gilon interest values from
 * makam yields and pushes them into session parameters. Notifications schedule a debounced reload
 * of the bond data. The m_BondMathCache lock guards both the per-user BondMath cache and the
 * per-user inflation-set name lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;

namespace Lanralin.Core
{
    using TaxMode = Lanralin.FinMath.Bond.TaxMode;
    using Lanralin;
    using Lanralin.FinMath;
    using Lanralin.FinMath.Bond;
    using System.Data.SQLite;

    /// <summary>
    /// Entry point for bond math in the core. All state is per instance, apart from the static
    /// default inflation-set name and the makam rate factor.
    /// </summary>
    public class CoreBond
    {
        public ICoreServer CoreServ { get; private set; }
        public ParamManager2 ParamManager { get; private set; }
        public BondManager BondManager { get; private set; }
        /// <summary>
        /// Built lazily by InfSetParamsInfo. It describes the parameters a newly created inflation
        /// set gets.
        /// </summary>
        List<ParamInfo> m_InfSetParamsInfo;
        public ParamsList ParamsList { get; private set; } 
        /// <summary>
        /// Base parameter names that belong to an inflation set. GetParamsList prefixes only these
        /// with the set name.
        /// </summary>
        HashSet<string> InfSetParams = new HashSet<string>();
        /// <summary>
        /// Field read for an item's last known rate. GetBondMath, CreateBondMath and the rate
        /// solver use it as the current rate.
        /// </summary>
        Field m_LastKnown = new Field("last_known");
        /// <summary>
        /// Per-user cache of the strings built by GetInfSetsNames. It is read and written only
        /// under the m_BondMathCache lock and is cleared together with that cache.
        /// </summary>
        private Dictionary<string, List<string>> m_InfationListNames = new Dictionary<string, List<string>>();
        /// <summary>
        /// Used by GetCurrentInfSet whenever the user's infsetname parameter gives no usable
        /// string.
        /// </summary>
        private static string m_DefaultInfSetName = "bursa";
        public static string DefaultInfSetName { get { return m_DefaultInfSetName; } }

        /// <summary>
        /// Only stores the services and creates the BondManager over the m2k folder of the run
        /// directory; nothing is loaded until Start. The gilon values start at zero, and a calc
        /// time of DateTime.MinValue marks them as not yet computed.
        /// </summary>
        public CoreBond(ICoreServer coreSerer, ParamManager2 paramManager)
        {
            CoreServ = coreSerer;
            ParamManager = paramManager;
            BondManager = new BondManager(Path.Combine(AceFile.Instance.RunDir, "DailyData\\m2k"));
            InitParamsList();
            NewGilonInterest = 0.0;
            GilonInterest = 0.0;
            GilonInterestCalcTime = DateTime.MinValue;
        }

        /// <summary>
        /// Holidays are loaded before the bonds. The CPI multiplier may be NaN if the database read
        /// fails, and it is passed on as is. The two timers are created last, so Start must run
        /// before anything that uses m_Timer or m_MakamRecordTimer.
        /// </summary>
        public void Start()
        {
            BondManager.LoadHolidays();
            double cpimult = GetDBCpiMult();
            BondManager.LoadBondsFromDB(cpimult);
            InitIntrCalcTimer();
            StartAddMakamRecords();
        }

        /// <summary>
        /// Order matters only for readability. Every name here is requested from ParamManager for
        /// each bond calculation. The five names also added to InfSetParams are later qualified
        /// with the inflation-set name: with set "bursa", "YearlyInf" becomes "bursa/YearlyInf"
        /// while "cpi" stays "cpi".
        /// </summary>
        private void InitParamsList()
        {
            ParamsList = new ParamsList();
            ParamsList.Add("CalcDate");
            ParamsList.Add("cpi");
            ParamsList.Add("CpiDate");
            ParamsList.Add("CpiSeason");
            InfSetParams.Add("CpiSeason");
            ParamsList.Add("YearlyInf");
            InfSetParams.Add("YearlyInf");
            ParamsList.Add("NextMonthInf");
            InfSetParams.Add("NextMonthInf");
            ParamsList.Add("PeriodInfs");
            InfSetParams.Add("PeriodInfs");
            ParamsList.Add("NegativeProspectusAfterDate");
            InfSetParams.Add("NegativeProspectusAfterDate");
            ParamsList.Add("Tax");
            ParamsList.Add("Commission");
            ParamsList.Add("HoldCommission");
            ParamsList.Add("PedionCommission");
            ParamsList.Add("LinkedAsset");
            ParamsList.Add("Interest");
        }

        /// <summary>
        /// The list is built once and then reused. The building has no lock, so two first calls at
        /// once may each build one. Only the seasonality entry has a non-empty default: twelve
        /// monthly factors of 1.
        /// </summary>
        public List<ParamInfo> InfSetParamsInfo
        {
            get
            {
                if (m_InfSetParamsInfo == null)
                {
                    m_InfSetParamsInfo = new List<ParamInfo>();
                    m_InfSetParamsInfo.Add(ParamInfo.GetParamInfo("cpiseason", "עונתיות אינפ'", "1 1 1 1 1 1  1 1 1 1 1 1"));
                    m_InfSetParamsInfo.Add(ParamInfo.GetParamInfo("nextmonthinf", "אינפ' חודש הבא", ""));
                    m_InfSetParamsInfo.Add(ParamInfo.GetParamInfo("yearlyinf", "אינפ' שנתית", ""));
                    m_InfSetParamsInfo.Add(ParamInfo.GetParamInfo("negativeprospectusafterdate", "חשב עם אינפ' שלילית מ", ""));
                    m_InfSetParamsInfo.Add(ParamInfo.GetParamInfo("periodinfs", "אינפ' מפורטת", ""));
                }
                return m_InfSetParamsInfo;
            }
        }

        /// <summary>
        /// Handles notification strings from the core. Null or empty messages are ignored.
        /// </summary>
        public void OnNotification(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            // A parameter update for one user drops only that user's cached BondMath objects and
            // inflation-set names. The next calculation for that user rebuilds them from fresh
            // parameter values.
            if (msg == (rx)"^ParamManager upd: (.*)$")
            {
                string userId = rx.D1;
                ClearBondMathCache(userId);
            }
            else if (msg == CoreResult.m2kdailyNotify.ToString()
                || msg == CoreResult.branchesChangedNotify.ToString()
                || msg == CoreResult.coredailyFileNotify.ToString()
                || msg == CoreResult.hierChangedNotify.ToString()
                || msg == CoreResult.lanralinDbNotify.ToString("main")
               )
            {
                // The reload timer is created on first use and shared by all the data-change
                // notifications below.
                if (m_ReloadBondDataTimer == null)
                {
                    m_ReloadBondDataTimer = new Timer(ReloadBondData);
                }
                // Each qualifying notification pushes the single-shot timer 10 seconds ahead,
                // because a period of -1 disables repetition. A burst of notifications therefore
                // produces one reload, 10 seconds after the last one.
                m_ReloadBondDataTimer.Change(10000, -1);
            }
        }

        /// <summary>
        /// Runs on a timer thread. It repeats the Start loading sequence, then clears the provider
        /// caches so that values computed from the old data are recomputed.
        /// </summary>
        private void ReloadBondData(object state)
        {
            Logger.WriteInfo("Reload Bond Data");
            try
            {
                BondManager.LoadHolidays();
                double cpimult = GetDBCpiMult();
                BondManager.LoadBondsFromDB(cpimult);
                CoreServ.ClearProvidersCache();
                // Restarts the makam timer at once with the 5-second period, so AddMakamRecords
                // runs again against the freshly loaded bond data.
                m_MakamRecordTimer.Change(0, m_MakamInterval);
            }
            catch (Exception ex)
            {
                // On any failure the reload is retried as a single shot 30 seconds later, and
                // again after each later failure until a reload succeeds.
                AceLogger.WriteException(ex, $"Failed to reload bond data: retry in 30 sec");
                if (m_ReloadBondDataTimer == null)
                {
                    m_ReloadBondDataTimer = new Timer(ReloadBondData);
                }
                // Reuses the same timer as OnNotification, so a new notification during the wait
                // replaces this retry with its own 10-second delay.
                m_ReloadBondDataTimer.Change(30000, -1);
            }
        }

        /// <summary>
        /// Reads the cpi_mult row from CoreZParams in the "main" database. Any failure gives NaN,
        /// and only the first row is used. These failures include a query error, no rows, or a
        /// value that is neither a double nor parseable text.
        /// </summary>
        public double GetDBCpiMult()
        {
            string query = $"select [value] as cpi_mult from CoreZParams where ParamId = 'cpi_mult'";
            string errorString;
            DataTable dataTable = LanralinDbQueryExecuter.ExecuteQuery("main", query, out errorString, false);
            if (!string.IsNullOrEmpty(errorString) || dataTable.Rows.Count == 0)
            {
                errorString = $"bad query result for cpi_mult {query} ({errorString})";
                AceLogger.WriteError("CpiMult -fail to get cpi mult value from DB {0}", errorString);
                return double.NaN;
            }

            try
            {
                double cpi_mult = double.NaN;
                object cpi_mult_value = dataTable.Rows[0]["cpi_mult"];
                // A stored double is taken directly. Anything else goes through its string form,
                // so a DBNull becomes an empty string, fails double.TryParse and is logged as bad.
                if (cpi_mult_value is double)
                {
                    cpi_mult = (double)cpi_mult_value;
                }
                else if (cpi_mult_value == null || !double.TryParse(cpi_mult_value.ToString(), out cpi_mult))
                {
                    AceLogger.WriteError("CpiMult - bad cpi mult value from DB {0}", (cpi_mult_value ?? "").ToString());
                    return double.NaN;
                }
                return cpi_mult;
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("fail to get cpi_mul from DB: {0}", ex.Message);
                return double.NaN;
            }
        }
        /// <summary>
        /// The user id is not used. The record is looked up in BondManager by the item's symbol
        /// alone, and null means no bond is known for it.
        /// </summary>
        public Lanralin.FinMath.Bond.BondRec GetBondRec(string userId, Item item)
        {
            return (BondManager.GetBondRec(item.Symbol));
        }
        /// <summary>
        /// Fields read from each makam by the two gilon calculations: last known rate, days to
        /// expiration, listed capital and effective yield.
        /// </summary>
        private Field m_KnownField = new Field("last_known");
        private Field m_RedemptionDaysField = new Field("days_2expiration");
        private Field m_CapitalField = new Field("listed_capital");
        private Field m_YieldField = new Field("yield_effective");
        /// <summary>
        /// Period in milliseconds of the makam-record timer, between failed attempts.
        /// </summary>
        private int m_MakamInterval = 5000;

        /// <summary>
        /// Field from which AddMakamRec reads a makam's expiration date.
        /// </summary>
        private Field ExpField4Makam = new Field("_internal_expiration_date_bursa@@k300");

        /// <summary>
        /// Builds the synthetic bond record for one makam and registers it in BondManager. It
        /// returns null, without adding anything, when the item has no info or no expiration date
        /// (a non-DateTime value reads as DateTime.MinValue). AddMakamRecords treats that null as a
        /// reason to stop and retry later.
        /// </summary>
        private Lanralin.FinMath.Bond.BondRec AddMakamRec(string userId, Item item)
        {
            ItemInfo makam_item = this.CoreServ.GetItemInfo(item.Symbol, userId);
            if (makam_item == null || makam_item.Symbol == "")
            {
                return null;
            }

            DateTime expDate = GetFieldDateTime(userId, item, ExpField4Makam);
            if (expDate == DateTime.MinValue)
            {
                return null;
            }

            Lanralin.FinMath.Bond.BondRec bond = GetMakamRec(makam_item, expDate);
            if (bond != null)
            {
                BondManager.AddBondRec(bond);
            }
            return bond;
        }

        /// <summary>
        /// Describes a makam as a bond with no coupons, no linkage and no early redemption. Both
        /// the redemption date and the principal start date are the expiration date, on the ISR
        /// business and trade calendars. Convert.ToInt32 throws FormatException for a non-numeric
        /// symbol, and that exception leaves this method.
        /// </summary>
        public Lanralin.FinMath.Bond.BondRec GetMakamRec(ItemInfo item, DateTime expDate)
        {
            Lanralin.FinMath.Bond.BondRec bond = new Lanralin.FinMath.Bond.BondRec();
            string linkAsset = "ISR";
            bond.BizHolidaysName = linkAsset + "_BIZ";
            bond.TradeHolidaysName = linkAsset + "_TRADE";
            // Both calendars are looked up before any dates are built, because each CouponDate
            // below is built against the business calendar.
            var bizObj = BondManager.Holidays.GetBizDays(bond.BizHolidaysName);
            var tradeObj = BondManager.Holidays.GetBizDays(bond.TradeHolidaysName);
            bond.SetHolidays(bizObj, tradeObj);
            bond.RedemptionDate = new Lanralin.FinMath.Bond.CouponDate(bizObj, expDate, false);
            bond.Code = Convert.ToInt32(item.Symbol);
            bond.Name = item.Name;
            bond.FirstCoupon = 0.0;
            bond.NextCouponDates = new List<CouponDate>();
            bond.StartPrincipalDate = new Lanralin.FinMath.Bond.CouponDate(bizObj, expDate, false);
            bond.PrincipalPercentPerYear = 0.0;
            bond.Principal_PercentFinalYear = 0.0;
            bond.LinkAsset = "";
            bond.LinkagePercent = 0.0;
            bond.LinkAssetBaseValue = 0.0;
            bond.LinkAssetBaseDate = DateTime.MinValue;
            bond.CouponPerYear = 0.0;
            bond.EarlyRedemptionDate = new Lanralin.FinMath.Bond.CouponDate(bizObj, DateTime.MinValue, false);
            bond.ForcedEarlyRedemptionDate = new Lanralin.FinMath.Bond.CouponDate(bizObj, DateTime.MinValue, false);
            bond.BondIssueDate = new Lanralin.FinMath.Bond.CouponDate(bizObj, DateTime.MinValue, false);
            bond.XDays = 0;
            bond.IsVariableCoupon = BondRec.VariableCouponType.NotVariable;
            bond.VariableCouponLinkAsset = "";
            bond.BiasToVariableInterest = 0.0;
            bond.MinVariableCoupon = 0.0;
            bond.NextVariableCoupon = 0.0;
            // The series name is the run of digits that follows the fixed name prefix and a space
            // at the start of the name. A name without that prefix gets an empty series name.
            Match match = Regex.Match(bond.Name, @"^מקמ (\d+)");
            if (match.Success)
            {
                bond.SeriesName = match.Groups[1].Value;
            }
            else
            {
                bond.SeriesName = "";
            }
            // Fixed sector and tax values mark every makam record the same way, whatever the item.
            bond.Sector = 800;
            bond.CouponKind = BondRec.CouponComputationKind.none;
            bond.Tax = 10.0;
            bond.ParValue = 0.0;
            bond.FixedFlow = "";
            bond.MaalotRating = "";
            bond.PrivateRating = "";
            bond.FirstPaymentDateAfterIssue = new Lanralin.FinMath.Bond.CouponDate(bizObj, DateTime.MinValue, false);
            bond.CapitalGainTax = 0.0;
            bond.DisagioRate = 0.0;
            bond.DbConstFlow = new List<DBBondFlowRec>();
            return bond;
        }
        /// <summary>
        /// Public and mutable. Changing it changes how every later makam rate is scaled.
        /// </summary>
        public static double MakamRateFactor = 100;
        /// <summary>
        /// Only makam rates of 1000 or more are divided. With the factor at 100, a makam rate of
        /// 9950 becomes 99.5, a makam rate of 99.5 stays as it is, and a non-makam rate of 12000 is
        /// never changed.
        /// </summary>
        public static double GetBondRateForCalc(double orgRate, bool isMakam)
        {
            if (isMakam && orgRate >= 1000)
            {
                return orgRate / MakamRateFactor;
            }
            return orgRate;
        }

        /// <summary>
        /// When no set name is given, the user's current set is used. If a non-empty name results,
        /// a new list is built with the inflation-set parameters prefixed as "name/param".
        /// Otherwise the shared base list itself is returned, so callers must not modify it.
        /// </summary>
        private ParamsList GetParamsList(string userId, string infsetName)
        {
            ParamsList pl = this.ParamsList;
            if (string.IsNullOrEmpty(infsetName))
            {
                infsetName = GetCurrentInfSet(userId);
            }
            if (!string.IsNullOrEmpty(infsetName))
            {
                pl = new ParamsList();
                for (int i = 0; i < this.ParamsList.Count; i++)
                {
                    string prm = this.ParamsList[i];
                    if (InfSetParams.Contains(prm))
                    {
                        prm = infsetName + "/" + prm;
                    }
                    pl.Add(prm);
                }
            }

            return pl;
        }

        /// <summary>
        /// Reads the user's infsetname parameter. A non-string value, or a string that matches the
        /// "error" check, falls back to DefaultInfSetName, so a failed lookup still selects a set.
        /// </summary>
        public string GetCurrentInfSet(string userId)
        {
            string paramName = CoreBond.DefaultInfSetName;
            object valueObj = ParamManager.GetParamValue(userId, "", "infsetname");
            string value = valueObj as string;
            if (value != null && value != (rx_i)"error")
            {
                paramName = value;
            }

            return paramName;
        }

        /// <summary>
        /// An empty name is accepted as valid, because the callers then use the current set.
        /// Otherwise each entry from GetInfSetsNames, in the form "id,header[, true]", is tested
        /// against a pattern that starts with the name after optional leading whitespace.
        /// </summary>
        public bool IsInfSet(string userId, string infsetname)
        {
            if (string.IsNullOrEmpty(infsetname))
            {
                return true;
            }
            List<string> infsets = GetInfSetsNames(userId);
            for (int i = 0; i < infsets.Count; i++)
            {
                if (infsets[i] == (rx_i)("^\\s*" + infsetname))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the cached list instance itself, so every caller for the same user shares it. On
        /// a miss, the XML and the current set are read outside the lock, so two threads may both
        /// build a list and the later one replaces the earlier in the cache.
        /// </summary>
        public List<string> GetInfSetsNames(string userId)
        {
            List<string> l;
            lock (m_BondMathCache)
            {
                if (m_InfationListNames.TryGetValue(userId, out l))
                {
                    return l;
                }
            }

            XmlNodeList xmlList = ParamManager.GetCalcKeysElements(userId, "inflation");
            string currInflation = "";
            currInflation = GetCurrentInfSet(userId);

            // The new list goes into the cache before it is filled. This is safe for readers only
            // because the filling happens inside the same lock.
            lock (m_BondMathCache)
            {
                l = new List<string>();
                m_InfationListNames[userId] = l;

                // With no inflation calc keys, an empty list is cached and returned. It stays
                // cached until ClearBondMathCache removes it.
                if (xmlList == null)
                {
                    return l;
                }
                for (int i = 0; i < xmlList.Count; i++)
                {
                    // Entries with an empty id are skipped. An empty header falls back to the id,
                    // so set "bursa" with no header becomes "bursa,bursa".
                    string key = xmlList[i].Attributes["id"].Value;
                    if (!string.IsNullOrEmpty(key))
                    {
                        string header = xmlList[i].Attributes["header"].Value;
                        if (string.IsNullOrEmpty(header))
                        {
                            header = key;
                        }
                        string sitem = key + "," + header;
                        // The id is compared with the current set ignoring case. The match gets a
                        // trailing ", true", for example "bursa,bursa, true".
                        if (string.Compare(key, currInflation, true) == 0)
                        {
                            sitem += ", true";
                        }
                        l.Add(sitem);
                    }
                }
                return l;
            }
        }

        /// <summary>
        /// Dispatches add and remove ignoring the case of the command. It returns an empty string
        /// on success, or a "!error!" string describing why nothing was done.
        /// </summary>
        public string InflationSetCmd(string userId, string id, string header, string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return "!error!infset!invalidcmd";
            }

            cmd = cmd.ToLower();
            if (cmd == "add")
            {
                return AddNewInflationSet(userId, id, header);
            }
            else if (cmd == "remove")
            {
                return RemoveInflationSet(userId, id);
            }
            else
            {
                return "!error!infset!notsupprtedcmd";
            }
        }

        /// <summary>
        /// User-created sets get the item name "user" and the default inflation parameters from
        /// InfSetParamsInfo.
        /// </summary>
        internal string AddNewInflationSet(string userId, string id, string header)
        {
            return AddNewInflationSet(userId, id, header, "user", InfSetParamsInfo);
        }
        /// <summary>
        /// Rejects an id that already exists, compared exactly and case-sensitively. Otherwise it
        /// adds the set to the user's inflation group, adds it as a choice of the infsetname
        /// parameter, and saves and refreshes the session. The cached name list in
        /// m_InfationListNames is not touched here.
        /// </summary>
        internal string AddNewInflationSet(string userId, string id, string header, string itemName, List<ParamInfo> paramsList)
        {
            XmlNodeList xmlList = ParamManager.GetCalcKeysElements(userId, "inflation");
            if (xmlList == null)
            {
                return "!error!no inflation calc";
            }

            for (int i = 0; i < xmlList.Count; i++)
            {
                if (xmlList[i].Attributes["id"].Value == id)
                {
                    return "!error!inflation alredy exist";
                }
            }

            ParamManager.AddParamKeyToGroup(userId, "inflation", id, header, paramsList, itemName);
            ParamManager.AddItemToParamItems(userId, "inflation", "infsetname", id, header, id);

            //refresh session

            ParamManager.SaveAndRefreshSession(userId);

            return "";
        }

        /// <summary>
        /// The default "bursa" set cannot be removed. If the removed set is the user's current one,
        /// the user is first switched to "bursa", so infsetname never names a deleted set. An id
        /// that does not exist is not checked for before the remove calls.
        /// </summary>
        internal string RemoveInflationSet(string userId, string id)
        {
            if (id == "bursa")
            {
                return "!error!del!bursa infset";
            }

            object curr_infset_name_obj = ParamManager.InternalGetParamValue(userId, "", "infsetname");
            // Compares the current value's string form, so a non-string value is compared by its
            // ToString result.
            bool curr_isset_was_removed = curr_infset_name_obj != null && curr_infset_name_obj.ToString() == id;

            if (curr_isset_was_removed)
            {
                ParamManager.ExternalSetParamValue(userId, "inflation/infsetname", "bursa", "");
            }

            ParamManager.RemoveParamKeyFromGroup(userId, "inflation", id);
            ParamManager.RemoveItemFromParamItems(userId, "inflation", "infsetname", id);

            //refresh session

            ParamManager.SaveAndRefreshSession(userId);

            return "";
        }

        /// <summary>
        /// Builds a fresh, uncached BondMath. The bond record, the user's parameter values for the
        /// chosen inflation set and GetBondMath must all succeed; otherwise the result is null.
        /// </summary>
        public Lanralin.FinMath.Bond.BondMath GetBondMathForCalc(string userId, Item item, string infsetName)
        {
            BondRec bond = GetBondRec(userId, item);
            if (bond == null)
            {
                return null;
            }

            ParamsList pl = GetParamsList(userId, infsetName);
            ParamsValues pv = ParamManager.GetParamsValues(userId, item, pl);
            if (pv == null)
            {
                return null;
            }

            return GetBondMath(userId, item, pv);
        }

        /// <summary>
        /// Builds a BondMath from already fetched parameter values. It returns null when the item
        /// has no bond record or the values lack cpi or CpiDate, through GetInflationSet. Missing
        /// optional parameters come through as NaN or DateTime.MinValue and are passed on as such.
        /// </summary>
        public Lanralin.FinMath.Bond.BondMath GetBondMath(string userId, Item item, ParamsValues pvalues)
        {
            double last = GetFieldDouble(userId, item, m_LastKnown);
            // A last known value of zero is treated as having no rate at all.
            if (last == 0)
            {
                last = double.NaN;
            }
            BondRec bond = GetBondRec(userId, item);
            if (bond == null)
            {
                return null;
            }

            // Parameter lookups use the lowercased unprefixed name. A missing or unparseable
            // calcdate means today.
            DateTime calcDate = GetDateTimeParameter(pvalues, "calcdate");
            if (calcDate == DateTime.MinValue)
            {
                calcDate = DateTime.Today;
            }

            var infSet = GetInflationSet(pvalues);
            if (infSet == null)
            {
                return null;
            }

            BondMath math = new BondMath();
            // The calculation date, inflation set and holidays are set first. The bond and then
            // the rate follow, and the rate passes through the makam scaling, which asks the math
            // object itself whether the bond is a makam.
            math.init_calc(calcDate, infSet, BondManager.Holidays);
            math.SetBond(bond);
            math.Rate = GetBondRateForCalc(last, math.is_makam());

            // init additional value if any
            string linkAsset = bond.GetLinkAsset();
            if (!string.IsNullOrEmpty(linkAsset))
            {
                // A large number in the linked-asset parameter is resolved to another item's last
                // known value by GetIntrParamValue. Only CPI-linked bonds take the known date from
                // CpiDate; any other link uses today.
                math.ForceLinkedAssetKnownValue = GetIntrParamValue(userId, pvalues, linkAsset);
                if (linkAsset == "cpi")
                {
                    math.ForceLinkedAssetKnownDate = GetDateTimeParameter(pvalues, "CpiDate");
                }
                else
                {
                    math.ForceLinkedAssetKnownDate = DateTime.Today;
                }
            }
            // The base variable coupon is forced only for bonds calculated as variable that also
            // name an asset for their variable coupon.
            if (bond.IsCalcedAsVariable() && !string.IsNullOrEmpty(bond.VariableCouponLinkAsset))
            {
                math.ForeceBaseVariableCoupon = GetIntrParamValue(userId, pvalues, bond.VariableCouponLinkAsset);
            }

            math.ForceNextMonthInflation = GetDoubleParameter(pvalues, "NextMonthInf");
            math.NegativeProspectusAfterDate = GetDateTimeParameter(pvalues, "NegativeProspectusAfterDate");
            math.ForceTax = GetDoubleParameter(pvalues, "Tax");
            math.ForceCommission = GetDoubleParameter(pvalues, "Commission");
            math.ForceHoldCommission = GetDoubleParameter(pvalues, "HoldCommission");
            math.ForcePedionCommission = GetDoubleParameter(pvalues, "PedionCommission");

            return math;
        }

        /// <summary>
        /// Given no parameter values at all, it returns an empty, uninitialized InflationSet rather
        /// than null, so GetBondMath still goes on. cpi and cpidate are required; when either is
        /// missing it returns null. Seasonality, yearly inflation and period inflations have
        /// defaults: twelve factors of 1, zero and an empty string.
        /// </summary>
        private InflationSet GetInflationSet(ParamsValues pvals)
        {
            InflationSet infSet = new InflationSet();
            if (pvals.Count == 0)
            {
                return infSet;
            }
            double cpi = GetDoubleParameter(pvals, "cpi");
            DateTime cpiDate = GetDateTimeParameter(pvals, "cpidate");
            if (double.IsNaN(cpi) || cpiDate == DateTime.MinValue)
            {
                return null;
            }
            string cpiSeason = GetStringParameter(pvals, "CpiSeason");
            if (cpiSeason == null)
            {
                cpiSeason = "1 1 1 1 1 1 1 1 1 1 1 1";
            }
            double yearlyInf = GetDoubleParameter(pvals, "YearlyInf");
            if (double.IsNaN(yearlyInf))
            {
                yearlyInf = 0.0;
            }
            string periodInfs = GetStringParameter(pvals, "PeriodInfs");
            if (periodInfs == null)
            {
                periodInfs = "";
            }
            infSet.InitInflation(cpi, cpiDate, cpiSeason, yearlyInf, periodInfs);

            return infSet;
        }

        /// <summary>
        /// Fetches the bond parameter values for no particular item, using the given set or, when
        /// it is null or empty, the user's current one.
        /// </summary>
        public ParamsValues GetBondParamsValues(string userId, string infsetName = null)
        {
            ParamsList pl = GetParamsList(userId, infsetName);
            return ParamManager.GetParamsValues(userId, new Item(""), pl);
        }
        /// <summary>
        /// Reads the parameter as a double. A value above 100000 is taken as an item symbol:
        /// 1234567 looks up item "1234567" and returns its last known value. When no such item
        /// exists, the number itself is returned. NaN fails the comparison and is returned
        /// unchanged.
        /// </summary>
        private double GetIntrParamValue(string userId, ParamsValues pvalues, string p)
        {
            // first try to convert as double value
            double d = GetDoubleParameter(pvalues, p);
            if (d > 100000)
            {
                // if not, try to get symbol
                Item item = CoreServ.GetItemInfo(d.ToString(), userId);
                if (item != null && item.Symbol != "")
                {
                    return GetFieldDouble(userId, item, m_LastKnown);
                }
            }
            return d;
        }

        /// <summary>
        /// Keys are lowercased before the lookup. Only boxed doubles are accepted, so a missing
        /// key, a null name or a value of any other type, such as an int or a string, gives NaN.
        /// </summary>
        protected double GetDoubleParameter(ParamsValues pvals, string p)
        {
            if (p == null)
            {
                return double.NaN;
            }

            object value;
            if (!pvals.TryGetValue(p.FastToLower(), out value))
            {
                return double.NaN;
            }
            if (value is double)
            {
                return (double)value;
            }
            return double.NaN;
        }

        /// <summary>
        /// Accepts a stored DateTime directly or a string that DateTimeParser can parse. Anything
        /// else, or a missing key, gives DateTime.MinValue, which callers treat as no date.
        /// </summary>
        protected DateTime GetDateTimeParameter(ParamsValues pvals, string p)
        {
            if (p == null)
            {
                return DateTime.MinValue;
            }

            object value;
            if (!pvals.TryGetValue(p.FastToLower(), out value))
            {
                return DateTime.MinValue;
            }
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            string sval = value.ToString();
            DateTime dtVal;
            if (DateTimeParser.TryParseExact(sval, out dtVal))
            {
                return dtVal;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns the value's string form, or null when the name, the key or the stored value is
        /// null. Callers use null to apply their own defaults.
        /// </summary>
        private string GetStringParameter(ParamsValues pvals, string p)
        {
            if (p == null)
            {
                return null;
            }

            object value;
            if (!pvals.TryGetValue(p.FastToLower(), out value) || value == null)
            {
                return null;
            }
            return value.ToString();
        }

        /// <summary>
        /// Computes one named output on a fresh BondMath and returns it as text, with "NotFound"
        /// when no math can be built. Unlike CreateBondMath, the inputs are forced exactly as
        /// given: NaN is applied too, and the coupon is not multiplied by 100.
        /// </summary>
        public string GetBondCalcData(string userId, Item item, string symbol, double rate, DateTime calcDate,
            double nextMontInf, double couponPerYear, double nextVariableCoupon, string infsetName)
        {
            BondMath math = GetBondMathForCalc(userId, item, infsetName);
            if (math == null)
            {
                return CoreResult.NotFound.ToString();
            }

            math.CalcDate = calcDate;
            math.ForceNextMonthInflation = nextMontInf;
            math.ForceCouponPerYear = couponPerYear;
            math.ForceNextVariableCoupon = nextVariableCoupon;
            math.Rate = GetBondRateForCalc(rate, math.is_makam());
            double val = double.NaN;
            // Yield-type outputs arrive in percent and are divided by 100, so 4.25 becomes
            // "0.0425". An unknown symbol leaves NaN and returns "NaN".
            switch (symbol)
            {
                case "yield_bruto":
                    val = ValueToDouble(BondManager.GetValue(BondOut.Yield, TaxMode.Gross, BuyerKind.Hold, math)) / 100.0;
                    break;
                case "yield_neto":
                    val = ValueToDouble(BondManager.GetValue(BondOut.Yield, TaxMode.Net, BuyerKind.Hold, math)) / 100.0;
                    break;
                case "yield_effective":
                    val = ValueToDouble(BondManager.GetValue(BondOut.MakamEffictive, TaxMode.Gross, BuyerKind.Hold, math)) / 100.0;
                    break;
                case "yield_deposit":
                    val = ValueToDouble(BondManager.GetValue(BondOut.MakamPahak, TaxMode.Gross, BuyerKind.Hold, math)) / 100.0;
                    break;
                case "yield_rel":
                    val = ValueToDouble(BondManager.GetValue(BondOut.Yield, TaxMode.Scema, BuyerKind.Hold, math)) / 100.0;
                    break;
                case "yield_bruto_buy":
                    val = ValueToDouble(BondManager.GetValue(BondOut.Yield, TaxMode.Gross, BuyerKind.Buy, math)) / 100.0;
                    break;
                case "pari_yield_bruto":
                    val = ValueToDouble(BondManager.GetValue(BondOut.Pari, TaxMode.Gross, BuyerKind.Hold, math)) / 100.0;
                    break;
                case "yield_bruto_sell":
                    val = ValueToDouble(BondManager.GetValue(BondOut.Yield, TaxMode.Gross, BuyerKind.Sell, math)) / 100.0;
                    break;
                case "bond_flow_neto":
                    // For the net flow, only the receipt of the first flow row is returned. An
                    // empty or missing flow gives NaN.
                    List<BondFlowRec> lst = BondManager.GetValue(BondOut.Flow, TaxMode.Net, BuyerKind.Hold, math) as List<BondFlowRec>;
                    if (lst != null && lst.Count > 0)
                    {
                        val = lst[0].Receipt;
                    }
                    break;
            }

            return val.ToString();
        }

        /// <summary>
        /// Returns the holding flow of a fresh BondMath at the given rate, gross or net. It returns
        /// null when the math cannot be built or the output is not a flow list.
        /// </summary>
        public List<BondFlowRec> GetFlow(string userId, bool gross, Item item, double rate, string infsetName)
        {
            BondMath math = GetBondMathForCalc(userId, item, infsetName);
            if (math == null)
            {
                return null;
            }

            math.Rate = GetBondRateForCalc(rate, math.is_makam());
            TaxMode gn = TaxMode.Gross;
            if (!gross)
            {
                gn = TaxMode.Net;
            }
            List<BondFlowRec> lst = (BondManager.GetValue(BondOut.Flow, gn, BuyerKind.Hold, math)) as List<BondFlowRec>;

            return lst;
        }

        /// <summary>
        /// Pairs the gross and net flows computed on the same BondMath. Either list is null when
        /// that computation failed.
        /// </summary>
        struct IntegrateFlowObj
        {
            public List<BondFlowRec> Gross;
            public List<BondFlowRec> Net;
        }
        /// <summary>
        /// Computes both flows on a single BondMath at one rate, so the gross and net rows describe
        /// the same cash flows. On failure both lists stay null.
        /// </summary>
        private IntegrateFlowObj GetIntegrateFlow(string userId, Item item, double rate, string infsetName)
        {
            IntegrateFlowObj res = new IntegrateFlowObj();
            BondMath math = GetBondMathForCalc(userId, item, infsetName);
            if (math == null)
            {
                return res;
            }

            math.Rate = GetBondRateForCalc(rate, math.is_makam());
            res.Gross = (BondManager.GetValue(BondOut.Flow, TaxMode.Gross, BuyerKind.Hold, math)) as List<BondFlowRec>;
            res.Net = (BondManager.GetValue(BondOut.Flow, TaxMode.Net, BuyerKind.Hold, math)) as List<BondFlowRec>;

            return res;
        }
        /// <summary>
        /// Joins the gross and net flows row by row into integrated rows. It returns null for a
        /// null item, a failed calculation or lists of different lengths. Row dates are only
        /// asserted to match; a mismatch does not stop the loop.
        /// </summary>
        public List<BondIntegrateFlowRec> GetIntegrateFlow(string userId, Item item, double rate, double capital, string infsetName)
        {

            if (item == null)
            {
                return null;
            }
            List<BondIntegrateFlowRec> res = new List<BondIntegrateFlowRec>();

            var gnFlows = GetIntegrateFlow(userId, item, rate, infsetName);
            List<BondFlowRec> neto = gnFlows.Net;
            List<BondFlowRec> gross = gnFlows.Gross;
            if (gross == null || neto == null)
            {
                return null;
            }
            if (gross.Count != neto.Count)
            {
                AceLogger.WriteError("error on getting integrate flow for item {0} bad flow no: net={1}, gross={2}.", item.Symbol, neto.Count, gross.Count);
                return null;
            }
            Trace.Assert(gross.Count == neto.Count);
            for (int i = 0; i < gross.Count; ++i)
            {
                BondFlowRec g = gross[i];
                BondFlowRec n = neto[i];
                Trace.Assert(g.Date.Date == n.Date.Date);
                var bfl = new BondIntegrateFlowRec();
                bfl.CouponDate = g.Date.Date;
                bfl.Redemption = g.Redemption;
                bfl.RedemptionNet = n.Redemption;
                bfl.Coupon = g.Coupon;
                bfl.CouponNet = n.Coupon;
                bfl.TaxedCoupon = g.TaxedCoupon;
                bfl.TaxedCouponNet = n.TaxedCoupon;
                bfl.CorrectedCoupon = g.CorrectedCoupon;
                bfl.CorrectedCouponNet = n.CorrectedCoupon;
                bfl.Receipt = g.Receipt;
                bfl.ReceiptNet = n.Receipt;
                // Nominal receipts are per 100 of face value and are scaled to the capital: a
                // gross NominalReceipt of 105 with capital 10000 gives 10500.
                bfl.NominalReceipt = g.NominalReceipt / 100d * capital;
                bfl.CouponNominalReceipt = g.CouponNominalReceipt / 100d * capital;
                bfl.RedemptionNominalReceipt = g.RedemptionNominalReceipt / 100d * capital;
                bfl.NominalReceiptNet = n.NominalReceipt / 100d * capital;
                bfl.CouponNominalReceiptNet = n.CouponNominalReceipt / 100d * capital;
                bfl.RedemptionNominalReceiptNet = n.RedemptionNominalReceipt / 100d * capital;
                bfl.RealReceipt = g.RealReceipt;
                bfl.RealReceiptNet = n.RealReceipt;
                // The inflation factor is net nominal receipt over net real receipt. When the real
                // receipt is zero it stays 0 instead of dividing.
                bfl.InflationFactor = 0d;
                if (n.RealReceipt != 0d)
                {
                    bfl.InflationFactor = n.NominalReceipt / n.RealReceipt;
                }
                // Row numbers are 1-based in flow order.
                bfl.RowNumber = (i + 1);
                bfl.CouponXDate = g.XDate.Date;
                res.Add(bfl);
            }
            return res;
        }


        /// <summary>
        /// Cache key for BondMath objects. Items are compared by symbol only, and a key with a null
        /// item never equals anything. CreateBondMath always passes a rate of 0, so the rate never
        /// tells two entries apart.
        /// </summary>
        private class MathKeyCache
        {
            private Item Item;
            private double Rate;
            private DateTime CalcDate;
            private double CouponPerYear;
            private double NextVariableCoupon;
            private double NextMontInf;
            private double LinkedAssetValue;
            private double Tax;
            private double Commission;
            private TaxMode TaxMode;
            private string InfSetName;
            public MathKeyCache(Item item, double rate, DateTime calcDate, double couponPerYear, double nextVariableCoupon, double nextMontInf, double linkedAssetValue, double tax, double commission, TaxMode taxMode, string infSetName)
            {
                Item = item;
                Rate = rate;
                CalcDate = calcDate;
                CouponPerYear = couponPerYear;
                NextVariableCoupon = nextVariableCoupon;
                NextMontInf = nextMontInf;
                LinkedAssetValue = linkedAssetValue;
                Tax = tax;
                Commission = commission;
                TaxMode = taxMode;
                InfSetName = infSetName;
            }

            /// <summary>
            /// Combines the hash codes of all fields with XOR. A null set name hashes like an empty
            /// one, so a null name and "" land on the same entry.
            /// </summary>
            public override int GetHashCode()
            {
                string infSetName = (InfSetName == null) ? "" : InfSetName;

                int itemHash = 0;
                if (Item != null && Item.Symbol != null)
                {
                    itemHash = Item.Symbol.GetHashCode();
                }
                return itemHash ^ Rate.GetHashCode() ^ CalcDate.GetHashCode() ^
                    CouponPerYear.GetHashCode() ^ NextVariableCoupon.GetHashCode() ^
                    NextMontInf.GetHashCode() ^ LinkedAssetValue.GetHashCode() ^
                    Tax.GetHashCode() ^ Commission.GetHashCode() ^
                    TaxMode.GetHashCode() ^ infSetName.GetHashCode();
            }
            /// <summary>
            /// Doubles are compared through BondMath.DoubleEquals, while GetHashCode uses their
            /// exact hash codes. Both must agree for a dictionary lookup to hit.
            /// </summary>
            public override bool Equals(object obj)
            {
                MathKeyCache other = obj as MathKeyCache;
                if (other == null)
                {
                    return false;
                }
                string infSetName = (InfSetName == null) ? "" : InfSetName;
                string otherinfSetName = (other.InfSetName == null) ? "" : other.InfSetName;

                return this.Item != null && other.Item != null && this.Item.Symbol == other.Item.Symbol && BondMath.DoubleEquals(Rate, other.Rate) && CalcDate == other.CalcDate &&
                    BondMath.DoubleEquals(CouponPerYear, other.CouponPerYear) && BondMath.DoubleEquals(NextVariableCoupon, other.NextVariableCoupon) &&
                    BondMath.DoubleEquals(NextMontInf, other.NextMontInf) && BondMath.DoubleEquals(LinkedAssetValue , other.LinkedAssetValue) &&
                    BondMath.DoubleEquals(Tax, other.Tax) && BondMath.DoubleEquals(Commission, other.Commission) &&
                    TaxMode == other.TaxMode && infSetName == otherinfSetName;
            }
        }
        /// <summary>
        /// Named type for one user's key-to-BondMath map.
        /// </summary>
        private class MathKeyCacheDictionary : Dictionary<MathKeyCache, BondMath>
        {

        }

        /// <summary>
        /// Per-user BondMath cache keyed by user id. It also serves as the lock object for
        /// m_InfationListNames.
        /// </summary>
        private Dictionary<string, MathKeyCacheDictionary> m_BondMathCache = new Dictionary<string, MathKeyCacheDictionary>();
        /// <summary>
        /// Interest timer period after a successful push of the gilon values.
        /// </summary>
        private int m_Ticks = 3600 * 1000;// every hour
        /// <summary>
        /// Interest timer delay for retries after no valid or no changed values.
        /// </summary>
        private int m_NotValidValTicks = 10 * 1000;// every ten sec
        /// <summary>
        /// With all set, it drops every user's entries. Otherwise it drops only the given user's,
        /// and an unknown user id is simply ignored. The next CreateBondMath and GetInfSetsNames
        /// calls then rebuild from current data.
        /// </summary>
        private void ClearBondMathCache(string userId, bool all = false)
        {
            lock (m_BondMathCache)
            {
                if (all)
                {
                    m_BondMathCache.Clear();
                    m_InfationListNames.Clear();
                }
                else
                {
                    m_BondMathCache.Remove(userId);
                    m_InfationListNames.Remove(userId);
                }
            }
        }

        /// <summary>
        /// Bundles the CalculateValue inputs other than the rate, so the rate solver can
        /// re-evaluate yields at many rates with the same settings.
        /// </summary>
        private struct calcParams
        {
            public DateTime calcDate;
            public double couponPerYear;
            public double nextVariableCoupon;
            public double nextMontInf;
            public double linkedAssetValue;
            public double tax;
            public double commission;
            public TaxMode taxMode;
            public BuyerKind buyer;
            public string infSetName;

            public calcParams(DateTime calcDate0, double couponPerYear0, double nextVariableCoupon0,
                double nextMontInf0, double linkedAssetValue0, double tax0, double commission0, TaxMode taxMode0,
                BuyerKind buyer0, string infSetName0)
            {
                calcDate = calcDate0;
                couponPerYear = couponPerYear0;
                nextVariableCoupon = nextVariableCoupon0;
                nextMontInf = nextMontInf0;
                linkedAssetValue = linkedAssetValue0;
                tax = tax0;
                commission = commission0;
                taxMode = taxMode0;
                buyer = buyer0;
                infSetName = infSetName0;
            }
        }

        /// <summary>
        /// Returns a cached or newly built BondMath with the given overrides applied. It returns
        /// null for a null item or when no math can be built. An empty set name is resolved to the
        /// user's current set before the key is built, so both forms share one cache entry.
        /// </summary>
        public BondMath CreateBondMath(string userId, Item item, double rate, DateTime calcDate, double couponPerYear, double nextVariableCoupon,
            double nextMontInf, double linkedAssetValue, double tax, double commission, TaxMode taxMode, string infSetName)
        {
            if (item == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(infSetName))
            {
                infSetName = GetCurrentInfSet(userId);
            }
            BondMath math = null;
            // The rate is left out of the key because it is overwritten below on every call.
            MathKeyCache key = new MathKeyCache(item, 0.0, calcDate, couponPerYear, nextVariableCoupon, nextMontInf,
                linkedAssetValue, tax, commission, taxMode, infSetName);

            // The cache holds one entry per user and per parameter set other than the rate. A BondMath is built
            // under the lock only on a miss, and it is stored only when it is not null, so
            // failures are retried on the next call.
            lock (m_BondMathCache)
            {
                MathKeyCacheDictionary d;
                if (!m_BondMathCache.TryGetValue(userId, out d))
                {
                    d = new MathKeyCacheDictionary();
                    m_BondMathCache.Add(userId, d);
                }
                if (!d.TryGetValue(key, out math))
                {
                    // Create new instance of math
                    math = GetBondMathForCalc(userId, item, infSetName);
                    if (math != null)
                    {
                        d.Add(key, math);
                    }
                }
            }
            // The returned object is the cached instance itself. The settings below are written
            // onto it outside the lock and remain on it for the next caller with the same key.
            if (math == null)
            {
                return null;
            }

            // A NaN or Double.MaxValue rate means "use the market": the item's last known value is
            // taken and then scaled like any other makam rate.
            if (Double.IsNaN(rate) || rate == Double.MaxValue)
            {
                rate = GetFieldDouble(userId, item, m_LastKnown);
            }
            math.Rate = GetBondRateForCalc(rate, math.is_makam());
            // Double.MaxValue (and DateTime.MaxValue for the date) means "leave as is", so the
            // values GetBondMath took from the user's parameters stay. A NaN value is forced onto
            // the math object.
            if (commission != Double.MaxValue)
            {
                math.ForceCommission = commission;
            }
            if (calcDate != DateTime.MaxValue)
            {
                math.CalcDate = calcDate;
            }
            if (nextMontInf != Double.MaxValue)
            {
                math.ForceNextMonthInflation = nextMontInf;
            }
            // Coupon inputs are fractions and are stored as percent: 0.05 becomes 5. A bond
            // calculated as variable takes the value as its current variable coupon instead of its
            // fixed coupon.
            if (couponPerYear != Double.MaxValue)
            {
                if (math.BondRec.IsCalcedAsVariable())
                {
                    math.ForceCurrentVariableCoupon = couponPerYear * 100;
                }
                else
                {
                    math.ForceCouponPerYear = couponPerYear * 100;
                }
            }
            if (nextVariableCoupon != Double.MaxValue)
            {
                math.ForceNextVariableCoupon = nextVariableCoupon * 100;
            }
            if (linkedAssetValue != Double.MaxValue)
            {
                math.ForceLinkedAssetKnownValue = linkedAssetValue;
            }
            if (tax != Double.MaxValue)
            {
                math.ForceTax = tax;
            }
            // The tax mode has no "leave as is" value and is always overwritten.
            math.TaxMode = taxMode;

            return math;
        }
        /// <summary>
        /// Accepts the short and long names below, ignoring case. Any other text goes to
        /// Enum.TryParse on the original string, which is case-sensitive and also accepts numeric
        /// strings. On failure bondOut stays BondOut.None.
        /// </summary>
        public static bool TryParseBontOut(string s, out BondOut bondOut)
        {
            bondOut = BondOut.None;
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            switch (s.ToLower())
            {
                case "yield":
                case "y":
                    bondOut = BondOut.Yield;
                    return true;
                case "flow":
                case "f":
                    bondOut = BondOut.Flow;
                    return true;
                case "ny":
                case "nominalyield":
                    bondOut = BondOut.NominalYield;
                    return true;
                case "dur":
                case "duration":
                    bondOut = BondOut.Duration;
                    return true;
                case "convex":
                case "convexity":
                    bondOut = BondOut.Convexity;
                    return true;
                case "adjv":
                case "adjustedvalue":
                    bondOut = BondOut.AdjustedValue;
                    return true;
                case "pari":
                    bondOut = BondOut.Pari;
                    return true;
                case "mkmphak":
                case "makampahak":
                    bondOut = BondOut.MakamPahak;
                    return true;
                case "mkmeffictive":
                case "makameffictive":
                    bondOut = BondOut.MakamEffictive;
                    return true;
                case "mkmcommy":
                case "makamcommyield":
                    bondOut = BondOut.MakamCommYield;
                    return true;
                case "xdate":
                    bondOut = BondOut.XDate;
                    return true;
                default:
                    {

                        if (Enum.TryParse(s, out bondOut))
                        {
                            return true;
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// An empty string counts as success with BuyerKind.None, which CalculateValue and
        /// CalculateRateFromYield then replace with Hold. Other text follows the same
        /// alias-then-enum rule as TryParseBontOut.
        /// </summary>
        public static bool TryParseBuyerKind(string s, out BuyerKind buyer)
        {
            buyer = BuyerKind.None;
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }
            switch (s.ToLower())
            {
                case "h":
                case "hold":
                    buyer = BuyerKind.Hold;
                    return true;
                case "b":
                case "buy":
                    buyer = BuyerKind.Buy;
                    return true;
                case "s":
                case "sell":
                    buyer = BuyerKind.Sell;
                    return true;
                default:
                    {

                        if (Enum.TryParse(s, out buyer))
                        {
                            return true;
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Delegates to BondTaxModeConverter, and the numeric value it also yields is discarded.
        /// </summary>
        public static bool TryParseTaxMode(string s, out TaxMode taxMode)
        {
            BondTaxModeConverter converter = new BondTaxModeConverter();
            double value;
            return converter.TryConvertFromString(s, out value, out taxMode);
        }

        /// <summary>
        /// Projects the CPI to a date. It returns NaN for DateTime.MinValue, for missing
        /// parameters, or when the inflation set reports a warning or NaN. The projection is the
        /// current cpi grown by the inflation percent: cpi 100 with 2.5 gives 102.5.
        /// </summary>
        public double GetInflation(string userId, DateTime dt, string infsetName)
        {
            if (dt == DateTime.MinValue)
            {
                return double.NaN;
            }
            ParamsList pl = GetParamsList(userId, infsetName);
            ParamsValues pv = ParamManager.GetParamsValues(userId, Item.Empty, pl);
            if (pv == null)
            {
                return double.NaN;
            }

            // If no parameter values are found, GetInflationSet yields an empty set rather than
            // null. The cpi read below is then NaN, so the result is NaN.
            var infSet = GetInflationSet(pv);
            if (infSet == null)
            {
                return double.NaN;
            }
            double cpi = GetDoubleParameter(pv, "cpi");
            double infl = double.NaN;

            double next_month = GetDoubleParameter(pv, "NextMonthInf");
            string warning;
            infl = infSet.GetInflation("cpi", dt, next_month, out warning);
            if (!string.IsNullOrEmpty(warning) || double.IsNaN(infl))
            {
                return double.NaN;
            }

            return cpi * (1 + infl / 100);
        }

        /// <summary>
        /// Finds the rate whose yield matches the target, within 0.00005 in the fractional yield
        /// units CalculateValue returns. The search starts from the last known rate, brackets the
        /// target and then bisects. Higher rates give lower yields, so a yield above the target
        /// raises the lower bound. It returns NaN if 100 bisection steps do not converge.
        /// </summary>
        public object CalculateRateFromYield(string userId, Item item, double targetYield, DateTime calcDate, double couponPerYear,
    double nextVariableCoupon, double nextMontInf, double linkedAssetValue, double tax, double commission, TaxMode taxMode, BuyerKind buyer, string infSetName)
        {
            if (taxMode == TaxMode.none)
            {
                taxMode = TaxMode.Gross;
            }
            if (buyer == BuyerKind.None)
            {
                buyer = BuyerKind.Hold;
            }
            calcParams cp = new calcParams(calcDate, couponPerYear, nextVariableCoupon,
                nextMontInf, linkedAssetValue, tax, commission, taxMode, buyer, infSetName);

            double curr_rate = GetFieldDouble(userId, item, m_LastKnown);
            double curr_yield = CalculateDoubleValue(userId, item, curr_rate, "yield", cp);
            double curr_dur = CalculateDoubleValue(userId, item, curr_rate, "dur", cp);
            double yield_d_min = 0.00005;
            // If the current rate already meets the target, it is returned unchanged as the
            // answer.
            if (Math.Abs(targetYield - curr_yield) <= yield_d_min)
            {
                return curr_rate; // rate as is 
            }
            // Rates below 1 are not searched, and the result is 0.0. A NaN current rate is not
            // caught here because NaN fails the comparison.
            if (curr_rate < 1)
            {
                return 0.0;
            }
            double max_rate;
            double min_rate;
            // The current rate bounds the side it lies on. The other bound is searched for: a
            // current yield below the target means the answer is a lower rate, so only the minimum
            // has to be found.
            if (curr_yield < targetYield)
            {
                max_rate = curr_rate;
            }
            else
            {
                max_rate = get_close_max_rate(userId, item, curr_rate, curr_dur, curr_yield, targetYield, cp);
            }
            if (curr_yield > targetYield)
            {
                min_rate = curr_rate;
            }
            else
            {
                min_rate = get_close_min_rate(userId, item, curr_rate, curr_dur, curr_yield, targetYield, cp);
            }
            // now lets try to set rate
            for (int i = 0; i < 100; ++i)
            {
                double dbg_max_yield = CalculateDoubleValue(userId, item, max_rate, "yield", cp);
                double dbg_min_yield = CalculateDoubleValue(userId, item, min_rate, "yield", cp);
                // Plain bisection: each step evaluates the midpoint yield through the cached
                // BondMath and keeps the half that still brackets the target.
                double rate = (max_rate + min_rate) / 2.0;
                double y = CalculateDoubleValue(userId, item, rate, "yield", cp);
                if (Math.Abs(targetYield - y) <= yield_d_min)
                {
                    return rate;
                }
                if (y > targetYield)
                {
                    min_rate = rate;
                }
                else
                {
                    max_rate = rate;
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// Any non-double result, such as the "NotFound" string or null, becomes NaN here.
        /// </summary>
        private double CalculateDoubleValue(string userId, Item item, double rate, string fieldOut, calcParams calcparams)
        {
            object val = CalculateValue(userId, item, fieldOut, rate, calcparams.calcDate, calcparams.couponPerYear,
                calcparams.nextVariableCoupon, calcparams.nextMontInf, calcparams.linkedAssetValue, calcparams.tax,
                calcparams.commission, calcparams.taxMode, calcparams.buyer, calcparams.infSetName);
            return ValueToDouble(val);
        }
        /// <summary>
        /// Searches for a rate whose yield is above the target. It first takes duration-sized steps
        /// down, then 1% steps, and falls back to 1.0 if neither finds one. The duration is not
        /// recomputed between steps, so the first phase keeps using the duration measured at the
        /// starting rate.
        /// </summary>
        private double get_close_min_rate(string userId, Item item, double rate, double dur, double yield, double target_yield, calcParams calcParams)
        {
            double curr_rate = rate;
            double curr_dur = dur;
            double curr_yield = yield;
            for (int i = 0; i < 100; ++i)//loop to handle too high dur
            {
                curr_rate = yield2rate(curr_rate, curr_dur, curr_yield, target_yield, false);
                curr_yield = CalculateDoubleValue(userId, item, curr_rate, "yield", calcParams);

                if (curr_yield > target_yield)
                {
                    return curr_rate;
                }
            }
            for (int i = 0; i < 100; ++i)
            {
                curr_rate = curr_rate * 0.99;
                curr_yield = CalculateDoubleValue(userId, item, curr_rate, "yield", calcParams);

                if (curr_yield > target_yield)
                {
                    return curr_rate;
                }
            }
            return 1.0;
        }
        /// <summary>
        /// Mirror of get_close_min_rate: it steps up until the yield drops below the target, using
        /// 1% increases in the second phase. If nothing is found, it falls back to twice the
        /// starting rate.
        /// </summary>
        private double get_close_max_rate(string userId, Item item, double rate, double dur, double yield, double targetYield, calcParams calcParams)
        {
            double curr_rate = rate;
            double curr_dur = dur;
            double curr_yield = yield;
            for (int i = 0; i < 100; ++i)//loop to handle too high dur
            {
                curr_rate = yield2rate(curr_rate, curr_dur, curr_yield, targetYield, true);
                curr_yield = CalculateDoubleValue(userId, item, curr_rate, "yield", calcParams);

                if (curr_yield < targetYield)
                {
                    return curr_rate;
                }
            }
            for (int i = 0; i < 100; ++i)
            {
                curr_rate = curr_rate * 1.01;
                curr_yield = CalculateDoubleValue(userId, item, curr_rate, "yield", calcParams);

                if (curr_yield < targetYield)
                {
                    return curr_rate;
                }
            }
            return rate * 2.0;
        }

        /// <summary>
        /// Duration-based step. With duration 3, yield 0.04 and target 0.05 the step is 3 × 1 = 3,
        /// so a rate of 100 moves to 97 when decreasing, or to 103 when increasing.
        /// </summary>
        private double yield2rate(double rate, double dur, double yield, double target_yield, bool inc)
        {
            var res = dur * (Math.Abs((yield - target_yield) * 100d));
            if (inc)
            {
                return rate + res;
            }
            return rate - res;
        }
        /// <summary>
        /// Main value entry point. A none tax mode defaults to Gross and a none buyer to Hold. The
        /// math is built before the output name is checked, so an invalid output still creates and
        /// caches a BondMath. It returns null for an unknown output or a null value, and "NotFound"
        /// when no math exists.
        /// </summary>
        public object CalculateValue(string userId, Item item, string fieldOut, double rate, DateTime calcDate, double couponPerYear,
            double nextVariableCoupon, double nextMontInf, double linkedAssetValue, double tax, double commission,
            TaxMode taxMode, BuyerKind buyer, string infSetName)
        {
            if (taxMode == TaxMode.none)
            {
                taxMode = TaxMode.Gross;
            }
            if (buyer == BuyerKind.None)
            {
                buyer = BuyerKind.Hold;
            }
            BondMath math = CreateBondMath(userId, item, rate, calcDate, couponPerYear, nextVariableCoupon, nextMontInf,
                linkedAssetValue, tax, commission, taxMode,
                infSetName);

            BondOut bo;
            if (!TryParseBontOut(fieldOut, out bo) || bo == BondOut.None)
            {
                return null;
            }
            if (math == null)
            {
                return CoreResult.NotFound.ToString();
            }
            var val = BondManager.GetValue(bo, taxMode, buyer, math);
            if (val == null)
            {
                return null;
            }

            // Percent outputs are divided by 100, so a yield of 4.25 is returned as 0.0425. Other
            // outputs, such as flow lists, durations or dates, are returned as produced.
            if (bo == BondOut.Yield || bo == BondOut.NominalYield || bo == BondOut.Pari || bo == BondOut.MakamCommYield ||
             bo == BondOut.MakamEffictive || bo == BondOut.MakamPahak)
            {
                return ValueToDouble(val) / 100.0;
            }

            return val;
        }

        /// <summary>
        /// Tax and commission are passed as Double.MaxValue, so they keep the values from the
        /// user's parameters, with Gross tax and Hold buyer.
        /// </summary>
        public object CalculateValue(string userId, Item item, string fieldOut, double rate, DateTime calcDate,
    double couponPerYear, double nextVariableCoupon, double nextMontInf, double linkedAssetValue, string infSetName)
        {
            return CalculateValue(userId, item, fieldOut, rate, calcDate, couponPerYear, nextVariableCoupon,  nextMontInf,
                linkedAssetValue, Double.MaxValue, Double.MaxValue, TaxMode.Gross, BuyerKind.Hold, infSetName);
        }

        /// <summary>
        /// Coupon and next variable coupon are passed as NaN, which CreateBondMath forces onto the
        /// math. Next-month inflation and the linked asset value keep their parameter values. An
        /// empty set name selects the user's current set.
        /// </summary>
        public object CalculateValue(string userId, Item item, string fieldOut, double rate, DateTime calcDate)
        {
            return CalculateValue(userId, item, fieldOut, rate, calcDate, double.NaN, double.NaN,
            Double.MaxValue, Double.MaxValue, "");
        }

        /// <summary>
        /// Returns the yield as a fraction, or NaN when the result is not a double. The output name
        /// is the enum name "Yield", which TryParseBontOut matches after lowercasing.
        /// </summary>
        public double CalculateYield(string userId, Item item, double rate, DateTime calcDate,
            double tax, double commission, TaxMode taxMode = TaxMode.Gross)
        {
            var val = CalculateValue(userId, item, BondOut.Yield.ToString(), rate, calcDate,
                double.NaN, double.NaN, Double.MaxValue, Double.MaxValue,
                 tax, commission, taxMode, BuyerKind.Hold, "");
            if (val is double)
            {
                return (double)val;
            }
            return double.NaN;
        }
        /// <summary>
        /// Conversion is left to FensaVio.Misc.ConvertToDouble. A core error reaches it as null
        /// through GetFieldValue.
        /// </summary>
        protected double GetFieldDouble(string userId, Item item, Field field, string attrib = null)
        {
            object val = GetFieldValue(userId, item, field, attrib);

            return FensaVio.Misc.ConvertToDouble(val);
        }

        /// <summary>
        /// Only a stored DateTime is accepted. Anything else, including a core error, gives
        /// DateTime.MinValue.
        /// </summary>
        protected DateTime GetFieldDateTime(string userId, Item item, Field field, string attrib = null)
        {
            object val = GetFieldValue(userId, item, field, attrib);
            if (val is DateTime)
            {
                return (DateTime)val;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads a field through the core server and replaces a CoreError result with null, so
        /// callers see missing data rather than an error object.
        /// </summary>
        protected object GetFieldValue(string userId, Item item, Field field, string attrib = null)
        {
            object val = CoreServ.GetData(userId, item, field, null, attrib);
            if (val is CoreError)
            {
                return null;
            }

            return val;
        }

        /// <summary>
        /// Looks up the item with an empty user id. Unknown items report ItemType.none.
        /// </summary>
        public ItemType GetItemType(Item item)
        {
            ItemInfo itemInfo = CoreServ.GetItemInfo(item.Symbol, "");
            if (itemInfo == null)
            {
                return ItemType.none;
            }
            return itemInfo.ItemType;
        }

        // converting object values to double
        public static double ValueToDouble(object o)
        {
            // Only boxed doubles convert. A boxed int, float or decimal, like any other type,
            // gives NaN.
            if (o is double)
            {
                return (double)o;
            }
            return double.NaN;
        }
        // converting object values to DateTime
        public static DateTime ValueToDateTime(object o)
        {
            // Only boxed DateTime values convert. Anything else gives DateTime.MinValue.
            if (o is DateTime)
            {
                return (DateTime)o;
            }
            return DateTime.MinValue;
        }


        /// <summary>
        /// Set by UpdateInterestsValues. A calc time of DateTime.MinValue marks the current values
        /// as missing or invalid.
        /// </summary>
        public double NewGilonInterest { get; private set; }
        public double GilonInterest { get; private set; }
        public DateTime GilonInterestCalcTime { get; private set; }

        /// <summary>
        /// Drives TimerCalcInterest.
        /// </summary>
        private Timer m_Timer;
        /// <summary>
        /// Created lazily by OnNotification or ReloadBondData for single-shot reloads.
        /// </summary>
        private Timer m_ReloadBondDataTimer;
        /// <summary>
        /// A gilon value counts only if it is a number other than zero. The zero that the
        /// calculations return when no makam qualifies is therefore rejected.
        /// </summary>
        private bool IsGilonValidValue(double d)
        {
            return (!double.IsNaN(d) && d != 0.0);
        }

        /// <summary>
        /// The first interest calculation runs at once. The callback sets its own next time on
        /// every run.
        /// </summary>
        private void InitIntrCalcTimer()
        {
            TimerCallback m_TimerCallback = TimerCalcInterest;
            m_Timer = new Timer(m_TimerCallback);
            m_Timer.Change(0, m_NotValidValTicks);
        }

        /// <summary>
        /// The timer is stopped first, so a slow run cannot overlap the next tick. Values are
        /// pushed to the sessions only when the core is ready and UpdateInterestsValues reports
        /// valid, changed values; the next run is then an hour later. Any other outcome, including
        /// unchanged values, returns to a 10-second retry.
        /// </summary>
        private void TimerCalcInterest(Object state)
        {
            m_Timer.Change(-1, -1);

            bool timeerResult = false;
            if (CoreServ.CoreStatus() == LanralinCoreStatus.Ready &&
                UpdateInterestsValues())
            {
                Logger.WriteVerbose("Updating interest values to paramstree: cgilon={0} cngilon={1}", GilonInterest, NewGilonInterest);
                // Values are formatted with at most two decimals, so 4.256 is stored as "4.26" and
                // 4.5 as "4.5".
                ParamManager.SetSessionsBursaValue("Interest", string.Empty, "cngilon", string.Format("{0:0.##}", NewGilonInterest));
                ParamManager.SetSessionsBursaValue("Interest", string.Empty, "cgilon", string.Format("{0:0.##}", GilonInterest));
                ParamManager.SaveAndRefreshSessions();
                timeerResult = true;
            }

            if (timeerResult)
            {
                m_Timer.Change(m_Ticks, m_Ticks);
            }
            else
            {
                m_Timer.Change(m_NotValidValTicks, m_Ticks);
            }
        }

        /// <summary>
        /// Per-makam inputs to the gilon calculations. Yield is held in percent, and MonetaryValue
        /// is capital times last over 100.
        /// </summary>
        struct MakamInfo
        {
            public double Last;
            public double ExpDays;
            public double Capital;
            public double Yield;
            public double MonetaryValue;
        }

        /// <summary>
        /// Recomputes both gilon values and stores them even when they are invalid. It returns true
        /// only when both are valid and at least one differs from the previous values. With no
        /// makams, both reset to zero. Exceptions are logged and count as false.
        /// </summary>
        private bool UpdateInterestsValues()
        {
            try
            {
                Logger.WriteVerbose("Updating Interest values");
                ItemInfoList list = GetMakamsList();
                if (list.Count == 0)
                {
                    AceLogger.WriteError("UpdateInterestsValues(): No makams list");
                    NewGilonInterest = 0.0;
                    GilonInterest = 0.0;
                    GilonInterestCalcTime = DateTime.MinValue;
                    return false;
                }
                Logger.WriteVerbose("Makams list is: {0}", string.Join(", ", list.Select(x => x.FullSymbol)));

                double gilonValue = CalcGilonNextCoupon(list);
                double newGilonVal = CalcNewGilonNextCoupon(list);

                // The change is checked against the stored values before they are overwritten.
                bool isDiff = gilonValue != GilonInterest || newGilonVal != NewGilonInterest;

                NewGilonInterest = newGilonVal;
                GilonInterest = gilonValue;
                GilonInterestCalcTime = DateTime.Now;

                // Checking no valid values
                bool valueValid = IsGilonValidValue(newGilonVal) &&
                    IsGilonValidValue(gilonValue);
                if (!valueValid)
                {
                    AceLogger.WriteError("UpdateInterestsValues() - value is not valid cgilon={0} or cngilon={1}",
                                        GilonInterest, NewGilonInterest);
                    GilonInterestCalcTime = DateTime.MinValue;
                    return false;
                }

                return isDiff;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "While calling UpdateInterestsValues");
                return false;
            }
        }

        /// <summary>
        /// Runs the cluster query over the makam group and keeps only the results for which the
        /// core returns item info with a non-empty symbol.
        /// </summary>
        private ItemInfoList GetMakamsList()
        {
            Cluster cluster = new Cluster(CoreServ);
            cluster.Parse("from makam");
            ItemInfoList itemList = new ItemInfoList();
            var result = cluster.GetResultItems();
            for (int i = 0; i < result.Count; ++i)
            {
                ItemInfo item = CoreServ.GetItemInfo(result[i].Symbol, "");
                if (item != null && item.Symbol != "")
                {
                    itemList.Add(item);
                }
            }
            return itemList;
        }

        /// <summary>
        /// Capital-weighted average yield, in percent, over makams with 90 to 365 days to
        /// expiration. Yields 4 and 5 with monetary values 600 and 400 give 4 × 0.6 + 5 × 0.4 =
        /// 4.4. If no makam qualifies, the result is 0, which IsGilonValidValue rejects.
        /// </summary>
        private double CalcNewGilonNextCoupon(ItemInfoList list)
        {
            List<MakamInfo> infosToCalc = new List<MakamInfo>();
            double sum = 0.0;
            bool bordexp_error = false;
            for (int i = 0; i < list.Count; i++)
            {
                MakamInfo info = default(MakamInfo);

                var value = double.NaN;
                var chk_val = GetFieldValue("", list[i], m_RedemptionDaysField);
                // Once any makam lacks its days-to-expiration field, the error flag stays set.
                // Every later makam is then logged as well, and the final result is NaN.
                if (CoreResult.IsNic(chk_val))
                {
                    bordexp_error = true;
                }
                else
                {
                    value = FensaVio.Misc.ConvertToDouble(chk_val);
                }


                if (bordexp_error)
                {
                    AceLogger.WriteError("CalcNewGilonNextCoupon() - no expdays for makam={0}", list[i].FullSymbol);
                }
                if (double.IsNaN(value) || value < 90 || value > 365)
                {
                    continue;
                }
                info.ExpDays = value;

                info.Last = GetFieldDouble("", list[i], m_KnownField);
                info.Capital = GetFieldDouble("", list[i], m_CapitalField);
                info.Yield = GetFieldDouble("", list[i], m_YieldField) * 100d;
                // Last and capital give the makam's market value, which is its weight. A NaN value
                // excludes that makam from both the sum and the average.
                info.MonetaryValue = info.Capital * info.Last / 100.0;
                if (double.IsNaN(info.MonetaryValue))
                {
                    AceLogger.WriteError("CalcNewGilonNextCoupon() - no monetary value for makam {0} (last={1} capital={2}). Ignoring this makam!", list[i].FullSymbol, info.Last, info.Capital);
                    continue;
                }

                sum += info.MonetaryValue;

                infosToCalc.Add(info);
            }

            double retVal = 0.0;
            for (int i = 0; i < infosToCalc.Count; ++i)
            {
                retVal += infosToCalc[i].Yield *
                     infosToCalc[i].MonetaryValue / sum;
            }

            if (bordexp_error)
            {
                return double.NaN;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the yield, in percent, of the makam whose days to expiration are closest to 365.
        /// With 350 and 372 days the differences are 15 and 7, so the 372-day makam is chosen. On a
        /// tie the earlier one is kept. A missing days field anywhere makes the result NaN.
        /// </summary>
        private double CalcGilonNextCoupon(ItemInfoList list)
        {
            MakamInfo obj = default(MakamInfo);
            obj.Yield = 0;
            double minYearDiff = 0.0;
            bool firstTime = true;
            bool bordexp_error = false;
            for (int i = 0; i < list.Count; i++)
            {
                var value = double.NaN;
                var chk_val = GetFieldValue("", list[i], m_RedemptionDaysField);
                if (CoreResult.IsNic(chk_val))
                {
                    bordexp_error = true;
                }
                else
                {
                    value = FensaVio.Misc.ConvertToDouble(chk_val);
                }
                if (bordexp_error)
                {
                    AceLogger.WriteError("CalcGilonNextCoupon() - no expdays for makam={0}", list[i].FullSymbol);
                }

                if (double.IsNaN(value))
                {
                    continue;
                }
                double diffYear = Math.Abs(365 - value);
                if (firstTime || diffYear < minYearDiff)
                {
                    obj.ExpDays = value;
                    obj.Yield = GetFieldDouble("", list[i], m_YieldField) * 100d;
                    firstTime = false;
                    minYearDiff = diffYear;
                }
            }
            if (bordexp_error)
            {
                return double.NaN;
            }
            return obj.Yield;
        }

        /// <summary>
        /// Drives AddMakamRecords. It is disabled after a full success and restarted by
        /// ReloadBondData.
        /// </summary>
        private Timer m_MakamRecordTimer;
        /// <summary>
        /// Runs the first attempt at once and then every m_MakamInterval milliseconds until an
        /// attempt succeeds.
        /// </summary>
        private void StartAddMakamRecords()
        {
            TimerCallback m_TimerCallback = AddMakamRecords;
            m_MakamRecordTimer = new Timer(m_TimerCallback);
            m_MakamRecordTimer.Change(0, m_MakamInterval);
        }

        /// <summary>
        /// The timer is stopped during the run. On full success it stays stopped, and all BondMath
        /// objects, parameter caches and provider caches are cleared so the new makam records are
        /// used. Otherwise the next attempt is scheduled after the interval.
        /// </summary>
        private void AddMakamRecords(Object state)
        {
            m_MakamRecordTimer.Change(-1, -1);
            if (AddMakamRecords())
            {
                ClearBondMathCache("", true);
                ParamManager.ClearCache();
                CoreServ.ClearProvidersCache();
            }
            else
            {
                m_MakamRecordTimer.Change(m_MakamInterval, m_MakamInterval);
            }
        }

        /// <summary>
        /// Fails if the core is not ready, no makams are found, or any makam cannot get a record.
        /// It stops at the first such makam, so the makams before it have already been added and
        /// are added again on the next attempt.
        /// </summary>
        private bool AddMakamRecords()
        {
            if (CoreServ.CoreStatus() != LanralinCoreStatus.Ready)
            {
                return false;
            }
            ItemInfoList list = GetMakamsList();
            if (list.Count == 0)
            {
                AceLogger.WriteError("AddMakamRecords: No makam list");
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                Lanralin.FinMath.Bond.BondRec rec = AddMakamRec("", list[i]);
                if (rec == null)
                {
                    // stop and wait for makam expiration
                    return false;
                }
            }
            Logger.WriteVerbose("AddMakamRecords: Added {0} makams", list.Count);
            return true;
        }

    }
}
