/*
 * Shows a red marker and tooltip at the point a SearchStudy found. It uses the SearchStudy passed
 * in, or creates one for the same chart when given null, and listens for SearchFinished. On that
 * event the chart's start and end times are set to the search window, and the marker is placed on
 * the result or hidden if nothing was found. Every chart repaint recomputes the marker location,
 * and hovering over the marker refreshes its tooltip.
 */
using System;
using Easychart.Finance.Win;
using System.Windows.Forms;
using System.Drawing;
using Easychart.Finance;
using Easychart.Finance.Objects;
using Lanralin;

namespace Solvelin.Ace.UI
{
	internal class SearchStudyObject
	{
		#region Data Members
		private ChartWinControl m_Chart;
		private SearchStudy m_SearchStudy;
		private SelectedLabel m_Label;
		private ToolTip m_ToolTip;

		public event KeyEventHandler KeyDown;
		#endregion
		#region Event Handlers

		#endregion
		#region Standard Methods
		/// <summary>
		/// The paint handler is hooked only for a non-null chart; the label is created and wired
		/// either way.
		/// </summary>
		public SearchStudyObject(ChartWinControl chart,SearchStudy studySearch)
		{
			m_Chart = chart;
			if(m_Chart!=null)
				m_Chart.NativePaint += new NativePaintHandler(m_Chart_NativePaint);
			
			InitSearchStudy(studySearch);
			InitLabel();
		}

		private void InitSearchStudy(SearchStudy studySearch)
		{
			m_SearchStudy = studySearch;
			if(m_SearchStudy == null)
				m_SearchStudy = new SearchStudy(m_Chart);
			
			m_SearchStudy.SearchFinished += new EventHandler(m_SearchStudy_SearchFinished);
		}

		private void InitLabel()
		{
			m_Label = new SelectedLabel();
			m_Label.Location = new Point(100,100);
			m_Label.Size = new System.Drawing.Size(10,10);
			m_Label.BackColor = Color.Red;
			m_Label.Visible = false;

			m_Label.MouseMove += new MouseEventHandler(m_Label_MouseMove);
			m_Label.KeyDown += new KeyEventHandler(m_Label_KeyDown);

			m_ToolTip = new ToolTip();

			if(m_Chart!=null)
				m_Chart.Controls.Add(m_Label);
		}
		#endregion
		#region Public Methods
		public bool Enabled
		{
			get{return m_Label.Visible;}
			set 
			{
				// Showing or hiding the marker also clears its selection.
				m_Label.Visible = value;
				Selected = false;
			}
		}

		public bool Selected
		{
			get{return m_Label.Selected;}
			set{m_Label.Selected=value;}
		}
		public Color Color
		{
			get{return m_Label.BackColor;}
			set{m_Label.BackColor=value;}
		}
		public Size MarkerSize
		{
			get {return m_Label.Size;}
			set{m_Label.Size=value;}
		}
		public SearchStudy SearchStudy
		{
			get{return m_SearchStudy;}
		}

		public string Hint
		{
			get
			{
				if (!m_SearchStudy.IsAnyFounded)
					return string.Empty;

				// Date and price on two lines, the price to two decimals; empty when the last
				// search found nothing.
				return string.Format("{0}\n{1:F2}", m_SearchStudy.ResultPoint.Date, m_SearchStudy.ResultPoint.Rate);
			}
		}

		#endregion
		#region Private Methods
		private void m_SearchStudy_SearchFinished(object sender,EventArgs e)
		{
			// The chart is switched to the searched window before the marker is positioned.
			m_Chart.StartTime = m_SearchStudy.StartTime;
			m_Chart.EndTime = m_SearchStudy.EndTime;
			SetMarkerValues();
		}

		private Point GetResultPointPoz()
		{
			Point myPoint = new Point();
			// With no result the location is (0, 0), and SetMarkerValues hides the marker in that
			// case.
			if (!m_SearchStudy.IsAnyFounded)
				return myPoint;

			int ix = m_Chart.Chart.DateToIndex(m_SearchStudy.ResultPoint.Date.ToOADate());
			PointF newPoint = m_Chart.Chart.GetPointAt(ix, m_SearchStudy.ResultPoint.Rate);				
			myPoint.X = Convert.ToInt32(newPoint.X-MarkerSize.Width/2);
			myPoint.Y = Convert.ToInt32(newPoint.Y-MarkerSize.Height/2);	
			return myPoint;
		}

		private void SetMarkerValues()
		{
			// A failed search hides the marker and returns here.
			if(!m_SearchStudy.IsAnyFounded)
			{
				Enabled = false;
				return;
			}
			
			m_Label.Location = GetResultPointPoz();
			m_ToolTip.SetToolTip(m_Label,this.Hint);
			// True here, since the failed case returned above.
			Enabled = m_SearchStudy.IsAnyFounded;			
		}		

		#endregion
		#region Event Handlers
		private void m_Chart_NativePaint(object sender,NativePaintArgs e)
		{
			// Recomputed on every paint so the marker stays on the result's screen position when
			// the chart's layout changes.
			m_Label.Location = GetResultPointPoz();
		}

		private void m_Label_MouseMove(object sender, MouseEventArgs e)
		{
			if (!m_SearchStudy.IsAnyFounded)
				return;

			m_ToolTip.SetToolTip(m_Label,this.Hint);
		}

		private void m_Label_KeyDown(object sender, KeyEventArgs e)
		{
			if (KeyDown != null)
				KeyDown(this, e);
		}
		#endregion
	}
}
