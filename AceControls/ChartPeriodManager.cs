/*
 * Keeps a chart control's visible time window in step with a selected period option. Setting
 * ChartPeriodOption, Item or the view start or end times runs RefreshChartPeriod. That method
 * works out m_StartTime and m_EndTime from the option, the trade-session times and holiday dates,
 * optionally snaps them to a fixed bar count, pushes them to the chart, reads back what the chart
 * kept and raises DataChanged. A 60-second timer and holiday updates re-run the refresh, moved
 * onto the AceBar control's thread when needed. Static members build shared ExchangeIntraday
 * session definitions per exchange type, plus helpers that relate period options to data cycles.
 */
using System;
using System.Windows.Forms;
using Easychart.Finance;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// One instance drives one chart; it registers itself with the HolidaysManager singleton, so
	/// Destroy must be called to unregister it and stop its timer.
	/// </summary>
	public class ChartPeriodManager : IHolidaysListener
	{
		/// <summary>
		/// When true, the StartDayToNow and StartDayToTradeEnd periods widen the session edges to
		/// match the chart's IntradayInfo range; the constructor sets it to true.
		/// </summary>
		public bool SymmetricalCompare{get;set;}
		private Easychart.Finance.Win.ChartWinControl m_Chart;
		/// <summary>
		/// A WinForms timer that re-runs the refresh every 60 seconds. RefreshChartPeriod stops it
		/// while working and restarts it afterwards, so each countdown begins when the last refresh
		/// finished.
		/// </summary>
		private Timer m_Timer;
		private DateTime m_PrevEndTime;
		/// <summary>
		/// The span shown in Auto mode; TimeSpan.MinValue marks that no span is stored, and the
		/// refresh then reads the span from the chart again.
		/// </summary>
		private TimeSpan m_AutoPeriod;
        #region ExchangeIntraday
        /// <summary>
        /// Lazily built in the static properties below and shared by every instance, so a change to
        /// one of these objects affects all charts that use it.
        /// </summary>
        private static ExchangeIntraday m_IsraelExchangeIntraday, m_IntlExchangeIntraday, m_UnknownExchangeIntraday;
        private static IExchangeHoliday m_IsraelExchangeHolidy, m_IntlExchangeHolidy, m_UnknownExchangeHolidy;
        #endregion

		#region Event

		/// <summary>
		/// Raised at the end of every refresh, on chart view changes, and when TotalBars or
		/// Interval changes.
		/// </summary>
		public event EventHandler DataChanged;

		#endregion		

		#region Members

		/// <summary>
		/// Starts at Days5; fields assigned directly here and in SetStartTimeValue/SetEndTimeValue
		/// do not trigger a refresh, unlike the property setter.
		/// </summary>
		private ChartPeriodOption m_ChartPeriodOption = ChartPeriodOption.Days5;
		/// <summary>
		/// DateTime.MinValue means the start has not been set yet; the ViewEndTime setter and the
		/// Auto refresh test for it.
		/// </summary>
		private DateTime m_StartTime = DateTime.MinValue;
		private DateTime m_EndTime = DateTime.MinValue;
		/// <summary>
		/// Holds int.MinValue until assigned; the fixed-bar code checks TotalBars &lt; 1 or
		/// TotalBars &gt; 0 and so skips work while it is unset.
		/// </summary>
		private int m_TotalBars = int.MinValue;
		private bool m_ShowFixedBarsNumber = false;
		private Lanralin.Core.Item m_Item;
		#endregion

		/// <summary>
		/// A null chart leaves the manager inert: no view handler, no timer and no holiday
		/// registration, and IsValid makes RefreshChartPeriod return at once.
		/// </summary>
		public ChartPeriodManager(Easychart.Finance.Win.ChartWinControl chart)
		{
			this.m_Chart = chart;
			SymmetricalCompare = true;
			if(this.m_Chart == null)
				return;
			this.m_Chart.ViewChanged += new ViewChangedHandler(m_Chart_ViewChanged);

			InitializeTimer();
		}

		/// <summary>
		/// Copies the range the chart now shows, for example after the user scrolls or zooms, so
		/// the non-Auto getters and the next refresh start from it.
		/// </summary>
		private void m_Chart_ViewChanged(object sender, ViewChangedArgs e)
		{
			this.m_StartTime = m_Chart.StartTime;
			this.m_EndTime = m_Chart.EndTime;

			OnDataChanged();
		}

		private bool DateEmpty(DateTime dt)
		{
			return dt.Year == 1;
		}

        /// <summary>
        /// The type returned by BursaTradePeriod.GetExchangeType picks which shared session
        /// definition applies; any type other than ISR or US gets the unknown-exchange one.
        /// </summary>
        public static ExchangeIntraday GetExchangeIntraday(Lanralin.Core.Item item)
        {
            switch (BursaTradePeriod.GetExchangeType(item))
            {
                case BursaTradePeriod.ItemExchangeType.ISR: return IsraelExchangeIntraday;
                case BursaTradePeriod.ItemExchangeType.US: return IntlExchangeIntraday;
                default: return UnknownExchangeIntraday;
            }
        }

        public static ExchangeIntraday IsraelExchangeIntraday
        {
            get
            {
                // Built once on first access; later calls return the same object with its single
                // TimePeriod from the exchange start to end times.
                if (m_IsraelExchangeIntraday == null)
                {
                    DateTime start = BursaTradePeriod.IsraelExchangeStartTime;
                    DateTime end = BursaTradePeriod.IsraelExchangeEndTime;
                    m_IsraelExchangeIntraday = new ExchangeIntraday();
                    m_IsraelExchangeIntraday.Add(new TimePeriod(start.ToOADate(), end.ToOADate()));
                    // The offset is taken from the library's UK definition plus two, the same
                    // value used by all three session definitions.
                    m_IsraelExchangeIntraday.TimeZone = ExchangeIntraday.UK.TimeZone + 2;
                    m_IsraelExchangeIntraday.ShowFirstXLabel = true;
                    m_IsraelExchangeIntraday.NativeCycle = true;

                    // Links the session to the exchange's holiday calendar so non-trading days can
                    // be handled by the library.
                    m_IsraelExchangeIntraday.ExchangeHoliday =  IsraelExchangeHolidy;
                }
                return m_IsraelExchangeIntraday;
            }
        }

        public static ExchangeIntraday IntlExchangeIntraday
        {
            get
            {
                if (m_IntlExchangeIntraday == null)
                {
                    DateTime start = BursaTradePeriod.IntlExchangeStartTime;
                    DateTime end = BursaTradePeriod.IntlExchangeEndTime;
                    m_IntlExchangeIntraday = new ExchangeIntraday();
                    m_IntlExchangeIntraday.Add(new TimePeriod(start.ToOADate(), end.ToOADate()));
                    m_IntlExchangeIntraday.TimeZone = ExchangeIntraday.UK.TimeZone + 2;
                    m_IntlExchangeIntraday.ShowFirstXLabel = true;
                    m_IntlExchangeIntraday.NativeCycle = true;

                    m_IntlExchangeIntraday.ExchangeHoliday = IntlExchangeHolidy;
                }
                return m_IntlExchangeIntraday;
            }
        }

        public static ExchangeIntraday UnknownExchangeIntraday
        {
            get
            {
                if (m_UnknownExchangeIntraday == null)
                {
                    DateTime start = BursaTradePeriod.UnknownExchangeStartTime;
                    DateTime end = BursaTradePeriod.UnknownExchangeEndTime;
                    m_UnknownExchangeIntraday = new ExchangeIntraday();
                    m_UnknownExchangeIntraday.Add(new TimePeriod(start.ToOADate(), end.ToOADate()));
                    m_UnknownExchangeIntraday.TimeZone = ExchangeIntraday.UK.TimeZone + 2;
                    m_UnknownExchangeIntraday.ShowFirstXLabel = true;
                    m_UnknownExchangeIntraday.NativeCycle = true;

                    m_UnknownExchangeIntraday.ExchangeHoliday = UnknownExchangeHolidy;
                }
                return m_UnknownExchangeIntraday;
            }
        }

        /// <summary>
        /// Builds a new session object with the given hours and copies time zone, label, cycle and
        /// holiday settings from baseex, so the shared definition stays unchanged; the holiday
        /// object itself is shared by reference.
        /// </summary>
        public static ExchangeIntraday CreateExchangeIntraday(ExchangeIntraday baseex, DateTime start, DateTime end)
        {
            ExchangeIntraday intraday = new ExchangeIntraday();
            intraday.Add(new TimePeriod(start.ToOADate(), end.ToOADate()));
            intraday.TimeZone = baseex.TimeZone;
            intraday.ShowFirstXLabel = baseex.ShowFirstXLabel;
            intraday.NativeCycle = baseex.NativeCycle;
            intraday.ExchangeHoliday = baseex.ExchangeHoliday;

            return intraday;
        }

        /// <summary>
        /// Widens baseex to the earliest opening and latest closing among the exchanges of all
        /// listed items. With an empty or null list, baseex comes back as given; with a null
        /// baseex, the session for a null item is the starting point.
        /// </summary>
        public static ExchangeIntraday CreateExchangeIntraday(ExchangeIntraday baseex, Lanralin.Core.ItemInfoList itemList)
        {
            if (itemList == null || itemList.Count == 0)
                return baseex;

            if(baseex == null)
                baseex = GetExchangeIntraday(null);

            // Only the first TimePeriod of each session is looked at.
            DateTime start = DateTime.FromOADate(baseex[0].Time1);
            DateTime end = DateTime.FromOADate(baseex[0].Time2);

            for (int n = 0; n < itemList.Count; n++)
            {
                ExchangeIntraday intraday = GetExchangeIntraday(itemList[n]);
                if (intraday == null && intraday.Count== 0)
                    continue;
                // Times are compared through ChartItemPoints.CompareTimes. The kept value is
                // rebuilt on year 1, day 1, with hour and minute only, so seconds are dropped; for
                // example, an opening at 09:45:30 becomes 09:45.
                DateTime time = DateTime.FromOADate(intraday[0].Time1);
                if (ChartItemPoints.CompareTimes(start, time) > 0)
                    start = new DateTime(1, 1, 1, time.Hour, time.Minute, 0);

                time = DateTime.FromOADate(intraday[0].Time2);
                if (ChartItemPoints.CompareTimes(end, time) < 0)
                    end = new DateTime(1, 1, 1, time.Hour, time.Minute, 0);
            }
            
            // The widened hours go through the first overload, so the result is a new object
            // carrying baseex's other settings.
            return CreateExchangeIntraday(baseex, start, end);
        }

        /// <summary>
        /// The Israeli exchange gets a TaseExchangeHoliday calendar; the international and unknown
        /// exchanges each get their own plain ExchangeHoliday instance.
        /// </summary>
        public static IExchangeHoliday IsraelExchangeHolidy
        {
            get
            {
                if (m_IsraelExchangeHolidy == null)
                    m_IsraelExchangeHolidy = new TaseExchangeHoliday();

                return m_IsraelExchangeHolidy;
            }
        }

        public static IExchangeHoliday IntlExchangeHolidy
        {
            get
            {
                if (m_IntlExchangeHolidy == null)
                    m_IntlExchangeHolidy = new ExchangeHoliday();

                return m_IntlExchangeHolidy;
            }
        }

        public static IExchangeHoliday UnknownExchangeHolidy
        {
            get
            {
                if (m_UnknownExchangeHolidy == null)
                    m_UnknownExchangeHolidy = new ExchangeHoliday();

                return m_UnknownExchangeHolidy;
            }
        }

		#region properties
		public ChartPeriodOption ChartPeriodOption
		{
			get { return m_ChartPeriodOption; }
			// Assigning the same option does nothing; a new option triggers a full refresh at
			// once.
			set
			{
				if(m_ChartPeriodOption == value)
					return;

				m_ChartPeriodOption = value; 

				RefreshChartPeriod();
			}
		}

		public TimeSpan AutoPeriod
		{
			get{return m_AutoPeriod;}
			set{m_AutoPeriod = value;}
		}

		public DateTime ViewStartTime
		{
			get
			{
				// In Auto mode the chart's own range is returned, because user scrolling can move
				// it; other options return the range this manager last computed.
				return ChartPeriodOption == ChartPeriodOption.Auto ? m_Chart.StartTime : m_StartTime;
			}
			set
			{
                // Only a change of calendar date counts; a new time on the same date is ignored.
                if (m_StartTime.Date == value.Date)
                    return;
                // When the new date is before the end of today and not after the current end date,
                // the old start time-of-day is kept on the new date. For example, a start at 10:15
                // moved to an earlier date stays at 10:15 on that date. Otherwise the value is
                // used exactly as given.
                bool isAuto = value < DateTime.Today.AddDays(1).AddMilliseconds(-1) && m_EndTime != DateTime.MinValue && value.Date <= m_EndTime.Date;
                DateTime dt = value, start = this.m_StartTime;
                if (isAuto)
                {
                    dt = value.Date;
                    dt = dt.AddHours(start.Hour);
                    dt = dt.AddMinutes(start.Minute);
                    dt = dt.AddSeconds(start.Second);
                    start = dt.AddMilliseconds(start.Millisecond);
                }

                // This switches the manager to Auto, clears the stored span and hands the start to
                // the chart.
                SetStartTimeValue(isAuto ? start : value);

				// Fixed-bar mode is turned off during the refresh so the Auto branch keeps the
				// chosen start instead of recomputing it from TotalBars. It is then restored so
				// SaveCurrentBarsView records either the resulting bar count or the new span.
				bool show = this.ShowFixedBarsNumber;
				this.ShowFixedBarsNumber = false;
				RefreshChartPeriod();
				this.ShowFixedBarsNumber = show;
                SaveCurrentBarsView();
			}
		}

		public DateTime ViewEndTime
		{
			get
			{
				return ChartPeriodOption == ChartPeriodOption.Auto ? m_Chart.EndTime : m_EndTime;
			}
			set
			{
                if (m_EndTime.Date == value.Date)
                    return;
                // The old end time-of-day is kept on the new date only when a start exists and the
                // new date is not before the start date.
                bool isAuto = this.m_StartTime != DateTime.MinValue && value.Date >= this.m_StartTime.Date;
                DateTime dt = value, end = this.m_EndTime;
                if (isAuto)
                {
                    dt = value.Date;
                    dt = dt.AddHours(end.Hour);
                    dt = dt.AddMinutes(end.Minute);
                    dt = dt.AddSeconds(end.Second);
                    end = dt.AddMilliseconds(end.Millisecond);
                }
                SetEndTimeValue(isAuto ? end : value);

                bool show = this.ShowFixedBarsNumber;
                this.ShowFixedBarsNumber = false;
				RefreshChartPeriod();
                this.ShowFixedBarsNumber = show;
                SaveCurrentBarsView();
			}
		}

		public bool ShowFixedBarsNumber
		{
			get { return m_ShowFixedBarsNumber; }
			set
			{
				if(m_ShowFixedBarsNumber == value)
					return;

				m_ShowFixedBarsNumber = value;
			}
		}

		/// <summary>
		/// Values below 5 are stored as 5. The equality check compares the raw value, so setting 3
		/// twice stores 5 both times and raises DataChanged twice.
		/// </summary>
		public int TotalBars
		{
			get
			{
				return m_TotalBars;
			}
			set
			{
				if(m_TotalBars == value)
					return;

				m_TotalBars = value;

				if(m_TotalBars < 5)
					m_TotalBars = 5;
				OnDataChanged();
			}
		}

		public Lanralin.Core.Item Item
		{
			get { return m_Item; }
			// A new item clears m_PrevEndTime and recomputes the window for the current option.
			set
			{
				if(m_Item == value)
					return;

				m_Item = value;

                m_PrevEndTime = DateTime.MinValue;

                RefreshChartPeriod();
			}
		}

		public int Interval
		{
			get{return m_Timer.Interval;}
			// Stopping and restarting makes the new interval count from now, not from the last
			// tick.
			set
			{
				if(m_Timer.Interval == value)
					return;

				m_Timer.Stop();
				m_Timer.Interval = value;
				m_Timer.Start();

				OnDataChanged();
			}
		}
        #endregion

		#region methods

        DateTime GetStartDateTime()
        {
            return BursaTradePeriod.StartTradeTime(m_Chart.Symbol);
        }
        /// <summary>
        /// Returns false and leaves both outputs at DateTime.MinValue when the chart has no
        /// intraday session; otherwise it reads only the first session period.
        /// </summary>
        private bool TryGetIntradayInfoTimes(out DateTime start, out DateTime end)
        {
            start = end = DateTime.MinValue;
            if (m_Chart.IntradayInfo == null || m_Chart.IntradayInfo.Count == 0)
                return false;
            start = DateTime.FromOADate(m_Chart.IntradayInfo[0].Time1);
            end = DateTime.FromOADate(m_Chart.IntradayInfo[0].Time2);
            return true;
        }

		private void InitializeTimer()
		{
			m_Timer = new Timer();
			m_Timer.Interval = 60000;
			m_Timer.Tick += new EventHandler(RefreshChartPeriodTick);
			m_Timer.Start();

            // Registration makes this object receive OnHolidaysUpdate calls until Destroy
            // unregisters it.
            HolidaysManager.Instance.RegisterListener(this);
		}

		public void Destroy()
		{
			// A null timer means Destroy already ran, so repeat calls return early.
			if(m_Timer == null)
				return;

			m_Timer.Stop();
			m_Timer.Tick-=new EventHandler(RefreshChartPeriodTick);
			m_Timer = null;

            HolidaysManager.Instance.UnRegisterListener(this);
		}

        public void OnHolidaysUpdate()
        {
            // Routed through DoRefreshChartPeriod so the refresh runs on the AceBar control's
            // thread even if this call comes from another one.
            DoRefreshChartPeriod();
        }

        /// <summary>
        /// Cached so repeated cross-thread refreshes reuse one delegate.
        /// </summary>
        VoidDelegateVoid m_RefreshChartPeriod;

        void DoRefreshChartPeriod()
        {
            // When called off the UI thread, the parameterless refresh is queued with BeginInvoke,
            // and this method returns before the refresh runs.
            if (MziGui.Application.AceBar.InvokeRequired)
            {
                if (m_RefreshChartPeriod == null)
                    m_RefreshChartPeriod = new VoidDelegateVoid(this.RefreshChartPeriod);
                MziGui.Application.AceBar.BeginInvoke(m_RefreshChartPeriod);
            }
            else
                RefreshChartPeriod();
        }

        private void RefreshChartPeriodTick(object sender, EventArgs e)
        {
            DoRefreshChartPeriod();
		}

		bool IsValid()
		{
			return m_Chart != null;
		}

		/// <summary>
		/// Writes the field rather than the ChartPeriodOption property, so switching to Auto here
		/// does not itself cause a refresh. Clearing the span makes the next Auto refresh read it
		/// from the chart.
		/// </summary>
		void SetStartTimeValue(DateTime dt)
		{
			this.m_ChartPeriodOption = ChartPeriodOption.Auto;
			this.m_StartTime = dt;
			this.m_AutoPeriod = TimeSpan.MinValue;
			this.m_Chart.StartTime = m_StartTime;
		}

		void SetEndTimeValue(DateTime dt)
		{
			this.m_ChartPeriodOption = ChartPeriodOption.Auto;
			this.m_EndTime = dt;
			this.m_AutoPeriod = TimeSpan.MinValue;
			this.m_Chart.EndTime = m_EndTime;
		}

		/// <summary>
		/// Counts bars inclusively between the chart's start and end indexes; for example, indexes
		/// 10 and 39 give 30. Returns 1 when no data is bound.
		/// </summary>
		public int GetCurrentViewTotalBars()
		{
			if(m_Chart.Chart.DataProvider == null)
				return 1;

			return m_Chart.Chart.DateToIndex(m_Chart.Chart.EndTime) - m_Chart.Chart.DateToIndex(m_Chart.Chart.StartTime) + 1;
		}

		/// <summary>
		/// Records the current view so later refreshes can reproduce it. In fixed-bar mode it
		/// stores the bar count, which is clamped to at least 5. Otherwise, in Auto mode only, it
		/// stores the time span.
		/// </summary>
		public void SaveCurrentBarsView()
		{
			if(ShowFixedBarsNumber)
			{
				TotalBars = GetCurrentViewTotalBars();
			}
			else
			{
				if(ChartPeriodOption == ChartPeriodOption.Auto)
				{
					m_AutoPeriod = m_Chart.EndTime - m_Chart.StartTime;
				}
			}
		}

        /// <summary>
        /// Shows the last TotalBars bars of the data. With 100 bars and TotalBars 30, the indexes
        /// are 70 to 99. With 20 bars, the start would be -10, so it becomes 0 and the end becomes
        /// 29, past the last bar.
        /// </summary>
        public void SetCycleFixedBarsView()
        {
            if (!ShowFixedBarsNumber || m_Chart.Chart.DataProvider == null)
                return;
            
            // Binding first makes DataProvider.Count and the index-to-date mapping reflect the
            // current data.
            m_Chart.TryImmediateBindData();

            int totalBars = TotalBars;
            int endIndex = m_Chart.Chart.DataProvider.Count - 1;
            int startIndex = endIndex - totalBars + 1;
            if (startIndex < 0)
            {
                startIndex = 0;
                endIndex = totalBars - 1;
            }

            // Both setters switch the manager to Auto, so the following refresh takes the Auto
            // branch.
            SetStartTimeValue(m_Chart.Chart.IndexToDate(startIndex));
            SetEndTimeValue(m_Chart.Chart.IndexToDate(endIndex));

            RefreshChartPeriod();
        }

		/// <summary>
		/// Called from RefreshChartPeriod to match number of bars to required period
		/// Adjusting start time and end time only
		/// </summary>
		private void SetPeriodFixedBarsView()
		{
			// Keeps the start bar and moves the end so exactly TotalBars bars are covered. The
			// chart is not updated here; RefreshChartPeriod pushes the fields afterwards.
			if(TotalBars < 1 || m_Chart.Chart.DataProvider == null)
				return;

            m_Chart.TryImmediateBindData();

            int startIndex = m_Chart.Chart.DateToIndex(m_StartTime);

            int endIndex = startIndex + TotalBars - 1;

			m_StartTime = this.m_Chart.Chart.IndexToDate(startIndex);
			m_EndTime = m_Chart.Chart.IndexToDate(endIndex);
		}

		/// <summary>
		/// Does nothing unless fixed-bar mode is on. Auto re-anchors to the last bars of the data;
		/// other options rerun their own calculation, which then applies the bar count.
		/// </summary>
		public void ForceResetCurrentChartView()
		{
			if(!ShowFixedBarsNumber)
				return;

			if(ChartPeriodOption != ChartPeriodOption.Auto)
			{
				RefreshChartPeriod();
			}
			else
			{
                SetCycleFixedBarsView();
			}
		}

		public void RefreshChartPeriod()
		{
			RefreshChartPeriod(false);
		}

        /// <summary>
        /// Makes the next Auto refresh push m_StartTime and m_EndTime to the chart; every refresh
        /// clears the flag at its end.
        /// </summary>
        public void ForceSetDates()
        {
            m_ForceSetDates = true;
        }

		bool m_ForceSetDates = false;
		bool m_SuspendViewRefresh = false;
		/// <summary>
		/// While true, the refresh still sets the chart's dates but skips redrawing and does not
		/// read the chart's range back.
		/// </summary>
		public bool SuspendViewRefresh
		{
			get { return m_SuspendViewRefresh; }
			set { m_SuspendViewRefresh = value; }
		}

        /// <summary>
        /// afterUpdate true keeps a stored Auto span, so after a data update the window keeps its
        /// width while its end moves. With false, the span is always re-read from the chart.
        /// </summary>
        public void RefreshChartPeriod(bool afterUpdate)
        {
            if (!IsValid())
                return;

            m_Timer.Stop();
            // Any fixed option discards the Auto span and the force flag, because fixed options
            // always push their dates.
            if (m_ChartPeriodOption != ChartPeriodOption.Auto)
            {
                m_AutoPeriod = TimeSpan.MinValue;
                m_ForceSetDates = false;
            }
            switch (m_ChartPeriodOption)
            {
                case ChartPeriodOption.Auto:
                    {
                        // With no end on the chart yet, the date of the last data bar is used as
                        // the end.
                        if (m_Chart.EndTime == DateTime.MinValue && m_Chart.Chart.DataProvider != null)
                        {
                            int lastIndex = m_Chart.Chart.DataProvider.Count - 1;
                            m_EndTime = m_Chart.Chart.IndexToDate(lastIndex);
                        }
                        if (m_Chart.EndTime != DateTime.MinValue)
                        {
                            if (m_EndTime == DateTime.MinValue)
                                m_EndTime = m_Chart.EndTime;

                            if (!afterUpdate || m_AutoPeriod == TimeSpan.MinValue)
                                m_AutoPeriod = m_Chart.EndTime - m_Chart.StartTime;

                            // Moves the start so the window keeps the stored width ending at
                            // m_EndTime, and forces the push to the chart.
                            if (m_AutoPeriod != TimeSpan.MinValue)
                            {
                                m_StartTime = m_EndTime - m_AutoPeriod;
                                m_ForceSetDates = true;
                            }

                            if (ShowFixedBarsNumber && TotalBars > 0 && m_Chart.Chart.DataProvider != null)
                            {
                                // The bar count is anchored at the chart's end index. When fewer
                                // bars exist than TotalBars, the window starts at bar 0 and the
                                // end moves to bar TotalBars - 1. The span is then recomputed to
                                // match.
                                int endIndex = m_Chart.Chart.DateToIndex(m_Chart.EndTime);
                                int startIndex = endIndex - TotalBars + 1;
                                if (startIndex < 0)
                                {
                                    startIndex = 0;
                                    endIndex = TotalBars - 1;
                                    m_EndTime = m_Chart.Chart.IndexToDate(endIndex);
                                }
                                m_StartTime = m_Chart.Chart.IndexToDate(startIndex);
                                m_AutoPeriod = m_EndTime - m_StartTime;
                            }
                        }
                    }
                    break;
                case ChartPeriodOption.Hour:
                    {

                        // Hour windows end at the displayed session end described in
                        // GetDisplayedIntradayEndTradeTime and reach back one, two or four hours.
                        DateTime end = GetDisplayedIntradayEndTradeTime();
                        m_EndTime = end;
                        m_StartTime = end.AddHours(-1);
                    }
                    break;

                case ChartPeriodOption.Hour2:
                    {
                        DateTime end = GetDisplayedIntradayEndTradeTime();
                        m_EndTime = end;
                        m_StartTime = end.AddHours(-2);
                    }
                    break;

                case ChartPeriodOption.Hour4:
                    {
                        DateTime end = GetDisplayedIntradayEndTradeTime();
                        m_EndTime = end;
                        m_StartTime = end.AddHours(-4);
                    }
                    break;
                case ChartPeriodOption.StartDayToNow:
                    {
                        m_StartTime = GetStartDateTime();
                        m_EndTime = GetDisplayedIntradayEndTradeTime();

                        DateTime startIntraday, endIntraday;
                        // If the chart's intraday session opens earlier in the day than this
                        // symbol's trading start, the start moves to that earlier time on the same
                        // date.
                        if (SymmetricalCompare && TryGetIntradayInfoTimes(out startIntraday, out endIntraday) && startIntraday.TimeOfDay < m_StartTime.TimeOfDay)
                        {
                            DateTime dt = m_StartTime.Date;
                            dt = dt.AddHours(startIntraday.Hour);
                            dt = dt.AddMinutes(startIntraday.Minute);
                            dt = dt.AddSeconds(startIntraday.Second);
                            m_StartTime = dt.AddMilliseconds(startIntraday.Millisecond);
                        }
                    }
                    break;

                case ChartPeriodOption.StartDayToTradeEnd:
                    {
                        m_StartTime = GetStartDateTime();
                        m_EndTime = BursaTradePeriod.EndTradeTime(m_Chart.Symbol);

                        DateTime startIntraday, endIntraday;
                        if (SymmetricalCompare && TryGetIntradayInfoTimes(out startIntraday, out endIntraday))
                        {
                            if (startIntraday.TimeOfDay < m_StartTime.TimeOfDay)
                            {
                                DateTime dt = m_StartTime.Date;
                                dt = dt.AddHours(startIntraday.Hour);
                                dt = dt.AddMinutes(startIntraday.Minute);
                                dt = dt.AddSeconds(startIntraday.Second);
                                m_StartTime = dt.AddMilliseconds(startIntraday.Millisecond);
                            }
                            // Likewise the end moves later when the chart's intraday session
                            // closes after this symbol's end of trading.
                            if (endIntraday.TimeOfDay > m_EndTime.TimeOfDay)
                            {
                                DateTime dt = m_EndTime.Date;
                                dt = dt.AddHours(endIntraday.Hour);
                                dt = dt.AddMinutes(endIntraday.Minute);
                                dt = dt.AddSeconds(endIntraday.Second);
                                m_EndTime = dt.AddMilliseconds(endIntraday.Millisecond);
                            }
                        }
                        DateTime newTradeDayTime = BursaTradePeriod.NewTradeDayTime(m_Chart.Symbol);
                        // Once now is past both the end and a new-trade-day time that lies after
                        // the end, both edges move one day forward. For example, with the end at
                        // 17:30, the new day at 20:00 and now at 21:00, the next day's session is
                        // shown.
                        if (DateTime.Now > m_EndTime && newTradeDayTime > m_EndTime && DateTime.Now > newTradeDayTime)
                        {
                            m_StartTime = m_StartTime.AddDays(1);
                            m_EndTime = m_EndTime.AddDays(1);
                        }
                    }
                    break;
                case ChartPeriodOption.Days3:
                    {
                        // Starts from today's trading start and steps back over holiday dates, so
                        // three or five trading days are covered, not calendar days.
                        m_StartTime = AddTradeDays(GetStartDateTime(), -3);
                        m_EndTime = GetDisplayedIntradayEndTradeTime();
                    }
                    break;
                case ChartPeriodOption.Days5:
                    {
                        m_StartTime = AddTradeDays(GetStartDateTime(), -5);
                        m_EndTime = GetDisplayedIntradayEndTradeTime();
                    }
                    break;
                case ChartPeriodOption.Month:
                    // Calendar periods run from today's midnight minus the period to tomorrow's
                    // midnight, so all of today is included.
                    m_StartTime = DateTime.Today.AddMonths(-1);
                    m_EndTime = DateTime.Today.AddDays(1);
                    break;
                case ChartPeriodOption.Month3:
                    m_StartTime = DateTime.Today.AddMonths(-3);
                    m_EndTime = DateTime.Today.AddDays(1);
                    break;
                case ChartPeriodOption.Month6:
                    m_StartTime = DateTime.Today.AddMonths(-6);
                    m_EndTime = DateTime.Today.AddDays(1);
                    break;
                case ChartPeriodOption.Year:
                    m_StartTime = DateTime.Today.AddYears(-1);
                    m_EndTime = DateTime.Today.AddDays(1);
                    break;
                case ChartPeriodOption.AllYear:
                    // Both edges are set to the DateTime.MinValue sentinel, and these values reach
                    // the chart unchanged.
                    m_StartTime = DateTime.MinValue;
                    m_EndTime = DateTime.MinValue;
                    break;
                case ChartPeriodOption.YearStart:
                    m_StartTime = new DateTime(DateTime.Today.Year, 1, 1);
                    m_EndTime = DateTime.Today.AddDays(1);
                    break;
            }

            // Fixed options are adjusted to the bar count here; Auto handled its bar count inside
            // its own branch.
            if (ShowFixedBarsNumber && m_ChartPeriodOption != ChartPeriodOption.Auto)
                SetPeriodFixedBarsView();

            if (m_ChartPeriodOption != ChartPeriodOption.Auto || m_ForceSetDates)
            {
                m_Chart.StartTime = m_StartTime;
                m_Chart.EndTime = m_EndTime;
            }
            // Sets the chart's AfterBars to 2 on every refresh.
            m_Chart.AfterBars = 2;
            if (!SuspendViewRefresh)
            {
                m_Chart.Refresh();
                // Dates at or after MaxSupportedDate are clamped to it, then the fields take the
                // range the chart actually kept.
                if (m_Chart.StartTime >= MaxSupportedDate)
                    m_Chart.StartTime = MaxSupportedDate;
                if (m_Chart.EndTime >= MaxSupportedDate)
                    m_Chart.EndTime = MaxSupportedDate;
                m_StartTime = m_Chart.StartTime;
                m_EndTime = m_Chart.EndTime;
                m_PrevEndTime = m_Chart.EndTime;
            }
            m_ForceSetDates = false;
            m_Timer.Start();
            // DataChanged is raised even when the refresh was suspended.
            OnDataChanged();
        }

        /// <summary>
        /// The upper limit to which chart dates are clamped after each refresh.
        /// </summary>
        private static DateTime m_MaxSupportedDate = new DateTime(3000, 1, 1);

        public static DateTime MaxSupportedDate
        {
            get { return m_MaxSupportedDate; }
        }

        /// <summary>
        /// Walks one calendar day at a time and counts only dates that BursaTradePeriod does not
        /// report as holidays. A negative count walks back; for example, -3 from a day after a
        /// single holiday walks four calendar days. Zero, or an invalid manager, returns dt
        /// unchanged.
        /// </summary>
        private DateTime AddTradeDays(DateTime dt, int days)
        {
            if (!IsValid() || days == 0)
                return dt;

            bool isPositive = days < 0;
            int absDays = Math.Abs(days);
            int value = 1;
            if (isPositive)
                value = -1;

            int daysDone = 0;
            while (daysDone < absDays)
            {
                dt = dt.AddDays(value);
                if (BursaTradePeriod.IsHolidayDate(m_Chart.Symbol, dt))
                    continue;
                daysDone += Math.Abs(value);
            }


            return dt;
        }
        /// <summary>
        /// Picks where intraday windows should end. During trading it returns now, but never less
        /// than one hour after the open. After the close it returns the close, or, once past a
        /// new-trade-day time that lies after the close, the next session's open plus one hour.
        /// Before the open it returns yesterday's close until the new-trade-day time, and open plus
        /// one hour after it.
        /// </summary>
        private DateTime GetDisplayedIntradayEndTradeTime()
        {
            if (!IsValid())
                return BursaTradePeriod.EndTradeTime(null);
            // With no symbol, the end trade time for a null symbol is used.
            if (string.IsNullOrEmpty(m_Chart.Symbol))
                return BursaTradePeriod.EndTradeTime(null);
            DateTime endTradeTime = BursaTradePeriod.EndTradeTime(m_Chart.Symbol);
            DateTime startTradeTime = GetStartDateTime();
            DateTime endTradeTimeDayAfter = BursaTradePeriod.NewTradeDayTime(m_Chart.Symbol);

            if (DateTime.Now >= startTradeTime && DateTime.Now <= endTradeTime)
            {
                if (DateTime.Now < startTradeTime.AddHours(1))
                    return startTradeTime.AddHours(1);

                return DateTime.Now;
            }

            if (DateTime.Now > endTradeTime)
            {
                if (endTradeTimeDayAfter > endTradeTime && DateTime.Now > endTradeTimeDayAfter)
                {
                    return startTradeTime.AddHours(1);
                }
                else
                    return endTradeTime;
            }
            //here only if(DateTime.Now < StartTradeTime)
            if (DateTime.Now < endTradeTimeDayAfter)
                return endTradeTime.AddDays(-1);
            else
                return startTradeTime.AddHours(1);
        }
		#endregion

		#region event handlers

		void OnDataChanged()
		{
			if(DataChanged != null)
				DataChanged(this, EventArgs.Empty);
		}
		#endregion

        public void Reset()
        {
            m_PrevEndTime = DateTime.MinValue;
            m_AutoPeriod = TimeSpan.MinValue;
        }

        /// <summary>
        /// Relies on enum order: a cycle base of DAY or any value after it counts as historical.
        /// </summary>
        public static bool IsHistCycle(DataCycle cycle)
        {
            return cycle.CycleBase >= DataCycleBase.DAY;
        }

        /// <summary>
        /// Relies on enum order: Month and every option declared after it count as historical
        /// periods.
        /// </summary>
        public static bool IsHistPeriod(ChartPeriodOption period)
        {
            return period >= ChartPeriodOption.Month;

        }
        public static bool CycleSupportMultiIntraday(DataCycle cycle)
        {
            if (IsHistCycle(cycle))
                return true;

            // Any cycle base above MINUTE qualifies, so only tick-level cycles and one- to
            // four-minute cycles return false.
            if (cycle.CycleBase > DataCycleBase.MINUTE)
                return true;
            if ((cycle.CycleBase == DataCycleBase.MINUTE) && cycle.Repeat >= 5)//minute match only one take plot all intraday, otherwise multi intraday not supported
                return true;

            return false;
        }

        /// <summary>
        /// Custom cycles always match, and period options not listed, such as Auto, match any
        /// cycle. The ranges depend on the declared order of ChartDataCycle; for example, Days3
        /// accepts MINUTE15 up to, but not including, DAY.
        /// </summary>
        public static bool IsCycleMatchPeriod(ChartPeriodOption period, ChartDataCycle cycle)
        {
            if (cycle == ChartDataCycle.Custom)
                return true;

            switch (period)
            {
                case ChartPeriodOption.Hour:
                case ChartPeriodOption.Hour2:
                case ChartPeriodOption.Hour4:
                case ChartPeriodOption.StartDayToNow:
                case ChartPeriodOption.StartDayToTradeEnd:
                    if (cycle <= ChartDataCycle.MINUTE)
                        return true;

                    return false;
                case ChartPeriodOption.Days3:
                case ChartPeriodOption.Days5:
                    if (cycle < ChartDataCycle.DAY && cycle >= ChartDataCycle.MINUTE15)
                        return true;

                    return false;
                case ChartPeriodOption.Month:
                    if (cycle >= ChartDataCycle.DAY && cycle < ChartDataCycle.MONTH3)
                        return true;

                    return false;
                case ChartPeriodOption.Month3:
                    if (cycle >= ChartDataCycle.DAY && cycle <= ChartDataCycle.MONTH3)
                        return true;

                    return false;
                case ChartPeriodOption.Month6:
                    if (cycle >= ChartDataCycle.DAY && cycle < ChartDataCycle.YEAR)
                        return true;

                    return false;
                case ChartPeriodOption.YearStart:
                case ChartPeriodOption.Year:
                case ChartPeriodOption.AllYear:
                    if (cycle >= ChartDataCycle.DAY && cycle < ChartDataCycle.YEAR3)
                        return true;

                    return false;
            }

            return true;
        }

        /// <summary>
        /// Auto and any unlisted option fall through to TICK.
        /// </summary>
        public static ChartDataCycle GetPeriodRecommendedCycle(ChartPeriodOption period)
        {
            switch (period)
            {
                case ChartPeriodOption.Hour:
                case ChartPeriodOption.Hour2:
                case ChartPeriodOption.Hour4:
                case ChartPeriodOption.StartDayToNow:
                case ChartPeriodOption.StartDayToTradeEnd:
                    return ChartDataCycle.TICK;
                case ChartPeriodOption.Days3:
                case ChartPeriodOption.Days5:
                    return ChartDataCycle.MINUTE30;
                case ChartPeriodOption.Month:
                case ChartPeriodOption.Month3:
                case ChartPeriodOption.Month6:
                case ChartPeriodOption.YearStart:
                case ChartPeriodOption.Year:
                    return ChartDataCycle.DAY;
                case ChartPeriodOption.AllYear:
                    return ChartDataCycle.WEEK;
            }

            return ChartDataCycle.TICK;
        }
    }
}
