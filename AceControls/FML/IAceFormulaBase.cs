namespace FML
{
	/// <summary>A formula of Ace's own: how the chart treats the study it makes.</summary>
	public interface IAceFormulaBase
	{
		bool IsDependOnMain { get; }
		int DependOnItemAtIndex { get; }
		bool IsEditable { get; }
		bool IsInternal { get; }
		string Text { get; }
	}
}
