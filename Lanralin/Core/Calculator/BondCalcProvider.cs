/*
 * Builds the bond display fields for one item and one field group at a time, from the bond's
 * static record and its current pricing state. OnCalculate asks CoreBond for a BondMath object for
 * the user, item and parameter values, then passes it to the method for the requested group. Most
 * group methods ask BondManager.GetValue for outputs under a tax mode and buyer kind, turn percent
 * yields into fractions, and publish everything through SetOutput. Main, convert and rateyield
 * read back fields that other groups publish, so their results depend on those groups having run
 * earlier for the same item. Rateyield reprices the bond at each ask, bid and open quote by
 * overwriting bm.Rate before every request. InitFields and DefineParams register the field
 * symbols, group names and parameters that the calculation methods write and read, so the two
 * sides must use the same strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lanralin.Core;
using Lanralin.FinMath.Bond;

namespace Lanralin.Core.Calculator
{
    /// <summary>
    /// Computes the bond fields for one item, split into the field groups "prelude", "general",
    /// "main", "convert", "sell", "buy" and "rateyield". Each group is calculated on its own, and
    /// only for items that have a bond record.
    /// </summary>
    public class BondCalcProvider : BaseCalcProvider
    {
        /// <summary>
        /// Maps a variable-coupon rate symbol to its family key for the interest_key output. It
        /// stays null until InitKeyFields first runs, and InitKeyFields uses that null to tell
        /// whether the tables still need building.
        /// </summary>
        private Dictionary<string, string> m_InterestKeys;
        /// <summary>
        /// Read by AssetToKey to turn a link asset name into the asset_key output. It is created
        /// together with m_InterestKeys in InitKeyFields.
        /// </summary>
        private Dictionary<string, string> m_AssetKeys;
        /// <summary>
        /// One shared empty list is returned for every prelude request in GetParams, so that group
        /// never gets null and no new list is built per call.
        /// </summary>
        private ParamsList EmptyParamsList = new ParamsList();

        /// <summary>
        /// Copied from CoreBond in the constructor. Every GetValue request in this class and the
        /// bond-record check in IsSuitableForItem go through it.
        /// </summary>
        private BondManager m_BondManager;
        /// <summary>
        /// Fields read from the convertible's base item, not from the bond itself.
        /// </summary>
        private Field m_LastKnown = new Field("last_known");
        /// <summary>
        /// Percent change of the convertible's base item, published unscaled as
        /// ConvertBaseRateChgPct.
        /// </summary>
        private Field m_ChgP = new Field("percentchange");
        /// <summary>
        /// Read from the base item and published unchanged as ConvertBaseIV. NaN is passed through
        /// as read.
        /// </summary>
        private Field m_Std90 = new Field("std_90");

        /// <summary>
        /// Shared bond services: the bond manager, rate conversion, inflation sets and the extra
        /// parameters. The constructor must set this before DefineParams reads CoreBond.ParamsList.
        /// </summary>
        private CoreBond CoreBond;
        /// <summary>
        /// The base constructor runs before this body, so CoreBond and m_BondManager are still null
        /// while it runs. The provider registers under the name "bondcalc" with the shared
        /// parameter manager.
        /// </summary>
        public BondCalcProvider(ParamManager2 paramManager, CoreBond coreBond)
            : base("bondcalc", paramManager)
        {
            // coreBond must not be null, because the next line dereferences it at once.
            CoreBond = coreBond;
            m_BondManager = CoreBond.BondManager;
            // Runs after CoreBond and m_BondManager are assigned, because DefineParams reads
            // CoreBond.ParamsList.
            DefineParams();
        }

        /// <summary>
        /// Hold duration for field values, kept within 100..10000. For example, 50 is stored as 100
        /// and 20000 as 10000.
        /// </summary>
        public int FieldsValDuration
        {
            get
            {
                return m_FldValHoldDur;
            }
            set
            {
                int val = value;
                // Values inside the range pass unchanged, and both bounds are allowed. For
                // example, 2500 is stored as 2500 and 100 stays 100.
                if (val < 100)
                    val = 100;
                if (val > 10000)
                    val = 10000;
                m_FldValHoldDur = val;
            }
        }

        /// <summary>
        /// Returns true whatever base.Initialize returns, so a false result from the base does not
        /// reach the caller.
        /// </summary>
        public override bool Initialize(ICoreServer server)
        {
            base.Initialize(server);
            return true;
        }

        /// <summary>
        /// The group name picks the parameter list. There are only two cases: the prelude, which
        /// gets the shared empty list, and every other group, which gets the list under the empty
        /// name.
        /// </summary>
        protected override ParamsList GetParams(string fieldsGroup)
        {
            // Prelude fields come only from the static bond record. They take no parameters, so a
            // parameter change never makes them depend on user settings.
            if (fieldsGroup == "prelude") //prelude is not affected by other props.
                return EmptyParamsList;

            // Every other group shares one parameter list: the extra parameters that DefineParams
            // registered under the empty group name.
            return base.GetParams("");
        }

        /// <summary>
        /// Only symbols with a bond record get these fields. Every other item is left to other
        /// providers.
        /// </summary>
        public override bool IsSuitableForItem(string userId, string fieldsGroup, Item item)
        {
            // Only item.Symbol is looked up. The user and group play no part, so an item with a
            // bond record qualifies for all seven groups, and one without qualifies for none. item
            // must be non-null.
            return m_BondManager.GetBondRec(item.Symbol) != null;
        }

        public override void OnNotification(string msg)
        {

            // The base class handles the message first, before any bond-specific work.
            base.OnNotification(msg);

            // Parameter changes can change every non-prelude value, so the cached results are
            // dropped before CoreBond reacts to the same message.
            if (msg.StartsWith("ParamManager"))
            {
                ClearNPFieldsCache();
            }

            // Every message is forwarded to CoreBond, not only parameter changes. CoreBond sees it
            // after the non-prelude cache has been cleared.
            CoreBond.OnNotification(msg);
        }

        /// <summary>
        /// Called once per user, group and item. A single BondMath object from CoreBond serves
        /// every output of the call, and the rateyield group changes its rate while it runs.
        /// </summary>
        protected override void OnCalculate(string userId, string fieldsGroup, Item item, string Symbol, Context context, ParamsValues pvalues)
        {
            // With no bond math object for this user, item and parameter set, no group writes
            // anything and earlier values stay as they were.
            BondMath bm = CoreBond.GetBondMath(userId, item, pvalues);
            if (bm == null)
                return;

            // Group names are compared exactly, case included. An unknown name writes nothing. The
            // caller decides the order of groups, and that order matters because main, convert and
            // rateyield read values published by general, main and buy.
            switch (fieldsGroup)
            {
                case "prelude":
                    {
                        // The prelude only needs the static record, not the pricing state in bm.
                        CalcPreludeValues(userId, item, context, pvalues, bm.BondRec);

                        break;
                    }
                case "general":
                    {
                        OnCalculateGeneral(userId, item, context, pvalues, bm);

                        break;
                    }
                case "main":
                    {
                        OnCalculateMain(userId, item, context, pvalues, bm);

                        break;
                    }
                case "convert":
                    {
                        OnCalculateConvert(userId, item, context, pvalues, bm);

                        break;
                    }
                case "sell":
                    {
                        OnCalculateSellYield(userId, item, context, pvalues, bm);

                        break;
                    }
                case "buy":
                    {
                        OnCalculateBuyYield(userId, item, context, pvalues, bm);

                        break;
                    }
                case "rateyield":
                    {
                        // This group changes bm.Rate for each quote level, so bm does not keep the
                        // item's own rate after it runs.
                        OnCalculateRateYield(userId, item, context, pvalues, bm);

                        break;
                    }
            }
        }

        /// <summary>
        /// Static and semi-static bond terms. A forced value from bm wins over the bond record
        /// whenever it is not NaN.
        /// </summary>
        private void OnCalculateGeneral(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm)
        {
            // Each override-or-record pair below uses one rule: the Force value is taken unless it
            // is NaN. A forced 0 therefore still wins over the record.
            double v;
            v = bm.ForceLinkAssetBaseValue;
            if (double.IsNaN(v))
                v = bm.BondRec.LinkAssetBaseValue;
            // Written without the /100 scaling that the coupon figures below get.
            SetOutput(context, item, pvalues, "linkassetbasevalue", v);
            // current_madad has no override and no fallback. Whatever bm holds is published, NaN
            // included.
            SetOutput(context, item, pvalues, "linked_asset_last_value", bm.current_madad);

            v = bm.ForceCouponPerYear;
            if (double.IsNaN(v))
                v = bm.BondRec.CouponPerYear;
            // Percent figures are stored as fractions so the "%" formatters show them correctly.
            // For example, a coupon of 4.5 is output as 0.045.
            SetOutput(context, item, pvalues, "coupon_annual", v / 100);

            v = bm.ForceMinVariableCoupon;
            if (double.IsNaN(v))
                v = bm.BondRec.MinVariableCoupon;
            // Same fallback rule and scaling as the annual coupon. For example, 1.25 is published
            // as 0.0125.
            SetOutput(context, item, pvalues, "variable_coupon_min", v / 100);

            v = bm.ForceBiasToVariableInterest;
            if (double.IsNaN(v))
                v = bm.BondRec.BiasToVariableInterest;
            // Same rule again. For example, a bias of 0.5 is published as 0.005.
            SetOutput(context, item, pvalues, "variable_coupon_bias", v / 100);

            v = bm.ForceNextVariableCoupon;
            // The fallback here is bm.variable_base_ribit, not a bond-record field as for the
            // other values in this method.
            if (double.IsNaN(v))
                v = bm.variable_base_ribit;
            // The same figure feeds both fields, so next_variable_coupon and yield_fluent always
            // match.
            SetOutput(context, item, pvalues, "next_variable_coupon", v / 100);
            SetOutput(context, item, pvalues, "yield_fluent", v / 100);

            v = bm.ForceTax;
            if (double.IsNaN(v))
                v = bm.BondRec.Tax;
            // Tax is published unscaled, in whatever unit the override or the record uses.
            SetOutput(context, item, pvalues, "bond_tax", v);

            // flow_mult is taken from bm as is, with no NaN check or fallback.
            double flow_mult = bm.flow_mult;
            SetOutput(context, item, pvalues, "flow_mult", flow_mult);

            // Both values start at 0 so that the no-rate case publishes zeros rather than leaving
            // the fields unset.
            double trade_gain = 0;
            double trade_protect = 0;
            // Capital gain and tax protection are computed only when there is a usable rate. With
            // a zero rate both fields stay 0.
            double bond_rate = CoreBond.GetBondRateForCalc(bm.Rate, bm.is_makam());

            // The rate comes from GetBondRateForCalc with the Makam flag passed through. The test
            // is exact, so any nonzero rate goes on, including a negative one. NaN also goes on,
            // because NaN != 0 is true.
            if (bond_rate != 0)
            {
                // The rate is moved into unlinked terms by dividing by the linkage factor, and the
                // result is scaled back by the same factor. A missing or non-positive factor
                // counts as 1. For example, rate 110 with factor 1.1 is evaluated at 100, and a
                // gain of 5 comes out as 5.5.
                double flow_mult_factor = bm.madad_factor;
                if (double.IsNaN(flow_mult_factor) || flow_mult_factor <= 0)
                    flow_mult_factor = 1;

                double adj_bond_rate = bond_rate / flow_mult_factor;
                double gain = bm.get_capital_gains(adj_bond_rate) * flow_mult_factor;
                // The gain is shown with the opposite sign to what get_capital_gains returns.
                trade_gain = gain * -1;
                // The tax rate is always the record's CapitalGainTax, with no forced alternative.
                // The protection is scaled by the same factor as the gain but keeps its sign. For
                // example, 2 at factor 1.1 is published as 2.2.
                trade_protect = bm.get_capital_tax_protect(adj_bond_rate, bm.BondRec.CapitalGainTax) * flow_mult_factor;
            }

            SetOutput(context, item, pvalues, "trade_capital_gain", trade_gain);
            SetOutput(context, item, pvalues, "trade_capital_tax", trade_protect);

            // Starts at 0, so any link asset other than "cpi" publishes 0.
            double nextmontinflation = 0;
            // Next-month inflation applies only to bonds linked to "cpi". Any other link asset
            // outputs 0.
            if (bm.BondRec.GetLinkAsset() == "cpi")
                nextmontinflation = bm.GetNextMonthInflation();

            // The "cpi" test is an exact, case-sensitive string comparison, so a differently cased
            // name also gives 0.
            SetOutput(context, item, pvalues, "next_month_inflation", nextmontinflation);
        }

        /// <summary>
        /// Default buyer, default date and default fee values under the three tax modes: Nachashev
        /// (bruto), Pure (rel) and All (neto).
        /// </summary>
        private void OnCalculateMain(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm)
        {
            // OnCalculate already returns early on a null bm, so this test matters only if the
            // method is called from elsewhere.
            if (bm == null)
                return;

            // val is reused for every request. Yields and pari yields pass through ValueToDouble
            // and /100. Durations, convexities and adjusted values go to SetOutput as the object
            // GetValue returned.
            object val;

            //this part for default buyer kind and for default date and for default fees

            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.Nachashev, BuyerKind.Default, bm);
            // The raw percent value is kept because yield_plus below needs it before the /100
            // scaling.
            object yieldBrutoVal = val;
            // Bruto block: Nachashev tax mode with the default buyer. A yield of 4.5 is published
            // as 0.045.
            SetOutput(context, item, pvalues, "yield_bruto", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.Nachashev, BuyerKind.Default, bm);
            // Duration is not converted, so a null or non-double result reaches SetOutput
            // unchanged instead of becoming NaN.
            SetOutput(context, item, pvalues, "duration_bruto", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.Nachashev, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "convexity_bruto", val);
            val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, TaxMode.Nachashev, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "pari_yield_bruto", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.AdjustedValue, TaxMode.Nachashev, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "adjusted_value_bruto", val);
            val = m_BondManager.GetValue(BondOut.YieldToExpirationNominal, TaxMode.Nachashev, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "yield_bruto_nominal", ValueToDouble(val) / 100);

            // Only the nominal yield is taken under TaxMode.All at this point. The other neto
            // fields follow the relative block.
            val = m_BondManager.GetValue(BondOut.YieldToExpirationNominal, TaxMode.All, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "yield_neto_nominal", ValueToDouble(val) / 100);


            // yield_fluent was stored as a fraction in the "general" group, so it is scaled back
            // to percent to match the bruto yield. For example, bruto 4.5 and fluent 0.03 give
            // (4.5 - 3) / 100 = 0.015. A NaN or zero fluent yield gives 0.
            double yield_fluent = GetFieldDouble(userId, item, FluentYieldField) * 100;
            // The saved object is converted only here, after the fluent yield has been read, so
            // both values are in percent units when they are subtracted.
            double bruto_yield = ValueToDouble(yieldBrutoVal);
            // This reads a value from another group, so the result depends on "general" already
            // being computed for this item.
            SetOutput(context, item, pvalues, "yield_plus", double.IsNaN(yield_fluent) || yield_fluent == 0 ? 0 : (bruto_yield - yield_fluent) / 100);

            // The relative block uses TaxMode.Pure and has no pari yield or adjusted value, unlike
            // the relative blocks of the sell and buy groups.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.Pure, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "yield_rel", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.Pure, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "duration_rel", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.Pure, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "convexity_rel", val);

            // Neto block: TaxMode.All, the same mode used for the cash flow further down.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.All, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "yield_neto", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.All, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "duration_neto", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.All, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "convexity_neto", val);
            val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, TaxMode.All, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "pari_yield_neto", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.AdjustedValue, TaxMode.All, BuyerKind.Default, bm);
            // Adjusted value under All, published raw like the bruto adjusted value.
            SetOutput(context, item, pvalues, "adjusted_value_neto", val);

            //x date
            DateTime xdate = bm.last_x_date();
            // The ex date keeps its time part, unlike the flow dates below, which are cut to
            // .Date.
            SetOutput(context, item, pvalues, "x_date", xdate);

            //redemption date and average redemption years
            DateTime redDate = bm.last_redemption();
            SetOutput(context, item, pvalues, "redemptiondate", redDate);
            // The same value feeds redemptiondate and expiration_date, so the two fields never
            // differ.
            SetOutput(context, item, pvalues, "expiration_date", redDate);


            // years_to_pidion is published unchanged as avgredemptionyears, with no NaN handling.
            double avgRedYears = bm.years_to_pidion();

            SetOutput(context, item, pvalues, "avgredemptionyears", avgRedYears);


            // The cash flow uses the net (All) tax mode, and its first row supplies
            // bond_flow_neto.
            List<BondFlowRec> flow = m_BondManager.GetValue(BondOut.Flow, TaxMode.All, BuyerKind.Default, bm) as List<BondFlowRec>;


            // One StringBuilder collects every flow row, so the whole flow is published as a
            // single string.
            StringBuilder sb = new StringBuilder();

            // DateTime.MinValue means that no upcoming coupon or principal payment was found in
            // the flow.
            DateTime nextCoupon = DateTime.MinValue;
            // Stays MinValue unless some row has a nonzero redemption.
            DateTime nextPrincipal = DateTime.MinValue;
            // Stays 0 when the flow is null or empty. Otherwise it takes row 0's Receipt as is,
            // even NaN, unlike GetReceiptValue, which turns NaN into 0.
            double bondReceipt = 0;

            // The as-cast gives null when GetValue returns anything other than a
            // List<BondFlowRec>, and that case is handled as no flow.
            if (flow != null && flow.Count > 0)
            {
                // Each row becomes one comma-separated line, as described below.
                string delimiter = ", ";
                string newLine = "\n";

                // The flags let only the first matching row set each date. Later rows only add
                // text.
                bool foundCoupon = false;
                bool foundPrincipal = false;
                // Rows are taken in list order. The first row with a nonzero coupon gives the next
                // coupon date, and the first row with a nonzero redemption gives the next
                // principal date.
                for (int i = 0; i < flow.Count; i++)
                {
                    if (i == 0)
                    {
                        // Row 0 supplies bond_flow_neto whatever its date, coupon or redemption.
                        bondReceipt = flow[i].Receipt;
                    }
                    // Cut to midnight with .Date, so next_coupon_date, next_principal_date and
                    // every text line carry no time of day.
                    DateTime d = flow[i].Date.Date;
                    // BondMath.IsZero decides what counts as no coupon, not an exact == 0. For
                    // example, coupons of 0, 2.1 and 2.1 in three rows give the second row's date.
                    if (foundCoupon == false && BondMath.IsZero(flow[i].Coupon) == false)
                    {
                        foundCoupon = true;
                        nextCoupon = d;
                    }

                    // Tested separately from the coupon, so one row can set both dates, and a
                    // final row with coupon and principal can do so.
                    if (foundPrincipal == false && BondMath.IsZero(flow[i].Redemption) == false)
                    {
                        nextPrincipal = d;
                        foundPrincipal = true;
                    }
                    // One text line per flow row: date, redemption, coupon, taxed coupon, receipt,
                    // nominal receipt, real receipt, separated by ", " and ended by "\n". Each
                    // number uses the server's default formatting.
                    sb.Append(d);
                    // The delimiter is the two-character ", ", so a parser has to split on comma
                    // plus space.
                    sb.Append(delimiter);
                    sb.Append(flow[i].Redemption);
                    sb.Append(delimiter);
                    sb.Append(flow[i].Coupon);
                    sb.Append(delimiter);
                    sb.Append(flow[i].TaxedCoupon);
                    sb.Append(delimiter);
                    sb.Append(flow[i].Receipt);
                    sb.Append(delimiter);
                    sb.Append(flow[i].NominalReceipt);
                    sb.Append(delimiter);
                    sb.Append(flow[i].RealReceipt);
                    // Every row ends with the newline, the last one included, so non-empty flow
                    // text always ends with "\n".
                    sb.Append(newLine);
                }
            }
            // An empty or missing flow outputs an empty string.
            SetOutput(context, item, pvalues, "flow", sb.ToString());

            //"תזרים ראשון בעתיד" 
            SetOutput(context, item, pvalues, "next_coupon_date", nextCoupon);

            //"תאריך תשלום קרן הבא"
            SetOutput(context, item, pvalues, "next_principal_date", nextPrincipal);

            // An empty or missing flow publishes 0 here.
            SetOutput(context, item, pvalues, "bond_flow_neto", bondReceipt);

            // The three Bahak yields are always read here for every bond. In the rateyield group
            // they are computed only for Makam items.
            double eff = ValueToDouble(m_BondManager.GetValue(BondOut.BahakYield, TaxMode.Nachashev, BuyerKind.Default, bm));
            // All three Bahak values use Nachashev, the default buyer and bm's current rate. A
            // non-double result becomes NaN before the /100.
            double dep = ValueToDouble(m_BondManager.GetValue(BondOut.BahakDepositYield, TaxMode.Nachashev, BuyerKind.Default, bm));
            double com = ValueToDouble(m_BondManager.GetValue(BondOut.BahakCommissionYield, TaxMode.Nachashev, BuyerKind.Default, bm));


            // Scaled to fractions like the other yields. For example, 3.2 is published as 0.032.
            SetOutput(context, item, pvalues, "yield_effective", eff / 100);
            SetOutput(context, item, pvalues, "yield_deposit", dep / 100);
            SetOutput(context, item, pvalues, "yield_commission", com / 100);

            // Uses TaxMode.Pari. This request is the only place in the provider that asks for that
            // mode.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.Pari, BuyerKind.Default, bm);
            SetOutput(context, item, pvalues, "yield_neto_comp", ValueToDouble(val) / 100);


        }

        /// <summary>
        /// Conversion data for convertible bonds. Any other bond record gets zeros, an empty name
        /// and DateTime.MinValue.
        /// </summary>
        private void OnCalculateConvert(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm)
        {
            // The as-cast gives null for a record that is not a ConvertBondRec. Every output then
            // keeps the default set just below.
            ConvertBondRec cvt = bm.BondRec as ConvertBondRec;

            // All outputs start at neutral values and are published at the end whatever happens,
            // so a bond without conversion data shows zeros, an empty name and MinValue.
            double cvbs = 0;
            double cv_ratio = 0;
            DateTime cv_date = DateTime.MinValue;
            double cvb_rate = 0;
            double cvb_CGRate = 0;
            double cvb_chg = 0;
            double cvb_stdev = 0;
            double cvb_premium = 0;
            double premium_annual = 0;
            string convertBasename = "";

            if (cvt != null)
            {
                // The base code is published as a number. The lookup below uses its decimal string
                // form.
                cvbs = cvt.convert_base_code_1;
                // convert_rel_1 is in percent, so 80 becomes a ratio of 0.8.
                cv_ratio = cvt.convert_rel_1 / 100;
                // Only the date part of the last conversion date is kept.
                cv_date = cvt.convert_last_date.Date;

                // The base item is looked up by its numeric code as a string. If it is not found,
                // the rate, change, deviation and premium all stay 0.
                ItemInfo convertBaseItem = CoreServ.GetItemInfo(cvt.convert_base_code_1.ToString(), userId);
                // A base item that is not found leaves the name empty and the rate, change,
                // deviation and premium at 0. premium_annual is still computed below from that 0.
                if (convertBaseItem != null)
                {
                    convertBasename = convertBaseItem.Name;
                    // The bond's own Makam flag is used to convert both the base item's rate and
                    // the bond's rate.
                    bool is_makam = bm.is_makam();
                    // If the converted base rate is NaN or not above 0.00001, the premium test
                    // below fails and the premium stays 0.
                    cvb_rate = CoreBond.GetBondRateForCalc(GetFieldDouble(userId, convertBaseItem, m_LastKnown), is_makam);
                    // bm.Rate at this point is the rate bm arrived with from CoreBond. The
                    // rateyield group changes bm.Rate on its own object during its own call.
                    double bond_rate = CoreBond.GetBondRateForCalc(bm.Rate, is_makam);
                    // Change and deviation are copied as read, NaN included, with no scaling.
                    cvb_chg = GetFieldDouble(userId, convertBaseItem, m_ChgP);
                    cvb_stdev = GetFieldDouble(userId, convertBaseItem, m_Std90);
                    // The thresholds keep the division away from a zero or near-zero base rate or
                    // ratio. For example, bond 120 with ratio 0.8 and base 90 gives 120 * 0.8 / 90
                    // - 1 ≈ 0.0667.
                    if (cvb_rate > 0.00001 && cv_ratio > 0.000001)
                        cvb_premium = bond_rate * cv_ratio / cvb_rate - 1;

                }
                // The duration comes from this item's already published duration_bruto field, so
                // "main" must have run first. With duration 4, a premium of 0.0667 gives about
                // 0.0167 per year.
                double dur = GetFieldDouble(userId, item, DurBrutoField);
                // A NaN or zero duration leaves premium_annual at 0. A negative duration still
                // divides and flips the sign.
                if (!double.IsNaN(dur) && dur != 0)
                {
                    // Uses cvb_premium even when the base item was not found. In that case the
                    // premium is 0, and so is the result.
                    premium_annual = cvb_premium / dur;
                }

            }

            SetOutput(context, item, pvalues, "ConvertBaseCode1", cvbs);
            SetOutput(context, item, pvalues, "convert_ratio", cv_ratio);
            SetOutput(context, item, pvalues, "convert_last_date", cv_date);

            // The name is empty for a non-convertible bond or an unknown base item.
            SetOutput(context, item, pvalues, "ConvertBaseName", convertBasename);
            SetOutput(context, item, pvalues, "ConvertBaseRate", cvb_rate);
            SetOutput(context, item, pvalues, "ConvertBaseRateChgPct", cvb_chg);
            SetOutput(context, item, pvalues, "ConvertBaseIV", cvb_stdev);
            SetOutput(context, item, pvalues, "ConvertPremium", cvb_premium);
            SetOutput(context, item, pvalues, "premium_annual", premium_annual);


        }

        /// <summary>
        /// Seller-side versions of the main yields, durations, convexities, pari yields and
        /// adjusted values under each tax mode.
        /// </summary>
        private void OnCalculateSellYield(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm)
        {
            // Same layout as the buy group with BuyerKind.Seller: three tax-mode blocks, each with
            // yield, duration, convexity, pari yield and adjusted value.
            object val;

            // Yields and pari yields are turned into fractions. The other three outputs of each
            // block are published as returned.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.Nachashev, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "yield_bruto_sell", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.Nachashev, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "duration_bruto_sell", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.Nachashev, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "convexity_bruto_sell", val);
            val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, TaxMode.Nachashev, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "pari_yield_bruto_sell", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.AdjustedValue, TaxMode.Nachashev, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "adjusted_value_bruto_sell", val);

            // Unlike the main group, the relative block here includes pari yield and adjusted
            // value.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.Pure, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "yield_rel_sell", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.Pure, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "duration_rel_sell", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.Pure, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "convexity_rel_sell", val);
            val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, TaxMode.Pure, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "pari_yield_rel_sell", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.AdjustedValue, TaxMode.Pure, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "adjusted_value_rel_sell", val);

            // Neto block under TaxMode.All for the seller.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.All, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "yield_neto_sell", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.All, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "duration_neto_sell", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.All, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "convexity_neto_sell", val);
            val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, TaxMode.All, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "pari_yield_neto_sell", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.AdjustedValue, TaxMode.All, BuyerKind.Seller, bm);
            SetOutput(context, item, pvalues, "adjusted_value_neto_sell", val);

        }

        /// <summary>
        /// Buyer-side versions of the same outputs, plus the yield coefficient derived from the
        /// buyer's bruto duration.
        /// </summary>
        private void OnCalculateBuyYield(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm)
        {
            // Every output here uses BuyerKind.Buyer. The only extra field is the yield
            // coefficient at the end.
            object val;

            // Published as a fraction. The rateyield group reads it back through
            // YieldBrutoBuyField for yield_change.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.Nachashev, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "yield_bruto_buy", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.Nachashev, BuyerKind.Buyer, bm);
            // The raw duration is kept because the yield coefficient below is derived from it.
            object durationBrutoVal = val;
            SetOutput(context, item, pvalues, "duration_bruto_buy", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.Nachashev, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "convexity_bruto_buy", val);
            val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, TaxMode.Nachashev, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "pari_yield_bruto_buy", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.AdjustedValue, TaxMode.Nachashev, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "adjusted_value_bruto_buy", val);

            // The relative block under TaxMode.Pure has all five outputs, matching the sell group.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.Pure, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "yield_rel_buy", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.Pure, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "duration_rel_buy", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.Pure, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "convexity_rel_buy", val);
            val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, TaxMode.Pure, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "pari_yield_rel_buy", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.AdjustedValue, TaxMode.Pure, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "adjusted_value_rel_buy", val);

            // Neto block under TaxMode.All for the buyer.
            val = m_BondManager.GetValue(BondOut.YieldToExpiration, TaxMode.All, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "yield_neto_buy", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.Duration, TaxMode.All, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "duration_neto_buy", val);
            val = m_BondManager.GetValue(BondOut.Convexity, TaxMode.All, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "convexity_neto_buy", val);
            val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, TaxMode.All, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "pari_yield_neto_buy", ValueToDouble(val) / 100);
            val = m_BondManager.GetValue(BondOut.AdjustedValue, TaxMode.All, BuyerKind.Buyer, bm);
            SetOutput(context, item, pvalues, "adjusted_value_neto_buy", val);

            // Starts at 0 so that a missing or zero duration publishes 0.
            double yieldContract = 0;
            // ValueToDouble turns a null or non-double duration into NaN, and the check below then
            // leaves the coefficient at 0.
            double v = ValueToDouble(durationBrutoVal);
            // The coefficient is the inverse of the bruto buyer duration. A NaN or zero duration
            // outputs 0. For example, duration 4 gives 0.25, which is stored as 0.0025.
            if (!double.IsNaN(v) && v != 0)
                yieldContract = 1 / v;

            // Published in the buy group with the signed yield format.
            SetOutput(context, item, pvalues, "yield_coefficient", yieldContract / 100);

        }

        /// <summary>
        /// The bond manager returns object. Anything that is not a boxed double, including null,
        /// becomes NaN, and NaN then passes through the /100 scaling unchanged.
        /// </summary>
        private double ValueToDouble(object o)
        {
            // The is-check matches only a boxed double. A boxed int, float or decimal also gives
            // NaN instead of being converted.
            if (o is double)
                return (double)o;
            // NaN keeps flowing through arithmetic. For example, NaN / 100 is still NaN, so a
            // failed request publishes NaN rather than 0.
            return double.NaN;
        }

        /// <summary>
        /// Field symbols and group names here must match the names used in SetOutput and the switch
        /// in OnCalculate.
        /// </summary>
        protected override void InitFields()
        {
            // The prelude fields are defined first. InitPreludeFields also builds the key tables
            // that the prelude calculation reads.
            InitPreludeFields();
            // The third section "#" makes a zero yield display as empty.
            Formatter frYield = new Formatter("+0.00%;-0.00%;#");
            // Plain percent with no sign, used for the coupon-type figures, which are already
            // fractions.
            Formatter frPercentY = new Formatter("0.00%");
            // Two decimals with no percent sign, for durations, convexities, values and other
            // plain numbers.
            Formatter frTwoFrNumericY = new Formatter("0.00");
            // grp is reassigned before each block, so the position of a DefineField call decides
            // its group.
            string grp = "general";
            // Every DefineField call that passes isInternal passes false. The two internal convert
            // fields pass true directly.
            bool isInternal = false;

            // Arguments are symbol, caption, value type, formatter, internal flag and group. The
            // symbol must match the string given to SetOutput exactly, case included.
            DefineField("linkassetbasevalue", "מדד בסיס", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("linked_asset_last_value", "מדד נוכחי", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("coupon_annual", "ערך הקופון", typeof(double), frPercentY, isInternal, grp);
            DefineField("variable_coupon_min", "קופון מינימלי בריבית משתנה", typeof(double), frPercentY, isInternal, grp);
            DefineField("variable_coupon_bias", "תוספת לריבית משתנה", typeof(double), frPercentY, isInternal, grp);
            DefineField("next_variable_coupon", "קופון הבא בריבית משתנה", typeof(double), frPercentY, isInternal, grp);
            // yield_fluent uses the signed yield format, unlike the other percent fields of this
            // group.
            DefineField("yield_fluent", "תשואה שוטפת", typeof(double), frYield, isInternal, grp);
            DefineField("bond_tax", "מס", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("flow_mult", "כופל תזרים אגח", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("trade_capital_gain", "רווח הון במסחר", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("trade_capital_tax", "מגן מס במסחר", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("next_month_inflation", "אינפלציה חודש הבא", typeof(double), frTwoFrNumericY, isInternal, grp);

            // Fields written by OnCalculateMain.
            grp = "main";
            DefineField("yield_bruto", "תשואה ברוטו", typeof(double), frYield, isInternal, grp);
            DefineField("duration_bruto", "מחמ ברוטו", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_bruto", "קמירות ברוטו", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("pari_yield_bruto", "תשואה פארי ברוטו", typeof(double), frYield, isInternal, grp);
            DefineField("adjusted_value_bruto", "ערך מתואם ברוטו", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("yield_bruto_nominal", "תשואה נומינלית ברוטו", typeof(double), frYield, isInternal, grp);
            DefineField("yield_neto_nominal", "תשואה נומינלית נטו", typeof(double), frYield, isInternal, grp);
            // yield_plus uses the plain two-decimal format, so its fraction is not shown as a
            // percent. For example, 0.013 appears as 0.01.
            DefineField("yield_plus", "תשואה פלוס", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("yield_rel", "תשואה ברוטו יחסי", typeof(double), frYield, isInternal, grp);
            DefineField("duration_rel", "מחמ ברוטו יחסי", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_rel", "קמירות ברוטו יחסי", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("yield_neto", "תשואה נטו", typeof(double), frYield, isInternal, grp);
            DefineField("duration_neto", "מחמ נטו", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_neto", "קמירות נטו", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("pari_yield_neto", "תשואה פארי נטו", typeof(double), frYield, isInternal, grp);
            DefineField("adjusted_value_neto", "ערך מתואם נטו", typeof(double), frTwoFrNumericY, isInternal, grp);
            // Date fields pass a null formatter.
            DefineField("x_date", "תאריך אקס", typeof(DateTime), null, isInternal, grp);
            DefineField("redemptiondate", "תאריך פדיון", typeof(DateTime), null, isInternal, grp);
            // Only expiration_date passes a seventh argument to DefineField.
            DefineField("expiration_date", "תאריך פקיעה", typeof(DateTime), null, isInternal, grp, "תאריך|פקיעה");

            DefineField("avgredemptionyears", "ממוצע שנים לפקיעה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("Flow", "תזרים", typeof(string), null, isInternal, grp);
            DefineField("next_coupon_date", "תאריך קופון קרוב", typeof(DateTime), null, isInternal, grp);
            DefineField("next_principal_date", "תאריך תשלום קרן הבא", typeof(DateTime), null, isInternal, grp);
            DefineField("bond_flow_neto", "תקבול", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("yield_effective", "תשואה אפקטיבית", typeof(double), frYield, isInternal, grp);
            DefineField("yield_deposit", "תשואה פחק", typeof(double), frYield, isInternal, grp);
            DefineField("yield_commission", "תשואה עמלות", typeof(double), frYield, isInternal, grp);
            DefineField("yield_neto_comp", "תשואה נטו מקוזז", typeof(double), frYield, isInternal, grp);

            // Fields written by OnCalculateConvert.
            grp = "convert";
            // Defined as internal with the string type, although the value written to it is a
            // double.
            DefineField("ConvertBaseCode1", "קוד בורסה נכס בסיס", typeof(string), frTwoFrNumericY, true, grp);
            // The ratio is a fraction, for example 0.8, shown with two decimals rather than as a
            // percent.
            DefineField("convert_ratio", "יחס המרה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convert_last_date", "תאריך המרה אחרון", typeof(DateTime), null, isInternal, grp);

            DefineField("ConvertBaseName", "נכס בסיס", typeof(string), null, isInternal, grp);
            DefineField("ConvertBaseRate", "שער נכס בסיס", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("ConvertBaseRateChgPct", "שינוי באחוזים נכס בסיס", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("ConvertBaseIV", "סטיית תקן נכס בסיס", typeof(double), frTwoFrNumericY, isInternal, grp);
            // Marked internal, unlike the other convert fields.
            DefineField("ConvertPremium", "פרמיה להמרה", typeof(double), frTwoFrNumericY, true, grp);
            DefineField("premium_annual", "פרמיה שנתית להמרה", typeof(double), frTwoFrNumericY, isInternal, grp);

            // Fields written by OnCalculateSellYield.
            grp = "sell";
            DefineField("yield_bruto_sell", "תשואה ברוטו למכירה", typeof(double), frYield, isInternal, grp);
            DefineField("duration_bruto_sell", "מחמ ברוטו למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_bruto_sell", "קמירות ברוטו למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("pari_yield_bruto_sell", "תשואה פארי ברוטו למכירה", typeof(double), frYield, isInternal, grp);
            DefineField("adjusted_value_bruto_sell", "ערך מתואם ברוטו למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);

            DefineField("yield_rel_sell", "תשואה ברוטו יחסי למכירה", typeof(double), frYield, isInternal, grp);
            DefineField("duration_rel_sell", "מחמ ברוטו יחסי למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_rel_sell", "קמירות ברוטו יחסי למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("pari_yield_rel_sell", "תשואה פארי ברוטו יחסי למכירה", typeof(double), frYield, isInternal, grp);
            DefineField("adjusted_value_rel_sell", "ערך מתואם ברוטו יחסי למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);

            DefineField("yield_neto_sell", "תשואה נטו למכירה", typeof(double), frYield, isInternal, grp);
            DefineField("duration_neto_sell", "מחמ נטו למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_neto_sell", "קמירות נטו למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("pari_yield_neto_sell", "תשואה פארי נטו למכירה", typeof(double), frYield, isInternal, grp);
            DefineField("adjusted_value_neto_sell", "ערך מתואם נטו למכירה", typeof(double), frTwoFrNumericY, isInternal, grp);

            // Fields written by OnCalculateBuyYield.
            grp = "buy";
            DefineField("yield_bruto_buy", "תשואה ברוטו לקניה", typeof(double), frYield, isInternal, grp);
            DefineField("duration_bruto_buy", "מחמ ברוטו לקניה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_bruto_buy", "קמירות ברוטו קניה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("pari_yield_bruto_buy", "תשואה פארי ברוטו לקניה", typeof(double), frYield, isInternal, grp);
            DefineField("adjusted_value_bruto_buy", "ערך מתואם ברוטו לקניה", typeof(double), frTwoFrNumericY, isInternal, grp);

            DefineField("yield_rel_buy", "תשואה ברוטו יחסי לקניה", typeof(double), frYield, isInternal, grp);
            DefineField("duration_rel_buy", "מחמ ברוטו יחסי לקניה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_rel_buy", "קמירות ברוטו יחסי לקניה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("pari_yield_rel_buy", "תשואה פארי ברוטו יחסי לקניה", typeof(double), frYield, isInternal, grp);
            DefineField("adjusted_value_rel_buy", "ערך מתואם ברוטו יחסי לקניה", typeof(double), frTwoFrNumericY, isInternal, grp);

            DefineField("yield_neto_buy", "תשואה נטו לקניה", typeof(double), frYield, isInternal, grp);
            DefineField("duration_neto_buy", "מחמ נטו לקניה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("convexity_neto_buy", "קמירות נטו לקניה", typeof(double), frTwoFrNumericY, isInternal, grp);
            DefineField("pari_yield_neto_buy", "תשואה פארי נטו לקניה", typeof(double), frYield, isInternal, grp);
            DefineField("adjusted_value_neto_buy", "ערך מתואם נטו לקניה", typeof(double), frTwoFrNumericY, isInternal, grp);

            // Defined in the buy group, which is where OnCalculateBuyYield writes it.
            DefineField("yield_coefficient", "מקדם תשואה", typeof(double), frYield, isInternal, grp);


            // The rateyield fields are defined last, with formatters of their own.
            DefineRateYieldField();
        }

        /// <summary>
        /// Descriptive bond attributes and lookup keys. These are taken only from the bond record,
        /// the item type and the user's inflation set.
        /// </summary>
        private void CalcPreludeValues(string userId, Item item, Context context, ParamsValues pvalues, BondRec brec)
        {

            // The link asset is read once and reused for bond_linked_asset, the protection text
            // and asset_key.
            string linkAsset = brec.GetLinkAsset();
            // Goes to InterestToKey unchecked, so the record must supply a non-null value.
            string variableCouponLinkAsset = brec.VariableCouponLinkAsset;


            SetOutput(context, item, pvalues, "bond_linked_asset", linkAsset);

            // The enum is turned into its integer value, so a fixed coupon is 0 and anything else
            // counts as variable.
            int isVarCoupon = (int.Parse(((int)brec.IsVariableCoupon).ToString("d")));

            // Published as an int, 0 for a fixed coupon and the enum's own number otherwise.
            SetOutput(context, item, pvalues, "is_variable_coupon", isVarCoupon);

            // Starts empty, which is what sector 800 publishes.
            string bond_coupon_type = "";
            // Sector 800 gets no coupon type text at all.
            if (brec.Sector != 800)
            {
                // A value of 0 gets the first text and any other value gets the second.
                bond_coupon_type = isVarCoupon == 0 ? "קבועה" : "משתנה";
            }
            // Published for every bond, so sector 800 shows an empty string.
            SetOutput(context, item, pvalues, "coupon_type", bond_coupon_type);

            SetOutput(context, item, pvalues, "variable_coupon_kind", variableCouponLinkAsset);

            // Published as the record holds it, with no scaling.
            SetOutput(context, item, pvalues, "FirstCoupon", brec.FirstCoupon);
            // Record dates here are cut to .Date. LinkAssetBaseDate below keeps its time part.
            SetOutput(context, item, pvalues, "start_principal_date", brec.StartPrincipalDate.Date);
            // Principal percentages are divided by 100.0, so 20 becomes 0.2. linkage_percent below
            // is written unscaled.
            SetOutput(context, item, pvalues, "principal_percent_per_year", brec.PrincipalPercentPerYear / 100.0);
            SetOutput(context, item, pvalues, "principal_percent_final_year", brec.Principal_PercentFinalYear / 100.0);
            SetOutput(context, item, pvalues, "linkage_percent", brec.LinkagePercent);
            // Written with its time part, unlike the other record dates in this method.
            SetOutput(context, item, pvalues, "LinkAssetBaseDate", brec.LinkAssetBaseDate);
            SetOutput(context, item, pvalues, "EarlyRedemptionDate", brec.EarlyRedemptionDate.Date);
            SetOutput(context, item, pvalues, "ForcedEarlyRedemptionDate", brec.ForcedEarlyRedemptionDate.Date);

            // ipo_date and bond_ipo_date carry the same value. Only the second is defined as
            // internal.
            SetOutput(context, item, pvalues, "ipo_date", brec.BondIssueDate.Date);

            SetOutput(context, item, pvalues, "bond_ipo_date", brec.BondIssueDate.Date);

            // Preludes... exists also in original fields
            SetOutput(context, item, pvalues, "SeriesName", brec.SeriesName);
            // Sector is published as the record's number. The coupon-type test above also uses it.
            SetOutput(context, item, pvalues, "bond_sector", brec.Sector);
            SetOutput(context, item, pvalues, "fixed_flow", brec.FixedFlow);
            SetOutput(context, item, pvalues, "bond_qnt_ipo", brec.ParValue);
            SetOutput(context, item, pvalues, "FirstPaymentDateAfterIssue", brec.FirstPaymentDateAfterIssue.Date);
            SetOutput(context, item, pvalues, "capital_gain_tax", brec.CapitalGainTax);
            SetOutput(context, item, pvalues, "disagio_rate", brec.DisagioRate);

            // The bool becomes 1 or 0 so it can be published as a number field.
            int negInflation = brec.NegInflation == true ? 1 : 0;
            SetOutput(context, item, pvalues, "negative_linkage", negInflation);
            // Starts empty, which is what no asset, "ccu" and "כלום" publish.
            string linkprotected = "";
            // Protection text applies only when there is a real link asset. It is empty for no
            // asset, for "ccu" and for "כלום".
            if (!String.IsNullOrEmpty(linkAsset) && linkAsset != "ccu" && linkAsset != "כלום")
                linkprotected = brec.NegInflation == false ? "כן" : "לא";
            // The text is the reverse of NegInflation: false gives the first text and true the
            // second.
            SetOutput(context, item, pvalues, "linkage_protected", linkprotected);

            SetOutput(context, item, pvalues, "remark_bond", brec.Remark);

            // A link asset or interest base missing from the tables gives an empty key.
            SetOutput(context, item, pvalues, "asset_key", AssetToKey(linkAsset));
            // For example, a variable coupon linked to "lbrtel3m" publishes "telbor".
            SetOutput(context, item, pvalues, "interest_key", InterestToKey(variableCouponLinkAsset));

            // Makam items take the "makam" commission key. Every other bond uses "bondcommission".
            string commission_key = "bondcommission";
            // The item type is looked up on every call. Only Makam changes the key.
            ItemType itemType = GetItemType(item);
            bool isMakam = itemType == ItemType.Makam;

            if (isMakam)
                commission_key = "makam";

            // Published for every bond, so non-Makam bonds show "bondcommission".
            SetOutput(context, item, pvalues, "commission_key", commission_key);

            // The inflation set key depends on the user, so prelude output can differ from one
            // user to another.
            string infset_key = CoreBond.GetCurrentInfSet(userId);

            // Any change to the user's inflation set changes this prelude output for that user
            // only.
            SetOutput(context, item, pvalues, "infset_key", infset_key);

        }

        private void InitPreludeFields()
        {
            // The key tables are built before any prelude field is defined, and InitKeyFields
            // skips the work on later calls.
            InitKeyFields();

            Formatter numericFormat = Formatter.GetDefault(typeof(double));

            // Every prelude field passes null for the formatter and goes to the "prelude" group
            // through DefinePreludeField.
            DefinePreludeField("bond_linked_asset", "סוג הצמדה", typeof(string), null, false);
            DefinePreludeField("is_variable_coupon", "קופון משתנה", typeof(double), null, false);
            DefinePreludeField("coupon_type", "סוג ריבית", typeof(string), null, false);
            DefinePreludeField("variable_coupon_kind", "סוג ההצמדה קופון משתנה", typeof(string), null, false);
            // The three key fields are defined as internal.
            DefinePreludeField("interest_key", "נתיב ריבית", typeof(string), null, true);
            DefinePreludeField("asset_key", "נתיב נכס בסיס", typeof(string), null, true);
            DefinePreludeField("commission_key", "נתיב עמלות", typeof(string), null, true);

            DefinePreludeField("FirstCoupon", "קופון ראשון", typeof(string), null, false);
            DefinePreludeField("start_principal_date", "תאריך תחילת תשלום קרן", typeof(DateTime), null, false);
            DefinePreludeField("principal_percent_per_year", "אחוז תשלום קרן כל שנה", typeof(string), null, false);
            DefinePreludeField("principal_percent_final_year", "אחוז תשלום קרן בשנה האחרונה", typeof(string), null, false);
            DefinePreludeField("linkage_percent", "אחוז הצמדה", typeof(double), null, false);
            // LinkAssetBaseDate is also internal, unlike the other record dates.
            DefinePreludeField("LinkAssetBaseDate", "תאריך מדד בסיס", typeof(DateTime), null, true);
            DefinePreludeField("EarlyRedemptionDate", "תאריך פדיון מוקדם", typeof(DateTime), null, false);
            DefinePreludeField("ForcedEarlyRedemptionDate", "תאריך פדיון כפוי", typeof(DateTime), null, false);
            DefinePreludeField("ipo_date", "תאריך הנפקה", typeof(DateTime), null, false);
            DefinePreludeField("bond_ipo_date", "תאריך הנפקה", typeof(DateTime), null, true);

            DefinePreludeField("SeriesName", "סדרה", typeof(string), null, false);
            DefinePreludeField("bond_sector", "סדרה", typeof(double), null, false);
            DefinePreludeField("fixed_flow", "תזרים קבוע", typeof(string), null, false);
            DefinePreludeField("bond_qnt_ipo", "כמות ע.נ. בהנפקה", typeof(double), null, false);
            DefinePreludeField("FirstPaymentDateAfterIssue", "תאריך תשלום ראשון", typeof(DateTime), null, false);
            DefinePreludeField("capital_gain_tax", "מס על רווחי הון", typeof(double), null, false);
            DefinePreludeField("disagio_rate", "שער דיסאגיו", typeof(double), null, false);
            // negative_linkage is internal. linkage_protected below is the visible text form of
            // the same flag.
            DefinePreludeField("negative_linkage", "ללא הגנת מדד בסיס", typeof(double), null, true);
            DefinePreludeField("linkage_protected", "הגנת מדד בסיס", typeof(string), null, false);
            DefinePreludeField("remark_bond", "הערה לאגח", typeof(double), null, false);
            // infset_key is internal like the other key fields.
            DefinePreludeField("infset_key", "נתיב סט אינפלציה", typeof(string), null, true);

        }

        /// <summary>
        /// The tables are built only once. m_InterestKeys being non-null marks that both tables
        /// exist.
        /// </summary>
        private void InitKeyFields()
        {

            // A second call returns here at once, so the tables are filled only once per provider.
            if (m_InterestKeys != null)
                return;

            // The default comparer is ordinal and case-sensitive, so lookups must use the exact
            // lowercase symbols listed below.
            m_AssetKeys = new Dictionary<string, string>();
            m_InterestKeys = new Dictionary<string, string>();

            // Each rate symbol maps to the family key used as interest_key. Dictionary.Add throws
            // on a duplicate, so every symbol must appear only once.
            m_InterestKeys.Add("lbrteld", "telbor");
            // Symbols of one family share a key. For example, lbrtelw and lbrtely both give
            // "telbor".
            m_InterestKeys.Add("lbrtelw", "telbor");
            m_InterestKeys.Add("lbrtel1m", "telbor");
            m_InterestKeys.Add("lbrtel2m", "telbor");
            m_InterestKeys.Add("lbrtel3m", "telbor");
            m_InterestKeys.Add("lbrtel6m", "telbor");
            m_InterestKeys.Add("lbrtel9m", "telbor");
            m_InterestKeys.Add("lbrtely", "telbor");

            // Dollar rate symbols all map to "dollarlibor".
            m_InterestKeys.Add("usdlbrd", "dollarlibor");
            m_InterestKeys.Add("usdlbrw", "dollarlibor");
            m_InterestKeys.Add("usdlbr1m", "dollarlibor");
            m_InterestKeys.Add("usdlbr2m", "dollarlibor");
            m_InterestKeys.Add("usdlbr3m", "dollarlibor");
            m_InterestKeys.Add("usdlbr", "dollarlibor");
            m_InterestKeys.Add("usdlbr9m", "dollarlibor");
            m_InterestKeys.Add("usdlbry", "dollarlibor");

            // Euro symbols map to "eurolibor".
            m_InterestKeys.Add("lbreurw", "eurolibor");
            m_InterestKeys.Add("lbreur3m", "eurolibor");
            m_InterestKeys.Add("lbreur", "eurolibor");

            // Sterling symbols map to "sterlinglibor".
            m_InterestKeys.Add("lbrstrd", "sterlinglibor");
            m_InterestKeys.Add("lbrstrw", "sterlinglibor");
            m_InterestKeys.Add("lbrstrm", "sterlinglibor");
            m_InterestKeys.Add("lbrstr2m", "sterlinglibor");
            m_InterestKeys.Add("lbrstr3m", "sterlinglibor");
            m_InterestKeys.Add("lbrstr", "sterlinglibor");
            m_InterestKeys.Add("lbrstr9m", "sterlinglibor");
            m_InterestKeys.Add("lbrstry", "sterlinglibor");

            // Symbols of several other currencies share the single "otherlibor" key.
            m_InterestKeys.Add("lbrtry", "otherlibor");
            m_InterestKeys.Add("lbrhuf", "otherlibor");
            m_InterestKeys.Add("lbrnokw", "otherlibor");
            m_InterestKeys.Add("lbraudw", "otherlibor");
            m_InterestKeys.Add("lbrjpyw", "otherlibor");
        }

        /// <summary>
        /// A thin wrapper that fixes the group to "prelude", the name GetParams and OnCalculate
        /// test for.
        /// </summary>
        private FieldInfo DefinePreludeField(string symbol, string caption, Type dataType, Formatter formatter, bool isInternal)
        {
            return DefineField(symbol, caption, dataType, formatter, isInternal, "prelude");
        }

        /// <summary>
        /// TryGetValue throws on a null key, so a bond with no link asset (null) gets the empty key
        /// without a lookup.
        /// </summary>
        private object AssetToKey(string asset)
        {
            string res = null;
            // The && short-circuits, so TryGetValue never sees a null key. A name that is not in
            // the table falls through to the empty key.
            if (asset != null && m_AssetKeys.TryGetValue(asset, out res))
                return res;
            // Returned as object, and SetOutput publishes it as the asset_key string.
            return "";
        }

        /// <summary>
        /// TryGetValue throws on a null key, so the interest base taken from the record must not be
        /// null here.
        /// </summary>
        private object InterestToKey(string intr)
        {
            string res = null;
            // For example, "usdlbr3m" gives "dollarlibor", while "usdlbr4m" is not in the table
            // and gives "".
            if (m_InterestKeys.TryGetValue(intr, out res))
                return res;
            return "";
        }

        /// <summary>
        /// Quote level fields: ask/bid levels 1..5 and the open rate, each used as a hypothetical
        /// price in the rateyield group.
        /// </summary>
        private Field m_EtfUnderlyinCodeField = new Field("etf_underlyin_code");
        /// <summary>
        /// ask is level 1. The number in each later name gives levels 2 to 5.
        /// </summary>
        private Field Sell1Field = new Field("ask");
        private Field Sell2Field = new Field("ask2");
        private Field Sell3Field = new Field("ask3");
        private Field Sell4Field = new Field("ask4");
        private Field Sell5Field = new Field("ask5");
        /// <summary>
        /// bid is level 1, with bid2 to bid5 as the deeper levels.
        /// </summary>
        private Field Buy1Field = new Field("bid");
        private Field Buy2Field = new Field("bid2");
        private Field Buy3Field = new Field("bid3");
        private Field Buy4Field = new Field("bid4");
        private Field Buy5Field = new Field("bid5");
        /// <summary>
        /// Priced only once, as a buyer, for yield_open_buy.
        /// </summary>
        private Field OpenRateField = new Field("open");
        /// <summary>
        /// Outputs of other groups that are read back as inputs.
        /// </summary>
        private Field YieldBrutoBuyField = new Field("yield_bruto_buy");
        /// <summary>
        /// Published by the general group as a fraction. Main and rateyield multiply it by 100
        /// before use.
        /// </summary>
        private Field FluentYieldField = new Field("yield_fluent");
        /// <summary>
        /// Published by the main group. OnCalculateConvert divides the conversion premium by it.
        /// </summary>
        private Field DurBrutoField = new Field("duration_bruto");

        /// <summary>
        /// Called only from the constructor, after CoreBond is set.
        /// </summary>
        private void DefineParams()
        {
            // The prelude group is registered with no parameters. CoreBond's extra parameters all
            // go under the empty group name that GetParams asks for.
            DefineParam(null, "prelude");
            // The list is read once here, so parameters added to CoreBond.ParamsList later are not
            // registered.
            ParamsList extraParamsToAdd = CoreBond.ParamsList;
            // Parameters are registered in list order. An empty list leaves the shared group with
            // no parameters.
            for (int iextParam = 0; iextParam < extraParamsToAdd.Count; iextParam++)
                DefineParam(extraParamsToAdd[iextParam], "");

        }

        /// <summary>
        /// All rateyield fields are doubles and are visible, because isInternal is fixed to false.
        /// </summary>
        private FieldInfo DefineRateYieldDoubleField(string symbol, string caption, Formatter formatter)
        {
            // The group string must match the "rateyield" case in OnCalculate.
            return DefineDoubleField(symbol, caption, formatter, false, "rateyield");
        }

        private void DefineRateYieldField()
        {
            // An empty third section makes a zero display as an empty string.
            Formatter frYield = new Formatter("+0.00%;-0.00%;");
            // Plain two-decimal format, used only for the receipt fields.
            Formatter frTwoFrNumericY = new Formatter("0.00");

            // Ask fields are priced at the ask quotes and bid fields at the bid quotes. Each
            // symbol matches one SetOutput call in OnCalculateRateYield.
            DefineRateYieldDoubleField("yield_bruto_ask", "תשואה להחזקת אגח ברוטו מכירה 1", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask2", "תשואה להחזקת אגח ברוטו מכירה 2", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask3", "תשואה להחזקת אגח ברוטו מכירה 3", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask4", "תשואה להחזקת אגח ברוטו מכירה 4", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask5", "תשואה להחזקת אגח ברוטו מכירה 5", frYield);

            // Level 1 has no number in its symbol. Levels 2 to 5 carry it.
            DefineRateYieldDoubleField("yield_bruto_bid", "תשואה להחזקת אגח ברוטו קניה 1", frYield);
            DefineRateYieldDoubleField("yield_bruto_bid2", "תשואה להחזקת אגח ברוטו קניה 2", frYield);
            DefineRateYieldDoubleField("yield_bruto_bid3", "תשואה להחזקת אגח ברוטו קניה 3", frYield);
            DefineRateYieldDoubleField("yield_bruto_bid4", "תשואה להחזקת אגח ברוטו קניה 4", frYield);
            DefineRateYieldDoubleField("yield_bruto_bid5", "תשואה להחזקת אגח ברוטו קניה 5", frYield);


            // Relative yields at each bid level, written by the TaxMode.Pure block.
            DefineRateYieldDoubleField("yield_rel_bid", "תשואה להחזקת אגח ברוטו יחסי קניה 1", frYield);
            DefineRateYieldDoubleField("yield_rel_bid2", "תשואה להחזקת אגח ברוטו יחסי קניה 2", frYield);
            DefineRateYieldDoubleField("yield_rel_bid3", "תשואה להחזקת אגח ברוטו יחסי קניה 3", frYield);
            DefineRateYieldDoubleField("yield_rel_bid4", "תשואה להחזקת אגח ברוטו יחסי קניה 4", frYield);
            DefineRateYieldDoubleField("yield_rel_bid5", "תשואה להחזקת אגח ברוטו יחסי קניה 5", frYield);

            // Relative yields at each ask level.
            DefineRateYieldDoubleField("yield_rel_ask", "תשואה להחזקת אגח ברוטו יחסי מכירה 1", frYield);
            DefineRateYieldDoubleField("yield_rel_ask2", "תשואה להחזקת אגח ברוטו יחסי מכירה 2", frYield);
            DefineRateYieldDoubleField("yield_rel_ask3", "תשואה להחזקת אגח ברוטו יחסי מכירה 3", frYield);
            DefineRateYieldDoubleField("yield_rel_ask4", "תשואה להחזקת אגח ברוטו יחסי מכירה 4", frYield);
            DefineRateYieldDoubleField("yield_rel_ask5", "תשואה להחזקת אגח ברוטו יחסי מכירה 5", frYield);

            // These symbols use a capital B in "Bid", and OnCalculateRateYield writes them with
            // the same spelling.
            DefineRateYieldDoubleField("yield_bruto_Bid_buy", "תשואה לקניית אגח ברוטו קניה 1", frYield);
            DefineRateYieldDoubleField("yield_bruto_Bid2_buy", "תשואה לקניית אגח ברוטו קניה 2", frYield);
            DefineRateYieldDoubleField("yield_bruto_Bid3_buy", "תשואה לקניית אגח ברוטו קניה 3", frYield);
            DefineRateYieldDoubleField("yield_bruto_Bid4_buy", "תשואה לקניית אגח ברוטו קניה 4", frYield);
            DefineRateYieldDoubleField("yield_bruto_Bid5_buy", "תשואה לקניית אגח ברוטו קניה 5", frYield);

            // Buyer-side bruto yields at each ask level.
            DefineRateYieldDoubleField("yield_bruto_ask_buy", "תשואה לקניית אגח ברוטו מכירה 1", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask2_buy", "תשואה לקניית אגח ברוטו מכירה 2", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask3_buy", "תשואה לקניית אגח ברוטו מכירה 3", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask4_buy", "תשואה לקניית אגח ברוטו מכירה 4", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask5_buy", "תשואה לקניית אגח ברוטו מכירה 5", frYield);

            // Seller-side bruto yields at each bid level, again with the capital B.
            DefineRateYieldDoubleField("yield_bruto_Bid_sell", "תשואה למכירת אגח ברוטו קניה 1", frYield);
            DefineRateYieldDoubleField("yield_bruto_Bid2_sell", "תשואה למכירת אגח ברוטו קניה 2", frYield);
            DefineRateYieldDoubleField("yield_bruto_Bid3_sell", "תשואה למכירת אגח ברוטו קניה 3", frYield);
            DefineRateYieldDoubleField("yield_bruto_Bid4_sell", "תשואה למכירת אגח ברוטו קניה 4", frYield);
            DefineRateYieldDoubleField("yield_bruto_Bid5_sell", "תשואה למכירת אגח ברוטו קניה 5", frYield);

            // Seller-side bruto yields at each ask level.
            DefineRateYieldDoubleField("yield_bruto_ask_sell", "תשואה למכירת אגח ברוטו מכירה 1", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask2_sell", "תשואה למכירת אגח ברוטו מכירה 2", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask3_sell", "תשואה למכירת אגח ברוטו מכירה 3", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask4_sell", "תשואה למכירת אגח ברוטו מכירה 4", frYield);
            DefineRateYieldDoubleField("yield_bruto_ask5_sell", "תשואה למכירת אגח ברוטו מכירה 5", frYield);

            // Pari yields at each bid level.
            DefineRateYieldDoubleField("pari_yield_bruto_bid", "תשואה פארי ברוטו קניה 1", frYield);
            DefineRateYieldDoubleField("pari_yield_bruto_bid2", "תשואה פארי ברוטו קניה 2", frYield);
            DefineRateYieldDoubleField("pari_yield_bruto_bid3", "תשואה פארי ברוטו קניה 3", frYield);
            DefineRateYieldDoubleField("pari_yield_bruto_bid4", "תשואה פארי ברוטו קניה 4", frYield);
            DefineRateYieldDoubleField("pari_yield_bruto_bid5", "תשואה פארי ברוטו קניה 5", frYield);


            // Pari yields at each ask level.
            DefineRateYieldDoubleField("pari_yield_bruto_ask", "תשואה פארי ברוטו מכירה 1", frYield);
            DefineRateYieldDoubleField("pari_yield_bruto_ask2", "תשואה פארי ברוטו מכירה 2", frYield);
            DefineRateYieldDoubleField("pari_yield_bruto_ask3", "תשואה פארי ברוטו מכירה 3", frYield);
            DefineRateYieldDoubleField("pari_yield_bruto_ask4", "תשואה פארי ברוטו מכירה 4", frYield);
            DefineRateYieldDoubleField("pari_yield_bruto_ask5", "תשואה פארי ברוטו מכירה 5", frYield);

            // Yield-plus values at each bid level, derived from the bruto bid yields and the
            // fluent yield.
            DefineRateYieldDoubleField("yield_plus_bid", "תשואה פלוס קניה 1", frYield);
            DefineRateYieldDoubleField("yield_plus_bid2", "תשואה פלוס קניה 2", frYield);
            DefineRateYieldDoubleField("yield_plus_bid3", "תשואה פלוס קניה 3", frYield);
            DefineRateYieldDoubleField("yield_plus_bid4", "תשואה פלוס קניה 4", frYield);
            DefineRateYieldDoubleField("yield_plus_bid5", "תשואה פלוס קניה 5", frYield);

            // Yield-plus values at each ask level.
            DefineRateYieldDoubleField("yield_plus_ask", "תשואה פלוס מכירה 1", frYield);
            DefineRateYieldDoubleField("yield_plus_ask2", "תשואה פלוס מכירה 2", frYield);
            DefineRateYieldDoubleField("yield_plus_ask3", "תשואה פלוס מכירה 3", frYield);
            DefineRateYieldDoubleField("yield_plus_ask4", "תשואה פלוס מכירה 4", frYield);
            DefineRateYieldDoubleField("yield_plus_ask5", "תשואה פלוס מכירה 5", frYield);

            // Effective yields at each bid level. They are 0 for items that are not Makam.
            DefineRateYieldDoubleField("yield_effective_bid", "תשואה אפקטיבית קניה 1", frYield);
            DefineRateYieldDoubleField("yield_effective_bid2", "תשואה אפקטיבית קניה 2", frYield);
            DefineRateYieldDoubleField("yield_effective_bid3", "תשואה אפקטיבית קניה 3", frYield);
            DefineRateYieldDoubleField("yield_effective_bid4", "תשואה אפקטיבית קניה 4", frYield);
            DefineRateYieldDoubleField("yield_effective_bid5", "תשואה אפקטיבית קניה 5", frYield);

            DefineRateYieldDoubleField("yield_effective_ask", "תשואה אפקטיבית מכירה 1", frYield);
            DefineRateYieldDoubleField("yield_effective_ask2", "תשואה אפקטיבית מכירה 2", frYield);
            DefineRateYieldDoubleField("yield_effective_ask3", "תשואה אפקטיבית מכירה 3", frYield);
            DefineRateYieldDoubleField("yield_effective_ask4", "תשואה אפקטיבית מכירה 4", frYield);
            DefineRateYieldDoubleField("yield_effective_ask5", "תשואה אפקטיבית מכירה 5", frYield);

            // Deposit yields at each bid level, with the same Makam rule.
            DefineRateYieldDoubleField("yield_deposit_bid", "תשואה פחק קניה 1", frYield);
            DefineRateYieldDoubleField("yield_deposit_bid2", "תשואה פחק קניה 2", frYield);
            DefineRateYieldDoubleField("yield_deposit_bid3", "תשואה פחק קניה 3", frYield);
            DefineRateYieldDoubleField("yield_deposit_bid4", "תשואה פחק קניה 4", frYield);
            DefineRateYieldDoubleField("yield_deposit_bid5", "תשואה פחק קניה 5", frYield);

            DefineRateYieldDoubleField("yield_deposit_ask", "תשואה פחק מכירה 1", frYield);
            DefineRateYieldDoubleField("yield_deposit_ask2", "תשואה פחק מכירה 2", frYield);
            DefineRateYieldDoubleField("yield_deposit_ask3", "תשואה פחק מכירה 3", frYield);
            DefineRateYieldDoubleField("yield_deposit_ask4", "תשואה פחק מכירה 4", frYield);
            DefineRateYieldDoubleField("yield_deposit_ask5", "תשואה פחק מכירה 5", frYield);

            // Receipts are money amounts, so they use the two-decimal format rather than the
            // percent format.
            DefineRateYieldDoubleField("ReceiptBid1", "תקבול קניה 1", frTwoFrNumericY);
            DefineRateYieldDoubleField("ReceiptBid2", "תקבול קניה 2", frTwoFrNumericY);
            DefineRateYieldDoubleField("ReceiptBid3", "תקבול קניה 3", frTwoFrNumericY);
            DefineRateYieldDoubleField("ReceiptBid4", "תקבול קניה 4", frTwoFrNumericY);
            DefineRateYieldDoubleField("ReceiptBid5", "תקבול קניה 5", frTwoFrNumericY);

            // Receipts at each ask level.
            DefineRateYieldDoubleField("ReceiptAsk1", "תקבול מכירה 1", frTwoFrNumericY);
            DefineRateYieldDoubleField("ReceiptAsk2", "תקבול מכירה 2", frTwoFrNumericY);
            DefineRateYieldDoubleField("ReceiptAsk3", "תקבול מכירה 3", frTwoFrNumericY);
            DefineRateYieldDoubleField("ReceiptAsk4", "תקבול מכירה 4", frTwoFrNumericY);
            DefineRateYieldDoubleField("ReceiptAsk5", "תקבול מכירה 5", frTwoFrNumericY);

            // Neto yields at each bid level.
            DefineRateYieldDoubleField("yield_neto_bid", "תשואה להחזקת אגח נטו קניה 1", frYield);
            DefineRateYieldDoubleField("yield_neto_bid2", "תשואה להחזקת אגח נטו קניה 2", frYield);
            DefineRateYieldDoubleField("yield_neto_bid3", "תשואה להחזקת אגח נטו קניה 3", frYield);
            DefineRateYieldDoubleField("yield_neto_bid4", "תשואה להחזקת אגח נטו קניה 4", frYield);
            DefineRateYieldDoubleField("yield_neto_bid5", "תשואה להחזקת אגח נטו קניה 5", frYield);

            // Neto yields at each ask level.
            DefineRateYieldDoubleField("yield_neto_ask", "תשואה להחזקת אגח נטו מכירה 1", frYield);
            DefineRateYieldDoubleField("yield_neto_ask2", "תשואה להחזקת אגח נטו מכירה 2", frYield);
            DefineRateYieldDoubleField("yield_neto_ask3", "תשואה להחזקת אגח נטו מכירה 3", frYield);
            DefineRateYieldDoubleField("yield_neto_ask4", "תשואה להחזקת אגח נטו מכירה 4", frYield);
            DefineRateYieldDoubleField("yield_neto_ask5", "תשואה להחזקת אגח נטו מכירה 5", frYield);

            // A single field, not one per quote level.
            DefineRateYieldDoubleField("yield_open_buy", "תשואה קניה שער פתיחה", frYield);
            // Also a single field: the buy yield minus the opening yield.
            DefineRateYieldDoubleField("yield_change", "שינוי תשואה באחוזים", frYield);

        }
        /// <summary>
        /// A missing quote reads as 0 instead of NaN before it is converted to a bond rate.
        /// </summary>
        private double GetFieldFixedDouble(string userId, Item item, Field field)
        {
            // The same field lookup as elsewhere. Only the NaN case is changed below.
            double res = GetFieldDouble(userId, item, field);

            // With the 0 substitution, a missing bid3 prices the bond at whatever
            // GetBondRateForCalc gives for 0, rather than handing NaN to the pricing.
            if (double.IsNaN(res))
                res = 0;

            return res;
        }
        /// <summary>
        /// Sets bm.Rate to the quote and then asks for the yield. This changes the shared bm, so
        /// every later calculation in the same pass sees this rate until it is set again.
        /// </summary>
        private double SetYieldOutput(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm, Field field, string symbol, TaxMode taxmode, BuyerKind buyer)
        {
            double rate = GetFieldFixedDouble(userId, item, field);
            // The previous rate is not restored afterwards.
            bm.Rate = CoreBond.GetBondRateForCalc(rate, bm.is_makam());
            // Yield to expiration under the caller's tax mode and buyer kind at the new rate.
            object val = m_BondManager.GetValue(BondOut.YieldToExpiration, taxmode, buyer, bm);
            // The published fraction is also returned, so the caller can reuse it for yield_plus.
            // A non-double result gives NaN here.
            double yieldValue = ValueToDouble(val) / 100;
            SetOutput(context, item, pvalues, symbol, yieldValue);

            // The caller keeps the value in a local so it does not need to read the field back.
            return yieldValue;
        }

        /// <summary>
        /// The same steps as SetYieldOutput, including the change to bm.Rate, but requests the pari
        /// yield.
        /// </summary>
        private double SetGrossPariYieldOutput(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm, Field field, string symbol, TaxMode taxmode, BuyerKind buyer)
        {
            double rate = GetFieldFixedDouble(userId, item, field);
            bm.Rate = CoreBond.GetBondRateForCalc(rate, bm.is_makam());
            // Tax mode and buyer kind come from the caller. The rateyield group passes Nachashev
            // and the default buyer.
            object val = m_BondManager.GetValue(BondOut.PariYieldToExpiration, taxmode, buyer, bm);
            double yieldValue = ValueToDouble(val) / 100;
            SetOutput(context, item, pvalues, symbol, yieldValue);

            return yieldValue;
        }

        /// <summary>
        /// Only Makam items are calculated. Every other type outputs 0 without touching bm.Rate.
        /// </summary>
        private double SetEffictiveBahakYieldOutput(string userId, Item item, ItemType itemType, Context context, ParamsValues pvalues, BondMath bm, Field field, string symbol, BondOut bondOut)
        {
            // Starts at 0, so non-Makam items publish 0 rather than NaN.
            double yieldValue = 0;
            if (itemType == ItemType.Makam)
            {
                // This branch is reached only for Makam item types, but the rate conversion still
                // asks bm.is_makam() for its flag.
                double rate = GetFieldFixedDouble(userId, item, field);
                bm.Rate = CoreBond.GetBondRateForCalc(rate, bm.is_makam());
                // Always Nachashev and the default buyer. Only the BondOut kind varies between the
                // effective and deposit fields.
                object val = m_BondManager.GetValue(bondOut, TaxMode.Nachashev, BuyerKind.Default, bm);
                yieldValue = ValueToDouble(val) / 100;
            }
            // Published in both cases, so a non-Makam item shows 0 rather than an older value.
            SetOutput(context, item, pvalues, symbol, yieldValue);

            return yieldValue;
        }

        /// <summary>
        /// Prices the bond at the given quote and outputs the first net flow receipt. A missing
        /// flow gives 0.
        /// </summary>
        private void SetReceiptOutput(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm, Field field, string symbol)
        {
            // A missing quote becomes 0, as in the other per-quote helpers.
            double rate = GetFieldFixedDouble(userId, item, field);
            bm.Rate = CoreBond.GetBondRateForCalc(rate, bm.is_makam());
            // The same tax mode and buyer as the flow in the main group, but priced at the given
            // quote.
            object val = m_BondManager.GetValue(BondOut.Flow, TaxMode.All, BuyerKind.Default, bm);
            // A result that is not a List<BondFlowRec> becomes null and publishes a 0 receipt.
            List<BondFlowRec> flow = val as List<BondFlowRec>;
            double bondReceipt = 0;
            // GetReceiptValue also checks for null, so this test only avoids a call that would
            // return 0 anyway.
            if (flow != null)
            {
                bondReceipt = GetReceiptValue(flow);
            }

            SetOutput(context, item, pvalues, symbol, bondReceipt);
        }

        /// <summary>
        /// Only the first row counts. An empty list or a NaN receipt gives 0.
        /// </summary>
        private double GetReceiptValue(List<BondFlowRec> flow)
        {
            // For example, a flow whose first row has Receipt 101.5 gives 101.5, and one with NaN
            // there gives 0.
            if (flow == null || flow.Count == 0)
                return 0;
            double bondReceipt = flow[0].Receipt;
            if (double.IsNaN(bondReceipt))
                bondReceipt = 0;

            return bondReceipt;
        }

        /// <summary>
        /// Every step sets bm.Rate itself before pricing, so the blocks do not depend on each
        /// other's rate. The bm left behind holds the rate of the last quote used.
        /// </summary>
        private void OnCalculateRateYield(string userId, Item item, Context context, ParamsValues pvalues, BondMath bm)
        {
            #region Bruto
            // Bruto block: Nachashev and the default buyer, five ask levels then five bid levels.
            // Each returned fraction is kept for the yield-plus block.
            double brutoSell1 = SetYieldOutput(userId, item, context, pvalues, bm, Sell1Field, "yield_bruto_ask", TaxMode.Nachashev, BuyerKind.Default);
            double brutoSell2 = SetYieldOutput(userId, item, context, pvalues, bm, Sell2Field, "yield_bruto_ask2", TaxMode.Nachashev, BuyerKind.Default);
            double brutoSell3 = SetYieldOutput(userId, item, context, pvalues, bm, Sell3Field, "yield_bruto_ask3", TaxMode.Nachashev, BuyerKind.Default);
            double brutoSell4 = SetYieldOutput(userId, item, context, pvalues, bm, Sell4Field, "yield_bruto_ask4", TaxMode.Nachashev, BuyerKind.Default);
            double brutoSell5 = SetYieldOutput(userId, item, context, pvalues, bm, Sell5Field, "yield_bruto_ask5", TaxMode.Nachashev, BuyerKind.Default);

            // The bid results brutoBuy1 to brutoBuy5 feed yield_plus_bid to yield_plus_bid5.
            double brutoBuy1 = SetYieldOutput(userId, item, context, pvalues, bm, Buy1Field, "yield_bruto_bid", TaxMode.Nachashev, BuyerKind.Default);
            double brutoBuy2 = SetYieldOutput(userId, item, context, pvalues, bm, Buy2Field, "yield_bruto_bid2", TaxMode.Nachashev, BuyerKind.Default);
            double brutoBuy3 = SetYieldOutput(userId, item, context, pvalues, bm, Buy3Field, "yield_bruto_bid3", TaxMode.Nachashev, BuyerKind.Default);
            double brutoBuy4 = SetYieldOutput(userId, item, context, pvalues, bm, Buy4Field, "yield_bruto_bid4", TaxMode.Nachashev, BuyerKind.Default);
            double brutoBuy5 = SetYieldOutput(userId, item, context, pvalues, bm, Buy5Field, "yield_bruto_bid5", TaxMode.Nachashev, BuyerKind.Default);
            #endregion
            #region Bruto-Relative
            // Relative block under TaxMode.Pure at the same ten quotes.
            double relativeBrutoSell1 = SetYieldOutput(userId, item, context, pvalues, bm, Sell1Field, "yield_rel_ask", TaxMode.Pure, BuyerKind.Default);
            double relativeBrutoSell2 = SetYieldOutput(userId, item, context, pvalues, bm, Sell2Field, "yield_rel_ask2", TaxMode.Pure, BuyerKind.Default);
            double relativeBrutoSell3 = SetYieldOutput(userId, item, context, pvalues, bm, Sell3Field, "yield_rel_ask3", TaxMode.Pure, BuyerKind.Default);
            double relativeBrutoSell4 = SetYieldOutput(userId, item, context, pvalues, bm, Sell4Field, "yield_rel_ask4", TaxMode.Pure, BuyerKind.Default);
            double relativeBrutoSell5 = SetYieldOutput(userId, item, context, pvalues, bm, Sell5Field, "yield_rel_ask5", TaxMode.Pure, BuyerKind.Default);

            // Relative yields at the bid levels.
            double relativeBrutoBuy1 = SetYieldOutput(userId, item, context, pvalues, bm, Buy1Field, "yield_rel_bid", TaxMode.Pure, BuyerKind.Default);
            double relativeBrutoBuy2 = SetYieldOutput(userId, item, context, pvalues, bm, Buy2Field, "yield_rel_bid2", TaxMode.Pure, BuyerKind.Default);
            double relativeBrutoBuy3 = SetYieldOutput(userId, item, context, pvalues, bm, Buy3Field, "yield_rel_bid3", TaxMode.Pure, BuyerKind.Default);
            double relativeBrutoBuy4 = SetYieldOutput(userId, item, context, pvalues, bm, Buy4Field, "yield_rel_bid4", TaxMode.Pure, BuyerKind.Default);
            double relativeBrutoBuy5 = SetYieldOutput(userId, item, context, pvalues, bm, Buy5Field, "yield_rel_bid5", TaxMode.Pure, BuyerKind.Default);


            #region Buy
            // Buyer-side bruto yields at every ask level.
            double brutoSell_Buy1 = SetYieldOutput(userId, item, context, pvalues, bm, Sell1Field, "yield_bruto_ask_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            double brutoSell_Buy2 = SetYieldOutput(userId, item, context, pvalues, bm, Sell2Field, "yield_bruto_ask2_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            double brutoSell_Buy3 = SetYieldOutput(userId, item, context, pvalues, bm, Sell3Field, "yield_bruto_ask3_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            double brutoSell_Buy4 = SetYieldOutput(userId, item, context, pvalues, bm, Sell4Field, "yield_bruto_ask4_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            double brutoSell_Buy5 = SetYieldOutput(userId, item, context, pvalues, bm, Sell5Field, "yield_bruto_ask5_buy", TaxMode.Nachashev, BuyerKind.Buyer);

            // Buyer-side bruto yields at every bid level.
            double brutoBuy_Buy1 = SetYieldOutput(userId, item, context, pvalues, bm, Buy1Field, "yield_bruto_Bid_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            double brutoBuy_Buy2 = SetYieldOutput(userId, item, context, pvalues, bm, Buy2Field, "yield_bruto_Bid2_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            double brutoBuy_Buy3 = SetYieldOutput(userId, item, context, pvalues, bm, Buy3Field, "yield_bruto_Bid3_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            double brutoBuy_Buy4 = SetYieldOutput(userId, item, context, pvalues, bm, Buy4Field, "yield_bruto_Bid4_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            double brutoBuy_Buy5 = SetYieldOutput(userId, item, context, pvalues, bm, Buy5Field, "yield_bruto_Bid5_buy", TaxMode.Nachashev, BuyerKind.Buyer);

            // The open rate priced as a buyer gives the opening yield.
            double open = SetYieldOutput(userId, item, context, pvalues, bm, OpenRateField, "yield_open_buy", TaxMode.Nachashev, BuyerKind.Buyer);
            // Reads yield_bruto_buy as published by the "buy" group. Both values are fractions, so
            // the change is in the same units. For example, 0.045 - 0.042 = 0.003.
            double brutoBuy = GetFieldDouble(userId, item, YieldBrutoBuyField);
            // If either value is NaN, the difference is NaN and is published as such.
            double yieldChange = brutoBuy - open;
            SetOutput(context, item, pvalues, "yield_change", yieldChange);


            #endregion
            #region Sell

            // Seller-side bruto yields at every ask level.
            double brutoSell_Sell1 = SetYieldOutput(userId, item, context, pvalues, bm, Sell1Field, "yield_bruto_ask_sell", TaxMode.Nachashev, BuyerKind.Seller);
            double brutoSell_Sell2 = SetYieldOutput(userId, item, context, pvalues, bm, Sell2Field, "yield_bruto_ask2_sell", TaxMode.Nachashev, BuyerKind.Seller);
            double brutoSell_Sell3 = SetYieldOutput(userId, item, context, pvalues, bm, Sell3Field, "yield_bruto_ask3_sell", TaxMode.Nachashev, BuyerKind.Seller);
            double brutoSell_Sell4 = SetYieldOutput(userId, item, context, pvalues, bm, Sell4Field, "yield_bruto_ask4_sell", TaxMode.Nachashev, BuyerKind.Seller);
            double brutoSell_Sell5 = SetYieldOutput(userId, item, context, pvalues, bm, Sell5Field, "yield_bruto_ask5_sell", TaxMode.Nachashev, BuyerKind.Seller);

            // Seller-side bruto yields at every bid level.
            double brutoBuy_Sell1 = SetYieldOutput(userId, item, context, pvalues, bm, Buy1Field, "yield_bruto_Bid_sell", TaxMode.Nachashev, BuyerKind.Seller);
            double brutoBuy_Sell2 = SetYieldOutput(userId, item, context, pvalues, bm, Buy2Field, "yield_bruto_Bid2_sell", TaxMode.Nachashev, BuyerKind.Seller);
            double brutoBuy_Sell3 = SetYieldOutput(userId, item, context, pvalues, bm, Buy3Field, "yield_bruto_Bid3_sell", TaxMode.Nachashev, BuyerKind.Seller);
            double brutoBuy_Sell4 = SetYieldOutput(userId, item, context, pvalues, bm, Buy4Field, "yield_bruto_Bid4_sell", TaxMode.Nachashev, BuyerKind.Seller);
            double brutoBuy_Sell5 = SetYieldOutput(userId, item, context, pvalues, bm, Buy5Field, "yield_bruto_Bid5_sell", TaxMode.Nachashev, BuyerKind.Seller);
            #endregion
            #endregion
            #region Pari-Bruto

            // Pari yields under Nachashev and the default buyer, at the ask levels.
            double pariBrutoSell1 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Sell1Field, "pari_yield_bruto_ask", TaxMode.Nachashev, BuyerKind.Default);
            double pariBrutoSell2 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Sell2Field, "pari_yield_bruto_ask2", TaxMode.Nachashev, BuyerKind.Default);
            double pariBrutoSell3 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Sell3Field, "pari_yield_bruto_ask3", TaxMode.Nachashev, BuyerKind.Default);
            double pariBrutoSell4 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Sell4Field, "pari_yield_bruto_ask4", TaxMode.Nachashev, BuyerKind.Default);
            double pariBrutoSell5 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Sell5Field, "pari_yield_bruto_ask5", TaxMode.Nachashev, BuyerKind.Default);

            // Pari yields at the bid levels.
            double pariBrutoBuy1 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Buy1Field, "pari_yield_bruto_bid", TaxMode.Nachashev, BuyerKind.Default);
            double pariBrutoBuy2 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Buy2Field, "pari_yield_bruto_bid2", TaxMode.Nachashev, BuyerKind.Default);
            double pariBrutoBuy3 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Buy3Field, "pari_yield_bruto_bid3", TaxMode.Nachashev, BuyerKind.Default);
            double pariBrutoBuy4 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Buy4Field, "pari_yield_bruto_bid4", TaxMode.Nachashev, BuyerKind.Default);
            double pariBrutoBuy5 = SetGrossPariYieldOutput(userId, item, context, pvalues, bm, Buy5Field, "pari_yield_bruto_bid5", TaxMode.Nachashev, BuyerKind.Default);

            #endregion
            #region Yield-Plus
            // The fluent yield is a stored fraction and is turned back to percent, while the bruto
            // values here are already /100, so they are scaled back to percent before the
            // difference. A NaN or zero fluent yield outputs 0.
            double yield_fluent = GetFieldDouble(userId, item, FluentYieldField) * 100;
            // Unlike the main group, NaN is first set to 0 here, so the single zero test below
            // covers both cases.
            if (double.IsNaN(yield_fluent))
            {
                yield_fluent = 0;
            }

            // For example, brutoBuy1 = 0.052 and a stored fluent 0.04 (read as 4) give (5.2 - 4) /
            // 100 = 0.012.
            SetOutput(context, item, pvalues, "yield_plus_bid", yield_fluent == 0 ? 0 : (brutoBuy1 * 100 - yield_fluent) / 100);
            SetOutput(context, item, pvalues, "yield_plus_bid2", yield_fluent == 0 ? 0 : (brutoBuy2 * 100 - yield_fluent) / 100);
            SetOutput(context, item, pvalues, "yield_plus_bid3", yield_fluent == 0 ? 0 : (brutoBuy3 * 100 - yield_fluent) / 100);
            SetOutput(context, item, pvalues, "yield_plus_bid4", yield_fluent == 0 ? 0 : (brutoBuy4 * 100 - yield_fluent) / 100);
            SetOutput(context, item, pvalues, "yield_plus_bid5", yield_fluent == 0 ? 0 : (brutoBuy5 * 100 - yield_fluent) / 100);

            // Ask levels use the bruto ask yields from the first block, not the buyer or seller
            // variants.
            SetOutput(context, item, pvalues, "yield_plus_ask", yield_fluent == 0 ? 0 : (brutoSell1 * 100 - yield_fluent) / 100);
            SetOutput(context, item, pvalues, "yield_plus_ask2", yield_fluent == 0 ? 0 : (brutoSell2 * 100 - yield_fluent) / 100);
            SetOutput(context, item, pvalues, "yield_plus_ask3", yield_fluent == 0 ? 0 : (brutoSell3 * 100 - yield_fluent) / 100);
            SetOutput(context, item, pvalues, "yield_plus_ask4", yield_fluent == 0 ? 0 : (brutoSell4 * 100 - yield_fluent) / 100);
            SetOutput(context, item, pvalues, "yield_plus_ask5", yield_fluent == 0 ? 0 : (brutoSell5 * 100 - yield_fluent) / 100);
            #endregion
            #region Yield-Effective
            // The item type decides whether the effective and deposit yields are calculated or set
            // to 0.
            ItemType itemType = GetItemType(item);
            // For non-Makam items these calls leave bm.Rate alone, so bm keeps the rate last set
            // by the pari block.
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell1Field, "yield_effective_ask", BondOut.BahakYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell2Field, "yield_effective_ask2", BondOut.BahakYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell3Field, "yield_effective_ask3", BondOut.BahakYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell4Field, "yield_effective_ask4", BondOut.BahakYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell5Field, "yield_effective_ask5", BondOut.BahakYield);

            // Effective yields at the bid levels.
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy1Field, "yield_effective_bid", BondOut.BahakYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy2Field, "yield_effective_bid2", BondOut.BahakYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy3Field, "yield_effective_bid3", BondOut.BahakYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy4Field, "yield_effective_bid4", BondOut.BahakYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy5Field, "yield_effective_bid5", BondOut.BahakYield);
            #endregion
            #region Yield-Deposit
            // The same quotes and Makam rule, requesting BahakDepositYield.
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell1Field, "yield_deposit_ask", BondOut.BahakDepositYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell2Field, "yield_deposit_ask2", BondOut.BahakDepositYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell3Field, "yield_deposit_ask3",  BondOut.BahakDepositYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell4Field, "yield_deposit_ask4",  BondOut.BahakDepositYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Sell5Field, "yield_deposit_ask5",  BondOut.BahakDepositYield);

            // Deposit yields at the bid levels.
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy1Field, "yield_deposit_bid",  BondOut.BahakDepositYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy2Field, "yield_deposit_bid2", BondOut.BahakDepositYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy3Field, "yield_deposit_bid3", BondOut.BahakDepositYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy4Field, "yield_deposit_bid4", BondOut.BahakDepositYield);
            SetEffictiveBahakYieldOutput(userId, item, itemType, context, pvalues, bm, Buy5Field, "yield_deposit_bid5", BondOut.BahakDepositYield);
            #endregion

            #region Neto
            // Neto block under TaxMode.All and the default buyer.
            double netoSell1 = SetYieldOutput(userId, item, context, pvalues, bm, Sell1Field, "yield_neto_ask", TaxMode.All, BuyerKind.Default);
            double netoSell2 = SetYieldOutput(userId, item, context, pvalues, bm, Sell2Field, "yield_neto_ask2", TaxMode.All, BuyerKind.Default);
            double netoSell3 = SetYieldOutput(userId, item, context, pvalues, bm, Sell3Field, "yield_neto_ask3", TaxMode.All, BuyerKind.Default);
            double netoSell4 = SetYieldOutput(userId, item, context, pvalues, bm, Sell4Field, "yield_neto_ask4", TaxMode.All, BuyerKind.Default);
            double netoSell5 = SetYieldOutput(userId, item, context, pvalues, bm, Sell5Field, "yield_neto_ask5", TaxMode.All, BuyerKind.Default);

            // Neto yields at the bid levels.
            double netoBuy1 = SetYieldOutput(userId, item, context, pvalues, bm, Buy1Field, "yield_neto_bid", TaxMode.All, BuyerKind.Default);
            double netoBuy2 = SetYieldOutput(userId, item, context, pvalues, bm, Buy2Field, "yield_neto_bid2", TaxMode.All, BuyerKind.Default);
            double netoBuy3 = SetYieldOutput(userId, item, context, pvalues, bm, Buy3Field, "yield_neto_bid3", TaxMode.All, BuyerKind.Default);
            double netoBuy4 = SetYieldOutput(userId, item, context, pvalues, bm, Buy4Field, "yield_neto_bid4", TaxMode.All, BuyerKind.Default);
            double netoBuy5 = SetYieldOutput(userId, item, context, pvalues, bm, Buy5Field, "yield_neto_bid5", TaxMode.All, BuyerKind.Default);
            #endregion

            #region Receipt
            // Receipts come last, so every item leaves this group with bm priced at the bid5
            // quote.
            SetReceiptOutput(userId, item, context, pvalues, bm, Sell1Field, "ReceiptAsk1");
            SetReceiptOutput(userId, item, context, pvalues, bm, Sell2Field, "ReceiptAsk2");
            SetReceiptOutput(userId, item, context, pvalues, bm, Sell3Field, "ReceiptAsk3");
            SetReceiptOutput(userId, item, context, pvalues, bm, Sell4Field, "ReceiptAsk4");
            SetReceiptOutput(userId, item, context, pvalues, bm, Sell5Field, "ReceiptAsk5");

            // Bid-level receipts. The last call sets bm.Rate from bid5.
            SetReceiptOutput(userId, item, context, pvalues, bm, Buy1Field, "ReceiptBid1");
            SetReceiptOutput(userId, item, context, pvalues, bm, Buy2Field, "ReceiptBid2");
            SetReceiptOutput(userId, item, context, pvalues, bm, Buy3Field, "ReceiptBid3");
            SetReceiptOutput(userId, item, context, pvalues, bm, Buy4Field, "ReceiptBid4");
            SetReceiptOutput(userId, item, context, pvalues, bm, Buy5Field, "ReceiptBid5");
            #endregion
        }
    }
}
