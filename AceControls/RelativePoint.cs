/*
 * Lets the user pin a reference point on a chart and read how far the price under the mouse lies
 * from it. A double-click on the chart sets the point's date and price from the mouse position and
 * toggles a small marker, which can be dragged and dropped to re-anchor it. While the marker is
 * shown, each mouse move recomputes the difference and raises AfterValueChanged, and a 40 ms timer
 * copies the text into the chart's tooltip. Each chart repaint moves the marker back onto the
 * point's screen position, and ChartDatePoint holds the date and price pair.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Easychart.Finance;
using Easychart.Finance.Win;

namespace Solvelin.Ace.UI
{
	public class RelativePoint
	{
		#region Data Members
		private ChartWinControl m_Chart;
		private Point m_MousePoint;
		/// <summary>
		/// Price under the mouse minus the reference price, recomputed on mouse move; e.g. a
		/// reference of 100 and a mouse price of 103.5 give 3.5.
		/// </summary>
		private double m_Value;
		private ToolTip m_ToolTip;
		private Timer m_ShowToolTipTimer;
		private ChartDatePoint m_RelPoint;
		private RateType m_RateType;
		private SelectedLabel m_Label;
		/// <summary>
		/// Set by mouse moves and cleared by the timer tick, so the tooltip is rewritten at most
		/// once per tick however fast the mouse moves.
		/// </summary>
		private bool m_NeedSetToolTip;

		public event EventHandler AfterValueChanged;
		public event KeyEventHandler KeyDown;
		#endregion

		#region Event Handlers

		#endregion

		#region Standard Methods

		/// <summary>
		/// A null chart still gets the tooltip, timer and label, but no chart events are hooked and
		/// the label is added to no control.
		/// </summary>
		public RelativePoint(ChartWinControl chart)
		{
			m_Chart = chart;
			m_MousePoint = new Point(0,0);
			m_RelPoint = new ChartDatePoint();
			m_RateType = RateType.Close;

			InitControls();

			if (m_Chart == null)
				return;

			AddChartEvents();

		}

		#endregion

		#region Public Methods

		public double Value
		{
			get{ return m_Value;}
		}

		public string DispText
		{
			get
			{
				if (!Enabled)
					return string.Empty;

				// Two decimals after a fixed prefix, so a Value of 3.5 shows as 3.50.
				return string.Format("יחסי: {0:F2}", m_Value);
			}
		}

		public double RelativeRate
		{
			get{return m_RelPoint.Rate;}
		}

		public DateTime RelativeDate
		{
			get{return m_RelPoint.Date; }
		}

		public bool Enabled
		{
			get { return m_Label.Visible; }
			set
			{
				// Returning on an unchanged value keeps a repeated set from clearing the selection
				// or forcing a redraw.
				if (m_Label.Visible == value)
					return;

				m_Label.Visible = value;

				Selected = false;

				// The timer runs only while the marker is shown; hiding also blanks the tooltip so
				// an old difference does not stay on screen.
				if (m_Label.Visible)
					m_ShowToolTipTimer.Start();
				else
				{
					m_ShowToolTipTimer.Stop();
					SetToolTipText(string.Empty);
				}

				m_Chart.NeedRedraw();
			}
		}

		public bool Selected
		{
			get{return m_Label.Selected;}
			set{m_Label.Selected=value;}
		}

		public Size MarkerSize
		{
			get { return m_Label.Size; }
			set 
			{ 
				m_Label.Size = value;
				m_Chart.NeedRedraw();
			}
		}

		public RateType RateType
		{
			get{return m_RateType;}
			set
			{
				m_RateType = value;
				m_Chart.NeedRedraw();
			}
		}

		public Color Brush
		{
			get { return m_Label.BackColor; }
			set 
			{ 
				m_Label.BackColor = value;
				m_Chart.NeedRedraw();
			}
		}
		#endregion

		#region Private Methods

		private void InitControls()
		{
			m_ToolTip = new ToolTip();
			m_ToolTip.ShowAlways = true;

			m_ShowToolTipTimer = new Timer();
			m_ShowToolTipTimer.Interval = 40;
			// The timer starts here whatever the visibility; the tick does nothing while disabled
			// or when no new value is pending.
			m_ShowToolTipTimer.Start();
			m_ShowToolTipTimer.Tick += new EventHandler(m_ShowToolTipTimer_Tick);

			this.InitLabel();
		}

		private void InitLabel()
		{
			m_Label = new SelectedLabel();
			m_Label.Size = new Size(10, 10);
			m_Label.Selected = false;
			m_Label.Visible = false;
			// AllowMove lets the user drag the marker; the MouseUp handler then re-reads the point
			// from where it was dropped.
			m_Label.AllowMove = true;
			m_Label.BackColor = Color.BlueViolet;				

			if (m_Chart != null)
				m_Chart.Controls.Add(m_Label);

			m_Label.KeyDown += new KeyEventHandler(m_Label_KeyDown);
			m_Label.MouseUp+=new MouseEventHandler(m_Label_MouseUp);
		}

		private void m_Label_MouseUp(object sender, MouseEventArgs e)
		{
			if (!m_Label.AllowMove)
				return;

			// Mouse coordinates are relative to the label, so they pass through screen coordinates
			// to become chart client coordinates.
			Point p = m_Label.PointToScreen(new Point(e.X, e.Y));
			Point pChrt = m_Chart.PointToClient(p);

			if(SetRelPointNewValue(pChrt))
			   m_Chart.NeedRedraw();
		}

		private void m_Label_KeyDown(object sender, KeyEventArgs e)
		{
			if (KeyDown != null)
				KeyDown(this, e);
		}

		private void OnAfterValueChanged()
		{
			if (AfterValueChanged != null)
				AfterValueChanged(this, EventArgs.Empty);
		}

		private void AddChartEvents()
		{
			m_Chart.MouseMove += new MouseEventHandler(m_Chart_MouseMove);
			m_Chart.DoubleClick += new EventHandler(m_Chart_DoubleClick);
			m_Chart.NativePaint += new NativePaintHandler(m_Chart_NativePaint);
		}

		private bool SetRelPointNewValue(Point p)
		{
			// Snapshot taken first so that a failure after Date is set but before Rate is read
			// restores both values rather than leaving a mixed point.
			ChartDatePoint oldPoint = new ChartDatePoint(m_RelPoint.Date, m_RelPoint.Rate);
			try
			{
				ObjectPoint objPnt = m_Chart.Chart.GetValueFromPos(p.X, p.Y);
				// The X value is an OLE Automation date, so it converts straight to a DateTime.
				m_RelPoint.Date = DateTime.FromOADate(objPnt.X);
				m_RelPoint.Rate = m_Chart.Chart.GetPriceAt(m_RelPoint.Date, RateTypeToString(m_RateType));
			}
			catch (Exception e)
			{
				Lanralin.Logger.WriteVerbose("ChartTase.RelationPoint: " + e.Message);
				m_RelPoint.SetValue(oldPoint.Date, oldPoint.Rate);
				return false;
			}
			return true;
		}

		private Point GetRelPointPoz()
		{
			// Half the marker size is subtracted to center the marker on the point; a 10x10 marker
			// at (200.4, 50.6) lands at (195, 46) after rounding.
			int RelPointIdx = m_Chart.Chart.DateToIndex(m_RelPoint.Date.ToOADate());
			PointF newPoint = m_Chart.Chart.GetPointAt(RelPointIdx, m_RelPoint.Rate);				
			return new Point( 
					Convert.ToInt32(newPoint.X-MarkerSize.Width/2),
					Convert.ToInt32(newPoint.Y-MarkerSize.Height/2)	);

		}

		public static string RateTypeToString(RateType rt)
		{
			switch (rt)
			{
				case RateType.Close:
					return "CLOSE";
				case RateType.High:
					return "HIGH";
				case RateType.Low:
					return "LOW";
				case RateType.Open:
					return "OPEN";
				// Any other value falls back to the close price, the same as Close.
				default:
					return "CLOSE";
			}
		}
		#endregion

		#region Event Handlers

		private void m_Chart_NativePaint(object sender, NativePaintArgs e)
		{
			if (!Enabled)
				return;
			PointF mousePntF = new PointF();
			mousePntF.X = m_MousePoint.X;
			mousePntF.Y = m_MousePoint.Y;
			// Recomputed on each repaint so the marker stays on the point when the chart's layout
			// changes.
			m_Label.Location = GetRelPointPoz();
		}

		private void m_Chart_DoubleClick(object sender, EventArgs e)
		{
			// A failed read leaves both the point and the marker's visibility unchanged; a
			// successful one moves the point even when the toggle hides the marker.
			if (SetRelPointNewValue(m_MousePoint))
			{
				this.Enabled=!this.Enabled;
				m_Chart.NeedRedraw();
			}
		}

		private void m_Chart_MouseMove(object sender, MouseEventArgs e)
		{
			// The position is kept even while disabled, because a double-click uses it to place
			// the point.
			m_MousePoint.X = e.X;
			m_MousePoint.Y = e.Y;

			if (!Enabled)
				return;

			try
			{
				ObjectPoint objPnt = m_Chart.Chart.GetValueFromPos(m_MousePoint.X, m_MousePoint.Y);
				int ix = m_Chart.Chart.DateToIndex(objPnt.X);
				double rate = m_Chart.Chart.GetPriceAt(DateTime.FromOADate(objPnt.X), RateTypeToString(m_RateType));
				m_Value = rate - RelativeRate;

				m_NeedSetToolTip = true;

				// Raised only after a successful read; on failure the error is logged and the
				// previous Value stays.
				OnAfterValueChanged();
			}
			catch (Exception s)
			{
				Lanralin.Logger.WriteVerbose("ChartTase.RelationPoint: " + s.Message);
			}
		}

		private void m_ShowToolTipTimer_Tick(object sender, EventArgs e)
		{
			if (!(Enabled && m_NeedSetToolTip))
				return;

			m_NeedSetToolTip = false;
			this.SetToolTipText(DispText);		
		}

		private void SetToolTipText(string text)
		{
			m_ToolTip.SetToolTip(m_Chart, text);
		}
		#endregion
	}

	/// <summary>
	/// Mutable date and price pair; the default constructor gives DateTime.MinValue and a price of
	/// 0.
	/// </summary>
	public class ChartDatePoint
	{
		private double m_Rate;
		private DateTime m_Date;

		public ChartDatePoint()
		{
			m_Rate = 0;
			m_Date = DateTime.MinValue;
		}

		public ChartDatePoint(DateTime dt, double rate)
		{
			m_Rate = rate;
			m_Date = dt;
		}

		public double Rate
		{
			get { return m_Rate; }
			set { m_Rate = value; }
		}

		public DateTime Date
		{
			get{return m_Date;}
			set{m_Date=value;}
		}

		public void SetValue(DateTime dt, double rate)
		{
			m_Rate = rate;
			m_Date = dt;
		}
	}
}
