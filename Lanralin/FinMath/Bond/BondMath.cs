/*
 * Builds the projected payment schedule of one bond and prices it: yield, present value at a given
 * yield, time-weighted risk measures, accrued value and short-term yields. A session runs
 * init_calc (calc date, holidays, inflation source), then SetBond, then sets TaxMode, then
 * calc_flow, and only then the pricing methods, which read the list left in result_rec. calc_flow
 * runs a fixed chain: build a yearly base schedule or load a constant one, drop past and x-date
 * records, rescale redemptions to the outstanding principal, set coupons, apply coupon tax, scale
 * coupons by unredeemed principal, add capital-gains compensation, convert shares to amounts per
 * 100, apply the linked-asset factor and flow multiplier, and deflate to real terms. Force*
 * properties override bond values unless they hold their not-set sentinel, and any change to an
 * input clears the built flows so the next calc_flow rebuilds. Errors and warnings collect in one
 * text through bc_err and bc_warn.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Lanralin.FinMath;

namespace Lanralin.FinMath.Bond
{
    /// <summary>
    /// One instance carries a single bond at a time; the period dates, x-date markers and flows
    /// that calc_flow leaves in its fields are what the pricing methods read afterwards, so those
    /// methods need a successful calc_flow or set_flow first.
    /// </summary>
    public class BondMath
    {
        /// <summary>
        /// Tolerance for calc_yield: the Newton search stops once the priced flow is within 0.00001
        /// of the market value.
        /// </summary>
        const double EPSILON = 0.00001;
        /// <summary>
        /// calc_yield performs up to MAX_REPEATS + 1 Newton steps, 21 with this value, before
        /// giving up with an error.
        /// </summary>
        const int MAX_REPEATS = 20;

        /// <summary>
        /// Bond attached by SetBond; most methods call ValidateIsSet first and fail while it is
        /// null.
        /// </summary>
        BondRec b;
        /// <summary>
        /// Inflation source used by the inflation and real-value steps; only init_calc sets it, and
        /// reset clears it.
        /// </summary>
        InflationSet iset;

        /// <summary>
        /// Selects which built flow use_redemption_flow makes the result flow.
        /// </summary>
        enum tredemption_flow
        {
            RF_EARLY = 0,
            RF_REGULAR
        }

        /// <summary>
        /// Written by clean_tazrim: the last dropped payment date of the regular flow, the period
        /// start used when a payment was dropped inside its x-date window, and the early flow's
        /// counterpart. They start the first record's day count in the coupon methods and the
        /// accrual period in get_close_coupons.
        /// </summary>
        DateTime prev_pedion_date;
        DateTime prev_pedion_date_in_xdate;
        DateTime prev_early_pedion_date;

        /// <summary>
        /// Caches the outcome of calc_flow; only CalcOk lets a later calc_flow return at once, so
        /// None, CalcError and ExternFlow all lead to a rebuild.
        /// </summary>
        enum CalcState
        {
            None = 0,
            CalcError,
            CalcOk,
            ExternFlow
        }

        /// <summary>
        /// Set by set_db_const_flow and set_const_flow: is_const_flow when the constant schedule
        /// has coupons and replaces the built flow, is_const_flow_pedion_only when it has only
        /// redemptions that are merged into the built flow. Only init_calc clears them.
        /// </summary>
        bool is_const_flow;
        bool is_const_flow_pedion_only;
        bool is_secondary_coupon;	// two coupons in redemption month

        /// <summary>
        /// Error state shared by bc_err, bc_warn and bc_reset_err; bc_err describes how they
        /// interact.
        /// </summary>
        string last_err_desc;
        bool no_more_err;
        bool was_err;

        bool is_in_x_days; // in next x days, if flow cleaned in XDays
        /// <summary>
        /// Raised by add_inflation_to_tazrim on a failed lookup or bad base value and read back by
        /// add_inflation after both flows are processed.
        /// </summary>
        bool inflation_err;

        /// <summary>
        /// NaN counts as equal to NaN so that assigning NaN to an override that is already NaN does
        /// not reset the calculation; other values match within 1e-14, and a NaN against a number
        /// never matches.
        /// </summary>
        public static bool DoubleEquals(double d1, double d2)
        {
            return (double.IsNaN(d1) && double.IsNaN(d2)) || IsZero(d1-d2);
        }

        /// <summary>
        /// True only in RelativeGross mode, where coupon tax is applied to the first payment in
        /// proportion to elapsed time and the capital-gains correction is skipped.
        /// </summary>
        bool IsRelTax
        {
            get
            {
                return (this.TaxMode == TaxMode.RelativeGross);
            }
        }

        #region Fields

        /// <summary>
        /// Backing fields for the properties below. For the Force fields NaN, int.MinValue,
        /// BondXDateKind.None or DateTime.MinValue mean no override, as ResetForceValues sets them;
        /// m_Rate starts as NaN, which get_capital_gains treats as no gain.
        /// </summary>
        BizDaysDictionary m_Holidays;
        CapitalGainsTaxKind m_GainsTaxKind;
        DateTime m_CalcDate = DateTime.MinValue;
        double m_ForceNextMonthInflation;
        double m_ForceCouponPerYear;
        int m_ForceXDays;
        BondRec.BondXDateKind m_ForceXDateKind;

        double m_ForceCurrentVariableCoupon;
        double m_ForceMinVariableCoupon;
        double m_ForceNextVariableCoupon;
        double m_ForeceBaseVariableCoupon;
        double m_ForceBiasToVariableInterest;
        double m_ForceLinkedAssetKnownValue;
        DateTime m_ForceLinkedAssetKnownDate;
        DateTime m_NegativeProspectusAfterDate;
        double m_ForceLinkAssetBaseValue;
        double m_ForceTax;
        double m_ForceCommission;
        double m_ForceHoldCommission;
        double m_ForcePedionCommission;
        double m_Rate = double.NaN;
        #endregion

        #region Properties
        /// <summary>
        /// A null value is ignored. This setter and all below return early on an unchanged value
        /// and otherwise call ResetCalcs, so cached flows never outlive the inputs they were built
        /// from.
        /// </summary>
        public BizDaysDictionary Holidays { get { return this.m_Holidays; } set { if (value != null) { if (this.m_Holidays == value) { return; } this.m_Holidays = value; ResetCalcs(); } } }
        public DateTime CalcDate 
        {
            get
            {
                // The default is stored the first time it is read, so the same day stays in use
                // for later calls even after midnight, until CalcDate is assigned.
                if (this.m_CalcDate == DateTime.MinValue)
                {
                    this.m_CalcDate = DateTime.Today;
                }
                return this.m_CalcDate;
            }
            set
            {
                // Returning early avoids ResetCalcs, which would also drop the saved yield
                // starting guesses, when the same date is assigned again.
                if (this.m_CalcDate == value)
                    return;
                this.m_CalcDate = value;
                ResetCalcs();
            }
        }
        public CapitalGainsTaxKind GainsTaxKind { get { return this.m_GainsTaxKind; } set { if (this.m_GainsTaxKind == value) { return; } this.m_GainsTaxKind = value; ResetCalcs(); } }
        public double ForceNextMonthInflation { get { return this.m_ForceNextMonthInflation; } set { if (DoubleEquals(this.m_ForceNextMonthInflation, value)) { return; } this.m_ForceNextMonthInflation = value; ResetCalcs(); } }
        public double ForceCouponPerYear { get { return this.m_ForceCouponPerYear; } set { if (DoubleEquals(this.m_ForceCouponPerYear, value)) { return; } this.m_ForceCouponPerYear = value; ResetCalcs(); } }
        public int ForceXDays { get { return this.m_ForceXDays; } set { if (this.m_ForceXDays == value) { return; } this.m_ForceXDays = value; ResetCalcs(); } }
        public BondRec.BondXDateKind ForceXDateKind { get { return this.m_ForceXDateKind; } set { if (this.m_ForceXDateKind == value) { return; } this.m_ForceXDateKind = value; ResetCalcs(); } }
        
        public double ForceCurrentVariableCoupon { get { return this.m_ForceCurrentVariableCoupon; } set { if (DoubleEquals(this.m_ForceCurrentVariableCoupon, value)) { return; } this.m_ForceCurrentVariableCoupon = value; ResetCalcs(); } }
        public double ForceMinVariableCoupon { get { return this.m_ForceMinVariableCoupon; } set { if (DoubleEquals(this.m_ForceMinVariableCoupon, value)) { return; } this.m_ForceMinVariableCoupon = value; ResetCalcs(); } }
        public double ForceNextVariableCoupon { get { return this.m_ForceNextVariableCoupon; } set { if (DoubleEquals(this.m_ForceNextVariableCoupon, value)) { return; } this.m_ForceNextVariableCoupon = value; ResetCalcs(); } }
        public double ForeceBaseVariableCoupon { get { return this.m_ForeceBaseVariableCoupon; } set { if (DoubleEquals(this.m_ForeceBaseVariableCoupon, value)) { return; } this.m_ForeceBaseVariableCoupon = value; ResetCalcs(); } }
        public double ForceBiasToVariableInterest { get { return this.m_ForceBiasToVariableInterest; } set { if (DoubleEquals(this.m_ForceBiasToVariableInterest, value)) { return; } this.m_ForceBiasToVariableInterest = value; ResetCalcs(); } }
        public double ForceLinkedAssetKnownValue { get { return this.m_ForceLinkedAssetKnownValue; } set { if (DoubleEquals(this.m_ForceLinkedAssetKnownValue, value)) { return; } this.m_ForceLinkedAssetKnownValue = value; ResetCalcs(); } }
        public DateTime ForceLinkedAssetKnownDate { get { return this.m_ForceLinkedAssetKnownDate; } set { if (this.m_ForceLinkedAssetKnownDate == value) { return; } this.m_ForceLinkedAssetKnownDate = value; ResetCalcs(); } }
        public DateTime NegativeProspectusAfterDate { get { return this.m_NegativeProspectusAfterDate; } set { if (this.m_NegativeProspectusAfterDate == value) { return; } this.m_NegativeProspectusAfterDate = value; ResetCalcs(); } }
        public double ForceLinkAssetBaseValue { get { return this.m_ForceLinkAssetBaseValue; } set { if (DoubleEquals(this.m_ForceLinkAssetBaseValue, value)) { return; } this.m_ForceLinkAssetBaseValue = value; ResetCalcs(); } }
        
        public double ForceTax { get { return this.m_ForceTax; } set { if (DoubleEquals(this.m_ForceTax, value)) { return; } this.m_ForceTax = value; ResetCalcs(); } }
        public double ForceCommission { get { return this.m_ForceCommission; } set { if (DoubleEquals(this.m_ForceCommission, value)) { return; } this.m_ForceCommission = value; ResetCalcs(); } }
        public double ForceHoldCommission { get { return this.m_ForceHoldCommission; } set { if (DoubleEquals(this.m_ForceHoldCommission, value)) { return; } this.m_ForceHoldCommission = value; ResetCalcs(); } }
        public double ForcePedionCommission { get { return this.m_ForcePedionCommission; } set { if (DoubleEquals(this.m_ForcePedionCommission, value)) { return; } this.m_ForcePedionCommission = value; ResetCalcs(); } }

        /// <summary>
        /// Puts every override back to its not-set sentinel. Each assignment goes through its
        /// property, so an override that held a value also triggers ResetCalcs.
        /// </summary>
        private void ResetForceValues()
        {
            this.ForceNextMonthInflation = double.NaN;
            this.ForceCouponPerYear = double.NaN;
            this.ForceXDays = int.MinValue;
            this.ForceXDateKind = BondRec.BondXDateKind.None;

            this.ForceCurrentVariableCoupon = double.NaN;
            this.ForceMinVariableCoupon = double.NaN;
            this.ForceNextVariableCoupon = double.NaN;
            this.ForeceBaseVariableCoupon = double.NaN;
            this.ForceBiasToVariableInterest = double.NaN;
            this.ForceTax = double.NaN;

            this.ForceLinkedAssetKnownValue = double.NaN;
            this.ForceLinkedAssetKnownDate = DateTime.MinValue;
            this.ForceLinkAssetBaseValue = double.NaN;
            this.ForceCommission = double.NaN;
            this.ForceHoldCommission = double.NaN;
            this.ForcePedionCommission = double.NaN;
        }

        /// <summary>
        /// The Rate: used only in some specific tax scenarios
        /// </summary>
        public double Rate 
        {
            get
            {
                return this.m_Rate;
            }
            set
            {
                if (DoubleEquals(this.m_Rate, value))
                {
                    return;
                }
                this.m_Rate = value;
                // Rate feeds only currect_pedion_by_capital_gains_tax, which calc_flow calls only
                // in Net and NetTaxRefine, so in other modes a new rate leaves the built flow
                // valid.
                if (this.TaxMode == TaxMode.Net || this.TaxMode == TaxMode.NetTaxRefine)
                    ResetCalcs();
            }
        }
        
        /// <summary>
        /// calc_flow refuses to run in TaxMode.None, so this must be set after init_calc; reset
        /// writes the field directly and leaves it at None.
        /// </summary>
        public TaxMode TaxMode
        {
            get 
            { 
                return this.m_TaxMode; 
            }
            set 
            { 
                if (this.m_TaxMode == value) 
                { 
                    return; 
                } 
                this.m_TaxMode = value; 
                ResetCalcs(); 
            }
        }
        #endregion


        /// <summary>
        /// -1 before init_calc, 0 after it, and the bond's Code once SetBond runs; returned by
        /// get_code.
        /// </summary>
        long hold_code = -1;
        TaxMode m_TaxMode;

        CalcState m_CalcState = CalcState.None;

        /// <summary>
        /// bond_rec holds the regular flow, early_redemption_rec the flow ending at the early
        /// redemption date, and bond_const_pedion_rec a redemption-only constant schedule waiting
        /// to be merged; result_rec refers to whichever list use_redemption_flow picked, not a
        /// copy.
        /// </summary>
        List<BondFlowRec> bond_rec = new List<BondFlowRec>();
        List<BondFlowRec> bond_const_pedion_rec = new List<BondFlowRec>();
        List<BondFlowRec> early_redemption_rec = new List<BondFlowRec>();
        List<BondFlowRec> result_rec = new List<BondFlowRec>();

        /// <summary>
        /// Set by clean_tazrim to the x date of a payment whose window contains the calc date; a
        /// default date means none, which makes variable_coupons use the current-period rate for
        /// the first record and disables the zero accrual in calc_adjusted_value.
        /// </summary>
        CouponDate last_xdate = new CouponDate();
        /// <summary>
        /// Cache for current_madad; only reset_gen_settings(true) clears it to NaN, so it survives
        /// ResetCalcs and input changes.
        /// </summary>
        double last_known_madad = double.NaN;

        /// <summary>
        /// Starting gross factors (1 + yield) for calc_yield, one for real and one for nominal
        /// receipts; 1 means a 0 percent start, each successful solve stores its answer here, and
        /// ResetCalcs puts both back to 1.
        /// </summary>
        double m_InitGessYield = 1;
        double m_InitNominalGessYield = 1;

        public BondMath()
        {
            reset();
        }

        public BondRec BondRec
        {
            get
            {
                return b;
            }
        }

        /// <summary>
        /// Full reset used by the constructor and init_calc: detaches the bond and inflation
        /// source, puts TaxMode back to None, empties all flows, clears errors and cached values,
        /// and clears every override.
        /// </summary>
        void reset()
        {
            b = null;
            iset = null;

            this.m_TaxMode = TaxMode.None;

            ResetCalcs();
            bond_rec.Clear();
            early_redemption_rec.Clear();
            result_rec.Clear();
            bond_const_pedion_rec.Clear();

            reset_gen_settings(true);

            ResetForceValues();
        }


        /* error handling routines */
        public bool is_ok { get { return !was_err; } }
        /// <summary>
        /// Accumulated error and warning text, null when nothing has been recorded since the last
        /// bc_reset_err.
        /// </summary>
        public string get_last_err { get { return last_err_desc; } }
        /// <summary>
        /// Non-empty only while the cached state is CalcError; is_ok and get_last_err reflect
        /// errors from any call, including pricing methods run later.
        /// </summary>
        public string CalcFlowError { get { if (this.m_CalcState == CalcState.CalcError) { return get_last_err; } return ""; } }

        private bool ValidateIsSet()
        {
            if (is_set())
            {
                return true;
            }
            bc_err("no bond info");
            return false;
        }


        public bool is_set() { return (b != null); }

        //utility to check if bond is makam
        public bool is_makam()
        {
            // Sector code 800 enables Calc_makam_effective_yield and makes years_to_pidion count
            // from T+1.
            return is_set() && b.Sector == 800;
        }
        /// <summary>
        /// Reads b without a null check, so it is only usable after SetBond.
        /// </summary>
        public bool is_early_redemption()
        {
            return (b.EarlyRedemptionDate.Date != System.DateTime.MinValue);
        }

        public long get_code() { return hold_code; }
        /// <summary>
        /// Warnings go into the same text as errors under a different tag, and are dropped once a
        /// second error has been raised.
        /// </summary>
        void bc_warn(string s)
        {
            if (!no_more_err)
            {
                last_err_desc += "!error!bwr!" + s + "\n";
            }
        }

        /// <summary>
        /// Only the first error is recorded. A second call records nothing and sets no_more_err,
        /// which also silences later warnings until bc_reset_err; err A, warn W, err B, warn V
        /// leaves just A and W in the text.
        /// </summary>
        void bc_err(string s)
        {
            if (was_err)
            {
                no_more_err = true;
                return;
            }
            was_err = true;
            no_more_err = false;
            last_err_desc += "!error!ber!" + s + "\n";
        }

        /// <summary>
        /// Called at the start of calc_flow and by ResetCalcs, so the text reflects the latest
        /// calculation only.
        /// </summary>
        void bc_reset_err()
        {
            last_err_desc = null;
            no_more_err = false;
            was_err = false;
        }
        /// <summary>
        /// With all false only the error state is cleared; with true the madad cache, the last x
        /// date and the secondary coupon flag are cleared too.
        /// </summary>
        void reset_gen_settings(bool all)
        {
            bc_reset_err();
            if (!all)
            {
                return;
            }
            last_known_madad = Double.NaN;
            last_xdate = new CouponDate();
            is_secondary_coupon = false;
        }


        /// <summary>
        /// Called by every input setter. It drops built flows and the yield starting guesses and
        /// sets the state to None, but keeps the bond, the constant-flow flags and the madad cache.
        /// </summary>
        private void ResetCalcs()
        {
            this.m_InitGessYield = 1;
            this.m_InitNominalGessYield = 1;

            this.m_CalcState = CalcState.None;
            bc_reset_err();
            bond_rec.Clear();
            early_redemption_rec.Clear();
            result_rec.Clear();
            bond_const_pedion_rec.Clear();
        }

        /// <summary>
        /// init data once before many usage iteration
        /// </summary>
        /// <returns></returns>        
        public bool init_calc(DateTime calcDate, InflationSet infSet, BizDaysDictionary holidays)
        {
            // Starts a session: after reset, the CalcDate and Holidays setters run against cleared
            // state, and the constant-flow flags and bond are cleared so that SetBond must follow
            // before calc_flow.
            this.m_CalcState = CalcState.None;
            reset();

            this.CalcDate = calcDate;
            this.Holidays = holidays;

            iset = infSet;

            is_const_flow = false;
            is_const_flow_pedion_only = false;
            hold_code = 0;
            b = null;
            return true;
        }

        /// <summary>
        /// init bond
        /// </summary>        
        public bool SetBond(BondRec rec)
        {
            // Marking the state None makes the next calc_flow rebuild for the new bond even though
            // the old flows are still in the lists.
            this.m_CalcState = CalcState.None;
            b = rec;
            hold_code = b.Code;
            is_secondary_coupon = false;
            // is_secondary_coupon is set when the first extra coupon date falls in a month other
            // than the redemption month, e.g. redemption on 30 June with an extra date in
            // December; base_flow then places those extra dates around each yearly record.
            if (b.NextCouponDates.Count > 0)
            {
                if (b.NextCouponDates[0].Date != System.DateTime.MinValue)
                {
                    CouponDate cd = b.NextCouponDates[0];
                    CouponDate rd = new CouponDate(b.RedemptionDate);
                    if (cd.Date.Month != rd.Date.Month)
                    {
                        is_secondary_coupon = true;
                    }
                }
            }
            // A stored constant schedule is loaded now; it sets is_const_flow or
            // is_const_flow_pedion_only, which steer calc_flow. A load failure makes SetBond
            // return false with b already attached.
            if (rec.DbConstFlow.Count != 0)
            {
                if (!set_db_const_flow())
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// clean cache of inflation set if exists
        /// </summary>
        public void CleanInflationCache()
        {
            // Does nothing before init_calc has supplied an inflation set.
            if (iset != null) iset.clean_cache();
        }

        /*===================================================

        Base tazrim calcs.

        ======================================================*/

        // build tazrim with base ribit
        bool base_flow(/* out */ List<BondFlowRec> flow_rec,
                        /* in */ CouponDate rdate, CouponDate last_date,
                        /* in* */ int start_year, int principal_year, double ribit, bool early_flow)
        {
            // Appends one record per year dated on rdate's day and month, from start_year - 1
            // through rdate's year, each with coupon ribit; redemption is zero before
            // principal_year, the yearly share after it and the final-year share in rdate's year.
            // When last_date precedes rdate the flow is cut there and ends with a record carrying
            // the final-year share.
            if (!ValidateIsSet())
            {
                return false;
            }

            /* safty check */
            if (last_date > rdate)
            {
                bc_err("last date grater than redemption date, flow calc abort");
                return false;
            }



            // Percents become shares. A zero final-year share falls back to the yearly share and
            // then to 1.0, so a bond with no principal schedule repays everything at the end;
            // yearly 20 and final 0 give 0.2 for every year from principal_year through the
            // redemption year.
            double cpy = b.PrincipalPercentPerYear / 100.0;
            double fpy = b.Principal_PercentFinalYear / 100.0;

            if (IsZero(fpy))
            {
                fpy = cpy;
            }
            if (IsZero(fpy))
            {
                fpy = 1.0;
            }

            /* building base flow */
            for (int y = start_year - 1; y <= rdate.Date.Year; y++)
            {
                BondFlowRec bfr = new BondFlowRec();
                CouponDate dt = new CouponDate(rdate);
                dt.Year = y;

                bfr.Date = dt;
                bfr.Coupon = ribit;
                if (y >= principal_year)
                {
                    if (y == rdate.Year)
                    {
                        bfr.Redemption = fpy;
                    }
                    else
                    {
                        bfr.Redemption = cpy;
                    }
                }
                else
                {
                    bfr.Redemption = 0.0;
                }

                /* the flow may not continue after redemption date */
                if (bfr.Date.Date > rdate.Date)
                {
                    break;
                }
                // Without a secondary coupon each year contributes just its redemption-date
                // record.
                if (!is_secondary_coupon)
                {
                    flow_rec.Add(bfr);
                }
                else
                {
                    // Each extra coupon date is placed in year y, moved a year on when it falls
                    // before the yearly record, and added with the same coupon and no redemption,
                    // ordered by date against the yearly record. is_full_pay marks that the yearly
                    // record is already in the list so it is added once; a date past redemption,
                    // or one in the redemption month, ends the year, adding the yearly record
                    // alone if nothing was added yet.
                    bool is_full_pay = false;
                    for (int i = 0; i < b.NextCouponDates.Count; i++)
                    {
                        BondFlowRec bfr2 = new BondFlowRec();
                        CouponDate dt2 = new CouponDate(b.NextCouponDates[i]);
                        dt2.Year = y;
                        if (dt2.Date < bfr.Date.Date)
                        {
                            dt2.AddMonths(12);	// this is next year coupon
                        }

                        bfr2.Date = dt2;
                        if (bfr2.Date.Date > rdate.Date || b.NextCouponDates[i].Date.Month == rdate.Date.Month)
                        {
                            if (is_full_pay)
                            {
                                /* last coupon before redumption - push last it */
                                break;
                            }
                            flow_rec.Add(bfr);
                            break;
                        }
                        bfr2.Coupon = ribit;
                        bfr2.Redemption = 0.0;
                        if (bfr2.Date > bfr.Date)
                        {
                            if (!is_full_pay)
                            {
                                flow_rec.Add(bfr);
                            }
                            flow_rec.Add(bfr2);
                        }
                        else
                        {
                            flow_rec.Add(bfr2);
                            if (!is_full_pay)
                            {
                                flow_rec.Add(bfr);
                            }
                        }
                        is_full_pay = true;
                    }
                }
            };
            /* cut flow if needed */
            if (last_date.Date == rdate.Date)
            {
                return (flow_rec.Count > 0);
            }

            if (flow_rec.Count == 0)
            {
                bc_err("base_flow() - no records");
                return false;
            }


            // Records after last_date are dropped from the end, which works because the list was
            // built in date order.
            while (flow_rec.Count > 0 && flow_rec[flow_rec.Count - 1].Date.Date > last_date.Date)
            {
                flow_rec.RemoveAt(flow_rec.Count - 1);
                if (flow_rec.Count == 0)
                {
                    return (false);
                }
            }
            if (flow_rec.Count == 0)
            {
                bc_err("base_flow() - no records. cant be happening");
                return (false);
            }


            // The record on last_date, or a new zero-coupon record appended there, takes the
            // final-year share; correct_early_pidionot later replaces it with whatever principal
            // is still outstanding.
            BondFlowRec bfrl = flow_rec[flow_rec.Count - 1];

            if (bfrl.Date.Date == last_date.Date)
            {
                bfrl.Redemption = fpy;
            }
            else
            {
                BondFlowRec bfrll = new BondFlowRec();
                bfrll.Date = last_date;
                bfrll.Redemption = fpy;
                bfrll.Coupon = 0.0;
                flow_rec.Add(bfrll);
            }

            return (flow_rec.Count > 0);
        }

        /* double value is zero */
        static public bool IsZero(double v)
        {
            // Strict bounds, so NaN never counts as zero and a value must lie within 1e-14 of
            // zero.
            return (v < 1e-14) && (v > -1e-14);
        }
        public static bool EqualDouble(double d1, double d2)
        {
            // Exact equality with NaN matching NaN, unlike DoubleEquals which also accepts a gap
            // under 1e-14.
            return double.IsNaN(d1) && double.IsNaN(d2) || d1 == d2;
        }

        bool get_base_flow()
        {
            // Builds bond_rec from the bond's terms and, when the bond has an early redemption
            // date, early_redemption_rec cut at that date.
            if (!ValidateIsSet())
            {
                return false;
            }

            System.DateTime cd = CalcDate;
            double ribit = ForceCouponPerYear;
            if (Double.IsNaN(ribit))
            {
                ribit = b.CouponPerYear;
            }
            // The yearly coupon is split evenly over the redemption date and the extra coupon
            // dates, then turned into a share: 5 percent with one extra date gives 0.025 per
            // record. These values only seed the records; variable_coupons or un_variable_coupons
            // set the final coupons.
            ribit /= (b.NextCouponDates.Count + 1);
            ribit /= 100.0;

            System.DateTime d = new DateTime();
            // Principal repayment starts at StartPrincipalDate, or at the calc date when none is
            // set.
            if (b.StartPrincipalDate.Date != System.DateTime.MinValue)
            {
                d = b.StartPrincipalDate.Date;
            }
            else
            {
                d = cd;
            }

            int principal_year = d.Year; // start of principal
            CouponDate rd = new CouponDate(b.RedemptionDate);

            // Starting at the earlier of the calc year and principal year, with base_flow going
            // one year further back, puts the payment just before the calc date into the flow, and
            // clean_tazrim's removal of it sets the period start.
            int start_year = Math.Min(cd.Year, principal_year);

            if (rd.Year < start_year)
            {
                bc_err("redemption year < start year unable to get base flow");
                return false;
            }

            bool succ = base_flow(bond_rec, rd, rd, start_year, principal_year, ribit, false);

            if (succ && is_early_redemption())
            {
                // prepare redemption flow
                DateTime early_date = b.EarlyRedemptionDate.Date;

                // An early date before the principal start only moves the starting year back;
                // principal_year stays as it was.
                if (early_date < d)
                {
                    d = early_date;
                    start_year = Math.Min(d.Year, start_year);
                }

                BizDays hc = b.BizHolidays;

                // The early flow is built toward the same final redemption and then cut at the
                // early date, wrapped as a CouponDate with the bond's business calendar.
                succ = base_flow(early_redemption_rec, b.RedemptionDate, new CouponDate(hc, early_date, false), start_year, principal_year, ribit, true);
            }

            return (succ);
        }


        CouponDate get_x_date(int xd, CouponDate pdate, bool is_trade, BondRec.BondXDateKind xKind)
        {
            // The final redemption has no separate x date; its own date is returned, so its window
            // is the redemption day alone.
            if (pdate.Date == b.RedemptionDate.Date)
            {
                return new CouponDate(b.RedemptionDate);
            }

            DateTime tmate = new DateTime();
            CouponDate xtmate = new CouponDate();
            // get last day to trade the bond
            if (xKind == BondRec.BondXDateKind.DayOfMonth)
            {
                
                // Day xd of the payment's month, one month earlier when that is not before the
                // payment: a payment on the 20th with xd 10 gives the 10th of that month, a
                // payment on the 5th gives the 10th of the previous month.
                xtmate.SetDate(pdate.Year, pdate.Month, xd);
                tmate = xtmate.Date;
                
                if (tmate >= pdate.Date)
                {
                    tmate = tmate.AddMonths(-1);
                }
            }
            else
            {
                // Otherwise xd calendar days before the payment: 20 March with xd 5 gives 15
                // March.
                xtmate.SetDate(pdate.Year, pdate.Month, pdate.Day);
                tmate = xtmate.Date;
                tmate = tmate.AddDays(-xd);
            }
            BizDays bizCal = b.BizHolidays;
            BizDays tradeCal = b.TradeHolidays;

            // A non-business day moves to the previous business day only when the trade and
            // business calendars agree on that day; otherwise it stays as computed before being
            // wrapped with the trade calendar.
            if (!bizCal.IsBizDay(tmate))
            {
                DateTime dt1 = tradeCal.GetPrevBizDay(tmate);
                DateTime dt2 = bizCal.GetPrevBizDay(tmate);
                if (dt1 == dt2)
                {
                    // after this calc cannot be affected by trade calendar ( BonBase.cs )
                    tmate = dt1;
                }
            }

            return new CouponDate(tradeCal, tmate, is_trade);
        }

        bool clean_tazrim(List<BondFlowRec> flow_rec, bool early_flow)
        {
            // Removes zero records, records before the calc date or issue date, and payments whose
            // x-date window contains the calc date, then stores the dates that start the current
            // period: prev_pedion_date or prev_early_pedion_date, prev_pedion_date_in_xdate,
            // last_xdate and is_in_x_days. The list is changed in place.
            if (!ValidateIsSet())
            {
                return false;
            }

            if (flow_rec.Count == 0)
            {
                bc_err("clean_tazrim() - empty flow rec");
                return (false);
            }

            // prev_date follows the latest removed payment and ends up as the start of the current
            // coupon period.
            DateTime prev_date = flow_rec[0].Date.Date;
            DateTime pre_prev_date = DateTime.MinValue;

            /* remove all coupon before first payment */
            if (b.FirstPaymentDateAfterIssue.Date != System.DateTime.MinValue)
            {
                int i = -1;
                
                for (int j=0; j < flow_rec.Count;j++)
                {
                    if (b.FirstPaymentDateAfterIssue.Date >= flow_rec[j].Date.Date)
                    {
                        flow_rec[j].Date = b.FirstPaymentDateAfterIssue;
                        i = j;
                        if (b.FirstCoupon > 0)
                        {
                            flow_rec[j].Coupon = b.FirstCoupon;
                        }
                    }
                }
                if (i > 0)
                {
                    prev_date = b.BondIssueDate.Date;
                    flow_rec.RemoveRange(0, i);
                }
            }

            last_xdate = new CouponDate();

            int index = 0;
            int xd;

            BondRec.BondXDateKind xKind;

            // Overrides take priority over the bond's x-day count and kind; variable_coupons and
            // next_x_date repeat the same selection.
            xd = this.ForceXDays;
            if (xd == int.MinValue)
            {
                xd = b.XDays;
            }

            xKind = b.XDateKind;
            if (this.ForceXDateKind != BondRec.BondXDateKind.None)
            {
                xKind = this.ForceXDateKind;
            }

            if (xd < 0)
            {
                bc_err("clean_tazrim() - xd<0");
                return (false);
            }

            // get last day to trade the bond
            DateTime _today = CalcDate;




            is_in_x_days = false;
            for (index = 0; index < flow_rec.Count; )
            {
                // A record with neither coupon nor redemption is dropped, but its date still
                // advances prev_date.
                if (IsZero(flow_rec[index].Redemption) && IsZero(flow_rec[index].Coupon))
                {
                    prev_date = flow_rec[index].Date.Date;
                    flow_rec.RemoveAt(index);
                    /* no index ++ */
                    continue;
                }

                // Past records are dropped, and their date advances prev_date once the calc date
                // is past the first payment date; before that, prev_date must still be the issue
                // date or the cleanup fails. With no first payment date set, the first condition
                // always holds.
                if (flow_rec[index].Date.Date < _today || flow_rec[index].Date.Date < b.BondIssueDate.Date)
                {
                    if (_today > b.FirstPaymentDateAfterIssue.Date)
                    {
                        prev_date = flow_rec[index].Date.Date;
                    }
                    else if (prev_date != b.BondIssueDate.Date)
                    {
                        bc_err("clean_tazrim() - p!=issue");
                        return (false);
                    }
                    flow_rec.RemoveAt(index);
                    /* no index ++ */
                    continue;
                }

                /* if in X days coupon - remove it */
                CouponDate tmate = get_x_date(xd, flow_rec[index].Date, b.MoveXForward, xKind);
                // The x date is kept on the record for later readers of the flow.
                flow_rec[index].XDate = tmate;


                // The calc date lies inside this payment's x-date window. A non-final payment is
                // dropped, moving the period start to its date while pre_prev_date keeps the one
                // before; the final redemption stays with its coupon zeroed. In RelativeGross mode
                // is_in_x_days later tells add_taxes_to_array to leave the first coupon untaxed.
                if (_today >= tmate.Date && _today <= flow_rec[index].Date.Date)
                {

                    /* if last_xdate is defined - more then one coupon at X days !!! */
                    if (last_xdate.Date != System.DateTime.MinValue)
                    {
                        bc_warn("last xdate <> 0 during flow cleanup");
                    }

                    last_xdate = tmate;

                    if (this.IsRelTax)
                    {
                        is_in_x_days = true;
                    }

                    if (IsZero(flow_rec[index].Redemption) || this.b.RedemptionDate.Date > flow_rec[index].Date.Date)
                    {
                        /* cut the record, it is not the final redemption */
                        pre_prev_date = prev_date;
                        prev_date = flow_rec[index].Date.Date;
                        flow_rec.RemoveAt(index);
                        continue;
                    }
                    else
                    {
                        flow_rec[index].Coupon = 0;
                        ++index;
                        continue;
                    }
                }
                ++index;
            }

            /* if flow empty - it cant be in x days */
            if (flow_rec.Count == 0)
            {
                is_in_x_days = false;
            }


            /* adjust prev_val for special cases */

            if (b.BondIssueDate.Date > prev_date)
            {
                prev_date = b.BondIssueDate.Date;
            }

            if (early_flow)
            {
                prev_early_pedion_date = prev_date;
            }
            else
            {
                prev_pedion_date = prev_date;
            }
            // When a payment was dropped inside its window, the date used for accrual and relative
            // tax is the payment before it; otherwise it is the last payment removed.
            if (pre_prev_date == System.DateTime.MinValue)
            {
                prev_pedion_date_in_xdate = prev_date;
            }
            else
            {
                prev_pedion_date_in_xdate = pre_prev_date;
            }
            /* if failure mostly flow is empty */
            if (flow_rec.Count > 0)
            {
                return (true);
            }

            bc_err("no flow records after flow cleanup");
            return (false);
        }

        bool correct_early_pidionot()
        {
            // Makes the early flow repay exactly the outstanding principal: shares due before the
            // early date are divided by the flow's total, the record on the early date takes what
            // is left, and later records are removed. A 0.2 due before and 0.2 on the early date
            // total 0.4, so they become 0.5 and 0.5.
            if (!is_early_redemption())
            {
                bc_err("correct_earlt_pidionot() - is_early_redemption()");
                return (false);
            }

            if (!ValidateIsSet())
            {
                return false;
            }

            if (early_redemption_rec.Count == 0)
            {
                bc_err("cannot correct early payments with empty flow");
                return (false);
            }

            double pid_total = 0;
            for (int i = 0; i < early_redemption_rec.Count; i++)
            {
                pid_total += early_redemption_rec[i].Redemption;
            }
            if (IsZero(pid_total) || pid_total <= 0)
            {
                bc_err("correct_earlt_pidionot() - total_pid>0");
                return (false);
            }


            double prev_pid_total = 0;

            DateTime last_pedion_date = b.EarlyRedemptionDate.Date;

            for (int i = 0; i < early_redemption_rec.Count; i++)
            {
                DateTime dt = early_redemption_rec[i].Date.Date;
                if (dt == last_pedion_date)
                {
                    early_redemption_rec[i].Redemption = (1.0 - prev_pid_total);
                    continue;
                }
                if (dt < last_pedion_date && early_redemption_rec[i].Redemption > 0)
                {
                    early_redemption_rec[i].Redemption = early_redemption_rec[i].Redemption / pid_total;
                    prev_pid_total += early_redemption_rec[i].Redemption;
                }
            }


            /* clean all above early pedion date */
            int j;
            for (j = 0; j < early_redemption_rec.Count;)
            {
                if (early_redemption_rec[j].Date.Date > last_pedion_date)
                {
                    early_redemption_rec.RemoveAt(j);
                    continue;
                }
                ++j;
            }
            if (early_redemption_rec.Count == 0)
            {
                bc_err("no flow records after flow corrected");
                return (false);
            }


            return (true);
        }

        bool correct_pidionot()
        {
            // Divides each remaining redemption by their total so they sum to 1, turning them into
            // shares of the principal still outstanding after clean_tazrim dropped paid records.
            // Five yearly 0.2 payments with two already paid leave 0.6, and each remaining 0.2
            // becomes about 0.333.
            if (!ValidateIsSet())
            {
                return false;
            }

            if (bond_rec.Count == 0)
            {
                bc_err("cannot correct payments with empty flow");
                return (false);
            }

            double pid_total = 0;
            for (int i = 0; i < bond_rec.Count; i++)
            {
                pid_total += bond_rec[i].Redemption;
            }
            if (IsZero(pid_total) || pid_total < 0)
            {
                bc_err("cannot correct payments in zero payments flow");
                return (false);
            }


            if (IsZero(pid_total) || pid_total <= 0)
            {
                bc_err("correct_pidionot() - total_pid>0");
                return (false);
            }

            for (int i = 0; i < bond_rec.Count; i++)
            {
                if (bond_rec[i].Redemption > 0)
                {
                    bond_rec[i].Redemption = bond_rec[i].Redemption / pid_total;
                }
            }

            return (true);
        }

        public double variable_base_ribit
        {
            get
            {
                // Override first, else the bond's base variable coupon, in percent;
                // get_variable_coupon_info uses it when ForceNextVariableCoupon is not set.
                if (!double.IsNaN(ForeceBaseVariableCoupon))
                    return ForeceBaseVariableCoupon;

                return b.BaseVariableCoupon;
            }
        }

        bool get_variable_coupon_info(out double first_coupon, out double next_coupon)
        {
            // Produces, in percent, the coupon for the current period and the rate for later
            // periods. The later rate is the base plus the bias, floored at the minimum: base 3.0,
            // bias 0.5, minimum 2.0 gives 3.5, and base 1.0 gives 2.0. A NaN base switches to the
            // bond's expected next coupon.
            first_coupon = next_coupon = 0;
            if (!ValidateIsSet())
                return false;

            if (!b.IsCalcedAsVariable())
                return false;

            first_coupon = this.ForceCurrentVariableCoupon;
            if (Double.IsNaN(first_coupon))
                first_coupon = b.NextVariableCoupon;

            double f2 = this.ForceBiasToVariableInterest;
            if (Double.IsNaN(f2))
                f2 = b.BiasToVariableInterest;

            // A NaN bias passes this range test because comparisons with NaN are false, and is
            // then treated as zero.
            if (f2 < -100 || f2 > 100)
            {
                bc_err("bias_to_base not in range");
                return (false);
            }
            if (Double.IsNaN(f2))
            {
                f2 = 0.0;
            }

            double f3 = this.ForceMinVariableCoupon;
            if (Double.IsNaN(f3))
                f3 = b.MinVariableCoupon;

            double f4 = this.ForceNextVariableCoupon;

            if (Double.IsNaN(f4))
            {
                f4 = variable_base_ribit;
            }

            double expectedNextValue = b.NextExpectedVariableCoupon;
            if (!double.IsNaN(f4))
            {
                expectedNextValue = f4 + f2;
            }

            // Math.Max returns NaN when either argument is NaN, so a NaN minimum gives a NaN rate.
            next_coupon = Math.Max(expectedNextValue, f3);
            return (true);
        }


        /// <summary>
        /// Compounded share for a stretch of days: 5 percent over 182 days gives 1.05^(182/365) -
        /// 1, about 0.0246; zero days give zero.
        /// </summary>
        double get_rec_coup_perday_pow(long diff_days, double yearly_coup)
        {
            if (diff_days == 0)
            {
                return 0.0;
            }
            return Math.Pow(1 + yearly_coup, diff_days / 365.0) - 1;
        }
        /// <summary>
        /// Simple pro-rata share: 0.05 × 182 / 365, about 0.0249.
        /// </summary>
        double get_rec_coup_perday_div(long diff_days, double yearly_coup)
        {
            if (diff_days == 0)
            {
                return 0.0;
            }
            return yearly_coup * (diff_days / 365.0);
        }

        /// <summary>
        /// Even split by coupons per year: 0.05 over 2 gives 0.025; this form and the next ignore
        /// diff_days.
        /// </summary>
        double get_rec_coup_equal_div(int coupons_num, double yearly_coup)
        {
            return yearly_coup / coupons_num;
        }
        /// <summary>
        /// Compounded even split: 1.05^(1/2) - 1, about 0.0247.
        /// </summary>
        double get_rec_coup_equal_pow(int coupons_num, double yearly_coup)
        {
            return Math.Pow(1 + yearly_coup, 1.0 / coupons_num) - 1.0;
        }

        double get_rec_coup_val(BondRec.CouponComputationKind calc_type, int coupons_num, long diff_days, double yearly_coup)
        {
            // Any CouponKind other than the three listed gets the even simple split.
            switch (calc_type)
            {
                case BondRec.CouponComputationKind.PowPerDay:
                    return get_rec_coup_perday_pow(diff_days, yearly_coup);
                case BondRec.CouponComputationKind.DivPerDay:
                    return get_rec_coup_perday_div(diff_days, yearly_coup);
                case BondRec.CouponComputationKind.PowEqualCoupon:
                    return get_rec_coup_equal_pow(coupons_num, yearly_coup);
                default:
                    return get_rec_coup_equal_div(coupons_num, yearly_coup);
            }
        }

        bool variable_coupons()
        {

            // Sets coupons of both flows for a variable-rate bond. The first remaining record uses
            // the current-period rate unless a payment was dropped inside its x-date window, in
            // which case it uses the later-period rate like every following record. Day counts run
            // from the previous record, and for the first one from the period start clean_tazrim
            // stored.
            if (!ValidateIsSet())
                return false;

            if (bond_rec.Count == 0)
            {
                bc_err("no coupon list in variable bond");
                return (false);
            }

            double first_coupon;
            double next_coupon;
            if (!get_variable_coupon_info(out first_coupon, out next_coupon))
            {
                bc_err("unable to calc variable coupons");
                return (false);
            }

            // Percent to share, matching the shares that base_flow and the rate helpers work with.
            first_coupon /= (100.0);
            next_coupon /= (100.0);
            int num_coups = (b.NextCouponDates.Count + 1);
            /* calc and set last coupon date */

            /* same as in clean_tazrim() */
            int xd = this.ForceXDays;
            if (xd == int.MinValue)
            {
                xd = b.XDays;
            }

            BondRec.BondXDateKind xKind = b.XDateKind;
            if (this.ForceXDateKind != BondRec.BondXDateKind.None)
            {
                xKind = this.ForceXDateKind;
            }

            if (xd < 0)
            {
                bc_err("variable_coupons() - xd>=0");
                return (false);
            }
            DateTime _today = CalcDate;


            for (int i = 0; i < bond_rec.Count; i++)
            {
                long diff_days = 0;
                if (i == 0)
                {

                    /* compute diff days */


                    if (prev_pedion_date == System.DateTime.MinValue)
                    {
                        diff_days = 0;
                    }
                    else
                    {
                        diff_days = (bond_rec[i].Date.Date - prev_pedion_date).Days;
                    }

                    // get_x_date returns the redemption date itself here, so this case holds only
                    // on the redemption day with a single record left, which clean_tazrim must
                    // already have given a zero coupon.
                    CouponDate tmate = get_x_date(xd, b.RedemptionDate, b.MoveXForward, xKind);

                    if (bond_rec.Count == 1 && _today >= tmate.Date && _today <= b.RedemptionDate.Date)
                    {
                        /* in procera */
                        if (bond_rec[i].Coupon == 0)
                        {
                            continue;
                        }
                        bc_err("variable_coupons() - coupon=0");
                        return (false);
                    }

                    /* prepare coupon value */
                    tmate = get_x_date(xd, bond_rec[i].Date, b.MoveXForward, xKind);
                    // A payment still inside its window was not removed by clean_tazrim, and the
                    // calculation stops rather than price it.
                    if (_today >= tmate.Date && _today <= bond_rec[i].Date.Date)
                    {
                        bc_err("variable_coupons() - x-date coupons not removed");
                        return (false);
                    }



                    // With no x-date payment dropped the first record is the current period: a
                    // positive FirstCoupon wins on the first payment date, otherwise the current
                    // rate is spread over the days since the period start.
                    if (last_xdate.Date == System.DateTime.MinValue)
                    {
                        bond_rec[i].Coupon = first_coupon;
                        if (b.FirstCoupon > 0)
                        {
                            if (bond_rec[i].Date.Date == b.FirstPaymentDateAfterIssue.Date)
                            {
                                bond_rec[i].Coupon = b.FirstCoupon;
                                continue;
                            }
                        }
                        bond_rec[i].Coupon = get_rec_coup_val(b.CouponKind, num_coups, diff_days, first_coupon);
                        continue;
                    }
                }
                else
                {
                    // Later records accrue over the gap from the previous record at the
                    // later-period rate.
                    diff_days = (bond_rec[i].Date.Date - bond_rec[i - 1].Date.Date).Days;
                }

                bond_rec[i].Coupon = get_rec_coup_val(b.CouponKind, num_coups, diff_days, next_coupon);
            }
            /* early_redemption variable coupons */
            for (int i = 0; i < early_redemption_rec.Count; i++)
            {
                // The early flow follows the same rules with its own period start,
                // prev_early_pedion_date, but without the single-record redemption-day case.
                long diff_days = 0;
                if (i == 0)
                {

                    /* compute diff days */


                    if (prev_early_pedion_date == System.DateTime.MinValue)
                    {
                        diff_days = 0;
                    }
                    else
                    {
                        diff_days = (early_redemption_rec[i].Date.Date - prev_early_pedion_date).Days;
                    }
                    CouponDate tmate = get_x_date(xd, early_redemption_rec[i].Date, b.MoveXForward, xKind);

                    /* prepare coupon value */

                    if (_today >= tmate.Date && _today <= early_redemption_rec[i].Date.Date)
                    {
                        bc_err("variable_coupons() - expect not in x days");
                        return (false);
                    }

                    if (last_xdate.Date == System.DateTime.MinValue)
                    {
                        early_redemption_rec[i].Coupon = first_coupon;
                        if (b.FirstCoupon > 0)
                        {
                            if (early_redemption_rec[i].Date.Date == b.FirstPaymentDateAfterIssue.Date)
                            {
                                early_redemption_rec[i].Coupon = b.FirstCoupon;
                                continue;
                            }
                        }
                        early_redemption_rec[i].Coupon = get_rec_coup_val(b.CouponKind, num_coups, diff_days, first_coupon);
                        continue;
                    }
                }
                else
                {
                    diff_days = (early_redemption_rec[i].Date.Date - early_redemption_rec[i - 1].Date.Date).Days;
                }

                early_redemption_rec[i].Coupon = get_rec_coup_val(b.CouponKind, num_coups, diff_days, next_coupon);
            }

            return (true);
        }
        bool un_variable_coupons()
        {
            // Fixed-rate coupons for both flows: the yearly rate, override first, in percent, is
            // spread per record by the bond's CouponKind over the days since the previous record.
            // Variable bonds and coupon-carrying constant flows are refused, since their coupons
            // are set elsewhere.
            if (!ValidateIsSet())
            {
                return false;
            }

            if (this.b.IsCalcedAsVariable() || is_const_flow)
            {
                string errMsg = "un_variable_coupons(): could not fix variable coupon";
                if (is_const_flow)
                {
                    errMsg = "un_variable_coupons() - could not fix const flow";
                }

                bc_err(errMsg);
                return false;
            }

            if (bond_rec.Count == 0)
            {
                bc_err("no coupon list to fix");
                return (false);
            }


            double coup = ForceCouponPerYear;     	// per year in percent
            if (double.IsNaN(coup))
            {
                coup = b.CouponPerYear;
            }

            coup /= 100.0;

            int num_coups = b.NextCouponDates.Count + 1;
            for (int i = 0; i < bond_rec.Count; i++)
            {
                // On the first payment after issue a positive FirstCoupon replaces the computed
                // value.
                if (b.FirstCoupon > 0)
                {
                    if (bond_rec[i].Date.Date == b.FirstPaymentDateAfterIssue.Date)
                    {
                        bond_rec[i].Coupon = b.FirstCoupon;
                        continue;
                    }
                }

                long diff_days = 0;
                if (i == 0)
                {
                    if (prev_pedion_date == System.DateTime.MinValue)
                    {
                        diff_days = 0;
                    }
                    else
                    {
                        diff_days = (bond_rec[i].Date.Date - prev_pedion_date).Days;
                    }
                }
                else
                {
                    diff_days = (bond_rec[i].Date.Date - bond_rec[i - 1].Date.Date).Days;
                }

                bond_rec[i].Coupon = get_rec_coup_val(b.CouponKind, num_coups, diff_days, coup);
            }


            for (int i = 0; i < early_redemption_rec.Count; i++)
            {
                if (b.FirstCoupon > 0)
                {
                    if (early_redemption_rec[i].Date.Date == b.FirstPaymentDateAfterIssue.Date)
                    {
                        early_redemption_rec[i].Coupon = b.FirstCoupon;
                        continue;
                    }
                }

                long diff_days = 0;
                if (i == 0)
                {
                    if (prev_early_pedion_date == System.DateTime.MinValue)
                    {
                        diff_days = 0;
                    }
                    else
                    {
                        diff_days = (early_redemption_rec[i].Date.Date - prev_early_pedion_date).Days;
                    }
                }
                else
                {
                    diff_days = (early_redemption_rec[i].Date.Date - early_redemption_rec[i - 1].Date.Date).Days;
                }

                early_redemption_rec[i].Coupon = get_rec_coup_val(b.CouponKind, num_coups, diff_days, coup);
            }

            return (true);
        }


        bool add_taxes_to_array(bool is_rel, List<BondFlowRec> flow_rec, double coupon_tax, double rel_factor, bool is_bruto)
        {
            // Fills TaxedCoupon. In relative mode only the first record is taxed, by the rate
            // times rel_factor and not at all while is_in_x_days, and later records keep their
            // full coupon; otherwise every coupon loses the full rate, or nothing when is_bruto.
            // Coupon 0.025, tax 25 and rel_factor 0.4 give 0.025 × (1 - 0.10) = 0.0225.
            if (!ValidateIsSet())
                return false;

            double cpon_dif;
            if (is_bruto)
            {
                cpon_dif = 0.0;
            }
            else
            {
                cpon_dif = coupon_tax;
            }

            if (is_rel && flow_rec.Count > 0)
            {
                if (is_in_x_days)
                {
                    flow_rec[0].TaxedCoupon = flow_rec[0].Coupon;
                }
                else
                {
                    flow_rec[0].TaxedCoupon = (flow_rec[0].Coupon * (1 - ((cpon_dif * rel_factor) / 100.0)));
                }
                for (int i = 1; i < flow_rec.Count; i++)
                {
                    flow_rec[i].TaxedCoupon = flow_rec[i].Coupon;
                }
            }
            else
            {
                for (int i = 0; i < flow_rec.Count; i++)
                {
                    if (is_bruto)
                    {
                        cpon_dif = 0.0;
                    }
                    else
                    {
                        cpon_dif = coupon_tax;
                    }
                    flow_rec[i].TaxedCoupon = (flow_rec[i].Coupon * (1 - (cpon_dif / 100.0)));
                }
            }

            return (true);
        }


        /* preparse previous and next coupons, to compute relational bruto/neto */
        void get_close_coupons(DateTime today, out DateTime prevdt, out DateTime nextdt)
        {
            // Finds the coupon period around today. prevdt comes from prev_pedion_date_in_xdate,
            // so clean_tazrim must have run; before the first payment the period is issue to first
            // payment, and a bond with no coupon rate spans issue to redemption.
            if (today == System.DateTime.MinValue || prev_pedion_date_in_xdate == System.DateTime.MinValue)
            {
                prevdt = nextdt = System.DateTime.MinValue;
                bc_err("close_coupons() - invalid date");
                return;
            }

            if (b.FirstPaymentDateAfterIssue.Date >= today.Date)
            {
                prevdt = b.BondIssueDate.Date;
                nextdt = b.FirstPaymentDateAfterIssue.Date;
                return;
            }

            double cpy = ForceCouponPerYear;
            if (double.IsNaN(cpy))
            {
                cpy = b.CouponPerYear;
            }
            if (double.IsNaN(cpy))
            {
                cpy = 0.0;
            }

            if (cpy == 0.0)
            {
                prevdt = b.BondIssueDate.Date;
                nextdt = b.RedemptionDate.Date;
                return;
            }

            // The first guess for the next date is the redemption day and month in today's year,
            // or in the next year once that has passed.
            int year = today.Year;
            CouponDate ctmp = new CouponDate(b.RedemptionDate);
            int uyear = ctmp.Year;
            int umonth = ctmp.Month;
            int uday = ctmp.Day;

            ctmp.SetDate(year, umonth, uday);
            if (today > ctmp.Date)
            {
                ctmp.SetDate(year + 1, umonth, uday);
            }

            nextdt = ctmp.Date;


            // With a built flow, the first record dated after CalcDate replaces the guess.
            if (bond_rec.Count > 0)
            {
                ctmp.SetDate(this.CalcDate);

                /* calc precisely next pidion date. the BondRec records contain calced pedion records */
                for (int i = 0; i < bond_rec.Count; i++)
                {

                    if (ctmp.Date < bond_rec[i].Date.Date)
                    {
                        nextdt = bond_rec[i].Date.Date;
                        break;
                    }
                }


            }
            else
            {
                // else calc pedion date from coupon base
                for (int c = 0; c < b.NextCouponDates.Count; c++)
                {
                    // Without a flow, the earliest upcoming occurrence of any extra coupon date
                    // replaces the guess when it comes sooner.
                    ctmp = b.NextCouponDates[c];
                    uyear = ctmp.Year;
                    umonth = ctmp.Month;
                    uday = ctmp.Day;
                    ctmp.SetDate(year, umonth, uday);
                    if (today > ctmp.Date)
                    {
                        ctmp.SetDate(year + 1, umonth, uday);
                    }
                    if (ctmp.Date < nextdt)
                    {
                        nextdt = ctmp.Date;
                    }
                }
            }


            prevdt = prev_pedion_date_in_xdate;
        }


        double get_coup_tax_value(bool is_bruto)
        {
            // Gross calculations use zero tax. Otherwise the override or the bond's rate in
            // percent; a negative or NaN rate records an error and returns NaN, which add_taxes
            // then rejects.
            if (is_bruto)
            {
                return (0.0);
            }

            double tax = ForceTax;
            if (Double.IsNaN(tax))
            {
                tax = b.Tax;
            }

            if (tax < 0 || double.IsNaN(tax))
            {
                bc_err("invalid coup tax");
                return (double.NaN);
            }

            return (tax);

        }
        bool add_taxes(double tax, bool is_bruto)
        {
            if (!ValidateIsSet())
                return false;

            double rf = 0.0;

            if (IsRelTax)
            {
                DateTime today = CalcDate;
                DateTime prevdt;
                DateTime nextdt;

                get_close_coupons(today, out prevdt, out nextdt);


                // rf is the elapsed share of the current period, counting the period inclusively:
                // a period from 1 Jan 2024 to 1 Jul 2024 is 183 days, and a calc date of 1 Apr
                // 2024 gives 91 / 183, about 0.497.
                int days_diff = (nextdt - prevdt).Days + 1;
                if (days_diff <= 0)
                {
                    bc_err("add taxes value error - days between coupons <= 0");
                    return (false);
                }
                rf = (today - prevdt).Days / Convert.ToDouble(days_diff);
            }

            if (tax < 0 || double.IsNaN(tax))
            {
                bc_err("invalid coup tax");
                return (false);
            }

            /* add taxes */

            if (!add_taxes_to_array(IsRelTax, bond_rec, tax, rf, is_bruto))
            {
                return (false);
            }

            // add taxes to early flow
            if (early_redemption_rec.Count > 0)
            {
                if (!add_taxes_to_array(IsRelTax, early_redemption_rec, tax, rf, is_bruto))
                {
                    return (false);
                }
            }

            return (true);
        }

        /// <summary>
        ///  Get last known madad 
        /// </summary>        
        public double current_madad
        {
            get
            {

                // Known value of the linked asset, or 0 for an unlinked bond. An override replaces
                // the cache on every read; otherwise the value loaded from the bond is reused
                // until reset. NaN with an error when neither source has a value.
                if (!ValidateIsSet())
                    return 0.0;

                if (string.IsNullOrEmpty(this.b.GetLinkAsset()))
                {
                    return (0.0);
                }

                if (!double.IsNaN(ForceLinkedAssetKnownValue))
                    last_known_madad = this.ForceLinkedAssetKnownValue;
            
                if (double.IsNaN(last_known_madad))
                {
                    last_known_madad = this.b.LinkedAssetKnownValue;
                    if (Double.IsNaN(last_known_madad))
                    {
                        bc_err(string.Format("current_madad: Invalid last_known_madad value"));
                        return Double.NaN;
                    }
                }
                return (last_known_madad);
            }
        }

        /// <summary>
        /// last known madad / base madad
        /// </summary>         
        public double madad_factor
        {
            get
            {
                // Known value over base value, override first: 105 over 100 gives 1.05. Unlinked
                // bonds give 1 and a missing or zero base gives NaN; reading it also refreshes
                // last_known_madad.
                if (!ValidateIsSet())
                    return 0.0;
            
                if (string.IsNullOrEmpty(this.b.GetLinkAsset()))
                {
                    return (1.0);
                }

                last_known_madad = current_madad;

                double v = ForceLinkAssetBaseValue;
                if (double.IsNaN(v))
                {
                    v = b.LinkAssetBaseValue;
                }
                /* default coeff */
                if (Double.IsNaN(v) || IsZero(v))
                {
                    return Double.NaN;
                }
                return (last_known_madad / v);
            }
        }

        /* no adjusted value error (rate - since it`s not taxed yet) */
        bool currect_pedion_by_capital_gains_tax(double tax, double rate)
        {
            // Adds to each redemption a compensation for capital-gains tax on the price above 100.
            // The rate is first divided by the madad factor and flow multiplier so it is compared
            // with 100 in base terms: rate 110 with factor 1.05 gives 104.76, and tax 25 makes the
            // compensation 4.76 × 0.25 = 1.19 points, so a 0.5 redemption gains about 0.006. A
            // rate below 100 gives a negative amount that lowers the redemption.
            if (!ValidateIsSet())
                return false;

            // Relative mode leaves redemptions unchanged.
            if (this.IsRelTax)
                return true;


            double madad = madad_factor;

            if (Double.IsNaN(madad) || madad < 0)
            {
                bc_err("unable to get madad factor");
                return (false);
            }

            rate /= (madad * flow_mult);

            double taxed_coup_tax = get_coup_tax_value(false);

            double total_pid = 0.0;
            for (int i = 0; i < bond_rec.Count; i++)
            {
                if (bond_rec[i].Redemption == 0)
                {
                    continue;
                }

                double pd = bond_rec[i].Redemption;
                // coup is the gross coupon on the principal still outstanding before this
                // redemption; in Net mode the compensation is capped at the coupon tax on that
                // amount.
                double coup = bond_rec[i].Coupon * (1 - total_pid);


                total_pid += pd;
                double bonus = pd * (this.get_capital_tax_protect(rate, tax) / 100.0);
                if (this.TaxMode == TaxMode.Net)
                {
                    double taxed_coup = taxed_coup_tax;
                    double max_pid_bonus = coup * (taxed_coup / 100);
                    if (bonus > max_pid_bonus)
                        bonus = max_pid_bonus;
                }
                pd += bonus;
                bond_rec[i].Redemption = pd;
            }

            total_pid = 0.0;
            // The early flow is treated the same way with its own running total.
            for (int i = 0; i < early_redemption_rec.Count; i++)
            {
                if (early_redemption_rec[i].Redemption == 0)
                    continue;

                double pd = early_redemption_rec[i].Redemption;
                double coup = early_redemption_rec[i].Coupon * (1 - total_pid);

                total_pid += pd;
                double bonus = pd * (this.get_capital_tax_protect(rate, tax) / 100.0);
                if (this.TaxMode == TaxMode.Net)
                {
                    double taxed_coup = taxed_coup_tax;
                    double max_pid_bonus = coup * (taxed_coup / 100);
                    if (bonus > max_pid_bonus)
                        bonus = max_pid_bonus;
                }
                pd += bonus;
                early_redemption_rec[i].Redemption = pd;
            }
            return (true);
        }

        /// <summary>
        /// Get the Capital Gains for a given rate
        /// </summary>        
        public double get_capital_gains(double rate)
        {
            if (rate == 0 || double.IsNaN(rate))
                return 0.0;
            // The gain is measured against par 100. A zero or NaN rate means not set, and gives no gain.
            return (rate - 100.0);
        }

        /// <summary>       
        /// get the amount of money that needs to compensate for the capital gains
        /// </summary>        
        public double get_capital_tax_protect(double rate, double tax)
        {
            // Rate 104 and tax 25 give 4 × 0.25 = 1.0, in price points per 100.
            return get_capital_gains(rate) * (tax / 100.0);
        }

        bool correct_coupon_by_pidion()
        {
            // CorrectedCoupon is the taxed coupon times the principal still outstanding before
            // that date's redemption: redemptions 0.5 and 0.5 with coupon 0.025 give 0.025 then
            // 0.0125. Each flow's redemptions must total 0 or 1 within 1e-14, which holds only
            // before the capital-gains compensation enlarges them, so calc_flow runs this step
            // first.
            if (!ValidateIsSet())
                return false;

            double total_pid = 0.0;
            for (int i = 0; i < bond_rec.Count; i++)
            {
                double alive = 1 - total_pid;

                double neto_cup = bond_rec[i].TaxedCoupon;

                bond_rec[i].CorrectedCoupon = neto_cup * alive;
                total_pid += bond_rec[i].Redemption;
            }
            if (!IsZero(total_pid) && !IsZero(Math.Abs(total_pid - 1.0)))
            {
                bc_err("total pidion is not 100%");
                return (false);
            }

            total_pid = 0.0;
            for (int i = 0; i < early_redemption_rec.Count; i++)
            {
                double alive = 1 - total_pid;

                double neto_cup = early_redemption_rec[i].TaxedCoupon;

                early_redemption_rec[i].CorrectedCoupon = neto_cup * alive;
                total_pid += early_redemption_rec[i].Redemption;
            }
            if (!IsZero(total_pid) && !IsZero(Math.Abs(total_pid - 1.0)))
            {
                bc_err("total pidion is not 100%");
                return (false);
            }

            return (true);
        }



        bool calc_tazrim()
        {
            // Converts shares to amounts per 100 of face value: coupon 0.0125 and redemption 0.5
            // give a receipt of 51.25.
            if (!ValidateIsSet())
                return false;

            for (int i = 0; i < bond_rec.Count; i++)
            {
                double cpon = bond_rec[i].CorrectedCoupon;
                double pid = bond_rec[i].Redemption;

                // convert share (le-1.0) to the value (100% = 100). 

                bond_rec[i].Receipt = 100.0 * (cpon + pid);
                bond_rec[i].CouponReceipt = 100 * cpon;
                bond_rec[i].RedemptionReceipt = 100 * pid;
            }
            for (int i = 0; i < early_redemption_rec.Count; i++)
            {
                double cpon = early_redemption_rec[i].CorrectedCoupon;
                double pid = early_redemption_rec[i].Redemption;

                early_redemption_rec[i].Receipt = 100.0 * (cpon + pid);
                early_redemption_rec[i].CouponReceipt = 100.0 * cpon;
                early_redemption_rec[i].RedemptionReceipt = 100.0 * pid;
            }
            return true;
        }



        /// <summary>
        /// Get next month inflaction or Double.NaN if inflation not found.
        /// </summary>       
        public double GetNextMonthInflation()
        {
            // Looks up the month after the known date of the linked asset, override first. Returns
            // 0 when no date is known or when the lookup gives NaN or zero together with a
            // message; it uses iset, which only init_calc supplies.
            if (!ValidateIsSet())
                return 0.0;

            string cn = b.GetLinkAsset();
            DateTime d = ForceLinkedAssetKnownDate;
            if (d == System.DateTime.MinValue)
            {
                d = b.linkedAssetKnownDate;
            }
            if (d == System.DateTime.MinValue)
            {
                return (0.0);
            }

            /* get next month*/

            d = d.AddMonths(1);

            string rs;
            double infl = iset.GetMonthInflation(cn, d.Year, d.Month, ForceNextMonthInflation, out rs);
            if ((Double.IsNaN(infl) || IsZero(infl)) && !String.IsNullOrEmpty(rs))
            {
                return (0.0);
            }
            return infl;
        }


        void add_inflation_to_tazrim(List<BondFlowRec> flow_rec)
        {
            // A missing or non-positive base value sets inflation_err and zeroes the nominal
            // fields of the whole flow.
            double v = ForceLinkAssetBaseValue;
            if (double.IsNaN(v))
            {
                v = b.LinkAssetBaseValue;
            }
            if (double.IsNaN(v) || v <= 0)
            {
                bc_err("unable to add inflation to bond with base madad <= 0");
                inflation_err = true;
                for (int i = 0; i < flow_rec.Count; i++)
                {
                    flow_rec[i].NominalReceipt = 0.0;
                    flow_rec[i].CouponNominalReceipt = 0.0;
                    flow_rec[i].RedemptionNominalReceipt = 0.0;
                }
                return;
            }

            DateTime d;
            string cn = b.GetLinkAsset();
            bool isCpi = cn == "cpi";

            /* add inflation */
            for (int i = 0; i < flow_rec.Count; i++)
            {
                // Lookup dates: for the "cpi" asset a payment before the 15th looks two months
                // back and one from the 15th on looks one month back, pinned to the 15th, so 10
                // May 2024 uses 15 Mar 2024 and 20 May 2024 uses 15 Apr 2024. Other assets look 3
                // days back.
                d = flow_rec[i].Date.Date;

                // CPI is published during the next month and on the 14th
                if (isCpi)
                {
                    if (d.Day < 15)
                    {
                        d = d.AddMonths(-2);
                    }
                    else
                    {
                        d = d.AddMonths(-1);
                    }
                    d = new DateTime(d.Year, d.Month, 15);
                }

                else if (!string.IsNullOrEmpty(cn))
                {
                    // a note is being traded three days after its closing/reference
                    d = d.AddDays(-3);
                }

                string rs;
                double a = iset.GetInflation(cn, d, ForceNextMonthInflation, out rs);
                // A zero result with a message aborts the whole flow; records not reached yet are
                // left unchanged.
                if (IsZero(a) && !String.IsNullOrEmpty(rs))
                {
                    bc_err(rs);
                    inflation_err = true;
                    return;
                }

                // a is a percent change applied to the known value: known 105 and a = 2 give
                // 107.1, and over a base of 100 the factor 1.071 turns a 51.25 receipt into about
                // 54.89.
                double mdd = this.last_known_madad * (1.0 + (a / 100.0));
                /* check if not low then base */
                /* if sviol active - inflaction is negative, but madad is not*/
                if (mdd < v && !this.b.NegInflation && flow_rec[i].Date.Date <= this.NegativeProspectusAfterDate)
                {
                    mdd = v;
                }
                /* get the inflation factor */
                double val = mdd / v;
                flow_rec[i].NominalReceipt = flow_rec[i].Receipt * val;
                flow_rec[i].CouponNominalReceipt = flow_rec[i].CouponReceipt * val;
                flow_rec[i].RedemptionNominalReceipt = flow_rec[i].RedemptionReceipt * val;
            }

        }

        /// <summary>
        /// Force Flow Mult - no base rate to 1 in cases of null value - to make a clean calc if was not set
        /// </summary>       
        public double flow_mult
        {
            get
            {
                // Reads b without a null check; a NaN multiplier means 1.
                double d = b.FlowMult;

                if (double.IsNaN(d))
                {
                    d = 1.0;
                }

                return d;
            }
        }

        bool add_flow_mult()
        {
            // Scales the nominal amounts of both flows, after inflation and before nominal2real.
            // Exactly 1 skips the loops, and a non-positive multiplier makes calc_flow abort.
            double mult = flow_mult;

            if (mult == 1.0)
            {
                /* do not do anything - keep precision */
                return true;
            }
            if (mult <= 0.0)
            {
                return false;
            }

            add_flow_mult(this.bond_rec, mult);
            add_flow_mult(this.early_redemption_rec, mult);
            return (true);
        }

        void add_flow_mult(List<BondFlowRec> flow_rec, double mult)
        {
            if (flow_rec == null)
            {
                return;
            }
            for (int i = 0; i < flow_rec.Count; i++)
            {
                flow_rec[i].NominalReceipt *= mult;
                flow_rec[i].CouponNominalReceipt *= mult;
                flow_rec[i].RedemptionNominalReceipt *= mult;
            }
        }

        bool add_inflation()
        {
            if (!ValidateIsSet())
                return false;

            // Unlinked bonds copy receipts into the nominal fields unchanged.
            if (string.IsNullOrEmpty(b.GetLinkAsset()))
            {

                for (int i = 0; i < bond_rec.Count; i++)
                {
                    bond_rec[i].NominalReceipt = bond_rec[i].Receipt;
                    bond_rec[i].CouponNominalReceipt = bond_rec[i].CouponReceipt;
                    bond_rec[i].RedemptionNominalReceipt = bond_rec[i].RedemptionReceipt;
                }
                for (int i = 0; i < early_redemption_rec.Count; i++)
                {
                    early_redemption_rec[i].NominalReceipt = early_redemption_rec[i].Receipt;
                    early_redemption_rec[i].CouponNominalReceipt = early_redemption_rec[i].CouponReceipt;
                    early_redemption_rec[i].RedemptionNominalReceipt = early_redemption_rec[i].RedemptionReceipt;
                }
                return (true);
            }
            // The known value is refreshed once and shared by both flows; inflation_err collects a
            // failure from either.
            last_known_madad = current_madad;

            inflation_err = false;
            add_inflation_to_tazrim(bond_rec);

            add_inflation_to_tazrim(early_redemption_rec);
            return (!inflation_err);
        }

        bool nominal2real()
        {
            if (!ValidateIsSet())
                return false;

            string cn = b.GetLinkAsset();
            if (string.IsNullOrEmpty(cn))
            {
                for (int i = 0; i < bond_rec.Count; i++)
                {
                    bond_rec[i].RealReceipt = bond_rec[i].NominalReceipt;
                }
                for (int i = 0; i < early_redemption_rec.Count; i++)
                {
                    early_redemption_rec[i].RealReceipt = early_redemption_rec[i].NominalReceipt;
                }
                return (true);
            }

            // The real receipt divides out inflation between the calc date and the payment date: 2
            // percent to the calc date and 5 percent to the payment give 1.05 / 1.02, about
            // 1.0294, so 54.89 nominal becomes about 53.32 real. A lookup returning zero with a
            // message, or a zero factor, stops the calculation.
            DateTime calcday = CalcDate;
            string rs;
            double calcday_inf = iset.GetInflation(cn, calcday, ForceNextMonthInflation, out rs);
            if ((IsZero(calcday_inf)) && !String.IsNullOrEmpty(rs))
            {
                bc_err(rs);
                return (false);
            }

            double calcfactor = 1.0 + (calcday_inf / 100.0);

            if (calcfactor <= 0.0)
            {
                bc_err("calcday_inf <= 0");
                return (false);
            }


            for (int i = 0; i < bond_rec.Count; i++)
            {
                double t_infl = iset.GetInflation(cn, bond_rec[i].Date.Date, ForceNextMonthInflation, out rs);
                if (IsZero(t_infl) && !String.IsNullOrEmpty(rs))
                {
                    bc_err(rs);
                    return (false);
                }

                double real_factor = (1.0 + (t_infl / 100.0)) / calcfactor;
                if (IsZero(real_factor))
                {
                    bc_err("nominal to real calc fail, bad factor");
                    return (false);
                }
                bond_rec[i].RealReceipt = (bond_rec[i].NominalReceipt) / real_factor;
            }


            for (int i = 0; i < early_redemption_rec.Count; i++)
            {
                double t_infl = iset.GetInflation(cn, early_redemption_rec[i].Date.Date, ForceNextMonthInflation, out rs);
                if (IsZero(t_infl) && !String.IsNullOrEmpty(rs))
                {
                    bc_err(rs);
                    return false;
                }
                double real_factor = (1.0 + (t_infl / 100.0)) / calcfactor;
                if (IsZero(real_factor))
                {
                    bc_err("nominal to real calc fail, bad early redemption factor");
                    return (false);
                }
                early_redemption_rec[i].RealReceipt = (early_redemption_rec[i].NominalReceipt) / real_factor;
            }

            return (true);
        }

        /* +++++++++++++++++++++++++++++ public interface +++++++++++++++++++++++++++*/

        /// <summary>
        /// Calculate the Flow
        /// </summary>        
        public bool calc_flow(bool forceCalc = false)
        {

            /* this routine should also be called form not stat calcs */
            bc_reset_err();
            // A successful result is reused unless forceCalc is set; every input setter clears
            // this state, so a changed input always leads to a rebuild.
            if (!forceCalc && this.m_CalcState == CalcState.CalcOk)
            {
                return true;
            }

            if (this.m_TaxMode == TaxMode.None)
            {
                bc_err("cannot calc flow, invalid tax mode");
                this.m_CalcState = CalcState.CalcError;
                return false;
            }

            // Only TaxMode.Gross is treated as untaxed here.
            bool is_bruto = this.m_TaxMode == TaxMode.Gross;

            if (!ValidateIsSet())
            {
                return (false);
            }

            // A constant schedule with coupons replaces the built flow, so the base flow is built
            // only otherwise.
            if (!is_const_flow)
            {
                bond_rec.Clear();
                early_redemption_rec.Clear();
                if (!get_base_flow())
                {
                    bc_err("cannot calc flow without base flow");
                    // this shohld never happen
                    this.m_CalcState = CalcState.CalcError;
                    return (false);
                }
            }
            // The constant schedule is reloaded on every run because the later steps change
            // bond_rec in place; a redemption-only schedule then overwrites redemptions of the
            // built flow on matching dates.
            if (is_const_flow || is_const_flow_pedion_only)
            {
                if (!set_db_const_flow())
                {
                    bc_warn("calc flow unable to set constant flow");
                    this.m_CalcState = CalcState.CalcError;
                    return (false);
                }
                if (is_const_flow_pedion_only)
                {
                    if (!merge_const_with_calc_flow())
                    {
                        bc_warn("calc flow unable to merge constant pedion flow with calc flow");
                        this.m_CalcState = CalcState.CalcError;
                        return (false);
                    }
                }
            }

            if (bond_rec.Count == 0)
            {
                bc_err("calc flow found to be empty");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }


            // Cleaning comes before correct_pidionot so the rescaling counts only redemptions
            // still to be paid.
            if (!clean_tazrim(bond_rec, false))
            {
                bc_warn("calc flow abort due to flow cleanup error");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }
            if (!correct_pidionot())
            {
                bc_warn("calc flow abort due to flow correction error");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }

            if (bond_rec.Count == 0)
            {
                bc_err("calc_flow() - no records");
                return false;
            }

            if (is_early_redemption())
            {
                // The early flow is cleaned by the same rules, but last_xdate, is_in_x_days and
                // prev_pedion_date_in_xdate are restored so they keep describing the regular flow
                // for taxes and accrued value. If correct_early_pidionot fails, the early flow is
                // emptied with a warning and the regular calculation continues.
                CouponDate saved_last_xdate = last_xdate;
                bool saved_is_in_x_days = is_in_x_days;
                DateTime saved_prev_in_xdate = prev_pedion_date_in_xdate;
                clean_tazrim(early_redemption_rec, true);
                last_xdate = saved_last_xdate;
                is_in_x_days = saved_is_in_x_days;
                prev_pedion_date_in_xdate = saved_prev_in_xdate;
                if (!correct_early_pidionot())
                {
                    early_redemption_rec.Clear();
                    bc_warn("calc flow of early redemption abort due to flow correction error");
                }
            }

            if (this.b.IsCalcedAsVariable())
            {
                /* we can assume now that first coupon is final */
                if (!variable_coupons())
                {
                    bc_warn("calc flow of variable bond error");
                    this.m_CalcState = CalcState.CalcError;
                    return (false);
                }
            }
            else
            {
                if (!is_const_flow)
                {
                    if (!un_variable_coupons())
                    {
                        this.m_CalcState = CalcState.CalcError;
                        return false;
                    }
                }
            }

            // Taxes, then scaling by outstanding principal, then capital-gains compensation; each
            // later step reads the fields the one before filled.
            double coup_tax = get_coup_tax_value(is_bruto);

            if (!add_taxes(coup_tax, is_bruto))
            {
                bc_warn("calc flow abort due to tax error");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }

            if (!correct_coupon_by_pidion())
            {
                bc_warn("calc flow abort due to coupon correction error");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }

            if (this.TaxMode == TaxMode.Net || this.TaxMode == TaxMode.NetTaxRefine)
            {
                double gains_tax = b.CapitalGainTax;
                if (!currect_pedion_by_capital_gains_tax(gains_tax, this.Rate))
                {
                    bc_warn("calc flow abort due to capital gain tax error");
                    this.m_CalcState = CalcState.CalcError;
                    return (false);
                }
            }




            // Receipts per 100, then the linked-asset factor, the flow multiplier and real
            // deflation, in that order, each building on the nominal or receipt fields of the
            // previous step.
            if (!calc_tazrim())
            {
                bc_warn("calc flow abort due to flow error");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }

            if (!add_inflation())
            {
                bc_warn("calc flow abort due to error in inflation calc");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }

            if (!add_flow_mult())
            {
                bc_warn("calc flow abort due to error in rate mult calc");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }

            if (!nominal2real())
            {
                bc_warn("calc flow abort due to error in nominal to real calc");
                this.m_CalcState = CalcState.CalcError;
                return (false);
            }

            // With a forced early redemption date the early flow is used when it has records,
            // otherwise the regular one; result_rec then refers to that list itself.
            if (b.ForcedEarlyRedemptionDate.Date != System.DateTime.MinValue)
            {
                if (!use_redemption_flow(tredemption_flow.RF_EARLY))
                {
                    /* emtty early flow - use regular flow */
                    use_redemption_flow(tredemption_flow.RF_REGULAR);
                }
            }
            else
            {
                use_redemption_flow(tredemption_flow.RF_REGULAR);
            }

            this.m_CalcState = CalcState.CalcOk; // only after all successfull

            return (true);
        }


        /// <summary>
        /// Get the Flow for a bond
        /// </summary>        
        public bool get_flow(out List<BondFlowRec> r)
        {
            // Returns clones, so callers can change them without touching result_rec; false with
            // an empty r when no flow is available.
            r = new List<BondFlowRec>();
            if (result_rec == null)
            {
                return (false);
            }
            if (result_rec.Count == 0)
            {
                return (false);
            }
            // copy flow
            for (int i = 0; i < result_rec.Count; i++)
            {
                r.Add(result_rec[i].Clone());
            }

            return (true);
        }

        public void set_flow(List<BondFlowRec> r)
        {
            // Uses the caller's list itself as result_rec and bond_rec, not a copy, so
            // clean_tazrim removes past and x-date records from that list. No taxes, receipts or
            // inflation are computed here; the pricing methods read whatever receipts the records
            // carry. The ExternFlow state makes the next calc_flow rebuild, working on bond_rec,
            // which is still this list.
            this.m_CalcState = CalcState.ExternFlow;
            result_rec = r;
            bond_rec = result_rec;


            if (!clean_tazrim(bond_rec, false))
            {
                bc_warn("set_flow: calc flow abort due to flow cleanup error");
                this.m_CalcState = CalcState.CalcError;
            }
            // no early flow for extern defined flow
            early_redemption_rec.Clear();
        }

        public DateTime GetPrevPedionDateInXDate()
        {
            // Meaningful only after clean_tazrim has run inside calc_flow or set_flow.
            if (!this.is_set())
                return System.DateTime.MinValue;

            return prev_pedion_date_in_xdate; 
        }
                    
        public DateTime GetPrevPedionDate()
        {
            if (!this.is_set())
                return System.DateTime.MinValue;

            return prev_pedion_date;
        }

        // build flow rec of this const flow
        bool set_const_flow()
        {
            // Loads the bond's FixedFlow text as a constant schedule, one payment per line: a date
            // of three slash-separated numbers, a tab, an optional redemption percent, a tab and
            // an optional coupon percent. Any line that does not match, an empty one included,
            // aborts with a format error.
            if (!ValidateIsSet())
                return false;


            if (b.FixedFlow == null)
            {
                bc_err("const flow is empty");
                return (false);
            }


            string s = b.FixedFlow;
            parse_esc(ref s);
            string[] arr = Regex.Split(s, @"\r?\n");

            if (arr.Length == 0)
            {
                bc_err("const flow is empty");
                return (false);
            }


            bool has_coupons = false;
            bond_const_pedion_rec.Clear();
            List<BondFlowRec> t_flow = new List<BondFlowRec>();

            for (int i = 0; i < arr.Length; i++)
            {
                // Numbers are unsigned decimals without exponent, and a missing field reads as
                // zero; a line with 50 and 2.5 in its number fields gives redemption 0.5 and
                // coupon 0.025.
                Match t = Regex.Match(arr[i], (@"^\s*(?<dt>\d+/\d+/\d+)\t(?<n1>\d+(\.\d+)?)?\t(?<n2>\d+(\.\d+)?)?\s*$"));
                if (!t.Success)
                {
                    bc_err("const flow format error");
                    return false; // format error
                }

                BondFlowRec bfr = new BondFlowRec();

                if (!DateTimeParser.TryParseExact(t.Groups["dt"].Value, out DateTime dt))
                {
                    bc_err("const flow date error");
                    return false; // format error
                }

                // Dates are wrapped with the bond's business calendar and the MoveForward setting
                // of its redemption date.
                bfr.Date = new CouponDate(this.BondRec.BizHolidays, dt, this.BondRec.RedemptionDate.MoveForward);

                double val = 0;
                if (Double.TryParse(t.Groups["n1"].Value, out val))
                {
                    bfr.Redemption = (val / 100.0);
                }
                else
                {
                    bfr.Redemption = 0.0;
                }

                if (Double.TryParse(t.Groups["n2"].Value, out val))
                {
                    bfr.Coupon = (val / 100.0);
                }
                else
                {
                    bfr.Coupon = 0.0;
                }
                if (!BondMath.IsZero(bfr.Coupon))
                {
                    has_coupons = true;
                }
                t_flow.Add(bfr);
            }

            // Sorting by date lets merge_const_with_calc_flow search forward only.
            t_flow.Sort(sort_by_date);

            // One non-zero coupon anywhere makes the schedule a full constant flow that replaces
            // bond_rec and empties the early flow; otherwise only its redemptions are kept for
            // merge_const_with_calc_flow.
            if (has_coupons)
            {
                bond_rec.Clear();
                bond_rec.AddRange(t_flow);
                early_redemption_rec.Clear();
                is_const_flow = true;
            }
            else
            {
                is_const_flow_pedion_only = true;
                bond_const_pedion_rec.AddRange(t_flow);
            }

            return true;
        }



        // build flow rec of this const flow
        bool set_db_const_flow()
        {
            // Same as set_const_flow, but the records come from DbConstFlow, whose NaN amounts
            // count as zero.
            if (!ValidateIsSet())
                return false;


            if (b.DbConstFlow.Count == 0)
            {
                bc_err("const flow is empty");
                return (false);
            }

            bool has_coupons = false;
            bond_const_pedion_rec.Clear();
            List<BondFlowRec> t_flow = new List<BondFlowRec>();

            for (int i = 0; i < b.DbConstFlow.Count; i++)
            {

                DBBondFlowRec db = b.DbConstFlow[i];
                BondFlowRec bfr = new BondFlowRec();
                if (!DateTimeParser.TryParseExact(db.Date, out DateTime dt))
                {
                    bc_err("const flow date error");
                    return false; // format error
                }


                bfr.Date = new CouponDate(this.BondRec.BizHolidays, dt, this.BondRec.RedemptionDate.MoveForward);

                double val = db.Redemption;

                if (Double.IsNaN(val))
                {
                    val = 0;
                }

                bfr.Redemption = (val / 100.0);
                val = db.Coupon;

                if (Double.IsNaN(val))
                {
                    val = 0;
                }
                bfr.Coupon = (val / 100.0);

                if (!BondMath.IsZero(bfr.Coupon))
                {
                    has_coupons = true;
                }
                t_flow.Add(bfr);
            }

            t_flow.Sort(sort_by_date);

            if (has_coupons)
            {
                bond_rec.Clear();
                bond_rec.AddRange(t_flow);
                early_redemption_rec.Clear();
                is_const_flow = true;
            }
            else
            {
                is_const_flow_pedion_only = true;
                bond_const_pedion_rec.AddRange(t_flow);
            }
            return true;
        }

        // parse escaped data string
        void parse_esc(ref string s)
        {
            // Turns backslash escapes into characters. A backslash and three digits are read as an
            // octal code, so \011 gives 8 + 1 = 9, a tab; r, n, t, f, a, b and 0 map to their
            // control characters; \x empties the whole string; any other escape keeps the
            // backslash and drops the next character. A lone backslash at the end is kept.
            StringBuilder rs = new StringBuilder(s.Length);

            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i == s.Length - 1)
                {
                    rs.Append(s[i]);
                    continue;
                }
                if (s[i] != '\\' || i >= s.Length - 1)
                {
                    s = "";
                    return;
                }

                // three digit octal code
                if (i < (s.Length - 3) && Char.IsDigit(s[i + 1]) && Char.IsDigit(s[i + 2]) && Char.IsDigit(s[i + 3]))
                {
                    rs.Append(Convert.ToChar((s[i + 1] - '0') * 64 + (s[i + 2] - '0') * 8 + s[i + 3] - '0'));
                    i += 3;
                }
                else
                {
                    /* other normal esc char */
                    switch (s[i + 1])
                    {
                        case 'r':
                            rs.Append('\r');
                            break;
                        case 'n':
                            rs.Append('\n');
                            break;
                        case 't':
                            rs.Append('\t');
                            break;
                        case 'f':
                            rs.Append('\f');
                            break;
                        case 'a':
                            rs.Append('\a');
                            break;
                        case 'b':
                            rs.Append('\b');
                            break;
                        case '0':
                            rs.Append('\0');
                            break;
                        case 'x':
                            s = "";
                            return;
                        default:
                            rs.Append(s[i]);
                            break;
                    }
                    i++;
                }
            }
            s = rs.ToString();
        }

        bool merge_const_with_calc_flow()
        {
            // Copies each constant redemption onto the built record with the same date, searching
            // forward from the last match because both lists are in date order. Constant dates
            // with no matching record are skipped; if none matched a warning is left but the merge
            // still succeeds, and correct_pidionot rescales the result afterwards.
            if (this.bond_rec.Count == 0 || this.bond_const_pedion_rec.Count == 0)
            {
                bc_err("error on merge empty flow");
                return false;
            }

            bool updated = false;
            int index = 0;


            for (int i = 0; i < this.bond_const_pedion_rec.Count; i++)
            {
                for (int j = index; j < this.bond_rec.Count; j++)
                {
                    if (this.bond_const_pedion_rec[i].Date.Date == this.bond_rec[j].Date.Date)
                    {
                        updated = true;
                        this.bond_rec[j].Redemption = this.bond_const_pedion_rec[i].Redemption;
                        index = j + 1;
                        break;
                    }
                }
            }

            if (!updated)
            {
                bc_warn("error on merge flow: no redumption updated");
            }
            return true;
        }

        static int sort_by_date(BondFlowRec a, BondFlowRec b)
        {
            // Orders by whole-day difference; a null record sorts first.
            if (a == null)
            {
                return (-1);
            }
            if (b == null)
            {
                return (1);
            }
            return (a.Date.Date - b.Date.Date).Days;
        }

        bool use_redemption_flow(tredemption_flow rf)
        {
            // RF_EARLY falls back to bond_rec and returns false when the early flow is empty;
            // calc_flow then selects RF_REGULAR, which gives the same list.
            switch (rf)
            {
                case tredemption_flow.RF_EARLY:

                    if (early_redemption_rec.Count > 0)
                    {
                        result_rec = early_redemption_rec;
                        return (true);
                    }
                    result_rec = bond_rec;
                    break;

                case tredemption_flow.RF_REGULAR:
                    result_rec = bond_rec;
                    return (true);

                default:
                    bc_err("illegal redemption");
                    return false;
            }

            return (false);
        }

        double years_from_today(DateTime d)
        {
            // Years counted from T+1 unless the caller asks otherwise.
            return years_from_today(d, true);
        }

        double years_from_today(DateTime d, bool isTplus1)
        {
            DateTime today = CalcDate;
            if (isTplus1)
            {
                today = GetCalcDatePlus1();
            }

            return YearsBetweenDays(d, today);
        }

        private double YearsBetweenDays(DateTime to, DateTime from)
        {

            // A date before from records an error and counts as 0 years; otherwise days over 365,
            // so 366 days give about 1.0027.
            if (to < from)
            {
                bc_err("years_from_today: invalid date");
                return (0.0);
            }

            double year_diff = ((to - from).Days / 365.0);

            if (year_diff < 0.0)
            {
                return (0.0);
            }

            return year_diff;
        }
        DateTime GetCalcDatePlus1()
        {
            // The day after CalcDate wrapped in a CouponDate with the bond's business calendar and
            // the trade flag set; the pricing methods below measure time from this date.
            DateTime today = CalcDate;
            /* d = today + 1 day ("T+1") */
            CouponDate c = new CouponDate(this.b.BizHolidays, today.AddDays(1), true);

            return c.Date;
        }


        /// <summary>
        /// Nelson-Sigel value
        /// </summary>        
        public double calc_nsvalue(bool is_nominal, NSParms nsparms)
        {
            // Sums each result_rec receipt, nominal or real, divided by nsparms.zcDiscount at its
            // time in years from T+1, over the list calc_flow or set_flow left.
            int count = result_rec.Count;
            double val;


            double res = 0.0;

            DateTime d = this.GetCalcDatePlus1();

            for (int i = 0; i < count; i++)
            {

                double t_my = YearsBetweenDays(result_rec[i].Date.Date, d);


                if (is_nominal)
                {
                    val = result_rec[i].NominalReceipt;
                }
                else
                {
                    val = result_rec[i].RealReceipt;
                }
                double d0 = nsparms.zcDiscount(t_my);
                res += (val / d0);
            }


            return (res);
        }

        /// <summary>
        /// Calculate the Yield of the bond
        /// </summary>        
        public double calc_yield(double market_val, bool is_nominal = false)
        {

            // Solves for the gross factor y = 1 + yield at which the sum of receipts / y^t over
            // result_rec equals market_val, stepping y − (price − market) / slope with slope = Σ
            // −t·PV / y. One receipt of 105 a year out against market 100 goes from y = 1 to
            // 1.0476, then about 1.05, giving 5.00. A zero market value only warns.
            if (IsZero(market_val))
            {
                bc_warn("calc yield called with market value = 0");
            }
            double ytm_guess = is_nominal ? m_InitNominalGessYield : m_InitGessYield;
            int count = result_rec.Count;

            int i;
            int retry = 0;

            // Year fractions are computed once per record; an entry that is exactly zero is
            // computed again on each pass.
            double[] cacheOfYears = new double[count];
            
            DateTime d = this.GetCalcDatePlus1();

            do
            {
                double val = 0.0;
                double dval = 0.0;

                for (i = 0; i < count; i++)
                {

                    double x;


                    // A factor outside (0, 50) ends the search with an error: 999 at the top, 0 at
                    // the bottom.
                    if (ytm_guess <= 0.0 || ytm_guess >= 50)
                    {
                        bc_err(string.Format("yield calc error {0} - calculated yield out of bounds", ytm_guess));

                        if (ytm_guess >= 50)
                        {
                            return (999.00);
                        }
                        return 0.0;
                    }

                    if (cacheOfYears[i] == 0)
                        cacheOfYears[i] = YearsBetweenDays(result_rec[i].Date.Date, d);

                    double t_my = cacheOfYears[i];

                    double rval_t;


                    if (is_nominal)
                    {
                        rval_t = result_rec[i].NominalReceipt / (Math.Pow(ytm_guess, t_my));
                    }
                    else
                    {
                        rval_t = result_rec[i].RealReceipt / (Math.Pow(ytm_guess, t_my));
                    }
                    val += rval_t;
                    x = ((-1 * t_my) * rval_t) / ytm_guess;
                    dval += x;
                }
                double v = val - market_val;
                
                // On convergence the yield in percent is clamped to ±999.99, and only an in-range
                // answer becomes the next starting guess.
                if (Math.Abs(v) < EPSILON)
                {
                    double res = ((ytm_guess - 1) * 100);
                    if (res < -999.99 || res > 999.99)
                    {
                        bc_err(string.Format("yield calc error {0} - unreasonable yield", res));
                        if (res < -999.99)
                        {
                            return (-999.99);
                        }
                        return (999.99);
                    }
                    if (is_nominal)
                    {
                        m_InitNominalGessYield = ytm_guess;
                    }
                    else
                    {
                        m_InitGessYield = ytm_guess;
                    }

                    return res;
                }
                if (IsZero(dval))
                {
                    bc_err("yield calc error - zero derivative");
                    return 0.0;
                }

                ytm_guess = ytm_guess - (v / dval);
                ++retry;
            }
            while (retry <= MAX_REPEATS);

            bc_err("yield calc error - Newton raphson not working here...");
            return 0.0;
        }

        /// <summary>
        /// Calculate the derivative of the bond (aka duration)
        /// </summary>       
        public double calc_derivative(double yield, double val0, bool is_nominal = false)
        {
            int count = result_rec.Count;
            double val = 0.0;

            // Present-value-weighted years Σ t·PV divided by val0; with val0 the price at this
            // yield, a single receipt 2 years out gives 2. A non-positive or NaN val0 gives 0 with
            // a warning.
            double ytm = (1.0 + yield / 100.0);

            if (double.IsNaN(ytm) || IsZero(ytm))
            {
                bc_warn("calc derivative wrong yield parameter");
                return (0);
            }
            DateTime d = this.GetCalcDatePlus1();

            for (int i = 0; i < count; i++)
            {
                double t_my = YearsBetweenDays(result_rec[i].Date.Date, d);
                double rval_t;

                if (is_nominal)
                {
                    rval_t = result_rec[i].NominalReceipt / Math.Pow(ytm, t_my);
                }

                else
                {
                    rval_t = result_rec[i].RealReceipt / Math.Pow(ytm, t_my);
                }
                val += (t_my * rval_t);
            }
            if (double.IsNaN(val0) || IsZero(val0) || val0 < 0)
            {
                bc_warn("calc derivative result with 0");
                return 0.0;
            }
            return val / val0;
        }

        /// <summary>
        /// Calculate Convexity (another risk measure)
        /// </summary>       
        public double calc_convexity(double yield, double val0, bool is_nominal = false)
        {
            int count = result_rec.Count;
            double valt2 = 0.0;
            double valt = 0.0;
            // Returns (Σ t²·PV + Σ t·PV) / (val0 · (1 + yield/100)²); a single receipt 2 years out
            // with val0 equal to its value at 5 percent gives (4 + 2) / 1.1025, about 5.44.
            double ytm = (1.0 + yield / 100.0);
            double ytm2 = ytm * ytm;

            if (double.IsNaN(ytm) || IsZero(ytm))
            {
                bc_warn("calc convexity wrong yield parameter");
                return (0);
            }
            DateTime d = this.GetCalcDatePlus1();
            for (int i = 0; i < count; i++)
            {
                double t_my = YearsBetweenDays(result_rec[i].Date.Date, d);
                double rval_t;

                if (is_nominal)
                {
                    rval_t = result_rec[i].NominalReceipt / Math.Pow(ytm, t_my);
                }

                else
                {
                    rval_t = result_rec[i].RealReceipt / Math.Pow(ytm, t_my);
                }
                valt2 += ((t_my * t_my) * rval_t);
                valt += (t_my * rval_t);
            }

            if (double.IsNaN(val0) || IsZero(val0) || val0 < 0)
            {
                bc_warn("calc derivative result with 0");
                return 0.0;
            }

            return (valt2 + valt) * (1.0 / (val0 * ytm2));
        }

        /// <summary>
        /// Calculate Mimun Kahol - bank return aka. "Uptil"
        /// </summary>        
        public double calc_mkm_yield(double market_val, bool with_comm, bool is_neto, bool is_buy)
        {
            // Holding, redemption and trade commissions, and tax when is_neto, come only from the
            // overrides; each NaN counts as zero and bond fields are not consulted.
            double hold_com = 0;
            hold_com = ForceHoldCommission;
            if (Double.IsNaN(hold_com))
            {
                hold_com = 0;
            }

            double pidion_com = ForcePedionCommission;
            if (Double.IsNaN(pidion_com))
            {
                pidion_com = 0;
            }


            double comm = 0;
            comm = ForceCommission;
            if (Double.IsNaN(comm))
            {
                comm = 0;
            }



            double tax = 0.0;

            if (is_neto)
            {
                tax = ForceTax;
                if (Double.IsNaN(tax)) { tax = 0; }
                tax /= 100;
            }

            if (last_redemption() == System.DateTime.MinValue)
            {
                return 0.0;
            }

            // Years run from T+1 to the last redemption in result_rec; a zero span or zero price
            // gives 0 with a warning.
            double my = years_from_today(last_redemption());
            double val = market_val;

            // The trade commission raises the price paid on a buy and lowers the price received on
            // a sell.
            if (with_comm)
            {
                if (is_buy)
                {
                    val = market_val * (1.0 + comm / 100.0);
                }
                else
                {
                    val = market_val * (1.0 - comm / 100.0);
                }
            }

            if (IsZero(val) || IsZero(my))
            {
                bc_warn("calc derivative result with 0");
                return 0.0;
            }

            // Redemption of 100 less its commission, minus a holding fee on the average of 100 and
            // the market price over the whole span, with tax on the gain over the price paid.
            // Price 95 over one year, no fees, 25 percent tax: (100 − 5 × 0.25) / 95 = 1.0395, so
            // 3.95.
            double pidion_fee = 100.0 * (1.0 - pidion_com / 100.0);
            double mish_com = ((100.0 + market_val) / 2.0) * (hold_com / 100.0) * my;
            return (Math.Pow((pidion_fee - mish_com - (pidion_fee - val - mish_com) * tax) / val, 1.0 / my) - 1.0) * 100.0;
        }



        /// <summary>
        /// Find the effective rate for a given Yield 
        /// </summary>        
        public double calc_rate_by_yield(double yield, bool is_nominal)
        {
            int count = result_rec.Count;
            double r = 0.0;
            // Prices result_rec at a given yield, the inverse of calc_yield: the sum of receipts /
            // (1 + yield/100)^t, so 105 one year out at 5 gives 100.
            double ytm = (yield / 100.0) + 1.0;

            if (IsZero(ytm))
            {
                bc_warn("unable to calc rate by yield - wrong yield parameter");
                return 0.0;
            }

            DateTime d = this.GetCalcDatePlus1();

            for (int i = 0; i < count; i++)
            {
                double t_my = YearsBetweenDays(result_rec[i].Date.Date, d);
                double rval_t;

                if (is_nominal)
                {
                    rval_t = result_rec[i].NominalReceipt / (Math.Pow(ytm, t_my));
                }
                else
                {
                    rval_t = result_rec[i].RealReceipt / (Math.Pow(ytm, t_my));
                }
                r += rval_t;
            }

            return (r);
        }


        /// <summary>
        /// Calculate the value of a bond or share in a bank deposit or Makam, taxed or not and after commision
        /// </summary>        
        public double calc_adjusted_value(bool is_bruto)
        {

            // Computes 100 plus the after-tax accrued coupon, times the linked-asset factor and
            // flow multiplier. Any text in last_err_desc, warnings included, makes it return 0, so
            // it gives a value only after a calc_flow that left no messages; it reads bond_rec and
            // the period dates, not result_rec.
            if (!ValidateIsSet())
                return 0.0;

            if (!string.IsNullOrEmpty(last_err_desc))
            {
                return (0.0);
            }

            if (bond_rec.Count == 0 && early_redemption_rec.Count == 0)
            {
                bc_err("empty flow");
                return (0.0);
            }

            DateTime today = CalcDate;
            if (today == System.DateTime.MinValue)
            {
                bc_err("adjusted value error - invalid calc date");
                return (0.0);
            }

            double coup_rate;
            coup_rate = get_coup_tax_value(is_bruto);

            /* calc reverantic value */
            double cpon = 0.0;
            // The coupon is the first record's per-period share times 100: the early flow's when
            // there is one, else the regular flow's.
            if (is_early_redemption() && early_redemption_rec.Count > 0)
            {
                cpon = early_redemption_rec[0].Coupon * 100;
            }
            else if (bond_rec.Count > 0)
            {
                cpon = bond_rec[0].Coupon * 100;
            }

            DateTime prev_dt, next_dt;
            get_close_coupons(today, out prev_dt, out next_dt);


            // The accrued share is days since the period start over the inclusive period length,
            // and zero inside an x-date window.
            int days_diff = (next_dt - prev_dt).Days + 1;
            if (days_diff <= 0)
            {
                bc_err("adjusted value error - days between coupons <= 0");
                return (0.0);
            }
            int days_in_close_per = (today - prev_dt).Days;

            if (last_xdate.Date > System.DateTime.MinValue && today >= last_xdate.Date && today <= next_dt)
            {
                // in xdate period
                days_in_close_per = 0;
            }

            // A known value below the base is raised to the base when NegInflation is off and
            // CalcDate is on or before NegativeProspectusAfterDate; a bad base gives factor 0 and
            // so a result of 0.
            double madad_factor;
            if (string.IsNullOrEmpty(b.GetLinkAsset()))
            {
                madad_factor = 1.0;
            }
            else
            {
                double base_val = ForceLinkAssetBaseValue;
                if (double.IsNaN(base_val))
                {
                    base_val = b.LinkAssetBaseValue;
                }
                last_known_madad = current_madad;
                if (Double.IsNaN(base_val) || base_val <= 0.0)
                {
                    bc_warn("adjusted value error - base madad < 0");
                    madad_factor = 0.0;
                }
                /* low then base is disabled here in case of sviol can be negative */
                else if (last_known_madad < base_val && !b.NegInflation && CalcDate <= NegativeProspectusAfterDate)
                {
                    madad_factor = 1.0;
                }
                else
                {
                    madad_factor = last_known_madad / base_val;
                }
            }

            
            double flowMult = flow_mult;
            if (flowMult <= 0.0)
            {
                flowMult = 1.0;
            }

            madad_factor *= flowMult;
            // Coupon 2.5, tax 25, accrued share 0.497 and factor 1.05 give (100 + 2.5 × 0.75 ×
            // 0.497) × 1.05, about 105.98.
            return (((100.0 + cpon * (1.0 - coup_rate / 100.0) * (Convert.ToDouble(days_in_close_per) / Convert.ToDouble(days_diff))) * madad_factor));
        }


        /// <summary>       
        /// Get the next inflation according to override or previous (if not found)
        /// </summary>
        double get_next_inflation(string cn, double next_month_inf)
        {
            // Any override other than −1 is returned as is, NaN included since NaN + 1 is not near
            // zero; −1 looks up the month after the bond's known date and returns 0 with a warning
            // on a failed lookup.
            if (!IsZero(next_month_inf + 1.0))
            {
                return next_month_inf;
            }

            DateTime d = b.linkedAssetKnownDate;

            if (d == System.DateTime.MinValue)
            {
                return (0.0);
            }
            d = d.AddMonths(1);

            string rs;
            double infl = iset.GetMonthInflation(cn, d.Year, d.Month, next_month_inf, out rs);
            if (IsZero(infl) && !String.IsNullOrEmpty(rs))
            {
                bc_warn(rs);
                return (0.0);
            }
            return infl;
        }

        /* return first payment till last, ignore x day coupon (might be none zero coupon) and earlier redumption */
        DateTime next_coupon(int num)
        {
            // Date of the num-th record in result_rec with a non-zero coupon, counting from 1; a
            // record kept with its coupon zeroed inside its x-date window is skipped. MinValue if
            // there are fewer.
            if (num <= 0)
            {
                bc_err("next_coupon: invalid parameter");
                return System.DateTime.MinValue;
            }
            int fnd = 0;
            for (int i = 0; i < result_rec.Count; i++)
            {
                if (!IsZero(result_rec[i].Coupon))
                {
                    fnd++;
                    if (fnd >= num)
                    {
                        return result_rec[i].Date.Date;
                    }
                }
            }

            return (System.DateTime.MinValue);
        }

        // return start of principal, else redemption date, else first redemption payment
        DateTime first_redemption()
        {
            // Falls back in order: principal start, redemption date, first redemption in
            // result_rec.
            if (b.StartPrincipalDate.Date > System.DateTime.MinValue)
            {
                return b.StartPrincipalDate.Date;
            }

            if (b.RedemptionDate.Date > System.DateTime.MinValue)
            {
                return b.RedemptionDate.Date;
            }

            return next_redemption();
        }


        // return first payment of redemption
        DateTime next_redemption()
        {
            // First record in result_rec with a redemption; a warning and MinValue if there is
            // none.
            for (int i = 0; i < result_rec.Count; i++)
            {
                if (!IsZero(result_rec[i].Redemption))
                {
                    return result_rec[i].Date.Date;
                }
            }
            bc_warn("next redemption not found");
            return (System.DateTime.MinValue);
        }

        // return last payment of redemption
        public DateTime last_redemption()
        {
            // Scans backward; calc_mkm_yield returns 0 when nothing is found.
            for (int i = result_rec.Count - 1; i >= 0; i--)
            {
                if (!IsZero(result_rec[i].Redemption))
                {
                    return result_rec[i].Date.Date;
                }
            }

            bc_warn("last redemption not found");
            return (System.DateTime.MinValue);
        }

        public double years_to_pidion()
        {
            // Redemption-weighted average of years to each payment: 0.5 at 1 year and 0.5 at 2
            // years give 1.5. Dividing by the total keeps it an average when compensation has
            // pushed redemptions above 1; sector-800 bonds count from T+1, others from CalcDate.
            double r = 0;
            double ypid = 0;
            for (int i = 0; i < result_rec.Count; i++)
            {
                double y = years_from_today(result_rec[i].Date.Date, this.is_makam());
                double cpid = result_rec[i].Redemption;
                r += (y * cpid);
                ypid += cpid;
            }
            if (ypid == 0.0)
            {
                return (0);
            }
            return (r / Convert.ToDouble(ypid));
        }

        // return next x_date of the first flow record
        DateTime next_x_date()
        {

            // x date of the first remaining payment, chosen with the same override rules as
            // clean_tazrim.
            if (!ValidateIsSet() || result_rec.Count == 0)
            {
                return (System.DateTime.MinValue);
            }

            int xd = this.ForceXDays;
            if (xd == int.MinValue)
            {
                xd = b.XDays;
            }

            BondRec.BondXDateKind xKind = b.XDateKind;
            if (this.ForceXDateKind != BondRec.BondXDateKind.None)
            {
                xKind = this.ForceXDateKind;
            }

            if (xd < 0)
            {
                bc_err("next_x_date() - xd>=0");
                return (System.DateTime.MinValue);
            }
            CouponDate tmate = get_x_date(xd, result_rec[0].Date, b.MoveXForward, xKind);

            return (tmate.Date);
        }

        public DateTime last_x_date()
        {
            // With a single payment left and a previous payment date before the calc date, that
            // payment's own date is returned; otherwise the x date clean_tazrim recorded or, if
            // none, the next one.
            if (result_rec.Count == 1 && prev_pedion_date != System.DateTime.MinValue)
            {
                if (CalcDate > prev_pedion_date)
                {
                    // right above last coupon
                    return result_rec[0].Date.Date;
                }
            }

            if (last_xdate.Date == System.DateTime.MinValue)
            {
                /* just before first coupon */
                return next_x_date();
            }
            return last_xdate.Date;
        }


        /// <summary>
        /// Yield of a sector-800 bond held to redemption at price rate, over the days to redemption
        /// minus one. With comm, the redemption value loses its commission and a holding fee on the
        /// average of 100 and the price, and the price rises on a buy or falls on a sell by the
        /// trade commission. Prices of 50 or less, spans under one day and out-of-range adjusted
        /// values give 0.
        /// </summary>
        double Calc_makam_effective_yield(double rate, bool comm, bool is_buy, bool is_bank)
        {
            /* no shuav makam for this routine */
            if (!is_makam())
                return 0.0;

            if (!ValidateIsSet())
                return 0.0;

            double hold_com = 0;
            hold_com = ForceHoldCommission;
            if (Double.IsNaN(hold_com))
            {
                hold_com = 0;
            }

            double pidion_com = ForcePedionCommission;
            if (Double.IsNaN(pidion_com))
            {
                pidion_com = 0;
            }


            double trade_com = 0;
            trade_com = ForceCommission;
            if (Double.IsNaN(trade_com))
            {
                trade_com = 0;
            }



            double pidion = 100.0;              /*assumption*/
            if (rate <= 50.0)
            {
                return (0.0);
            }

            DateTime today = CalcDate;
            int res = (b.RedemptionDate.Date - today).Days - 1;

            if (res < 1)
            {
                return (0.0);
            }



            /* if has commissions and taxes --> calc fees - downgrade price*/
            if (comm)
            {
                // pidion
                pidion = 100.0 * (1.0 - pidion_com / 100.0);
                pidion -= (100.0 + rate) / 2.0 * (hold_com / 100.0) * (res / 365.0);
                // hold
                if (is_buy)
                {
                    rate += rate * (trade_com / 100.0);
                }
                else
                {
                    rate -= rate * (trade_com / 100.0);
                }

                if (rate <= 50.0 || pidion <= 1.0 || pidion > 200.0)
                {
                    /* invalid values */
                    return (0.0);
                }
            }
            // The bank form annualises simply, the other compounds: price 99 over 180 days gives
            // (1/99) × 365/180, about 2.05 percent, or (100/99)^(365/180) − 1, about 2.06 percent.
            if (is_bank)
            {
                return ((pidion - rate) / rate * (365.0 / Convert.ToDouble(res))) * 100.0;
            }
            else
            {
                return (Math.Pow(pidion / rate, 365.0 / Convert.ToDouble(res)) - 1.0) * 100.0;
            }
        }

        /// <summary>
        /// Compounded form of Calc_makam_effective_yield.
        /// </summary>
        public double get_makm_effective_yield(double rate, bool comm, bool is_buy)
        {
            return Calc_makam_effective_yield(rate, comm, is_buy, false);
        }
        /// <summary>
        /// Simple annualised form, with commissions off by default.
        /// </summary>
        public double get_makm_pahak_yield(double rate, bool comm = false, bool is_buy = false)
        {
            return Calc_makam_effective_yield(rate, comm, is_buy, true);
        }
    }
}
