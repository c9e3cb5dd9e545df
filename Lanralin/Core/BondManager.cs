/*
 * Holds the bond records and the holiday calendar used by bond calculations, and turns a BondMath
 * object into one requested output value. The record dictionary is built with whichever holiday
 * set is current when LoadBondsFromDB runs, so holidays are loaded first; lookups and AddBondRec
 * then work on that dictionary. GetValue sets the tax mode, computes the cash flow, adjusts the
 * rate by the buyer commission and dispatches on the requested field, with a separate yield path
 * for makam bonds. Calculation problems come back as strings starting with "!error!", while an
 * unhandled field throws.
 */
namespace Lanralin.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Lanralin.FinMath;
    using FinMath.Bond;

    public class BondManager
    {
        /// <summary>
        /// Null or empty makes the holiday file name a path relative to the working directory.
        /// </summary>
        public string BondDir;

        /// <summary>
        /// Stays null until LoadBondsFromDB runs; both GetBondRec overloads return null in that
        /// state.
        /// </summary>
        BondRecDictionary m_BondRecs;

        /// <summary>
        /// Kept whenever LoadBondsFromDB receives NaN.
        /// </summary>
        double m_CpiMult = 0.480883412; // cpi mult coefficient

        BizDaysDictionary m_Holidays = new BizDaysDictionary();

        //==============================================================================================================
        // constructor
        public BondManager(string bondDir = null)
        {
            this.BondDir = bondDir;
        }

        //==============================================================================================================
        public double CpiMult { get { return m_CpiMult; } private set { m_CpiMult = value; } }

        public BizDaysDictionary Holidays
        {
            get { return m_Holidays; }
        }

        public bool LoadHolidays()
        {

            // With BondDir set to "bonds" the file becomes bonds/tlhol.xml, joined with the
            // platform separator.
            string filename = "tlhol.xml";
            if (!String.IsNullOrEmpty(BondDir))
                filename = Path.Combine(this.BondDir, filename);
            return LoadHolidays(filename);
        }


        public bool LoadHolidays(string fname)
        {
            // The new set is filled completely before it replaces the current one, so a throwing
            // load leaves m_Holidays untouched.
            BizDaysDictionary holidays = new BizDaysDictionary();
            holidays.LoadFromFile(fname);

            if (m_Holidays != null)
            {
                // The old instance is emptied before being dropped, so anyone still holding it,
                // for example through the Holidays property, sees an empty set.
                m_Holidays.Clear();
            }

            m_Holidays = holidays;
            // Returns true whenever LoadFromFile returns without throwing.
            return true;
        }

        //==============================================================================================================
        /// <summary>
        /// load all bond records from the database.
        /// One then can access specific bond rec by its code
        /// </summary>
        /// <param name="cpiMult"></param>
        /// <returns></returns>
        public bool LoadBondsFromDB(double cpiMult)
        {
            // NaN keeps the current multiplier; any other value, zero included, replaces it.
            if (!Double.IsNaN(cpiMult))
                m_CpiMult = cpiMult;

            BondRecDictionary recs = new BondRecDictionary(m_Holidays);
            string errorMsg = "";
            bool bres = recs.loadFromDB(m_CpiMult, out errorMsg);

            m_BondRecs = recs; // in case of an error file, use whatever we have read successfuly
            // A non-empty error message makes the result false even when loadFromDB itself
            // returned true.
            if (!String.IsNullOrEmpty(errorMsg))
            {
                Logger.WriteError("BondManager: error on load bonds file ({0})", new object[] { errorMsg });
                return false;
            }
            return bres;
        }

        //==============================================================================================================
        /// <summary>
        ///  return true if success,
        /// </summary>
        /// <param name="brec"></param>
        /// <returns></returns>
        public bool AddBondRec(BondRec brec)
        {
            // Codes 0 and Int32.MinValue are treated as unset and rejected.
            if ((brec == null) || (brec.Code == 0) || (brec.Code == Int32.MinValue))
                return false;

            // A duplicate code returns false and leaves the stored record in place.
            if (m_BondRecs.ContainsKey(brec.Code))
                return false;

            m_BondRecs.Add(brec.Code, brec);
            return true;
        }

        //==============================================================================================================
        public List<int> GetBondsList()
        {
            List<int> outList = new List<int>();
            // Order follows the dictionary's key enumeration.
            foreach (int n in this.m_BondRecs.Keys)
                outList.Add(n);
            return outList;
        }

        //=================================================================================================================
        public BondRec GetBondRec(int code)
        {
            if (m_BondRecs == null)
                return null;
            BondRec brec;

            bool bfound = m_BondRecs.TryGetValue(code, out brec);
            return (!bfound) ? null : brec;
        }


        //=================================================================================================================
        public BondRec GetBondRec(string symbol)
        {
            if (m_BondRecs == null)
                return null;

            int code = 0;
            // The symbol must be a whole number, e.g. "1135912" finds code 1135912; "ABC" or null
            // gives null.
            if (!int.TryParse(symbol, out code)) 
                return null;

            BondRec brec;
            bool bfound = m_BondRecs.TryGetValue(code, out brec);
            return (!bfound) ? null : brec;               
        }

        #region value getters
        //==============================================================================================================
        public object GetValue(BondOut field, TaxMode taxMode, BuyerKind buyerKind, BondMath bm)
        {
            // Failures are returned as strings rather than thrown, so callers must check the
            // result type.
            if (!bm.is_set())
            {
                return "!error!BND! bond math not set";
            }

            // Only the cash flow can be produced without a usable rate.
            if (field != BondOut.Flow)
            {
                if (FinMath.Bond.BondMath.IsZero(bm.Rate) || Double.IsNaN(bm.Rate))
                    return "!error!BND!missing bond rate";
            }

            bm.TaxMode = taxMode;
            // The flow must be calculated before CalcFlowError is read and before any yield or
            // value call below.
            bm.calc_flow(false); // external flow

            string errmsg = bm.CalcFlowError;
            if (!String.IsNullOrEmpty(errmsg))
            {
                // Every returned error carries the "!error!" prefix, so callers can test one form.
                if (!errmsg.StartsWith("!error!"))
                    errmsg = "!error!BND!" + errmsg;
                return errmsg; // bond calc error
            }

            // force fee calculation
            double nominalRate = bm.Rate;
            double pricingRate = nominalRate;

            double buyerFee = bm.ForceCommission;
            if (double.IsNaN(buyerFee))
                buyerFee = 0;

            // With rate 100 and fee 0.5, Buy prices at 100.5 and Sell at 99.5; any other buyer
            // kind keeps 100.
            if (buyerKind == BuyerKind.Buy)
            {
                pricingRate = nominalRate * (1 + (buyerFee / 100.0));
            }
            else if (buyerKind == BuyerKind.Sell)
            {
                pricingRate = nominalRate * (1 - (buyerFee / 100.0));
            }

            // These flags only feed the makam yield calculation.
            bool bCalcTotalPrice = ((buyerKind == BuyerKind.Buy) || (buyerKind == BuyerKind.Sell));
            bool bBuyerE1 = (buyerKind == BuyerKind.Buy);
            
            // Market mode also flips the flag passed to calc_adjusted_value.
            bool bMarketMode = (taxMode == TaxMode.TaxFree) || (taxMode == TaxMode.TaxDeducted);

            double yieldVal = 0;
            bool is_makm = bm.is_makam(); // we can not deal with macam as a regular bond;

            switch (field)
            {
                case BondOut.Flow:
                    List<BondFlowRec> flow;
                    bm.get_flow(out flow); // external flow
                    return flow;

                case BondOut.Yield:
                    // Makam bonds ignore the fee-adjusted rate and pass the nominal rate with the
                    // buyer flags instead.
                    if (is_makm)
                        return bm.calc_mkm_yield(nominalRate, bCalcTotalPrice, bMarketMode, bBuyerE1);
                    else
                        return bm.calc_yield(pricingRate);

                // Unlike Yield, the non-makam path uses the nominal rate, with true as the second
                // argument.
                case BondOut.NominalYield:
                    if (is_makm)
                        return bm.calc_mkm_yield(nominalRate, bCalcTotalPrice, bMarketMode, bBuyerE1);
                    else
                        return bm.calc_yield(nominalRate, true);

                case BondOut.Duration:
                    if (is_makm)
                        yieldVal = bm.calc_mkm_yield(nominalRate, bCalcTotalPrice, bMarketMode, bBuyerE1);
                    else
                        yieldVal = bm.calc_yield(pricingRate);
                    // Duration needs the yield first; both are computed from the same pricing
                    // rate.
                    return bm.calc_derivative(yieldVal, pricingRate);

                case BondOut.Convexity:
                    if (is_makm)
                        yieldVal = bm.calc_mkm_yield(nominalRate, bCalcTotalPrice, bMarketMode, bBuyerE1);
                    else
                        yieldVal = bm.calc_yield(pricingRate);
                    return bm.calc_convexity(yieldVal, pricingRate);

                case BondOut.AdjustedValue:
                    return bm.calc_adjusted_value(!bMarketMode);

                case BondOut.Pari:
                    double adjustedVal = bm.calc_adjusted_value(!bMarketMode);
                    if (FinMath.Bond.BondMath.IsZero(adjustedVal))
                        return 0.0;
                    // With rate 102 and adjusted value 100 this gives 102; a zero adjusted value
                    // returns 0.0 instead of dividing.
                    return bm.Rate / adjustedVal * 100;

                case BondOut.MakamPahak:
                    // Non-makam bonds get 0.0 rather than an error.
                    if (is_makm)
                        return bm.get_makm_pahak_yield(nominalRate);
                    else
                        return 0.0;

                case BondOut.MakamEffictive:
                case BondOut.MakamCommYield:
                    if (is_makm)
                    {
                        bool bMktCommission = false;
                        bool bWithComm = false;
                        // Only MakamCommYield turns on both commission flags; MakamEffictive
                        // leaves them false.
                        if ( field == BondOut.MakamCommYield )
                        {
                            bMktCommission = true;
                            bWithComm = true;
                        }
                        return bm.get_makm_effective_yield(nominalRate, bMktCommission, bWithComm);
                    }
                    else
                        return 0.0;

                case BondOut.XDate:
                    return bm.last_x_date();
            }
            // Any field not handled by the switch ends here.
            throw new Lanralin.FinMath.Bond.CoupException("Unsupported coupon field " + field.ToString());
        }
        #endregion
    }
}
