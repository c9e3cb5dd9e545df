/*
 * Base Windows Forms control for order entry. It validates order parameters and converts between
 * quantity, value, rate and percent for the one item held in m_SelectedItem. Every conversion
 * reads that item, so it must be set before they are called. The conversions take and return
 * display text, and results go through m_NumFormatter. Subclasses fill in the empty virtual hooks
 * for data updates, holdings, caption and book double-clicks.
 */
using System;
using Infragistics.Win;
using System.Windows.Forms;
using System.Reflection;
using Lanralin;
using Lanralin.Core;
using FieldInfo = Lanralin.Core.FieldInfo;

namespace Solvelin.Ace.UI
{
    [MziControlAttribute("base class for order controls", "base class for order controls", "__Orders.png", default(MziControlUsage))]
    public class OrderFeedBase : PortfolioDataGridViewBase
    {
        protected decimal m_AccountValue = 0;
        protected decimal m_ItemAmount = 0;
        protected Formatter m_NumFormatter = new Formatter();
        /// <summary>
        /// Protected delegate field that writes a string into a control's Text; subclasses can call
        /// it or assign a replacement.
        /// </summary>
        protected System.Action<string, Control> SetControlText = (val, cntl) => { cntl.Text = val.ToString(); };
        protected ItemInfo m_SelectedItem;

        public OrderFeedBase()
        {
            this.IsSingleItem = true;

            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime || this.DesignMode) 
            {
                return;
            }
        }

        /// <summary>
        /// Turns the control back on, clears the busy indicator and raises m_UpdateNeeded.
        /// </summary>
        private void ActivateControl()
        {
            this.Enabled = true;
            SetBusyIndicator(false);
            m_UpdateNeeded = true;
        }

        /// <summary>
        /// Null and DBNull become empty text; int and decimal are formatted as decimal with
        /// precision 12; any other value, double included, uses ToString.
        /// </summary>
        protected string GetFormattedValue(object value)
        {
            if (value == null) return string.Empty;
            if (value == DBNull.Value) return string.Empty;
            if (value is int || value is decimal)
                return m_NumFormatter.ToString(value, typeof(decimal), 12);
            return value.ToString();
        }

        /// <summary>
        /// Zero amount is rejected but a negative one passes; a zero limit is rejected only when
        /// subop matches its pattern.
        /// </summary>
        protected bool ValidateOrderParams(string accountId, string op, string subop, int amount, decimal limit)
        {
            if (String.IsNullOrEmpty(accountId))
                return false;
            if (m_SelectedItem == null)
                return false;
            if (op != (rx_i)"^buy|sell(short)?$")
                return false;
            if (amount == 0)
                return false;

            if (subop == (rx_i)"^limit|lmo$" && limit == 0.0M)
                return false;

            return true;
        }

        /// <summary>
        /// Uses LastTrade, falling back to Base when LastTrade is zero.
        /// </summary>
        protected decimal GetSecRate()
        {
            decimal dec = new decimal();
            dec = Convert.ToDecimal(GetDouble(m_SelectedItem, "LastTrade", null));
            if (dec == 0.0M)
                return Convert.ToDecimal(GetDouble(m_SelectedItem, "Base", null));
            else
                return dec;
        }

        /// <summary>
        /// Example: lastTrade "105" with a reference rate of 100 gives 105 * 100 / 100 = 105
        /// percent; unparsable or non-positive input gives empty text.
        /// </summary>
        protected string GetPercentFromRate(string lastTrade)
        {
            decimal dec = 0.0M;
            decimal.TryParse(lastTrade, out dec);
            if (dec <= 0) return string.Empty;

            decimal secRate = GetSecRate();
            if (secRate == 0) return string.Empty;
            decimal percent = (dec * 100) / secRate;
            return m_NumFormatter.ToString(percent, typeof(decimal),12);
        }

        /// <summary>
        /// Unparsable quantity counts as 0; only a non-positive rate gives empty text. Example: 10
        /// at rate 20 with a factor of 1 gives 200.
        /// </summary>
        protected string GetValueFromQuantity(string quantity, string rate)
        {
            decimal num = 0.0M;
            decimal.TryParse(quantity, out num);
            decimal dec = 0.0M;
            decimal.TryParse(rate, out dec);
            if (dec <= 0.0M) return string.Empty;
            decimal returnValue = dec * num * SecurityDisplayToNIS(m_SelectedItem);
            return m_NumFormatter.ToString(returnValue, typeof(decimal), 12);
        }

        /// <summary>
        /// A percent that is zero, negative or unparsable returns the reference rate itself.
        /// Example: 110 percent of 50 gives 55.
        /// </summary>
        protected string GetRateFromPercent(string percentText)
        {
            decimal percent = 0.0M;
            decimal.TryParse(percentText, out percent);
            if (percent <= 0) return m_NumFormatter.ToString(GetSecRate(), typeof(decimal),12);
            decimal rate = (GetSecRate() * percent) / 100;
            return m_NumFormatter.ToString(rate, typeof(decimal),12);
        }

        protected string GetQuantityFromValue(string valueText, string rate)
        {
            decimal num = 0.0M;
            decimal.TryParse(valueText, out num);
            if (num <= 0.0M) return string.Empty;
            decimal dec = 0.0M;
            decimal.TryParse(rate, out dec);
            if (dec <= 0.0M) return string.Empty;
            // Rounds down to whole securities: value 250 at rate 20 with factor 1 gives
            // floor(12.5) = 12.
            int numOfSecurities = (int)Math.Floor(num/(dec * SecurityDisplayToNIS(m_SelectedItem)));
            return m_NumFormatter.ToString(numOfSecurities, typeof(int),10);
        }

        public virtual void UpdateData(string columnName, string valueText)
        {
        }

        public virtual void UpdateHoldings()
        {
        }

        public virtual string GetCaption()
        {
            return " פקודה ";
        }

        public virtual void OnBookDoubleClick(FieldInfo field)
        {
        }
    }
}
