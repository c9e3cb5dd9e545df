/*
 * Computes value outputs for the holding that the user's account has in the current Context:
 * current, morning and simulated value, plus the par amount including simulations. Prices come
 * from last_known and base. The multiplier is 0.01 only for the listed item types when
 * exchangecode is TASE or TAFE, and 1 in every other case. Nothing is written when the Context,
 * the account or the holding is missing.
 */
using System;
using Lanralin.Core;
using Lanralin.Core.Calculator;

namespace Solvelin.Ace.AccountProvider
{    
    [AutoCreateCalculatorAttribute(false)]
    public class XmlAccountCalculator : BaseCalculatorWithContext
    {
        Field m_KnownField;

        public override bool IsSuitableForItem(Item item)
        {
            return (item != null);
        }

        protected override void OnCalculate(string userId, Item item)
        {
            if (Context == null) return;

            var account = CalcsProvider.CoreServ.GetAccount(userId, Context);
            if (account == null) return;

            // The last_known Field is created once and reused, while the base and exchangecode
            // fields are built on every call.
            if (m_KnownField == null)
            {
                m_KnownField = new Field("last_known");
            }
            var lastKnownRate = GetFieldDoubleNan0(m_KnownField);

            var mult = 1d;
            var itemType = GetItemType(item);
            if (itemType == ItemType.Stock || 
                itemType == ItemType.Index || 
                itemType == ItemType.Bond || 
                itemType == ItemType.Fund || 
                itemType == ItemType.GemelFund ||
                itemType == ItemType.BizFund ||
                itemType == ItemType.ETF ||
                itemType == ItemType.Warrant)
            {
                mult = 0.01;
            }
            var exch = GetFieldString(new Field("exchangecode"));
            // This check runs after the type check and overrides it, so a stock on another
            // exchange gets mult 1. Example: 1000 units at a last price of 250 on TASE give a
            // current value of 2500.
            if (exch != "TASE" && exch != "TAFE")
            {
                mult = 1;
            }
            var baseRate = GetFieldDoubleNan0(new Field("base"));

            // The holding is fetched again for each output, so every output makes its own
            // GetItemHoldings call.
            if (account.GetItemHoldings(userId, item) != null)
            {
                var currVal = account.GetItemHoldings(userId, item).CurrentParVal * lastKnownRate * mult;
                SetOutput("CurrentValue", currVal);
                SetOutput("MorningValue", account.GetItemHoldings(userId, item).MorningParVal * baseRate * mult);
                SetOutput("SimValue", account.GetItemHoldings(userId, item).SimParVal * lastKnownRate * mult);
                SetOutput("CurrentParValWithSimulations", account.GetItemHoldings(userId, item).CurrentParVal + account.GetItemHoldings(userId, item).SimParVal);
                SetOutput("CurrentValueWithSimulations", (account.GetItemHoldings(userId, item).CurrentParVal + account.GetItemHoldings(userId, item).SimParVal) * lastKnownRate * mult);
            }
        }

        /// <summary>
        /// Defines the five outputs as doubles with display captions, under the same group caption
        /// that TorenCalculator uses.
        /// </summary>
        public XmlAccountCalculator()
            : base("שדות תיק", "", "")
        {
            DefineField("CurrentValue", "שווי נוכחי", typeof(Double));
            DefineField("MorningValue", "שווי בוקר", typeof(Double));
            DefineField("SimValue", "שווי סימולציות", typeof(Double));
            DefineField("CurrentParValWithSimulations", "כמות אחזקות \n כולל סימולציות", typeof(Double));
            DefineField("CurrentValueWithSimulations", "שווי נוכחי \n כולל סימולציות", typeof(Double));
        }
    }
}
