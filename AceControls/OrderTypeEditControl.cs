/*
 * Lets the user pick a side (buy or sell) and an order type (market, limit or "lmo") with two
 * groups of radio buttons. Each radio's CheckedChanged handler stores a lowercase string in m_Op
 * or m_SubOp and raises TorenOrderChanged or OrderTypeChanged. The Op and SubOp setters work the
 * other way: they check the matching radio, so the same handlers run and the events fire as if the
 * user had clicked. SetControls narrows the choices by item type.
 */
using System;
using System.Windows.Forms;

using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    public delegate void OrderTypeChangedHandler(object sender, EventArgs e);
    public delegate void TorenOrderChangedHandler(object sender, EventArgs e);

    public partial class OrderTypeEditControl : UserControl
    {
        public event OrderTypeChangedHandler OrderTypeChanged;
        public event TorenOrderChangedHandler TorenOrderChanged;

        /// <summary>
        /// Null until a side is chosen or Op is set.
        /// </summary>
        private string m_Op;
        /// <summary>
        /// Starts as "market" even though the designer checks no radio, so SubOp can read "market"
        /// before any button is selected.
        /// </summary>
        private string m_SubOp = "market";

        public OrderTypeEditControl()
        {
            InitializeComponent();

            m_SellRadio.CheckedChanged += new EventHandler(m_SellRadio_CheckedChanged);
            m_BuyRadio.CheckedChanged += new EventHandler(m_BuyRadio_CheckedChanged);

            m_LimitOpenRadio.CheckedChanged += new EventHandler(m_LimitOpenRadio_CheckedChanged);
            m_LimitRadio.CheckedChanged += new EventHandler(m_LimitRadio_CheckedChanged);
            m_MarketRadio.CheckedChanged += new EventHandler(m_MarketRadio_CheckedChanged);

            m_LimitOpenRadio.Tag = "LMO";
            m_LimitRadio.Tag = "LMT";
            m_MarketRadio.Tag = "MKT";
        }

        /// <summary>
        /// A null item changes nothing. Futures and options lose the market choice and are switched
        /// to limit, which raises OrderTypeChanged unless limit was already checked. Other types
        /// only re-enable market and keep the current selection.
        /// </summary>
        public void SetControls(ItemInfo item)
        {
            if (item != null)
            {
                if(item.ItemType == ItemType.Future || item.ItemType == ItemType.Option)
                {
                    m_MarketRadio.Enabled = false;
                    m_LimitRadio.Checked = true;
                }
                else
                {
                    m_MarketRadio.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Runs for both checking and unchecking; only the newly checked radio updates state and
        /// raises the event, so one switch raises it once.
        /// </summary>
        private void m_BuyRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (m_BuyRadio.Checked)
            {
                m_Op = "buy";

                if (TorenOrderChanged != null)
                {
                    TorenOrderChanged(this, e);
                }
            }
        }
        private void m_SellRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (m_SellRadio.Checked)
            {
                m_Op = "sell";

                if (TorenOrderChanged != null)
                {
                    TorenOrderChanged(this, e);
                }
            }
        }
        private void m_MarketRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (m_MarketRadio.Checked)
            {
                m_SubOp = "market";

                if (OrderTypeChanged != null)
                {
                    OrderTypeChanged(this, e);
                }
            }
        }
        private void m_LimitRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (m_LimitRadio.Checked)
            {
                m_SubOp = "limit";

                if (OrderTypeChanged != null)
                {
                    OrderTypeChanged(this, e);
                }
            }
        }
        private void m_LimitOpenRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (m_LimitOpenRadio.Checked)
            {
                m_SubOp = "lmo";

                if (OrderTypeChanged != null)
                {
                    OrderTypeChanged(this, e);
                }
            }
        }

        public string SubOp
        {
            get { return m_SubOp; }
            // A value matching none of the three strings is stored, but the radio that was checked
            // stays checked. Setting the type that is already shown raises no event, because its
            // radio's Checked does not change.
            set
            {
                m_SubOp = value;

                if (m_SubOp == "market")
                    m_MarketRadio.Checked = true;

                if (m_SubOp == "lmo")
                    m_LimitOpenRadio.Checked = true;

                if (m_SubOp == "limit")
                    m_LimitRadio.Checked = true;
            }
        }

        public string Op
        {
            get { return m_Op; }
            set
            {
                m_Op = value;

                if (m_Op == "buy")
                    m_BuyRadio.Checked = true;
                else if (m_Op == "sell")
                    m_SellRadio.Checked = true;
                else
                {
                    m_SellRadio.Checked = false;
                    m_BuyRadio.Checked = false;
                }
            }
        }

        public bool OrderTypeVisible
        {
            get { return orderTypeGroupBox.Visible; }
            set { orderTypeGroupBox.Visible = value; }
        }
    }
}
