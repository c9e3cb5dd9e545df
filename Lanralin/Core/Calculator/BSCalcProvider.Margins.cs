/*
 * Computes the margin scenario grid for options and futures and publishes the largest value with
 * its scenario number. The grid has 42 Black–Scholes revaluations under shifted underlying prices
 * and volatilities, two stress scenarios (43 and 44) scaled by per-item multipliers, and a
 * current-value scenario 45. InitMarginsCalc fills the fixed list of underlying shifts once, at
 * construction. OnCalculateMargins pairs each shift with the two volatility shifts in
 * m_SigmaChange and passes every pair to CalcScenario. Inputs come from the baseasset outputs, the
 * prelude's adjusted strike and 43/44 multipliers, and the Sigma, IRate, CmdIRate, IdxAmp and
 * SigAmp parameters.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;

using Lanralin.Core;
using Lanralin.FinMath.BScalc;

namespace Lanralin.Core.Calculator
{
    public partial class BSCalcProvider //margins
    {
        private readonly ParamsList EmptyParamsList = new ParamsList();
        /// <summary>
        /// Underlying shifts in units of IdxAmp percent: 0, then ±0.1 up to ±1, which makes 21
        /// values.
        /// </summary>
        readonly List<double> m_BaseChanges = new List<double>();
        /// <summary>
        /// Each base shift is paired with volatility up and down, giving 21 × 2 = 42 scenarios;
        /// these must fit inside the Margin1..Margin45 fields defined in InitMarginsFields.
        /// </summary>
        readonly double[] m_SigmaChange = new double[] { 1, -1 };

        private readonly Field m_LastKnown = new Field("last_known");
        private readonly Field m_Volume = new Field("volume");

        /// <summary>
        /// Parity-search cache filled by MakeOptionsCache; it also serves as the lock for that
        /// cache.
        /// </summary>
        Dictionary<string, List<string>> m_Options = new Dictionary<string, List<string>>();//commodity type : option symbols
        Dictionary<string, int> m_OptionIndex = new Dictionary<string, int>();//option symbol : index in its list


        private void InitMarginsCalc()
        {
            InitMarginsParams();
            m_BaseChanges.Add(0);
            // Adding 0.1 ten times gives a sum just under 1, so the tenth step still passes the
            // bound and the loop adds ten ± pairs.
            for (double i = 0.1; i <= 1; i += 0.1)
            {
                m_BaseChanges.Add(i);
                m_BaseChanges.Add(-i);
            }
        }

        //used to be margins calculator fields
        private void InitMarginsFields()
        {
            Formatter F0 = new Formatter("#");
            string cgroup = "margins";
            // 45 outputs: the 42 grid scenarios plus scenarios 43, 44 and 45.
            for (int i = 1; i < 46; i++)
            {
                string symbol = string.Format("Margin{0}", i);
                string caption = string.Format("{0} {1}", "תרחיש", i);
                DefineDoubleField(symbol, caption, F0, false, cgroup);
            }

            DefineDoubleField("margin_max", "ערך תרחיש מקסימלי", F0, false, cgroup);
            DefineField("margin_max_idx", "אינדקס תרחיש מקסימלי", typeof(int), F0, false, cgroup);
        }

        private void InitMarginsParams()
        {
            string cgroup = "margins";
            DefineParam("Sigma", cgroup);
            DefineParam("IRate", cgroup);//for BS
            DefineParam("CmdIRate", cgroup);//for BS
            DefineParam("IdxAmp", cgroup);
            DefineParam("SigAmp", cgroup);
        }

        private void OnCalculateMargins(string userId, Item item, string Symbol, Context context, ParamsValues pvalues)
        {
            ItemType itemType = GetItemType(item);
            bool isFuture = itemType == ItemType.future;
            double mult = GetFieldDouble(userId, item, "underlying_mult");
            bool iscall = GetFieldBool(userId, item, "IsCall");

            double stkprice;
            Item baseItem;
            // Without a resolved base asset, no margin field is written.
            if (!TryGetBaseAssetPrice(userId, item, context, out stkprice, out baseItem))
            {
                return;
            }
            double price = GetFieldDouble(userId, item, m_LastKnown);
            double volume = GetFieldDouble(userId, item, m_Volume);

            double deltaBaseMult;
            double strike0 = double.NaN;
            // For futures, CalcScenario prices call minus put at strike0, which is the traded
            // price when known and the underlying rate otherwise.
            if (isFuture)
            {
                deltaBaseMult = 1;
                if (price == 0 || double.IsNaN(price))
                {
                    strike0 = stkprice;
                }
                else//future and the price is defined
                {
                    strike0 = price;
                    string ptCode = GetFieldString(userId, item, "pricetypecode@@k300");
                    // Prices with price type code A are multiplied by m_OtherDeltaBaseMult before
                    // they are used as strike0.
                    if (ptCode == "A")
                    {
                        strike0 *= m_OtherDeltaBaseMult;
                    }
                }
            }
            else
            {
                // For options, this variable holds the adjusted exercise price from the prelude,
                // which CalcScenario receives as its strike argument.
                deltaBaseMult = GetFieldDouble(userId, item, m_IndexedStrike);//strike
            }

            DateTime date_e = GetExperationDate(userId, item);
            double lastdays = (date_e.Date - DateTime.Now.Date).Days;
            // Percent parameters become fractions: Sigma 20 becomes 0.2.
            double sigma = GetDoubleParameter(pvalues, "Sigma") / 100;
            double interest = GetDoubleParameter(pvalues, "IRate") / 100;
            double baseCurrInterest = GetDoubleParameter(pvalues, "CmdIRate") / 100;
            double idxamp = GetDoubleParameter(pvalues, "IdxAmp");
            double sigamp = GetDoubleParameter(pvalues, "SigAmp");
            int idx1 = 0;
            // Because the maximum starts at zero, negative scenarios never win; if every value is
            // ≤ 0, margin_max is 0 and margin_max_idx is 0.
            double maxMargin = 0;
            int midx = 0;

            foreach (var change in m_BaseChanges)
            {
                foreach (var schange in m_SigmaChange)
                {
                    double marginvalue = CalcScenario(change, schange, sigamp, idxamp, deltaBaseMult, lastdays, stkprice, mult, iscall, sigma, interest, baseCurrInterest, isFuture, strike0);
                    // The pre-increment numbers scenarios from 1 in loop order: Margin1 is no base
                    // shift with volatility up, and Margin2 is the same with volatility down.
                    string symbol = string.Format("Margin{0}", ++idx1);
                    SetOutput(context, item, pvalues, symbol, marginvalue);
                    if (marginvalue > maxMargin)
                    {
                        maxMargin = marginvalue;
                        midx = idx1;
                    }
                }
            }

            double mult43 = GetFieldDouble(userId, item, "Scenario43Mult");
            // Scenario 43 moves the underlying up by 2 × IdxAmp percent at doubled sigma with no
            // SigAmp shift, then scales by the prelude's Scenario43Mult; scenario 44 makes the
            // same move downward.
            double margin43 = mult43 * CalcScenario(2, 0, sigamp, idxamp, deltaBaseMult, lastdays, stkprice, mult, iscall, 2 * sigma, interest, baseCurrInterest, isFuture, strike0);
            SetOutput(context, item, pvalues, "Margin43", margin43);

            double mult44 = GetFieldDouble(userId, item, "Scenario44Mult");
            double margin44 = mult44 * CalcScenario(-2, 0, sigamp, idxamp, deltaBaseMult, lastdays, stkprice, mult, iscall, 2 * sigma, interest, baseCurrInterest, isFuture, strike0);

            SetOutput(context, item, pvalues, "Margin44", margin44);

            double scenario45 = CalcScenario45(price, volume, isFuture, mult, iscall, deltaBaseMult, strike0, lastdays, stkprice, sigma, interest, baseCurrInterest);
 
            SetOutput(context, item, pvalues, "Margin45", scenario45);

            // Strict comparisons keep the earlier index on ties, so a grid scenario equal to 43,
            // 44 or 45 keeps its own number.
            if (margin43 > maxMargin)
            {
                maxMargin = margin43;
                midx = 43;
            }
            if (margin44 > maxMargin)
            {
                maxMargin = margin44;
                midx = 44;
            }
            if (scenario45 > maxMargin)
            {
                maxMargin = scenario45;
                midx = 45;
            }

            SetOutput(context, item, pvalues, "margin_max", maxMargin);
            SetOutput(context, item, pvalues, "margin_max_idx", midx);
        }

        private double CalcScenario(double baseChange, double sigmaChange, double sigamp, double idxamp, double strike, double days, double stkprice, double mult, bool iscall, double sigma, double interest, double baseCurrInterest, bool isFuture, double strike0)
        {
            // Example: stkprice 1000, baseChange 0.3 and idxamp 10 give 1000 + 1000 × 0.3 × 10 /
            // 100 = 1030; sigma 0.2 with sigmaChange −1 and sigamp 5 gives 0.15.
            double stkprice1 = stkprice + stkprice * baseChange * idxamp / 100;
            double sigma1 = sigma + sigmaChange * sigamp / 100;

            var bscomp = new BSComputations();
            if (isFuture)
            {
                bscomp.Init(stkprice1, strike0, interest, days, baseCurrInterest, mult);
                var bs_price_call = bscomp.CalcBSPrice(true, sigma1);
                var bs_price_put = bscomp.CalcBSPrice(false, sigma1);
                return bs_price_call - bs_price_put;
            }

            bscomp.Init(stkprice1, strike, interest, days, baseCurrInterest, mult);
            return bscomp.CalcBSPrice(iscall, sigma1);
        }
        private double CalcScenario45(double price, double volume, bool isFuture, double mult, bool iscall, double strike, double strike0, double days, double stkprice, double sigma, double interest, double baseCurrInterest)
        {
            // Futures always use the model call-minus-put at the current underlying; the traded
            // price enters only through strike0.
            if (isFuture)
            {
                var bscomp = new BSComputations();
                bscomp.Init(stkprice, strike0, interest, days, baseCurrInterest, mult);
                var bs_price_call = bscomp.CalcBSPrice(true, sigma);
                var bs_price_put = bscomp.CalcBSPrice(false, sigma);
                return bs_price_call - bs_price_put;
            }

            // Options with a positive traded price use that price directly; otherwise they use the
            // model price at current inputs.
            if (!double.IsNaN(price) && price > 0)
                return price;

            var bscomp_o = new BSComputations();
            bscomp_o.Init(stkprice, strike, interest, days, baseCurrInterest, mult);
            return bscomp_o.CalcBSPrice(iscall, sigma);
        }
    }
}
