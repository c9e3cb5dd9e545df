/*
 * Hosts a MonthCalendar on a ToolStrip and exposes one selected date through Value.
 */
using System;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	public class ToolStripMonthCalendar : ToolStripControlHost
	{
		public ToolStripMonthCalendar() 
			: base(new MonthCalendar())
		{
		}

		public override string Text
		{
			get
			{
				if (DesignMode) return string.Empty;
				return base.Text;
			}
			set
			{
				if (DesignMode && value == string.Empty) return;
				base.Text = value;
			}
		}

		public MonthCalendar MonthCalendar
		{
			get { return Control as MonthCalendar; }
		}

		public DateTime Value
		{
			// Reading has a side effect: any range selection is collapsed to its start date.
			get 
			{
				// clear date range selection
				MonthCalendar.SelectionEnd = MonthCalendar.SelectionStart;
				return MonthCalendar.SelectionStart;
			}
			set 
			{
				// Equal values are skipped; otherwise start and end are both set, so exactly one
				// day is selected.
				if (value == MonthCalendar.SelectionStart) return;
				MonthCalendar.SelectionStart = value;
				MonthCalendar.SelectionEnd = value;
			}
		}
	}
}
