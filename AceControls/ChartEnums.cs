namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The bar sizes of the chart. The names are those the chart library parses (DataCycle.Parse):
	/// a base and a repeat count. The order matters: cycles from DAY on are historical.
	/// </summary>
	public enum ChartDataCycle
	{
		TICK, MINUTE, MINUTE5, MINUTE10, MINUTE15, MINUTE30, HOUR,
		DAY, WEEK, WEEK2, MONTH, MONTH3, MONTH6, YEAR, YEAR3,
		Custom
	}

	/// <summary>
	/// The periods a chart shows. The order matters: the options before ManualIntraday15Minutes
	/// show one trading day, those from Month on are historical.
	/// </summary>
	public enum ChartPeriodOption
	{
		Auto, Hour, Hour2, Hour4, StartDayToNow, StartDayToTradeEnd,
		ManualIntraday15Minutes,
		Days3, Days5,
		Month, Month3, Month6, YearStart, Year, AllYear
	}

	/// <summary>The kind of historical data a chart shows; Auto takes the item's own kind.</summary>
	public enum HistDataKindDisplay
	{
		Auto, Rates, OriginalRates, Sigma, Yields, Duration, HistSpread, ShortWeekBalanceNisK,
		SmartMoneyT, SmartMoneyM, SmartMoneyF, SmartMoneyP, SmartMoneyE, SmartMoneyN,
		MarketValue, PERatio, PBVRatio, NavRate, RedemptionRate
	}

	/// <summary>Whether the chart's statistic (cursor data) window is shown.</summary>
	public enum ShowStatisticType { Default, Show, Hide, Auto }

	/// <summary>Which theoretic (pre-trade) points intraday charts show.</summary>
	public enum TheoreticPointDisplay { Auto, All, BaseBarOnly, NoTheoretic }

	/// <summary>Where a study opened from the studies tree is placed.</summary>
	public enum StudyOpenMode { MainArea, NewArea, NewAreaAfterMain, InsertAtAreaAfterMain, TnsertAtLastArea }

	/// <summary>The value of a bar a relative point reads.</summary>
	public enum RateType { Close, Open, High, Low }
}
