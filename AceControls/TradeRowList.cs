/*
 * Holds TradeRow items, appending each new trade with a running index and reordering the rows in
 * place by a chosen key. Sort builds an ordered snapshot with LINQ, clears the collection, then
 * re-adds the rows forward or backward depending on the requested direction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	public class TradeRowList : AceCollectionWithEvents<TradeRow>
	{
		public void AddTrade(TradeInfoEx ti)
		{
			// Passes the current Count before adding, so the first trade gets 0, the second 1, and
			// so on.
			Add(new TradeRow(ti, Count));
		}

		public void Sort()
		{
			// Ascending by TradeTime, with LastTrade breaking ties.
			Sort(SortOrder.Ascending, TradeRowSortType.TradeTime);
		}

		public void Sort(SortOrder order, TradeRowSortType sortType)
		{
			if (Count == 0)
				return;
			IEnumerable<TradeRow> orderByRows = null;
			switch (sortType)
			{
				case TradeRowSortType.LastTrade:
					orderByRows = this.OrderBy(tr => tr.LastTrade);
					break;
				case TradeRowSortType.TradeTime:
					orderByRows = this.OrderBy(tr => tr.TradeTime).ThenBy(tr => tr.LastTrade);
					break;
				case TradeRowSortType.Rate:
					orderByRows = this.OrderBy(tr => tr.Rate);
					break;
				case TradeRowSortType.TradeVolume:
					orderByRows = this.OrderBy(tr => tr.TradeVolume);
					break;
				case TradeRowSortType.TradeExVolume:
					orderByRows = this.OrderBy(tr => tr.TradeExVolume);
					break;
				case TradeRowSortType.RateChange:
					orderByRows = this.OrderBy(tr => tr.RateChange);
					break;
				// Uses the same RateChange key as the RateChange case.
				case TradeRowSortType.RateChangePoints:
					orderByRows = this.OrderBy(tr => tr.RateChange);
					break;
				case TradeRowSortType.PrevRateChange:
					orderByRows = this.OrderBy(tr => tr.PrevRateChange);
					break;
				case TradeRowSortType.PrevRateChangePoints:
					orderByRows = this.OrderBy(tr => tr.PrevRateChange);
					break;
				case TradeRowSortType.Trades:
					orderByRows = this.OrderBy(tr => tr.Trades);
					break;
				case TradeRowSortType.TradeStage:
					orderByRows = this.OrderBy(tr => tr.TradeStage);
					break;
				case TradeRowSortType.Jumbo:
					orderByRows = this.OrderBy(tr => tr.SpecialTradeCode);
					break;
			}
			// Null when sortType matches no case; the collection is left unchanged.
			if (orderByRows == null)
				return;
			// OrderBy is lazy and reads this collection, so it must be materialized before Clear
			// empties the source.
			var rs = orderByRows.ToList();
			Clear();
			if (order == SortOrder.Ascending)
			{
				for (int i = 0; i < rs.Count; i++)
					Add(rs[i]);
			}
			else
			{
				// Descending re-adds the ascending list in reverse, so rows with equal keys also
				// end up in reverse order.
				for (int i = rs.Count - 1; i >= 0; i--)
					Add(rs[i]);
			}
		}
	}
}
