/*
 * Shows a dialog for entering a simulated trade on one item. For each of amount, rate and value it
 * shows three columns: the current simulated position, the new entry and the projected result.
 * InitializeValues fetches the current simulated amount, average buy rate, principal and last
 * known price, and fills the "before" labels. Calc runs on every key release in either input box
 * and recomputes the entry value and the projected position from the input boxes and the "before"
 * labels. The Send button validates the two inputs and passes them to AddSimulation. Skin changes
 * are subscribed on Load and unsubscribed in Dispose.
 */
using System;
using CoreClient = Lanralin.CoreClient;
using System.Windows.Forms;
using Lanralin.Core;
using Solvelin.Ace;
using Lanralin;

namespace Solvelin.Ace.UI
{
    public partial class AddSimulationForm : MziDialog
    {
        private Item m_Item;
        private string m_Context;
        /// <summary>
        /// Multiplier used to turn amount times rate into value. It is 0.01 for ordinary items and
        /// 1 for options, futures or items with no item info, so 100 units at rate 50 gives a value
        /// of 50 or 5000 respectively.
        /// </summary>
        double m_Mult = 1;
        /// <summary>
        /// Prints at most two decimals and drops trailing zeros, so 2.0 shows as "2" and 1.5 as
        /// "1.5".
        /// </summary>
        const string Fmt = "{0:0.##}";

        public AddSimulationForm()
        {
            InitializeComponent();
        }

        public AddSimulationForm(Item item, Context context)
        {
            InitializeComponent();
            InitializeValues(item, context);
        }


        public override void SetProperties(params object[] props)
        {
            if (props == null || props.Length < 2)
            {
                return;
            }

            // Both props are cast with "as", so a wrong type becomes null and InitializeValues
            // returns without doing anything.
            InitializeValues(props[0] as Item, props[1] as Context);
        }

        public override object[] GetProperties()
        {
            return null;
        }

        private void InitializeValues(Item item, Context context)
        {
            if (item == null || context == null)
                return;

            m_Item = item;

            // Starts from 0.01 and falls back to 1 when the item info is missing or the item is an
            // option or future.
            m_Mult = 0.01;
            ItemInfo iInf = CoreClient.CoreClient.Instance.GetItemInfo(m_Item.Symbol, "");
            if (iInf == null || (iInf.ItemType & (ItemType.Option | ItemType.Future)) != 0)
                m_Mult = 1;

            // The item's own context string takes precedence, and the dialog's context symbol is
            // used only when it is null or empty.
            m_Context= item.GetContextString();
            if (String.IsNullOrEmpty(m_Context))
                m_Context = context.Symbol;
            
            
            if (m_Item == null || m_Context == null)
                return;

            // The order of the four requested fields fixes the index of each value read below.
            ArrayResponse res = CoreClient.CoreClient.Instance.GetManyFields(m_Item.Symbol, "simamount,avgsimbuyrate,simprincipal,last_known", m_Context);
            if (!String.IsNullOrEmpty(res.Error))
            {
                AceLogger.WriteError("AddSim: bad response from GetManyFields: {0}", res.Error);
                // On an error response the "before" labels are blanked, so Calc later parses them
                // as 0.
                m_AmountBefore.Text = m_RateBefore.Text = m_ValueBefore.Text = "";
                return;
            }

            if (res.Values.Count != 4)
            {
                AceLogger.WriteError("AddSim: bad response from GetManyFields: {0} vals", res.Values.Count);
                AceMessageBox.Show("שגיאה בהזנת תנועת סימולציה", "שגיאה פנימית");
                return;
            }
            double amount, rate, value;
            // A value that cannot be parsed counts as 0 rather than aborting the dialog.
            if (!double.TryParse(res.Values[0], out amount))
                amount = 0;
            if (!double.TryParse(res.Values[1], out rate))
                rate = 0;
            if (!double.TryParse(res.Values[2], out value))
                value = 0;

            m_AmountBefore.Text = String.Format(Fmt, amount);
            m_RateBefore.Text = String.Format(Fmt, rate);
            m_ValueBefore.Text = String.Format(Fmt, value);

            string last = res.Values[3];

            // The last known price prefills the rate box only when it does not equal the rx_i
            // value built from the marker string.
            if (last != (rx_i)"^!error!")
                m_Rate.Text = last;

            Text = String.Format("הזנת הוראת סימולציה ל{0} בחשבון {1}", CoreClient.CoreClient.Instance.GetItemName(item), context["account"]);
        }

