/*
 * Computes the current and morning market value of an account's holding in an item. The BuyAmount
 * field is read through the core server and serves only as a gate: a missing, unparsable, zero or
 * NaN amount produces no outputs. The price comes from last_known, and the amount is scaled by
 * 0.01 for bond-like types whose trade_place starts with a fixed Hebrew prefix. Both values come
 * from the account's holding for the item.
 */
using Lanralin.Core;
using Lanralin.Core.Calculator;
using System;

namespace Solvelin.Ace.AccountProvider
{

    /// <summary>
    /// This calculator is a calculator which supplies calculated fields for the specific fields in the account in one call, and should not be auto-created
    /// </summary>
    [AutoCreateCalculator(false)]
    public class PelicanCalculator : Lanralin.Core.Calculator.BaseCalculatorWithContext
    {
        /// <summary>
        /// Field objects are created on the first calculation and reused afterwards.
        /// </summary>
        private Field m_KnownField;
        private Field m_TradePlaceField;
        private Field m_BuyAmountField;

        #region Constructor

        /// <summary>
        /// Our constructor
        /// </summary>
        public PelicanCalculator()
            : base("שדות תיק", "", "")
        {
            DefineField("CurrentValue", "שווי נוכחי", typeof(double), null);
            DefineField("MorningValue", "שווי בוקר", typeof(double), null);
        }

        #endregion

        #region Public properties and methods

        /// <summary>
        /// Suitable for any item
        /// </summary>
        /// <param name="item">Item being checked</param>
        /// <returns>True when an item is given</returns>
        public override bool IsSuitableForItem(Item item)
        {
            return item != null;
        }

        /// <summary>
        /// Calculate the current and morning values of the holding
        /// </summary>
        protected override void OnCalculate(string userId, Item item)
        {
            if (Context == null)
                return;

            // Validate account
            IAceAccount a = CalcsProvider.CoreServ.GetAccount(userId, Context);
            if (a == null)
                return;

            if (m_BuyAmountField == null)
                m_BuyAmountField = new Field("BuyAmount");

            object res = CalcsProvider.CoreServ.GetData(userId, item, m_BuyAmountField, Context);
            if (res == null || res is CoreError)
                return;

            double buyAmount;
            // Parsing the text form accepts any boxed numeric type the core returns.
            if (!double.TryParse(res.ToString(), out buyAmount))
                return;

            if (buyAmount == 0 || double.IsNaN(buyAmount))
            {
                return;
            }

            // Get price
            if (m_KnownField == null)
                m_KnownField = new Field("last_known");
            double price = GetFieldDoubleNan0(m_KnownField);
            // A price that is NaN or below 1e-9 counts as missing: CurrentValue becomes NaN, and
            // MorningValue is left unset.
            if (double.IsNaN(price) || price < 0.000000001)
            {
                SetOutput("CurrentValue", Double.NaN);
                return;
            }

            // Calculate current price
            double factor = 1;

            // Example: par 1000, price 105 on a bond traded at the matching place gives 1000 × 105
            // × 0.01 = 1050.
            switch(GetItemType(item))
            {
                case ItemType.PrivateBond:
                case ItemType.PublicBond:
                case ItemType.PrivateWarrant:
                case ItemType.PublicWarrant:
                case ItemType.ConvertibleBond:
                case ItemType.Bond:
                case ItemType.TreasuryBill:
                    factor = 0.01;
                    break;
            }

            if (m_TradePlaceField == null)
                m_TradePlaceField = new Field("trade_place");
            string t = GetFieldString(m_TradePlaceField);
            // Any other trade place resets the factor to 1, even for bond types.
            if (!t.StartsWith("תל אביב"))
                factor = 1;

            double basePrice = GetFieldDoubleNan0(new Field("base"));

            if (a.GetItemHoldings(userId, item) != null)
            {
                // CurrentParVal is multiplied by the last known price and MorningParVal by the
                // base price, each with the same factor.
                double value = a.GetItemHoldings(userId, item).CurrentParVal*price*factor;
                SetOutput("CurrentValue", value);
                SetOutput("MorningValue", a.GetItemHoldings(userId, item).MorningParVal*basePrice*factor);
            }
        }

        #endregion
    }
}
