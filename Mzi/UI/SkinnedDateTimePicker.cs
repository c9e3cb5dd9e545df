/*
 * Draws a DateTimePicker by hand: the value as text in the current culture's pattern for its
 * Format, a flat drop-down button along the right edge, and a solid border in BorderColor.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace Solvelin.Ace.UI
{
	public class SkinnedDateTimePicker : DateTimePicker
	{
		public SkinnedDateTimePicker()
		{
			SetStyle(ControlStyles.UserPaint, true);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			string formatString = "";

			// A Format outside these four cases leaves formatString empty, which DateTime.ToString
			// treats as the general format.
			switch (Format)
			{
				case DateTimePickerFormat.Custom:
					formatString = CustomFormat;
					break;

				case DateTimePickerFormat.Long:
					formatString = Thread.CurrentThread.CurrentCulture.DateTimeFormat.LongDatePattern;
					break;

				case DateTimePickerFormat.Short:
					formatString = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
					break;

				case DateTimePickerFormat.Time:
					formatString = Thread.CurrentThread.CurrentCulture.DateTimeFormat.LongTimePattern;
					break;
			}

			using (Brush b = new SolidBrush(ForeColor))
			{
				e.Graphics.DrawString(Value.ToString(formatString), Font, b, 0, 2);
			}

			// The button fills the rightmost 20 pixels at full height; a 92-pixel-wide client area
			// puts it at x 72.
			ControlPaint.DrawComboButton(e.Graphics, new Rectangle(ClientRectangle.Left + ClientRectangle.Width - 20,
				ClientRectangle.Top, 20, ClientRectangle.Height), ButtonState.Flat);

			ControlPaint.DrawBorder(e.Graphics, DisplayRectangle, BorderColor, ButtonBorderStyle.Solid);
		}

		public Color BorderColor { get; set; }
	}
}
