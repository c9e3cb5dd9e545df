namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Which item of a chain LTRTDetails shows for its field: the one of the highest value
	/// (Maximal, "leading in") or of the lowest (Minimal, "last in").
	/// </summary>
	public enum FilterDirection
	{
		Maximal,
		Minimal
	}
}
