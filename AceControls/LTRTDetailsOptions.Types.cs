/*
 * Declares the nested option kinds, numbered from one, and the delegate signature for
 * minimize-click handlers.
 */
using System.Drawing.Design;
using Lanralin;

namespace Solvelin.Ace.UI
{
	public partial class LTRTDetailsOptions : LTRTDetailsBase
	{
		private enum OptionType
		{
			Call = 1,
			Put,
			Future,
		}

		public delegate void MinimizeClickHandler(object sender, LTRTDetailsEventArgs e);
	}
}
