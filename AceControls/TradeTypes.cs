namespace Solvelin.Ace.UI
{
	/// <summary>The column the trades of a trades control are sorted by.</summary>
	public enum TradeRowSortType
	{
		TradeTime, LastTrade, Rate, TradeVolume, TradeExVolume, RateChange, RateChangePoints,
		PrevRateChange, PrevRateChangePoints, Trades, TradeStage, Jumbo
	}
}
