/*
 * Computes per-item portfolio outputs for the holding that the user's account has in the current
 * Context. It combines the item's last_known, base, currency_last and currency_base fields with a
 * rate multiplier taken from TorenAccountManager. CalcProfit first works out current, morning,
 * cost, total and daily figures in the item's own currency, and OnCalculate then scales some of
 * them by the currency rate. Profit outputs are written only when the holding is a TorenHolding,
 * while the simulation outputs are written for any non-null holding. Nothing is written when the
 * Context, the item, its Symbol or the account is missing.
 */
using System;
using Lanralin.Core;
using Lanralin.Core.Calculator;
using Lanralin;

namespace Solvelin.Ace.AccountProvider
{    
    [AutoCreateCalculatorAttribute(false)]
    class TorenCalculator : BaseCalculatorWithContext
    {
        Field m_KnownField;
        Field m_TradePlaceField;
        /// <summary>
        /// Supplied by the constructor; OnCalculate asks it for the multiplier of each symbol.
        /// </summary>
        TorenAccountManager m_Manager;

        public override bool IsSuitableForItem(Item item)
        {
            return (item != null);
        }

        protected override void OnCalculate(string userId, Item item)
        {
            if (Context == null) return;

            if (item == null || item.Symbol == null) return;

            var account = CalcsProvider.CoreServ.GetAccount(userId, Context);
            if (account == null) return;

            // The last_known and trade_place Field objects are created on first use and reused on
            // later calls. The other fields are built anew on each call.
            if (m_KnownField == null)
            {
                m_KnownField = new Field("last_known");
            }
            var lastKnownRate = GetFieldDoubleNan0(m_KnownField);
            var mult = m_Manager.GetRateMult(item.Symbol);
            if (m_TradePlaceField == null)
            {
                m_TradePlaceField = new Field("trade_place");
            }
            string tradePlace = GetFieldString(m_TradePlaceField);
            // An empty trade place keeps the manager's multiplier. A non-empty one that does not
            // start with the literal prefix forces mult to 1.
            if (String.IsNullOrEmpty(tradePlace) == false)
            {
                if (tradePlace.StartsWith("תל אביב") == false)
                {
                    mult = 1;
                }
            }

            double baseRate = GetFieldDoubleNan0(new Field("base"));

            // A missing currency rate counts as 1, so converted values equal the original-currency
            // ones; for example, a currVal of 2000 stays 2000.
            double currRate = GetFieldDouble(new Field("currency_last"));
            if (double.IsNaN(currRate)) currRate = 1;

            double currBase = GetFieldDouble(new Field("currency_base"));
            if (double.IsNaN(currBase)) currBase = 1;

            var ah = account.GetItemHoldings(userId, item);

            var th = ah as TorenHolding;
            if (th != null)
            {
                double currVal, currMornVal, currAvgVal, dailyVal, profVal;

                CalcProfit(lastKnownRate, baseRate, mult, currRate, th,
                    out profVal, out dailyVal, out currVal, out currMornVal, out currAvgVal);

                SetOutput("CurrentValueOrigCurr", currVal);
                SetOutput("MorningValueOrigCurr", currMornVal);
                double curValOrigCurr = currVal - currAvgVal;
                if (double.IsNaN(currVal))
                {
                    curValOrigCurr = double.NaN;
                }
                SetOutput("TotalProfitOrigCurr", curValOrigCurr);

                SetOutput("CurrentValue", currVal * currRate);
                // The morning value is scaled by currency_base, whereas the current value uses
                // currency_last.
                SetOutput("MorningValue", currMornVal * currBase);

                SetOutput("TotalProfit", profVal);
                // The percentage is measured against the cost basis, as the total profit is; a
                // near-zero cost would blow up the ratio, so it is reported as 0. Example: current
                // 110 and cost 100 give 0.1.
                if (Math.Abs(currAvgVal) < 0.00000001)
                {
                    SetOutput("TotalProfitPcg", 0d);
                }
                else
                {
                    SetOutput("TotalProfitPcg", currVal / currAvgVal - 1);
                }
                SetOutput("DailyValueChangeOrigCurr", dailyVal);
                SetOutput("DailyValueChange", dailyVal * currRate);
            }
            if (ah != null)
            {
                // Simulation outputs use the same chain of price, multiplier and currency rate;
                // for example, 10 simulated units at 200 with mult 0.01 and a currency rate of 3.5
                // give 70.
                SetOutput("SimValue", ah.SimParVal * lastKnownRate * mult * currRate);
                SetOutput("CurrentParValWithSimulations", ah.CurrentParVal + ah.SimParVal);
                SetOutput("CurrentValueWithSimulations", (ah.CurrentParVal + ah.SimParVal) * lastKnownRate * mult * currRate);
            }
        }

