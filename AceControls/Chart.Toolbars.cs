/*
 * Wires the chart control's toolbar buttons, drop-downs and date pickers to its period, data
 * cycle, candle zoom, statistic window, studies and template settings, and defines an intraday
 * data manager. Most period and interval handlers set SuspendViewRefresh on m_ChartPeriodManager
 * around a DataCycle change, clear it, and only then assign ChartPeriodOption. The tick button
 * stores a UserView snapshot, and the next month, week, day, hour or 5-minute click restores it
 * once and discards it. ChartIntradayDataManager keeps one registered history request per item
 * under a lock on its dictionary, rebuilds every request when a request-shaping option changes,
 * and copies each update's full point list into EasyChartDataManager before passing the update on
 * to its own listener.
 */
using Easychart.Finance;
using Solvelin.Ace.Util;
using Lanralin.CoreClient;
using Lanralin.Core;
using System;
using System.Collections.Generic;
using Lanralin;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public partial class Chart : AceRTControlBase, ILanralinHistUpdatee
    {
        #region Chart Period ToolBar

        /// <summary>
        /// Builds the period drop-down with one item per ChartPeriodOption except Auto, in enum
        /// declaration order, with a separator placed before Days3 and before Month. The list is
        /// cleared first, so calling this again rebuilds it instead of appending duplicates. Each
        /// item's Tag holds the boxed option, which the click handler and
        /// UpdateChartPeriodOptionToolStrip read back.
        /// </summary>
        private void InitChartPeriodOptionToolStrip()
        {
            ChartPeriodOptionToolStrip.Text = "בחר תקופה";
            ChartPeriodOptionToolStrip.ToolTipText = "בחר תקופה";
            ChartPeriodOptionToolStrip.Image = ChartPeriodOptionToImage(ChartPeriodOption.Auto, false);

            var ar = Enum.GetValues(typeof(ChartPeriodOption));
            ChartPeriodOptionToolStrip.DropDownItems.Clear();
            Color fore = ChartPeriodOptionToolStrip.ForeColor;
            foreach (var item in ar)
            {
                var opt = (ChartPeriodOption)item;
                if (opt == ChartPeriodOption.Auto)
                    continue;

                if (opt == ChartPeriodOption.Days3 || opt == ChartPeriodOption.Month)
                {
                    ToolStripSeparator st = new ToolStripSeparator();
                    ChartPeriodOptionToolStrip.DropDownItems.Add(st);
                }

                var newItem = new ToolStripMenuItem();
                newItem.Text = Reflection.GetEnumValueDescription(item);
                newItem.Tag = item;
                newItem.Image = ChartPeriodOptionToImage(opt, false);
                // Copies layout and colour settings from the parent button so the items match it.
                newItem.ImageAlign = ChartPeriodOptionToolStrip.ImageAlign;
                newItem.AutoSize = ChartPeriodOptionToolStrip.AutoSize;
                newItem.ImageScaling = ChartPeriodOptionToolStrip.ImageScaling;
                newItem.ForeColor = fore;

                ChartPeriodOptionToolStrip.DropDownItems.Add(newItem);
                int cnt = ChartPeriodOptionToolStrip.DropDownItems.Count;
            }
        }

        /// <summary>
        /// The recommended data cycle for the picked option is applied while view refresh is
        /// suspended, and the period itself is assigned only after the flag is cleared. Auto is
        /// skipped here, though it is never added to the list anyway. Select() marks the clicked
        /// item whichever branch runs.
        /// </summary>
        private void ChartPeriodOptionToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            var opt = (ChartPeriodOption)e.ClickedItem.Tag;
            if (opt != ChartPeriodOption.Auto)
            {
                m_ChartPeriodManager.SuspendViewRefresh = true;
                DataCycle = ChartPeriodManager.GetPeriodRecommendedCycle(opt);
                m_ChartPeriodManager.SuspendViewRefresh = false;
                ChartPeriodOption = opt;
            }
            e.ClickedItem.Select();
        }

        private void ChartPeriodOptionToolStrip_ButtonClick(object sender, EventArgs e)
        {
            ChartPeriodOptionToolStrip.ShowDropDown();
        }

        /// <summary>
        /// Refreshes the fixed period buttons first, then restores the drop-down's label and
        /// redraws every item's image, with the selected flag true only for the current
        /// ChartPeriodOption.
        /// </summary>
        private void UpdateChartPeriodOptionToolStrip()
        {
            UpdatePeriodToolBarView();

            ChartPeriodOptionToolStrip.Text = "בחר תקופה";
            ChartPeriodOptionToolStrip.ToolTipText = "בחר תקופה";

            for (int i = 0; i < ChartPeriodOptionToolStrip.DropDownItems.Count; i++)
            {
                var item = ChartPeriodOptionToolStrip.DropDownItems[i];
                // Separators carry no Tag, so this check keeps the enum cast from running on them.
                if (item.Tag != null)
                {
                    ChartPeriodOption co = (ChartPeriodOption)item.Tag;
                    item.Image = ChartPeriodOptionToImage(co, co == ChartPeriodOption);
                }
            }
        }
        #endregion

        #region View ToolBar

        private void InitCandleViewToolBar()
        {
            InitViewButtonsProperties();
        }

        /// <summary>
        /// Each call adds one more ValueChanged handler to each date picker.
        /// </summary>
        private void InitViewButtonsProperties()
        {
            m_ViewLeftButton.Image = GetImage("BarInView.png");
            m_ViewrightButton.Image = GetImage("BarOutView.png");

            m_StartTimeToolStrip.DateTimePicker.ValueChanged += m_StartTimeToolStrip_ValueChanged;
            m_EndTimeToolStrip.DateTimePicker.ValueChanged += m_EndTimeToolStrip_ValueChanged;
        }

        private void m_ViewLeftButton_Click(object sender, EventArgs e)
        {
            // The zoom step is 10% of the current candle width, with a floor of 1. For example,
            // width 25 gives a step of 2.5 and a new width of 22.5. Width 6 gives 0.6, which is
            // raised to 1, so the new width is 5. This button shrinks candles and the other one
            // widens them by the same rule.
            double percent_change = m_Chart.Chart.CandleWidth * 0.1;
            if (percent_change < 1)
                percent_change = 1;

            CandleWidth = m_Chart.Chart.CandleWidth - percent_change;
        }
        private void m_ViewrightButton_Click(object sender, EventArgs e)
        {
            double percent_change = m_Chart.Chart.CandleWidth * 0.1;
            if (percent_change < 1)
                percent_change = 1;

            CandleWidth = m_Chart.Chart.CandleWidth + percent_change;
        }

        /// <summary>
        /// Does nothing when the picker already equals the manager's start. A start later than the
        /// view end is not applied: the picker is set back to the end time and the handler returns.
        /// For example, with a view from 1 Jan to 1 Mar, picking 5 Mar resets the picker to 1 Mar
        /// and leaves ViewStartTime unchanged.
        /// </summary>
        private void m_StartTimeToolStrip_ValueChanged(object sender, EventArgs e)
        {
            if (m_StartTimeToolStrip.Value == m_ChartPeriodManager.ViewStartTime)
                return;

            if (m_StartTimeToolStrip.Value > m_ChartPeriodManager.ViewEndTime)
            {
                m_StartTimeToolStrip.Value = m_ChartPeriodManager.ViewEndTime;
                return;
            }

            DateTime dt = m_StartTimeToolStrip.Value;
            // While m_OnPeriodManagerDataChanged is false, a date edit also switches the cycle
            // list to the Year options and the data cycle to DAY before the new start is stored.
            if (m_OnPeriodManagerDataChanged == false)
            {
                SetDataCycleToolStripList(ChartPeriodOption.Year);
                DataCycle = ChartDataCycle.DAY;
            }

            m_ChartPeriodManager.ViewStartTime = dt;
        }
        /// <summary>
        /// Unlike the start handler, an end earlier than the view start is clamped and then still
        /// applied. With a start of 1 Jan, picking 1 Dec of the year before sets both the picker
        /// and ViewEndTime to 1 Jan.
        /// </summary>
        private void m_EndTimeToolStrip_ValueChanged(object sender, EventArgs e)
        {
            if (m_ChartPeriodManager.ViewEndTime == m_EndTimeToolStrip.Value)
                return;

            if (m_EndTimeToolStrip.Value < m_ChartPeriodManager.ViewStartTime)
            {
                m_EndTimeToolStrip.Value = m_ChartPeriodManager.ViewStartTime;
            }

            DateTime dt = m_EndTimeToolStrip.Value;
            if (m_OnPeriodManagerDataChanged == false)
            {
                SetDataCycleToolStripList(ChartPeriodOption.Year);
                DataCycle = ChartDataCycle.DAY;
            }

            m_ChartPeriodManager.ViewEndTime = dt;
        }

        #endregion

        #region StatisticWindow ToolBar

        /// <summary>
        /// Values outside the three cases fall through default to the Auto label.
        /// </summary>
        private string StatisticShowToString(ShowStatisticType stt)
        {
            switch (stt)
            {
                default:
                case ShowStatisticType.Auto:
                    return "חלון מידע אוטומטי";
                case ShowStatisticType.Hide:
                    return "הצג חלון מידע";
                case ShowStatisticType.Show:
                    return "הסתר חלון מידע";
            }
        }

        private void InitStatisticWindowToolStrip()
        {
            UpdateStatisticTypeToolStrip();
        }

        /// <summary>
        /// The button's text and tooltip use the same string, and its icon follows
        /// ShowStatisticWindowType.
        /// </summary>
        private void UpdateStatisticTypeToolStrip()
        {
            var t = StatisticShowToString(ShowStatisticWindowType);
            StatisticWindowShowToolStrip.Text = t;
            StatisticWindowShowToolStrip.ToolTipText = t;
            StatisticWindowShowToolStrip.Image = ShowStatisticTypeToImage(ShowStatisticWindowType);
        }

        private void StatisticWindowShowToolStrip_Click(object sender, EventArgs e)
        {
            StatisticWindowCommandClick();
        }

        /// <summary>
        /// This is a deferred update: it runs only after NeedUpdateStatisticWindowShow has set the
        /// flag, and the overload clears the flag again.
        /// </summary>
        private void UpdateStatisticWindowShow()
        {
            if (m_NeedUpdateStatisticWindowShow == false)
                return;

            UpdateStatisticWindowShow(ShowStatisticWindowType);
        }

        /// <summary>
        /// Hide switches the window off. Show and Auto both switch it on, force a cursor position
        /// update, and then hide it again if it would not fit. It is hidden when it is wider than
        /// half the control or at least as tall as the control. For example, a control 800 wide
        /// with a 450-wide window gives 400 &lt; 450, so the window is hidden. The button's Checked
        /// state mirrors the final visibility.
        /// </summary>
        private void UpdateStatisticWindowShow(ShowStatisticType stt)
        {
            if (stt == ShowStatisticType.Hide)
            {
                m_Chart.ShowStatistic = false;
            }
            else
            {
                m_Chart.ShowStatistic = true;
                m_Chart.ForceChangeCursorPos();

                if (Width * 0.5 < m_Chart.StatisticWindow.Width || Height <= m_Chart.StatisticWindow.Height)
                    m_Chart.ShowStatistic = false;
                else
                    m_Chart.ShowStatistic = true;
            }

            StatisticWindowShowToolStrip.Checked = m_Chart.ShowStatistic;
            m_NeedUpdateStatisticWindowShow = false;
            UpdateStatisticTypeToolStrip();
            m_Chart.NeedRedraw();
        }

        private void NeedUpdateStatisticWindowShow()
        {
            m_NeedUpdateStatisticWindowShow = true;
        }

        /// <summary>
        /// Only Hide gets its own icon, and Auto and Show share the other one.
        /// </summary>
        private Image ShowStatisticTypeToImage(ShowStatisticType stt)
        {
            var im = "cursorwindow.png";
            if (stt == ShowStatisticType.Hide)
                im = "hcursorwindow.png";

            return GetImage(im);
        }

        #endregion

        #region Percent

        private void InitShowAsPercentToolStrip()
        {
            ShowAsPercentToolStrip.Checked = ShowAsPercent;
            ShowAsPercentToolStrip.Image = GetImage("perc.png");
        }

        #endregion

        #region Studies ToolBar

        private void InitShowStudiesToolBar()
        {
            m_ShowStudiesToolBar.Image = GetImage("Analize.png");

            // Removing the handler before adding it keeps exactly one subscription even if this
            // init runs more than once.
            m_StudiesToolBar.PropertyChanged -= m_StudiesToolBar_PropertyChanged;
            m_StudiesToolBar.PropertyChanged += m_StudiesToolBar_PropertyChanged;
        }

        /// <summary>
        /// Changes are ignored while the control is inactive. Otherwise ShowStidiesTools is toggled
        /// only when it differs from the toolbar's visibility, so the two end up equal.
        /// </summary>
        void m_StudiesToolBar_PropertyChanged(object sender, EventArgs e)
        {
            if (ActiveStatus == false)
                return;

            if (ShowStidiesTools != m_StudiesToolBar.ToolBarVisible)
                ShowStidiesTools = !ShowStidiesTools;
        }

        private void m_ShowStudiesToolBar_Click(object sender, EventArgs e)
        {
            ShowStidiesTools = !ShowStidiesTools;
        }
        #endregion

        #region FixedBarsToolStrip
        private void InitFixedBarsToolStrip()
        {
            m_FixedBarsToolStrip.Checked = FixedBarsNumber;
            m_FixedBarsToolStrip.Image = GetImage("FixedBars.png");
        }
        #endregion

        #region AutoTemplateToolStrip
        private void InitAutoTemplateToolStrip()
        {
            m_TemplateAutoSaveToolStrip.Image = GetImage("AutoSaveTemplate.png");
            m_TemplateAutoLoadToolStrip.Image = GetImage("AutoLoadTemplate.png");
            m_TemplateAutoDelToolStrip.Image = GetImage("Delete.png");

            // Load and Delete share one IsAutoSaveFile() result and are enabled only when it
            // returns true.
            m_TemplateAutoLoadToolStrip.Enabled = m_TemplateAutoDelToolStrip.Enabled = IsAutoSaveFile();
        }
        #endregion

        #region Commands
        private void ShowAsPercentToolStrip_CheckedChanged(object sender, EventArgs e)
        {
            ShowAsPercent = ShowAsPercentToolStrip.Checked;
        }

        /// <summary>
        /// The icon shows the opposite action: while fixed bars are on, the NoFixedBars image is
        /// shown.
        /// </summary>
        private void m_FixedBarsToolStrip_CheckedChanged(object sender, EventArgs e)
        {
            FixedBarsNumber = m_FixedBarsToolStrip.Checked;
            if (m_FixedBarsToolStrip.Checked == true)
            {
                m_FixedBarsToolStrip.Image = GetImage("NoFixedBars.png");
            }
            else
            {
                m_FixedBarsToolStrip.Image = GetImage("FixedBars.png");
            }
        }

        private void m_TemplateAutoSaveToolStrip_Click(object sender, EventArgs e)
        {
            TemptaleAutoSave();
        }
        private void m_TemplateAutoLoadToolStrip_Click(object sender, EventArgs e)
        {
            LoadChartObjects();
        }
        private void m_TemplateAutoDelToolStrip_Click(object sender, EventArgs e)
        {
            DelAutoSaveFile();
        }
        #endregion
        #region IntervalToolBar

        private void InitIntervalToolBar()
        {
            m_WeekIntervalToolStrip.Image = GetImage("IntervalWeekSmall.png");
            m_DayIntervalToolStrip.Image = GetImage("IntervalDaySmall.png");
            m_HourIntervalToolStrip.Image = GetImage("IntervalHourSmall.png");
            m_5MinIntervalToolStrip.Image = GetImage("Interval5MinSmall.png");
            m_MonthIntervalToolStrip.Image = GetImage("IntervalMonthSmall.png");
            m_TickIntervalToolStrip.Image = GetImage("IntervalTickSmall.png");
            m_AddGraphTool.Image = GetImage("AddGraph.png");
            m_ReplaceGraphTool.Image = GetImage("ReplaceGraph.png");
        }

        private void m_AddGraphTool_Click(object sender, EventArgs e)
        {
            AddGraphCommand();
        }
        /// <summary>
        /// Add opens the item chooser with no symbol, while replace passes the current main item's
        /// symbol, or null when there is no main item.
        /// </summary>
        private void AddGraphCommand()
        {
            OpenItemChooser(null);
        }
        private void ReplaceGraphCommand()
        {
            String symbol = (MainItem == null) ? null : MainItem.Symbol;
            OpenItemChooser(symbol);
        }
        private void m_ReplaceGraphTool_Click(object sender, EventArgs e)
        {
            ReplaceGraphCommand();
        }

        /// <summary>
        /// Month, week and day share this shape. Any view saved by the tick button is restored
        /// first. Then, when fixed bars are off and IsHistCycle is false, the period is set to Year
        /// with refresh suspended. The data cycle is set last.
        /// </summary>
        private void m_MonthIntervalToolStrip_Click(object sender, EventArgs e)
        {
            SetUserLastView();

            if (FixedBarsNumber == false && IsHistCycle == false)
            {
                m_ChartPeriodManager.SuspendViewRefresh = true;
                ChartPeriodOption = ChartPeriodOption.Year;
                m_ChartPeriodManager.SuspendViewRefresh = false;
            }

            DataCycle = ChartDataCycle.MONTH;
        }
        private void m_WeekIntervalToolStrip_Click(object sender, EventArgs e)
        {
            SetUserLastView();

            if (FixedBarsNumber == false && IsHistCycle == false)
            {
                m_ChartPeriodManager.SuspendViewRefresh = true;
                ChartPeriodOption = ChartPeriodOption.Year;
                m_ChartPeriodManager.SuspendViewRefresh = false;
            }

            DataCycle = ChartDataCycle.WEEK;
        }
        private void m_DayIntervalToolStrip_Click(object sender, EventArgs e)
        {
            SetUserLastView();

            if (FixedBarsNumber == false && IsHistCycle == false)
            {
                m_ChartPeriodManager.SuspendViewRefresh = true;
                ChartPeriodOption = ChartPeriodOption.Year;
                m_ChartPeriodManager.SuspendViewRefresh = false;
            }

            DataCycle = ChartDataCycle.DAY;
        }
        /// <summary>
        /// Hour and 5-minute reverse that test: the period is changed to Days5 only when fixed bars
        /// are off and IsHistCycle is true, before the intraday cycle is applied.
        /// </summary>
        private void m_HourIntervalToolStrip_Click(object sender, EventArgs e)
        {
            SetUserLastView();

            if (FixedBarsNumber == false && IsHistCycle == true)
            {
                m_ChartPeriodManager.SuspendViewRefresh = true;
                ChartPeriodOption = ChartPeriodOption.Days5;
                m_ChartPeriodManager.SuspendViewRefresh = false;
            }

            DataCycle = ChartDataCycle.HOUR;
        }
        private void m_5MinIntervalToolStrip_Click(object sender, EventArgs e)
        {
            SetUserLastView();

            if (FixedBarsNumber == false && IsHistCycle == true)
            {
                m_ChartPeriodManager.SuspendViewRefresh = true;
                ChartPeriodOption = ChartPeriodOption.Days5;
                m_ChartPeriodManager.SuspendViewRefresh = false;
            }

            DataCycle = ChartDataCycle.MINUTE5;
        }

        /// <summary>
        /// Calls SaveCurrentBarsView before reading TotalBars, so the snapshot holds the manager's
        /// current bar count. A second call before SetUserLastView replaces the earlier snapshot,
        /// so clicking tick twice keeps the state after the first tick.
        /// </summary>
        private void GetUserLastView()
        {
            m_LastUserView = new UserView();
            m_ChartPeriodManager.SaveCurrentBarsView();
            m_LastUserView.FixedBars = FixedBarsNumber;
            m_LastUserView.TotalBars = m_ChartPeriodManager.TotalBars;
            m_LastUserView.PeriodOption = m_ChartPeriodManager.ChartPeriodOption;
            m_LastUserView.FixedTime = ShowFixedTime;
        }
        /// <summary>
        /// Returns at once when there is no snapshot. Otherwise the four settings are written with
        /// refresh suspended, followed by one explicit RefreshChartPeriod and SaveCurrentBarsView.
        /// The snapshot is then dropped, so a later interval click will not restore it again.
        /// </summary>
        private void SetUserLastView()
        {
            if (m_LastUserView == null)
                return;

            m_ChartPeriodManager.SuspendViewRefresh = true;
            ShowFixedTime = m_LastUserView.FixedTime;
            FixedBarsNumber = m_LastUserView.FixedBars;
            m_ChartPeriodManager.ChartPeriodOption = m_LastUserView.PeriodOption;
            m_ChartPeriodManager.TotalBars = m_LastUserView.TotalBars;
            m_ChartPeriodManager.SuspendViewRefresh = false;
            m_ChartPeriodManager.RefreshChartPeriod();
            m_ChartPeriodManager.SaveCurrentBarsView();
            m_LastUserView = null;
        }

        /// <summary>
        /// The snapshot has to be taken before fixed bars, period, fixed time and cycle are
        /// changed, because it must capture the view as it was before the tick view.
        /// </summary>
        private void m_TickIntervalToolStrip_Click(object sender, EventArgs e)
        {
            GetUserLastView();

            FixedBarsNumber = false;
            m_ChartPeriodManager.SuspendViewRefresh = true;
            ChartPeriodOption = ChartPeriodOption.StartDayToTradeEnd;
            m_ChartPeriodManager.SuspendViewRefresh = false;
            ShowFixedTime = true;
            DataCycle = ChartDataCycle.TICK;
        }
        #endregion
        #region PeriodToolBar

        /// <summary>
        /// Maps each fixed period option to its button and stores the option in the button's Tag
        /// for UpdatePeriodToolBarView. The map is cleared first because Dictionary.Add throws on a
        /// key that is already present.
        /// </summary>
        private void InitPeriodToolBar()
        {
            m_FixedPeriodToolStrips.Clear();

            m_YearPeriodToolStrip.Tag = ChartPeriodOption.Year;
            m_FixedPeriodToolStrips.Add(ChartPeriodOption.Year, m_YearPeriodToolStrip);

            m_YearStartPeriodToolStrip.Tag = ChartPeriodOption.YearStart;
            m_FixedPeriodToolStrips.Add(ChartPeriodOption.YearStart, m_YearStartPeriodToolStrip);

            m_Month6PeriodToolStrip.Tag = ChartPeriodOption.Month6;
            m_FixedPeriodToolStrips.Add(ChartPeriodOption.Month6, m_Month6PeriodToolStrip);

            m_Day5PeriodToolStrip.Tag = ChartPeriodOption.Days5;
            m_FixedPeriodToolStrips.Add(ChartPeriodOption.Days5, m_Day5PeriodToolStrip);

            m_DayPeriodToolStrip.Tag = ChartPeriodOption.StartDayToTradeEnd;
            m_FixedPeriodToolStrips.Add(ChartPeriodOption.StartDayToTradeEnd, m_DayPeriodToolStrip);

            m_DayStartPeriodToolStrip.Tag = ChartPeriodOption.StartDayToNow;
            m_FixedPeriodToolStrips.Add(ChartPeriodOption.StartDayToNow, m_DayStartPeriodToolStrip);

            UpdatePeriodToolBarView();
        }

        /// <summary>
        /// Each fixed button is drawn selected only if it matches the current option. The drop-down
        /// button is drawn selected only when the current option has no fixed button, because the
        /// local named is_auto is true exactly when the option is in the map. For example, with
        /// Days3 the drop-down is highlighted, and with Year only the Year button is.
        /// </summary>
        private void UpdatePeriodToolBarView()
        {
            foreach (var item in m_FixedPeriodToolStrips.Values)
            {
                var period = (ChartPeriodOption)item.Tag;
                item.Image = ChartPeriodOptionToImage(period, ChartPeriodOption == period);
            }

            bool is_auto = m_FixedPeriodToolStrips.ContainsKey(ChartPeriodOption);
            ChartPeriodOptionToolStrip.Image = ChartPeriodOptionToImage(ChartPeriodOption.Auto, !is_auto);
        }

        /// <summary>
        /// The six period buttons share this sequence: fixed bars off, recommended cycle applied
        /// under suspended refresh, period assigned, images refreshed. The last line then sets the
        /// clicked button's selected image no matter what ChartPeriodOption reads back.
        /// </summary>
        private void m_YearPeriodToolStrip_Click(object sender, EventArgs e)
        {
            FixedBarsNumber = false;
            m_ChartPeriodManager.SuspendViewRefresh = true;
            DataCycle = ChartPeriodManager.GetPeriodRecommendedCycle(ChartPeriodOption.Year);
            m_ChartPeriodManager.SuspendViewRefresh = false;
            ChartPeriodOption = ChartPeriodOption.Year;

            UpdatePeriodToolBarView();
            m_YearPeriodToolStrip.Image = ChartPeriodOptionToImage(ChartPeriodOption.Year, true);
        }
        private void m_YearStartPeriodToolStrip_Click(object sender, EventArgs e)
        {
            FixedBarsNumber = false;
            m_ChartPeriodManager.SuspendViewRefresh = true;
            DataCycle = ChartPeriodManager.GetPeriodRecommendedCycle(ChartPeriodOption.YearStart);
            m_ChartPeriodManager.SuspendViewRefresh = false;
            ChartPeriodOption = ChartPeriodOption.YearStart;

            UpdatePeriodToolBarView();
            m_YearStartPeriodToolStrip.Image = ChartPeriodOptionToImage(ChartPeriodOption.YearStart, true);
        }
        private void m_Month6PeriodToolStrip_Click(object sender, EventArgs e)
        {
            FixedBarsNumber = false;
            m_ChartPeriodManager.SuspendViewRefresh = true;
            DataCycle = ChartPeriodManager.GetPeriodRecommendedCycle(ChartPeriodOption.Month6);
            m_ChartPeriodManager.SuspendViewRefresh = false;
            ChartPeriodOption = ChartPeriodOption.Month6;

            UpdatePeriodToolBarView();
            m_Month6PeriodToolStrip.Image = ChartPeriodOptionToImage(ChartPeriodOption.Month6, true);
        }
        private void m_Day5PeriodToolStrip_Click(object sender, EventArgs e)
        {
            FixedBarsNumber = false;
            m_ChartPeriodManager.SuspendViewRefresh = true;
            DataCycle = ChartPeriodManager.GetPeriodRecommendedCycle(ChartPeriodOption.Days5);
            m_ChartPeriodManager.SuspendViewRefresh = false;
            ChartPeriodOption = ChartPeriodOption.Days5;

            UpdatePeriodToolBarView();
            m_Day5PeriodToolStrip.Image = ChartPeriodOptionToImage(ChartPeriodOption.Days5, true);
        }
        private void m_DayPeriodToolStrip_Click(object sender, EventArgs e)
        {
            FixedBarsNumber = false;
            m_ChartPeriodManager.SuspendViewRefresh = true;
            DataCycle = ChartPeriodManager.GetPeriodRecommendedCycle(ChartPeriodOption.StartDayToTradeEnd);
            m_ChartPeriodManager.SuspendViewRefresh = false;
            ChartPeriodOption = ChartPeriodOption.StartDayToTradeEnd;

            UpdatePeriodToolBarView();
            m_DayPeriodToolStrip.Image = ChartPeriodOptionToImage(ChartPeriodOption.StartDayToTradeEnd, true);
        }
        private void m_DayStartPeriodToolStrip_Click(object sender, EventArgs e)
        {
            FixedBarsNumber = false;
            m_ChartPeriodManager.SuspendViewRefresh = true;
            DataCycle = ChartPeriodManager.GetPeriodRecommendedCycle(ChartPeriodOption.StartDayToNow);
            m_ChartPeriodManager.SuspendViewRefresh = false;
            ChartPeriodOption = ChartPeriodOption.StartDayToNow;

            UpdatePeriodToolBarView();
            m_DayStartPeriodToolStrip.Image = ChartPeriodOptionToImage(ChartPeriodOption.StartDayToNow, true);
        }


        #endregion

        /// <summary>
        /// Every toolbar icon in this file is loaded through this helper by file name.
        /// </summary>
        private static Image GetImage(string img)
        {
            return ImageLoader.Load(img);
        }

        #region UserView class

        /// <summary>
        /// Snapshot of the view settings that the tick button saves and the next interval click
        /// restores.
        /// </summary>
        private class UserView
        {
            public bool FixedBars { get; set; }
            public Int32 TotalBars { get; set; }
            public bool FixedTime { get; set; }
            public bool ShowBaseLine { get; set; }
            public ChartPeriodOption PeriodOption { get; set; }

            public UserView()
            {
            }
        }

        #endregion

        #region Enums

        public enum ChartCycleKind { Intraday, MultiIntraday, Historical }
        enum ChartViewDirection { Right, Left }
        /// <summary>
        /// Each action carries its display label through a GlobalizedDescription attribute.
        /// </summary>
        enum ChartViewAction {
            [GlobalizedDescription("הזזה")]
            Move,
            [GlobalizedDescription("צד ימין")]
            RightSide,
            [GlobalizedDescription("צד שמאל")]
            LeftSide,
            [GlobalizedDescription("גודל בר")]
            BarSize,
            [GlobalizedDescription("לוח שנה")]
            Calendar
        }

        #endregion
    }

    #region IChartDataManager

    /// <summary>
    /// Keeps one ILanralinHistUser registered with the core client for each tracked item, copies
    /// the points it receives into an EasyChartDataManager, and forwards updates and timeouts to
    /// the listener given to the constructor.
    /// </summary>
    public class ChartIntradayDataManager : IChartDataManager, ILanralinHistUpdatee
    {
        /// <summary>
        /// Holds the points for each item, replaced as a whole on every data update.
        /// </summary>
        protected EasyChartDataManager m_DataManager;

        /// <summary>
        /// Maps each item to its registered request, and also serves as the lock object for every
        /// member that reads or changes the tracked items.
        /// </summary>
        Dictionary<ItemInfo, ILanralinHistUser> m_SqlList;
        ICoreClient m_CoreClient;
        ILanralinHistUpdatee m_Listener;
        private bool m_Active;
        private TheoreticPointDisplay m_ShowTheoreticPoints;
        private bool m_ShowBaseBar = true;
        private bool m_SupportMultiIntradayPoints = true;

        public ChartIntradayDataManager(ICoreClient client, ILanralinHistUpdatee listener)
        {
            m_CoreClient = client;
            m_Listener = listener;
            InitFirst();
        }

        /// <summary>
        /// Called from the constructor, so an override runs before the derived class's constructor
        /// body and cannot depend on fields that body sets.
        /// </summary>
        protected virtual void InitFirst()
        {
            m_DataManager = new EasyChartDataManager();
            m_SqlList = new Dictionary<ItemInfo, ILanralinHistUser>();
        }
        /// <summary>
        /// The new value is stored and pushed to every registered request under the lock. Requests
        /// created later pick it up in CreateUser.
        /// </summary>
        public bool Active
        {
            get
            {
                return m_Active;
            }
            set
            {
                using (TimedLock.Lock(m_SqlList))
                {
                    m_Active = value;
                    foreach (ILanralinHistUser user in m_SqlList.Values)
                    {
                        user.Active = m_Active;
                    }
                }
            }
        }
        /// <summary>
        /// Setting the same value does nothing. A new value rebuilds all requests, because it
        /// changes the trade stages that GetReqTradeStage asks for. The two properties below follow
        /// the same rule.
        /// </summary>
        public TheoreticPointDisplay ShowTheoreticPoints
        {
            get
            {
                return m_ShowTheoreticPoints;
            }
            set
            {
                if (m_ShowTheoreticPoints == value) {
                    return;
                }
                m_ShowTheoreticPoints = value;
                UpdateRequests();
            }
        }
        public bool ShowBaseBar
        {
            get
            {
                return m_ShowBaseBar;
            }
            set
            {
                if (m_ShowBaseBar == value) {
                    return;
                }
                m_ShowBaseBar = value;
                UpdateRequests();
            }
        }
        public bool SupportMultiIntradayPoints
        {
            get { return m_SupportMultiIntradayPoints; }
            set
            {
                if (m_SupportMultiIntradayPoints == value) {
                    return;
                }
                m_SupportMultiIntradayPoints = value;
                UpdateRequests();
            }
        }
        public EasyChartDataManager DataManager { get { return m_DataManager; } }
        /// <summary>
        /// Returns a new list copied under the lock, so callers can iterate it without holding the
        /// lock.
        /// </summary>
        public Lanralin.Core.ItemInfoList ItemsList
        {
            get
            {
                using (TimedLock.Lock(m_SqlList))
                {
                    ItemInfoList list = new ItemInfoList();
                    foreach (ItemInfo info in m_SqlList.Keys)
                    {
                        list.Add(info);
                    }
                    return list;
                }
            }
        }
        /// <summary>
        /// An item that is already tracked is ignored, so no second request is registered.
        /// </summary>
        public void AddItem(ItemInfo item)
        {
            using (TimedLock.Lock(m_SqlList))
            {
                if (m_SqlList.ContainsKey(item))
                    return;

                PerformAddingItem(item);
            }
        }
        /// <summary>
        /// Returns true even for an item that was not tracked. Its points are still removed from
        /// the data manager.
        /// </summary>
        public bool RemoveItem(ItemInfo item)
        {
            using (TimedLock.Lock(m_SqlList))
            {
                if (m_SqlList.ContainsKey(item))
                {
                    m_CoreClient.UnRegisterLanralinHistUser(m_SqlList[item]);
                    m_SqlList.Remove(item);
                }

                m_DataManager.RemoveItem(item);
                return true;
            }
        }
        /// <summary>
        /// Each request is unregistered from the core client before the dictionary and all stored
        /// points are cleared.
        /// </summary>
        public void ClearItems()
        {
            using (TimedLock.Lock(m_SqlList))
            {
                foreach (ItemInfo item in m_SqlList.Keys)
                {
                    m_CoreClient.UnRegisterLanralinHistUser(m_SqlList[item]);
                }
                m_SqlList.Clear();
                m_DataManager.ClearAllItems();
            }
        }
        /// <summary>
        /// Stored points are cleared before the requests are unregistered, and then the data
        /// manager reference is released.
        /// </summary>
        public void Dispose()
        {
            m_DataManager.ClearAllItemsPoints();
            ClearItems();
            m_DataManager = null;
        }
        /// <summary>
        /// Also called from AddItem and UpdateRequests, which already hold the lock on m_SqlList.
        /// </summary>
        private void PerformAddingItem(ItemInfo item)
        {
            using (TimedLock.Lock(m_SqlList))
            {
                ILanralinHistUser requestSQL = CreateUser(item);
                m_SqlList.Add(item, requestSQL);
            }
        }

        /// <summary>
        /// All maps straight to TradeStage.All, and BaseBarOnly asks for Opening, with Base added
        /// when ShowBaseBar is true. Any other display mode asks for PreOpening and Session, with
        /// Base added when ShowBaseBar is true. For example, a mode other than All or BaseBarOnly
        /// with ShowBaseBar true yields PreOpening | Session | Base.
        /// </summary>
        private TradeStage GetReqTradeStage()
        {
            if (ShowTheoreticPoints == TheoreticPointDisplay.All)
                return TradeStage.All;

            if (ShowTheoreticPoints == TheoreticPointDisplay.BaseBarOnly)
            {
                if (ShowBaseBar == true)
                    return TradeStage.Opening | TradeStage.Base;

                return TradeStage.Opening;
            }

            TradeStage tt = TradeStage.PreOpening | TradeStage.Session;
            if (ShowBaseBar == true)
                tt |= TradeStage.Base;

            return tt;
        }

        /// <summary>
        /// The item list is copied before ClearItems empties the dictionary. Each item then gets a
        /// new request built from the current options, and the stored points stay empty until that
        /// request reports data.
        /// </summary>
        private void UpdateRequests()
        {
            using (TimedLock.Lock(m_SqlList))
            {
                ItemInfoList itemsList = new ItemInfoList();
                itemsList.AddRange(ItemsList.ToArray());
                ClearItems();

                for (int i = 0; i < itemsList.Count; i++)
                {
                    PerformAddingItem(itemsList[i]);
                }
            }
        }

        /// <summary>
        /// The sub-item is empty when multi-point intraday data is supported and "TICK" when it is
        /// not. Both date bounds are DateTime.MinValue. The request's listener is set to this
        /// manager so updates come back through OnDataUpdate, and its Active flag is copied before
        /// registration.
        /// </summary>
        ILanralinHistUser CreateUser(Item item)
        {
            String subItem = "";
            if (SupportMultiIntradayPoints == false)
            {
                subItem = "TICK";
            }

            var tst = GetReqTradeStage();
            ILanralinHistUser requestSQL = m_CoreClient.CreateLanralinHistUser(item, HistSqlDataKind.Intraday, subItem, tst, DateTime.MinValue, DateTime.MinValue);
            requestSQL.m_Listener = this;
            requestSQL.Active = Active;
            m_CoreClient.RegisterLanralinHistUser(requestSQL);
            return requestSQL;
        }
        /// <summary>
        /// True only when at least one item is tracked and the data manager still exists.
        /// </summary>
        private bool IsValid()
        {
            return ItemsList.Count > 0 && DataManager != null;
        }

        #region ILanralinHistUpdatee Members

        /// <summary>
        /// Looks the item up again by the request's symbol and drops the update if the lookup fails
        /// or the item is no longer tracked, for example after RemoveItem. The item's points are
        /// replaced with the request's full list, not merged. The outer listener is called after
        /// the lock is released.
        /// </summary>
        public void OnDataUpdate(ILanralinHistUser user, bool totalUpdate)
        {
            var item = m_CoreClient.GetItemInfo(user.Item.Symbol, "");
            if (item == null)
                return;

            lock (m_SqlList)
            {
                if (m_SqlList.ContainsKey(item) == false)
                    return;

                m_DataManager.ClearItemPoints(item);
                m_DataManager.AddPointsList(item, user.List);
            }

            if (m_Listener != null)
                m_Listener.OnDataUpdate(user, totalUpdate);
        }

        /// <summary>
        /// Timeouts are passed through to the outer listener unchanged, and nothing stored here is
        /// touched.
        /// </summary>
        public void OnDataTimeOut(ILanralinHistUser user)
        {
            if (m_Listener != null)
                m_Listener.OnDataTimeOut(user);
        }
        #endregion
    }
    #endregion
}
