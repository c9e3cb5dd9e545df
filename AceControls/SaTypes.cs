namespace Solvelin.Ace.UI
{
	/// <summary>The tree button of a financial-statement row title.</summary>
	public enum TreeButtonType { Plus, Minus }

	/// <summary>How a statement's values are restated: as reported (Gross), nominal, or by an index.</summary>
	public enum AmortMethod { Gross, NominalShekel, NominalDollar, Cpi, Dollar, CADDollar, Company }

	/// <summary>The currency or percent a statement's values are shown in.</summary>
	public enum DisplayMode { ReportCoin, Original, Shekels, Dollars, InternalPercent, RelativePercent }

	/// <summary>
	/// The quarters a statement shows: all of them, or those ending in month 3, 6, 9 or 12 (the
	/// value times 3).
	/// </summary>
	public enum SaGridCollumnViewMode { Quarterly, Q1, HalfYear, NineMonths, Annual }
}
