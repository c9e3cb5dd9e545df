/*
 * Three order screens. HtmlOrderFeed is an order entry page built on HtmlDetailsBase from the
 * options' TorenOrderPageNew, with account support turned on. DelOrderDialog only shows one order
 * and answers OK or Cancel; it cancels nothing itself. DeleteOrdersDialog lists the orders given
 * to AddOrders and cancels the checked ones through AceBase.TradeHelper when its button is
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>The order entry page of an item for the account of its context (a new order, or the order of an id).</summary>
	[MziControl("הוראה", "הזנת הוראה לנייר", "__orders.png", MziControlUsage.All, "מסחר")]
	[TypeConverter(typeof(MziControlTypeConverter))]
	public class HtmlOrderFeed : HtmlDetailsBase
	{
		public HtmlOrderFeed()
			: base(AceBase.ApplicationOptions.TorenOrderPageNew)
		{
			m_SupportAccount = true;
		}
	}

	/// <summary>Asks to cancel an order, showing it.</summary>
	public class DelOrderDialog : Form
	{
		private readonly Label m_Text = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
		private string m_Symbol;
		private string m_Name;

		public DelOrderDialog()
		{
			Text = "מחיקת הוראה";
			RightToLeft = RightToLeft.Yes;
			Width = 320;
			Height = 160;
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
			var ok = new Button { Text = "מחק", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "ביטול", DialogResult = DialogResult.Cancel };
			buttons.Controls.AddRange(new Control[] { ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(m_Text);
			Controls.Add(buttons);
			// The text is built on Shown, not in the constructor, so the properties and SetSymbol
			// set after construction still appear. The name is shown in place of the symbol when
			// it is set.
			Shown += (s, e) => m_Text.Text = string.Format("הוראה {0}: {1} {2} {3} {4} @ {5}", OrderId, Op, SubOp, Amount, m_Name ?? m_Symbol, Rate);
		}

		public string OrderId { get; set; }
		public string Op { get; set; }
		public string SubOp { get; set; }
		public decimal Amount { get; set; }
		public decimal Rate { get; set; }

		public void SetSymbol(string symbol, string name)
		{
			m_Symbol = symbol;
			m_Name = name;
		}
	}

	/// <summary>Cancels the orders checked in its list.</summary>
	public class DeleteOrdersDialog : Form
	{
		private readonly CheckedListBox m_Orders = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
		/// <summary>
		/// Kept index for index with m_Orders.Items, since AddOrders adds to both in the same
		/// order. A checked index i therefore names m_Infos[i].
		/// </summary>
		private readonly List<DelOrderInfo> m_Infos = new List<DelOrderInfo>();

		public DeleteOrdersDialog()
		{
			Text = "מחיקת הוראות";
			RightToLeft = RightToLeft.Yes;
			Width = 400;
			Height = 300;
			var ok = new Button { Text = "מחק", Dock = DockStyle.Bottom };
			ok.Click += (s, e) => CancelCheckedOrders();
			Controls.Add(m_Orders);
			Controls.Add(ok);
		}

		public void AddOrders(List<DelOrderInfo> orders)
		{
			foreach (DelOrderInfo o in orders)
			{
				m_Infos.Add(o);
				// Each order is added already checked, so all of them are canceled unless the user
				// unchecks some.
				m_Orders.Items.Add(string.Format("{0} {1} {2} {3} {4} @ {5}", o.orderId, o.order, o.suborder, o.amount, o.name ?? o.symbol, o.rate), true);
			}
		}

		/// <summary>Cancels each checked order; the refused ones are listed in a message.</summary>
		private void CancelCheckedOrders()
		{
			var errors = new List<string>();
			foreach (int i in m_Orders.CheckedIndices)
			{
				DelOrderInfo o = m_Infos[i];
				string err = AceBase.TradeHelper.CancelOrder(o.accountId, o.orderId, o.symbol);
				// A reply that starts with "err:" in any case counts as a refusal, and the
				// four-character prefix is cut off. For example, "ERR:no such order" is listed as
				// "no such order" after the id. A null or any other reply counts as done.
				if (err != null && err.StartsWith("err:", StringComparison.OrdinalIgnoreCase))
					errors.Add(o.orderId + ": " + err.Substring(4));
			}
			if (errors.Count > 0)
				AceMessageBox.Show("מחיקת הוראות נכשלה", string.Join(Environment.NewLine, errors));
			// The dialog closes with OK even when some cancels failed; the failures are shown
			// first.
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
