/*
 * Plots one field of every item in the main cluster against another as a point or spline chart,
 * with an optional second Y series on the same X values and user-added baselines at one item's
 * value of a field. Cluster updates are moved to the UI thread, stored in a FieldGraphHelper and
 * flagged in m_DataUpdated. The GUI timer then calls UpdateChart, which rebuilds the series, sets
 * axis limits from the typed range, the data limits and the baselines, and picks label formats.
 * Baselines feed a separate helper cluster whose updates fill their values. While a layout loads,
 * m_AfterLayout is false, so setters mostly store raw values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Lanralin;
using Solvelin.Ace;

using Lanralin.Core;
using System.Text.RegularExpressions;
using System.Drawing;
using Lanralin.CoreClient;
using FensaVio;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The attributes register the control with its host and list three chooser tools it needs. In
    /// this class, clicks on an axis call OpenFieldChooser, and the chosen field comes back through
    /// SetFieldChooserData, which applies it to the axis that asked.
    /// </summary>
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControl("גרף שדות", "גרף שדות", @"__FieldsGraph.png",
        MziControlUsage.RTControl | MziControlUsage.DataControl | MziControlUsage.Layout,"כלים")]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [NeededTool("Solvelin.Ace.UI.FieldChooser")]
    [NeededTool("Solvelin.Ace.UI.ParamChooser")]
    [AceBridge(AceBridgeType.Master)]
    public class FieldsGraphControl : AceRTControlBase, IFieldGraphHelperUser
    {

        /// <summary>
        /// Remembers which axis opened the field chooser. Single clicks on an axis title and
        /// double-clicks on an axis, its labels or its title set it. SetFieldChooserData reads it
        /// to decide whether the chosen field goes to X or to Y.
        /// </summary>
        enum AxisFieldInfo
        {
            /// <summary>
            /// No chooser request is pending. SetFieldChooserData returns at once in this state, so
            /// a chooser result that no axis asked for changes nothing.
            /// </summary>
            None,
            AxisX,
            AxisY,
        }

        private DateTime m_LastItemListUpdateCheck = DateTime.MinValue;
        private MouseEventsDispatcher m_dispatcher;
        private List<string> m_FieldList = new List<string>();
        /// <summary>
        /// Field symbols read from a saved layout. Only InternalLoadFromElement uses them: it looks
        /// up each non-empty one through CoreClient and assigns it to its axis property. An empty
        /// string keeps the axis field that is already set.
        /// </summary>
        private string m_LayoutAxisXField = "";
        private string m_LayoutAxisYField = "";
        private string m_LayoutAxisY2Field = "";

        /// <summary>
        /// Horizontal baselines mark Y values and vertical ones mark X values. Both are saved with
        /// the layout, drawn in m_Chart_PrePaint, and widen the axis limits in the PrepareChartAxis
        /// methods. They also supply the items and fields of the helper cluster that reports their
        /// values.
        /// </summary>
        BaseLineInfoCollection m_HorizontalBaseLineCollection = new BaseLineInfoCollection();
        BaseLineInfoCollection m_VerticalBaseLineCollection = new BaseLineInfoCollection();

        /// <summary>
        /// Captions shown when no axis range is set. They are not valid ranges, so assigning one to
        /// AxisXRange or AxisYRange fails parsing, clears the stored bounds and returns the axis to
        /// automatic limits. ResetZoom, OnClusterChanged and the axis field setters rely on this to
        /// clear a typed range.
        /// </summary>
        string m_DefaultAxisXRange = "תחום ציר אופקי";
        string m_DefaultAxisYRange = "תחום ציר אנכי";
        /// <summary>
        /// The X range, both as the user typed each bound and as a number. The strings drive the
        /// getter and GetSimilarFormat. NaN in a numeric bound means the data limit from the helper
        /// is used for that side instead. m_LayoutAxisXRange holds the loaded text until
        /// InternalLoadFromElement applies it.
        /// </summary>
        string m_AxisXRangeMinStr = string.Empty;
        string m_AxisXRangeMaxStr = String.Empty;
        double m_AxisXRangeMin = double.NaN;
        double m_AxisXRangeMax = double.NaN;
        string m_LayoutAxisXRange = string.Empty;
        /// <summary>
        /// Y counterparts of the X range fields, with the same meaning and the same NaN rule.
        /// </summary>
        string m_AxisYRangeMinStr = string.Empty;
        string m_AxisYRangeMaxStr = String.Empty;
        double m_AxisYRangeMin = double.NaN;
        double m_AxisYRangeMax = double.NaN;
        string m_LayoutAxisYRange = string.Empty;

        /// <summary>
        /// Holds the axis fields, their formatters and captions, the data limits, the item list and
        /// the helper cluster used for baselines. It is created in InitDefaultData before any axis
        /// property is set, because those properties read and write it directly.
        /// </summary>
        private FieldGraphHelper m_FieldGraphHelper;

        int m_UpdateFilteredClusterSeconds = 10;
        /// <summary>
        /// Colours of the X/Y series and of the Y2 series. GetDefaultSeries reads them whenever
        /// series are rebuilt. UpdateChartSkin replaces the first one from the skin's GraphColor
        /// style.
        /// </summary>
        Color m_GraphColor = Color.Blue;
        Color m_GraphColor2 = Color.Red;
        bool m_UseFieldsFormatForAxis = true;
        /// <summary>
        /// Assigned to all three axis fields and to every baseline field added to the helper
        /// cluster, so all of them share one number format.
        /// </summary>
        Formatter m_DefaultFormatter = new Formatter("0.####################");

        /// <summary>
        /// Set when new data or a cluster change needs a redraw, and read and cleared by
        /// HandleGuiTimer under a lock. It is volatile, and OnClusterChanged and the helper update
        /// paths write it without that lock.
        /// </summary>
        private volatile bool m_DataUpdated;

        /// <summary>
        /// Starts drags from the chart. Its BeforeStartDrag handler decides what the drag carries:
        /// a point's item or an axis title's field.
        /// </summary>
        private DragSourceHelper m_DragSourceHelper;
        /// <summary>
        /// While true, UpdateChart returns at once, and PaintUpDown and the colour setters skip
        /// their chart refresh. Clone sets it around its bulk property copy, so one redraw happens
        /// at the end instead of one per property.
        /// </summary>
        bool m_SuspendProperties = false;
        bool m_PaintUpDown = false;
        bool m_ShowSpline = false;
        bool m_AllowZoom = false;
        LabelDataInfo m_LabelDataInfo = LabelDataInfo.None;

        /// <summary>
        /// Regular and fast GUI timer intervals. Any change that needs a quick redraw switches to
        /// the fast one, and HandleGuiTimer switches back to the regular one after it has redrawn.
        /// </summary>
        int m_IntervalRegularUpdate = 1000;
        int m_IntervalImmediateUpdate = 100;
        /// <summary>
        /// Column positions in the main cluster: X, then Y, then the optional Y2. SetColumn accepts
        /// only indexes in this range and ignores others.
        /// </summary>
        const int m_XAxisColumnIndex = 0;
        const int m_YAxisColumnIndex = 1;
        const int m_Y2AxisColumnIndex = 2;
        /// <summary>
        /// False only during InternalLoadFromElement. While it is false, the Layout properties and
        /// the range setters store raw values, and the axis setters keep the loaded baselines
        /// instead of clearing them.
        /// </summary>
        bool m_AfterLayout = true;
        /// <summary>
        /// Armed by OnClusterChanged once loading has finished. While armed, each later cluster
        /// change resets both ranges and the zoom.
        /// </summary>
        bool m_ResetAxasRange = false;
        /// <summary>
        /// Result of Initialize. Until it is true, OnClusterChanged never arms the range reset, so
        /// cluster changes during start-up keep the saved ranges.
        /// </summary>
        bool m_LoadFinished = false;
        /// <summary>
        /// Starting X tick count. GetRecommendAxisXTickes steps down from it by 2 while the labels
        /// would not fit.
        /// </summary>
        int m_AxisXTicks = 10;
        /// <summary>
        /// True while the chart shows the placeholder point. It starts true so hit tests, tooltips,
        /// double-clicks and drags ignore the chart until the first real redraw.
        /// </summary>
        bool m_FictiveValues = true;
        /// <summary>
        /// Item under the pointer, cached by hit tests and by ShowMenu so the chosen menu command
        /// acts on it. GetActiveItem falls back to the base class when it is null.
        /// </summary>
        Item m_ActiveItem;

        /// <summary>
        /// Selection and drag state. m_SelectedSeries comes from the last hit test, m_AxisFieldInfo
        /// marks a pending chooser request, and the two drag fields hold what a drag started from
        /// until BeforeStartDrag packs it into the drag data.
        /// </summary>
        Series m_SelectedSeries = null;
        AxisFieldInfo m_AxisFieldInfo = AxisFieldInfo.None;
        FieldsGraphItem m_DragedGraphItem = null;
        Field m_DragedField = null;

        public FieldsGraphControl()
        {
            // The order matters: InitializeComponent creates m_Chart, which the dispatcher and
            // InitChartAppearance use, and InitDefaultData creates the helper and the main cluster
            // before any axis property runs.
            InitializeComponent();
            m_dispatcher = new MouseEventsDispatcher(m_Chart, this, MouseEventsDispatcher.Events.All);
            InitChartAppearance();
            InitDefaultData();
            LoadInternalImages();
            m_SupportAccount = true;
            m_DragSourceHelper = new DragSourceHelper(this);
            m_DragSourceHelper.BeforeStartDrag += new DragSourceHelperEventHandler(m_DragSourceHelper_BeforeStartDrag);
        }

        public bool SuspendProperties
        {
            get
            {
                return m_SuspendProperties;
            }
            set
            {
                m_SuspendProperties = value;
            }
        }

        /// <summary>
        /// Layout form of the X axis field: its full symbol. A stored value becomes a field again
        /// only in InitializeFromElement's counterpart, InternalLoadFromElement.
        /// </summary>
        [Saveable]
        public String LayoutAxisXField
        {
            get { return (AxisXField != null ? AxisXField.FullSymbol : m_LayoutAxisXField); }
            // The value is only stored while a layout is loading. At other times the setter is
            // ignored and the getter reports the live field.
            set { if (!m_AfterLayout) { m_LayoutAxisXField = value; } }
        }

        /// <summary>
        /// Setting a new X field changes which value every point uses, so the X range goes back to
        /// automatic and, outside layout loading, the vertical baselines, which held X values of
        /// the old field, are dropped. The object passed in is changed: it receives the shared
        /// formatter and width 80, so it must not be null.
        /// </summary>
        public FieldInfo AxisXField
        {
            get
            {
                return m_FieldGraphHelper.AxisXField;
            }
            set
            {
                // Assigning the same object again does nothing, so no column change, timer change
                // or property notification happens.
                if (m_FieldGraphHelper.AxisXField == value)
                {
                    return;
                }
                m_FieldGraphHelper.AxisXField = value;
                m_FieldGraphHelper.AxisXField.Formatter = m_DefaultFormatter;
                m_FieldGraphHelper.AxisXField.Width = 80;
                AxisXRange = m_DefaultAxisXRange;
                // During layout loading this block is skipped, so baselines read from the layout
                // survive. Otherwise the helper cluster is emptied and refilled from the
                // horizontal baselines only, since the vertical collection was just cleared.
                if (m_AfterLayout)
                {
                    m_VerticalBaseLineCollection.Clear();
                    m_FieldGraphHelper.ClearCluster();
                    UpdateInnerCluster(m_HorizontalBaseLineCollection);
                }
                SetColumn(m_XAxisColumnIndex, m_FieldGraphHelper.AxisXField);
                // The fast interval brings the next timer tick sooner. The redraw itself happens
                // on a tick once m_DataUpdated has been set.
                SetTimerInterval(m_IntervalImmediateUpdate);
                OnPropertyChanged();
            }
        }



        [Saveable]
        public String LayoutAxisYField
        {
            get { return (AxisYField != null ? AxisYField.FullSymbol : m_LayoutAxisYField); }
            set { if (!m_AfterLayout) { m_LayoutAxisYField = value; } }
        }

        /// <summary>
        /// Mirror of AxisXField for Y: a new Y field resets the Y range, drops the horizontal
        /// baselines and rebuilds the helper cluster from the vertical ones. InitDefaultData
        /// assigns a field with an empty symbol here, which SetColumn ignores, so cluster column 1
        /// keeps the field set just before.
        /// </summary>
        public FieldInfo AxisYField
        {
            get
            {
                return m_FieldGraphHelper.AxisYField;
            }
            set
            {
                if (m_FieldGraphHelper.AxisYField == value)
                {
                    return;
                }
                m_FieldGraphHelper.AxisYField = value;
                m_FieldGraphHelper.AxisYField.Formatter = m_DefaultFormatter;
                m_FieldGraphHelper.AxisYField.Width = 80;
                AxisYRange = m_DefaultAxisYRange;
                // Skipped during layout loading for the same reason as in the X setter, so the
                // loaded horizontal baselines stay.
                if (m_AfterLayout)
                {
                    m_HorizontalBaseLineCollection.Clear();
                    m_FieldGraphHelper.ClearCluster();
                    UpdateInnerCluster(m_VerticalBaseLineCollection);
                }
                SetColumn(m_YAxisColumnIndex, m_FieldGraphHelper.AxisYField);
                SetTimerInterval(m_IntervalImmediateUpdate);
                OnPropertyChanged();
            }
        }


        [Saveable]
        public String LayoutAxisY2Field
        {
            get { return (AxisY2Field != null ? AxisY2Field.FullSymbol : m_LayoutAxisY2Field); }
            set { if (!m_AfterLayout) { m_LayoutAxisY2Field = value; } }
        }

        /// <summary>
        /// Null is accepted here, unlike the X and Y setters, and skips the formatter step.
        /// SetColumn then removes cluster column 2, and UpdateChart builds no Y2 series. The axis
        /// ranges are not reset by this setter.
        /// </summary>
        public FieldInfo AxisY2Field
        {
            get
            {
                return m_FieldGraphHelper.AxisY2Field;
            }
            set
            {
                if (m_FieldGraphHelper.AxisY2Field == value)
                {
                    return;
                }

                m_FieldGraphHelper.AxisY2Field = value;
                if (m_FieldGraphHelper.AxisY2Field != null)
                { 
                    m_FieldGraphHelper.AxisY2Field.Formatter = m_DefaultFormatter;
                    m_FieldGraphHelper.AxisY2Field.Width = 80;
                }

                // After the helper cluster is emptied, only the vertical baselines are added back
                // here; the baseline collections themselves are not cleared.
                if (m_AfterLayout)
                {
                    m_FieldGraphHelper.ClearCluster();
                    UpdateInnerCluster(m_VerticalBaseLineCollection);
                }

                SetColumn(m_Y2AxisColumnIndex, m_FieldGraphHelper.AxisY2Field);
                SetTimerInterval(m_IntervalImmediateUpdate);
                OnPropertyChanged();
            }
        }

        #region properties
        [DisplayName("הדגש עליה ירידה")]
        [GlobalizedCategory("Properties")]
        [MziProperty(null, "כללי", @"Solvelin.Ace.UI.FieldsGraph.Resources.upDown.png;AceControls")]
        [Saveable]
        [DefaultValue(false)]
        public bool PaintUpDown
        {
            get
            {
                return m_PaintUpDown;
            }
            set
            {
                if (m_PaintUpDown == value)
                {
                    return;
                }
                m_PaintUpDown = value;
                // Only the background painting changes, so a refresh, which runs m_Chart_PrePaint,
                // is enough and the series are not rebuilt.
                if (!m_SuspendProperties)
                {
                    m_Chart.Refresh();
                }
                OnPropertyChanged();
            }
        }

        [DisplayName("חבר בין נקודות הגרף")]
        [GlobalizedCategory("Properties")]
        [MziProperty(null, "כללי", @"Solvelin.Ace.UI.FieldsGraph.Resources.connectPoints.png;AceControls")]
        [Saveable]
        [DefaultValue(false)]
        public bool ShowSpline
        {
            get
            {
                return m_ShowSpline;
            }
            set
            {
                if (m_ShowSpline == value)
                {
                    return;
                }
                m_ShowSpline = value;
                // GetDefaultSeries reads the flag when it creates the series, so the chart type
                // changes only after a full rebuild.
                UpdateChart();
                OnPropertyChanged();
            }
        }

        [DisplayName("לאפשר זום")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(false)]
        public bool AllowZoom
        {
            get
            {
                return m_AllowZoom;
            }
            set
            {
                if (m_AllowZoom == value)
                {
                    return;
                }
                m_AllowZoom = value;
                // Turning zoom off also resets the zoom and both ranges.
                if (!m_AllowZoom)
                {
                    ResetZoom();
                }
                // Only X zoom follows this flag. Y zoom stays off, as set on the chart area in
                // InitializeComponent.
                m_Chart.ChartAreas["Default"].CursorX.IsUserSelectionEnabled = m_AllowZoom;
                m_Chart.ChartAreas["Default"].AxisX.ScaleView.Zoomable = m_AllowZoom;
                OnPropertyChanged();
            }
        }

        [DisplayName("הצג לוג X")]
        [MziProperty(null, "כללי", @"Solvelin.Ace.UI.FieldsGraph.Resources.logX.png;AceControls")]
        [Saveable]
        [GlobalizedCategory("Properties")]
        [DefaultValue(false)]
        public bool AxisXLogarithmicDisplay
        {
            get
            {
                return m_FieldGraphHelper.AxisXLogarithmicDisplay;
            }
            set
            {
                if (m_FieldGraphHelper.AxisXLogarithmicDisplay == value)
                {
                    return;
                }
                m_FieldGraphHelper.AxisXLogarithmicDisplay = value;
                // No redraw is called here. The chart is redrawn on a timer tick once
                // m_DataUpdated is set.
                SetTimerInterval(m_IntervalImmediateUpdate);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Derived from SmartLabelInfo and not saved. GetDefaultSeries and UpdateChart read it to
        /// decide whether points carry labels.
        /// </summary>
        public bool ShowSmartLabel
        {
            get
            {
                return SmartLabelInfo != LabelDataInfo.None;
            }
        }

        [DisplayName("ערך תווית")]
        [DefaultValue(LabelDataInfo.None)]
        [MziProperty(typeof(AceToolStripEnumDropDownButton), null, "Solvelin.Ace.UI.FieldsGraph.Resources.NoneLabel.png;AceControls")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        public LabelDataInfo SmartLabelInfo
        {
            get
            {
                return m_LabelDataInfo;
            }
            set
            {
                if (m_LabelDataInfo == value)
                {
                    return;
                }
                m_LabelDataInfo = value;
                // Labels are built per point in UpdateChart, so a new label kind needs a full
                // rebuild.
                UpdateChart();
                OnPropertyChanged();
            }
        }

        [DisplayName("הצגת נתונים חריגים")]
        [MziProperty(typeof(AceToolStripEnumDropDownButton))]
        [DefaultValue(PointDataFilter.NullIsZero)]
        [GlobalizedCategory("Properties")]
        [Saveable]
        public PointDataFilter FilterType
        {
            get
            {
                return m_FieldGraphHelper.DataFilter;
            }
            set
            {
                if (m_FieldGraphHelper.DataFilter == value)
                {
                    return;
                }
                // Kept in the helper, not in a field of this control. As with the log flag, the
                // chart changes on a later timer redraw.
                m_FieldGraphHelper.DataFilter = value;
                SetTimerInterval(m_IntervalImmediateUpdate);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The setter never stores null, so readers of the collection need no null check. It does
        /// not touch the helper cluster; InternalLoadFromElement rebuilds that cluster after
        /// loading.
        /// </summary>
        [Saveable]
        public BaseLineInfoCollection HorizontalBaseLineCollection
        {
            get
            {
                return m_HorizontalBaseLineCollection;
            }
            set
            {
                if (value == null)
                {
                    m_HorizontalBaseLineCollection = new BaseLineInfoCollection();
                }
                else
                {
                    m_HorizontalBaseLineCollection = value;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same null rule as HorizontalBaseLineCollection; this one holds the lines that mark X
        /// values.
        /// </summary>
        [Saveable]
        public BaseLineInfoCollection VerticalBaseLineCollection
        {
            get
            {
                return m_VerticalBaseLineCollection;
            }
            set
            {
                if (value == null)
                {
                    m_VerticalBaseLineCollection = new BaseLineInfoCollection();
                }
                else
                {
                    m_VerticalBaseLineCollection = value;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// One bound: an optional sign, digits, an optional decimal part and an optional trailing
        /// percent, or an integer with a k/K/m/M suffix. The suffix is accepted only on whole
        /// numbers, so "1.5k" does not match as a range bound.
        /// </summary>
        static string RangeDoubleRegex = @"\s*([+-]?\d+\.?\d*\%?|[+-]?\d+[mkMK]?)\s*";

        [Saveable]
        [DisplayName("X תחום ציר")]
        [GlobalizedCategory("Properties")]
        [MziProperty(typeof(ToolStripRangeTextBox), "כללי", @"Solvelin.Ace.UI.FieldsGraph.Resources.connectPoints.png;AceControls")]
        public string AxisXRange
        {
            get
            {
                if (string.IsNullOrEmpty(m_AxisXRangeMinStr) || string.IsNullOrEmpty(m_AxisXRangeMaxStr))
                {
                    return m_DefaultAxisXRange;
                }
                return String.Format("{0},{1}", m_AxisXRangeMinStr, m_AxisXRangeMaxStr);
            }
            set
            {
                // Comparing with the getter's text skips work when the same range, or the default
                // caption while no range is set, is assigned again.
                if (AxisXRange == value)
                {
                    return;
                }
                // While a layout loads, the raw text is kept without parsing.
                // InternalLoadFromElement assigns it again once m_AfterLayout is true, and then it
                // is parsed.
                if (!m_AfterLayout)
                {
                    m_LayoutAxisXRange = value;
                    return;
                }

                // On any parse failure, or when min is not below max, all four fields are cleared
                // so the getter falls back to the default caption text. Example: "10,20" gives 10
                // and 20; "1k,2k" gives 1000 and 2000; "5,5" and "7,3" are rejected.
                if (!TryParseRangeValue(value, out m_AxisXRangeMinStr, out m_AxisXRangeMaxStr) ||
                    !TryParseRangeDouble(m_AxisXRangeMinStr, out m_AxisXRangeMin) ||
                    !TryParseRangeDouble(m_AxisXRangeMaxStr, out m_AxisXRangeMax) ||
                    m_AxisXRangeMin >= m_AxisXRangeMax)
                {
                    m_AxisXRangeMinStr = string.Empty;
                    m_AxisXRangeMaxStr = string.Empty;
                    m_AxisXRangeMin = double.NaN;
                    m_AxisXRangeMax = double.NaN;
                }
                // The axis limits are set here directly because UpdateChart returns early when the
                // control is inactive or an axis field is missing, and recalculates limits only
                // for real data.
                PrepareChartAxisXDisplay();
                UpdateChart();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Splits "min,max" into its two bound strings. The pattern is anchored at both ends, so
        /// extra text makes the whole value fail and both outputs stay empty.
        /// </summary>
        public static bool TryParseRangeValue(string s, out string smin, out string smax)
        {
            smin = string.Empty;
            smax = string.Empty;
            // The bound pattern is used twice, so group 1 is the minimum and group 2 is the
            // maximum.
            string sregex = string.Format(@"^{0},{0}$", RangeDoubleRegex);

            // s must not be null, since Regex.Match throws on null. Spaces around each bound are
            // matched outside the groups, so " 10 , 20 " gives "10" and "20".
            Match m = Regex.Match(s, sregex);
            if (!m.Success)
            {
                return false;
            }
            smin = m.Groups[1].ToString();
            smax = m.Groups[2].ToString();
            return true;
        }

        /// <summary>
        /// Converts one bound string to a number. A percent sign is stripped without dividing, so
        /// "5%" gives 5. k multiplies by 1000 and m by 1,000,000, so "2M" gives 2000000. On failure
        /// d stays NaN.
        /// </summary>
        public static bool TryParseRangeDouble(string s, out double d)
        {
            d = double.NaN;
            // This match is not anchored; the string is validated fully only by double.TryParse
            // below.
            if (!Regex.Match(s, RangeDoubleRegex).Success)
            {
                return false;
            }

            double multFactor = 1;
            // The pattern also takes a dot before the percent sign, so "5.%" becomes "5".
            Match m = Regex.Match(s, @"(\.?\%)$");
            if (m.Success)
            {
                s = s.Remove(s.Length - m.Groups[1].Value.Length);
            }

            // The k and m checks run after the percent strip. A bound that passed
            // TryParseRangeValue never has both, since the suffix form takes no percent sign.
            if (Regex.Match(s, @"[kK]$").Success)
            {
                multFactor = 1000;
                s = s.Substring(0, s.Length - 1);
            }
            else if (Regex.Match(s, @"[mM]$").Success)
            {
                multFactor = 1000000;
                s = s.Substring(0, s.Length - 1);
            }

            // double.TryParse uses the current culture, so the decimal separator follows the
            // user's locale.
            if (!double.TryParse(s, out d))
            {
                return false;
            }

            // Example: "-3k" gives -3 times 1000 = -3000, and "12.5" keeps the factor 1 and gives
            // 12.5.
            d = d * multFactor;
            return true;
        }

        [Saveable]
        [DisplayName("Y תחום ציר")]
        [GlobalizedCategory("Properties")]
        [MziProperty(typeof(ToolStripRangeTextBox), "כללי", @"Solvelin.Ace.UI.FieldsGraph.Resources.connectPoints.png;AceControls")]
        public string AxisYRange
        {
            get
            {
                if (string.IsNullOrEmpty(m_AxisYRangeMinStr) || string.IsNullOrEmpty(m_AxisYRangeMaxStr))
                {
                    return m_DefaultAxisYRange;
                }
                return String.Format("{0},{1}", m_AxisYRangeMinStr, m_AxisYRangeMaxStr);
            }
            set
            {
                if (AxisYRange == value)
                {
                    return;
                }
                if (!m_AfterLayout)
                {
                    m_LayoutAxisYRange = value;
                    return;
                }

                // Same validation and fallback as the X setter: any failure, or a minimum not
                // below the maximum, puts Y back on automatic limits.
                if (!TryParseRangeValue(value, out m_AxisYRangeMinStr, out m_AxisYRangeMaxStr) ||
                    !TryParseRangeDouble(m_AxisYRangeMinStr, out m_AxisYRangeMin) ||
                    !TryParseRangeDouble(m_AxisYRangeMaxStr, out m_AxisYRangeMax) ||
                    m_AxisYRangeMin >= m_AxisYRangeMax)
                {
                    m_AxisYRangeMinStr = string.Empty;
                    m_AxisYRangeMaxStr = string.Empty;
                    m_AxisYRangeMin = double.NaN;
                    m_AxisYRangeMax = double.NaN;
                }
                PrepareChartAxisYDisplay();
                UpdateChart();
                OnPropertyChanged();
            }
        }

        [DisplayName("כותרת גרף")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        public String TitleText
        {
            get
            {
                String t = String.Empty;
                if (m_Chart.Titles.Count > 0)
                {
                    t = m_Chart.Titles[0].Text;
                }
                return t;
            }
            set
            {
                // Without a title element there is nothing to set, so the value is dropped.
                // InitializeComponent creates one hidden title, and it becomes visible only while
                // its text is non-empty.
                if (m_Chart.Titles.Count == 0 || m_Chart.Titles[0].Text == value)
                {
                    return;
                }
                m_Chart.Titles[0].Text = value;
                m_Chart.Titles[0].Visible = !string.IsNullOrEmpty(m_Chart.Titles[0].Text);
                OnPropertyChanged();
            }
        }

        [DisplayName("שניות לשינוי אוכלוסיה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(10)]
        public int UpdateFilteredClusterSeconds
        {
            get
            {
                return m_UpdateFilteredClusterSeconds;
            }
            set
            {
                m_UpdateFilteredClusterSeconds = value;
            }
        }

        private Color GraphColor
        {
            get
            {
                return m_GraphColor;
            }
            set
            {
                if (m_GraphColor == value)
                {
                    return;
                }
                m_GraphColor = value;
                // Series 0 is the X/Y series. Before the first redraw there may be none, and
                // GetDefaultSeries then applies the colour when it creates the series.
                if (m_Chart.Series.Count > 0)
                {
                    m_Chart.Series[0].Color = m_GraphColor;
                }
                if (!m_SuspendProperties)
                {
                    m_Chart.Refresh();
                }
            }
        }

        private Color GraphColor2
        {
            get
            {
                return m_GraphColor2;
            }
            set
            {
                if (m_GraphColor2 == value)
                {
                    return;
                }
                m_GraphColor2 = value;
                // Series 1 exists only while a Y2 series is drawn; otherwise the colour is only
                // stored for the next rebuild.
                if (m_Chart.Series.Count > 1)
                {
                    m_Chart.Series[1].Color = m_GraphColor2;
                }
                if (!m_SuspendProperties)
                {
                    m_Chart.Refresh();
                }
            }
        }

        /// <summary>
        /// Chooses between the axis fields' own formats and formats derived from the axis limits or
        /// the typed range. UpdateAxesFormat reads it on each redraw of real data.
        /// </summary>
        [Saveable]
        [DefaultValue(false)]
        public bool UseFieldsFormatForAxis
        {
            get
            {
                return m_UseFieldsFormatForAxis;
            }
            set
            {
                if (value == m_UseFieldsFormatForAxis)
                {
                    return;
                }
                m_UseFieldsFormatForAxis = value;
                UpdateChart();
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No field backs this property: it reads and writes the default legend's Enabled flag
        /// directly, so the chart holds the state.
        /// </summary>
        [Saveable]
        [DefaultValue(true)]
        [DisplayName("הצג מקרא")]
        [MziProperty(null, "כללי", "showLabel.png", "FalseImage=NoShowLabel.png")]
        public bool DisplayStaticticLegend
        {
            get
            {
                return m_Chart.Legends["Default"].Enabled;
            }
            set
            {
                if (m_Chart.Legends["Default"].Enabled == value)
                {
                    return;
                }
                m_Chart.Legends["Default"].Enabled = value;
                OnCaptionChanged();
                OnPropertyChanged();
            }
        }


        [AceCommandAttribute("אפס ערכי בסיס", @"Solvelin.Ace.UI.FieldsGraph.Resources.RemoveBaseLine.png;AceControls", "כללי")]
        public void EmptyBaseValues()
        {
            m_VerticalBaseLineCollection.Clear();
            m_HorizontalBaseLineCollection.Clear();
            m_FieldGraphHelper.ClearCluster();
            // Emptying the helper cluster is not enough on its own; it is also disabled, in line
            // with the rule that it runs only while baselines exist.
            if (m_FieldGraphHelper.Cluster != null)
            {
                m_FieldGraphHelper.Cluster.Enabled = false;
            }
            // The redraw removes the lines, and for real data the axis limits no longer widen to
            // include them.
            UpdateChart();
        }

        #endregion
        #region LOW LEVELS
        private void InitChartAppearance()
        {
            // Fixed-point labels until UpdateAxesFormat chooses a format for real data.
            // UpdateAxesFormat also falls back to this format on any failure.
            m_Chart.ChartAreas["Default"].AxisX.LabelStyle.Format = "F";
            m_Chart.ChartAreas["Default"].AxisY.LabelStyle.Format = "F";
            // The chart area fills the whole chart; ElementPosition values are percentages.
            m_Chart.ChartAreas["Default"].Position = new ElementPosition(0, 0, 100, 100);
            // InitializeComponent enables X cursor selection. This brings it in line with
            // m_AllowZoom, which starts false, so zoom is off until AllowZoom is set.
            m_Chart.ChartAreas["Default"].CursorX.IsUserSelectionEnabled = m_AllowZoom;
            m_Chart.ChartAreas["Default"].AxisX.ScaleView.Zoomable = m_AllowZoom;
            // The legend is a single row docked at the top inside the plot area, aligned to the
            // far side, with equally spaced entries.
            m_Chart.Legends["Default"].LegendStyle = LegendStyle.Row;
            m_Chart.Legends["Default"].IsEquallySpacedItems = true;
            m_Chart.Legends["Default"].Alignment = StringAlignment.Far;
            m_Chart.Legends["Default"].IsDockedInsideChartArea = true;
            m_Chart.Legends["Default"].DockedToChartArea = "Default";
            m_Chart.Legends["Default"].Docking = Docking.Top;
            m_Chart.Legends["Default"].Enabled = true;
        }

        /// <summary>
        /// Creates the helper and a default cluster. X is then set, and Y is left as a field with
        /// an empty symbol, so SetColumn does not replace any Y column.
        /// </summary>
        private void InitDefaultData()
        {
            m_FieldGraphHelper = new FieldGraphHelper(CoreClient, this);
            // The starting query selects two columns that match the default X and Y fields set
            // below.
            Cluster = CoreClient.CreateCluster("select market_value,PercentChange from ta25", this);
            // These header options are set again whenever a cluster is dropped (see DropCluster).
            Cluster.HeadersOption.Add("none");
            Cluster.HeadersOption.Add("nototal");

            AxisXField = CoreClient.GetFieldInfo("market_value");
            AxisYField = CoreClient.GetFieldInfo("PercentChange");
            
            AxisYField = new FieldInfo("", "");
        }

        /// <summary>
        /// Replaces column index (0 = X, 1 = Y, 2 = Y2) in the main cluster. A null column only
        /// removes Y2. A column with an empty symbol changes nothing.
        /// </summary>
        private void SetColumn(int index, FieldInfo column)
        {
            if ((index < m_XAxisColumnIndex) || (index > m_Y2AxisColumnIndex))
            {
                return;
            }

            // Only column 2 can be removed; a null for X or Y is ignored. The removal is followed
            // by a new cluster id, as column changes are in DropCluster.
            if (column == null)
            {
                if (m_Y2AxisColumnIndex == index && Cluster.Columns.Count > index)
                {
                    Cluster.Columns.RemoveAt(index);
                    Cluster.GetNewClusterId(true);
                    Logger.WriteInfo("fixme debug: del series at index {0} columns = {1}", index, Cluster.Columns.Count);
                }
                return;
            }

            if (column == null || column.Symbol == "")
            {
                return;
            }

            //Add default values
            if (Cluster.Columns.Count < (m_YAxisColumnIndex))
            {
                Cluster.Columns.Add(CoreClient.GetFieldInfo("market_value"));
            }
            if (Cluster.Columns.Count < (m_Y2AxisColumnIndex))
            {
                Cluster.Columns.Add(CoreClient.GetFieldInfo("PercentChange"));
            }

            // With the two padding steps above, this makes the index exist. Example: an empty
            // cluster and index 2 with field F: count 0 adds market_value, count 1 adds
            // PercentChange, then a lookup of F's symbol is added, and the loop below puts F
            // itself at index 2.
            if (index >= Cluster.Columns.Count && column != null && column.Symbol != "")
            {
                Cluster.Columns.Add(CoreClient.GetFieldInfo(column.Symbol));
            }

            // The list is rebuilt and re-added as a whole, not edited in place, so the cluster
            // sees one complete column set.
            FieldInfoList columns = new FieldInfoList();
            for (int i = 0; i < Cluster.Columns.Count; i++)
            {
                FieldInfo col = Cluster.Columns[i];
                if (i == index)
                {
                    col = column;
                }
                columns.Add(col);
            }
            Cluster.Columns.Clear();
            Cluster.AddFields(columns);
        }

        /// <summary>
        /// Accepts only one field at a known index (not -1). SetColumn then ignores indexes beyond
        /// column 2, so inserts elsewhere change nothing.
        /// </summary>
        protected override void OnInsertFields(int index, FieldInfoList fieldInfoList)
        {
            if (index == -1)
            {
                return;
            }
            if (fieldInfoList.Count != 1)
            {
                return;
            }
            var fi = fieldInfoList[0];
            SetColumn(index, fi);
        }

        /// <summary>
        /// After reconnecting, the helper's query is cleared and rebuilt from the baseline
        /// collections.
        /// </summary>
        protected override bool OnConnectToCore()
        {
            bool retVal = base.OnConnectToCore();
            if (retVal && m_FieldGraphHelper.Cluster != null)
            {
                m_FieldGraphHelper.Cluster.Query = null;
                m_FieldGraphHelper.ClearCluster();
                UpdateInnerCluster();
            }
            return retVal;
        }
    
        private void SetTimerInterval(int interval)
        {
            TimerInterval = interval;
        }

        /// <summary>
        /// The data flag is read and cleared under one lock, so an update that arrives during a
        /// redraw sets it again for the next tick. After the first redraw the fast interval falls
        /// back to the regular one.
        /// </summary>
        protected override void HandleGuiTimer(object sender, EventArgs e)
        {
            base.HandleGuiTimer(sender, e);
            bool needUpdate = false;
            using (TimedLock.Lock(this))
            {
                needUpdate = m_DataUpdated;
                m_DataUpdated = false;
            }
            if (needUpdate)
            {
                UpdateChart();
            }
            if (needUpdate && TimerInterval != m_IntervalRegularUpdate)
            {
                SetTimerInterval(m_IntervalRegularUpdate);
            }
        }

        /// <summary>
        /// Layout values are applied while m_AfterLayout is false. This way the axis setters keep
        /// the baseline collections just loaded instead of clearing them. The helper cluster is
        /// rebuilt only after the flag is back on.
        /// </summary>
        protected override bool InternalLoadFromElement()
        {
            m_AfterLayout = false;
            if (!base.InternalLoadFromElement())
            {
                return false;
            }
            // Each axis setter runs with m_AfterLayout false here, so it sets its column and the
            // timer but leaves the loaded baseline collections in place.
            if (!string.IsNullOrEmpty(m_LayoutAxisXField))
            {
                AxisXField = CoreClient.GetFieldInfo(m_LayoutAxisXField);
            }
            if (!string.IsNullOrEmpty(m_LayoutAxisYField))
            {
                AxisYField = CoreClient.GetFieldInfo(m_LayoutAxisYField);
            }
            // Y2 is set only when the layout named one; otherwise the Y2 field stays as it was.
            if (!string.IsNullOrEmpty(m_LayoutAxisY2Field))
            {
                AxisY2Field = CoreClient.GetFieldInfo(m_LayoutAxisY2Field);
            }
            m_AfterLayout = true;
            // Now that the flag is on, the stored text is parsed. An empty stored range fails
            // parsing and leaves automatic limits.
            AxisXRange = m_LayoutAxisXRange;
            AxisYRange = m_LayoutAxisYRange;

            UpdateInnerCluster();
            return true;
        }

        /// <summary>
        /// Exactly one of the chart and the drop-hint label fills the control: the label while
        /// there is no main cluster, the chart otherwise.
        /// </summary>
        private void SetChartOrLabelVisibility()
        {
            if (Cluster == null)
            {
                m_NoChartLabel.Visible = true;
                m_NoChartLabel.Dock = DockStyle.Fill;

                m_Chart.Visible = false;
                m_Chart.Dock = DockStyle.None;
                return;
            }
            m_NoChartLabel.Visible = false;
            m_NoChartLabel.Dock = DockStyle.None;

            m_Chart.Visible = true;
            m_Chart.Dock = DockStyle.Fill;
        }
        /// <summary>
        /// The first cluster change after loading keeps the saved ranges and zoom. Only later
        /// changes reset them, once m_ResetAxasRange has been armed.
        /// </summary>
        protected override void OnClusterChanged()
        {
            base.OnClusterChanged();
            SetChartOrLabelVisibility();
            // Trace: the first call after a successful Initialize finds the flag false and keeps
            // the ranges, then arms it below. The second and later calls reset both ranges and the
            // zoom.
            if (m_ResetAxasRange && m_LoadFinished)
            {
                AxisXRange = m_DefaultAxisXRange;
                AxisYRange = m_DefaultAxisYRange;
                ResetZoom();
            }
            m_ResetAxasRange = m_LoadFinished;

            SetTimerInterval(m_IntervalImmediateUpdate);
            // The flag is set even without new data so that the next tick redraws, for example
            // after DeletePoint has removed an item.
            m_DataUpdated = true;
        }


        /// <summary>
        /// Updates can arrive off the UI thread. They are re-posted through the application bar's
        /// BeginInvoke and handled on the UI thread. If that check throws, the update is dropped.
        /// </summary>
        public override void OnClusterUpdate(ClusterUpdates updates)
        {
            base.OnClusterUpdate(updates);
            if (IsDisposed)
            {
                return;
            }
            // Empty or negative-count updates are ignored and do not trigger a redraw.
            if (updates.RowsCount < 0 || updates.Cells == null || updates.Cells.Count == 0 )
            {
                return;
            }
            try
            {
                XMziBar ab = MziGui.Application.AceBar;
                if (ab.InvokeRequired)
                {
                    // The lambda calls this method again on the UI thread, where the disposed and
                    // empty checks run a second time before the data is stored.
                    Action act = new Action(() => { OnClusterUpdate(updates); });
                    ab.BeginInvoke(act);
                    return;
                }
            }
            catch
            {
                return;
            }
            // This only stores the data and sets the flag. The chart is redrawn on the next GUI
            // timer tick.
            m_FieldGraphHelper.SetUpdates(updates);
            m_DataUpdated = true;
        }

        public override bool Initialize()
        {
            // Visibility is computed from Cluster as it stands after base initialization.
            m_LoadFinished = base.Initialize();
            SetChartOrLabelVisibility();
            return m_LoadFinished;
        }

        /// <summary>
        /// Drag feedback follows the same rules as the drop. Non-numeric fields are refused over an
        /// axis title, and the icons accept only data that has both a field and an item.
        /// </summary>
        protected override void HandleDragOver(object sender, System.Windows.Forms.DragEventArgs e)
        {
            if (Locked)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            // Cursor.Position is in screen coordinates. ControlContainsPoint and PointToClient
            // convert it for each control.
            Point p = System.Windows.Forms.Cursor.Position;
            if (ControlContainsPoint(m_AxisXIcon, p) ||
                ControlContainsPoint(m_AxisYIcon, p))
            {
                OnImageDrageOver(e);
                return;
            }

            Point pc = m_Chart.PointToClient(p);
            // A drop on an axis title replaces that axis field, so only numeric fields are allowed
            // there. Other targets fall through to the base rules.
            if (m_Chart.HitTest(pc.X, pc.Y).ChartElementType == ChartElementType.AxisTitle)
            {
                var fi = e.Data.GetData(typeof(FieldInfo)) as FieldInfo;
                if (fi != null && !FieldGraphHelper.IsNumericFieldType(fi))
                {
                    e.Effect = DragDropEffects.None;
                    return;
                }
            }
            base.HandleDragOver(sender, e);
        }

        protected override void HandleDragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            Point p = System.Windows.Forms.Cursor.Position;
            if (ControlContainsPoint(m_AxisXIcon, p) ||
                ControlContainsPoint(m_AxisYIcon, p))
            {
                OnImageDragDrop(e);
                return;
            }

            // Drops whose data came from this same control are ignored. The drag data always
            // includes the control itself (see BeforeStartDrag).
            if (e.Data.GetData(typeof(FieldsGraphControl)) as FieldsGraphControl == this)
            {
                return;
            }

            // PerformFieldDrag handles drops that carry a field on a place it knows. Anything it
            // returns false for goes to the base handler.
            if (PerformFieldDrag(e))
            {
                return;
            }
            base.HandleDragDrop(sender, e);
        }

        /// <summary>
        /// A dropped cluster keeps its query, but its columns are replaced by the current axis
        /// fields. Y2 is added only when it has a symbol.
        /// </summary>
        protected override void DropCluster(string cluster)
        {
            try
            {
                Cluster.Parse(cluster);
                // Parse brings the query. The columns are then forced to the X, Y and optional Y2
                // fields in column order, so the points keep their current axes.
                Cluster.Columns.Clear();
                Cluster.Columns.Add(AxisXField);
                Cluster.Columns.Add(AxisYField);
                if (AxisY2Field != null && AxisY2Field.Symbol != "")
                {
                    Cluster.Columns.Add(AxisY2Field);
                }
                // The header options are reset to the same two entries that InitDefaultData adds.
                Cluster.HeadersOption.Clear();
                Cluster.HeadersOption.Add("none");
                Cluster.HeadersOption.Add("nototal");
                Cluster.GetNewClusterId(true);
            }
            catch (Exception ex)
            {
                // A failing parse is logged and not rethrown.
                AceLogger.WriteException(ex, "Bad cluster dropped: " + cluster);
            }
        }

        private bool ControlContainsPoint(Control c, Point p)
        {
            // Hidden icons never contain the point, so icon drops are off while the control is
            // small or shows placeholder data.
            if (c == null || !c.Visible)
            {
                return false;
            }
            Point cp = c.PointToClient(p);
            return c.ClientRectangle.Contains(cp);
        }

        private void OnImageDrageOver(System.Windows.Forms.DragEventArgs drgevent)
        {
            // Copy is offered only when the drag carries both a field and an item, because a
            // baseline needs that item's value of that field.
            Field fi = drgevent.Data.GetData(typeof(FieldInfo)) as Field;
            Item ii = drgevent.Data.GetData(typeof(Item)) as Item;
            if (fi != null && ii != null)
            {
                drgevent.Effect = DragDropEffects.Copy;
            }
            else
            {
                drgevent.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// A drop on an axis icon adds a baseline: the X icon adds a vertical line and the Y icon a
        /// horizontal one. A non-numeric field is replaced by that axis's own field. A value
        /// outside the current axis asks for confirmation first, because it will widen the scale.
        /// </summary>
        private void OnImageDragDrop(System.Windows.Forms.DragEventArgs drgevent)
        {
            var fi = drgevent.Data.GetData(typeof(FieldInfo)) as FieldInfo;
            var ii = drgevent.Data.GetData(typeof(Item)) as Item;
            if (fi == null || ii == null)
            {
                return;
            }

            Point p = System.Windows.Forms.Cursor.Position;
            bool adaptX = ControlContainsPoint(m_AxisXIcon, p);
            bool adaptY = ControlContainsPoint(m_AxisYIcon, p);
            if (!adaptX && !adaptY)
            {
                return;
            }

            ChartArea ca = m_Chart.ChartAreas["Default"];
            string blsOutOfRange = "הערך שגררת מחוץ לתחום, זה יגרום לשינוי בסקאלה. האם להמשיך?";
            // dataVal is shared by both branches. When the Y lookup returns null, the Y check uses
            // the value read for X.
            double dataVal = double.NaN;
            if (adaptX)
            {
                bool generateBaseLine = true;
                // A non-numeric field has no value to place on the axis, so the X axis field is
                // used to read the item's X value instead.
                if (!FieldGraphHelper.IsNumericFieldType(fi))
                {
                    fi = AxisXField;
                }
                var objval = CoreClient.GetData(ii, fi);
                if (objval != null)
                {
                    // The item's current value decides whether the line falls outside the
                    // displayed X limits. If it cannot be read, dataVal stays as it was and no
                    // question is asked.
                    dataVal = BaseLineInfo.ToDouble(objval.ToString());
                }
                if (!double.IsNaN(dataVal))
                {
                    if (dataVal < ca.AxisX.Minimum || dataVal > ca.AxisX.Maximum)
                    {
                        generateBaseLine = (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.Yes, "גרף שדות", blsOutOfRange) == AceMessageBoxResult.Yes);
                    }
                }
                if (generateBaseLine)
                {
                    // The new baseline's value is set later by UpdateBaseLineValues, when the
                    // helper cluster reports it.
                    BaseLineInfo baseLineInfo = new BaseLineInfo(fi, ii, BaseLineDisplay.Vertical);
                    m_VerticalBaseLineCollection.Add(baseLineInfo);
                }
            }
            if (adaptY)
            {
                bool generateBaseLine = true;
                if (!FieldGraphHelper.IsNumericFieldType(fi))
                {
                    fi = AxisYField;
                }
                var objval = CoreClient.GetData(ii, fi);
                if (objval != null)
                {
                    dataVal = BaseLineInfo.ToDouble(objval.ToString());
                }
                if (!double.IsNaN(dataVal))
                {
                    if (dataVal < ca.AxisY.Minimum || dataVal > ca.AxisY.Maximum)
                    {
                        generateBaseLine = (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.Yes, "גרף שדות", blsOutOfRange) == AceMessageBoxResult.Yes);
                    }
                }
                if (generateBaseLine)
                {
                    BaseLineInfo baseLineInfo = new BaseLineInfo(fi, ii, BaseLineDisplay.Horizontal);
                    m_HorizontalBaseLineCollection.Add(baseLineInfo);
                }
            }
            // Rebuilding the helper cluster adds the new baseline's item and field to it, and
            // enables it while the control is active, now that a baseline exists.
            UpdateInnerCluster();
        }

        /// <summary>
        /// Rebuilds the helper cluster from scratch with the items and fields of both baseline
        /// collections. It does nothing while inactive or before the helper cluster exists.
        /// </summary>
        private void UpdateInnerCluster()
        {
            if (!ActiveStatus || m_FieldGraphHelper.Cluster == null)
            {
                return;
            }
            m_FieldGraphHelper.ClearCluster();
            bool dataUpdated = UpdateInnerCluster(m_VerticalBaseLineCollection);
            // UpdateInnerCluster stands left of ||, so the horizontal collection is added even
            // when the vertical one already returned true.
            dataUpdated = UpdateInnerCluster(m_HorizontalBaseLineCollection) || dataUpdated;
            m_DataUpdated = dataUpdated;
        }
        /// <summary>
        /// True when either collection has any entry, valid or not. It decides whether the helper
        /// cluster is enabled.
        /// </summary>
        bool m_AnyBaseValue
        {
            get
            {
                return (m_HorizontalBaseLineCollection.Count > 0 ||
                    m_VerticalBaseLineCollection.Count > 0);
            }
        }
        /// <summary>
        /// Adds every valid baseline's field and item to the helper cluster. The helper cluster is
        /// enabled only while the control is active and at least one baseline exists.
        /// </summary>
        private bool UpdateInnerCluster(BaseLineInfoCollection blic)
        {
            if (blic == null)
            {
                return false;
            }

            bool dataUpdated = false;
            for (int i = 0; i < blic.Count; i++)
            {
                var bli = blic[i];
                // Invalid baselines are skipped here, and also when values are refreshed and when
                // lines are painted.
                if (bli.IsValid())
                {

                    FieldInfo fi = CoreClient.GetFieldInfo(bli.Field.Symbol);
                    // The formatter and width must match the axis fields so that values come back
                    // in the same format as the axis columns.
                    fi.Formatter = m_DefaultFormatter;
                    fi.Width = 80;
                    m_FieldGraphHelper.Cluster.AddField(fi);
                    m_FieldGraphHelper.Cluster.Add(bli.Item);
                    dataUpdated = true;
                }
            }

            // The helper cluster stays disabled when no baselines exist, even while the control is
            // active.
            m_FieldGraphHelper.Cluster.Enabled = ActiveStatus && m_AnyBaseValue;
            return dataUpdated;
        }


        /// <summary>
        /// Updates for the baseline helper cluster. Like the main cluster, they are marshalled to
        /// the UI thread first.
        /// </summary>
        public void OnInnerHelperClusterUpdate(Lanralin.CoreClient.ClusterUpdates updates)
        {
            if (IsDisposed)
            {
                return;
            }
            if (updates.RowsCount < 0 || updates.Cells == null || updates.Cells.Count == 0)
            {
                return;
            }
            try
            {
                if (MziGui.Application.AceBar.InvokeRequired)
                {
                    Action act = new Action(() => { OnInnerHelperClusterUpdate(updates); });
                    MziGui.Application.AceBar.BeginInvoke(act);
                    return;
                }
            }
            catch
            {
                return;
            }
            // Both collections are refreshed. The horizontal call is left of ||, so it runs even
            // if the vertical one found a value.
            bool dataUpdated = UpdateBaseLineValues(m_VerticalBaseLineCollection);
            dataUpdated = UpdateBaseLineValues(m_HorizontalBaseLineCollection) || dataUpdated;

            // This assigns rather than ORs, so the flag stays set only if some baseline now has a
            // numeric value.
            m_DataUpdated = dataUpdated;
        }

        /// <summary>
        /// Refreshes the value of each valid baseline from the helper cluster. The item name,
        /// header and formatter are looked up once, when any of them is missing. Returns true if at
        /// least one value is not NaN.
        /// </summary>
        private bool UpdateBaseLineValues(BaseLineInfoCollection blc)
        {
            if (blc == null)
            {
                return false;
            }
            bool foundNewValue = false;
            for (int i = 0; i < blc.Count; i++)
            {
                BaseLineInfo bli = blc[i];
                if (bli.IsValid())
                {
                    if (bli.Formatter == null || string.IsNullOrEmpty(bli.FieldHeader) || string.IsNullOrEmpty(bli.ItemName))
                    {
                        ItemInfo ii = CoreClient.GetItemInfo(bli.Item.Symbol);
                        bli.ItemName = ii.Name;

                        FieldInfo fi = CoreClient.GetFieldInfo(bli.Field.Symbol);
                        bli.FieldHeader = fi.Header;
                        bli.Formatter = fi.Formatter;
                    }
                    // The value is read from the helper cluster's last update for this item and
                    // field, not from the update passed to the caller.
                    string sval = m_FieldGraphHelper.Cluster.GetLastUpdatedValue(bli.Item, bli.Field);
                    // A missing or non-numeric value becomes NaN. Painting and axis range code
                    // skip NaN baselines.
                    bli.Value = BaseLineInfo.ToDouble(sval);
                    foundNewValue = foundNewValue || !double.IsNaN(bli.Value);
                }
            }
            return foundNewValue;
        }

        public override List<ICommand> GetCurrentCommands(Object caller)
        {
            return base.GetCurrentCommands(caller);
        }

        public override void ShowMenu(string component, Point at)
        {
            // The item is captured when the menu opens, so DeletePoint later acts on the item that
            // was under the pointer at that moment.
            m_ActiveItem = GetActiveItem();
            base.ShowMenu(component, at);
        }

        public override void MenuClick(string component, string cmd, string parm)
        {
            switch (cmd)
            {
                case "DeletePoint":
                    DeletePoint(m_ActiveItem);
                    // Cleared so that the next menu starts from a fresh lookup through
                    // GetActiveItem.
                    m_ActiveItem = null;
                    return;
                case "ResetZoom":
                    ResetZoom();
                    return;

                case "ExportToImage":
                    ExportToImage();
                    return;
                case "DeleteSeries":
                    DeleteSelectedSeries();
                    return;
                default:
                    base.MenuClick(component, cmd, parm);
                    return;
            }
        }

        public void ExportToImage()
        {

            // The dialog offers only .bmp files, matching the Bmp format used for saving below.
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = "bmp";
            sfd.Filter = "Object File(*.bmp)|*.bmp";
            string fname = FieldGraphHelper.GetDefaultFileName("FieldsGraph", null, ".bmp");
            sfd.FileName = fname; 
            if (sfd.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            fname = sfd.FileName;
            // Saving into the program's own directory is refused with a message that names that
            // directory.
            if (AceFile.Instance.IsSysPath(fname))
            {
                string beLs = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
                AceMessageBox.Show(((IMziObject)MziGui.Application).Caption, beLs);
                return;
            }

            try
            {
                m_Chart.SaveImage(fname, ChartImageFormat.Bmp);
                // After saving, the file is passed to Misc.RunProcess. A failure in either step
                // shows the same could-not-save message with the file name.
                Misc.RunProcess(fname,false);
            }
            catch
            {
                AceMessageBox.Show("גרף שדות", "לא ניתן לשמור קובץ " + fname);
            }
        }

        public override Item GetActiveItem()
        {
            // A cached item from a hit test or menu takes priority over the base class's choice.
            if (m_ActiveItem == null)
            {
                m_ActiveItem = base.GetActiveItem();
            }
            return (m_ActiveItem);
        }

        /// <summary>
        /// Clears the previous selection first, so a miss or placeholder data leaves nothing
        /// selected.
        /// </summary>
        private void UpdateHitTestSelValues()
        {
            m_SelectedSeries = null;
            m_ActiveItem = null;
            if (m_FictiveValues || m_Chart == null)
            {
                return;
            }

            // MousePosition is in screen coordinates, so it is converted to chart coordinates
            // before the hit test.
            Point p = m_Chart.PointToClient(MousePosition);
            HitTestResult htr = m_Chart.HitTest(p.X, p.Y);
            if (htr.ChartElementType != ChartElementType.DataPoint)
            {
                return;
            }

            if ((htr.ChartElementType == ChartElementType.DataPoint) && (htr.Series != null))
            {
                m_SelectedSeries = htr.Series;
            }

            // The point index of the clicked series is used to look up the item through the
            // helper.
            FieldsGraphItem fi = m_FieldGraphHelper.GetIndexInfo(htr.PointIndex);
            if (fi == null || fi.Item == null)
            {
                return;
            }
            m_ActiveItem = fi.Item;
        }

        /// <summary>
        /// Only the second (Y2) series can be deleted. Deleting it clears the Y2 field, which
        /// removes its column.
        /// </summary>
        private void DeleteSelectedSeries()
        {
            if (m_SelectedSeries == null)
            {
                return;
            }
            // Only a selection whose Tag matches series 1 is deleted. Clearing AxisY2Field goes
            // through its setter, which removes cluster column 2 and rebuilds the helper cluster.
            if (m_Chart.Series.Count > 1 && EqualSerieses(m_SelectedSeries, m_Chart.Series[1]))
            {
                //Delete second series
                AxisY2Field = null;
                m_SelectedSeries = null;
            }
        }

        /// <summary>
        /// Series are compared by their Tag position, not by reference, because every redraw
        /// creates new series objects.
        /// </summary>
        private bool EqualSerieses(Series series1, Series series2)
        {
            if (series1 == null || series1.Tag == null || series2 == null || series2.Tag == null)
            {
                return false;
            }
            return (series1.Tag.ToString() == series2.Tag.ToString());
        }

        /// <summary>
        /// Lets the menu ask whether "delete series" applies, and which series name to show.
        /// Property names are not case-sensitive.
        /// </summary>
        public object GetProperty(string prop)
        {
            if (string.IsNullOrEmpty(prop))
            {
                return null;
            }
            switch (prop.ToLower())
            {
                case "isdeleteseries":
                    return (m_SelectedSeries != null && m_Chart.Series.Count > 1 && EqualSerieses(m_SelectedSeries, m_Chart.Series[1]));
                case "selseriestext":
                    return ((m_SelectedSeries != null) ? m_SelectedSeries.Name : string.Empty);
            }
            return null;
        }

        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
            DrawStyle ds = GetDrawStyle();
            BackColor = ds.BackColor;
            ForeColor = ds.ForeColor;
            Font = ds.Font;
            m_NoChartLabel.BackColor = ds.BackColor;
            m_NoChartLabel.ForeColor = ds.ForeColor;
            m_NoChartLabel.Font = ds.Font;
            // Skin colours are applied before UpdateChart, because point labels read the
            // PointLabel style while the series are rebuilt.
            UpdateChartSkin(ds);
            UpdateChart();
            LoadInternalImages();
        }

        private void LoadInternalImages()
        {
            // The images are loaded again on each skin change; each icon shows the image loaded
            // here.
            Bitmap bmp = new Bitmap(ImageLoader.Load(
                "Solvelin.Ace.UI.FieldsGraph.Resources.HorizonalBaseLine.png;AceControls"));
            // The icon is resized only for images of at least 16 pixels; otherwise it keeps its
            // designer size.
            if (bmp.Width >= 16 &&
                bmp.Height > 16)
            {
                m_AxisXIcon.Size = new Size(bmp.Width, bmp.Height);
            }
            m_AxisXIcon.Image = bmp;

            bmp = new Bitmap(ImageLoader.Load(
                "Solvelin.Ace.UI.FieldsGraph.Resources.VerticalBaseLine.png;AceControls"));
            if (bmp.Width >= 16 &&
                bmp.Height >= 16)
            {
                m_AxisYIcon.Size = new Size(bmp.Width, bmp.Height);
            }
            m_AxisYIcon.Image = bmp;
        }

        private void UpdateChartSkin(DrawStyle mainSkin)
        {
            m_Chart.BackColor = mainSkin.BackColor;
            m_Chart.ForeColor = mainSkin.ForeColor;
            // Named sub-styles of the skin supply the grid, title, scroll bar and series colours.
            DrawStyle gridLinesStyle = GetDrawStyle("GridLines");
            DrawStyle titleStyle = GetDrawStyle("Title");
            DrawStyle scrollBarStyle = GetDrawStyle("ScrollBar");
            DrawStyle graphColorStyle = GetDrawStyle("GraphColor");
            for (int i = 0; i < m_Chart.ChartAreas.Count; i++)
            {
                ChartArea ca = m_Chart.ChartAreas[i];
                ca.BackColor = mainSkin.BackColor;
                ca.AxisX.LineColor = mainSkin.ForeColor;
                ca.AxisY.LineColor = mainSkin.ForeColor;
                // Tick marks take the axis line colour and, below, the same width of 2.
                ca.AxisX.MajorTickMark.LineColor = ca.AxisX.LineColor;
                ca.AxisY.MajorTickMark.LineColor = ca.AxisY.LineColor;
                int lineWidth = 2;
                ca.AxisX.LineWidth = lineWidth;
                ca.AxisX.MajorTickMark.LineWidth = lineWidth;
                ca.AxisY.LineWidth = lineWidth;
                ca.AxisY.MajorTickMark.LineWidth = lineWidth;
                ca.AxisX.LabelStyle.Font = mainSkin.Font;
                ca.AxisX.LabelStyle.ForeColor = mainSkin.ForeColor;
                ca.AxisY.LabelStyle.Font = mainSkin.Font;
                ca.AxisY.LabelStyle.ForeColor = mainSkin.ForeColor;

                ca.AxisX.MajorGrid.LineColor = gridLinesStyle.ForeColor;
                ca.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
                ca.AxisY.MajorGrid.LineColor = gridLinesStyle.ForeColor;
                ca.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;

                ca.AxisX.TitleForeColor = titleStyle.ForeColor;
                // Axis titles are underlined. Clicking an axis title opens the field chooser for
                // that axis.
                ca.AxisX.TitleFont = new Font(titleStyle.Font, FontStyle.Underline);
                ca.AxisY.TitleForeColor = titleStyle.ForeColor;
                ca.AxisY.TitleFont = new Font(titleStyle.Font, FontStyle.Underline);
                if (m_Chart.Titles.Count > 0)
                {
                    Title t = m_Chart.Titles[0];
                    t.Font = titleStyle.Font;
                    t.ForeColor = titleStyle.ForeColor;
                }

                ca.AxisX.ScrollBar.BackColor = scrollBarStyle.BackColor;
                ca.AxisX.ScrollBar.LineColor = scrollBarStyle.ForeColor;
                // This runs once per chart area. If the skin colour matches the background, the
                // series would be invisible, so blue is used instead.
                GraphColor = graphColorStyle.BackColor;
                if (GraphColor == mainSkin.BackColor)
                {
                    GraphColor = Color.Blue;
                }
            }
            DrawStyle legendStyle = GetDrawStyle("Legend");
            foreach (Legend lgnd in m_Chart.Legends)
            {
                lgnd.BackColor = legendStyle.BackColor;
                lgnd.ForeColor = legendStyle.ForeColor;
                lgnd.Font = legendStyle.Font;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The helper is created in the constructor, so it is disposed without a null
                // check.
                m_FieldGraphHelper.Dispose();
                if (components != null) components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnControlDeactivated()
        {
            base.OnControlDeactivated();
            if (m_FieldGraphHelper.Cluster != null)
            {
                // Here the helper cluster's enabled state just follows ActiveStatus. On activation
                // the baseline rule is added.
                m_FieldGraphHelper.Cluster.Enabled = ActiveStatus;
            }
        }

        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);
            if (m_FieldGraphHelper.Cluster != null)
            {
                // Enabled only while at least one baseline exists, the same rule
                // UpdateInnerCluster applies.
                m_FieldGraphHelper.Cluster.Enabled = (ActiveStatus && m_AnyBaseValue);
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The baseline icons show only when the control is at least 300 wide and 200 high.
            m_AxisXIcon.Visible = m_AxisYIcon.Visible = (Width >= 300 && !(Height < 200));
            // The X tick count depends on the axis width in pixels, so the X limits are
            // recalculated on every resize.
            PrepareChartAxisXDisplay();
        }

        public void ResetZoom()
        {
            // ZoomReset(0) undoes every stored zoom level of the axis view.
            m_Chart.ChartAreas["Default"].AxisX.ScaleView.ZoomReset(0);
            m_Chart.ChartAreas["Default"].AxisY.ScaleView.ZoomReset(0);
            // The default captions clear any typed ranges, so both axes return to automatic
            // limits.
            AxisXRange = m_DefaultAxisXRange;
            AxisYRange = m_DefaultAxisYRange;
        }

        /// <summary>
        /// True when either axis no longer matches the helper's data limits.
        /// </summary>
        private bool NeedRestZoom()
        {
            return m_Chart.ChartAreas["Default"].AxisX.Minimum != m_FieldGraphHelper.MinX ||
                   m_Chart.ChartAreas["Default"].AxisX.Maximum != m_FieldGraphHelper.MaxX ||
                   m_Chart.ChartAreas["Default"].AxisY.Minimum != m_FieldGraphHelper.MinY ||
                   m_Chart.ChartAreas["Default"].AxisY.Maximum != m_FieldGraphHelper.MaxY;
        }

        /// <summary>
        /// Removing a point removes its item from the main cluster and requests a new cluster id.
        /// </summary>
        public void DeletePoint(Item item)
        {
            if (item == null)
            {
                return;
            }
            Cluster.Remove(item);
            Cluster.GetNewClusterId(true);
            // OnClusterChanged sets m_DataUpdated for the redraw and, once armed, also resets the
            // ranges and the zoom.
            OnClusterChanged();
        }

        public void OpenAlert(Item item)
        {
        }

        /// <summary>
        /// Decides where a dropped field goes. On the X or Y axis it replaces that axis field and
        /// resets its zoom. A drop on the axis line or labels together with an item also adds a
        /// baseline. A drop anywhere else sets the Y2 field.
        /// </summary>
        private bool PerformFieldDrag(System.Windows.Forms.DragEventArgs drgevent)
        {
            FieldInfo fi = drgevent.Data.GetData(typeof(FieldInfo)) as FieldInfo;
            ItemInfo ii = drgevent.Data.GetData(typeof(ItemInfo)) as ItemInfo;

            // This is computed before the axis field changes. For a non-numeric field the baseline
            // therefore uses the new axis field that was just set.
            bool isNumeric = FieldGraphHelper.IsNumericFieldType(fi);
            bool retValue = false;
            if (fi != null)
            {
                // The drag event's X and Y are screen coordinates, so they are converted before
                // the chart hit test.
                Point p = m_Chart.PointToClient(new Point(drgevent.X, drgevent.Y));
                HitTestResult htr = m_Chart.HitTest(p.X, p.Y);
                bool isAxis = (htr.ChartElementType == ChartElementType.Axis || htr.ChartElementType == ChartElementType.AxisLabels);
                if (isAxis || htr.ChartElementType == ChartElementType.AxisTitle)
                {
                    // Which axis was hit decides the target. A hit on another axis leaves retValue
                    // false, and HandleDragDrop passes the drop to the base class.
                    if (htr.Axis == m_Chart.ChartAreas[0].AxisX)
                    {
                        AxisXField = fi;
                        m_Chart.ChartAreas[0].AxisX.ScaleView.ZoomReset(0);
                        if (isAxis && ii != null)
                        {
                            if (!isNumeric)
                            {
                                fi = AxisXField;
                            }
                            BaseLineInfo bli = new BaseLineInfo(fi, ii, BaseLineDisplay.Vertical);
                            m_VerticalBaseLineCollection.Add(bli);
                        }
                        retValue = true;
                    }
                    else if (htr.Axis == m_Chart.ChartAreas[0].AxisY)
                    {
                        AxisYField = fi;
                        m_Chart.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);
                        if (isAxis && ii != null)
                        {
                            if (!isNumeric)
                            {
                                fi = AxisYField;
                            }
                            BaseLineInfo bli = new BaseLineInfo(fi, ii, BaseLineDisplay.Horizontal);
                            m_HorizontalBaseLineCollection.Add(bli);
                        }
                        retValue = true;
                    }
                }
                else
                {
                    // Hits anywhere else, such as the plot area, set the Y2 field and reset the Y
                    // zoom.
                    AxisY2Field = fi;
                    m_Chart.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);
                    retValue = true;
                }
            }
            fi = null;
            return retValue;
        }

        #endregion
        #region DEEP LEVEL
        private void UpdateSmartLabels(bool show)
        {
            foreach (Series serie in m_Chart.Series)
            {
                serie.IsValueShownAsLabel = show;
            }
        }

        /// <summary>
        /// The Y2 series is always a spline without markers, drawn in the second colour and without
        /// the label flag. The X/Y series follows ShowSpline: points with circle markers, or a
        /// spline without markers.
        /// </summary>
        private Series GetDefaultSeries(string name, bool axisy2 = false)
        {
            Series serie = new Series(name);
            if (axisy2)
            {
                serie.ChartType = SeriesChartType.Spline;
                serie.MarkerStyle = MarkerStyle.None;
                serie.Color = m_GraphColor2;
            }
            else
            {
                if (m_ShowSpline)
                {
                    serie.ChartType = SeriesChartType.Spline;
                }
                else
                {
                    serie.ChartType = SeriesChartType.Point;
                }
                serie.MarkerStyle = MarkerStyle.Circle;

                if (serie.ChartType == SeriesChartType.Spline)
                {
                    serie.MarkerStyle = MarkerStyle.None;
                }
                serie.Color = m_GraphColor;
                serie.SmartLabelStyle.CalloutStyle = LabelCalloutStyle.Box;
                serie.IsValueShownAsLabel = ShowSmartLabel;
            }
            // Marker size and line width are shared by both kinds of series.
            serie.MarkerSize = 6;
            serie.BorderWidth = 2;
            return (serie);
        }

        private void PrepareChartAxisXDisplay(double minX, double maxX, bool roundValues)
        {
            var ca = m_Chart.ChartAreas["Default"];
            // The tick count is measured against the limits already on the axis, which are the
            // previous ones, since the new ones are assigned below.
            int ticks = GetRecommendAxisXTickes();

            // Without rounding, the limits are used exactly as given, so a fully typed range shows
            // as typed.
            FieldGraphHelper.GraphLimit gl = new FieldGraphHelper.GraphLimit(minX, maxX);
            if (roundValues)
            {
                // Rounding is used only when at least one bound came from the data rather than
                // from the user's range.
                gl = FieldGraphHelper.GetGraphLimits(minX, maxX, ticks);
            }
            // The interval splits the final range evenly. Example: 0..100 with 10 ticks gives 10.
            ca.AxisX.Interval = (gl.MaxValue - gl.MinValue) / ticks;
            ca.AxisX.Minimum = gl.MinValue;
            ca.AxisX.Maximum = gl.MaxValue;
        }

        /// <summary>
        /// Combines the user range (or the data limits where the range is unset) with every valid
        /// vertical baseline value. This keeps baselines inside the visible X range.
        /// </summary>
        private void PrepareChartAxisXDisplay()
        {
            if (m_FieldGraphHelper == null)
            {
                return;
            }
            double minBaseX = m_AxisXRangeMin;
            bool roundValues = false;
            if (double.IsNaN(minBaseX))
            {
                minBaseX = m_FieldGraphHelper.MinX;
                roundValues = true;
            }
            double maxBaseX = m_AxisXRangeMax;
            if (double.IsNaN(maxBaseX))
            {
                maxBaseX = m_FieldGraphHelper.MaxX;
                roundValues = true;
            }

            // Example: a typed range 10,20 and a vertical baseline at 25 give limits 10 and 25,
            // not rounded, because both bounds came from the range.
            for (int i = 0; i < m_VerticalBaseLineCollection.Count; i++)
            {
                var blic = m_VerticalBaseLineCollection[i];
                if (blic.IsValid())
                {
                    double val = blic.Value;
                    if (!double.IsNaN(val))
                    {
                        if (val < minBaseX)
                        {
                            minBaseX = val;
                        }
                        if (val > maxBaseX)
                        {
                            maxBaseX = val;
                        }
                    }
                }
            }
            PrepareChartAxisXDisplay(minBaseX, maxBaseX, roundValues);
        }

        private void PrepareChartAxisYDisplay(double minY, double maxY, bool roundValues)
        {
            // Y always uses 5 intervals; only X adapts its count to the width.
            int ticks = 5;
            FieldGraphHelper.GraphLimit gl = new FieldGraphHelper.GraphLimit(minY, maxY);
            if (roundValues)
            {
                gl = FieldGraphHelper.GetGraphLimits(minY, maxY, ticks);
            }
            m_Chart.ChartAreas["Default"].AxisY.Interval = (gl.MaxValue - gl.MinValue) / ticks;
            m_Chart.ChartAreas["Default"].AxisY.Minimum = gl.MinValue;
            m_Chart.ChartAreas["Default"].AxisY.Maximum = gl.MaxValue;
        }

        /// <summary>
        /// Same as the X version, but for Y with the horizontal baselines and a fixed 5 ticks.
        /// </summary>
        private void PrepareChartAxisYDisplay()
        {
            bool roundValues = false;

            double minBaseY = m_AxisYRangeMin;
            if (double.IsNaN(minBaseY))
            {
                minBaseY = m_FieldGraphHelper.MinY;
                roundValues = true;
            }

            double maxBaseY = m_AxisYRangeMax;
            if (double.IsNaN(maxBaseY))
            {
                maxBaseY = m_FieldGraphHelper.MaxY;
                roundValues = true;
            }

            for (int i = 0; i < m_HorizontalBaseLineCollection.Count; i++)
            {
                var blic = m_HorizontalBaseLineCollection[i];
                if (blic.IsValid())
                {
                    double val = blic.Value;
                    if (!double.IsNaN(val))
                    {
                        if (val < minBaseY)
                        {
                            minBaseY = val;
                        }
                        if (val > maxBaseY)
                        {
                            maxBaseY = val;
                        }
                    }
                }
            }
            PrepareChartAxisYDisplay(minBaseY, maxBaseY, roundValues);
        }

        private void PrepareChartDisplay()
        {
            PrepareChartAxisXDisplay();
            PrepareChartAxisYDisplay();
        }

        /// <summary>
        /// Finite means not NaN and not either infinity.
        /// </summary>
        public static bool IsValidDouble(double d)
        {
            return !double.IsNaN(d) && !double.IsNegativeInfinity(d) && !double.IsPositiveInfinity(d) && !double.IsInfinity(d);
        }

        /// <summary>
        /// Without a formatter, the value is shown with up to two decimals.
        /// </summary>
        private string GetFormattedValue(Formatter formatter, double val)
        {
            if (formatter == null)
            {
                return string.Format("{0:0.##}", val);
            }
            // Width 80 matches the width given to the axis fields and baseline fields.
            return formatter.ToString(val, typeof(double), 80);
        }

        private string GetLabelText(FieldsGraphItem fi, bool axisy2 = false)
        {
            if (fi == null || fi.Item == null)
            {
                return string.Empty;
            }
            string YValue;
            // The Y2 label uses the Y2 value and formatter; the X value is the same for both
            // series.
            if (axisy2)
            {
                YValue = GetFormattedValue(m_FieldGraphHelper.AxisY2Formatter, fi.Y2Value);
            }
            else
            {
                YValue = GetFormattedValue(m_FieldGraphHelper.AxisYFormatter, fi.YValue);
            }
            string XValue = GetFormattedValue(m_FieldGraphHelper.AxisXFormatter, fi.XValue);

            // Example with X "10", Y "2" and name "A": NameAxisY gives "2 :A", NameAxisX gives "10
            // :A", AllInfo gives "10 , 2 :A". Other kinds show only the name.
            switch (SmartLabelInfo)
            {
                case LabelDataInfo.NameAxisY:
                    return string.Format("{0} :{1}", YValue, fi.Item.Name);
                case LabelDataInfo.NameAxisX:
                    return string.Format("{0} :{1}", XValue, fi.Item.Name);
                case LabelDataInfo.AllInfo:
                    return string.Format("{1} , {2} :{0}", fi.Item.Name, XValue, YValue);
            }
            return fi.Item.Name;
        }

        private void UpdateAxesFormat()
        {
            ChartArea ca = m_Chart.ChartAreas["Default"];
            if (ca == null)
            {
                return;
            }
            try
            {
                // Field formats may carry extra text after a '|'; only the part before it is used
                // as a chart format.
                string xFmt = GetFromLanralinFormat(m_FieldGraphHelper.AxisXFormatter.FormatString);
                string yFmt = GetFromLanralinFormat(m_FieldGraphHelper.AxisYFormatter.FormatString);
                if (!UseFieldsFormatForAxis)
                {
                    // A percent format is kept. Any other is replaced by a format recommended for
                    // the current axis limits, so UpdateChart sets the limits before calling this.
                    if (xFmt != null && !Regex.Match(xFmt, "%").Success)
                    {
                        xFmt = FieldGraphHelper.GetRecommendedFormat(ca.AxisX.Minimum, ca.AxisX.Maximum);
                    }
                    if (yFmt != null && !Regex.Match(yFmt, "%").Success)
                    {
                        yFmt = FieldGraphHelper.GetRecommendedFormat(ca.AxisY.Minimum, ca.AxisY.Maximum);

                    }
                    // A typed range wins over both, so the labels look like the typed minimum.
                    if (!string.IsNullOrEmpty(m_AxisXRangeMinStr))
                    {
                        xFmt = GetSimilarFormat(m_AxisXRangeMinStr);
                    }
                    if (!string.IsNullOrEmpty(m_AxisYRangeMinStr))
                    {
                        yFmt = GetSimilarFormat(m_AxisYRangeMinStr);
                    }
                }
                if (xFmt != null)
                {
                    ca.AxisX.LabelStyle.Format = xFmt;
                }
                if (yFmt != null)
                {
                    ca.AxisY.LabelStyle.Format = yFmt;
                }
            }
            catch
            {
                // Any failure, such as a missing formatter, falls back to fixed-point labels on
                // both axes.
                ca.AxisX.LabelStyle.Format = "F";
                ca.AxisY.LabelStyle.Format = "F";
            }
        }
        /// <summary>
        /// Picks the number of X tick intervals. It starts at m_AxisXTicks and steps down by 2, but
        /// not below 2, until each interval is at least as wide as the longer end label. Example:
        /// an 80% axis span of 400 px and a 60 px label give 10 (40 px), then 8 (50 px), then 6 (66
        /// px), which fits.
        /// </summary>
        private int GetRecommendAxisXTickes()
        {
            ChartArea area = m_Chart.ChartAreas["Default"];
            int tickes = m_AxisXTicks;
            // With no usable range yet, pixel conversion is meaningless, so the default count is
            // kept.
            if (double.IsNaN(area.AxisX.Maximum) ||
                double.IsNaN(area.AxisX.Minimum) ||
                area.AxisX.Maximum == area.AxisX.Minimum)
            {
                return tickes;
            }
            // ValueToPixelPosition can throw before the chart has been laid out. In that case the
            // count reached so far is kept.
            try
            {
                double minX = area.AxisX.ValueToPixelPosition(area.AxisX.Minimum);
                double maxX = area.AxisX.ValueToPixelPosition(area.AxisX.Maximum);
                // Only 80% of the axis span is used, which leaves margin between neighbouring
                // labels.
                double dataWidth = (maxX - minX) * 0.8;
                string maxstr = area.AxisX.Maximum.ToString(area.AxisX.LabelStyle.Format);
                string minstr = area.AxisX.Minimum.ToString(area.AxisX.LabelStyle.Format);
                if (minstr.Length > maxstr.Length)
                {
                    maxstr = minstr;
                }
                Size s = TextRenderer.MeasureText(maxstr, m_Chart.Font);

                while (tickes > 2)
                {
                    if ((int)(dataWidth / tickes) >= s.Width)
                    {
                        break;
                    }
                    tickes -= 2;
                }
            }
            catch
            {
            }
            return tickes;
        }
        /// <summary>
        /// Builds an axis label format that looks like the way the user typed the range minimum.
        /// Example: "1.25%" gives "#,#0.00%;-#,#0.00%"; "+5%" gives "+#,#0.%;-#,#0.%"; "3k" gives
        /// "0,K;-0,K"; "12" gives "#,#0.;-#,#0.".
        /// </summary>
        private string GetSimilarFormat(string sval)
        {
            // Default: thousands separators and no decimals.
            string retVal = "#,#0.;-#,#0.";
            if (string.IsNullOrEmpty(sval))
            {
                return retVal;
            }
            if (Regex.Match(sval, @"[kK]$").Success)
            {
                // Each comma before the point scales the value down by a thousand, so 3000 prints
                // as 3K.
                retVal = "0,K;-0,K";
            }
            else if (Regex.Match(sval, @"[mM]$").Success)
            {
                // Two commas scale by a million, so 2000000 prints as 2M.
                retVal = "0,,M;-0,,M";
            }
            else
            {
                bool isPercent = false;
                string percentSign = string.Empty;
                Match m = Regex.Match(sval, @"(\.?\%)$");
                if (m.Success)
                {
                    sval = sval.Remove(sval.Length - m.Groups[1].Value.Length, m.Groups[1].Value.Length);
                    isPercent = true;
                    percentSign = "%";
                }
                string plusSign = string.Empty;
                string sPlusSignRegex = @"^[+-]";
                // A leading sign adds an explicit plus only to percent formats. The negative
                // section already carries its own minus.
                if (Regex.Match(sval, sPlusSignRegex).Success && isPercent)
                {
                    plusSign = "+";
                }
                m = Regex.Match(sval, @"\.(\d+)$");
                string repz = string.Empty;
                if (m.Success)
                {
                    // Each digit after the point becomes a 0 placeholder, so the label has the
                    // same number of decimals as the typed bound.
                    repz = System.Text.RegularExpressions.Regex.Replace(m.Groups[1].Value, @"\d", "0");
                }
                // Example: "-1.5%" loses its percent sign, keeps its leading minus, which counts
                // as a sign, and gives "+#,#0.0%;-#,#0.0%".
                retVal = String.Format("{2}#,#0.{0}{1};-#,#0.{0}{1}", repz, percentSign, plusSign);
            }
            return retVal;
        }

        /// <summary>
        /// Keeps only the part before the first '|' of a field format string. Example: "0.00|x"
        /// gives "0.00". A string without '|' is returned unchanged.
        /// </summary>
        private string GetFromLanralinFormat(string fmt)
        {
            // fmt must not be null, since Regex.Match throws on null; in UpdateAxesFormat the
            // catch then uses fixed-point labels.
            Match m = Regex.Match(fmt, @"^([^\|]+)\|");
            if (m.Success)
            {
                fmt = m.Groups[1].Value;
            }
            return fmt;
        }

        /// <summary>
        /// Rebuilds every series from the helper's current item list. It does nothing while
        /// properties are suspended, while inactive or disposed, and until both axis fields are
        /// set.
        /// </summary>
        private void UpdateChart()
        {
            if (m_SuspendProperties)
            {
                return;
            }

            if (!ActiveStatus || IsDisposed || AxisXField == null || AxisYField == null)
            {
                return;
            }

            // This is reset before every redraw. Hit tests, tooltips and dragging ignore points
            // while it is true.
            m_FictiveValues = false;
            m_Chart.Series.Clear();
            // The axis titles come from the helper's captions, and the series names below use the
            // same captions.
            m_Chart.ChartAreas["Default"].AxisX.Title = m_FieldGraphHelper.AxisXCaption;
            m_Chart.ChartAreas["Default"].AxisY.Title = m_FieldGraphHelper.AxisYCaption;
            DrawStyle pointLabelStyle = GetDrawStyle("PointLabel");
            int serieIndex = 0;
            // Example: X caption "P" and Y caption "C" give the series name "(C ,P)".
            string XYSeriesName = string.Format("({1} ,{0})", m_FieldGraphHelper.AxisXCaption, m_FieldGraphHelper.AxisYCaption);
            Series serieXYOnly = GetDefaultSeries(XYSeriesName);
            // The Tag holds the series position: 0 is the X/Y series and 1 is the Y2 series.
            // EqualSerieses compares series by this Tag.
            serieXYOnly.Tag = serieIndex;
            serieIndex++;
            Series serieXY2 = null;
            if (m_FieldGraphHelper.AxisY2Field != null && m_FieldGraphHelper.AxisY2Field.Symbol != "")
            {
                serieXY2 = GetDefaultSeries(string.Format("({1} ,{0})", m_FieldGraphHelper.AxisXCaption, m_FieldGraphHelper.AxisY2Caption), true);
                serieXY2.Tag = serieIndex;
                serieIndex++;
            }
            m_Chart.ChartAreas["Default"].AxisX.IsLogarithmic = false;
            bool manyDifferentValues = false;
            double lastValueX = double.NaN;

            // Each item in the helper's list becomes one X/Y point in list order, so for real data
            // a point's index on the X/Y series is its index in this list. Hit tests use that when
            // they call GetIndexInfo.
            FieldGraphItemList list = m_FieldGraphHelper.GetItemInfoList();

            #region draw
            for (int i = 0; i < list.Count; i++)
            {
                FieldsGraphItem fi = list[i];
                // Invalid X or Y values are plotted at 0. The second series instead skips points
                // whose Y2 value is invalid.
                if (!IsValidDouble(fi.XValue))
                {
                    fi.XValue = 0.0;
                }
                if (!IsValidDouble(fi.YValue))
                {
                    fi.YValue = 0.0;
                }
                // This becomes true once any X differs from the X before it, in list order.
                manyDifferentValues = manyDifferentValues || (!double.IsNaN(lastValueX) && lastValueX != fi.XValue);
                lastValueX = fi.XValue;

                DataPoint dn = new DataPoint(fi.XValue, fi.YValue);
                if (ShowSmartLabel)
                {
                    dn.Label = GetLabelText(fi);
                    dn.LabelBackColor = pointLabelStyle.BackColor;
                    dn.LabelForeColor = pointLabelStyle.ForeColor;
                    dn.LabelBorderColor = pointLabelStyle.ForeColor;
                    dn.Font = pointLabelStyle.Font;
                }
                serieXYOnly.Points.Add(dn);

                if (serieXY2 != null && IsValidDouble(fi.Y2Value))
                {
                    DataPoint dn2 = new DataPoint(fi.XValue, fi.Y2Value);
                    if (ShowSmartLabel)
                    {
                        dn2.Label = GetLabelText(fi, true);
                        dn2.LabelBackColor = pointLabelStyle.BackColor;
                        dn2.LabelForeColor = pointLabelStyle.ForeColor;
                        dn2.LabelBorderColor = pointLabelStyle.ForeColor;
                        dn2.Font = pointLabelStyle.Font;
                    }
                    serieXY2.Points.Add(dn2);
                }
            }
            #endregion

            // Placeholder data is shown when there are no items, or when several points all share
            // one X value. Up to 10 such points stay real if their Y values differ. A single point
            // never counts as shared X.
            if (list.Count == 0 || ((serieXYOnly.Points.Count > 1) && !manyDifferentValues))
            {
                m_FictiveValues = true;
                // Example: three items all at X 5 with Y 1, 2, 3 stay real, since neighbours
                // differ in Y. The same three with Y 7, 7, 7, or twelve items at one X, become the
                // placeholder.
                if (serieXYOnly.Points.Count <= 10)
                {
                    for (int i = 1; i < serieXYOnly.Points.Count; i++)
                    {
                        if (serieXYOnly.Points[i].YValues[0] != serieXYOnly.Points[i - 1].YValues[0])
                        {
                            m_FictiveValues = false;
                            break;
                        }
                    }
                }
                if (m_FictiveValues)
                {
                    // The collected series is replaced by one point at (1,1), and the axes are
                    // pinned to match.
                    serieXYOnly = GetFictiveValues(1);
                    PrepareFictiveAxesChartDisplay();
                }
            }

            m_Chart.Series.Add(serieXYOnly);
            if (serieXY2 != null)
            {
                // The chart needs unique series names, and the two names can match when the Y and
                // Y2 captions are equal.
                if (serieXY2.Name == serieXYOnly.Name)
                {
                    serieXY2.Name = serieXY2.Name + "2";
                }
                m_Chart.Series.Add(serieXY2);
            }

            // Axis limits and formats are recalculated only for real data. The placeholder axes
            // set above are left as they are.
            if (!m_FictiveValues && serieXYOnly.Points.Count > 0)
            {
                PrepareChartDisplay();
                UpdateAxesFormat();
            }
            // The baseline icons are hidden while placeholder data is shown.
            m_AxisXIcon.Visible = m_AxisYIcon.Visible = !m_FictiveValues;
            // The legend text is built after the limits are set, because points outside them are
            // counted against the final axes.
            serieXYOnly.LegendText = GetLegendText(serieXYOnly);
            // Invalidate repaints the chart, which runs m_Chart_PrePaint for the background and
            // the baselines.
            m_Chart.Invalidate();
        }

        /// <summary>
        /// The legend shows population, visible and empty/zero counts. Points outside the axes are
        /// counted only when the user has set a custom range.
        /// </summary>
        private string GetLegendText(Series series)
        {
            if (series == null || series.ChartArea == null)
            {
                // Without a series in a chart area, one fixed caption is returned; with
                // placeholder data, another.
                return "ללא ניירות";
            }
            if (m_FictiveValues)
            {
                return "ערכים בדויים";
            }

            ChartArea ca = m_Chart.ChartAreas["Default"];
            double areaMinX = ca.AxisX.Minimum;
            double areaMaxX = ca.AxisX.Maximum;
            double areaMinY = ca.AxisY.Minimum;
            double areaMaxY = ca.AxisY.Maximum;
            string illegalCommaRetValue = string.Empty;
            int countIlegalScale = 0;

            // Comparing the range text with the default captions tells whether a custom range is
            // set on either axis.
            if (AxisXRange != m_DefaultAxisXRange || AxisYRange != m_DefaultAxisYRange)
            {
                for (int i = 0; i < series.Points.Count; i++)
                {
                    DataPoint dp = series.Points[i];
                    double pointX = dp.XValue;
                    double pointY = dp.YValues[0];
                    if (pointX < areaMinX || pointX > areaMaxX || pointY < areaMinY || pointY > areaMaxY)
                    {
                        countIlegalScale++;
                    }
                }
                if (countIlegalScale > 0)
                {
                    illegalCommaRetValue = String.Format("מחוץ לסקאלה {0}", countIlegalScale);
                }
            }

            string populationCaption = String.Format("{0} {1}", "אוכלוסיה", m_FieldGraphHelper.ItemsCount);
            string zerosCaption = String.Format("{0} {1}", "אפסים וריקים", m_FieldGraphHelper.NaNOrZeroCount);
            // Example: 50 points with 4 outside a typed range give a visible count of 46, and an
            // out-of-scale part of 4 is appended.
            string visibleCaption = String.Format("{0} {1}", "מוצגים", series.Points.Count - countIlegalScale);

            string retValue = String.Format("{0}, {1}, {2}", populationCaption, visibleCaption, zerosCaption);
            if (!string.IsNullOrEmpty(illegalCommaRetValue))
            {
                retValue += ", " + illegalCommaRetValue;
            }
            return retValue;
        }

        /// <summary>
        /// A count of 0 is treated as 1, so the series always has at least one point.
        /// </summary>
        private Series GetFictiveValues(int count)
        {
            Series serieXYOnly = GetDefaultSeries("fictive");
            if (count == 0)
            {
                count = 1;
            }
            for (int i = 0; i < count; i++)
            {
                serieXYOnly.Points.Add(new DataPoint(i + 1, i + 1));
            }
            return serieXYOnly;
        }

        /// <summary>
        /// Both axes are pinned to 1..1 so that the single placeholder point sits in the middle.
        /// </summary>
        private void PrepareFictiveAxesChartDisplay()
        {
            m_Chart.ChartAreas["Default"].AxisY.Interval = 1;
            m_Chart.ChartAreas["Default"].AxisY.Minimum = 1;
            m_Chart.ChartAreas["Default"].AxisY.Maximum = 1;
            m_Chart.ChartAreas["Default"].AxisX.Interval = 1;
            m_Chart.ChartAreas["Default"].AxisX.Minimum = 1;
            m_Chart.ChartAreas["Default"].AxisX.Maximum = 1;
        }

        #endregion
        #region EVENT
        private void m_Chart_GetToolTipText(object sender, ToolTipEventArgs e)
        {
            string sToolTip = GetPointToolTip(e.HitTestResult);
            // An empty text leaves the chart's own tooltip text unchanged.
            if (!string.IsNullOrEmpty(sToolTip))
            {
                e.Text = sToolTip;
            }
        }


        private void m_AxisIcon_MouseHover(object sender, EventArgs e)
        {
            string sToolTip = string.Empty;
            // The Y icon lists horizontal baselines and the X icon vertical ones, matching what a
            // drop on each icon adds. With no baselines, a drag hint is shown.
            if (sender == m_AxisYIcon)
            {
                sToolTip = m_HorizontalBaseLineCollection.GetItemsCaption();
                if (string.IsNullOrEmpty(sToolTip))
                {
                    sToolTip = "גרור נתון ליצירת קו אופקי";
                }
            }
            else if (sender == m_AxisXIcon)
            {
                sToolTip = m_VerticalBaseLineCollection.GetItemsCaption();
                if (string.IsNullOrEmpty(sToolTip))
                {
                    sToolTip = "גרור נתון ליצירת קו אנכי";
                }
            }

            m_ToolTip.SetToolTip(((Control)sender), sToolTip);
        }

        private void m_AxisIcon_MouseLeave(object sender, EventArgs e)
        {
            m_ToolTip.SetToolTip(((Control)sender), string.Empty);
        }

        private void m_AxisIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // A click shows the same tooltip at once, without waiting for a hover.
            m_AxisIcon_MouseHover(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Paints the up/down background and the baselines before the series, so the points are
        /// drawn over them. Nothing is painted when there are no items.
        /// </summary>
        private void m_Chart_PrePaint(object sender, ChartPaintEventArgs e)
        {
            ChartArea ca = e.ChartElement as ChartArea;
            if (ca == null)
            {
                return;
            }

            // Only the main area is painted over, and only while the helper has items.
            if (ca.Name != "Default" || m_FieldGraphHelper.ItemsCount == 0)
            {
                return;
            }
            Graphics g = e.ChartGraphics.Graphics;
            #region paint updown
            if (PaintUpDown)
            {

                #region draw down rect
                // The down area runs from zero, or from the axis top if that is below zero, to the
                // axis bottom. Pixel Y grows downward, so the top value maps to the smaller Y.
                if (ca.AxisY.Minimum < 0)
                {
                    // Example: Y limits -5 to 10 give a down area from 0 to -5 and an up area from
                    // 10 to 0. Limits 2 to 10 give only an up area, from 10 to 2.
                    using (Brush b = new SolidBrush(GetDrawStyle("Down").BackColor))
                    {
                        PointF tl = new PointF((float)ca.AxisX.Minimum, (float)Math.Min(0, ca.AxisY.Maximum));
                        PointF br = new PointF((float)ca.AxisX.Maximum, (float)ca.AxisY.Minimum);
                        tl.X = (float)ca.AxisX.ValueToPixelPosition(tl.X);
                        tl.Y = (float)ca.AxisY.ValueToPixelPosition(tl.Y);
                        br.X = (float)ca.AxisX.ValueToPixelPosition(br.X);
                        br.Y = (float)ca.AxisY.ValueToPixelPosition(br.Y);
                        RectangleF rct = new RectangleF(tl.X + 1, tl.Y, br.X - tl.X, br.Y - tl.Y);
                        if (rct.Height > 0 && rct.Width > 0)
                        {
                            g.FillRectangle(b, rct);
                        }
                    }
                }
                #endregion
                #region draw up rect
                // The up area runs from the axis top to zero, or to the axis bottom if that is
                // above zero. The extra -1 keeps it from covering the zero line.
                if (ca.AxisY.Maximum > 0)
                {
                    using (Brush b = new SolidBrush(GetDrawStyle("Up").BackColor))
                    {
                        PointF tl = new PointF((float)ca.AxisX.Minimum, (float)ca.AxisY.Maximum);
                        PointF br = new PointF((float)ca.AxisX.Maximum, (float)Math.Max(0, ca.AxisY.Minimum));
                        tl.X = (float)ca.AxisX.ValueToPixelPosition(tl.X);
                        tl.Y = (float)ca.AxisY.ValueToPixelPosition(tl.Y);
                        br.X = (float)ca.AxisX.ValueToPixelPosition(br.X);
                        br.Y = (float)ca.AxisY.ValueToPixelPosition(br.Y);
                        RectangleF rct = new RectangleF(tl.X + 1, tl.Y, br.X - tl.X, br.Y - tl.Y - 1);
                        if (rct.Height > 0 && rct.Width > 0)
                        {
                            g.FillRectangle(b, rct);
                        }
                    }
                }
                #endregion
            }
            #endregion

            // Baselines are drawn after the background so they stay visible over it; vertical ones
            // are drawn last.
            for (int i = 0; i < m_HorizontalBaseLineCollection.Count; i++)
            {
                PaintBaseLine(g, m_HorizontalBaseLineCollection[i], ca);
            }
            for (int i = 0; i < m_VerticalBaseLineCollection.Count; i++)
            {
                PaintBaseLine(g, m_VerticalBaseLineCollection[i], ca);
            }
        }

        /// <summary>
        /// Draws a baseline across the full current axis range at its value. Invalid baselines and
        /// baselines with a NaN value are skipped.
        /// </summary>
        private void PaintBaseLine(Graphics graphics, BaseLineInfo bli, ChartArea area)
        {
            if (area == null || bli == null || !bli.IsValid())
            {
                return;
            }
            double value;
            PointF to;
            PointF from;
            Pen pen = new Pen(GetDrawStyle("BaseRate").BackColor);
            using (pen)
            {
                if (bli.Direction == BaseLineDisplay.Horizontal)
                {
                    value = bli.Value;
                    if (!double.IsNaN(value))
                    {
                        // The line spans the full current X range at the baseline's Y value. For
                        // real data, the PrepareChartAxis methods widen the limits to include
                        // every non-NaN baseline value.
                        from = PointValueToPixel(new PointF((float)area.AxisX.Minimum, (float)value));
                        to = PointValueToPixel(new PointF((float)area.AxisX.Maximum, (float)value));
                        graphics.DrawLine(pen, from, to);
                    }
                }
                if (bli.Direction == BaseLineDisplay.Vertical)
                {
                    value = bli.Value;
                    if (!double.IsNaN(value))
                    {
                        from = PointValueToPixel(new PointF((float)value, (float)area.AxisY.Minimum));
                        to = PointValueToPixel(new PointF((float)value, (float)area.AxisY.Maximum));
                        graphics.DrawLine(pen, from, to);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a point in data values to pixels with the main area's axes. It is called from
        /// painting, where the axes are laid out.
        /// </summary>
        private PointF PointValueToPixel(PointF point)
        {
            PointF ret = new PointF()
            {
                X = (float)m_Chart.ChartAreas["Default"].AxisX.ValueToPixelPosition(point.X),
                Y = (float)m_Chart.ChartAreas["Default"].AxisY.ValueToPixelPosition(point.Y),
            };

            return ret;
        }

        /// <summary>
        /// Left empty so the base class's double-click handling does not run. Chart double-clicks
        /// are handled in m_Chart_MouseDoubleClick.
        /// </summary>
        protected override void HandleDoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shortcut to the shared FastOrder instance used by point double-clicks.
        /// </summary>
        private static FastOrder FastOrder
        {
            get
            {
                return FastOrder.Instance;
            }
        }

        /// <summary>
        /// Double-clicking an axis opens the field chooser for that axis. Double-clicking a point
        /// sends a quick order if that mode is on and a context exists; otherwise it opens the item
        /// dialog. Shift is passed as the extra order flag.
        /// </summary>
        private void m_Chart_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            HitTestResult htr = m_Chart.HitTest(e.X, e.Y);

            if (htr.ChartElementType == ChartElementType.AxisTitle ||
                htr.ChartElementType == ChartElementType.AxisLabels ||
                htr.ChartElementType == ChartElementType.Axis)
            {
                Field currentField = null;
                if (htr.Axis == m_Chart.ChartAreas["Default"].AxisX)
                {
                    m_AxisFieldInfo = AxisFieldInfo.AxisX;
                    currentField = AxisXField;
                }
                if (htr.Axis == m_Chart.ChartAreas["Default"].AxisY)
                {
                    m_AxisFieldInfo = AxisFieldInfo.AxisY;
                    currentField = AxisYField;
                }

                if (currentField != null)
                {
                    OpenFieldChooser(currentField.FullSymbol);
                }
                return;
            }
            else if (htr.ChartElementType == ChartElementType.DataPoint ||
                htr.ChartElementType == ChartElementType.DataPointLabel)
            {
                // Placeholder data has no items, so double-clicks on it do nothing.
                if (m_FictiveValues)
                {
                    return;
                }

                UpdateHitTestSelValues();
                if (m_ActiveItem == null)
                {
                    return;
                }

                bool midas = (ModifierKeys & Keys.Shift) != 0;
                if (IsDoubleClickFastOrder && Context != null)
                {
                    Lanralin.Logger.WriteVerbose("FieldsGraph Doubleclick - Transmit Order");
                    // The order context is rebuilt from this control's context symbol on every
                    // such double-click.
                    FastOrder.Context = new Context(Context.Symbol);
                    if (!FastOrder.ApplyOrder(this, m_ActiveItem, 0M, 0M, "", "", midas))
                    {
                        Lanralin.Logger.WriteVerbose("FieldsGraph - Transmit Order for {0} {1} fail", m_ActiveItem.FullSymbol, Context.Symbol);
                    }
                    return;
                }

                ShowItemDialog(m_ActiveItem);
                return;
            }
        }

        /// <summary>
        /// A left click right after a point drag syncs the bridge and ends the drag state.
        /// Otherwise it shows the point's tooltip.
        /// </summary>
        private void m_Chart_MouseClick(object sender, MouseEventArgs e)
        {
            // The selection is refreshed for a click of any button, so it reflects the latest
            // click before the button is checked.
            UpdateHitTestSelValues();
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            HitTestResult htr = m_Chart.HitTest(e.X, e.Y);
            // A single left click on an axis title opens the chooser too. Double-clicks also
            // accept the axis line and its labels.
            if (htr.ChartElementType == ChartElementType.AxisTitle)
            {
                Field currentField = null;
                if (htr.Axis == m_Chart.ChartAreas["Default"].AxisX)
                {
                    m_AxisFieldInfo = AxisFieldInfo.AxisX;
                    currentField = AxisXField;
                }
                if (htr.Axis == m_Chart.ChartAreas["Default"].AxisY)
                {
                    m_AxisFieldInfo = AxisFieldInfo.AxisY;
                    currentField = AxisYField;
                }
                if (currentField != null)
                {
                    OpenFieldChooser(currentField.FullSymbol);
                }
                return;
            }
            else
            {
                FieldsGraphItem fi;
                if (m_DragedGraphItem != null)
                {
                    fi = m_DragedGraphItem;
                    if (fi != null && fi.Item != null)
                    {
                        Sync(AceBase.BridgeSyncName); 
                    }
                    m_DragedGraphItem = null;
                    return;
                }

                string sToolTip = GetPointToolTip(htr);
                if (!string.IsNullOrEmpty(sToolTip))
                {
                    m_ToolTip.SetToolTip(((Control)sender), sToolTip);
                }
            }
        }

        /// <summary>
        /// Applies the chooser's result to the axis that opened it. m_AxisFieldInfo is reset so a
        /// later chooser result is ignored.
        /// </summary>
        protected override void SetFieldChooserData(Field previousField, Field newField)
        {
            if (newField == null || m_AxisFieldInfo == AxisFieldInfo.None)
            {
                return;
            }
            // A plain Field is turned into a FieldInfo by looking up its full symbol.
            FieldInfo fi = newField as FieldInfo;
            if (fi == null)
            {
                fi = CoreClient.GetFieldInfo(newField.FullSymbol);
            }
            if (m_AxisFieldInfo == AxisFieldInfo.AxisX)
            {
                AxisXField = fi;
            }
            else
            {
                // Any state other than AxisX that reaches here is AxisY, since None returned
                // above.
                AxisYField = fi;
            }
            m_AxisFieldInfo = AxisFieldInfo.None;
        }

        /// <summary>
        /// Builds the point tooltip: name, last known value, X, Y and, when set, Y2. It is empty
        /// for placeholder data and for hits other than points.
        /// </summary>
        private string GetPointToolTip(HitTestResult htr)
        {
            string sToolTip = string.Empty;
            if (m_FictiveValues || htr == null)
            {
                return (sToolTip);
            }
            if (htr.ChartElementType == ChartElementType.DataPoint ||
                htr.ChartElementType == ChartElementType.DataPointLabel)
            {
                int fi = htr.PointIndex;
                FieldsGraphItem info = m_FieldGraphHelper.GetIndexInfo(fi);
                if (info == null || info.Item == null)
                {
                    return sToolTip;
                }
                string sYValue = GetFormattedValue(m_FieldGraphHelper.AxisYFormatter, info.YValue);
                string sXValue = GetFormattedValue(m_FieldGraphHelper.AxisXFormatter, info.XValue);
                // The last known value is fetched from CoreClient for the item, not taken from the
                // plotted data.
                string sLastKnown = String.Format("{0}   :אחרון", CoreClient.GetData(info.Item.Symbol, "last_known"));
                string sHeaderX = String.Format("{0}  :{1}", sXValue, m_FieldGraphHelper.AxisXField.Name);
                string sHeaderY = String.Format("{0}  :{1}", sYValue, m_FieldGraphHelper.AxisYField.Name);

                sToolTip = String.Format("{0}\n{1}\n{2}\n{3}", info.Item.Name, sLastKnown, sHeaderX, sHeaderY);

                if (m_FieldGraphHelper.AxisY2Field != null)
                {
                    string sYValue2 = GetFormattedValue(m_FieldGraphHelper.AxisY2Formatter, info.Y2Value);
                    sToolTip += String.Format("\n{0}  :{1}", sYValue2, m_FieldGraphHelper.AxisY2Field.Name);
                }
            }
            return (sToolTip);
        }

        private void m_Chart_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete removes the Y2 series when it is the selected one; other keys do nothing
            // here.
            if (e.KeyCode == Keys.Delete)
            {
                DeleteSelectedSeries();
                return;
            }
        }

        private void m_Chart_MouseDown(object sender, MouseEventArgs e)
        {
            // The selection is captured on press, before any drag or menu starts from it.
            UpdateHitTestSelValues();
        }
        #endregion

        #region StartDrag
        /// <summary>
        /// Records what a drag starts from: an axis title gives its field, and a real point gives
        /// its graph item.
        /// </summary>
        private void GetStartDragedData(Point p)
        {
            m_DragedGraphItem = null;
            HitTestResult htr = m_Chart.HitTest(p.X, p.Y);
            if (htr.ChartElementType == ChartElementType.AxisTitle)
            {
                if (htr.Axis == m_Chart.ChartAreas["Default"].AxisX)
                {
                    m_DragedField = AxisXField;
                }
                if (htr.Axis == m_Chart.ChartAreas["Default"].AxisY)
                {
                    m_DragedField = AxisYField;
                }
            }
            else
            {
                if (!m_FictiveValues)
                {
                    if (htr.ChartElementType == ChartElementType.DataPoint ||
                        htr.ChartElementType == ChartElementType.DataPointLabel)//Try to get item on hitTest
                    {
                        int fi = htr.PointIndex;
                        m_DragedGraphItem = m_FieldGraphHelper.GetIndexInfo(fi);
                    }
                }
            }
        }

        /// <summary>
        /// The dragged item is cloned, so later updates do not change the dropped data. Both drag
        /// fields are cleared after use, so the next drag starts fresh.
        /// </summary>
        private void m_DragSourceHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
        {
            GetStartDragedData(new Point(e.Location.X, e.Location.Y));
            if (m_DragedGraphItem != null)
            {
                FieldsGraphItem fgi = m_DragedGraphItem;
                FieldsGraphItem fgidata = fgi.Clone() as FieldsGraphItem;
                DataObject obj = new DataObject();
                // The control itself is stored so that HandleDragDrop can ignore drops onto
                // itself.
                obj.SetData(this);
                obj.SetData(fgidata.Item);
                obj.SetData(new Item(fgidata.Item.FullSymbol));
                obj.SetData(fgidata);
                e.Data = obj;
                e.DragSource = this;
                m_DragedGraphItem = null;
                return;
            }
            if (m_DragedField != null)
            {
                DataObject obj = new DataObject();
                obj.SetData(this);
                // The drag carries a field looked up by symbol, not the axis field object to which
                // this control gave its own formatter and width.
                FieldInfo clonefd = CoreClient.GetFieldInfo(m_DragedField.FullSymbol);
                obj.SetData(clonefd);
                e.Data = obj;
                e.DragSource = this;
                m_DragedField = null;
                return;
            }
        }

        #endregion
        /// <summary>
        /// Properties are copied while suspended, so redraws and refreshes are skipped until one
        /// final UpdateChart. Pending helper updates are cleared before that redraw.
        /// </summary>
        public override object Clone()
        {
            FieldsGraphControl control = base.Clone() as FieldsGraphControl;
            control.SuspendProperties = true;
            control.PaintUpDown = PaintUpDown;
            control.ShowSpline = ShowSpline;
            control.AllowZoom = AllowZoom;
            control.AxisXLogarithmicDisplay = AxisXLogarithmicDisplay;
            control.SmartLabelInfo = SmartLabelInfo;
            control.FilterType = FilterType;
            control.HorizontalBaseLineCollection = HorizontalBaseLineCollection.Clone() as BaseLineInfoCollection;
            control.VerticalBaseLineCollection = VerticalBaseLineCollection.Clone() as BaseLineInfoCollection;
            control.AxisXRange = AxisXRange;
            control.AxisYRange = AxisYRange;
            control.TitleText = TitleText;
            control.UpdateFilteredClusterSeconds = UpdateFilteredClusterSeconds;
            control.UseFieldsFormatForAxis = UseFieldsFormatForAxis;
            control.DisplayStaticticLegend = DisplayStaticticLegend;
            // The axis fields are set last. Each setter puts its column into the copy's main
            // cluster while properties are still suspended.
            control.AxisXField = AxisXField;
            control.AxisYField = AxisYField;
            control.SuspendProperties = false;
            control.m_FieldGraphHelper.ClearUpdates();
            control.UpdateChart();
            return control;
        }

        /// <summary>
        /// Designer container. It owns m_ToolTip and is disposed in Dispose.
        /// </summary>
        IContainer components;

        /// <summary>
        /// Child controls created in InitializeComponent. The two icons sit on the chart and take
        /// drops that add baselines; m_NoChartLabel replaces the chart while there is no cluster.
        /// </summary>
        private System.Windows.Forms.DataVisualization.Charting.Chart m_Chart;
        private Label m_NoChartLabel;
        private PictureBox m_AxisXIcon;
        private PictureBox m_AxisYIcon;
        ToolTip m_ToolTip;


        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.Title title1 = new System.Windows.Forms.DataVisualization.Charting.Title();
            this.m_NoChartLabel = new System.Windows.Forms.Label();
            this.m_Chart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.m_AxisYIcon = new System.Windows.Forms.PictureBox();
            this.m_AxisXIcon = new System.Windows.Forms.PictureBox();
            this.m_ToolTip = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.m_Chart)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_AxisYIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_AxisXIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // m_NoChartLabel
            // 
            this.m_NoChartLabel.BackColor = System.Drawing.Color.WhiteSmoke;
            this.m_NoChartLabel.Location = new System.Drawing.Point(180, 70);
            this.m_NoChartLabel.Name = "m_NoChartLabel";
            this.m_NoChartLabel.Size = new System.Drawing.Size(657, 232);
            this.m_NoChartLabel.TabIndex = 5;
            this.m_NoChartLabel.Text = "גרור לכאן ניירות";
            this.m_NoChartLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // m_Chart
            // 
            chartArea1.AxisY.ScaleView.Zoomable = false;
            chartArea1.CursorX.IsUserSelectionEnabled = true;
            chartArea1.Name = "Default";
            this.m_Chart.ChartAreas.Add(chartArea1);
            this.m_Chart.Dock = System.Windows.Forms.DockStyle.Fill;
            legend1.Name = "Default";
            this.m_Chart.Legends.Add(legend1);
            this.m_Chart.Location = new System.Drawing.Point(0, 0);
            this.m_Chart.Name = "m_Chart";
            this.m_Chart.Palette = System.Windows.Forms.DataVisualization.Charting.ChartColorPalette.Pastel;
            series1.BorderColor = System.Drawing.Color.FromArgb(64, 64, 64);
            series1.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Point;
            series1.LabelFormat = "D2";
            series1.MarkerBorderColor = System.Drawing.Color.FromArgb(64, 64, 64);
            series1.Name = "Series1";
            series1.ShadowOffset = 1;
            series1.XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Double;
            series1.YValuesPerPoint = 2;
            series1.YValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Double;
            this.m_Chart.Series.Add(series1);
            this.m_Chart.Size = new System.Drawing.Size(711, 467);
            this.m_Chart.TabIndex = 0;
            this.m_Chart.Text = "chart1";
            title1.ForeColor = System.Drawing.Color.FromArgb(26, 59, 105);
            title1.IsDockedInsideChartArea = false;
            title1.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Bold);
            title1.ShadowColor = System.Drawing.Color.FromArgb(32, 0, 0, 0);
            title1.Visible = false;
            this.m_Chart.Titles.Add(title1);
            this.m_Chart.KeyDown += new System.Windows.Forms.KeyEventHandler(this.m_Chart_KeyDown);
            this.m_Chart.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.m_Chart_MouseDoubleClick);
            this.m_Chart.MouseClick += new System.Windows.Forms.MouseEventHandler(this.m_Chart_MouseClick);
            this.m_Chart.MouseDown += new System.Windows.Forms.MouseEventHandler(this.m_Chart_MouseDown);
            this.m_Chart.PrePaint += new System.EventHandler<System.Windows.Forms.DataVisualization.Charting.ChartPaintEventArgs>(this.m_Chart_PrePaint);
            this.m_Chart.GetToolTipText += new System.EventHandler<System.Windows.Forms.DataVisualization.Charting.ToolTipEventArgs>(this.m_Chart_GetToolTipText);
            this.m_Chart.Controls.Add(this.m_AxisXIcon);
            this.m_Chart.Controls.Add(this.m_AxisYIcon);
            // 
            // m_AxisYIcon
            // 
            ((System.ComponentModel.ISupportInitialize)(this.m_AxisYIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_AxisXIcon)).EndInit();
            this.m_AxisYIcon.Location = new System.Drawing.Point(20, 10);
            this.m_AxisYIcon.Name = "m_AxisYIcon";
            this.m_AxisYIcon.Size = new System.Drawing.Size(32, 32);
            this.m_AxisYIcon.TabIndex = 7;
            this.m_AxisYIcon.TabStop = false;
            this.m_AxisYIcon.Visible = false;
            this.m_AxisYIcon.MouseLeave += new System.EventHandler(this.m_AxisIcon_MouseLeave);
            this.m_AxisYIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.m_AxisIcon_MouseClick);
            this.m_AxisYIcon.MouseHover += new System.EventHandler(this.m_AxisIcon_MouseHover);
            // 
            // m_AxisXIcon
            // 
            this.m_AxisXIcon.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.m_AxisXIcon.Location = new System.Drawing.Point(675, 435);
            this.m_AxisXIcon.Name = "m_AxisXIcon";
            this.m_AxisXIcon.Size = new System.Drawing.Size(32, 32);
            this.m_AxisXIcon.TabIndex = 6;
            this.m_AxisXIcon.TabStop = false;
            this.m_AxisXIcon.Visible = false;
            this.m_AxisXIcon.MouseLeave += new System.EventHandler(this.m_AxisIcon_MouseLeave);
            this.m_AxisXIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.m_AxisIcon_MouseClick);
            this.m_AxisXIcon.MouseHover += new System.EventHandler(this.m_AxisIcon_MouseHover);
            // 
            // FieldsGraphControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_NoChartLabel);
            this.Controls.Add(this.m_Chart);
            this.Name = "FieldsGraphControl";
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.Size = new System.Drawing.Size(711, 467);
            ((System.ComponentModel.ISupportInitialize)(this.m_Chart)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Choices for FilterType. The helper stores the value as its DataFilter, and FilterType's
        /// default is NullIsZero.
        /// </summary>
        public enum PointDataFilter
        {
            [EnumDisplayName("ללא ערך ריק")]
            [AceObjectImage("Solvelin.Ace.UI.FieldsGraph.Resources.NoNull.png;AceControls")]
            NoNull,
            [EnumDisplayName("ללא אפס או ריק")]
            [AceObjectImage("Solvelin.Ace.UI.FieldsGraph.Resources.NoNullOrZero.png;AceControls")]
            NoNullOrZero,
            [EnumDisplayName("הצג ערך ריק כאפס")]
            [AceObjectImage("Solvelin.Ace.UI.FieldsGraph.Resources.NullIsZero.png;AceControls")]
            NullIsZero
        }
    }
}
