/*
 * Provides the "bscalc" calculation provider for options, futures and warrants and dispatches each
 * field group to its calculator. The groups are prelude, baseasset, margins, and bs, which covers
 * Black–Scholes prices, greeks, implied values, synthetic futures and warrant measures. The
 * constructor defines parameters, builds the margin shift list and loads commodity information,
 * then registers for notifications that reset or reload the shared caches. The bs group reads
 * outputs of the other groups through field lookups: the base asset and its rate, the adjusted
 * strike, the delta multiplier, the call flag and the parity option price. Options are priced with
 * a SABR-adjusted volatility.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

using Lanralin.Core;
using Lanralin.RegExp2;
using Lanralin.FinMath.BScalc;

namespace Lanralin.Core.Calculator
{
    public partial class BSCalcProvider : BaseCalcProvider
    {
        const string m_CPIId = "9999400";
        const string m_NisUsdCodeId = "70030994";
        const string m_NisEUCodeId = "70030986";
        /// <summary>
        /// Scenario 43/44 multipliers, chosen per base asset in CalcPreludeValues.
        /// </summary>
        const double m_Def43_44Mult = 0.35;
        const double m_Maof43Mult = 0.80;
        const double m_Maof44Mult = 1.00;
        const double m_Banks43Mult = 0.80;
        const double m_Banks44Mult = 1.00;
        const double m_NisUsd43Mult = 0.90;
        const double m_NisUsd44Mult = 1.00;
        const double m_NisEU43Mult = 0.90;
        const double m_NisEU44Mult = 1.00;

        const double m_TADeltaBaseMult = 1.00;
        /// <summary>
        /// Delta multiplier for the dollar and euro base assets; it also scales futures with price
        /// type code A in the margin calculation.
        /// </summary>
        const double m_OtherDeltaBaseMult = 0.01;
        private readonly Field m_BSPreludeDeltaBaseMult = new Field("DeltaBaseMult");

        /// <summary>
        /// Same values as m_NisUsdCodeId and m_NisEUCodeId; they serve as switch labels, which must
        /// be constants.
        /// </summary>
        const string m_AverageDollarCode = "70030994";
        const string m_AverageEuroCode = "70030986";

        Field m_IndexedStrike = new Field("exercise_price_adjusted");

        /// <summary>
        /// Option symbol to commodity type; null means the parity cache must be rebuilt.
        /// </summary>
        Dictionary<string, string> m_BaseAssetTypes;

        /// <summary>
        /// Static, so shared by every provider instance, and guarded by locking the dictionary
        /// itself.
        /// </summary>
        static Dictionary<string, Tuple<string, string>> m_KnownCommodityTypes = new Dictionary<string, Tuple<string, string>>();//commodity_symbol, commodity_type, chain
        /// <summary>
        /// Static and concurrent; holds each found pair in both directions until a database
        /// prefetch notification clears it.
        /// </summary>
        static ConcurrentDictionary<Item, Item> m_KnownCallPutPairs = new ConcurrentDictionary<Item, Item>();

        public BSCalcProvider(ParamManager2 paramManager)
            : base("bscalc", paramManager)
        {
            DefineParam(null, "prelude");
            DefineParam("BaseAsset", "baseasset");
            DefineParam("BaseAssetRate", "baseasset");
            DefineParam("AddToExpiration");
            DefineParam("Sigma");
            DefineParam("beta");
            DefineParam("skew");
            DefineParam("volvol");
            DefineParam("IRate");//for BS
            DefineParam("CmdIRate");//for BS
            DefineParam("UsdIRate");//for BS
            DefineParam("EuroIRate");//for BS
            DefineParam("IndexedIRate");//for BS

            // Must run only once: it appends to the shift list and also defines the margins
            // parameters.
            InitMarginsCalc();

            LoadCommodsInfo();
            // Registration follows the initial load, so a later reload notification replaces the
            // loaded types.
            BsCommodInfoHelper.Instance.RegisterToNotification(this);
        }

        protected override void InitFields()
        {
            InitPreludeFields();
            InitBaseAssetFields();
            InitBSFields();
            InitMarginsFields();
        }

        //used to be bond calculator fields
        private void InitBSFields()
        {
            Formatter F0 = new Formatter("#");
            Formatter F1 = new Formatter("0.0");
            Formatter F2 = new Formatter("0.00");
            Formatter F3 = new Formatter("+0.0%;-0.0%;");
            Formatter F4 = new Formatter("+0.00%;-0.00%;");

            bool intrnl = false;
            DefineFieldBS("bs_price", "תאורטי", typeof(double), F0, intrnl);
            DefineFieldBS("bs_price_diff", "הפרש BS", typeof(double), F0, intrnl);
            DefineFieldBS("bs_price_gap_pcg", "הפרש באחוזים BS", typeof(double), F3, intrnl);
            DefineFieldBS("option_value", "שווי אופציה", typeof(double), F0, intrnl);
            DefineFieldBS("delta", "דלתא", typeof(double), F1, intrnl);
            DefineFieldBS("delta50", "מרחק 50 מדלתא", typeof(double), F1, true);
            DefineFieldBS("omega", "אומגה", typeof(double), F1, intrnl);
            DefineFieldBS("gamma", "גמא", typeof(double), F2, intrnl);
            DefineFieldBS("theta", "טטא", typeof(double), F1, intrnl);
            DefineFieldBS("vega", "וגא", typeof(double), F1, intrnl);
            DefineFieldBS("rho", "רו", typeof(double), F1, intrnl);
            DefineFieldBS("iv", "סטיית תקן גלומה", typeof(double), F4, intrnl);
            DefineFieldBS("implied_underlying", "מדד גלום", typeof(double), F2, intrnl);
            DefineFieldBS("implied_interest", "ריבית גלומה", typeof(double), F4, intrnl);
            DefineFieldBS("DaysTillExp", "ימים לפקיעה", typeof(double), F2, true);
            DefineFieldBS("cp_parity", "שער C-P", typeof(double), F0, intrnl);

            DefineFieldBS("future_implied_underlying", "חוזה סינטטי", typeof(double), F2, intrnl);
            DefineFieldBS("underlying_synthetic", "מדד נוכחי מחוזה סינטטי", typeof(double), F2, intrnl);
            DefineFieldBS("synthetic_future_flow", "חוזה סינטטי תזרים", typeof(double), F0, intrnl);
            DefineFieldBS("synthetic_future_interest", "חוזה סינטטי ריבית לתקופה", typeof(double), F4, intrnl);
            DefineFieldBS("synthetic_future_annual_interest", "חוזה סינטטי ריבית שנתית", typeof(double), F4, intrnl);
            DefineFieldBS("iv_future", "סטיית תקן מחוזה סינטטי", typeof(double), F4, intrnl);

            DefineFieldBS("Premia", "פרמיה", typeof(double), F4, true);
            DefineFieldBS("naive_value", "שווי נאיבי", typeof(double), F1, intrnl);
            DefineFieldBS("balance_yield", "תשואת איזון", typeof(double), F4, intrnl);

            DefineFieldBS("interest_bs", "ריבית לחישוב", typeof(double), F4, intrnl);

            DefineFieldBS("time_value", "ערך זמן", typeof(double), F2, intrnl);

            DefineFieldBS("std_bs", "סטיית תקן BS", typeof(double), F4, intrnl);
            DefineFieldBS("sighat_bs", "סטיית תקן לחישוב", typeof(double), F4, intrnl);
        }

        private FieldInfo DefineFieldBS(string symbol, string caption, Type dataType, Formatter formatter, bool isInternal)
        {
            return DefineField(symbol, caption, dataType, formatter, isInternal, "bs");
        }

        protected override ParamsList GetParams(string fieldsGroup)
        {
            var g = fieldsGroup;
            // Every other group, including bs, uses the parameters defined without a group in the
            // constructor.
            if (fieldsGroup != "prelude" && fieldsGroup != "margins" && fieldsGroup != "baseasset")
            {
                g = "";
            }
            return base.GetParams(g);
        }

        public override bool IsSuitableForItem(string userId, string fieldsGroup, Item item)
        {
            ItemType itemType = GetItemType(item);
            switch (itemType)
            {
                case ItemType.option:
                case ItemType.future:
                case ItemType.warrant: return true;
            }
            return false;
        }

        public override void OnNotification(string msg)
        {
            // Branch or hierarchy changes drop the option-to-type map, so SearchParityOptItem
            // rebuilds the parity cache on next use.
            if (msg == CoreResult.branchesChangedNotify.ToString() || msg == CoreResult.hierChangedNotify.ToString())
            {
                m_BaseAssetTypes = null;
            }
            if (msg == BsCommodInfoHelper.ReloadDataNotifyMsg)
            {
                LoadCommodsInfo();
            }

            if (msg == CoreResult.dbPrefetchNotify.ToString())
            {
                m_KnownCallPutPairs.Clear();
            }

            base.OnNotification(msg);
        }
        public override XmlElement GetStatus(string userId, XmlDocument doc)
        {
            XmlElement result = base.GetStatus(userId, doc);
            if (result == null)
            {
                // Creates an element named after the provider when the base returns none.
                result = doc.CreateElement(GetName());
            }
            result.SetAttribute("Options", GetOptionsStats());
            return result;
        }
        protected override void OnCalculate(string userId, string fieldsGroup, Item item, string Symbol, Context context, ParamsValues pvalues)
        {
            switch (fieldsGroup)
            {
                case "prelude":
                    CalcPreludeValues(userId, item, Symbol, context, pvalues);
                    break;

                case "baseasset":
                    CalcBaseAssetValues(userId, item, Symbol, context, pvalues);
                    break;

                case "margins":
                    OnCalculateMargins(userId, item, Symbol, context, pvalues);
                    break;

                case "bs":
                    OnBsCalculate(userId, item, Symbol, context, pvalues, fieldsGroup);
                    break;

                // Unknown groups throw instead of being skipped.
                default: throw new AceException("BSCalcProvider.OnCalculate() - unknown field group {0} for field {1}", fieldsGroup, Symbol);
            }
        }

        private void OnBsCalculate(string userId, Item item, string Symbol, Context context, ParamsValues pvalues, string fieldGroup)
        {
            double price = GetFieldDouble(userId, item, m_LastKnown);
            // A zero price is treated as missing, so price-based outputs become NaN instead of
            // using 0.
            if (price == 0)
            {
                price = double.NaN;
            }

            ItemType itemType = GetItemType(item);
            DateTime date_e = GetExperationDate(userId, item);

            double days = (date_e.Date - DateTime.Now.Date).Days; // changes in the first midnight after item's expiration date 
            // Past expiry the days value is NaN; example: expiration in 10 days with
            // AddToExpiration 2 gives 12.
            if (days < 0) days = double.NaN;

            double day_add = GetDoubleParameter(pvalues, "AddToExpiration");
            if (double.IsNaN(day_add))
            {
                day_add = 0;
            }

            days = days + day_add;

            double mult = GetFieldDouble(userId, item, "underlying_mult");
            double stkprice;
            Item baseItem;
            // Without a base asset item, no bs field is written.
            if (!TryGetBaseAssetPrice(userId, item, context, out stkprice, out baseItem))
            {
                return;
            }

            if (itemType == ItemType.warrant)
            {
                CalcWarant(userId, context, item, pvalues, price, days, mult, stkprice, baseItem);
                return;
            }

            // Percent parameters become fractions, so IRate 4 becomes 0.04; warrants take their
            // rate from the linkage instead.
            double interest = GetDoubleParameter(pvalues, "IRate") / 100;
            double baseCurrInterest = GetDoubleParameter(pvalues, "CmdIRate") / 100;

            if (itemType == ItemType.future)
            {
                // Futures ignore underlying_mult and use 1, or 100 for price type code A.
                mult = 1;
                string pricetypecode = GetFieldString(userId, item, "pricetypecode@@k300");
                if (pricetypecode == "A")
                {
                    mult = 100;
                }
                CalcFuture(context, item, pvalues, price, days, mult, stkprice, interest, baseCurrInterest);
            }
            else
            {
                CalcOption(userId, context, item, pvalues, price, days, mult, stkprice, interest, baseCurrInterest);
            }

            SetOutput(context, item, pvalues, "interest_bs", interest);
        }

        private DateTime GetExperationDate(string userId, Item item)
        {
            ItemType itemType = GetItemType(item);
            var date_e_field = new Field("internal_expiration_date_bursa");
            if (itemType == ItemType.warrant)
            {
                date_e_field = new Field("internal_expiration_date_warrant");
            }
            return GetFieldDateTime(userId, item, date_e_field);
        }

        private void CalcFuture(Context context, Item item, ParamsValues pvalues, double price, double days, double mult, double stkprice, double interest, double baseCurrInterest)
        {
            var bscomp = new BSComputations();
            double implied_interest, implied_s;
            double bs_price = bscomp.CalcFuturePrice(price, stkprice, interest, baseCurrInterest, days, mult, out implied_interest, out implied_s); ;
            SetOutput(context, item, pvalues, "bs_price", bs_price);
            // A missing price arrives here as NaN, which is not equal to 0, so the difference and
            // the gap become NaN.
            SetOutput(context, item, pvalues, "bs_price_diff", price != 0 ? price - bs_price : 0);
            double bs_price_gap_pcg = double.NaN;
            try
            {
                bs_price_gap_pcg = price != 0 ? price / bs_price - 1 : 0;
            }
            catch (Exception)
            {
            }
            SetOutput(context, item, pvalues, "bs_price_gap_pcg", bs_price_gap_pcg);
            SetOutput(context, item, pvalues, "implied_interest", implied_interest);
            SetOutput(context, item, pvalues, "implied_underlying", implied_s);
        }

        private void CalcWarant(string userId, Context context, Item item, ParamsValues pvalues, double price, double days, double mult, double stkprice, Item baseItem)
        {
            // A value that is not a string becomes null, which matches no linkage label and gives
            // NaN interest.
            string linkageType = GetFieldValue(userId, item, "internal_linked_asset") as string;
            double interest = GetInterestsByLinkage(pvalues, linkageType);
            double baseCurrInterest = 0;
            double strike = GetFieldDouble(userId, item, m_IndexedStrike);
            double mult2Delta = GetFieldDouble(userId, item, m_BSPreludeDeltaBaseMult);
            // Warrants are always priced as calls, with volatility taken from the base asset's
            // std_90 field rather than from parameters.
            bool isCall = true;
            double sigma = GetFieldDouble(userId, baseItem, "std_90");

            SetOutput(context, item, pvalues, "std_bs", sigma);
            SetOutput(context, item, pvalues, "sighat_bs", sigma);

            var bscomp = new BSComputations();
            bscomp.Init(stkprice, strike, interest, days, baseCurrInterest, mult);
            double delta, omega, gamma, vega, theta, rho;
            double bs_price = bscomp.CalcBSPrice(isCall, sigma, out delta, out omega, out gamma, out vega, out theta, out rho);//get the price and the greeks
            SetOutput(context, item, pvalues, "bs_price", bs_price);
            SetOutput(context, item, pvalues, "bs_price_diff", price != 0 && !double.IsNaN(price) ? price - bs_price : 0);

            double bs_price_gap_pcg = double.NaN;
            try
            {
                bs_price_gap_pcg = price != 0 ? price / bs_price - 1 : 0;
            }
            catch (Exception)
            {
            }

            SetOutput(context, item, pvalues, "bs_price_gap_pcg", bs_price_gap_pcg);
            // Delta is scaled by DeltaBaseMult and gamma by its square; theta is turned into a
            // per-day figure by dividing by 365.
            SetOutput(context, item, pvalues, "delta", delta * mult2Delta);
            SetOutput(context, item, pvalues, "omega", omega);
            SetOutput(context, item, pvalues, "gamma", gamma * mult2Delta * mult2Delta);
            SetOutput(context, item, pvalues, "theta", theta / 365.0);
            SetOutput(context, item, pvalues, "vega", vega);
            SetOutput(context, item, pvalues, "rho", rho);
            double iv = bscomp.CalcImpliedVolatility(isCall, price);
            SetOutput(context, item, pvalues, "iv", iv);
            double imps = bscomp.CalcImpliedStockPrice(isCall, price, sigma);
            SetOutput(context, item, pvalues, "implied_underlying", imps);
            SetOutput(context, item, pvalues, "DaysTillExp", days);

            double Premia = bscomp.CalcWarrantPremia(price);
            double naive_value = bscomp.CalcWarrantNaiveValue(price);
            double balance_yield = bscomp.CalcWarrantBalanceYield(price);
            // Balance yields above 11, or within 0.0001 of 1, are published as NaN.
            if (balance_yield > 11 || Math.Abs(balance_yield - 1) < 0.0001)
            {
                balance_yield = double.NaN;
            }

            SetOutput(context, item, pvalues, "Premia", Premia);
            SetOutput(context, item, pvalues, "naive_value", naive_value);
            SetOutput(context, item, pvalues, "balance_yield", balance_yield);
            SetOutput(context, item, pvalues, "interest_bs", interest);

            // Example: bs_price 5 and naive_value 3 give 2; a negative naive value gives the full
            // 5.
            double time_value = double.IsNaN(bs_price) ? double.NaN : naive_value < 0 ? bs_price : bs_price - naive_value;
            SetOutput(context, item, pvalues, "time_value", time_value);
        }
        private void CalcOption(string userId, Context context, Item item, ParamsValues pvalues, double price, double days, double mult, double stkprice, double interest, double baseCurrInterest)
        {
            double strike = GetFieldDouble(userId, item, m_IndexedStrike);
            double mult2Delta = GetFieldDouble(userId, item, m_BSPreludeDeltaBaseMult);

            //ParityOptPrice
            double ParityOptPrice = GetFieldDouble(userId, item, "ParityOptPrice");
            // A zero parity price counts as missing, which turns off the cp_parity, synthetic and
            // iv_future outputs.
            if (ParityOptPrice == 0)
            {
                ParityOptPrice = double.NaN;
            }

            bool isCall = GetFieldBool(userId, item, "IsCall");

            double sigma = GetDoubleParameter(pvalues, "Sigma") / 100;
            double beta = GetDoubleParameter(pvalues, "beta");
            double skew = GetDoubleParameter(pvalues, "skew");
            // Beta defaults to 1, skew to 0 and volvol to 0 when their parameters are NaN.
            if (double.IsNaN(beta))
            {
                beta = 1;
            }
            if (double.IsNaN(skew))
            {
                skew = 0;
            }
            double volvol = GetDoubleParameter(pvalues, "volvol");
            if (double.IsNaN(volvol))
            {
                volvol = 0;
            }

            // T is in years: 73 days gives 0.2.
            double sighat_bs = SABR(stkprice, strike, days / 365, sigma, volvol, beta, skew);

            SetOutput(context, item, pvalues, "std_bs", sighat_bs);
            SetOutput(context, item, pvalues, "sighat_bs", sighat_bs);

            var bscomp = new BSComputations();
            bscomp.Init(stkprice, strike, interest, days, baseCurrInterest, mult);
            double delta, omega, gamma, vega, theta, rho;
            double bs_price = bscomp.CalcBSPrice(isCall, sighat_bs, out delta, out omega, out gamma, out vega, out theta, out rho);//get the price and the greeks
            SetOutput(context, item, pvalues, "bs_price", bs_price);

            double optionValue = bs_price;
            // Intrinsic value is used only when days ≤ 0; NaN days after expiry fail the test and
            // keep bs_price. Example: a call with strike 100, underlying 110 and mult 1 gives 10,
            // and the put gives 0.
            if (days <= 0)
            {
                optionValue = calc_expired_option_value(isCall, stkprice, strike, mult);
            }
            SetOutput(context, item, pvalues, "option_value", optionValue);

            SetOutput(context, item, pvalues, "bs_price_diff", price != 0 && !double.IsNaN(price) ? price - bs_price : 0);

            double bs_price_gap_pcg = double.NaN;
            try
            {
                bs_price_gap_pcg = price != 0 ? price / bs_price - 1 : 0;
            }
            catch (Exception)
            {
            }

            SetOutput(context, item, pvalues, "bs_price_gap_pcg", bs_price_gap_pcg);
            SetOutput(context, item, pvalues, "delta", delta * mult2Delta);
            // Distance of |delta / mult| from 0.5, since a non-zero DeltaBaseMult cancels out:
            // delta/mult of 0.3 gives 0.2.
            SetOutput(context, item, pvalues, "delta50", Math.Abs(Math.Abs(delta * mult2Delta / (mult * mult2Delta)) - 0.5));
            SetOutput(context, item, pvalues, "omega", omega);
            SetOutput(context, item, pvalues, "gamma", gamma * mult2Delta * mult2Delta);
            SetOutput(context, item, pvalues, "theta", theta / 365.0);
            SetOutput(context, item, pvalues, "vega", vega);
            SetOutput(context, item, pvalues, "rho", rho);
            double iv = bscomp.CalcImpliedVolatility(isCall, price);
            SetOutput(context, item, pvalues, "iv", iv);
            double imps = bscomp.CalcImpliedStockPrice(isCall, price, sighat_bs);
            SetOutput(context, item, pvalues, "implied_underlying", imps);
            SetOutput(context, item, pvalues, "DaysTillExp", days);
            double cp_parity = double.NaN;
            if (!double.IsNaN(ParityOptPrice))
            {
                cp_parity = bscomp.CalcCallPutParity(ParityOptPrice, isCall);
            }
            SetOutput(context, item, pvalues, "cp_parity", cp_parity);

            double flow = double.NaN, impf = double.NaN, imps2 = double.NaN, ri_s = double.NaN, ra_s = double.NaN;

            if (!double.IsNaN(ParityOptPrice))
            {

                // For a put the arguments are swapped so the call price always comes first; only
                // the flow and the implied underlying are kept for puts.
                if (isCall)
                {
                    bscomp.CalcSynthetic(isCall, price, ParityOptPrice, out flow, out impf, out imps2, out ri_s, out ra_s);
                }
                else
                {
                    bscomp.CalcSynthetic(true, ParityOptPrice, price, out flow, out impf, out imps2, out ri_s, out ra_s);
                    impf = double.NaN;
                    ri_s = double.NaN;
                    ra_s = double.NaN;
                }
            }

            SetOutput(context, item, pvalues, "synthetic_future_flow", flow);
            SetOutput(context, item, pvalues, "future_implied_underlying", impf);
            SetOutput(context, item, pvalues, "underlying_synthetic", imps2);
            SetOutput(context, item, pvalues, "synthetic_future_interest", ri_s);
            SetOutput(context, item, pvalues, "synthetic_future_annual_interest", ra_s);

            double iv_future = double.NaN;
            if (!double.IsNaN(ParityOptPrice))
            {
                var bscomp1 = new BSComputations();
                // Recomputes implied volatility using the synthetic underlying instead of the base
                // asset rate.
                bscomp1.Init(imps2, strike, interest, days, baseCurrInterest, mult);
                iv_future = bscomp1.CalcImpliedVolatility(isCall, price);
            }
            SetOutput(context, item, pvalues, "iv_future", iv_future);

            double Premia = bscomp.CalcPremia(isCall, price);
            double naive_value = bscomp.CalcNaiveValue(isCall, price);
            double balance_yield = bscomp.CalcBalanceYield(isCall, price);
            // A balance yield above 10000 voids the balance yield, naive value and premium
            // together.
            if (balance_yield > 10000)
            {
                var errval = double.NaN;
                balance_yield = errval;
                naive_value = errval;
                Premia = errval;
            }
            SetOutput(context, item, pvalues, "Premia", Premia);
            SetOutput(context, item, pvalues, "naive_value", naive_value);
            SetOutput(context, item, pvalues, "balance_yield", balance_yield);
        }

        /// <summary>
        /// Hagan SABR approximation of the Black–Scholes volatility for forward fwd, strike K and T
        /// years; HaganOriginal picks the original form over the modified one and defaults to the
        /// original.
        /// </summary>
        double SABR(double fwd, double K, double T, double sigma0, double volvol, double beta, double skew, bool HaganOriginal = true)
        {
            if (!NssManager.IsValidSABRParams(sigma0, volvol, beta, skew))
            {
                // Parameter sets that fail validation fall back to the flat input volatility.
                return sigma0;
            }

            double alpha = sigma0;
            double rho = skew;
            double v = volvol;
            double fbeta = beta;

            double f = fwd;
            double logfk = Math.Log(f / K);
            double pfk_mult;
            double bs_sigma_orig;
            double bs_sigma_mod;
            double z;
            // Near the money (|ln(f/K)| ≤ 0.0001) the result is alpha × K^(beta−1); with beta 1
            // this is alpha itself.
            if (Math.Abs(logfk) <= 0.0001)
            { //atm 
                bs_sigma_orig = bs_sigma_mod = alpha * Math.Pow(K, fbeta - 1.0); //from hagan
            }
            else
            {

                // Near-zero volvol uses the closed form without the z/x(z) ratio.
                if (Math.Abs(v) <= 0.001)
                { // sigma=vol0 case
                    bs_sigma_orig = bs_sigma_mod = logfk * alpha * (1 - fbeta) / (Math.Pow(f, 1 - fbeta) - Math.Pow(K, 1 - fbeta));
                }
                else
                {
                    if (fbeta == 1)
                    { //beta=1 case
                        double z0 = v * logfk / alpha;
                        double x0 = Math.Sqrt(1.0 - 2.0 * rho * z0 + z0 * z0);
                        bs_sigma_orig = bs_sigma_mod = v * logfk / Math.Log((x0 + z0 - rho) / (1.0 - rho)); //hagan and mod hagan
                    }
                    else
                    {//assume zHaganPoly==1
                        double z0 = v * (Math.Pow(f, 1.0 - fbeta) - Math.Pow(K, 1.0 - fbeta)) / alpha / (1 - fbeta);
                        z = v * (f - K) / alpha / Math.Pow(f * K, fbeta / 2);
                        double x0 = Math.Sqrt(1.0 - 2.0 * rho * z + z * z);
                        bs_sigma_orig = v * logfk * z / z0 / Math.Log((x0 + z - rho) / (1.0 - rho)); //hagan
                        bs_sigma_mod = v * logfk / Math.Log((x0 + z0 - rho) / (1.0 - rho)); //mod hagan
                    }
                }
            }

            // Time correction factor applied to either form; with beta 1 and volvol 0 every term
            // is 0, so the at-the-money result is exactly sigma0.
            pfk_mult = (fbeta - 1) * (fbeta - 1) * alpha * alpha / 24.0 / Math.Pow(f * K, 1.0 - fbeta) + rho * v * alpha * fbeta / 4.0 / Math.Pow(f * K, (1.0 - fbeta) / 2.0) + (2.0 - 3.0 * rho * rho) * v * v / 24.0;

            if (HaganOriginal)
            {
                return bs_sigma_orig * (1.0 + pfk_mult * T);
            }
            return bs_sigma_mod * (1.0 + pfk_mult * T);
        }

        private double calc_expired_option_value(bool is_call, double stkprice, double strike, double mult)
        {
            double optionValue = (strike - stkprice) * mult;
            if (is_call)
            {
                optionValue = (stkprice - strike) * mult;
            }
            // The payoff is floored at 0 after scaling by mult.
            if (optionValue < 0)
            {
                optionValue = 0;
            }
            return optionValue;
        }

        private double GetInterestsByLinkage(ParamsValues pvalues, string linkageType)
        {
            // A null linkage matches no case, not even the empty-string one, and returns NaN, as
            // does any unlisted label.
            switch (linkageType)
            {
                case @"לא צמוד":
                case @"nominal":
                case @"כלום":
                case @"": return GetDoubleParameter(pvalues, "IRate") / 100;
                case @"מדד":
                case @"בנקים": return GetDoubleParameter(pvalues, "IndexedIRate") / 100;
                case @"דולר": return GetDoubleParameter(pvalues, "UsdIRate") / 100;
                case @"יורו": return GetDoubleParameter(pvalues, "EuroIRate") / 100;
            }
            return double.NaN;
        }

        private double CalcSigmaHat(double sigma, double skewLeft, double skewRight, double shift, double strike, double stockPrice)
        {
            if (stockPrice == 0)
            {
                return double.NaN;
            }
            // Example: sigma 0.2, stock 100, shift 0 and strike 110 with skewLeft 0.5 give 0.5 ×
            // 0.01 + 0.2 = 0.205; strikes below F use skewRight.
            double F = stockPrice + shift;
            var skew = strike >= F ? skewLeft : skewRight;
            return skew * Math.Pow((strike - F) / F, 2) + sigma;
        }

        private bool TryGetBaseAssetPrice(string userId, Item item, Context context, out double price, out Item BaseAssetItem)
        {
            price = double.NaN;
            // Reads the baseasset group's outputs through the context, and returns true even when
            // the rate is NaN.
            BaseAssetItem = base.GetFieldItem(userId, item, "commodity", context);
            if (BaseAssetItem == null)
            {
                return false;
            }
            price = GetFieldDouble(userId, item, "commodity_rate", context);
            return true;
        }
    }
}