        /// <summary>
        /// mornHold combines th.H with th.A, and avgHold adds th.R to that. The cost basis is
        /// avgHold.ParVal times avgHold.AvgRate. Example: 1000 units at a last price of 200 with
        /// mult 0.01 give currVal 2000, and a cost of 1500 with currRate 1 gives a profit of 500,
        /// rounded to two decimals.
        /// </summary>
        void CalcProfit(double lastKnownRate, double baseRate, double mult, double currRate, TorenHolding th, 
            out double profit, out double dprofit,
            out double currVal, out double mornVal, out double avgVal)
        {
            var mornHold = TorenHolding.CombineLedgers(th.H, th.A);
            var avgHold = TorenHolding.CombineLedgers(mornHold, th.R);

            // A missing or near-zero last price makes currVal NaN, and the total profit then
            // becomes NaN as well.
            if (Double.IsNaN(lastKnownRate) || lastKnownRate < 1e-7)
                currVal = Double.NaN;
            else
                currVal = th.CurrentParVal * lastKnownRate * mult;
            
            mornVal = mornHold.ParVal * baseRate * mult;
            avgVal = avgHold.ParVal * avgHold.AvgRate;//not dependent on mult - as in Toren's manager

            if (Double.IsNaN(currVal))
                profit = Double.NaN;
            else
                profit = Math.Round((currVal - avgVal) * currRate, 2);

            //
            // DP = last * curr - mamm ... = (last - base) * curr +(remain * last) - (remain * rem_avg)
            //
            if (th.CurrentParVal == 0)
            {
                dprofit = 0;
            }
            else
            {
                // When the current and morning positions have opposite signs, the daily profit is
                // reported as 0 and the method returns early.
                if ((th.CurrentParVal > 0 && mornHold.ParVal < 0) ||
                    (th.CurrentParVal < 0 && mornHold.ParVal > 0))
                {
                    dprofit = 0;
                    return;
                }

                double dp;
                // If the morning and th.R positions share a sign, the morning position is priced
                // from base to last, and th.R from its average rate, divided by mult, to last.
                // Otherwise the whole current position is priced from base. Example: morning 100,
                // base 50, last 52, mult 1, and th.R at 10 units averaging 51 give 200 + 10 = 210.
                if ((mornHold.ParVal >= 0 && th.R.ParVal >= 0) || (mornHold.ParVal <= 0 && th.R.ParVal <= 0))
                {
                    dp = mornHold.ParVal * (lastKnownRate - baseRate) * mult;
                    var drp = th.R.ParVal * (lastKnownRate - th.R.AvgRate / mult) * mult;
                    dprofit = dp + drp;
                }
                else
                {
                    dp = th.CurrentParVal * (lastKnownRate - baseRate) * mult;
                    dprofit = dp;
                }
            }
        }

        /// <summary>
        /// Registers each output name with a display caption and the double type, under the group
        /// caption passed to the base class.
        /// </summary>
        public TorenCalculator(TorenAccountManager manager)
            : base("שדות תיק", "", "")
        {
            m_Manager = manager;
            DefineField("CurrentValue", "שווי נוכחי", typeof(double));
            DefineField("MorningValue", "שווי בוקר", typeof(double));
            DefineField("SimValue", "שווי סימולציות", typeof(double));
            DefineField("CurrentParValWithSimulations", "כמות אחזקות \n כולל סימולציות", typeof(double));
            DefineField("CurrentValueWithSimulations", "שווי נוכחי \n כולל סימולציות", typeof(double));
            DefineField("DailyValueChange", "רווח יומי לנייר", typeof(double));
            DefineField("TotalProfit", "רווח לנייר", typeof(double));
            DefineField("SimPrincipal", "עלות סימולציה", typeof(double));
            DefineField("TotalProfitPcg", "רווח לנייר באחוזים", typeof(double));
            DefineField("CurrentValueOrigCurr", "שווי נוכחי במטבע מקורי", typeof(double));
            DefineField("MorningValueOrigCurr", "שווי בוקר במטבע מקורי", typeof(double));
            DefineField("DailyValueChangeOrigCurr", "רווח יומי לנייר במטבע מקורי", typeof(double));
            DefineField("TotalProfitOrigCurr", "רווח לנייר במטבע מקורי", typeof(double));
        }
    }
}