        /// <summary>
        /// The "before" values are re-parsed from their labels, so Calc works with the two-decimal
        /// figures shown rather than the raw response.
        /// </summary>
        void Calc(Object sender)
        {
            double amount;
            if (!double.TryParse(m_Amount.Text, out amount))
                amount = 0;
            double rate;
            if (!double.TryParse(m_Rate.Text, out rate))
                rate = 0;
            double prevAmount;
            if (!double.TryParse(m_AmountBefore.Text, out prevAmount))
                prevAmount = 0;
            double prevRate;
            if (!double.TryParse(m_RateBefore.Text, out prevRate))
                prevRate = 0;
            double prevValue;
            if (!double.TryParse(m_ValueBefore.Text, out prevValue))
                prevValue = 0;
            
            double mult = m_Mult;

            double value = amount * rate * mult;

            double newAmount = amount + prevAmount;

            double newCost = 0;
            double newValue = 0;

            // A position that nets to zero has no cost or value.
            if (newAmount == 0)
            {
                newCost = 0;
                newValue = 0;
            }
            else if (((prevAmount * amount) < 0))
            {
                if ((newAmount * prevAmount) > 0)
                {
                    newCost = prevRate;
                }
                else if ((newAmount * prevAmount) < 0)
                {
                    newCost = rate;
                }

                newValue = newCost * newAmount * mult;
            }
            else if ((prevAmount * amount) >= 0)
            {
                // When the signs agree (or either side is zero) the values add and the cost is
                // their weighted average. For example, prev 100 at 50 (value 50) plus 100 at 60
                // (value 60) gives 200 at 110/200/0.01 = 55.
                newValue = value + prevValue;
                newCost = newValue / newAmount / mult;            
            }

            // The box that raised the key event is not rewritten, so the text being typed is not
            // reformatted under the cursor.
            if (sender != m_Amount)
                m_Amount.Text = String.Format(Fmt, amount);
            if (sender != m_Rate)
                m_Rate.Text = String.Format(Fmt, rate);

            m_Value.Text = String.Format(Fmt, value);
            
            m_AmountAfter.Text = String.Format(Fmt, newAmount);
            m_Rateafter.Text = String.Format(Fmt, newCost);
            m_ValueAfter.Text = String.Format(Fmt, newValue);
        }

        private void m_ButtonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void m_ButtonSend_Click(object sender, EventArgs e)
        {
            decimal amount;
            if (!decimal.TryParse(m_Amount.Text, out amount))
                amount = 0;
            decimal rate;
            if (!decimal.TryParse(m_Rate.Text, out rate))
                rate = 0;
            // Zero or unparsable input keeps the dialog open with a message instead of sending.
            if (amount == 0 || rate == 0)
            {
                AceMessageBox.Show("שגיאה בהזנת תנועת סימולציה", "כמות או שער סימולציה לא הוזנו");
                return;
            }

            CoreClient.CoreClient.Instance.AddSimulation(m_Item.Symbol, amount, rate, 0, DateTime.Now, m_Context);
            
            Close();
        }

        private void m_Amount_KeyUp(object sender, KeyEventArgs e)
        {
            Calc(sender);
        }

        private void m_Rate_KeyUp(object sender, KeyEventArgs e)
        {
            Calc(sender);
        }

        private void AddSimulationForm_Load(object sender, EventArgs e)
        {
            // This subscription to the shared skin manager is removed in Dispose. Without that,
            // the manager's event would keep a reference to the closed form.
            AceSkinManager.Instance.CurrentSkinChanged += HandleCurrentSkinChanged;
            OnSkinChanged();
        }

        void HandleCurrentSkinChanged(object sender, SkinEventArgs e)
        {
            OnSkinChanged();
        }

        void OnSkinChanged()
        {
            DrawStyle style = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);

            DrawStyle.ApplyDrawStyle(this, style);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                AceSkinManager.Instance.CurrentSkinChanged -= HandleCurrentSkinChanged;
            }
            base.Dispose(disposing);
        }
    }
}
