namespace Solvelin.Ace.UI
{
	/// <summary>Where a ticker's text moves: Auto goes along the control's longer side.</summary>
	public enum TickerDirection { Auto, Left, Right, Up, Down }

	/// <summary>What stops a ticker for a while.</summary>
	public enum TickerSuspendMode { None, Hover, MouseDown }

	public enum ScrollerOrientation { Horizontal, Vertical }

	/// <summary>How a scroller places its lines: one under the other (Stairs), or in pages.</summary>
	public enum ScrollerAlignment { Normal, Stairs, PageUpDown }
}
