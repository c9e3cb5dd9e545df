using System;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The quick order of a double-click: an item for the account of Context, with the quantity
	/// the fast order options give for the item's kind (the large one when asked) at a limit rate,
	/// sent to the trading server (TorenHelper). An order the server refuses returns false.
	/// </summary>
	public class FastOrder
	{
		public static readonly FastOrder Instance = new FastOrder();

		/// <summary>The account the orders are for.</summary>
		public Context Context { get; set; }

		/// <summary>An order at a field's value: a bid field sells, any other field buys.</summary>
		public bool ApplyOrder(Control owner, FieldInfo field, Item item, bool large)
		{
			if (field == null || item == null)
				return false;
			string op = field.Symbol.ToLower().Contains("bid") ? "sell" : "buy";
			decimal rate;
			object value = CoreClient.Instance.GetData(item, field, Context);
			if (value == null || !decimal.TryParse(value.ToString(), out rate))
				rate = 0;
			return ApplyOrder(owner, item, 0, rate, op, "", large);
		}

		/// <summary>
		/// An order of the item: an amount of 0 takes the options' quantity, no op buys, and no
		/// sub-op is a limit order at the rate (a market order when the rate is 0).
		/// </summary>
		public bool ApplyOrder(Control owner, Item item, decimal amount, decimal rate, string op, string subOp, bool large)
		{
			if (item == null)
				return false;
			if (amount == 0)
				amount = DefaultAmount(item, rate, large);
			if (string.IsNullOrEmpty(op))
				op = "buy";
			if (string.IsNullOrEmpty(subOp))
				subOp = rate == 0 ? "market" : "limit";
			return Submit(item, op, subOp, amount, rate);
		}

		/// <summary>A limit order of a quantity.</summary>
		public bool ApplyOrder(Item item, int quantity, decimal limit, string op, bool large)
		{
			return Submit(item, op, "limit", quantity, limit);
		}

		/// <summary>
		/// Options are ordered by their quantity; bonds and other items by the value the options
		/// give, divided by the rate.
		/// </summary>
		private decimal DefaultAmount(Item item, decimal rate, bool large)
		{
			FastOrderOptions options = AceBase.ApplicationOptions.FastOrderOptions;
			ItemInfo info = CoreClient.Instance.GetItemInfo(item.Symbol);
			ItemType type = info == null ? ItemType.None : info.ItemType;
			if ((type & ItemType.Option) != 0)
				return large ? options.MaofOptionsLargeQuantity : options.MaofOptionsQuantity;
			int value = (type & ItemType.Bond) != 0
				? (large ? options.BondLargeValue : options.BondValue)
				: (large ? options.ILSLargeValue : options.ILSValue);
			return rate > 0 ? Math.Floor(value / rate) : value;
		}

		private bool Submit(Item item, string op, string subOp, decimal amount, decimal rate)
		{
			if (Context == null || item == null)
				return false;
			var order = new OrderParams
			{
				AccountId = Context.Symbol, ItemSymbol = item.Symbol, Op = op, SubOp = subOp, Amount = amount, Rate = rate
			};
			string result = TorenHelper.Instance.SubmitOrder(Context, item, order);
			if (result != null && result.StartsWith("err"))
			{
				Logger.WriteWarning("Fast order of {0} for {1} refused: {2}", item.Symbol, Context.Symbol, result);
				return false;
			}
			return true;
		}
	}
}
