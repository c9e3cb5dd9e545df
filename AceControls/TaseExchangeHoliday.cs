/*
 * Treats a date as a holiday when the shared HolidaysManager lists it, and otherwise defers to the
 * base LocalExchangeHoliday check.
 */
using System;
using Easychart.Finance;
using Lanralin;

namespace Solvelin.Ace.UI
{
	public class TaseExchangeHoliday : LocalExchangeHoliday
	{
		public TaseExchangeHoliday()
			: base()
		{
		}

		#region Data Members

		#endregion

		#region Event Handlers

		#endregion

		#region Standard Methods

		#endregion

		#region Public Methods

		public override bool IsHoliday(DateTime date)
		{
            if (HolidaysManager.Instance.IsHoliday(date))
                return true;

			if (base.IsHoliday(date))
				return true;

			return false;
		}

		#endregion

		#region Private Methods

		#endregion
	}
}
