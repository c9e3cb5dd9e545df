/*
 * Routes menu commands for the chart control to their handlers and exposes the chart's state as
 * properties, many of them saved with the layout. MenuClick turns a command string into a call to
 * a handler or a direct property assignment, and passes any string it doesn't know to the base
 * control. The read-only boolean properties compare the current setting with one enum value each,
 * so a menu can show check marks and enabled states without knowing the enums. Most setters skip a
 * value equal to the current one, push the new value into the wrapped chart (m_Chart), the period
 * manager, the studies manager or the intraday data manager, then redraw or re-apply the data
 * cycle and raise OnPropertyChanged. StudiesPens and ObjectsXmlElementsString only stash what they
 * receive in layout fields.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using Easychart.Finance;
using Easychart.Finance.Win;
using Solvelin.Ace;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using FensaVio;


namespace Solvelin.Ace.UI
{
    public partial class Chart : AceRTControlBase, ILanralinHistUpdatee
    {
        #region Overridings
        /// <summary>
        /// Dispatches on cmd alone. component and parm are never read here and are only handed to
        /// base.MenuClick for strings not matched below. Matching is exact and case-sensitive, so a
        /// command string must equal its case label character for character.
        /// </summary>
        public override void MenuClick(string component, string cmd, string parm)
        {
            switch (cmd)
            {
                case "SetSelectedAsMainItem": SetSelectedAsMainItem(); break;
                case "AutoDataKindCommandClick": AutoDataKindCommandClick(); break;
                case "FixedTimeCommandClick": FixedTimeCommandClick(); break;
                case "FixedBarsNumberCommandClick": FixedBarsNumberCommandClick(); break;
                case "ShowBaseRateLineCommandClick": ShowBaseRateLineCommandClick(); break;
                case "BaseRateIsFirstBarCommandClick": BaseRateIsFirstBarCommandClick(); break;
                case "ShowTheoreticAutoCommandClick": ShowTheoreticAutoCommandClick(); break;
                case "ShowTheoreticNoCommandClick": ShowTheoreticNoCommandClick(); break;
                case "ShowTheoreticAllCommandClick": ShowTheoreticAllCommandClick(); break;
                case "ShowDividendCommandClick": ShowDividendCommandClick(); break;
                case "AShowOneAxisXCommandClick": AShowOneAxisXCommandClick(); break;
                case "ShowCrossCursorCommandClick": ShowCrossCursorCommandClick(); break;
                // This case and the LH and OLH candle cases are matched but run nothing, so these
                // commands are consumed here and never reach base.MenuClick.
                case "DefaultGraphTypeCommandClick": break;
                case "CandleGraphTypeCommandClick": CandleGraphTypeCommandClick(); break;
                case "LineGraphTypeCommandClick": LineGraphTypeCommandClick(); break;
                case "LHCandleGraphTypeCommandClick": break;
                case "OLHCandleGraphTypeCommandClick": break;
                case "ScaleTypeNormalCommandClick": ScaleTypeNormalCommandClick(); break;
                case "ScaleTypeLogCommandClick": ScaleTypeLogCommandClick(); break;
                case "ScaleTypeSquareRootCommandClick": ScaleTypeSquareRootCommandClick(); break;
                case "StickRenderTypeColumnCommandClick": StickRenderTypeColumnCommandClick(); break;
                case "StickRenderTypeThickColumnCommandClick": StickRenderTypeThickColumnCommandClick(); break;
                case "StickRenderTypeSingleLineCommandClick": StickRenderTypeSingleLineCommandClick(); break;
                case "StickRenderTypeThickLineCommandClick": StickRenderTypeThickLineCommandClick(); break;
                case "GraphColorEditorCommandClick": GraphColorEditorCommandClick(); break;
                case "HourPeriodCommandClick": HourPeriodCommandClick(); break;
                case "Hour2PeriodCommandClick": Hour2PeriodCommandClick(); break;
                case "Hour4PeriodCommandClick": Hour4PeriodCommandClick(); break;
                case "StartDayToNowPeriodCommandClick": StartDayToNowPeriodCommandClick(); break;
                case "StartDayToTradeEndPeriodCommandClick": StartDayToTradeEndPeriodCommandClick(); break;
                case "Days3PeriodCommandClick": Days3PeriodCommandClick(); break;
                case "Days5PeriodCommandClick": Days5PeriodCommandClick(); break;
                case "MonthPeriodCommandClick": MonthPeriodCommandClick(); break;
                case "Month3PeriodCommandClick": Month3PeriodCommandClick(); break;
                case "Month6PeriodCommandClick": Month6PeriodCommandClick(); break;
                case "YearStartPeriodCommandClick": YearStartPeriodCommandClick(); break;
                case "YearPeriodCommandClick": YearPeriodCommandClick(); break;
                case "AllYearPeriodCommandClick": AllYearPeriodCommandClick(); break;
                // The interval command strings end in "Command" rather than "CommandClick", unlike
                // the entries above. The menu must send exactly these strings.
                case "TickIntervalCommand": TickIntervalCommand(); break;
                case "MinuteIntervalCommand": MinuteIntervalCommand(); break;
                case "Minute5IntervalCommand": Minute5IntervalCommand(); break;
                case "Minute10IntervalCommand": Minute10IntervalCommand(); break;
                case "Minute15IntervalCommand": Minute15IntervalCommand(); break;
                case "Minute30IntervalCommand": Minute30IntervalCommand(); break;
                case "HourIntervalCommand": HourIntervalCommand(); break;
                case "DayIntervalCommand": DayIntervalCommand(); break;
                case "WeekIntervalCommand": WeekIntervalCommand(); break;
                case "Week2IntervalCommand": Week2IntervalCommand(); break;
                case "MonthIntervalCommand": MonthIntervalCommand(); break;
                case "Month3IntervalCommand": Month3IntervalCommand(); break;
                case "Month6IntervalCommand": Month6IntervalCommand(); break;
                case "YearIntervalCommand": YearIntervalCommand(); break;
                case "CustomIntervalCommand": CustomIntervalCommand(); break;
                // The command string here has no "Click" suffix, but the handler it calls does, so
                // the string and the method name differ.
                case "StatisticWindowCommand": StatisticWindowCommandClick(); break;
                case "ExcelExportCommandClick": ExcelExportCommandClick(); break;
                case "ImageExportCommandClick": ImageExportCommandClick(); break;
                case "CopyImageExportCommandClick": CopyImageExportCommandClick(); break;
                case "OpenStudyChooserPanel": OpenStudyChooserPanel(); break;
                case "OpenDrawToolsPanel": OpenDrawToolsPanel(); break;
                //Hist Commands
                case "HistDataKindAutoCommand": HistDataKindAutoCommand(); break;
                case "HistDataKindYieldsCommand": HistDataKindYieldsCommand(); break;
                case "HistDataKindRatesCommand": HistDataKindRatesCommand(); break;
                case "HistDataKindSigmaCommand": HistDataKindSigmaCommand(); break;
                case "HistDataKindOriginalRatesCommand": HistDataKindOriginalRatesCommand(); break;
                case "HistDataKindDurationCommand": HistDataKindDurationCommand(); break;
                case "HistDataKindHistSpreadCommand": HistDataKindHistSpreadCommand(); break;
                //For Shorts
                case "HistDataKindShortWeekBalanceNisKCommand": HistDataKindShortWeekBalanceNisKCommand(); break;
                //SmartMoney Hist
                case "HistDataKindSmartMoneyTCommand": HistDataKindSmartMoneyTCommand(); break;
                case "HistDataKindSmartMoneyMCommand": HistDataKindSmartMoneyMCommand(); break;
                case "HistDataKindSmartMoneyFCommand": HistDataKindSmartMoneyFCommand(); break;
                case "HistDataKindSmartMoneyPCommand": HistDataKindSmartMoneyPCommand(); break;
                case "HistDataKindSmartMoneyECommand": HistDataKindSmartMoneyECommand(); break;
                case "HistDataKindSmartMoneyNCommand": HistDataKindSmartMoneyNCommand(); break;
                case "HistDataKindMarketValueCommand": HistDataKindMarketValueCommand(); break;
                case "HistDataKindPERatioCommand": HistDataKindPERatioCommand(); break;
                case "HistDataKindPBVRatioCommand": HistDataKindPBVRatioCommand(); break;
                //Mutual Funds
                case "HistDataKindNavCommand": HistDataKindNavCommand(); break;
                case "HistDataKindRedemptionRateCommand": HistDataKindRedemptionRateCommand(); break;
                //Compare Commands:
                case "AddGraphCommand":
                    AddGraphCommand();
                    break;
                case "ReplaceGraphCommand":
                    ReplaceGraphCommand();
                    break;
                //Manage Objects&Studies:
                case "DeleteSelectedStudy":
                    DeleteSelectedStudy();
                    break;

                case "DeleteSelectedItem":
                    DeleteSelectedItem();
                    break;
                // The Transform cases assign MainAreaNormalTransform directly instead of calling a
                // handler. IsProperty reads the same five strings back for check marks, so a
                // Transform case added or renamed here needs the same change there.
                case "Transform_Default":
                    MainAreaNormalTransform = MainTransformType.Default;
                    break;
                case "Transform_Normal":
                    MainAreaNormalTransform = MainTransformType.Normal;
                    break;
                case "Transform_FirstDataOfView":
                    MainAreaNormalTransform = MainTransformType.ToFirstInView;
                    break;
                case "Transform_PercentView":
                    MainAreaNormalTransform = MainTransformType.Percent;
                    break;
                case "Transform_FullView":
                    MainAreaNormalTransform = MainTransformType.Full;
                    break;

                // Anything not matched above, including commands meant for the base control, goes
                // to base.MenuClick with the original component, cmd and parm.
                default:
                    base.MenuClick(component, cmd, parm);
                    break;
            }
        }
        #endregion


        #region Properties

        public bool AnySelectedItem
        {
            get
            {
                // True exactly when GetSelectedItem returns an item. It is evaluated on every
                // read.
                return GetSelectedItem() != null;
            }
        }

        public string SelectedItemCaption
        {
            get
            {
                // Returns an empty string rather than null when nothing is selected, so callers
                // can show the caption directly.
                var item = GetSelectedItem();
                if (item == null)
                    return "";
                return item.Name;
            }
        }

        /// <summary>
        /// Decides if the delete-item command applies. With no selected item and no selected study,
        /// it falls back to MainItem. Example: nothing selected and ItemList holds 2 graphs, so the
        /// item is MainItem, the count is 2, and the result is true. With 1 graph the result is
        /// false, so the last main graph is never deleted. If a study is selected but no item, the
        /// item stays null and the result is false.
        /// </summary>
        public override bool CanDeleteItem
        {
            get
            {
                var item = GetSelectedItem();
                if (item == null && m_SelectedStudy == null)
                    item = MainItem;
                if (item == null)
                    return false;

                if (item == MainItem && ItemList.Count == 1)
                    return false;

                return true;
            }
        }

        public bool CanDeleteStudy
        {
            get
            {
                // Item deletion takes precedence: a study can be deleted only when
                // AllowDelSelectedStudy allows it and CanDeleteItem is false at the same time.
                return (AllowDelSelectedStudy() == true && CanDeleteItem == false);  //If cannot delete Item than alloed delete Study
            }
        }

        //The checkMarkCommands:


        public bool IsHistCycle
        {
            get
            {
                // Reads the cycle the wrapped chart is using now (m_Chart.CurrentDataCycle), not
                // the DataCycle property, and lets ChartPeriodManager classify it.
                return ChartPeriodManager.IsHistCycle(m_Chart.CurrentDataCycle);
            }
        }

        public bool ShowTheoreticAuto
        {
            get
            {
                // The three ShowTheoretic flags each test one TheoreticPointDisplay value, so at
                // most one of them is true at a time.
                return ShowTheoreticPoints == TheoreticPointDisplay.Auto;
            }
        }

        public bool ShowTheoreticNone
        {
            get
            {
                return ShowTheoreticPoints == TheoreticPointDisplay.NoTheoretic;
            }
        }

        public bool ShowTheoreticAll
        {
            get
            {
                return ShowTheoreticPoints == TheoreticPointDisplay.All;
            }
        }


        public bool IsCandleGraphType
        {
            get
            {
                // Only Candle and Line have flags here. Any other render type makes both
                // IsCandleGraphType and IsLineGraphType false.
                return GraphType == StockRenderType.Candle;
            }
        }
        public bool IsLineGraphType
        {
            get
            {
                return GraphType == StockRenderType.Line;
            }
        }

        public bool IsScaleTypeNormal
        {
            get
            {
                // Each scale flag compares ScaleType with one value, giving one check mark among
                // Normal, Log and SquareRoot.
                return ScaleType == ScaleType.Normal;
            }
        }
        public bool IsScaleTypeLog
        {
            get
            {
                return ScaleType == ScaleType.Log;
            }
        }
        public bool IsScaleTypeSquareRoot
        {
            get
            {
                return ScaleType == ScaleType.SquareRoot;
            }
        }

        public bool IsStickRenderTypeColumn
        {
            get
            {
                // Each of the four stick flags tests one StickRenderType value, matching the four
                // StickRenderType commands in MenuClick.
                return StickRenderType == StickRenderType.Column;
            }
        }
        public bool IsStickRenderTypeThickColumn
        {
            get
            {
                return StickRenderType == StickRenderType.ThickColumn;
            }
        }
        public bool IsStickRenderTypeSingleLine
        {
            get
            {
                return StickRenderType == StickRenderType.SingleLine;
            }
        }
        public bool IsStickRenderTypeThickLine
        {
            get
            {
                return StickRenderType == StickRenderType.ThickLine;
            }
        }

        public bool IsHourPeriod
        {
            get
            {
                // The period flags each test one ChartPeriodOption. When the option is Auto, none
                // of them is true. When m_ChartPeriodManager is null, ChartPeriodOption reports
                // Days5, so IsDays5Period is true.
                return ChartPeriodOption == ChartPeriodOption.Hour;
            }
        }
        public bool IsHour2Period
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.Hour2;
            }
        }
        public bool IsHour4Period
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.Hour4;
            }
        }
        public bool IsStartDayToNowPeriod
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.StartDayToNow;
            }
        }
        public bool IsStartDayToTradeEndPeriod
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.StartDayToTradeEnd;
            }
        }
        public bool IsDays3Period
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.Days3;
            }
        }
        public bool IsDays5Period
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.Days5;
            }
        }
        public bool IsMonthPeriod
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.Month;
            }
        }
        public bool IsMonth3Period
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.Month3;
            }
        }
        public bool IsMonth6Period
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.Month6;
            }
        }
        public bool IsYearStartPeriod
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.YearStart;
            }
        }
        public bool IsYearPeriod
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.Year;
            }
        }
        public bool IsAllYearPeriod
        {
            get
            {
                return ChartPeriodOption == ChartPeriodOption.AllYear;
            }
        }

        public bool IsTickInterval
        {
            get
            {
                // The interval flags read the DataCycle property, which returns the stored
                // m_ChartDataCycle and not the cycle the chart currently shows.
                return DataCycle == ChartDataCycle.TICK;
            }
        }
        public bool IsMinuteInterval
        {
            get
            {
                return DataCycle == ChartDataCycle.MINUTE;
            }
        }
        public bool IsMinute5Interval
        {
            get
            {
                return DataCycle == ChartDataCycle.MINUTE5;
            }
        }
        public bool IsMinute10Interval
        {
            get
            {
                return DataCycle == ChartDataCycle.MINUTE10;
            }
        }
        public bool IsMinute15Interval
        {
            get
            {
                return DataCycle == ChartDataCycle.MINUTE15;
            }
        }
        public bool IsMinute30Interval
        {
            get
            {
                return DataCycle == ChartDataCycle.MINUTE30;
            }
        }
        public bool IsHourInterval
        {
            get
            {
                return DataCycle == ChartDataCycle.HOUR;
            }
        }
        public bool IsDayInterval
        {
            get
            {
                return DataCycle == ChartDataCycle.DAY;
            }
        }
        public bool IsWeekInterval
        {
            get
            {
                return DataCycle == ChartDataCycle.WEEK;
            }
        }
        public bool IsWeek2Interval
        {
            get
            {
                return DataCycle == ChartDataCycle.WEEK2;
            }
        }
        public bool IsMonthInterval
        {
            get
            {
                return DataCycle == ChartDataCycle.MONTH;
            }
        }
        public bool IsMonth3Interval
        {
            get
            {
                return DataCycle == ChartDataCycle.MONTH3;
            }
        }
        public bool IsMonth6Interval
        {
            get
            {
                return DataCycle == ChartDataCycle.MONTH6;
            }
        }
        public bool IsYearInterval
        {
            get
            {
                return DataCycle == ChartDataCycle.YEAR;
            }
        }
        public bool IsCustomInterval
        {
            get
            {
                return DataCycle == ChartDataCycle.Custom;
            }
        }

        //Are Valid intervals:
        public bool IsAvailableTickInterval
        {
            get
            {
                // Each IsAvailable flag passes its cycle to IsIntervalAvailable on every read, so
                // the menu can enable only the intervals that check allows.
                return IsIntervalAvailable(ChartDataCycle.TICK);
            }
        }
        public bool IsAvailableMinuteInterval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.MINUTE);
            }
        }
        public bool IsAvailableMinute5Interval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.MINUTE5);
            }
        }
        public bool IsAvailableMinute10Interval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.MINUTE10);
            }
        }
        public bool IsAvailableMinute15Interval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.MINUTE15);
            }
        }
        public bool IsAvailableMinute30Interval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.MINUTE30);
            }
        }
        public bool IsAvailableHourInterval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.HOUR);
            }
        }
        public bool IsAvailableDayInterval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.DAY);
            }
        }
        public bool IsAvailableWeekInterval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.WEEK);
            }
        }
        public bool IsAvailableWeek2Interval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.WEEK2);
            }
        }
        public bool IsAvailableMonthInterval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.MONTH);
            }
        }
        public bool IsAvailableMonth3Interval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.MONTH3);
            }
        }
        public bool IsAvailableMonth6Interval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.MONTH6);
            }
        }
        public bool IsAvailableYearInterval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.YEAR);
            }
        }
        public bool IsAvailableCustomInterval
        {
            get
            {
                return IsIntervalAvailable(ChartDataCycle.Custom);
            }
        }

        public bool IsOneGraph
        {
            get
            {
                // A null ItemList counts as a single graph, so the flag is true before any items
                // exist.
                if (ItemList == null)
                    return true;
                return ItemList.Count <= 1;
            }
        }

        public bool IsShowStatistic
        {
            get
            {
                // True only for ShowStatisticType.Show. Every other value reads as not shown.
                return ShowStatisticWindowType == ShowStatisticType.Show;
            }
        }

        public bool IsSMPerm
        {
            get
            {
                // Asks the application on each read whether the m_SmartMonyPerm permission is
                // granted. No result is kept between reads.
                return MziGui.Application.AllowPermission(m_SmartMonyPerm);
            }
        }

        public bool IsProperty(string s)
        {
            // Answers string-keyed check-mark queries for the Transform commands, using the same
            // keys as MenuClick. Any other string returns false.
            switch (s)
            {
                case "Transform_Default":
                    return MainAreaNormalTransform == MainTransformType.Default;
                case "Transform_Normal":
                    return MainAreaNormalTransform == MainTransformType.Normal;
                case "Transform_FirstDataOfView":
                    return MainAreaNormalTransform == MainTransformType.ToFirstInView;
                case "Transform_PercentView":
                    return MainAreaNormalTransform == MainTransformType.Percent;
                case "Transform_FullView":
                    return MainAreaNormalTransform == MainTransformType.Full;
                default:
                    return false;
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג מידע מלא לגרף ראשי")]
        [Saveable]
        [DefaultValue(false)]
        public bool FullPriceLabelFormat
        {
            // The getter and setter share the m_FullPriceLabelFormat backing field.
            get
            {
                return m_FullPriceLabelFormat;
            }
            set
            {
                // An unchanged value returns early, so GetPriceLabelFormat runs and
                // OnPropertyChanged fires only on a real change.
                if (value == m_FullPriceLabelFormat)
                    return;
                m_FullPriceLabelFormat = value;
                // The flag is stored first, then m_Chart.PriceLabelFormat is rebuilt from
                // GetPriceLabelFormat.
                m_Chart.PriceLabelFormat = GetPriceLabelFormat();
                OnPropertyChanged();
            }
        }


        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("רוחב בר")]
        [Saveable]
        public double CandleWidth
        {
            get
            {
                // The getter reads CandleWidth from the chart, but the setter writes ColumnPercent
                // instead.
                return m_Chart.Chart.CandleWidth;
            }
            set
            {
                double newVal = value;

                // Converts a width into a fraction of the column: value 6 with ColumnWidth 10
                // gives ColumnPercent 0.6. There is no equality check or clamping here, unlike the
                // ColumnPercent setter. A ColumnWidth of zero makes the double division give an
                // infinite or NaN result.
                m_Chart.Chart.ColumnPercent = newVal / m_Chart.Chart.ColumnWidth;
                m_Chart.NeedRedraw();
                OnPropertyChanged();
            }
        }



        [GlobalizedCategory("Properties")]
        [Saveable]
        public double ColumnPercent
        {
            get
            {
                // Returns 0 until m_Chart exists.
                if (m_Chart != null)
                    return m_Chart.Chart.ColumnPercent;
                return 0;
            }
            set
            {
                // This compares the raw value, before scaling, with the current fraction. So 60
                // while the fraction is 0.6 does not return early and writes the same 0.6 again.
                if (value == ColumnPercent)
                    return;

                double newVal = value;
                // Values of 2 or more are read as percentages: 60 becomes 0.6 and 150 becomes 1.5,
                // which the next check caps at 1. A value such as 1.5 is not divided and is capped
                // to 1 directly.
                if (newVal >= 2)
                    newVal /= 100.0; //אם קיבל מספר שהוא כנראה באחוזים

                // Anything under 0.01 is raised to 0.05, not to 0.01. For example 0.005 or a
                // negative value becomes 0.05. Any result above 1 becomes 1, so the stored
                // fraction always lies between 0.01 and 1.
                if (newVal < 0.01)
                    newVal = 0.05;
                else if (newVal > 1)
                    newVal = 1;

                // Only the clamped value reaches the chart, followed by a redraw and a change
                // notification.
                m_Chart.Chart.ColumnPercent = newVal;

                m_Chart.NeedRedraw();
                OnPropertyChanged();

            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("בארים קבועים")]
        [Saveable]
        public bool FixedBarsNumber
        {
            get
            {
                // The period manager owns the flag, and this property only reads and writes it.
                return m_ChartPeriodManager.ShowFixedBarsNumber;
            }
            set
            {
                if (m_ChartPeriodManager.ShowFixedBarsNumber == value)
                    return;

                // These three writes run even when the control is inactive. The chart's
                // FixedTimeDataCycleColumn is always set to the opposite of the flag, and the
                // toolbar button mirrors it.
                m_ChartPeriodManager.ShowFixedBarsNumber = value;
                m_Chart.Chart.FixedTimeDataCycleColumn = !value;
                m_FixedBarsToolStrip.Checked = value;

                // When the control is inactive the setter stops here. No bars view is saved, the
                // period is not re-applied, the toolbars are not refreshed and OnPropertyChanged
                // does not fire.
                if (!ActiveStatus)
                    return; //If dosen't Active Don't change the chartPeriiodOption To new Default / Restore

                // Saves the current bars view before the data cycle is re-applied, so the reset
                // below starts from the saved view.
                m_ChartPeriodManager.SaveCurrentBarsView();

                //Respect the chart (Resert period again)
                if (ChartPeriodOption != ChartPeriodOption.Auto)
                    SetDataCycle(DataCycle);

                // The toolbar buttons and the data-cycle list are refreshed after any reset, so
                // they show the final state.
                SetPeriodToolbarButtons();
                SetDataCycleToolStripList();

                OnPropertyChanged();
            }
        }



        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("גודל בר")]
        [Saveable]
        public ChartDataCycle DataCycle    //גודל בר
        {
            get
            {
                // The stored cycle, which can differ from m_Chart.CurrentDataCycle used by
                // IsHistCycle.
                return m_ChartDataCycle;
            }
            set
            {
                // There is no equality guard here. Every assignment goes through SetDataCycle with
                // its second argument true.
                SetDataCycle(value, true);
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("גודל בר חריג, תוך יומי")]
        [Saveable]
        public string CustomIntradayDataCycle
        {
            get
            {
                return m_CustomIntradayDataCycle;
            }
            set
            {
                // The comparison uses the stored normalized text, so an equal string written in
                // another form is not caught here and is normalized below.
                if (m_CustomIntradayDataCycle == value)
                    return;
                Easychart.Finance.DataCycle newCycle;
                // A string DataCycle.TryParse can't read is dropped without notice, and the old
                // value stays.
                if (!Easychart.Finance.DataCycle.TryParse(value, out newCycle))
                    return;
                // Only cycles shorter than a day are accepted. A day-based or longer string is
                // ignored here and belongs in CustomHistDataCycle.
                if (newCycle.CycleBase >= DataCycleBase.DAY)
                    return;
                // Stores DataCycle.ToString() rather than the input, so the saved text is always
                // in the parser's own form. The toolbar caption is updated with false, marking it
                // as the intraday caption.
                m_CustomIntradayDataCycle = newCycle.ToString();
                UpdateCustomDataCycleToolStripCaption(m_CustomIntradayDataCycle, false);
                // The new custom cycle is applied at once only while Custom is the active
                // interval. Otherwise it waits until Custom is chosen.
                if (DataCycle == ChartDataCycle.Custom)
                    SetDataCycle(ChartDataCycle.Custom);
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("גודל בר חריג רב יומי ")]
        [Saveable]
        public string CustomHistDataCycle
        {
            get
            {
                return m_CustomHistDataCycle;
            }
            set
            {
                // Mirrors CustomIntradayDataCycle: failed parses are ignored and the text is
                // normalized.
                if (m_CustomHistDataCycle == value)
                    return;
                Easychart.Finance.DataCycle newCycle;
                if (!Easychart.Finance.DataCycle.TryParse(value, out newCycle))
                    return;
                // The reverse bound: only cycles of a day or longer are kept. The caption update
                // passes true for the hist caption.
                if (newCycle.CycleBase < DataCycleBase.DAY)
                    return;

                m_CustomHistDataCycle = newCycle.ToString();
                UpdateCustomDataCycleToolStripCaption(m_CustomHistDataCycle, true);
                if (DataCycle == ChartDataCycle.Custom)
                    SetDataCycle(ChartDataCycle.Custom);
                OnPropertyChanged();
            }
        }

        string CustomDataCycle
        {
            // Chooses which custom string applies. A hist period option gives CustomHistDataCycle
            // and an intraday option gives CustomIntradayDataCycle. Under Auto, the chart's
            // current cycle decides through IsHistCycle.
            get
            {
                var isHist = ChartPeriodManager.IsHistPeriod(ChartPeriodOption);
                if (ChartPeriodOption == ChartPeriodOption.Auto)
                    isHist = IsHistCycle;
                if (isHist)
                    return CustomHistDataCycle;
                else
                    return CustomIntradayDataCycle;
            }
        }

        [GlobalizedCategory("Properties")]
        [Saveable]
        public bool SymmetricalCompare
        {
            get
            {
                // The value lives in the intraday manager's data manager.
                return m_IntradayManager.DataManager.SymmetricalCompare;
            }
            set
            {
                if (m_IntradayManager.DataManager.SymmetricalCompare == value)
                    return;
                // The value is kept in the data manager, the compare toolbar button and, when
                // present, the period manager.
                m_IntradayManager.DataManager.SymmetricalCompare = value;
                m_CompareToolStrip.Checked = value;
                if (m_ChartPeriodManager != null)
                    m_ChartPeriodManager.SymmetricalCompare = value; //Enables getting the time back to auto size

                // On a hist cycle the setter stops after storing the value and does not refresh.
                // Otherwise the current m_ChartDataCycle is re-applied so the comparison redraws.
                if (IsHistCycle)
                    return;
                //Refreash
                SetDataCycle(m_ChartDataCycle);
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("תקופת גרף")]
        [Saveable]
        public ChartPeriodOption ChartPeriodOption
        {
            get
            {
                // Before the period manager exists, the getter reports Days5.
                if (m_ChartPeriodManager == null)
                    return ChartPeriodOption.Days5;
                return m_ChartPeriodManager.ChartPeriodOption;
            }
            set
            {
                ChartPeriodOption newOption = value;
                // The setter reads m_ChartPeriodManager without a null check, so it needs the
                // manager to exist. An unchanged option returns early and does not call
                // SetPeriodOption.
                if (newOption == m_ChartPeriodManager.ChartPeriodOption)
                    return;
                SetPeriodOption(newOption);
            }
        }

        [Saveable]
        public TimeSpan AutoPeriod
        {
            get
            {
                // The value is held by the period manager.
                return m_ChartPeriodManager.AutoPeriod;
            }
            set
            {
                // A value differing from the current one is kept only while ChartPeriodOption is
                // Auto. In any other mode it is dropped and the manager keeps its old period.
                if (m_ChartPeriodManager.AutoPeriod == value)
                    return;
                if (ChartPeriodOption == ChartPeriodOption.Auto)
                {
                    m_ChartPeriodManager.AutoPeriod = value;
                    // Refreshes the chart period with true after the new auto period is stored.
                    m_ChartPeriodManager.RefreshChartPeriod(true);
                }
            }
        }

        [Saveable]
        public int TotalBars
        {
            get
            {
                // The value is held by the period manager.
                return m_ChartPeriodManager.TotalBars;
            }
            set
            {
                // Unlike AutoPeriod, a new count is always stored. The chart period is refreshed
                // only when the option is Auto, and then without an argument.
                if (m_ChartPeriodManager.TotalBars == value)
                    return;
                m_ChartPeriodManager.TotalBars = value;

                if (ChartPeriodOption == ChartPeriodOption.Auto)
                    m_ChartPeriodManager.RefreshChartPeriod();
            }
        }


        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג שערים תאורטים")]
        [Saveable]
        public TheoreticPointDisplay ShowTheoreticPoints
        {
            get
            {
                return m_ShowTheoreticPoints;
            }
            set
            {
                // An unchanged value returns early, so the reset below runs only on a real change.
                if (m_ShowTheoreticPoints == value)
                    return;
                m_ShowTheoreticPoints = value;
                // The new mode is passed to the managers, then the period manager is forced to
                // rebuild the current view so the theoretic points appear or disappear at once.
                SetManagerTheoreticPointsProperty(m_ShowTheoreticPoints);
                m_ChartPeriodManager.ForceResetCurrentChartView();
            }
        }

        [GlobalizedDisplayName("בארים להזזה")]
        [Saveable]
        public int MouseWheelCandels
        {
            get
            {
                return m_MouseWheelCandels;
            }
            set
            {
                // Stores how many bars a wheel step moves, with no range check. Only a real change
                // raises OnPropertyChanged.
                if (m_MouseWheelCandels == value)
                    return;

                m_MouseWheelCandels = value;

                OnPropertyChanged();
            }
        }

        internal int PeriodUpdateInterval
        {
            get
            {
                // Internal and not saved. The value is passed to and read from the period
                // manager's Interval.
                return m_ChartPeriodManager.Interval;
            }
            set
            {
                // There is no equality guard, so every assignment raises OnPropertyChanged.
                m_ChartPeriodManager.Interval = value;
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("רוחב מנימאלי")]
        [Saveable]
        public int ChartMinWidth
        {
            get
            {
                return m_ChartMinWidth;
            }
            set
            {
                // Negative widths are ignored, and zero is accepted. There is no equality check,
                // so each accepted value reruns HandleOnSizeChanged and raises OnPropertyChanged.
                if (value < 0)
                    return;
                m_ChartMinWidth = value;
                HandleOnSizeChanged();
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("גובה מנימלי")]
        [Saveable]
        public int ChartMinHeight
        {
            get
            {
                return m_ChartMinHeight;
            }
            set
            {
                // Same rule as ChartMinWidth: negatives ignored, zero accepted, and the layout is
                // recalculated on every accepted value.
                if (value < 0)
                    return;
                m_ChartMinHeight = value;
                HandleOnSizeChanged();
                OnPropertyChanged();
            }
        }

        public string AxisYFormat
        {
            get
            {
                // A pass-through to the wrapped chart. It has no Saveable attribute and raises no
                // change notification.
                return m_Chart.AxisYFormat;
            }
            set
            {
                m_Chart.AxisYFormat = value;
            }
        }

        public string AxisYPercentFormat
        {
            get
            {
                // A pass-through to the wrapped chart's AxisYPFormat, with no change notification.
                return m_Chart.AxisYPFormat;
            }
            set
            {
                m_Chart.AxisYPFormat = value;
            }
        }


        [Saveable]
        public string DefaultFormulas
        {
            get
            {
                return m_Chart.DefaultFormulas;
            }
            set
            {
                if (m_Chart.DefaultFormulas == value)
                    return;
                // The studies manager is rebuilt from m_Chart.DefaultFormulas as the chart holds
                // it after assignment, not from the incoming string.
                m_Chart.DefaultFormulas = value;

                m_StudiesManager.SetStudies(m_Chart.DefaultFormulas);
                OnPropertyChanged();
            }
        }

        [Saveable]
        public string StudiesPens
        {
            get
            {
                // Serializes the pens from the studies manager on every read. A value just
                // assigned to this property is not returned until the studies manager takes it
                // from m_LayoutStudiesPens.
                return m_StudiesManager.AreasPensToString();
            }
            set
            {
                //We Get/Update the pens to StudyManager only when he is ready.
                m_LayoutStudiesPens = value;
            }
        }

        [Saveable, SaveAsElement]
        public string ObjectsXmlElementsString
        {
            get
            {
                // The lock on m_Manager keeps the Objects collection from being read while another
                // locked section changes it. An empty collection saves as an empty string rather
                // than an empty XML element.
                lock (m_Manager)
                {
                    if (m_Manager.Objects.Count == 0)
                        return string.Empty;
                    return DrawObjectsSerializer.ObjectsToXml(m_Manager.Objects).OuterXml;
                }
            }
            set
            {
                // A null or empty string leaves the document empty, so DocumentElement and the
                // stored field become null. Malformed XML makes LoadXml throw, and the stored
                // element is then not replaced.
                var doc = new XmlDocument();
                // With no XmlResolver, the parser fetches no external resources that the XML text
                // refers to.
                doc.XmlResolver = null;
                if (!string.IsNullOrEmpty(value))
                    doc.LoadXml(value);
                // Only the parsed element is kept here. Nothing is drawn by this setter.
                m_LayoutObjectsXmlElements = doc.DocumentElement;
            }
        }

        [Saveable]
        public FormulaPenDictionary SpecialFormulaColors
        {
            get
            {
                return m_SpecialFormulaColors;
            }
            set
            {
                // Assigning the same dictionary instance again is a no-op.
                if (ReferenceEquals(m_SpecialFormulaColors, value))
                    return;

                // Null and a zero-count dictionary count as the same empty state, so replacing one
                // with the other does not rebuild the skin.
                if (IsEmptyFormulaPenDictionary(m_SpecialFormulaColors) && IsEmptyFormulaPenDictionary(value))
                    return;

                SetSpecialFormulaColors(value);
            }
        }

        /// <summary>
        /// Treats null the same as a dictionary with no entries.
        /// </summary>
        private bool IsEmptyFormulaPenDictionary(FormulaPenDictionary d)
        {
            if (d == null)
                return true;
            return d.Count == 0;
        }

        private void SetSpecialFormulaColors(FormulaPenDictionary d)
        {
            // A null dictionary is replaced with a new empty one, so m_SpecialFormulaColors is
            // never null after this method runs.
            if (d == null)
            {
                d = new FormulaPenDictionary();
            }
            m_SpecialFormulaColors = d;
            // Without a formula skin the colors are only stored. With one, the skin gets a
            // converted copy from ToEasyChartColorDictionary and the chart is redrawn.
            if (m_FormulaSkin != null)
            {
                m_FormulaSkin.FormulaColors = m_SpecialFormulaColors.ToEasyChartColorDictionary();
                m_Chart.NeedRedraw();
            }
        }

        [Saveable]
        public bool ToolDrawColorDirty
        {
            get
            {
                return m_ToolDrawColorDirty;
            }
            set
            {
                // A plain saved flag with no guard, side effects or change notification.
                m_ToolDrawColorDirty = value;
            }
        }

        #endregion

    }
}
