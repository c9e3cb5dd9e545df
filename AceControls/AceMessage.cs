using System;

namespace Solvelin.Ace.UI
{
	public class AceMessage
	{
		private readonly DateTime m_Received = DateTime.Now;

		#region Properties

		/// <summary>
		/// Returns the local time at which the message was created.
		/// </summary>
		public DateTime Received
		{
			get
			{
				return m_Received;
			}
		}
		#endregion
	}
}
