/*
 * A panel painted with a two-color diagonal hatch that moves to a target point on a 50 ms timer.
 * Setting Destination stores the target and starts the timer unless the panel is already there.
 * The next tick moves Location to the target in one step, and the tick after that sees the match
 * and stops the timer. The color setters do not invalidate, so a new color shows at the next
 * repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	public class SplitLine : Panel
	{
		private Timer m_Timer;
		private Point m_Destination = Point.Empty;

		public SplitLine()
		{
			m_Timer = new Timer();
			m_Timer.Tick += Timer_Tick;
			m_Timer.Interval = 50;
		}
		
		private void Timer_Tick(object sender, EventArgs e)
		{
			if (Location == m_Destination)
			{
				m_Timer.Stop();
				return;
			}
			Location = m_Destination;
		}
		
		public Point Destination
		{
			set
			{
				m_Destination = value;
				if(value == Location)
				{
					m_Timer.Stop();
					return;
				}
				if(!m_Timer.Enabled)
					m_Timer.Start();
			}
		}

		#region Drawing

		#region BackHatchColor
		private Color m_BackHatchColor = Color.Red;
		public Color BackHatchColor
		{
			get { return m_BackHatchColor; }
			set { m_BackHatchColor = value; }
		}
		#endregion
		
		#region ForeHatchColor
		private Color m_ForeHatchColor = Color.White;
		public Color ForeHatchColor
		{
			get { return m_ForeHatchColor; }
			set { m_ForeHatchColor = value; }
		}
		#endregion
		
		private void Draw(PaintEventArgs e)
		{
			using (var hb = new HatchBrush(HatchStyle.LightDownwardDiagonal,
											  m_ForeHatchColor, m_BackHatchColor))
			{
				// Only the clip rectangle is filled, and OnPaintBackground and OnPaint share this
				// method, so background and foreground paint the same hatch.
				e.Graphics.FillRectangle(hb, e.ClipRectangle);
			}
		}
		
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			Draw(e);
		}
		
		protected override void OnPaint(PaintEventArgs e)
		{
			Draw(e);
		}

		#endregion
	}
}
