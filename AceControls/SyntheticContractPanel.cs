using System;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The synthetic contracts of an options grid: a call bought with the put of its strike sold
	/// (or the other way), kept up to date by a cluster of the calls (for buying) and one of the
	/// puts (for selling), with the largest quantity an order may have.
	/// </summary>
	public class SyntheticContractPanel : UserControl
	{
		private readonly Label m_Contract = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
		private readonly NumericUpDown m_MaxAmount = new NumericUpDown { Dock = DockStyle.Left, Minimum = 1, Maximum = 100000, Value = 10 };
		private Context m_Context;

		public SyntheticContractPanel()
		{
			CallsCluster = new ContractHelperCluster(this);
			PutsCluster = new ContractHelperCluster(this);
			RightToLeft = RightToLeft.Yes;
			Controls.Add(m_Contract);
			Controls.Add(m_MaxAmount);
			Controls.Add(new Label { Text = "כמות מרבית", Dock = DockStyle.Left, AutoSize = true });
		}

		public ContractHelperCluster CallsCluster { get; private set; }
		public ContractHelperCluster PutsCluster { get; private set; }

		/// <summary>The largest quantity of a contract's order.</summary>
		public int MaxAmount
		{
			get { return (int)m_MaxAmount.Value; }
		}

		public void SetContext(Context context)
		{
			m_Context = context;
		}

		/// <summary>The calls of the grid are bought, its puts sold.</summary>
		public void SetItems(ItemList calls, ItemList puts)
		{
			if (calls.Count > 0)
				CallsCluster.SetItems(calls, "buy");
			if (puts.Count > 0)
				PutsCluster.SetItems(puts, "sell");
		}

		public string GetContractName(string name)
		{
			return "סינתטי " + name;
		}

		/// <summary>
		/// Buys the call at its match and sells the put at its match (the other way to sell the
		/// contract), for the account of the panel's context, after asking when asked to.
		/// </summary>
		public bool TransmitContractOrder(bool buy, Item call, decimal callMatch, Item put, decimal putMatch, int quantity, int percent, string name, string underlyingPrice, bool confirm)
		{
			if (m_Context == null || quantity <= 0)
				return false;
			if (confirm)
			{
				string text = string.Format("{0} {1} {2} @ {3}", buy ? "קנייה" : "מכירה", quantity, name, underlyingPrice);
				if (AceMessageBox.Show(AceMessageBoxButtons.OKCancel, AceMessageBoxResult.Ok, "חוזה סינתטי", text) != AceMessageBoxResult.Ok)
					return false;
			}
			FastOrder.Instance.Context = m_Context;
			bool first = FastOrder.Instance.ApplyOrder(call, quantity, callMatch, buy ? "buy" : "sell", false);
			bool second = FastOrder.Instance.ApplyOrder(put, quantity, putMatch, buy ? "sell" : "buy", false);
			return first && second;
		}

		/// <summary>Shows the call and put of a contract cluster's contract.</summary>
		public void OnContractClusterUpdate(ClusterUpdates updates, ContractCluster cluster)
		{
			if (cluster.Call != null && cluster.Put != null)
				m_Contract.Text = cluster.Call.Symbol + " / " + cluster.Put.Symbol;
		}
	}
}
