using System;
using Lanralin.Core;
using Lanralin.CoreClient;
using FensaVio;
using Easychart.Finance;
using Easychart.Finance.DataProvider;
using Easychart.Finance.Objects;
using Easychart.Finance.Win;
using Infragistics.Win;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public partial class Chart : AceRTControlBase, ILanralinHistUpdatee
    {
        #region public properties
        /// <summary>
        /// Unlike the width and dash style, the colour has no matching dirty flag.
        /// </summary>
        [Saveable]
        public Color ToolDrawColor
        {
            get { return m_ToolDrawColor; }
            set
            {
                if (m_ToolDrawColor == value)
                    return;
                m_ToolDrawColor = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// A plain flag with no change notification; callers set and clear it themselves.
        /// </summary>
        [Saveable]
        public bool ToolDrawWidthDirty { get { return m_ToolDrawWidthDirty; } set { m_ToolDrawWidthDirty = value; } }
        [Saveable]
        public int ToolDrawWidth
        {
            get { return m_ToolDrawWidth; }
            set
            {
                if (m_ToolDrawWidth == value)
                    return;
                m_ToolDrawWidth = value;
                OnPropertyChanged();
            }
        }
        [Saveable]
        public bool ToolDrawDashStyleDirty { get { return m_ToolDrawDashStyleDirty; } set { m_ToolDrawDashStyleDirty = value; } }
        [Saveable]
        public System.Drawing.Drawing2D.DashStyle ToolDrawDashStyle
        {
            get { return m_ToolDrawDashStyle; }
            set
            {
                if (m_ToolDrawDashStyle == value)
                    return;
                m_ToolDrawDashStyle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The first item of the list counts as the main item; null when the list is null or empty.
        /// </summary>
        internal ItemInfo MainItem
        {
            get
            {
                if (m_ItemList == null || m_ItemList.Count == 0)
                    return null;
                return m_ItemList[0];
            }
        }
        /// <summary>
        /// Assignments go through SetItemList rather than storing the field directly.
        /// </summary>
        internal ItemInfoList ItemList { get { return m_ItemList; } set { SetItemList(value); } }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג נתון נלווה)")]
        public bool AutoDataKind
        {
            get { return m_AutoDataKind; }
            // Turning this off always selects Rates, not the kind that was shown before Auto was
            // chosen.
            set
            {
                if (m_AutoDataKind == value)
                    return;
                m_AutoDataKind = value;
                HistDataKindDisplay dk = HistDataKindDisplay.Rates;
                if (m_AutoDataKind)
                    dk = HistDataKindDisplay.Auto;
                HistDataKind = dk;
            }
        }
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("סוג נתון היסטורי")]
        [Saveable]
        public HistDataKindDisplay HistDataKind
        {
            get { return m_HistDataKind; }
            // No equality check: every assignment reapplies the data kind and the percent scale,
            // recomputes the Y axis format, sets the rebind flag and raises the change
            // notification, even when the value is unchanged.
            set
            {
                HistDataKindDisplay dk = value;
                m_HistDataKind = dk;
                var manager = m_HistManager as ChartHistoricalDataManager;
                // Auto and any kind not listed in the map are requested as Prices.
                HistSqlDataKind sdt = DisplayToHistSqlDataKind(dk);
                if (manager != null)
                    manager.DataKind = sdt;
                SetShowAsPercent();
                // The format is chosen from the requested data kind, not from the display kind.
                AxisYFormat = BursaTradePeriod.GetRecommendRateFormat(MainItem, sdt, double.NaN);
                m_WaitingforFirstDataToRebind = true;
                UpdateDataKindToolStrip();
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Maps a display choice to the kind requested from the historical data. Any value without
        /// its own case, Auto among them, yields Prices.
        /// </summary>
        HistSqlDataKind DisplayToHistSqlDataKind(HistDataKindDisplay dk)
        {
            switch (dk)
            {
                case HistDataKindDisplay.Rates: return HistSqlDataKind.Rates;
                case HistDataKindDisplay.OriginalRates: return HistSqlDataKind.OriginalRates;
                case HistDataKindDisplay.Sigma: return HistSqlDataKind.Sigma;
                case HistDataKindDisplay.Yields: return HistSqlDataKind.ContinuousYield;
                case HistDataKindDisplay.Duration: return HistSqlDataKind.Duration;
                case HistDataKindDisplay.HistSpread: return HistSqlDataKind.HistBaseSpread;
                case HistDataKindDisplay.SmartMoneyT: return HistSqlDataKind.SM50;
                case HistDataKindDisplay.SmartMoneyM: return HistSqlDataKind.SM25;
                case HistDataKindDisplay.SmartMoneyF: return HistSqlDataKind.SM14;
                case HistDataKindDisplay.SmartMoneyP: return HistSqlDataKind.SM6;
                case HistDataKindDisplay.SmartMoneyE: return HistSqlDataKind.SM3;
                case HistDataKindDisplay.SmartMoneyN: return HistSqlDataKind.SM2;
                case HistDataKindDisplay.MarketValue: return HistSqlDataKind.MarketValue;
                case HistDataKindDisplay.PERatio: return HistSqlDataKind.PERatio;
                case HistDataKindDisplay.PBVRatio: return HistSqlDataKind.PBVRatio;
                case HistDataKindDisplay.NavRate: return HistSqlDataKind.NavRate;
                case HistDataKindDisplay.RedemptionRate: return HistSqlDataKind.RedemptionRate;
                case HistDataKindDisplay.ShortWeekBalanceNisK: return HistSqlDataKind.ShortWeekBalanceNisK;
                default: return HistSqlDataKind.Prices;
            }
        }

        /// <summary>
        /// Inverse of DisplayToHistSqlDataKind for the listed kinds; Prices and any unlisted kind
        /// map back to Auto, so Auto round-trips through Prices.
        /// </summary>
        HistDataKindDisplay HistSqlDataKindToDisplay(HistSqlDataKind dk)
        {
            switch (dk)
            {
                case HistSqlDataKind.Rates: return HistDataKindDisplay.Rates;
                case HistSqlDataKind.OriginalRates: return HistDataKindDisplay.OriginalRates;
                case HistSqlDataKind.Sigma: return HistDataKindDisplay.Sigma;
                case HistSqlDataKind.ContinuousYield: return HistDataKindDisplay.Yields;
                case HistSqlDataKind.Duration: return HistDataKindDisplay.Duration;
                case HistSqlDataKind.HistBaseSpread: return HistDataKindDisplay.HistSpread;
                case HistSqlDataKind.SM50: return HistDataKindDisplay.SmartMoneyT;
                case HistSqlDataKind.SM25: return HistDataKindDisplay.SmartMoneyM;
                case HistSqlDataKind.SM14: return HistDataKindDisplay.SmartMoneyF;
                case HistSqlDataKind.SM6: return HistDataKindDisplay.SmartMoneyP;
                case HistSqlDataKind.SM3: return HistDataKindDisplay.SmartMoneyE;
                case HistSqlDataKind.SM2: return HistDataKindDisplay.SmartMoneyN;
                case HistSqlDataKind.MarketValue: return HistDataKindDisplay.MarketValue;
                case HistSqlDataKind.PERatio: return HistDataKindDisplay.PERatio;
                case HistSqlDataKind.PBVRatio: return HistDataKindDisplay.PBVRatio;
                case HistSqlDataKind.NavRate: return HistDataKindDisplay.NavRate;
                case HistSqlDataKind.RedemptionRate: return HistDataKindDisplay.RedemptionRate;
                case HistSqlDataKind.ShortWeekBalanceNisK: return HistDataKindDisplay.ShortWeekBalanceNisK;
                default: return HistDataKindDisplay.Auto;
            }
        }


        public HistSqlDataKind DisplayedDataKind
        {
            // Outside a historical cycle this always reports Rates, whatever value is stored.
            get
            {
                if (IsHistCycle)
                    return m_DisplayedDataKind;
                else
                    return HistSqlDataKind.Rates;
            }
            private set
            {
                if (m_DisplayedDataKind == value)
                    return;
                m_DisplayedDataKind = value;
                // set the show as percent
                if (HistDataKind == HistDataKindDisplay.Auto)
                    SetShowAsPercent();
                OnCaptionChanged();
            }
        }


        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג דיבידנדים")]
        [Saveable]
        public bool ShowDividends
        {
            get { return m_ShowDividends; }
            set
            {
                if (m_ShowDividends == value)
                    return;
                m_ShowDividends = value;
                // add
                if (m_ShowDividends)
                    InsertMainItemDividendStudy();
                else
                    RemoveDividendStudies();
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("חלון נתונים")]
        [Saveable]
        public ShowStatisticType ShowStatisticWindowType
        {
            get { return m_ShowStatisticWindowType; }
            set
            {
                // Default is stored as Show, so assigning Default while Show is in effect changes
                // nothing.
                var showType = value;
                if (showType == ShowStatisticType.Default)
                    showType = ShowStatisticType.Show;
                if (m_ShowStatisticWindowType == showType)
                    return;
                m_ShowStatisticWindowType = showType;
                UpdateStatisticWindowShow(m_ShowStatisticWindowType);
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("סוג גרף")]
        [Saveable]
        public StockRenderType GraphType
        {
            get { return m_GraphType; }

            set
            {
                // The check compares the raw value, but only CandleStick is kept; every other
                // render type is stored and applied as Bar.
                if (value == m_GraphType)
                    return;
                m_GraphType = (value == StockRenderType.CandleStick)
                                  ? StockRenderType.CandleStick
                                  : StockRenderType.Bar;
                SetStockRenderType(m_GraphType);
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("סגנון סימון גרף נבחר")]
        [Saveable]
        public bool SelectDrawEveryPoint
        {
            get { return m_Chart.Chart.SelectDrawEveryPoint; }
            set
            {
                if (m_Chart.Chart.SelectDrawEveryPoint == value)
                    return;
                m_Chart.Chart.SelectDrawEveryPoint = value;
                // Makes the selected study be drawn again with the new marking style.
                OnSelectedStudyChanged(true);
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("סקאלה")]
        [Saveable]              
        public ScaleType ScaleType
        {
            get { return m_Chart.ScaleType;}
            set
            {
                if (value == m_Chart.ScaleType)
                    return;
                m_Chart.ScaleType = value;
                OnPropertyChanged();
            }
        }

        private IChartDataManager ChartDataManager
        {
            get { return m_ChartDataManager; }
            // The chart's intraday and history managers are always taken from m_IntradayManager
            // and m_HistManager; the assigned value is only stored.
            set
            {
                if (m_ChartDataManager == value)
                    return;
                m_ChartDataManager = value;
                m_Chart.IntraDataManager = m_IntradayManager.DataManager;
                m_Chart.HistoryDataManager = m_HistManager.DataManager;
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג צלב")]
        [Saveable]
        public bool ShowCrossCursor
        {
            get { return m_Chart.ShowCrossCursor; }
            set
            {
                if (m_Chart.ShowCrossCursor == value)
                    return;
                m_Chart.ShowCrossCursor = value;
                OnPropertyChanged();
            }
        }
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("חלון מידע שקוף")]
        [Saveable]
        public bool StaticTransparent
        {
            get { return m_Chart.StatisticWindow.Transparent; }
            set
            {
                if (m_Chart.StatisticWindow.Transparent == value)
                    return;
                m_Chart.StatisticWindow.Transparent = value;
                OnPropertyChanged();
            }
        }


        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג סקאלה באחוזים")]
        [Saveable]
        public bool ShowAsPercent
        {
            // Also reads true whenever area 0 holds a compare study, even if the stored flag is
            // false.
            get { return m_ShowAsPercent || m_StudiesManager.HasCompareStudy(0); }
            set
            {
                // The check is against the stored flag, not the getter, so a true value coming
                // only from a compare study does not block this.
                if (m_ShowAsPercent == value)
                    return;
                // The compared data transform is reapplied so it follows the new percent setting.
                SetShowAsPercent(value);
                SetComparedDataTransform();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג סרגל נתוחים טכניים")]
        [Saveable]
        public bool ShowStidiesTools
        {
            get { return m_ShowStidiesTools; }
            set
            {
                // No equality check: the toolbar, layout and menu check are reapplied on every
                // assignment.
                m_ShowStidiesTools = value;
                m_StudiesToolBar.ToolBarVisible = m_ShowStidiesTools;
                // Mono's toolbar container does not lay out its bottom panel again when the
                // panel grows with this toolbar: it stayed below the container's edge.
                if (m_StudiesToolBar.Parent != null && m_StudiesToolBar.Parent.Parent != null)
                    m_StudiesToolBar.Parent.Parent.PerformLayout();
                m_ShowStudiesToolBar.Checked = m_ShowStidiesTools;
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("זמן קבוע")]
        [Saveable]
        public bool ShowFixedTime
        {
            get { return m_ShowFixedTime; }
            set
            {
                if (m_ShowFixedTime == value)
                    return;
                m_ShowFixedTime = value;
                // Now update current view so as to show/act upon added bars
                m_Chart.FixedTime = m_ShowFixedTime;
                m_ChartPeriodManager.ForceResetCurrentChartView();
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג שער בסיס")]
        [Saveable]
        public bool ShowBaseRateLine
        {
            get { return m_ShowBaseRateLine; }
            set
            {
                if (m_ShowBaseRateLine == value)
                    return;
                m_ShowBaseRateLine = value;
                // The base bar flag reaches the data only through a ChartIntradayDataManager; the
                // redraw happens either way.
                var manager = m_IntradayManager as ChartIntradayDataManager;
                if (manager != null)
                    manager.ShowBaseBar = value;
                m_Chart.NeedRedraw();
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("נר ראשון כשער בסיס")]
        [Saveable]
        public bool BaseRateIsFirstBar
        {
            get { return m_BaseRateIsFirstBar; }
            set
            {
                if (m_BaseRateIsFirstBar == value)
                    return;
                m_BaseRateIsFirstBar = value;
                // The base rate view is recalculated on its next use rather than here.
                NeedSetBaseRateView();
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("סוג גרף עמודות")]
        [Saveable]
        public StickRenderType StickRenderType
        {
            get { return m_Chart.StickRenderType; }
            set
            {
                var barType = value;
                // Bar is stored as HighLow before the comparison, so Bar and HighLow are the same
                // setting.
                if (barType == StickRenderType.Bar)
                    barType = StickRenderType.HighLow;
                if (barType == m_Chart.StickRenderType)
                    return;
                m_Chart.StickRenderType = barType;
                OnPropertyChanged();
            }
        }
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("ציר X בודד")]
        [Saveable]
        public bool ShowOneAxisX
        {
            get { return m_ShowOneAxisX; }
            set
            {
                if (m_ShowOneAxisX == value)
                    return;
                m_ShowOneAxisX = value;
                m_Chart.Chart.ShowXAxisInLastArea = ShowOneAxisX;
                m_Chart.NeedRedraw();
                OnPropertyChanged();
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("סוג גרף השוואתי")]
        [Saveable]
        public MainTransformType MainAreaNormalTransform
        {
            get { return m_MainAreaNormalTransform; }
            set
            {
                if (m_MainAreaNormalTransform == value)
                    return;
                m_MainAreaNormalTransform = value;
                // The transform is set before NeedRebind so that the next bind uses it.
                SetComparedDataTransform();
                m_Chart.NeedRebind();
            }
        }

        [Saveable]
        public string AreaPercent
        {
            get { return m_Chart.AreaPercent; }
            set
            {
                if (m_Chart.AreaPercent == value)
                    return;
                // Only strings made of digits and the characters '+', '|' and ';' are applied, for
                // example "60;20;20". Anything else, including the empty string, is ignored
                // without a notification. A null value makes Regex.Match throw.
                var areaPercent = value;
                if (!System.Text.RegularExpressions.Regex.Match(areaPercent, @"^[\d+|;]+$").Success)
                    return;
                // Both the stored string and the live chart areas are updated.
                m_Chart.AreaPercent = areaPercent;
                m_Chart.Chart.SetAreaPercent(areaPercent);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The statistic window pass-throughs below raise no change notification.
        /// </summary>
        [Saveable]
        public Point StatisticWindowLocation
        {
            get { return m_Chart.StatisticWindow.Location; }
            set { m_Chart.StatisticWindow.Location = value; }
        }

        [Saveable]
        public bool StatisticShowTitle
        {
            get { return m_Chart.StatisticWindow.ShowTitle; }
            set { m_Chart.StatisticWindow.ShowTitle = value; }
        }

        [Saveable]
        public int StatisticTransparentColorAlpha
        {
            get { return m_Chart.StatisticWindow.TransparentColorAlpha; }
            set { m_Chart.StatisticWindow.TransparentColorAlpha = value; }
        }

        #endregion


        #region Fake properties in order to show suitable radio buttons next to the list properties
        public bool IsHistDataKindAuto // Fake property in order to show radio buttons 
        {
            get { return HistDataKind == HistDataKindDisplay.Auto; }
            set { } // ignore vale, not used
        }

        public bool IsHistDataKindYields // Fake property in order to show radio buttons 
        {
            get { return HistDataKind == HistDataKindDisplay.Yields; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindRates
        {
            get { return HistDataKind == HistDataKindDisplay.Rates; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindSigma
        {
            get { return HistDataKind == HistDataKindDisplay.Sigma; }
        }
        // Fake property in order to show radio buttons 
        public bool IsHistDataKindOriginalRates
        {
            get { return HistDataKind == HistDataKindDisplay.OriginalRates; }
        }
        // Fake property in order to show radio buttons
        public bool IsHistDataKindDuration
        {
            get { return HistDataKind == HistDataKindDisplay.Duration; }
        }
        // Fake property in order to show radio buttons
        public bool IsHistDataKindHistSpread
        {
            get { return HistDataKind == HistDataKindDisplay.HistSpread; }
        }
        // Fake property in order to show radio buttons
        public bool IsHistDataKindShortWeekBalanceNisK
        {
            get { return HistDataKind == HistDataKindDisplay.ShortWeekBalanceNisK; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindSmartMoneyT
        {
            get { return HistDataKind == HistDataKindDisplay.SmartMoneyT; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindSmartMoneyM
        {
            get { return HistDataKind == HistDataKindDisplay.SmartMoneyM; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindSmartMoneyF
        {
            get { return HistDataKind == HistDataKindDisplay.SmartMoneyF; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindSmartMoneyP
        {
            get { return HistDataKind == HistDataKindDisplay.SmartMoneyP; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindSmartMoneyE
        {
            get { return HistDataKind == HistDataKindDisplay.SmartMoneyE; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindSmartMoneyN
        {
            get { return HistDataKind == HistDataKindDisplay.SmartMoneyN; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindMarketValue
        {
            get { return HistDataKind == HistDataKindDisplay.MarketValue; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindPERatio
        {
            get { return HistDataKind == HistDataKindDisplay.PERatio; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindPBVRatio
        {
            get { return HistDataKind == HistDataKindDisplay.PBVRatio; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindNavRate
        {
            get { return HistDataKind == HistDataKindDisplay.NavRate; }
        }

        // Fake property in order to show radio buttons 
        public bool IsHistDataKindRedemptionRate
        {
            get { return HistDataKind == HistDataKindDisplay.RedemptionRate; }
        }

        #endregion



        // For plots usually there is no historical data, so the message "No Historical Data Available" shows
        // up only if we really didn't get an error message from server.
        private bool ErrorHistData { get { return m_Chart.DisplayBackgroundText; } set { m_Chart.DisplayBackgroundText = value; } }
        /// <summary>
        /// The instance hash code as a decimal string.
        /// </summary>
        private string GetPrivSkinName() { return GetHashCode().ToString(); }
        /// <summary>
        /// Skin Name is unique - per instance of chart and has to be the same in
        /// v8 and v9
        /// </summary>
        public string SkinName
        {
            get
            {
                // The first read with no name stores the generated one, so later reads return the
                // same value without applying a skin.
                if (string.IsNullOrEmpty(m_SkinName))
                    m_SkinName = GetPrivSkinName();

                return m_SkinName;
            }
            internal set
            {
                // Only the setter applies the skin, and only when the name actually changes.
                if (m_SkinName == value)
                    return;
                m_SkinName = value;
                ApplaySkin();
            }
        }

        // maybe move this to Misc (bid_misc)
        public string GetFixedFileName(string fname)
        {
            // Trim removes invalid characters only at the two ends. For example, "?a:b?" becomes
            // "a:b", and the inner ':' stays. A null name throws.
            fname = fname.Trim(System.IO.Path.GetInvalidFileNameChars());
            fname = fname.Trim(System.IO.Path.GetInvalidPathChars());
            return fname;
        }

        #region drawing tools public properties

        public ObjectManager ObjectManager { get { return m_Manager; } }
        public ObjectToolPanel ObjectToolPanel { get { return m_ToolPanel; } }
        public PropertyGrid ObjectPropGrid { get { return m_PropGrid; } }
        public ObjectTree ObjectTree { get { return m_ObjectTree; } }
        
        #endregion



        /// <summary>
        /// Receives changes in the background color
        /// </summary>
        public override Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                // Only the areas present now receive the new background; the label is updated even
                // when m_Chart is null.
                base.BackColor = value;
                m_NoChartLabel.BackColor = value;
                if (m_Chart != null)
                    for (var i = 0; i < m_Chart.Chart.Areas.Count; i++)
                        m_Chart.Chart.Areas[i].Back.BackGround = new BrushMapper(value);
            }
        }

        /// <summary>
        /// Receives changes in the foreground color
        /// </summary>
        public override Color ForeColor
        {
            get { return base.ForeColor; }
            set
            {
                // The same applies to the foreground: only existing areas take the new name brush.
                base.ForeColor = value;
                m_NoChartLabel.ForeColor = value;
                if (m_Chart != null)
                    for (var i = 0; i < m_Chart.Chart.Areas.Count; i++)
                        m_Chart.Chart.Areas[i].NameBrush = (new BrushMapper(value)).GetBrush();
            }
        }

        /// <summary>
        /// Receives changes in the Context.
        /// </summary>
        public override Context Context
        {
            get { return base.Context; }
            set
            {
                // With no cluster, the assigned context is dropped.
                if (Cluster == null)
                    return;
                // Contexts are compared only by Symbol, so a new context with the same symbol is
                // ignored.
                if ((value == null && Cluster.Context == null) ||
                    (value != null && Cluster.Context != null && Cluster.Context.Symbol == value.Symbol))
                    return;

                // The context is stored on the cluster, and the getter returns base.Context.
                Cluster.Context = value;
                OnContextChanged(value);    // This call is needed since it is required to be called before OnClusterChanged
                Cluster.GetNewClusterId(true);     // Until GetClusterId will be called, the control won't get any callbacks from Ace  // BID-3171
                OnClusterChanged();
                OnPropertyChanged();
                // Account sync happens only when accounts are linked, and only after the cluster
                // notifications.
                if (LinkAccount != LinkAccountsOptions.NoLink)
                {
                    Sync(AceBase.AccountSyncName);
                }                
            }
        }

        /// <summary>
        /// Returns whether online sync is supported. If true, EnableSync and GetSyncedContext can be called
        /// </summary>
        public override bool IsSyncable
        {
            get { return true; }
        }

        private void InitToolBars()
        {
            InitSelectStudyToolbar();
            InitGraphDataToolBar();
            InitIntervalToolBar();
            InitPeriodToolBar();
        }

        private void InitToolBarsVisibility()
        {
            m_DatesToolBar.ToolBarVisible = false;
            m_PeriodToolBar.ToolBarVisible = true;
            m_StudiesToolBar.ToolBarVisible = false;
        }

        private void InitSelectStudyToolbar()
        {
            InitDelStudyToolStrip();
        }

        private void SetPeriodToolbarButtons()
        {
            // Interval buttons are shown only in fixed-bars mode and period buttons only outside
            // it, so the two groups are never visible together.
            m_5MinIntervalToolStrip.Visible =
            m_TickIntervalToolStrip.Visible =
            m_MonthIntervalToolStrip.Visible = m_WeekIntervalToolStrip.Visible =
            m_DayIntervalToolStrip.Visible = m_HourIntervalToolStrip.Visible = FixedBarsNumber;

            m_DayPeriodToolStrip.Visible =
            m_Day5PeriodToolStrip.Visible = m_Month6PeriodToolStrip.Visible =
            m_YearStartPeriodToolStrip.Visible = m_YearPeriodToolStrip.Visible =
            m_DayStartPeriodToolStrip.Visible =
            ChartPeriodOptionToolStrip.Visible = !FixedBarsNumber;
        }

        /// <summary>
        /// Clears both the selected formula and the selected data of the selected area, then
        /// redraws.
        /// </summary>
        private void UnSelectControlStudy()
        {
            // unselect the selected study
            if (m_Chart.Chart.SelectedArea != null)
            {
                m_Chart.Chart.SelectedArea.SelectedFormula = null;
                m_Chart.Chart.SelectedArea.SelectedData = null;
            }
            ResetSelectedStudyDetails();
            m_Chart.NeedRedraw();
        }

        private void UpdateSelectStudyToolControls()
        {
            // The list is rebuilt from scratch each time.
            StudyListControl.DropDownItems.Clear();
            var image = GetImage("Analize.png");
            var detailsColor = StudyListControl.ForeColor;
            for (var i = 0; i < m_StudiesManager.Count; i++)
            {
                // A splitter goes between study areas, never before the first one.
                if (i != 0)
                {
                    StudyListControl.DropDownItems.Add(m_StudySplitter);
                    StudyListControl.DropDownItems[StudyListControl.DropDownItems.Count - 1].ForeColor = detailsColor;
                }
                var studyArea = m_StudiesManager[i];
                for (var j = 0; j < studyArea.Count; j++)
                {
                    var study = studyArea[j];
                    var name = study.StudyWithParamString();
                    var sName = study.Name.ToUpper();
                    // The main study's text is overwritten with the main item's name and a suffix;
                    // without a main item it keeps the default name.
                    if (study.IsMain)
                    {
                        if (MainItem != null) 
                        {
                            study.Text = MainItem.Name + "- ראשי";
                            name = study.Text;
                        }
                    }
                    else if (study.IsAceStudy)
                    {
                        // Internal studies are never listed.
                        if (study.IsInternal)
                            continue;
                        name = study.Text;
                    }
                    else
                        if (sName.Contains(StudiesManager.DividendStudyName))
                            continue;
                    if (string.IsNullOrEmpty(name))
                        name = study.StudyWithParamString();
                    StudyListControl.DropDownItems.Add(name, image);
                    var index = StudyListControl.DropDownItems.Count - 1;
                    // The tag holds the study so that a menu click can find it.
                    StudyListControl.DropDownItems[index].Tag = study;
                    StudyListControl.DropDownItems[index].ForeColor = detailsColor;
                }
            }

            // Rebuilding the list always drops the current selection.
            m_SelectedStudy = null;
            OnSelectedStudyChanged(true);
        }
     
    }
}
