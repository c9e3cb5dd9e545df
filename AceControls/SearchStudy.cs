/*
 * Finds a bar within a date window where a named formula's data satisfies a supplied comparer, and
 * reports its date and closing price. Search runs the lookup, stores whether it succeeded, then
 * raises SearchFinished. The lookup evaluates the formula over the chart's data, cuts out the
 * index range between StartTime and EndTime, passes it to DoubleArrayComparer and maps the
 * returned offset back to a chart index.
 */
using System;
using System.Collections;
using Lanralin;
using Easychart.Finance;
using Easychart.Finance.Win;

namespace Solvelin.Ace.UI
{
	public class SearchStudy
	{
		#region Data Members
		private string m_Study;
		private DateTime m_StartTime;
		private DateTime m_EndTime;
		private Easychart.Finance.Win.ChartWinControl m_Chart;
		private ChartDatePoint m_ResultPoint;
		private Boolean m_IsAnyFound;
		#endregion
		#region Event Handlers
		public event EventHandler SearchFinished;
		#endregion
		#region Standard Methods

		public SearchStudy(ChartWinControl chart)
		{
			m_Chart = chart;
			ResetValues();
		}

		private void OnSearchFinished()
		{
			if(SearchFinished != null)
				SearchFinished(this,EventArgs.Empty);
		}

		#endregion

		#region Public Methods

		public string Study
		{
			get{return m_Study;}
		}

		public ChartDatePoint ResultPoint
		{
			get{return m_ResultPoint;}
		}

		public DateTime StartTime
		{
			get{return m_StartTime;} 
			set 
			{
				if (value == m_StartTime)
					return;
				m_StartTime = value; 
			}
		}

		public DateTime EndTime
		{
			get{return m_EndTime;} 
			set 
			{
				if (value == m_EndTime)
					return;
				m_EndTime = value; 
			}
		}

		public bool IsAnyFounded
		{
			get{return m_IsAnyFound;}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Returns null when the formula's type name contains ERROR in any letter case or when any
		/// step throws, so callers need only a null check.
		/// </summary>
		public static double[] GetStudyData(ChartWinControl chart,string study)
		{
			try
			{
				FormulaBase FR = FormulaBase.GetFormulaByName(study);
				if(FR.TypeName.ToUpper().IndexOf("ERROR")!=-1)
					return null; //if error
				return FR.GetFormulaData(chart.Chart.DataProvider, study).Data;

			}
			catch
			{return null;}
		}

		private double[] GetStudyData()
		{
			return GetStudyData(m_Chart,m_Study);
		}

		private double[] GetDataInRange(double[] StudyData,int startIdx,int endIdx)
		{
			try
			{
				//if not ok return
				if(startIdx>endIdx|| StudyData == null || StudyData.GetLength(0) < startIdx || StudyData.GetLength(0) < endIdx)
					return null;

				// Inclusive at both ends: indexes 10 to 14 give 5 values.
				int Size = endIdx - startIdx+1;
				double[] studyDataInRange = new double[Size];
				Array.Copy(StudyData, startIdx,studyDataInRange, 0, Size);		
				return studyDataInRange;
			}
			catch{return null;}
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// The window is taken from the chart's current start and end times; with no chart nothing
		/// is set and ResultPoint stays null.
		/// </summary>
		public void ResetValues()
		{
			if(m_Chart==null)
				return;

			m_Study = "MAIN";
			m_StartTime = m_Chart.StartTime;
			m_EndTime = m_Chart.EndTime;
			m_ResultPoint = new ChartDatePoint();
		}

		private bool StartSearch(string studyName,System.Collections.IComparer compare)
		{
			// Cleared first so that every failed return below leaves MinValue and NaN rather than
			// an earlier hit.
			if(m_ResultPoint != null)
			{
				m_ResultPoint.Date = DateTime.MinValue;
				m_ResultPoint.Rate = double.NaN;
			}

			if(m_Chart == null||compare == null)
				return false;

			if (string.IsNullOrEmpty(studyName))
				m_Study = "MAIN";
			else
				m_Study = studyName;

			double[] studyData = GetStudyData();
			int startIdx = m_Chart.Chart.DateToIndex(m_StartTime);
			int endIdx = m_Chart.Chart.DateToIndex(m_EndTime);			
			double[] studyDataInRange = GetDataInRange(studyData,startIdx,endIdx);
			if(studyDataInRange == null)
				return false;

			DoubleArrayComparer comparer = new DoubleArrayComparer();
			if(!comparer.Compare(studyDataInRange,compare))
				return false;
					
			// The comparer's index is relative to the cut-out range, so a start of 120 and an
			// offset of 7 give chart index 127.
			int resIndex = startIdx + comparer.Index;

			try
			{
				m_ResultPoint.Date = DateTime.FromOADate(m_Chart.Chart.IndexToDoubleDate(resIndex));
				// The reported price is the close, whatever study was searched.
				m_ResultPoint.Rate = m_Chart.Chart.GetPriceAt(m_ResultPoint.Date, "CLOSE");
			}
			catch{return false;}
			
			return true;
		}

		public bool Search(string studyName,System.Collections.IComparer compare)
		{
			// Stored before the event fires so handlers can read IsAnyFounded; the event is raised
			// on failure too.
			m_IsAnyFound = StartSearch(studyName,compare);
			OnSearchFinished();
			return m_IsAnyFound;
		}
		#endregion
	}
}
