/*
 * Models a held security for display and margin calculation, plus a small control that shows a
 * trading account. SecRecord wraps an AceHolding and reads its item details, prices and scenario
 * values from the core client singleton each time a property is read, rather than keeping a
 * snapshot. A record can also act as the total for an underlying asset by holding a chain of
 * derivative records. In that case MarketValue and TheoreticalValue add up the chain, and
 * CalculateMargin combines the chain's scenario results into Margin and notifies bound views.
 * AccountEditControl writes an account's id and name into a read-only right-to-left text box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Lanralin.Core;
using System.Linq;

namespace Solvelin.Ace.UI {
    public class SecRecord : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The holding whose item symbol drives every data lookup in this record; it is set only by
        /// the constructor.
        /// </summary>
        protected AceHolding m_AceHoldings;
        /// <summary>
        /// Derivative records grouped under this record when it represents an underlying asset,
        /// keyed by each member's SecCode. A non-empty chain switches MarketValue and
        /// TheoreticalValue to sums over the members.
        /// </summary>
        protected CodePlex.KeyedList.KeyedList<string, SecRecord> m_DerivativesChainForUnderlyingAsset = new CodePlex.KeyedList.KeyedList<string, SecRecord>(x => x.SecCode);
        /// <summary>
        /// Empty means no override, so SecCode falls back to the holding's symbol.
        /// </summary>
        private string m_SecCode = string.Empty;
        public SecRecord(AceHolding ah)
        {
            m_AceHoldings = ah;
        }

        public AceHolding AceHoldings
        {
            get { return m_AceHoldings; }
        }

        public ItemInfo SecItem
        {
            get
            { return Lanralin.CoreClient.CoreClient.Instance.GetItemInfo(m_AceHoldings.Item.Symbol); }
        }

        [Browsable(false)]
        public bool ShowHeaders { get; set; }

        [Browsable(false)]
        public ItemInfo UnderlyingAssetItem
        {
            get
            {
                // Only options and futures read an underlying-asset field. Other types yield null,
                // which the name and number properties below turn into empty strings.
                if (ItemType == ItemType.Option || ItemType == ItemType.Future)
                {
                    string underlyingSymbol = Lanralin.CoreClient.CoreClient.Instance.GetData(m_AceHoldings.Item, CommonFields.m_UnderlyingAssetField) as string;
                    return Lanralin.CoreClient.CoreClient.Instance.GetItemInfo(underlyingSymbol);
                }

                return null;
            }
        }

        public virtual CodePlex.KeyedList.KeyedList<string, SecRecord> DerivativesChainForUnderlyingAsset
        {
            get { return m_DerivativesChainForUnderlyingAsset; }
        }

        [Browsable(false)]
        [DisplayName("נכס בסיס")]
        public string UnderlyingAssetName
        {
            get
            {
                if (UnderlyingAssetItem != null)
                { return UnderlyingAssetItem.Name; }
                return string.Empty;
            }
        }

        [Browsable(false)]
        public string UnderlyingAssetSecNo
        {
            get
            {
                if (UnderlyingAssetItem != null)
                { return UnderlyingAssetItem.Symbol; }
                return string.Empty;
            }
        }

        public ItemType ItemType
        {
            get { return SecItem.ItemType; }
        }

        [DisplayName("סוג נייר")]
        public string ItemTypeName
        {
            get
            {
                switch (ItemType)
                {
                    case ItemType.Option:
                        return "אופציה";

                    case ItemType.Future:
                        return "חוזה";

                    default:
                        return "";
                }
            }
        }

        [DisplayName("מס נייר")]
        public string SecCode
        {
            // Assigning an empty string clears the override and restores the symbol fallback.
            get { return m_SecCode != string.Empty ? m_SecCode : m_AceHoldings.Item.Symbol; }
            set { m_SecCode = value; }
        }

        [DisplayName("שם נייר")]
        public string SecName
        {
            get { return SecItem.Name; }
        }

        [DisplayName("כמות")]
        public decimal Position
        {
            get { return decimal.Zero; }
        }

        public decimal LastKnownPrice
        {
            get
            {
                return Convert.ToDecimal(PortfolioDataGridViewBase.GetDouble(m_AceHoldings.Item, CommonFields.m_LastKnownTradeField.Symbol));
            }
        }

        public virtual decimal MarketValue
        {
            get
            {
                // A record that holds a chain reports the sum of its members rather than pricing
                // its own item.
                if (DerivativesChainForUnderlyingAsset.Count > 0)
                {
                    return DerivativesChainForUnderlyingAsset.Sum(x => x.MarketValue);
                }

                switch (ItemType)
                {
                    case ItemType.Option:

                        double bid1 = PortfolioDataGridViewBase.GetDouble(m_AceHoldings.Item, CommonFields.m_Bid1.Symbol);
                        double ask1 = PortfolioDataGridViewBase.GetDouble(m_AceHoldings.Item, CommonFields.m_Ask1.Symbol);
                        // Because && binds tighter than ||, the last trade is used when it lies
                        // inside the bid-ask range or when both quotes are zero. Otherwise a short
                        // position is valued at the ask and a long one at the bid. For example,
                        // bid 10, ask 12 and last 15 on a long position give Position * 10.
                        if ((Convert.ToDecimal(bid1) <= LastKnownPrice) && (LastKnownPrice <= Convert.ToDecimal(ask1)) || (bid1 == 0 && ask1 == 0))
                            return Position * LastKnownPrice;
                        if (Math.Sign(Position) < 0)
                            return Position * Convert.ToDecimal(ask1);
                        return Position * Convert.ToDecimal(bid1);
                    case ItemType.Future:
                        // Futures are valued at the theoretical price, not at a quote.
                        return Position * TheoreticalPrice;

                    default:
                        return decimal.Zero;
                }
            }
        }

        public virtual decimal TheoreticalPrice
        {
            get
            {
                // Other item types have no theoretical price and count as zero.
                if (ItemType != ItemType.Option && ItemType != ItemType.Future)
                    return decimal.Zero;
                return Convert.ToDecimal(PortfolioDataGridViewBase.GetDouble(m_AceHoldings.Item, CommonFields.m_TheoreticalPriceField.Symbol));
            }
        }

        public decimal FilledHoldingsTheoreticalValue
        {
            // Filled par value times theoretical price. SimulationsTheoreticalValue below does the
            // same with the simulated par value.
            get { return Convert.ToDecimal(m_AceHoldings.CurrentParVal) * TheoreticalPrice; }
        }

        public decimal SimulationsTheoreticalValue
        {
            get { return Convert.ToDecimal(m_AceHoldings.SimParVal) * TheoreticalPrice; }
        }

        public decimal TheoreticalValue
        {
            get
            {
                if (DerivativesChainForUnderlyingAsset.Count > 0)
                {
                    return DerivativesChainForUnderlyingAsset.Sum(x => x.TheoreticalValue);
                }
                return Position * TheoreticalPrice;
            }
        }

        public virtual decimal Delta
        {
            get;
            set;
        }

        public virtual decimal Gamma
        {
            get;
            set;
        }

        public virtual decimal Vega
        {
            get;
            set;
        }

        /// <summary>
        /// Combines the chain's scenario profit and loss into Margin. For each scenario index it
        /// adds up Position times each member's scenario value. It then takes the worst scenario
        /// loss and the loss implied by a negative MarketValue, and keeps the larger magnitude. For
        /// example, summed scenarios [-50, 20, -10] and MarketValue -30 give Margin 50.
        /// </summary>
        public virtual void CalculateMargin()
        {
            // A fixed-size list of zeros, so members can add into any index without the list
            // growing.
            List<decimal> worstScenariosPnl = new List<decimal>(new decimal[1000]);
            int actualNumberOfScenarios = 0;
            // Locks the chain's SyncRoot so that other code using the same lock cannot change the
            // members while they are summed.
            lock (((System.Collections.ICollection)DerivativesChainForUnderlyingAsset).SyncRoot)
            {
                foreach (SecRecord underlyingChainSecRec in DerivativesChainForUnderlyingAsset)
                {
                    List<decimal> iterationSecRecordScenarios = underlyingChainSecRec.Scenarios;
                    // This is overwritten by each member in turn, so the scenario count of the
                    // last member decides how many summed entries are kept.
                    actualNumberOfScenarios = iterationSecRecordScenarios.Count;
                    for (int scenarioIndex = 0; scenarioIndex < iterationSecRecordScenarios.Count; scenarioIndex++)
                    {
                        worstScenariosPnl[scenarioIndex] += underlyingChainSecRec.Position * iterationSecRecordScenarios[scenarioIndex];
                    }
                    // An empty property name tells bindings that all of the member's properties
                    // may have changed.
                    underlyingChainSecRec.OnPropertyChanged(string.Empty);
                }

                worstScenariosPnl = new List<decimal>(worstScenariosPnl.Take(actualNumberOfScenarios));
                decimal noOptionPnl = Math.Min(decimal.Zero, MarketValue);
                // A positive worst result is clamped to zero, so only losses count.
                decimal optionPNL = worstScenariosPnl.Min() < decimal.Zero ? worstScenariosPnl.Min() : decimal.Zero;
                Margin = Math.Max(Math.Abs(noOptionPnl), Math.Abs(optionPNL));
            }

            // Raised after the lock is released, so handlers do not run while the chain is locked.
            OnPropertyChanged(string.Empty);
        }

        public decimal Margin { get; set; }

        public decimal WorstMargin
        {
            get
            {
                switch (ItemType)
                {
                    case ItemType.Option:
                    case ItemType.Future:
                        // Only short option and future positions carry a worst-case margin: the
                        // largest scenario value times the position size. For example, position -3
                        // and largest scenario 4 give 12.
                        if (Position >= decimal.Zero)
                        {
                            return decimal.Zero;
                        }
                        return Math.Abs(Scenarios.Max() * Position);
                    default:
                        return decimal.Zero;
                }
            }
        }

        public virtual List<decimal> Scenarios
        {
            get
            {
                // Reads one value per configured margin field, in field order. CalculateMargin
                // relies on that order when it adds scenarios index by index across members. Other
                // item types return null.
                switch (ItemType)
                {
                    case ItemType.Option:
                    case ItemType.Future:
                        List<decimal> res = new List<decimal>(CommonFields.m_MarginFields.Count);
                        for (int i = 0; i < CommonFields.m_MarginFields.Count; i++)
                        {
                            double scenarioVal = PortfolioDataGridViewBase.GetDouble(m_AceHoldings.Item, CommonFields.m_MarginFields[i].Symbol);
                            res.Add(Convert.ToDecimal(scenarioVal));
                        }
                        return res;
                    default:
                        return null;
                }
            }
        }

        public DateTime ExpirationDate
        {
            // The unboxing cast throws if the core client does not return a boxed DateTime for the
            // expiration field.
            get
            { return (DateTime)Lanralin.CoreClient.CoreClient.Instance.GetData(m_AceHoldings.Item, CommonFields.m_ExpirationField); }
        }

        // the notify property changed event
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        // method to raise the PropertyChanged event
        public void OnPropertyChanged(string name)
        {
            // With no subscribers, nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    public class AccountEditControl : UserControl {
        /// <summary>
        /// Set only through the TorenAccount property.
        /// </summary>
        private TorenAccount m_Account;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.TextBox m_AccountTextBox;
        public event EventHandler AccountSelected;

        public AccountEditControl() {
            InitializeComponent();
        }

        /// <summary>
        /// The account is stored even when it is null. A null account returns before the text box
        /// is touched, so the previous text stays.
        /// </summary>
        private void SetAccount(TorenAccount acc) {
            m_Account = acc;
            if (acc == null)
                return;

            //            https://en.wikipedia.org/wiki/Bidirectional_text

            string unicodeWestrRtl = "\u200E";
            // The left-to-right mark before the id and the right-to-left mark before the name keep
            // each part in its own direction inside the right-to-left text box. For example, id
            // 123 is shown as the mark, 123, " - ", the other mark, then the name.
            string unicodeEastrRtl = "\u200F";
            string accountText = string.Format("{0}{1} - {2}{3}", unicodeWestrRtl, acc.Id, unicodeEastrRtl, acc.AccountName);
            m_AccountTextBox.Text = accountText;
        }

        /// <summary>
        /// Requires the control to have a parent, because the draw style is looked up by the
        /// parent's full type name.
        /// </summary>
        public void SetAccountStyle() {
            string itemTypeStr = Parent.GetType().FullName;
            AceSkinManager.Instance.CurrentSkin.GetDrawStyle(itemTypeStr);
        }

        public TorenAccount TorenAccount {
            get { return m_Account; }
            set { SetAccount(value); }
        }

        /// <summary>
        /// Disposes the designer components before the base control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.label2 = new System.Windows.Forms.Label();
            this.m_AccountTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(86, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(40, 13);
            this.label2.TabIndex = 31;
            this.label2.Text = "חשבון";
            // 
            // m_AccountTextBox
            // 
            this.m_AccountTextBox.Location = new System.Drawing.Point(6, 16);
            this.m_AccountTextBox.Name = "m_AccountTextBox";
            this.m_AccountTextBox.ReadOnly = true;
            this.m_AccountTextBox.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_AccountTextBox.Size = new System.Drawing.Size(120, 20);
            this.m_AccountTextBox.TabIndex = 32;
            this.m_AccountTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // AccountEditControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.m_AccountTextBox);
            this.Controls.Add(this.label2);
            this.Name = "AccountEditControl";
            this.Size = new System.Drawing.Size(129, 39);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
