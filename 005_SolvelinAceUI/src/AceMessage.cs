using System;

namespace Solvelin.Ace.UI
{
	public class AceMessage
	{
		#region Properties

		/// <summary>
		/// Returns the current local time on every read rather than a stored receipt time.
		/// </summary>
		public DateTime Received
		{
			get
			{
				return DateTime.Now;
			}
		}
		#endregion
	}
}
