/*
 * Computes value fields for one item in the account named by the calculator's context. It reads
 * the item's last known rate and its base (morning) rate, scales them for some item types, and
 * combines them with the par values, bank value and average buy rate of the account's holding for
 * that item. The results are published through SetOutput under the seven names defined in the
 * constructor. Nothing is produced when there is no context, no account or no holding for the
 * item.
 */
namespace Solvelin.Ace.AccountProvider
{
    using System;

    using Lanralin.Core;
    using Lanralin.Core.Calculator;

    [AutoCreateCalculator(false)]
    class PozisiaCalculator : BaseCalculatorWithContext
    {
        /// <summary>
        /// Both fields are created on the first calculation that needs them and reused after that.
        /// </summary>
        Field m_KnownField = null;
        Field m_TradePlaceField = null;

        public override bool IsSuitableForItem(Item item)
        {
            return (item != null);
        } //IsSuitableForItem ///

        protected override void OnCalculate(string userId, Item item)
        {
            if (this.Context == null)
                return;

            IAceAccount account = this.CalcsProvider.CoreServ.GetAccount(userId, this.Context);
            if (account == null)
                return;

            if (m_KnownField == null)
            {
                m_KnownField = new Field(@"last_known");
            }
            
            // 05-04-15 we use known instead of cont to calculate with the last know even when the security is in simulation mode
            double rate = GetFieldDoubleNan0(m_KnownField);
            
            // The multiplier stays 1.0 unless the item is a Corp, Gov, ETF, Index or CDS item
            // whose trade place starts with the fixed prefix. In that case it is 0.01. For
            // example, a par value of 1000 at rate 105 gives 1000 * 105 * 0.01 = 1050.
            double mult = 1.0;


            // 201041 if the item is T&less then convert to 
            ItemType type = this.GetItemType(item);

            if (type == ItemType.Corp || type == ItemType.Gov || type == ItemType.ETF || type == ItemType.Index || type == ItemType.CDS)
            {
                mult = 0.01;

                if (m_TradePlaceField == null)
                {
                    m_TradePlaceField = new Field(@"trade_place");
                }

                string tradePlace = this.GetFieldString(this.m_TradePlaceField);
                if (!tradePlace.StartsWith(@"תל אביב"))
                {
                    mult = 1.0;
                }
            }

            // The base rate is used for the morning value only. Every other value uses the last
            // known rate.
            double morningRate = this.GetFieldDoubleNan0(new Field(@"base"));

            // An item without a holding in the account gets no outputs from this run.
            if (account.GetItemHoldings(userId, item) != null)
            {
                // Items whose symbol starts with L51 also add the holding's BankValue on top of
                // par value times rate. The morning value does the same.
                double cv = account.GetItemHoldings(userId, item).CurrentParVal * rate * mult
                    // עבור מק"מ בנקאיות חישוב השווי מתבצע באמצעות יתרת - BANK_VALUE.
                     + (item.Symbol.StartsWith("L51") ? account.GetItemHoldings(userId, item).BankValue : 0.0);

                this.SetOutput(@"CurrentValue", cv);
                this.SetOutput(@"MorningValue", account.GetItemHoldings(userId, item).MorningParVal * morningRate * mult + (item.Symbol.StartsWith("L51") ? account.GetItemHoldings(userId, item).BankValue : 0.0));

                this.SetOutput(@"SimValue", account.GetItemHoldings(userId, item).SimParVal * rate * mult);
                this.SetOutput(@"CurrentParValWithSimulations", account.GetItemHoldings(userId, item).CurrentParVal + account.GetItemHoldings(userId, item).SimParVal);
                this.SetOutput(@"CurrentValueWithSimulations", (account.GetItemHoldings(userId, item).CurrentParVal + account.GetItemHoldings(userId, item).SimParVal) * rate * mult);

                // Both terms include the same L51 BankValue, so it cancels out. The change is mult
                // * (CurrentParVal * rate - MorningParVal * morningRate).
                this.SetOutput(@"DailyValueChange", cv - (account.GetItemHoldings(userId, item).MorningParVal * morningRate * mult + (item.Symbol.StartsWith("L51") ? account.GetItemHoldings(userId, item).BankValue : 0.0)));
                // Profit compares the current value with cost at the average buy rate. There is no
                // L51 term on the cost side, so BankValue remains in the profit for those items.
                this.SetOutput(@"TotalProfit", cv - account.GetItemHoldings(userId, item).CurrentParVal * account.GetItemHoldings(userId, item).AvgBuyRate * mult);
            }
        } //OnCalculate ///

        /// <summary>
        /// The seven names defined here are the same keys that OnCalculate writes with SetOutput.
        /// </summary>
        public PozisiaCalculator()
            : base(@"שדות תיק", @"", @"")
        {
            this.DefineField(@"CurrentValue", @"שווי נוכחי", typeof(double));
            this.DefineField(@"MorningValue", @"שווי בוקר", typeof(double));
            this.DefineField(@"SimValue", @"שווי סימולציות", typeof(double));
            this.DefineField(@"CurrentParValWithSimulations", "כמות אחזקות \n כולל סימולציות", typeof(double));
            this.DefineField(@"CurrentValueWithSimulations", "שווי נוכחי \n כולל סימולציות", typeof(double));
            this.DefineField(@"DailyValueChange", @"שנוי שווי יומי", typeof(double));
            this.DefineField(@"TotalProfit", @"רווח כללי", typeof(double));
        }
    } ///class
} ///ns
