/*
 * Windows Forms control that plots yield curves on a chart. Each curve comes from a GroupCurveMath
 * entry in m_MathManagerList, with an optional trade-point series and optional curves for
 * parameter-tree groups ticked in the NS menu. Two toolbars edit the selected entry: the public
 * properties read and write that entry and mirror each value into its toolbar widget, while menu,
 * cluster and drag-and-drop handlers add, replace or delete entries. Expensive work is deferred
 * through two flags set under a lock and consumed by HandleGuiTimer, which recalculates at most
 * once every UpdateSeconds seconds and redraws through GetCurve. Series colours are kept per
 * series name in m_SeriesToColor, and m_ExistColors tracks the colours in use. Events from shared
 * singletons are marshalled onto the application bar's UI thread before they touch the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Solvelin.Ace.Util;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.FinMath.Bond;
using System.Drawing;
using Lanralin.Core.Curve;
using System.Drawing.Imaging;
using Lanralin;
using System.Windows.Forms.DataVisualization.Charting;
using System.Text.RegularExpressions;
namespace Solvelin.Ace.UI
{
    /// <summary>
    /// אובייקט להצגת פלוט XY כולל בתוכו אובייקטי AceTool
    /// </summary>
    [MziControlAttribute("עקום תשואות", "עקום תשואות", "__YieldCurve.png", MziControlUsage.Default, "הרחבות אגח", true)]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [NeededTool("Solvelin.Ace.UI.ParamChooser")]
    [AceBridge(AceBridgeType.Client)]
    [TypeConverter(typeof(MziControlTypeConverter))]
    public class YieldCurveControl : AceRTControlBase, Solvelin.Ace.UI.IParamTreeListener
    {
        /// <summary>
        /// עקום המסחר
        /// </summary>
        #region private class TradeDataPoint

        private class TradeDataPoint : DataPoint
        {
            /// <summary>
            /// Chart point that also carries the TradeCurvePoint it was built from, so
            /// m_Chart_MouseDown and the tooltip handler can get back to the traded item; GetCurve
            /// creates it only for points that have an item name.
            /// </summary>
            public TradeDataPoint(double xValue, double yValue)
                : base(xValue, yValue)
            {

            }
            /// <summary>
            /// Set by GetCurve right after construction; readers still check it for null before
            /// use.
            /// </summary>
            public TradeCurvePoint TradePoint { get; set; }
        };

        #endregion private class TradeDataPoint
        /// <summary>
        /// Static, so one palette is shared by every instance; UpdateSkin overwrites its entries
        /// from the graph1, graph2 and following draw styles, which changes the colours for all
        /// controls at once.
        /// </summary>
        private static List<Color> m_GraphColors;
        /// <summary>
        /// Index into m_MathManagerList of the graph the toolbars edit; SelectedMathManager turns
        /// any out-of-range value into null.
        /// </summary>
        private int m_SelectedgraphIndex = 0;
        /// <summary>
        /// One GroupCurveMath per plotted graph, saved with the layout through MathManagerList.
        /// </summary>
        private CurveMathCollection m_MathManagerList;
        private bool m_TradePointWithDiffColor;
        /// <summary>
        /// Minimum number of seconds HandleGuiTimer waits after the last CalculateCurves before it
        /// runs a flagged recalculation.
        /// </summary>
        private int m_UpdateSeconds = 20;
        /// <summary>
        /// When false, GetSeriesNextColor looks for a palette or random colour not yet in
        /// m_ExistColors.
        /// </summary>
        private bool m_AllowRepeatGraphColor = true;
        private bool m_ShowToolSep = false;

        /// <summary>
        /// True while SelectGraphAtIndex assigns Cluster itself, so OnClusterChanged and
        /// UpdateCurvMathList ignore that change instead of rebinding a graph to it.
        /// </summary>
        private bool m_InternalClusterChange;


        /// <summary>
        /// Group code used by InternalInitialize to create the first graph when the list is empty.
        /// </summary>
        public long m_DefaultGroupCode = 600000101L;

        /// <summary>
        /// Item of the trade point last clicked in the chart; GetActiveItem prefers it over the
        /// base item, and each mouse down clears it first.
        /// </summary>
        private Item m_CurrentItem = null;

        /// <summary>
        /// MinValue means no tick or calculation has happened yet; HandleGuiTimer then starts the
        /// countdown from its first tick.
        /// </summary>
        private DateTime m_LastUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Shared cache filled once by InitImageResourcesList and read through GetImage.
        /// </summary>
        private static Dictionary<string, Image> m_ImageDictionary = null;
        /// <summary>
        /// Set through NeedCalculateCurv and NeedDrawCurv and consumed by HandleGuiTimer, with
        /// every read and write of the two flags done under TimedLock.Lock(this).
        /// </summary>
        private bool m_NeedCalculateCurv = false;
        private bool m_NeedDrawCurv = false;
        /// <summary>
        /// Stops UpdateYieldKindToolStrip from starting a second rebuild, since
        /// InitYieldKindToolStrip itself ends by calling UpdateYieldKindToolStrip.
        /// </summary>
        private bool m_InYieldKindInit = false;
        /// <summary>
        /// Effect of the last drag-over or drop; UpdateCurvMathList reads its Scroll flag once and
        /// then resets it to None.
        /// </summary>
        System.Windows.Forms.DragDropEffects m_LastDropDownEffect = DragDropEffects.None;
        /// <summary>
        /// True only while base.HandleDragDrop runs, so a cluster change in that window appends a
        /// graph rather than rebinding the selected one.
        /// </summary>
        bool m_OnDragDrop = false;
        private Random m_RandomColor = new Random();
        /// <summary>
        /// Colour per series name: a curve's MathId for its curve series, MathId plus an underscore
        /// for its trade-point series, and any other name GetDefaultSeries is given.
        /// </summary>
        private Dictionary<string, Color> m_SeriesToColor = new Dictionary<string, Color>();
        /// <summary>
        /// Colours currently in use, consulted when AllowRepeatGraphColor is false; UpdateSkin
        /// seeds it with the chart background.
        /// </summary>
        private Set<Color> m_ExistColors = new Set<Color>();
        private delegate void RegetManagerClusterDelegate();
        /// <summary>
        /// Created on first use and reused for every BeginInvoke.
        /// </summary>
        RegetManagerClusterDelegate m_RegetManagerClusterDelegate = null;
        /// <summary>
        /// Round-robin position into m_GraphColors; UpdateSkin resets it to zero.
        /// </summary>
        private int m_ColorCounter = 0;
        private VoidDelegateVoid m_InvokeHandleNssCalcChanged = null;
        /// <summary>
        /// Group names restored from the saved layout that are waiting for HandleNssChanged to tick
        /// the matching menu items; each name is removed once applied.
        /// </summary>
        private Set<string> m_LayoutNssGroupsList = new Set<string>();
        /// <summary>
        /// Filled once by InitToolStripSepList; ShowToolSep and UpdateSkin apply visibility and
        /// colours to all of its separators.
        /// </summary>
        private List<ToolStripSeparator> ToolStripSeparatorList = new List<ToolStripSeparator>();
        /// <summary>
        /// Maps an enum value to its position in the yield kind drop-down, rebuilt together with
        /// the menu by InitYieldKindToolStrip.
        /// </summary>
        private Dictionary<CurveYieldKind, int> YieldKindToIndex = new Dictionary<CurveYieldKind, int>();
        /// <summary>
        /// Maps a volume kind to its position in the volume drop-down, rebuilt with the menu by
        /// InitVolKindToolStrip.
        /// </summary>
        private Dictionary<CurveVolumeKind, int> VolKindToIndex = new Dictionary<CurveVolumeKind, int>();

        private AceToolBar aceToolBar1;
        private ToolStripDropDownButton m_VolKindToolStrip;
        private ToolStripDropDownButton m_YieldKindToolStrip;
        private ToolStripLabel toolStripLabel1;
        private ToolStripTextBox m_MinDaysToolStrip;
        private ToolStripLabel toolStripLabel2;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton m_DispIgnoreToolStrip;
        private ToolStripButton m_CalcIgnoreToolStrip;
        private ToolStripLabel toolStripLabel3;
        private ToolStripMenuItem toolStripMenuItem2;
        private ToolStripMenuItem toolStripMenuItem3;
        private ToolStripDropDownButton m_GraphNameListToolStrip;
        private AceToolBar aceToolBar2;
        private ToolStripDropDownButton m_AddHierarchyToolStrip;
        private ToolStripDropDownButton m_ReplaceHierarchyToolStrip;
        private ToolStripDropDownButton m_NssHierarchyToolStrip;
        private ToolStripSplitButton m_HistDateToolStrip;
        private ToolStripDateTime m_HistDateTimeToolStrip;

        private ToolStripButton m_DeleteGraphToolStrip;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripLabel m_FormulaToolStrip;
        private ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.DataVisualization.Charting.Chart m_Chart;
        private ToolStripButton m_DisplayTradePoints;
        private ToolStripButton m_DisplayPointsLabels;
        private ToolStripButton m_ExcelExportToolStrip;
        private ToolStripButton m_ShowLegendToolStrip;
        private ToolStripSeparator toolStripSeparator5;
        private IContainer components;
        /// <summary>
        /// Default CTOR
        /// </summary>
        public YieldCurveControl()
        {

            // The designer setup must run first, because every step below reaches m_Chart, the
            // toolbars or their items.
            InitializeComponent();

            InitChartAppearance();

            // The collection must exist before InitToolBar, because UpdateYieldKindToolStrip and
            // UpdateVolKindToolStrip read YieldKind and VolumeKind, which go through
            // SelectedMathManager and m_MathManagerList.Count.
            m_MathManagerList = new CurveMathCollection();

            InitToolBar();

            // With the list still empty this keeps index 0, and UpdateMathManagerParams leaves the
            // graph name label at its no-graph text.
            SelectGraphAtIndex(0);

            // Changes in the shared manager trigger a cluster refresh; Dispose removes this
            // handler so the singleton stops referencing the control.
            AceCurveMathManager.Instance.DataChanged +=
                new EventHandler(AceCurveMathManagerDataChanged);
            // Registration as a parameter-tree user; Dispose undoes it with UnRegisterUser.
            ParamTreeHelper.Instance.RegisterUser(this);

            InitDragDrop();

            // Showing or hiding either toolbar re-runs UpdateTopToolbarsLocation.
            aceToolBar1.VisibleChanged += new EventHandler(HandleToolBarVisibleChanged);
            aceToolBar2.VisibleChanged += new EventHandler(HandleToolBarVisibleChanged);

        }

        private void InitDragDrop()
        {
            // Drops onto the control default to a copy effect.
            DefaultDragDropEffect = DragDropEffects.Copy;
        }

        static YieldCurveControl()
        {
            // Ten default curve colours; GetSeriesNextColor cycles through them by m_ColorCounter
            // until UpdateSkin replaces them.
            m_GraphColors = new List<Color>();
            m_GraphColors.Add(Color.SkyBlue);
            m_GraphColors.Add(Color.GreenYellow);
            m_GraphColors.Add(Color.Chocolate);
            m_GraphColors.Add(Color.Indigo);
            m_GraphColors.Add(Color.LightCoral);
            m_GraphColors.Add(Color.DimGray);
            m_GraphColors.Add(Color.DarkSeaGreen);
            m_GraphColors.Add(Color.Green);
            m_GraphColors.Add(Color.SteelBlue);
            m_GraphColors.Add(Color.Fuchsia);
        }
        
        /// <summary>
        /// מחזיר את המתמטיקה המנוהלת של הגרף הנבחר
        /// </summary>
        private GroupCurveMath SelectedMathManager
        {
            get
            {
                // Returns null for an empty list or a stale index, so every property below handles
                // a missing graph the same way.
                if (m_SelectedgraphIndex < 0 || m_SelectedgraphIndex >= m_MathManagerList.Count)
                {
                    return null;
                }
                return m_MathManagerList[m_SelectedgraphIndex];
            }
        }

        /// <summary>
        /// מחזיר את המתמטיקה של הגרף הנבחר
        /// </summary>
        private ICurveMath SelectedMath
        {
            get
            {
                // The curve of the selected GroupCurveMath, or null when nothing is selected.
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath != null)
                {
                    return SelectedMath.CurveMath;
                }
                return null;
            }
        }

        /// <summary>
        /// מספר ימים מינימלי לחישוב
        /// </summary>
        public int MinimumDays
        {
            get
            {
                // The getter gives 0 when there is no selected graph or it has no TradeMath.
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return 0;
                }
                return SelectedMath.TradeMath.MinimumExpDays;
            }
            set
            {
                // The setter does nothing in that case, not even the toolbar update. Writing Text
                // on m_MinDaysToolStrip raises its TextChanged handler, which parses the number
                // and sets this property again; the loop settles because the text then no longer
                // changes.
                int days = value;
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return;
                }
                SelectedMath.TradeMath.MinimumExpDays = days;
                m_MinDaysToolStrip.Text = days.ToString();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// התעלם בהצגה
        /// </summary>
        public bool UseMinimumDaysOnDisplay
        {
            get
            {
                // Same pattern as MinimumDays: no graph or no TradeMath reads as false and makes
                // the setter a no-op.
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return false;
                }
                return SelectedMath.TradeMath.UseMinExpDaysDisplay;
            }
            set
            {
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return;
                }
                SelectedMath.TradeMath.UseMinExpDaysDisplay = value;
                // Setting Checked can raise m_DispIgnoreToolStrip_CheckedChanged, which writes the
                // same value back and swaps the button image to match.
                m_DispIgnoreToolStrip.Checked = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// התעלם בחישוב
        /// </summary>
        public bool UseMinimumDaysOnCalc
        {
            get
            {
                // Same pattern as the display flag, for the calculation flag of the selected
                // TradeMath.
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return false;
                }
                return SelectedMath.TradeMath.UseMinExpDaysCalc;
            }
            set
            {
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return;
                }
                SelectedMath.TradeMath.UseMinExpDaysCalc = value;
                // Mirrors the value into the button, whose CheckedChanged handler picks the
                // calculator or crossed-calculator image.
                m_CalcIgnoreToolStrip.Checked = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// שקלל לפי מחזור
        /// </summary>
        public CurveVolumeKind VolumeKind
        {
            get
            {
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return CurveVolumeKind.None;
                }
                // TradeMath stores a field rather than the enum, and the manager singleton
                // converts between them in both directions.
                return AceCurveMathManager.Instance.FieldToVolumeKind(SelectedMath.TradeMath.VolField);
            }
            set
            {
                CurveVolumeKind volkind = value;
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return;
                }
                SelectedMath.TradeMath.VolField = AceCurveMathManager.Instance.VolumeKindToField(volkind);
                // Refreshes the drop-down text from the new value, read back through the getter.
                UpdateVolKindToolStrip();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// היסטורי - מגוון תשואות
        /// </summary>
        public CurveYieldKind YieldKind
        {
            get
            {
                // Unlike the setter, the getter also needs TradeMath and reports Gross when it is
                // missing.
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return CurveYieldKind.Gross;
                }
                return SelectedMath.YieldKind;
            }
            set
            {
                CurveYieldKind ykind = value;
                GroupCurveMath SelectedMath = SelectedMathManager;
                // Only the graph itself is required here, so a graph without TradeMath can still
                // change its yield kind.
                if (SelectedMath == null)
                {
                    return;
                }
                SelectedMath.YieldKind = ykind;
                UpdateYieldKindToolStrip();
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// היסטורי - תאריך 
        /// </summary>
        public string Period
        {
            get
            {
                GroupCurveMath SelectedMath = SelectedMathManager;
                // Period lives on the GroupCurveMath itself, so a graph without TradeMath still
                // has one.
                if (SelectedMath == null)
                {
                    return string.Empty;
                }
                return SelectedMath.Period;
            }
            set
            {
                string period = value;
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null)
                {
                    return;
                }
                // The trade settings (volume weighting, minimum days and both ignore buttons) are
                // enabled only while the period is CurveDataManager.YieldCurveGraph, the
                // live-curve entry that SetFixedHistDateValues puts first in the date menu.
                SelectedMath.Period = period;
                UpdateHistDateToolStrip(period);
                SetTradeParamsEnabled(period == CurveDataManager.YieldCurveGraph);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// הצג נקודות מסחר
        /// </summary>
        public bool DisplayTradePoints
        {
            get
            {
                // Reads the selected TradeMath flag that decides whether trade points are shown;
                // false without a graph or TradeMath.
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return false;
                }
                return SelectedMath.TradeMath.DisplayTradePoints;
            }
            set
            {
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return;
                }
                // The button mirrors the value; its CheckedChanged handler swaps the image between
                // the two trade-point icons.
                SelectedMath.TradeMath.DisplayTradePoints = value;
                m_DisplayTradePoints.Checked = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// הצג נקודות ערכים
        /// </summary>
        public bool DisplayPointsLabels
        {
            get
            {
                // Same pattern for the flag that makes GetCurve label trade points.
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return false;
                }
                return SelectedMath.TradeMath.DisplayPointsLabels;
            }
            set
            {
                GroupCurveMath SelectedMath = SelectedMathManager;
                if (SelectedMath == null || SelectedMath.TradeMath == null)
                {
                    return;
                }
                // Labels are attached to points in GetCurve, so a change needs only a redraw, not
                // a recalculation.
                SelectedMath.TradeMath.DisplayPointsLabels = value;
                m_DisplayPointsLabels.Checked = value;
                NeedDrawCurv();
                OnPropertyChanged();
            }
        }

        [Saveable()]
        public int SelectedgraphIndex
        {
            get
            {
                return m_SelectedgraphIndex;
            }
            set
            {
                // While inactive only the index is stored; PrepareMathManagerList later applies it
                // through SelectGraphAtIndex, which also clamps it.
                if (ActiveStatus)
                {
                    SelectGraphAtIndex(value);
                }
                else
                {
                    m_SelectedgraphIndex = value;
                }
            }
        }

        /// <summary>
        /// מחלקה המנהלת מתמטיקה
        /// </summary>
        [Saveable()]
        [SaveAsElement()]
        public CurveMathCollection MathManagerList
        {
            get
            {
                return m_MathManagerList;
            }
            set
            {
                // A null value keeps the current collection; the name list is rebuilt either way,
                // but only once the control is active.
                if (value != null)
                {
                    m_MathManagerList = value;
                }
                UpdateGraphNameList();
            }
        }

        /// <summary>
        /// צבע שונה עבור עבור עקום מסחר - עבור גרף זה
        /// </summary>
        [Saveable()]
        [DefaultValue(false)]
        [DisplayName("צבע שונה עבור שערי מסחר")]
        [GlobalizedCategory("Properties")]
        public bool TradePointWithDiffColor
        {
            get
            {
                return m_TradePointWithDiffColor;
            }
            set
            {
                // Equal values return early, so no redraw or property notification is raised.
                if (m_TradePointWithDiffColor == value)
                {
                    return;
                }
                m_TradePointWithDiffColor = value;
                NeedDrawCurv();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// כל כמה שניות להביא שערי גמר
        /// </summary>
        [Saveable()]
        [DisplayName("שניות לעדכון גרף")]
        public int UpdateSeconds
        {
            get
            {
                return m_UpdateSeconds;
            }
            set
            {
                // Read on each HandleGuiTimer tick, so a new value takes effect from the next
                // tick.
                m_UpdateSeconds = value;
            }
        }

        [Saveable()]
        [DefaultValue(true)]
        [DisplayName("צבעים כפולים")]
        [GlobalizedCategory("Properties")]
        public bool AllowRepeatGraphColor
        {
            get
            {
                return m_AllowRepeatGraphColor;
            }
            set
            {
                if (m_AllowRepeatGraphColor == value)
                {
                    return;
                }
                // UpdateSkin drops every colour assignment, so each series is coloured again under
                // the new rule on the next draw.
                m_AllowRepeatGraphColor = value;
                UpdateSkin();
                OnPropertyChanged();
            }
        }

        [Saveable()]
        [DefaultValue(true)]
        [DisplayName("הצג מקרא")]
        [GlobalizedCategory("Properties")]
        public bool ShowLegend
        {
            get
            {
                // Backed directly by the chart legend named Default rather than by a field.
                return m_Chart.Legends["Default"].Enabled;
            }
            set
            {
                if (m_Chart.Legends["Default"].Enabled == value)
                {
                    return;
                }
                m_Chart.Legends["Default"].Enabled = value;
                // Reads the value just stored to pick the matching icon.
                if (ShowLegend)
                    m_ShowLegendToolStrip.Image = GetImage("showLabel.png");
                else
                    m_ShowLegendToolStrip.Image = GetImage("NoShowLabel.png");
                OnPropertyChanged();
            }
        }

        [Saveable()]
        public string LayoutNssGroups
        {
            get
            {
                string ss = string.Empty;
                // Joins the Tag names of the ticked NS menu items with semicolons; e.g. ticked
                // items tagged A and C give "A;C", the format the setter splits.
                for (int i = 0; i < m_NssHierarchyToolStrip.DropDownItems.Count; i++)
                {
                    ToolStripMenuItem mnu = m_NssHierarchyToolStrip.DropDownItems[i] as ToolStripMenuItem;
                    if (mnu != null && mnu.Tag is string && mnu.Checked)
                    {
                        if (!string.IsNullOrEmpty(ss))
                        {
                            ss += ";";
                        }
                        ss += (string)mnu.Tag;
                    }
                }
                return ss;
            }
            private set
            {
                // Only fills m_LayoutNssGroupsList; the menu items are ticked later by
                // HandleNssChanged once the parameter-tree groups are listed. Empty segments are
                // dropped, so "A;;C" yields A and C.
                string ss = value;
                m_LayoutNssGroupsList.Clear();
                if (string.IsNullOrEmpty(ss))
                {
                    return;
                }
                string[] ssList = ss.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < ssList.Length; i++)
                {
                    m_LayoutNssGroupsList.Add(ssList[i]);
                }
            }
        }

        [Saveable()]
        [DisplayName("הצג מפריד בסרגל כלים")]
        [DefaultValue(false)]
        public bool ShowToolSep
        {
            get
            {
                return m_ShowToolSep;
            }
            set
            {
                // Equal values return early; otherwise every separator collected by
                // InitToolStripSepList is shown or hidden.
                if (m_ShowToolSep == value)
                {
                    return;
                }
                m_ShowToolSep = value;
                ToolStripSeparatorList.ForEach(x => x.Visible = m_ShowToolSep);
            }
        } 

        #region Inits
        private void SelectGraphAtIndex(int idx)
        {
            // Out-of-range indices, negative ones included, fall back to 0; with an empty list 0
            // is kept and SelectedMathManager returns null.
            m_SelectedgraphIndex = idx;
            if (m_SelectedgraphIndex < 0 || idx >= m_MathManagerList.Count)
            {
                m_SelectedgraphIndex = 0;
            }
            GroupCurveMath SelectedMath = SelectedMathManager;
            long selected_gcode = 0;
            if (SelectedMath != null)
            {
                selected_gcode = SelectedMath.GroupCode;
                if (SelectedMath.TradeMath != null && SelectedMath.TradeMath.Cluster != null)
                {
                    // The control's cluster is recreated from the selected graph's query, so it
                    // follows the graph; the flag keeps OnClusterChanged from treating this as a
                    // user change and rebinding the graph.
                    m_InternalClusterChange = true;
                    Cluster = CoreClient.CreateCluster(SelectedMath.TradeMath.Cluster.Query, this);
                    m_InternalClusterChange = false;
                }
            }
            // The date menu and picker bounds come from the selected group; code 0 is passed when
            // nothing is selected.
            UpdateHistDateToolStripItems(selected_gcode);
            // Pushes the selected graph's settings into the toolbar widgets.
            UpdateMathManagerParams(SelectedMath);
            OnPropertyChanged();
            OnCaptionChanged();
        }

        private void UpdateMathManagerParams(GroupCurveMath cmm)
        {
            bool traded = false;
            m_FormulaToolStrip.Text = "";
            // A missing graph, or one without TradeMath, first retries at index 0; the recursion
            // stops because that call passes the first entry itself, which equals
            // m_MathManagerList[0].
            if ((cmm == null) || (cmm.TradeMath == null))
            {
                //אם לא מצא גרף - נבחר את הראשון
                if (m_MathManagerList.Count > 0 && cmm != m_MathManagerList[0])
                {
                    SelectGraphAtIndex(0);
                    return;
                }
                // Setters below that need TradeMath return early in this branch, and with an empty
                // list all of them do, so then only the caption text changes.
                m_GraphNameListToolStrip.Text = "לא נבחר גרף";
                YieldKind = CurveYieldKind.Gross;
                VolumeKind = CurveVolumeKind.None;
                Period = CurveDataManager.YieldCurveGraph;

                MinimumDays = 0;
                UseMinimumDaysOnDisplay = false;
                UseMinimumDaysOnCalc = false;
                DisplayTradePoints = false;
                DisplayPointsLabels = false;
            }
            else
            {
                // cmm is the selected graph, so each setter writes its value back to the same
                // graph and, on the way, updates its toolbar widget and raises a property change.
                m_GraphNameListToolStrip.Text = cmm.Caption;
                YieldKind = cmm.YieldKind;
                // Period also enables or disables the trade settings, but SetTradeParamsEnabled at
                // the end overrides that with whether the curve is a trade curve.
                Period = cmm.Period;
                traded = (cmm.CurveMath.Kind == CurveMathKind.TradeCurve);
                VolumeKind = AceCurveMathManager.Instance.FieldToVolumeKind(cmm.TradeMath.VolField);
                MinimumDays = cmm.TradeMath.MinimumExpDays;
                UseMinimumDaysOnDisplay = cmm.TradeMath.UseMinExpDaysDisplay;
                UseMinimumDaysOnCalc = cmm.TradeMath.UseMinExpDaysCalc;
                DisplayTradePoints = cmm.TradeMath.DisplayTradePoints;
                DisplayPointsLabels = cmm.TradeMath.DisplayPointsLabels;
                m_FormulaToolStrip.Text = cmm.CurveMath.GetCurveString();
                // The formula label takes the curve's series colour, falling back to the control's
                // fore colour when none is assigned yet.
                Color c = SeriesToColor(cmm.MathId);
                if (c == Color.Empty)
                {
                    c = this.ForeColor;
                }
                m_FormulaToolStrip.ForeColor = c;
            }
            SetTradeParamsEnabled(traded);
        }

        private void SetTradeParamsEnabled(bool enabled)
        {
            m_VolKindToolStrip.Enabled = enabled;
            m_MinDaysToolStrip.Enabled = enabled;
            m_DispIgnoreToolStrip.Enabled = enabled;
            m_CalcIgnoreToolStrip.Enabled = enabled;
        }

        #region ChartEvents

        private void InitChartAppearance()
        {
            // "F" gives fixed-point axis labels.
            m_Chart.ChartAreas["Default"].AxisX.LabelStyle.Format = "F";
            m_Chart.ChartAreas["Default"].AxisY.LabelStyle.Format = "F";
            // The chart area fills the whole chart in percent coordinates, and the legend is
            // docked inside it along the top as one evenly spaced row.
            m_Chart.ChartAreas["Default"].Position =
                new ElementPosition(0, 0, 100, 100);
            m_Chart.Legends["Default"].LegendStyle = LegendStyle.Row;
            m_Chart.Legends["Default"].IsEquallySpacedItems = true;
            m_Chart.Legends["Default"].Alignment = StringAlignment.Far;
            m_Chart.Legends["Default"].IsDockedInsideChartArea = true;
            m_Chart.Legends["Default"].DockedToChartArea = "Default";
            m_Chart.Legends["Default"].Docking = Docking.Top;
            m_Chart.Legends["Default"].Enabled = true;
        }

        private void m_Chart_MouseDown(object sender, MouseEventArgs e)
        {
            m_CurrentItem = null;
            // Only clicks on data points are handled; any other element leaves m_CurrentItem
            // cleared.
            HitTestResult result = m_Chart.HitTest(e.X, e.Y);
            if (result.ChartElementType != ChartElementType.DataPoint)
            {
                return;
            }

            // Curve series are named by MathId digits and trade-point series by the same digits
            // plus an underscore, e.g. "12" and "12_" both give id "12"; names of any other shape
            // are ignored.
            Match matchId = Regex.Match(result.Series.Name, @"^(\d+)_?$");
            if (!matchId.Success)
            {
                return;
            }
            string gcode = matchId.Groups[1].Value;
            // Clicking a point that belongs to another graph selects that graph.
            int idx = GetMathManagerIndex(gcode);
            if (idx >= 0)
            {
                SelectedgraphIndex = idx;
            }

            // Plain curve points are not TradeDataPoint, so they select the graph without setting
            // an item.
            TradeDataPoint point = result.Object as TradeDataPoint;
            if (point != null && point.TradePoint != null)
            {
                m_CurrentItem = point.TradePoint.Item;
            }
        }

        private void m_Chart_GetToolTipText(object sender, ToolTipEventArgs e)
        {
            if (e.HitTestResult.ChartElementType == ChartElementType.DataPoint)
            {
                // Only trade-point series, digits followed by an underscore, get point tooltips.
                if (!Regex.Match(e.HitTestResult.Series.Name, @"^(\d+)_$").Success)
                {
                    return;
                }
                TradeDataPoint point = e.HitTestResult.Object as TradeDataPoint;
                if (point == null || point.TradePoint == null)
                {
                    return;
                }
                string strKind = "";
                // GetCurve stores the yield kind in the Tag of trade series; a Tag of another type
                // fails the cast and leaves the kind text empty.
                if (e.HitTestResult.Series != null && e.HitTestResult.Series.Tag != null)
                {
                    try
                    {
                        CurveYieldKind kind = (CurveYieldKind)e.HitTestResult.Series.Tag;
                        strKind = "ברוטו";
                        if (kind == CurveYieldKind.Net)
                        {
                            strKind = "נטו";
                        }
                    }
                    catch
                    { }
                }
                // The tooltip has three lines: the item name, the Y value and the X value, each to
                // two decimals and followed by the kind text.
                string strYield = string.Format("{0:0.00} תשואה {1}", point.TradePoint.YValue, strKind);
                string strDuration = string.Format("{0:0.00} מחמ {1}", point.TradePoint.XValue, strKind);
                e.Text =
                    string.Format("{0}\n{1}\n{2}",
                        point.TradePoint.ItemName,
                        strYield,
                        strDuration);
            }
            else if (e.HitTestResult.ChartElementType == ChartElementType.Axis
                || e.HitTestResult.ChartElementType == ChartElementType.AxisLabels
                || e.HitTestResult.ChartElementType == ChartElementType.AxisTitle)
            {
                // Axis tooltips name the quantity plotted on X and on Y.
                if (e.HitTestResult.Axis == e.HitTestResult.ChartArea.AxisX)
                {
                    e.Text = "מחמ";
                }
                else if (e.HitTestResult.Axis == e.HitTestResult.ChartArea.AxisY)
                {
                    e.Text = "תשואה";
                }
            }
        }

        int GetMathManagerIndex(string id)
        {
            // First index whose MathId equals id, or -1 when none does.
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                if (m_MathManagerList[i].MathId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        private void m_Chart_SizeChanged(object sender, EventArgs e)
        {
            SetLegendArrange();
        }

        private void SetLegendArrange()
        {
            // More than five series switch the legend from one row to a table.
            m_Chart.Legends["Default"].IsTextAutoFit = false;
            if (m_Chart.Series.Count > 5)
            {
                m_Chart.Legends["Default"].LegendStyle = LegendStyle.Table;
            }
            else
            {
                m_Chart.Legends["Default"].LegendStyle = LegendStyle.Row;
            }
        }

        #endregion ChartEvents

        private void InitImageResourcesList()
        {
            // Static cache, loaded once on first use and then shared by all instances.
            if (m_ImageDictionary != null)
            {
                return;
            }
            m_ImageDictionary = new Dictionary<string, Image>();
            // Keys are the short names GetImage callers pass; the ShowGraphLabel.png key is loaded
            // from a resource with a different file name.
            m_ImageDictionary.Add("delete.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.Resources.delete.png;Mzi")));
            m_ImageDictionary.Add("Calculator.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.YieldCurve.Resources.Calculator.png;AceControls")));
            m_ImageDictionary.Add("AddGraph.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.YieldCurve.Resources.AddGraph.png;AceControls")));
            m_ImageDictionary.Add("ReplaceGraph.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.YieldCurve.Resources.ReplaceGraph.png;AceControls")));
            m_ImageDictionary.Add("DisplayYieldGraph.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.YieldCurve.Resources.DisplayYieldGraph.png;AceControls")));
            m_ImageDictionary.Add("Display.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.YieldCurve.Resources.Display.png;AceControls")));
            m_ImageDictionary.Add("AddDisplayYieldGraph.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.YieldCurve.Resources.AddDisplayYieldGraph.png;AceControls")));
            m_ImageDictionary.Add("NoCalculator.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.YieldCurve.Resources.NoCalculator.png;AceControls")));
            m_ImageDictionary.Add("NoDisplay.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.YieldCurve.Resources.NoDisplay.png;AceControls")));
            m_ImageDictionary.Add("excel.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.Chart.Resources.excel.png;AceControls")));
            m_ImageDictionary.Add("showLabel.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.FieldsGraph.Resources.showLabel.png;AceControls")));
            m_ImageDictionary.Add("NoShowLabel.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.FieldsGraph.Resources.NoShowLabel.png;AceControls")));
            m_ImageDictionary.Add("ShowGraphLabel.png", new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.FieldsGraph.Resources.all.png;AceControls")));
        }

        private static Image GetImage(string img)
        {
            Image im;
            // Unknown names give null, which leaves the tool item without an image.
            if (m_ImageDictionary.TryGetValue(img, out im))
                return im;
            return null;
        }

        private void InitToolBarResources()
        {
            // Images must be loaded before any item reads them through GetImage.
            InitImageResourcesList();

            m_DeleteGraphToolStrip.Image = GetImage("delete.png");
            m_AddHierarchyToolStrip.Image = GetImage("AddGraph.png");
            m_ReplaceHierarchyToolStrip.Image = GetImage("ReplaceGraph.png");
            m_DisplayTradePoints.Image = GetImage("AddDisplayYieldGraph.png");
            m_DisplayPointsLabels.Image = GetImage("ShowGraphLabel.png");
            m_DispIgnoreToolStrip.Image = GetImage("NoDisplay.png");
            m_CalcIgnoreToolStrip.Image = GetImage("NoCalculator.png");
            m_ExcelExportToolStrip.Image = GetImage("excel.png");
            // The legend icon follows the legend's current enabled state.
            if (ShowLegend)
                m_ShowLegendToolStrip.Image = GetImage("showLabel.png");
            else
                m_ShowLegendToolStrip.Image = GetImage("NoShowLabel.png");
            
        }

        private void InitToolStripSepList()
        {
            // Runs once; later calls keep the existing list.
            if (ToolStripSeparatorList.Count > 0)
                return;
            ToolStripSeparatorList.Add(toolStripSeparator1);
            ToolStripSeparatorList.Add(toolStripSeparator2);
            ToolStripSeparatorList.Add(toolStripSeparator3);
            ToolStripSeparatorList.Add(toolStripSeparator4);
            ToolStripSeparatorList.Add(toolStripSeparator5);
            // New separators start with the saved ShowToolSep visibility.
            ToolStripSeparatorList.ForEach(x => x.Visible = ShowToolSep);
        }
        
        private void InitToolBar()
        {
            // Order matters: separators, images, then the enum menus, which read the selected
            // graph's properties, then the date picker and the group menus.
            InitToolStripSepList();
            InitToolBarResources();
            InitYieldKindToolStrip();
            InitVolKindToolStrip();
            InitDateTimePicker();
            InitHistHierarchyToolStrip();
        }

        #endregion Inits

        #region ToolStrips

        #region GraphNameListToolStrip

        private void m_GraphNameListToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // An item without a Tag falls back to the first graph.
            if (e.ClickedItem.Tag == null)
            {
                SelectGraphAtIndex(0);
                return;
            }
            GroupCurveMath SelectedMath = e.ClickedItem.Tag as GroupCurveMath;
            // An item whose graph is no longer in the list means the menu is stale, so it is
            // rebuilt instead of selecting anything.
            int idx = m_MathManagerList.IndexOf(SelectedMath);
            if (idx < 0)
            {
                UpdateGraphNameList();
                return;
            }
            SelectedgraphIndex = idx;
        }

        private void UpdateGraphNameList()
        {
            // Inactive controls skip the rebuild; PrepareMathManagerList calls this again once the
            // control is active.
            if (!ActiveStatus) return;
            m_GraphNameListToolStrip.DropDownItems.Clear();
            Color forecolor = m_GraphNameListToolStrip.ForeColor;
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                // Each item carries its GroupCurveMath in Tag for the click handler and for
                // UpdateGraphNameListColor.
                m_GraphNameListToolStrip.DropDownItems.Add(m_MathManagerList[i].Caption);
                int indx = m_GraphNameListToolStrip.DropDownItems.Count - 1;
                m_GraphNameListToolStrip.DropDownItems[indx].Tag = m_MathManagerList[i];
                m_GraphNameListToolStrip.DropDownItems[indx].ForeColor = forecolor;
            }
            if (SelectedgraphIndex < 0)
            {
                SelectGraphAtIndex(0);
            }
            // Deleting is enabled only while more than one graph remains, so the toolbar cannot
            // remove the last one.
            m_DeleteGraphToolStrip.Enabled = (m_MathManagerList.Count > 1);
        }
        private void m_DeleteGraphToolStrip_Click(object sender, EventArgs e)
        {
            //delete
            int idx = SelectedgraphIndex;
            if (idx < 0 || idx >= m_MathManagerList.Count)
            {
                return;
            }

            // Events, cluster and colours are released before removal, so the removed graph
            // neither triggers redraws nor keeps its colours marked as used.
            m_MathManagerList[idx].DataChanged -= new EventHandler(OnCurveMathManagerDataChanged);
            m_MathManagerList[idx].UnRegisterCluster();
            DeleteMathManagerColors(m_MathManagerList[idx].MathId);
            m_MathManagerList.RemoveAt(idx);
            // Deleting the last entry moves the selection to the first graph; otherwise the next
            // graph takes over the same index.
            if (idx >= m_MathManagerList.Count)
            {
                idx = 0;
            }
            UpdateGraphNameList();
            SelectGraphAtIndex(idx);
            OnCaptionChanged();
            NeedDrawCurv();
        }

        #endregion GraphNameListToolStrip

        /// <summary>
        /// מאתחל את הסולמית הרשימה
        /// </summary>
        private void InitYieldKindToolStrip()
        {
            // Rebuilds the whole menu from the enum, replacing any items already there.
            Array YieldKinds = Enum.GetValues(typeof(CurveYieldKind));
            m_YieldKindToolStrip.DropDownItems.Clear();
            YieldKindToIndex.Clear();
            Color forecolor = m_YieldKindToolStrip.ForeColor;
            foreach (object kind in YieldKinds)
            {
                // None is not offered in the menu, so it has no index in YieldKindToIndex.
                if ((CurveYieldKind)kind == CurveYieldKind.None)
                {
                    continue;
                }
                // Item text comes from the enum value's description, and the boxed value is kept
                // in Tag.
                string ttxt = Reflection.GetEnumValueDescription(kind);
                m_YieldKindToolStrip.DropDownItems.Add(ttxt);
                int indx = m_YieldKindToolStrip.DropDownItems.Count - 1;
                YieldKindToIndex.Add((CurveYieldKind)kind, indx);
                ToolStripItem mnu = m_YieldKindToolStrip.DropDownItems[indx];
                mnu.Tag = kind;
                mnu.Text = ttxt;
                mnu.ForeColor = forecolor;
                mnu.DisplayStyle = m_YieldKindToolStrip.DisplayStyle;
            }
            UpdateYieldKindToolStrip();
        }

        /// <summary>
        /// מעדכן את הסולמית הרשימה
        /// </summary>
        private void UpdateYieldKindToolStrip()
        {
            int idx;
            // A kind missing from the map rebuilds the menu once; if it is still missing, e.g.
            // None, the button text is left unchanged.
            if (!YieldKindToIndex.TryGetValue(YieldKind, out idx))
            {
                // InitYieldKindToolStrip ends by calling back here; the flag stops that nested
                // call from starting another rebuild.
                if (m_InYieldKindInit)
                {
                    return;
                }
                m_InYieldKindInit = true;
                InitYieldKindToolStrip();
                m_InYieldKindInit = false;
                if (!YieldKindToIndex.TryGetValue(YieldKind, out idx))
                {
                    return;
                }
            }
            if (idx >= m_YieldKindToolStrip.DropDownItems.Count)
                return;
            ToolStripItem mnu = m_YieldKindToolStrip.DropDownItems[idx];
            m_YieldKindToolStrip.ToolTipText = mnu.Text;
            m_YieldKindToolStrip.Text = mnu.Text;
        }

        private void m_YieldKindToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // The button's Tag keeps the last chosen kind for SelectedYieldKindToolStrip, which
            // seeds new graphs in CreateMathManager.
            m_YieldKindToolStrip.Tag = e.ClickedItem.Tag;
            YieldKind = (CurveYieldKind)e.ClickedItem.Tag;
            m_YieldKindToolStrip.Text = e.ClickedItem.Text;
            m_YieldKindToolStrip.ToolTipText = e.ClickedItem.Text;
        }

        private CurveYieldKind SelectedYieldKindToolStrip()
        {
            // Gross until a kind has been chosen from the menu.
            CurveYieldKind yieldKind = CurveYieldKind.Gross;
            if (m_YieldKindToolStrip.Tag != null)
            {
                yieldKind = (CurveYieldKind)m_YieldKindToolStrip.Tag;
            }
            return yieldKind;
        }

        #region HistHierarchyMenu

        /// <summary>
        /// מאתחל את תפריט ההיסטוריה של וו
        /// </summary>
        private void InitHistHierarchyGroups(ToolStripDropDownButton tsdbuttom)
        {
            CurveDataManager manager = CurveDataManager.Instance;
            tsdbuttom.DropDownItems.Clear();
            Color forecolor = tsdbuttom.ForeColor;
            // Groups are listed in CurveGroupArrange order, and codes with no matching group are
            // skipped.
            for (int i = 0; i < manager.CurveGroupArrange.Count; i++)
            {
                CurveGroup group =
                    manager.GetCurveGroup(manager.CurveGroupArrange[i]);
                if (group == null) continue;
                tsdbuttom.DropDownItems.Add(group.Caption);
                int indx = tsdbuttom.DropDownItems.Count - 1;
                // Tag holds the group code as a boxed long, which the add and replace handlers
                // unbox.
                tsdbuttom.DropDownItems[indx].Tag = group.Code;
                tsdbuttom.DropDownItems[indx].ForeColor = forecolor;
            }
        }

        private void InitHistHierarchyToolStrip()
        {
            // Add and replace offer the same list of curve groups.
            InitHistHierarchyGroups(m_AddHierarchyToolStrip);
            InitHistHierarchyGroups(m_ReplaceHierarchyToolStrip);
        }

        private void m_AddHierarchyToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem.Tag == null)
            {
                return;
            }
            // Items without a Tag are ignored; unknown codes return without adding anything.
            long code = (long)e.ClickedItem.Tag;
            CurveGroupCluster info = CurveDataManager.Instance.GetGroupInfo(code);
            if (info == null)
            {
                return;
            }
            // The new graph is appended, coloured, selected and subscribed, and then every curve
            // is calculated at once rather than waiting for the timer.
            GroupCurveMath _groupCurveMath = CreateMathManager(info.Code, info.ClusterString, info.Caption);
            m_MathManagerList.Add(_groupCurveMath);
            SetMathManagerColors(_groupCurveMath.MathId);
            UpdateGraphNameList();
            SelectGraphAtIndex(m_MathManagerList.Count - 1);
            _groupCurveMath.DataChanged += new EventHandler(OnCurveMathManagerDataChanged);
            OnCaptionChanged();
            CalculateCurves();
        }

        /// <summary>
        /// החלפת גרף
        /// </summary>
        private void m_ReplaceHierarchyToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem.Tag == null)
            {
                return;
            }
            long code = (long)e.ClickedItem.Tag;
            CurveGroupCluster info = CurveDataManager.Instance.GetGroupInfo(code);
            if (info == null)
            {
                return;
            }
            // The replacement is built and subscribed before the old graph is touched.
            GroupCurveMath _groupCurveMath = CreateMathManager(info.Code, info.ClusterString, info.Caption);
            _groupCurveMath.DataChanged += new EventHandler(OnCurveMathManagerDataChanged);
            int idx = SelectedgraphIndex;
            // With no valid selection the new graph is appended instead of replacing one.
            if (idx < 0 || idx >= m_MathManagerList.Count)
            {
                m_MathManagerList.Add(_groupCurveMath);
                idx = m_MathManagerList.Count - 1;
                SetMathManagerColors(_groupCurveMath.MathId);
            }
            else
            {
                GroupCurveMath OldSelectedMath = m_MathManagerList[idx];
                OldSelectedMath.DataChanged -= new EventHandler(OnCurveMathManagerDataChanged);
                OldSelectedMath.UnRegisterCluster();
                // The replacement takes over the old graph's curve and trade-point colours, and
                // then the old entries are removed from the colour maps.
                Color c = SeriesToColor(OldSelectedMath.MathId);
                Color c2 = SeriesToColor(OldSelectedMath.MathId + "_");
                SetMathManagerColors(_groupCurveMath.MathId, c, c2);
                DeleteMathManagerColors(OldSelectedMath.MathId);
                m_MathManagerList[idx] = _groupCurveMath;
            }
            SelectGraphAtIndex(idx);
            UpdateGraphNameList();
            OnCaptionChanged();
            CalculateCurves();
        }

        #endregion HistHierarchyMenu

        /// <summary>
        /// פריסת נS גרף
        /// </summary>
        private void m_NssHierarchyToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Only items tagged with a group name toggle; the tick itself is the state
            // GetNssSerieses and LayoutNssGroups read.
            if (string.IsNullOrEmpty(e.ClickedItem.Tag as string))
            {
                return;
            }
            ToolStripMenuItem mnu = e.ClickedItem as ToolStripMenuItem;
            if (mnu != null)
            {
                mnu.Checked = !mnu.Checked;
            }
            NeedDrawCurv();
        }

        #region HistDateTool

        private void SetFixedHistDateValues()
        {
            // Always the first entry, because the caller clears the menu just before; its Tag is
            // the live-curve marker that Period compares against.
            m_HistDateToolStrip.DropDownItems.Add("עקום זמן אמת");
            m_HistDateToolStrip.DropDownItems[0].Tag = CurveDataManager.YieldCurveGraph;
            m_HistDateToolStrip.DropDownItems[0].ForeColor = m_HistDateToolStrip.ForeColor;
        }

        private void InitDateTimePicker()
        {
            // The picker's ValueChanged turns a chosen date into a period;
            // UpdateHistDateToolStripItems detaches it while setting bounds.
            m_HistDateTimeToolStrip.DateTimePicker.Format = DateTimePickerFormat.Short;
            m_HistDateTimeToolStrip.DateTimePicker.Size = new Size(85, 20);
            m_HistDateTimeToolStrip.DateTimePicker.ValueChanged +=
                new EventHandler(DateTimePicker_ValueChanged);
        }

        private void UpdateHistDateToolStripItems(long gcode)
        {
            CurveGroup info = CurveDataManager.Instance.GetCurveGroup(gcode);
            // The menu is rebuilt on every selection: the fixed entry, the group's fixed periods,
            // then the date picker.
            m_HistDateToolStrip.DropDownItems.Clear();
            SetFixedHistDateValues();
            Color forecolor = m_HistDateTimeToolStrip.ForeColor;
            if (info != null)
            {
                string period;
                for (int i = 0; i < info.FixedPeriodList.Count; i++)
                {
                    period = info.FixedPeriodList[i];
                    m_HistDateToolStrip.DropDownItems.Add(
                        CurveDataManager.Instance.PeriodToHebrew(period));
                    int indx = m_HistDateToolStrip.DropDownItems.Count - 1;
                    m_HistDateToolStrip.DropDownItems[indx].Tag = period;
                    m_HistDateToolStrip.DropDownItems[indx].ForeColor = forecolor;
                }
                DateTime prevdate;
                prevdate = m_HistDateTimeToolStrip.DateTimePicker.Value;
                // The handler is detached while the bounds and the value change, so moving the
                // picker here does not set Period; it is reattached before the picker is added.
                m_HistDateTimeToolStrip.DateTimePicker.ValueChanged -= new EventHandler(DateTimePicker_ValueChanged);
                m_HistDateTimeToolStrip.DateTimePicker.MinDate = info.FirstDate;
                m_HistDateTimeToolStrip.DateTimePicker.MaxDate = info.LastDate;
                if (m_HistDateTimeToolStrip.DateTimePicker.Value != prevdate && prevdate >= info.FirstDate &&
                    prevdate <= info.LastDate)
                {
                    m_HistDateTimeToolStrip.DateTimePicker.Value = prevdate;
                }
                else
                {
                    m_HistDateTimeToolStrip.DateTimePicker.Value = info.FirstDate;
                }
                m_HistDateTimeToolStrip.ForeColor = forecolor;
                m_HistDateTimeToolStrip.DateTimePicker.ValueChanged += new EventHandler(DateTimePicker_ValueChanged);
                // The picker goes last, after the fixed periods.
                m_HistDateToolStrip.DropDownItems.Add(m_HistDateTimeToolStrip);
            }
            else
            {
                // Groups unknown to CurveDataManager have no historical periods, so any other
                // period is switched back to the live curve.
                if (Period != CurveDataManager.YieldCurveGraph)
                    Period = CurveDataManager.YieldCurveGraph;
            }
        }

        private void m_HistDateToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Text and Tag are taken from any item, but Period changes only for items with a Tag
            // and when a graph is selected.
            m_HistDateToolStrip.Text = e.ClickedItem.Text;
            m_HistDateToolStrip.Tag = e.ClickedItem.Tag;
            if (m_HistDateToolStrip.Tag == null || SelectedMathManager == null)
            {
                return;
            }
            Period = (string)m_HistDateToolStrip.Tag;
        }

        private void DateTimePicker_ValueChanged(object sender, EventArgs e)
        {
            // A picked date becomes a period string of two-digit day, month and year joined by
            // hyphens.
            string period = m_HistDateTimeToolStrip.DateTimePicker.Value.ToString("dd-MM-yy");
            m_HistDateToolStrip.Text = period;
            m_HistDateToolStrip.Tag = period;
            // Setting Period calls UpdateHistDateToolStrip, which finds the same Tag and returns
            // at once.
            Period = period;
        }

        /// <summary>
        /// Go to the prev hist date
        /// </summary>
        private void m_HistDateToolStrip_ButtonClick(object sender, EventArgs e)
        {
            // Steps to the item just before the current period in the menu, e.g. current at
            // position 3 selects position 2. The first item, or a period not in the menu, gives
            // position 0, the live curve.
            int memberi = 0;
            string curPeriod = (string)m_HistDateToolStrip.Tag;
            for (int i = 0; i < m_HistDateToolStrip.DropDownItems.Count; i++)
            {
                if (curPeriod == (string)m_HistDateToolStrip.DropDownItems[i].Tag)
                {
                    memberi = i - 1;
                    if (memberi >= 0)
                    {
                        break;
                    }
                    memberi = 0;
                    break;
                }
            }
            Period = (string)m_HistDateToolStrip.DropDownItems[memberi].Tag;
        }

        private void UpdateHistDateToolStrip(string period)
        {
            // A null Tag counts as the live curve.
            string CurPeriod = CurveDataManager.YieldCurveGraph;
            if (m_HistDateToolStrip.Tag != null)
            {
                CurPeriod = (string)m_HistDateToolStrip.Tag;
            }
            // Already showing this period: return, which also ends the round trip started by
            // DateTimePicker_ValueChanged.
            if (CurPeriod == period)
            {
                return;
            }
            m_HistDateToolStrip.Tag = period;
            m_HistDateToolStrip.Text = CurveDataManager.Instance.PeriodToHebrew(period);
            DateTime dt;
            // A parsable date inside the picker's range also moves the picker; its ValueChanged
            // handler then stores the reformatted date as the Tag and as Period.
            if (DateTimeParser.TryParseExact(period, out dt)
                && m_HistDateTimeToolStrip.DateTimePicker.Value != dt &&
                dt >= m_HistDateTimeToolStrip.DateTimePicker.MinDate &&
                dt <= m_HistDateTimeToolStrip.DateTimePicker.MaxDate)
            {
                m_HistDateTimeToolStrip.DateTimePicker.Value = dt;
            }
        }

        private string SelectedHistDateToolStrip()
        {
            // Defaults to the live curve until a period is chosen; CreateMathManager uses it for
            // new graphs.
            string sel = CurveDataManager.YieldCurveGraph;
            if (m_HistDateToolStrip.Tag != null)
            {
                sel = (string)m_HistDateToolStrip.Tag;
            }
            return sel;
        }

        #endregion HistDateTool

        private void m_DisplayTradePoints_CheckedChanged(object sender, EventArgs e)
        {
            DisplayTradePoints = m_DisplayTradePoints.Checked;
            // The icon shows the current state: one image when trade points are shown, another
            // when they are hidden.
            string sim = "AddDisplayYieldGraph.png";

            if (m_DisplayTradePoints.Checked)
            {
                sim = "DisplayYieldGraph.png";
            }
            m_DisplayTradePoints.Image = GetImage(sim);
        }

        private void m_DisplayPointsLabels_CheckedChanged(object sender, EventArgs e)
        {
            // The setter flags a redraw, so labels appear or vanish on the next tick.
            DisplayPointsLabels = m_DisplayPointsLabels.Checked;
        }

        private void m_ExcelExportToolStrip_Click(object sender, EventArgs e)
        {
            // Exports what the chart currently holds, with no recalculation.
            YieldCurveExcelExport exporter = new YieldCurveExcelExport(m_Chart);
            exporter.Export();
        }

        private void m_ShowLegendToolStrip_Click(object sender, EventArgs e)
        {
            // Toggles through the property so the legend icon is swapped as well.
            ShowLegend = !ShowLegend;
        }

        #region VolKindTool

        private void InitVolKindToolStrip()
        {
            Array VolKinds = Enum.GetValues(typeof(CurveVolumeKind));
            m_VolKindToolStrip.DropDownItems.Clear();
            VolKindToIndex.Clear();
            Color forecolor = m_VolKindToolStrip.ForeColor;
            // Unlike the yield kind menu, every volume kind, None included, gets an item.
            foreach (object kind in VolKinds)
            {
                string ttxt = Reflection.GetEnumValueDescription(kind);
                m_VolKindToolStrip.DropDownItems.Add(ttxt);
                int indx = m_VolKindToolStrip.DropDownItems.Count - 1;
                VolKindToIndex.Add((CurveVolumeKind)kind, indx);
                ToolStripItem mnu = m_VolKindToolStrip.DropDownItems[indx];
                mnu.Tag = kind;
                mnu.Text = ttxt;
                mnu.ForeColor = forecolor;
                mnu.DisplayStyle = m_VolKindToolStrip.DisplayStyle;
            }
            UpdateVolKindToolStrip();
        }

        private void UpdateVolKindToolStrip()
        {
            int idx;
            // A kind missing from the map rebuilds the menu and looks again; with every enum value
            // added, the second lookup finds it.
            if (!VolKindToIndex.TryGetValue(VolumeKind, out idx))
            {
                InitVolKindToolStrip();
                if (!VolKindToIndex.TryGetValue(VolumeKind, out idx))
                {
                    return;
                }
            }
            if (idx >= m_VolKindToolStrip.DropDownItems.Count)
                return;
            ToolStripItem mnu = m_VolKindToolStrip.DropDownItems[idx];
            m_VolKindToolStrip.ToolTipText = mnu.Text;
            m_VolKindToolStrip.Text = mnu.Text;
        }

        private void m_VolKindToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // The Tag holds the boxed enum set by InitVolKindToolStrip.
            VolumeKind = (CurveVolumeKind)e.ClickedItem.Tag;
            m_VolKindToolStrip.Text = e.ClickedItem.Text;
            m_VolKindToolStrip.ToolTipText = e.ClickedItem.Text;
        }

        private void m_DispIgnoreToolStrip_CheckedChanged(object sender, EventArgs e)
        {
            // Pushes the button state into the selected graph and picks the display or
            // crossed-display icon.
            UseMinimumDaysOnDisplay = m_DispIgnoreToolStrip.Checked;
            string sim = "Display.png";
            if (!m_DispIgnoreToolStrip.Checked)
            {
                sim = "NoDisplay.png";
            }
            m_DispIgnoreToolStrip.Image = GetImage(sim);
        }

        private void m_CalcIgnoreToolStrip_CheckedChanged(object sender, EventArgs e)
        {
            // Same for the calculation flag, with the calculator icons.
            UseMinimumDaysOnCalc = m_CalcIgnoreToolStrip.Checked;
            string sim = "Calculator.png";
            if (!m_CalcIgnoreToolStrip.Checked)
            {
                sim = "NoCalculator.png";
            }
            m_CalcIgnoreToolStrip.Image = GetImage(sim);
        }

        private void m_MinDaysToolStrip_TextChanged(object sender, EventArgs e)
        {
            // Non-numeric text, including an empty box, is replaced by "0"; e.g. "abc" becomes 0
            // days, while "007" becomes 7 and the setter rewrites the box as "7".
            string txt = m_MinDaysToolStrip.Text;
            int val = 0;
            if (!Int32.TryParse(txt, out val))
            {
                val = 0;
                m_MinDaysToolStrip.Text = val.ToString();
            }
            MinimumDays = val;
        }

        #endregion VolKindTool

        #endregion ToolStrips

        /// <summary>
        /// מחזיר את האייטם
        /// </summary>
        public override Item GetActiveItem()
        {
            // A clicked trade point's item wins over the base control's item.
            Item item = base.GetActiveItem();
            if (m_CurrentItem != null)
            {
                item = m_CurrentItem;
            }
            return item;
        }

        public override void OnClusterItemsChanged()
        {
            base.OnClusterItemsChanged();
            // Recalculation is only flagged; HandleGuiTimer runs it once UpdateSeconds have
            // passed.
            NeedCalculateCurv();
        }

        protected override void OnClusterChanged()
        {
            base.OnClusterChanged();
            // Changes made by SelectGraphAtIndex are skipped; only outside cluster changes reach
            // UpdateCurvMathList.
            if (m_InternalClusterChange)
                return;
            UpdateCurvMathList();
        }

        //בכל אינטרוול
        protected override void HandleGuiTimer(object sender, EventArgs e)
        {
            base.HandleGuiTimer(sender, e);
            // The first tick starts the countdown instead of calculating at once.
            if (m_LastUpdateTime == DateTime.MinValue)
            {
                m_LastUpdateTime = DateTime.Now;
            }
            // E.g. with UpdateSeconds 20 and the last calculation 12 seconds ago, a pending
            // recalculation waits, while a pending redraw still runs now.
            bool calcDue = ((DateTime.Now - m_LastUpdateTime).TotalSeconds >= UpdateSeconds);

            bool _NeedDrawCurv = false;
            bool _NeedCalculateCurv = false;
            // Flags are copied and cleared under the lock, then the work runs outside it, so a
            // flag set during the work stays for the next tick.
            using (TimedLock.Lock(this))
            {
                if (!(m_NeedCalculateCurv && calcDue) && !m_NeedDrawCurv)
                {
                    return;
                }
                _NeedDrawCurv = m_NeedDrawCurv;
                // A pending recalculation that is not yet due stays set.
                _NeedCalculateCurv = m_NeedCalculateCurv && calcDue;
                m_NeedDrawCurv = false;
                if (_NeedCalculateCurv)
                {
                    m_NeedCalculateCurv = false;
                }
            }
            if (_NeedCalculateCurv)
            {
                // CalculateCurves also flags a redraw, which a later tick performs even when this
                // tick draws too.
                CalculateCurves();
            }
            if (_NeedDrawCurv)
            {
                GetCurve();
            }
        }

        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);
            // The first activation creates the default graph if none were loaded.
            if (firstTime)
            {
                InternalInitialize();
            }
            // Every activation asks for a recalculation on a later tick.
            NeedCalculateCurv();
        }


        protected override void OnControlActivateDone()
        {
            base.OnControlActivateDone();
            UpdateTopToolbarsLocation();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateTopToolbarsLocation();
        }

        private void UpdateTopToolbarsLocation()
        {
            // Rearranges only when both toolbars are visible and docked at the top.
            if (!aceToolBar1.ToolBarVisible ||
                !aceToolBar2.ToolBarVisible)
            {
                return;
            }
            if (aceToolBar1.Edge != Edge.Top ||
                aceToolBar2.Edge != Edge.Top)
            {
                return;
            }
            // If either bar is narrower than it needs, they are stacked: bar 1 at the top and bar
            // 2 four pixels below it, e.g. a 25-pixel bar 1 puts bar 2 at y 29.
            if (aceToolBar1.Width < aceToolBar1.PreferredSize.Width ||
                aceToolBar2.Width < aceToolBar2.PreferredSize.Width)
            {
                aceToolBar1.Location = new Point(3, 0);
                aceToolBar2.Location = new Point(3, 4 + aceToolBar1.Height);
            }
            else if (aceToolBar1.PreferredSize.Width + aceToolBar2.PreferredSize.Width <= Width)
            {
                // Otherwise, when both preferred widths fit side by side (e.g. 400 + 450 within
                // 945), bar 2 moves right of bar 1 on one row, unless they already share a row.
                if (aceToolBar1.Location.Y != aceToolBar2.Location.Y)
                {
                    aceToolBar1.Location = new Point(3, 0);
                    aceToolBar2.Location = new Point(3 + aceToolBar1.Width, 0);
                }
            }
        }

        protected override void OnControlDockChanged(object data)
        {
            base.OnControlDockChanged(data);
            UpdateTopToolbarsLocation();
        }

        private void HandleToolBarVisibleChanged(object sender, EventArgs e)
        {
            UpdateTopToolbarsLocation();
        }

        //I need to recalculate the curves
        private void NeedCalculateCurv()
        {
            NeedCalculateCurv(true);
        }

        private void NeedCalculateCurv(bool b)
        {
            // Every caller goes through these helpers, so the flags are never written outside the
            // lock.
            using (TimedLock.Lock(this))
            {
                m_NeedCalculateCurv = b;
            }
        }

        //I need to redraw the curves
        private void NeedDrawCurv()
        {
            NeedDrawCurv(true);
        }

        private void NeedDrawCurv(bool b)
        {
            using (TimedLock.Lock(this))
            {
                m_NeedDrawCurv = b;
            }
        }

        /// <summary>
        /// Passes straight through to the base; HandleDragOver reads it to refuse drops on a locked
        /// control.
        /// </summary>
        public override bool Locked
        {
            get
            {
                return base.Locked;
            }
            set
            {
                base.Locked = value;
            }
        }

        protected override void HandleDragOver(object sender, DragEventArgs e)
        {
            if (Locked)
            {
                // A locked control shows no drop effect and skips the base handling.
                e.Effect = DragDropEffects.None;
                return;
            }
            base.HandleDragOver(sender, e);
            // Remembered so UpdateCurvMathList can see the effect chosen during the drag.
            m_LastDropDownEffect = e.Effect;
        }

        protected override void HandleDragDrop(object sender, DragEventArgs e)
        {
            // Set only for the duration of the base drop handling.
            m_OnDragDrop = true;
            m_LastDropDownEffect = e.Effect;
            base.HandleDragDrop(sender, e);
            m_OnDragDrop = false;
        }

        protected override bool InternalLoadFromElement()
        {
            // Returns false without loading while the control is inactive.
            if (!ActiveStatus)
            {
                return false;
            }
            if (!base.InternalLoadFromElement())
            {
                return false;
            }
            // After the base restores the saved properties, the graphs are wired up and the NS
            // menu is rebuilt, which ticks the saved LayoutNssGroups.
            PrepareMathManagerList();

            HandleNssChanged();
            return true;
        }

        private void InternalInitialize()
        {
            // Only an empty list gets the default group; a missing group leaves the control empty
            // and skips the preparation below.
            if (m_MathManagerList.Count == 0)
            {
                long gcode = m_DefaultGroupCode;
                CurveGroupCluster info = CurveDataManager.Instance.GetGroupInfo(gcode);
                if (info == null)
                {
                    return;
                }
                GroupCurveMath _groupCurveMath = CreateMathManager(info.Code, info.ClusterString, info.Caption);
                m_MathManagerList.Add(_groupCurveMath);
                SetMathManagerColors(_groupCurveMath.MathId);
                _groupCurveMath.DataChanged += new EventHandler(OnCurveMathManagerDataChanged);
                CalculateCurves();
                // The new graph is the only entry, so it is selected.
                m_SelectedgraphIndex = 0;
            }
            PrepareMathManagerList();
            HandleNssChanged();
        }

        private void PrepareMathManagerList()
        {
            // Applies the saved or stored index first; SelectGraphAtIndex clamps out-of-range
            // values to 0.
            SelectGraphAtIndex(m_SelectedgraphIndex);
            // Without a connection the graphs are not wired here, though the selection above is
            // already applied.
            if (CoreClient.GetConnectionStatus() != ConnectionStatus.Connected)
            {
                return;
            }
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                GroupCurveMath _groupCurveMath = m_MathManagerList[i];
                // Entries without TradeMath are dropped; i-- keeps the loop from skipping the
                // entry that moves into the freed slot.
                if (_groupCurveMath == null || _groupCurveMath.TradeMath == null)
                {
                    m_MathManagerList.RemoveAt(i);
                    i--;
                    continue;
                }
                // Graphs without a core client get this control's and then bind their cluster.
                if (_groupCurveMath.TradeMath.CoreClient == null)
                {
                    _groupCurveMath.TradeMath.CoreClient = CoreClient;
                    _groupCurveMath.TradeMath.SetCluster();
                }
                // Removing before adding keeps a single subscription when this method runs more
                // than once.
                _groupCurveMath.DataChanged -= new EventHandler(OnCurveMathManagerDataChanged);
                _groupCurveMath.DataChanged += new EventHandler(OnCurveMathManagerDataChanged);
            }
            // Redraws and recalculates on later ticks, after the name list reflects the cleaned
            // list.
            UpdateGraphNameList();
            NeedCalculateCurv();
            NeedDrawCurv();
        }

        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
            // Control colours and font come from the skin's default draw style.
            DrawStyle ds = GetDrawStyle();
            BackColor = ds.BackColor;
            ForeColor = ds.ForeColor;
            Font = ds.Font;

            // UpdateSkin needs the BackColor, ForeColor and Font set just above.
            UpdateSkin();
            UpdateTopToolbarsLocation();
        }

        private void UpdateSkin()
        {
            m_Chart.BackColor = this.BackColor;
            m_Chart.ForeColor = this.ForeColor;
            DrawStyle dsTitle = GetDrawStyle("AxisTitle");
            DrawStyle ds1 = GetDrawStyle("Area");
            DrawStyle ds2 = GetDrawStyle("GridLines");
            DrawStyle ds3 = GetDrawStyle("Legend");
            DrawStyle dsSep = GetDrawStyle("SepTool");
            // Axis lines and labels use the control colours, titles the AxisTitle style, grid
            // lines the GridLines style as dotted lines, and the area background the Area style.
            for (int i = 0; i < m_Chart.ChartAreas.Count; i++)
            {
                ChartArea cArea = m_Chart.ChartAreas[i];

                cArea.AxisX.LineColor = ForeColor;
                cArea.AxisX.LabelStyle.Font = Font;
                cArea.AxisX.LabelStyle.ForeColor = ForeColor;
                cArea.AxisY.LabelStyle.Font = Font;
                cArea.AxisY.LabelStyle.ForeColor = ForeColor;
                cArea.AxisY.LineColor = ForeColor;
                cArea.AxisX.TitleForeColor = dsTitle.ForeColor;
                cArea.AxisX.TitleFont = dsTitle.Font;
                cArea.AxisY.TitleForeColor = dsTitle.ForeColor;
                cArea.AxisY.TitleFont = dsTitle.Font;

                cArea.AxisX.MajorGrid.LineColor = ds2.ForeColor;
                cArea.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
                cArea.AxisY.MajorGrid.LineColor = ds2.ForeColor;
                cArea.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
                cArea.BackColor = ds1.BackColor;
            }
            m_Chart.Legends[0].BackColor = ds3.BackColor;
            m_Chart.Legends[0].ForeColor = ds3.ForeColor;
            m_Chart.Legends[0].Font = ds3.Font;
            ToolStripSeparatorList.ForEach(x => x.BackColor = dsSep.BackColor);

            ToolStripSeparatorList.ForEach(x => x.ForeColor = dsSep.ForeColor);
            // Palette entry i takes the back colour of draw style graph{i+1}, e.g. entry 0 from
            // graph1; the palette is static, so this changes it for every instance.
            for (int i = 0; i < m_GraphColors.Count; i++)
            {
                string g_ds = String.Format("graph{0}", i + 1);
                DrawStyle ds = GetDrawStyle(g_ds);
                m_GraphColors[i] = ds.BackColor;
            }
            // Colour assignments are dropped and the chart background is marked used, so the next
            // draw recolours every series and, when repeats are off, never picks the background.
            m_ColorCounter = 0;
            m_ExistColors.Clear();
            m_SeriesToColor.Clear();
            m_ExistColors.Add(m_Chart.BackColor);
            NeedDrawCurv();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The singleton's handler must be removed explicitly; otherwise it keeps calling
                // into a disposed control.
                AceCurveMathManager.Instance.DataChanged -=
                    new EventHandler(AceCurveMathManagerDataChanged);
                if (m_MathManagerList != null)
                {
                    for (int i = 0; i < m_MathManagerList.Count; i++)
                    {
                        // Each graph releases its cluster registration.
                        m_MathManagerList[i].UnRegisterCluster();
                    }
                }
                ParamTreeHelper.Instance.UnRegisterUser(this);
            }
            base.Dispose(disposing);
        }

        private TradeCurveMath GetDefaultTradeCurvMath(long gcode, string clusterString)
        {
            // The trade curve is bound to this control's core client from the start.
            TradeCurveMath tradeMath = new Lanralin.Core.Curve.TradeCurveMath(
                gcode,
                clusterString,
                CoreClient);
            return tradeMath;
        }

        private HistCurveMath GetDefaultHistCurvMath(long gcode, CurveYieldKind yield, string period)
        {
            HistCurveMath histMath = new Lanralin.Core.Curve.HistCurveMath(
                gcode,
                yield,
                period);
            return histMath;
        }

        /// <summary>
        /// יוצר מנהל מתמטיקה
        /// </summary>
        /// <returns>המנהל</returns>
        private GroupCurveMath CreateMathManager(long gcode, string clusterString, string caption)
        {
            // Builds the historical and trade parts from the group code; the caption is kept only
            // when one is given.
            GroupCurveMath groupMath = new GroupCurveMath(gcode);
            if (!string.IsNullOrEmpty(caption))
            {
                groupMath.Caption = caption;
            }
            // A new graph starts from the toolbar's chosen yield kind and period and, through the
            // properties, from the selected graph's trade settings, or their defaults when nothing
            // is selected.
            groupMath.YieldKind = SelectedYieldKindToolStrip();
            groupMath.Period = SelectedHistDateToolStrip();

            groupMath.HistMath = GetDefaultHistCurvMath(groupMath.GroupCode, groupMath.YieldKind, groupMath.Period);

            TradeCurveMath tradeMath = GetDefaultTradeCurvMath(groupMath.GroupCode, clusterString);
            // Calculation stays suspended while the settings are copied and is re-enabled before
            // returning.
            tradeMath.SuspendCalculation = true;

            tradeMath.UseMinExpDaysCalc = UseMinimumDaysOnCalc;
            tradeMath.UseMinExpDaysDisplay = UseMinimumDaysOnDisplay;

            tradeMath.VolField = AceCurveMathManager.Instance.VolumeKindToField(VolumeKind);
            tradeMath.MinimumExpDays = MinimumDays;

            tradeMath.DisplayTradePoints = DisplayTradePoints;
            tradeMath.DisplayPointsLabels = DisplayPointsLabels;
            groupMath.TradeMath = tradeMath;

            // Code 0 gets a caption suffixed with its MathId, so several such graphs can be told
            // apart.
            if (gcode == 0)//"default user curve"
            {
                groupMath.Caption = groupMath.Caption + " פרטי " + groupMath.MathId.ToString();
            }
            tradeMath.SuspendCalculation = false;
            return groupMath;
        }

        //מחזיר מנהל מתמטיקה כתלות בגרופ קוד
        private GroupCurveMath GetGroupManager(long gcode)
        {
            // First graph with this group code, or null.
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                if (m_MathManagerList[i].GroupCode == gcode)
                {
                    return m_MathManagerList[i];
                }
            }
            return null;
        }
        //בודק אם הגרף הוא לפרמטרים מוגדרי מעבדה
        private bool IsSysCurveMath(GroupCurveMath cmm)
        {
            if (cmm == null)
            {
                return false;
            }
            CurveGroup group = CurveDataManager.Instance.GetCurveGroup(cmm.GroupCode);
            // Groups with fixed historical periods count as system curves, and UpdateCurvMathList
            // won't rebind them to another cluster.
            return (group != null && group.FixedPeriodList.Count > 0);
        }

        private int GetClusterIndex(ClientCluster cluster)
        {
            if (cluster == null)
            {
                return -1;
            }
            // First graph whose trade cluster equals the given one, or -1.
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                GroupCurveMath groupMath = m_MathManagerList[i];
                if (groupMath.TradeMath != null &&
                    EqualClusters(cluster, groupMath.TradeMath.Cluster))
                {
                    return i;
                }
            }
            return -1;
        }

        private string GetClusterItemsQuery(ClientCluster cluster)
        {
            if (cluster == null)
            {
                return null;
            }
            // The short string stands for the cluster's query in every comparison and in new
            // graphs.
            return cluster.ToShortString();
        }

        private bool EqualClusters(ClientCluster cluster1, ClientCluster cluster2)
        {
            if (cluster1 == null || cluster2 == null)
            {
                return false;
            }
            // Clusters compare equal when their short strings match ignoring case; a null cluster
            // or string never matches.
            string items1 = GetClusterItemsQuery(cluster1);
            string items2 = GetClusterItemsQuery(cluster2);
            if (items1 == null || items2 == null)
            {
                return false;
            }
            return (string.Compare(items1, items2, true) == 0);
        }

        private void ReplaceAllCurvMath(ClientCluster cluster)
        {
            if (cluster == null)
            {
                return;
            }
            // An empty query keeps the graphs and only reselects the first.
            string items = GetClusterItemsQuery(cluster);
            if (string.IsNullOrEmpty(items))
            {
                SelectedgraphIndex = 0;
                return;
            }

            // The new graph is built before the old ones are released; its group code comes from
            // the query string.
            long gcode = CurveDataManager.Instance.ClusterStringToGroupCode(items);
            GroupCurveMath _groupCurveMath = CreateMathManager(gcode, items, string.Empty);
            _groupCurveMath.DataChanged += new EventHandler(OnCurveMathManagerDataChanged);
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                GroupCurveMath OldSelectedMath = m_MathManagerList[i];
                OldSelectedMath.DataChanged -= new EventHandler(OnCurveMathManagerDataChanged);
                OldSelectedMath.UnRegisterCluster();
            }
            // The list and both colour maps are cleared; the new graph gets its colours lazily
            // when GetDefaultSeries draws it.
            m_MathManagerList.Clear();
            m_SeriesToColor.Clear();
            m_ExistColors.Clear();
            m_MathManagerList.Add(_groupCurveMath);
            int idx = m_MathManagerList.Count - 1;
            UpdateGraphNameList();
            if (idx < 0)
            {
                idx = 0;
            }
            SelectGraphAtIndex(idx);
            CalculateCurves();
        }

        //מתבצע אחרי שינוי אובייקטים בעקום
        private void UpdateCurvMathList()
        {
            // Skips changes made by SelectGraphAtIndex and a missing cluster.
            if (m_InternalClusterChange || Cluster == null)
            {
                return;
            }
            ClientCluster cluster = Cluster;

            // The Scroll flag in the last drag effect asks for all graphs to be replaced by this
            // cluster; the effect is cleared so it acts once.
            bool ctrl = ((m_LastDropDownEffect & DragDropEffects.Scroll) != 0);
            m_LastDropDownEffect = DragDropEffects.None;

            if (ctrl)
            {
                ReplaceAllCurvMath(cluster);
                return;
            }

            string items = GetClusterItemsQuery(cluster);
            // An empty query keeps the graphs and only reselects the first.
            if (string.IsNullOrEmpty(items))
            {
                SelectedgraphIndex = 0;
                return;
            }

            int idx = -1;
            // During a drop, a cluster already shown just selects its graph; otherwise a new graph
            // is appended.
            if (m_OnDragDrop)
            {
                int i = GetClusterIndex(cluster);
                if (i != -1)
                {
                    SelectedgraphIndex = i;
                    return;
                }
                long gcode = CurveDataManager.Instance.ClusterStringToGroupCode(items);
                GroupCurveMath _groupCurveMath = CreateMathManager(gcode, items, string.Empty);
                _groupCurveMath.DataChanged += new EventHandler(OnCurveMathManagerDataChanged);
                m_MathManagerList.Add(_groupCurveMath);
                idx = m_MathManagerList.Count - 1;
            }
            else if (SelectedgraphIndex >= 0 && SelectedgraphIndex < m_MathManagerList.Count)
            {
                // Outside a drop, the selected graph is rebound to the new cluster unless it is a
                // system curve.
                GroupCurveMath SelectedMath = m_MathManagerList[SelectedgraphIndex];
                if (IsSysCurveMath(SelectedMath))
                {
                    return;
                }
                SelectedMath.TradeMath.SetCluster(items);
                idx = SelectedgraphIndex;
            }
            // When neither branch applied, idx stays -1 and the first graph is selected.
            UpdateGraphNameList();
            if (idx < 0)
            {
                idx = 0;
            }
            SelectGraphAtIndex(idx);
            CalculateCurves();
        }

        private void CalculateCurves()
        {
            // Calculation is skipped while inactive or disposed, and the countdown is then not
            // restarted.
            if (!ActiveStatus || IsDisposed)
            {
                return;
            }
            // Restarts the UpdateSeconds countdown used by HandleGuiTimer.
            m_LastUpdateTime = DateTime.Now;
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                TradeCurveMath tradeMath = m_MathManagerList[i].TradeMath;
                if (tradeMath != null)
                {
                    // Clears any suspension left from construction before calculating each trade
                    // curve.
                    tradeMath.SuspendCalculation = false;
                    tradeMath.CalculateCurv();
                }
            }
            NeedDrawCurv();
        }

        private void OnCurveMathManagerDataChanged(object sender, EventArgs e)
        {
            // Data changes only flag a redraw; the timer draws.
            NeedDrawCurv();

        }

        protected override bool OnConnectToCore()
        {
            bool ret = base.OnConnectToCore();
            // Connecting rebinds every graph's cluster.
            InvokeRegetManagerCluster();
            return ret;
        }

        private void AceCurveMathManagerDataChanged(object sender, EventArgs e)
        {
            InvokeRegetManagerCluster();
        }

        private void InvokeRegetManagerCluster()
        {
            // Nothing is done before the window handle exists.
            if (!Created)
            {
                return;
            }
            XMziBar bar = MziGui.Application.AceBar;
            if (bar == null)
            {
                return;
            }
            // Calls from other threads are queued onto the application bar's UI thread; the
            // delegate is created once and reused.
            if (bar.InvokeRequired)
            {
                if (m_RegetManagerClusterDelegate == null)
                {
                    m_RegetManagerClusterDelegate = new RegetManagerClusterDelegate(RegetManagerCluster);
                }
                bar.BeginInvoke(m_RegetManagerClusterDelegate);
            }
            else
            {
                RegetManagerCluster();
            }
        }

        private void RegetManagerCluster()
        {
            // Without a connection nothing is rebound or flagged.
            if (CoreClient.GetConnectionStatus() != ConnectionStatus.Connected)
            {
                return;
            }
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                GroupCurveMath manager = m_MathManagerList[i];
                if (manager.TradeMath != null)
                {
                    // Each trade curve rebinds its own cluster, then a recalculation and a redraw
                    // are flagged.
                    manager.TradeMath.SetCluster();
                }
            }
            NeedCalculateCurv();
            NeedDrawCurv();
        }

        private Color GetRandomColor()
        {
            // Four random bytes become alpha, red, green and blue, so random colours can also be
            // partly transparent.
            byte[] buffer = new byte[4];
            m_RandomColor.NextBytes(buffer);
            return Color.FromArgb(buffer[0], buffer[1], buffer[2], buffer[3]);
        }

        private Color SeriesToColor(string id)
        {
            Color c;
            // Color.Empty means no colour has been assigned to this series name.
            if (m_SeriesToColor.TryGetValue(id, out c))
            {
                return c;
            }
            return Color.Empty;
        }

        /// <summary>
        /// Takes two successive colours from GetSeriesNextColor: the first for the curve series,
        /// the second for its trade-point series.
        /// </summary>
        private void SetMathManagerColors(string id)
        {
            //סדרה ראשונה - סדרת עקום: תשואה
            SetMathManagerColors(id, this.GetSeriesNextColor(), this.GetSeriesNextColor());
        }

        /// <summary>
        /// Overwrites any existing entries for id and for id plus an underscore, and marks both
        /// colours as used.
        /// </summary>
        private void SetMathManagerColors(string id, Color c1, Color c2)
        {
            //סדרה ראשונה - סדרת עקום: תשואה
            if (!m_SeriesToColor.ContainsKey(id))
            {
                m_SeriesToColor.Add(id, c1);
            }
            else
            {
                m_SeriesToColor[id] = c1;
            }

            if (!m_ExistColors.Contains(c1))
            {
                m_ExistColors.Add(c1);
            }

            //-סדרה שנייה - סדרת נקודות: שערי מסחר                    
            string series_id = id + "_";
            if (!m_SeriesToColor.ContainsKey(series_id))
            {
                m_SeriesToColor.Add(series_id, c2);
            }
            else
            {
                m_SeriesToColor[series_id] = c2;
            }

            if (!m_ExistColors.Contains(c2))
            {
                m_ExistColors.Add(c2);
            }
        }

        /// <summary>
        /// Removes both entries and frees their colours in m_ExistColors.
        /// </summary>
        private void DeleteMathManagerColors(string id)
        {
            Color c;
            if (m_SeriesToColor.TryGetValue(id, out c))
            {
                m_SeriesToColor.Remove(id);
                if (m_ExistColors.Contains(c))
                {
                    m_ExistColors.Remove(c);
                }
            }
            string series_id = id + "_";
            if (m_SeriesToColor.TryGetValue(series_id, out c))
            {
                m_SeriesToColor.Remove(series_id);
                if (m_ExistColors.Contains(c))
                {
                    m_ExistColors.Remove(c);
                }
            }
        }
        private Color GetSeriesNextColor()
        {
            // Round-robin pick, e.g. with ten palette colours and m_ColorCounter 12 the index is
            // 2; the counter advances on every call.
            int colorIndex = m_ColorCounter % m_GraphColors.Count;
            m_ColorCounter++;
            Color c = m_GraphColors[colorIndex];
            // When repeats are off, the first palette colour not in use wins; if all are in use,
            // random colours are drawn until an unused one appears.
            if (!AllowRepeatGraphColor)
            {
                for (int i = 0; i < m_GraphColors.Count; i++)
                {
                    if (!m_ExistColors.Contains(m_GraphColors[i]))
                    {
                        c = m_GraphColors[i];
                        break;
                    }
                }
                if (c == Color.Empty)
                {
                    c = GetRandomColor();

                }
                while (m_ExistColors.Contains(c))
                {
                    c = GetRandomColor();

                }
            }
            // The returned colour is recorded as used.
            if (!m_ExistColors.Contains(c))
            {
                m_ExistColors.Add(c);
            }
            return c;
        }

        /// <summary>
        /// loop all curve math graph and find the minimum x and maximum one
        /// </summary>
        /// <returns>if true graph is good</returns>
        private bool GetGraphMinMaxValues(out double min, out double max)
        {
            // Smallest FirstValue and largest LastValue over all graphs; with no graphs both stay
            // NaN and the result is false.
            min = max = double.NaN;

            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                if (double.IsNaN(min))
                {
                    min = m_MathManagerList[i].FirstValue;
                    max = m_MathManagerList[i].LastValue;
                }
                else
                {
                    if (m_MathManagerList[i].FirstValue < min)
                    {
                        min = m_MathManagerList[i].FirstValue;
                    }
                    if (m_MathManagerList[i].LastValue > max)
                    {
                        max = m_MathManagerList[i].LastValue;
                    }
                }
            }

            return (!double.IsNaN(min) && !double.IsNaN(max));
        }

        private void UpdateGraphNameListColor()
        {
            Color colGraph = Color.Empty;
            for (int i = 0; i < m_GraphNameListToolStrip.DropDownItems.Count; i++)
            {
                // Each name item takes its graph's curve colour, or the fore colour if none is
                // assigned.
                string Id = (m_GraphNameListToolStrip.DropDownItems[i].Tag as GroupCurveMath).MathId;
                colGraph = SeriesToColor(Id);
                if (colGraph == Color.Empty)
                {
                    colGraph = this.ForeColor;
                }
                m_GraphNameListToolStrip.DropDownItems[i].ForeColor = colGraph;                          
            }

            // The formula label follows the selected graph's colour.
            GroupCurveMath SelectedMath = SelectedMathManager;

            if (SelectedMath != null)
                colGraph = SeriesToColor(SelectedMath.MathId);

            if (colGraph == Color.Empty)
                colGraph = this.ForeColor;

            m_FormulaToolStrip.ForeColor = colGraph;
        }

        private Series GetDefaultSeries(string name, SeriesChartType stype)
        {
            // Line series with small circle markers; GetCurve adjusts trade series afterwards.
            Series series = new Series
            {
                Name = name,
                ChartType = stype,
                MarkerStyle = MarkerStyle.Circle,
                MarkerSize = 2,
                BorderWidth = 2
            };
            // A series without a stored colour gets the next palette colour, remembered under the
            // series name for later draws.
            Color sColor = this.SeriesToColor(name);
            if (sColor == Color.Empty)
            {
                sColor = this.GetSeriesNextColor();
                if (m_SeriesToColor.ContainsKey(name))
                {
                    m_SeriesToColor[name] = sColor;
                }
                else
                {
                    m_SeriesToColor.Add(name, sColor);
                }
            }
            series.Color = sColor;
            if (!m_ExistColors.Contains(sColor))
            {
                m_ExistColors.Add(sColor);
            }
            return series;
        }

        private void PrepareChartDisplay(double minX, double maxX, double minY, double maxY)
        {
            // The X axis is split into 10 intervals, e.g. limits 0 to 20 give an interval of 2;
            // the Y axis uses 5.
            int top = 10;
            FieldGraphHelper.GraphLimit xLimit = FieldGraphHelper.GetGraphLimits(minX, maxX, top);
            m_Chart.ChartAreas["Default"].AxisX.Interval = (xLimit.MaxValue - xLimit.MinValue) / top;
            m_Chart.ChartAreas["Default"].AxisX.Minimum = xLimit.MinValue;
            m_Chart.ChartAreas["Default"].AxisX.Maximum = xLimit.MaxValue;

            top = 5;
            FieldGraphHelper.GraphLimit yLimit = FieldGraphHelper.GetGraphLimits(minY, maxY, top);
            m_Chart.ChartAreas["Default"].AxisY.Interval = (yLimit.MaxValue - yLimit.MinValue) / top;
            m_Chart.ChartAreas["Default"].AxisY.Minimum = yLimit.MinValue;
            m_Chart.ChartAreas["Default"].AxisY.Maximum = yLimit.MaxValue;
            // The legend layout follows the new series count.
            SetLegendArrange();
        }
        //יוצר את העקום ומשרטט
        private void GetCurve()
        {
            // Drawing is skipped while inactive or disposed.
            if (!ActiveStatus || IsDisposed)
            {
                return;
            }
            
            // Series are rebuilt from scratch on each draw.
            m_Chart.Series.Clear();
            for (int i = 0; i < m_MathManagerList.Count; i++)
            {
                // Points are computed for every graph before any series is built.
                m_MathManagerList[i].CalculatePoints();
            }
            if (SelectedMath != null)
            {
                m_FormulaToolStrip.Text = SelectedMath.GetCurveString();
            }
            DrawStyle ptDS = GetDrawStyle("PointLabel");
            // NaN limits mean no point seen yet; GetSeriesLimits widens them series by series.
            FieldGraphHelper.GraphLimit xLimit = new FieldGraphHelper.GraphLimit(double.NaN, double.NaN);
            FieldGraphHelper.GraphLimit yLimit = new FieldGraphHelper.GraphLimit(double.NaN, double.NaN);
            for (int gidx = 0; gidx < m_MathManagerList.Count; gidx++)
            {
                GroupCurveMath manager = m_MathManagerList[gidx];
                for (int i = 0; i < manager.CurvePoints.Count; i++)
                {
                    CurvePointList points = manager.CurvePoints[i];
                    Series graph = GetDefaultSeries(points.Id, SeriesChartType.FastLine);
                    graph.LegendText = points.Caption;
                    // An underscore in the id marks a trade-point series.
                    if (points.Id.Contains("_"))
                    {
                        graph.Tag = manager.YieldKind;
                        graph.MarkerSize = 8;
                        graph.BorderWidth = 2;
                        // Unless trade points use their own colour, they take the colour of the
                        // curve series named by the id without underscores, hide from the legend
                        // and draw as points only.
                        if (!m_TradePointWithDiffColor)
                        {
                            string series_id = points.Id;
                            series_id = series_id.Replace("_", "");
                            graph.Color = SeriesToColor(series_id);
                            graph.IsVisibleInLegend = false;
                            graph.ChartType = SeriesChartType.Point;
                        }
                    }
                    for (int j = 0; j < points.Count; j++)
                    {
                        CurvePoint point = points[j];
                        TradeCurvePoint tPoint = point as TradeCurvePoint;
                        // Points with an item name become TradeDataPoint, which lets clicks and
                        // tooltips recover the item.
                        if (tPoint != null && tPoint.ItemName != null)
                        {
                            TradeDataPoint p = new TradeDataPoint(tPoint.XValue, tPoint.YValue);
                            p.TradePoint = tPoint;
                            // Labels repeat the tooltip contents on one line, styled by the
                            // PointLabel draw style.
                            if (manager.TradeMath.DisplayPointsLabels)
                            {
                                p.LabelBackColor = ptDS.BackColor;
                                p.LabelForeColor = ptDS.ForeColor;
                                p.LabelBorderColor = ptDS.ForeColor;
                                p.Font = ptDS.Font;
                                string strYield = string.Format("{0:0.00} תשואה", p.TradePoint.YValue);
                                string strDuration = string.Format("{0:0.00} מחמ", p.TradePoint.XValue);
                                p.Label = string.Format("{0}: {1}, {2}",
                                    p.TradePoint.ItemName,
                                    strYield,
                                    strDuration);
                            }
                            graph.Points.Add(p);
                        }
                        else
                        {
                            graph.Points.AddXY(point.XValue, point.YValue);
                        }

                    }
                    GetSeriesLimits(graph, ref xLimit, ref yLimit);
                    m_Chart.Series.Add(graph);
                }
            }
            // NS curves are sampled over the X range found so far, so they span the plotted
            // curves.
            List<Series> nssGraphList = GetNssSerieses(xLimit);

            for (int i = 0; i < nssGraphList.Count; i++)
            {
                Series graph = nssGraphList[i];
                GetSeriesLimits(graph, ref xLimit, ref yLimit);
                m_Chart.Series.Add(graph);
            }
            // Minimum values are floored before axis setup, e.g. an X minimum of 0.37 starts the
            // axis at 0.
            PrepareChartDisplay(Math.Floor(xLimit.MinValue), xLimit.MaxValue, Math.Floor(yLimit.MinValue), yLimit.MaxValue);
            UpdateGraphNameListColor();
        }

        private void GetSeriesLimits(Series series, ref FieldGraphHelper.GraphLimit Xlimit, ref FieldGraphHelper.GraphLimit Ylimit)
        {
            // Only the first Y value of each point counts.
            for (int i = 0; i < series.Points.Count; i++)
            {
                DataPoint point = series.Points[i];
                if (double.IsNaN(Ylimit.MinValue) || Ylimit.MinValue > point.YValues[0])
                {
                    Ylimit.MinValue = point.YValues[0];
                }
                if (double.IsNaN(Ylimit.MaxValue) || Ylimit.MaxValue < point.YValues[0])
                {
                    Ylimit.MaxValue = point.YValues[0];
                }
                if (double.IsNaN(Xlimit.MinValue) || Xlimit.MinValue > point.XValue)
                {
                    Xlimit.MinValue = point.XValue;
                }
                if (double.IsNaN(Xlimit.MaxValue) || Xlimit.MaxValue < point.XValue)
                {
                    Xlimit.MaxValue = point.XValue;
                }
            }
        }

        public override object Clone()
        {
            YieldCurveControl ctrl = base.Clone() as YieldCurveControl;
            // The clone gets a cloned graph collection and copies of the display settings, and a
            // recalculation is flagged for it.
            ctrl.MathManagerList = this.MathManagerList.Clone() as CurveMathCollection;
            ctrl.SelectedgraphIndex = this.SelectedgraphIndex;
            ctrl.TradePointWithDiffColor = this.TradePointWithDiffColor;
            ctrl.UpdateSeconds = this.UpdateSeconds;
            ctrl.AllowRepeatGraphColor = this.AllowRepeatGraphColor;
            ctrl.LayoutNssGroups = this.LayoutNssGroups;
            ctrl.NeedCalculateCurv();
            return ctrl;
        }
        #region NelsonSigel

        /// <summary>
        /// loops all nss checked groups and return a list of new series
        /// </summary>
        private List<Series> GetNssSerieses(FieldGraphHelper.GraphLimit limit)
        {
            // With no curve data the range starts at 0; a missing, zero or non-positive span gets
            // 20 units, e.g. min 3 and max NaN become 3 to 23.
            if (double.IsNaN(limit.MinValue))
            {
                limit.MinValue = 0;
            }
            if (double.IsNaN(limit.MaxValue) || limit.MaxValue == 0 || limit.MaxValue <= limit.MinValue)
            {
                limit.MaxValue = limit.MinValue + 20;
            }

            List<Series> ret = new List<Series>();
            for (int i = 0; i < m_NssHierarchyToolStrip.DropDownItems.Count; i++)
            {
                ToolStripMenuItem mnu = m_NssHierarchyToolStrip.DropDownItems[i] as ToolStripMenuItem;
                // Only ticked items with a string Tag that names an existing group with parameters
                // produce a series.
                if (mnu != null && mnu.Checked && mnu.Tag != null && mnu.Tag is string)
                {
                    string group = (string)mnu.Tag;
                    ParamTreeHelper.NssGroup nssGroup = ParamTreeHelper.Instance.GetNssGroup(group);
                    if (nssGroup != null)
                    {
                        NSParms nssp = nssGroup.Parms;
                        if (nssp != null)
                        {
                            // Series are named by group name and shown in the legend with an "ns "
                            // prefix.
                            ret.Add(GetNssGroupPoint(nssGroup.Name, "ns " + nssGroup.Caption, nssp, limit));
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// create a new series that display the nss result (list of points)
        /// </summary>
        /// <param name="group">nss group</param>
        /// <param name="cap">nss group caption</param>
        /// <returns>new series</returns>
        private Series GetNssGroupPoint(string group, string cap, NSParms nssp,
            FieldGraphHelper.GraphLimit limit)
        {
            Set<double> removeDuplicate = new Set<double>();

            Series graph = GetDefaultSeries(group, SeriesChartType.FastLine);
            graph.LegendText = cap;
            // Sampling step along X; e.g. 0 to 20 gives about two hundred points, the last one
            // step past the maximum.
            double diff = 0.1;

            for (double i = limit.MinValue; i <= limit.MaxValue + diff; i += diff)
            {
                if (i >= limit.MinValue && (!removeDuplicate.Contains(i)))//avoid duplicate points
                {
                    removeDuplicate.Add(i);
                }
                // zcDiscount gives one value per X; NaN or 0 values are skipped.
                double val = nssp.zcDiscount(i);
                if (double.IsNaN(val) || val == 0)
                {
                    continue;
                }
                else if (i != 0)
                {
                    // For X other than 0 the value becomes a percentage through its X-th root,
                    // e.g. 1.21 at X 2 gives (1.1 − 1) × 100 = 10. At X 0 the raw value is
                    // plotted.
                    val = (Math.Pow(val, 1 / i) - 1) * 100;
                }
                graph.Points.AddXY(i, val);
            }
            return graph;
        }

        /// <summary>
        /// If the nss params was calculated again then redisplay the graph
        /// </summary>
        public void RefreshParamsTree(bool totalrefresh)
        {
            // Routed through the UI-thread check whatever totalrefresh is.
            InvokeHandleNssCalcChanged();
        }

        private void InvokeHandleNssCalcChanged()
        {
            // Off the UI thread the rebuild is queued on the application bar; otherwise it runs at
            // once.
            XMziBar bar = AceBase.Application.AceBar;
            if (bar != null && bar.InvokeRequired)
            {
                if (m_InvokeHandleNssCalcChanged == null)
                {
                    m_InvokeHandleNssCalcChanged = new VoidDelegateVoid(HandleNssChanged);
                }
                bar.BeginInvoke(m_InvokeHandleNssCalcChanged);
            }
            else
            {
                HandleNssChanged();
            }
        }

        /// <summary>
        /// Earlier position and tick of a menu item; HandleNssChanged reads only the tick.
        /// </summary>
        private struct NssGroupItem
        {
            public int Index;
            public bool Checked;
            public NssGroupItem(int idx, bool chk)
            {
                Index = idx;
                Checked = chk;
            }
        }

        /// <summary>
        /// recreate the menu item using the new list
        /// but prevent losing selected objects
        /// </summary>
        private void HandleNssChanged()
        {
            // A disposed control has no menu to rebuild.
            if (IsDisposed)
            {
                return;
            }
            // Ticks are remembered by group name before the menu is cleared, so a rebuild keeps
            // them.
            Dictionary<string, NssGroupItem> objs = new Dictionary<string, NssGroupItem>();
            for (int i = 0; i < m_NssHierarchyToolStrip.DropDownItems.Count; i++)
            {
                ToolStripMenuItem mnu = m_NssHierarchyToolStrip.DropDownItems[i] as ToolStripMenuItem;
                if (mnu != null && mnu.Tag != null && mnu.Tag is string)
                {
                    objs.Add((string)mnu.Tag, new NssGroupItem(i, mnu.Checked));
                }
            }

            m_NssHierarchyToolStrip.DropDownItems.Clear();
            int c = ParamTreeHelper.Instance.NssGroupsCount;
            for (int i = 0; i < c; i++)
            {
                ParamTreeHelper.NssGroup nssGroup = ParamTreeHelper.Instance.GetNssGroup(i);
                if (nssGroup != null)
                {
                    // The caption prefix is applied to a new NssGroup built from the one
                    // GetNssGroup returned, not to that returned object.
                    nssGroup = new ParamTreeHelper.NssGroup(nssGroup);
                    nssGroup.Caption = "ns " + nssGroup.Caption;
                    ToolStripMenuItem mnuItem = new ToolStripMenuItem(nssGroup.Caption);
                    mnuItem.Tag = nssGroup.Name;
                    mnuItem.BackColor = m_NssHierarchyToolStrip.BackColor;
                    mnuItem.ForeColor = m_NssHierarchyToolStrip.ForeColor;
                    mnuItem.Font = m_NssHierarchyToolStrip.Font;
                    NssGroupItem itm;
                    // An item is ticked if it was ticked before or its name came from a saved
                    // layout; a layout name is consumed once used.
                    if ((objs.TryGetValue(nssGroup.Name, out itm) && itm.Checked) ||
                        (m_LayoutNssGroupsList.Contains(nssGroup.Name)))
                    {
                        mnuItem.Checked = true;
                        m_LayoutNssGroupsList.Remove(nssGroup.Name);
                    }
                    m_NssHierarchyToolStrip.DropDownItems.Add(mnuItem);
                }
            }
            // The rebuilt menu may tick different groups, so a redraw is flagged.
            NeedDrawCurv();

        }


        #endregion NelsonSigel

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(YieldCurveControl));
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea3 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend3 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series8 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.Series series9 = new System.Windows.Forms.DataVisualization.Charting.Series();
            this.aceToolBar1 = new Solvelin.Ace.UI.AceToolBar();
            this.m_GraphNameListToolStrip = new System.Windows.Forms.ToolStripDropDownButton();
            this.m_DeleteGraphToolStrip = new System.Windows.Forms.ToolStripButton();
            this.m_FormulaToolStrip = new System.Windows.Forms.ToolStripLabel();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.m_YieldKindToolStrip = new System.Windows.Forms.ToolStripDropDownButton();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_HistDateToolStrip = new System.Windows.Forms.ToolStripSplitButton();
            this.m_DisplayTradePoints = new System.Windows.Forms.ToolStripButton();
            this.m_DisplayPointsLabels = new System.Windows.Forms.ToolStripButton();
            this.m_ExcelExportToolStrip = new System.Windows.Forms.ToolStripButton();
            this.m_ShowLegendToolStrip = new System.Windows.Forms.ToolStripButton();
            this.m_HistDateTimeToolStrip = new Solvelin.Ace.UI.ToolStripDateTime();
            this.m_VolKindToolStrip = new System.Windows.Forms.ToolStripDropDownButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.m_MinDaysToolStrip = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripLabel2 = new System.Windows.Forms.ToolStripLabel();
            this.m_DispIgnoreToolStrip = new System.Windows.Forms.ToolStripButton();
            this.m_CalcIgnoreToolStrip = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel3 = new System.Windows.Forms.ToolStripLabel();
            this.aceToolBar2 = new Solvelin.Ace.UI.AceToolBar();
            this.m_AddHierarchyToolStrip = new System.Windows.Forms.ToolStripDropDownButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.m_ReplaceHierarchyToolStrip = new System.Windows.Forms.ToolStripDropDownButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.m_NssHierarchyToolStrip = new System.Windows.Forms.ToolStripDropDownButton();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.m_Chart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.aceToolBar1.SuspendLayout();
            this.aceToolBar2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_Chart)).BeginInit();
            this.SuspendLayout();
            // 
            // aceToolBar1
            // 
            this.aceToolBar1.Caption = "סרגל כלים לא ידוע";
            this.aceToolBar1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.aceToolBar1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_GraphNameListToolStrip,
            this.m_DeleteGraphToolStrip,
            this.m_FormulaToolStrip,
            this.toolStripSeparator4,
            this.m_YieldKindToolStrip,
            this.m_HistDateToolStrip,
            this.m_DisplayTradePoints,
            this.m_DisplayPointsLabels,
            this.m_ExcelExportToolStrip,
            this.m_ShowLegendToolStrip});
            this.aceToolBar1.LayoutLocation = new System.Drawing.Point(0, 0);
            this.aceToolBar1.Location = new System.Drawing.Point(0, 25);
            this.aceToolBar1.Name = "aceToolBar1";
            this.aceToolBar1.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.aceToolBar1.Size = new System.Drawing.Size(945, 25);
            this.aceToolBar1.TabIndex = 1;
            this.aceToolBar1.Text = "בחירת גרף";
            this.aceToolBar1.ToolBarLocation = new System.Drawing.Point(0, 25);
            // 
            // m_GraphNameListToolStrip
            // 
            this.m_GraphNameListToolStrip.AutoSize = false;
            this.m_GraphNameListToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_GraphNameListToolStrip.Name = "m_GraphNameListToolStrip";
            this.m_GraphNameListToolStrip.Size = new System.Drawing.Size(150, 22);
            this.m_GraphNameListToolStrip.Text = "לא נבחר גרף";
            this.m_GraphNameListToolStrip.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.m_GraphNameListToolStrip_DropDownItemClicked);
            // 
            // m_DeleteGraphToolStrip
            // 
            this.m_DeleteGraphToolStrip.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_DeleteGraphToolStrip.Enabled = false;
            this.m_DeleteGraphToolStrip.Image = ((System.Drawing.Image)(resources.GetObject("m_DeleteGraphToolStrip.Image")));
            this.m_DeleteGraphToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_DeleteGraphToolStrip.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_DeleteGraphToolStrip.Name = "m_DeleteGraphToolStrip";
            this.m_DeleteGraphToolStrip.Size = new System.Drawing.Size(23, 22);
            this.m_DeleteGraphToolStrip.Text = "מחק";
            this.m_DeleteGraphToolStrip.Click += new System.EventHandler(this.m_DeleteGraphToolStrip_Click);
            // 
            // m_FormulaToolStrip
            // 
            this.m_FormulaToolStrip.AutoSize = false;
            this.m_FormulaToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_FormulaToolStrip.Name = "m_FormulaToolStrip";
            this.m_FormulaToolStrip.Size = new System.Drawing.Size(150, 22);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
            // 
            // m_YieldKindToolStrip
            // 
            this.m_YieldKindToolStrip.AutoSize = false;
            this.m_YieldKindToolStrip.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_YieldKindToolStrip.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem2,
            this.toolStripMenuItem3});
            this.m_YieldKindToolStrip.Image = ((System.Drawing.Image)(resources.GetObject("m_YieldKindToolStrip.Image")));
            this.m_YieldKindToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_YieldKindToolStrip.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_YieldKindToolStrip.Name = "m_YieldKindToolStrip";
            this.m_YieldKindToolStrip.Size = new System.Drawing.Size(105, 22);
            this.m_YieldKindToolStrip.Text = "תשואה ברוטו";
            this.m_YieldKindToolStrip.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.m_YieldKindToolStrip_DropDownItemClicked);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItem2.Text = "ברוטו";
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItem3.Text = "נטו";
            // 
            // m_HistDateToolStrip
            // 
            this.m_HistDateToolStrip.AutoSize = false;
            this.m_HistDateToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_HistDateToolStrip.Name = "m_HistDateToolStrip";
            this.m_HistDateToolStrip.Size = new System.Drawing.Size(110, 22);
            this.m_HistDateToolStrip.Text = "עקום זמן אמת";
            this.m_HistDateToolStrip.ButtonClick += new System.EventHandler(this.m_HistDateToolStrip_ButtonClick);
            this.m_HistDateToolStrip.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.m_HistDateToolStrip_DropDownItemClicked);
            // 
            // m_DisplayTradePoints
            // 
            this.m_DisplayTradePoints.CheckOnClick = true;
            this.m_DisplayTradePoints.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_DisplayTradePoints.Image = ((System.Drawing.Image)(resources.GetObject("m_DisplayTradePoints.Image")));
            this.m_DisplayTradePoints.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_DisplayTradePoints.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_DisplayTradePoints.Name = "m_DisplayTradePoints";
            this.m_DisplayTradePoints.Size = new System.Drawing.Size(23, 22);
            this.m_DisplayTradePoints.Text = "הצג גרף שערי מסחר";
            this.m_DisplayTradePoints.CheckedChanged += new System.EventHandler(this.m_DisplayTradePoints_CheckedChanged);
            // 
            // m_DisplayPointsLabels
            // 
            this.m_DisplayPointsLabels.CheckOnClick = true;
            this.m_DisplayPointsLabels.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_DisplayPointsLabels.Image = ((System.Drawing.Image)(resources.GetObject("m_DisplayTradePoints.Image")));
            this.m_DisplayPointsLabels.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_DisplayPointsLabels.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_DisplayPointsLabels.Name = "m_DisplayPointsLabels";
            this.m_DisplayPointsLabels.Size = new System.Drawing.Size(23, 22);
            this.m_DisplayPointsLabels.Text = "הצג ערך תווית";
            this.m_DisplayPointsLabels.CheckedChanged += new System.EventHandler(this.m_DisplayPointsLabels_CheckedChanged);
            // 
            // m_ExcelExportToolStrip
            // 
            this.m_ExcelExportToolStrip.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_ExcelExportToolStrip.Image = ((System.Drawing.Image)(resources.GetObject("m_ExcelExportToolStrip.Image")));
            this.m_ExcelExportToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_ExcelExportToolStrip.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_ExcelExportToolStrip.Name = "m_ExcelExportToolStrip";
            this.m_ExcelExportToolStrip.Size = new System.Drawing.Size(23, 22);
            this.m_ExcelExportToolStrip.Text = "יצוא ל Excel";
            this.m_ExcelExportToolStrip.Click += new System.EventHandler(this.m_ExcelExportToolStrip_Click);
            // 
            // m_ShowLegendToolStrip
            // 
            this.m_ShowLegendToolStrip.Checked = true;
            this.m_ShowLegendToolStrip.CheckOnClick = true;
            this.m_ShowLegendToolStrip.CheckState = System.Windows.Forms.CheckState.Checked;
            this.m_ShowLegendToolStrip.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_ShowLegendToolStrip.Image = ((System.Drawing.Image)(resources.GetObject("m_ShowLegendToolStrip.Image")));
            this.m_ShowLegendToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_ShowLegendToolStrip.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_ShowLegendToolStrip.Name = "m_ShowLegendToolStrip";
            this.m_ShowLegendToolStrip.Size = new System.Drawing.Size(23, 22);
            this.m_ShowLegendToolStrip.Text = "מקרא";
            this.m_ShowLegendToolStrip.Click += new System.EventHandler(this.m_ShowLegendToolStrip_Click);
            // 
            // m_HistDateTimeToolStrip
            // 
            this.m_HistDateTimeToolStrip.Format = System.Windows.Forms.DateTimePickerFormat.Long;
            this.m_HistDateTimeToolStrip.Name = "m_HistDateTimeToolStrip";
            this.m_HistDateTimeToolStrip.Size = new System.Drawing.Size(200, 20);
            this.m_HistDateTimeToolStrip.Value = new System.DateTime(2016, 10, 27, 11, 43, 14, 883);
            // 
            // m_VolKindToolStrip
            // 
            this.m_VolKindToolStrip.AutoSize = false;
            this.m_VolKindToolStrip.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_VolKindToolStrip.Image = ((System.Drawing.Image)(resources.GetObject("m_VolKindToolStrip.Image")));
            this.m_VolKindToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_VolKindToolStrip.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_VolKindToolStrip.Name = "m_VolKindToolStrip";
            this.m_VolKindToolStrip.Size = new System.Drawing.Size(91, 22);
            this.m_VolKindToolStrip.Text = "מחזור אתמול";
            this.m_VolKindToolStrip.ToolTipText = "שקלל לפי מחזור";
            this.m_VolKindToolStrip.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.m_VolKindToolStrip_DropDownItemClicked);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(29, 22);
            this.toolStripLabel1.Text = "ימים";
            // 
            // m_MinDaysToolStrip
            // 
            this.m_MinDaysToolStrip.AutoSize = false;
            this.m_MinDaysToolStrip.Name = "m_MinDaysToolStrip";
            this.m_MinDaysToolStrip.Size = new System.Drawing.Size(40, 18);
            this.m_MinDaysToolStrip.Text = "0";
            this.m_MinDaysToolStrip.TextChanged += new System.EventHandler(this.m_MinDaysToolStrip_TextChanged);
            // 
            // toolStripLabel2
            // 
            this.toolStripLabel2.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripLabel2.Name = "toolStripLabel2";
            this.toolStripLabel2.Size = new System.Drawing.Size(54, 22);
            this.toolStripLabel2.Text = "קצרות מ";
            // 
            // m_DispIgnoreToolStrip
            // 
            this.m_DispIgnoreToolStrip.CheckOnClick = true;
            this.m_DispIgnoreToolStrip.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_DispIgnoreToolStrip.Image = ((System.Drawing.Image)(resources.GetObject("m_DispIgnoreToolStrip.Image")));
            this.m_DispIgnoreToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_DispIgnoreToolStrip.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_DispIgnoreToolStrip.Name = "m_DispIgnoreToolStrip";
            this.m_DispIgnoreToolStrip.Size = new System.Drawing.Size(23, 22);
            this.m_DispIgnoreToolStrip.Text = "התעלם בהצגה";
            this.m_DispIgnoreToolStrip.CheckedChanged += new System.EventHandler(this.m_DispIgnoreToolStrip_CheckedChanged);
            // 
            // m_CalcIgnoreToolStrip
            // 
            this.m_CalcIgnoreToolStrip.CheckOnClick = true;
            this.m_CalcIgnoreToolStrip.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_CalcIgnoreToolStrip.Image = ((System.Drawing.Image)(resources.GetObject("m_CalcIgnoreToolStrip.Image")));
            this.m_CalcIgnoreToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_CalcIgnoreToolStrip.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_CalcIgnoreToolStrip.Name = "m_CalcIgnoreToolStrip";
            this.m_CalcIgnoreToolStrip.Size = new System.Drawing.Size(23, 22);
            this.m_CalcIgnoreToolStrip.Text = "התעלם בחישוב";
            this.m_CalcIgnoreToolStrip.CheckedChanged += new System.EventHandler(this.m_CalcIgnoreToolStrip_CheckedChanged);
            // 
            // toolStripLabel3
            // 
            this.toolStripLabel3.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripLabel3.Name = "toolStripLabel3";
            this.toolStripLabel3.Size = new System.Drawing.Size(64, 22);
            this.toolStripLabel3.Text = ":התעלם ב";
            // 
            // aceToolBar2
            // 
            this.aceToolBar2.Caption = "סרגל כלים לא ידוע";
            this.aceToolBar2.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.aceToolBar2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_AddHierarchyToolStrip,
            this.toolStripSeparator1,
            this.m_ReplaceHierarchyToolStrip,
            this.toolStripSeparator2,
            this.m_NssHierarchyToolStrip,
            this.toolStripSeparator5,
            this.m_VolKindToolStrip,
            this.toolStripSeparator3,
            this.toolStripLabel1,
            this.m_MinDaysToolStrip,
            this.toolStripLabel2,
            this.m_DispIgnoreToolStrip,
            this.m_CalcIgnoreToolStrip,
            this.toolStripLabel3});
            this.aceToolBar2.LayoutLocation = new System.Drawing.Point(0, 0);
            this.aceToolBar2.Location = new System.Drawing.Point(0, 0);
            this.aceToolBar2.Name = "aceToolBar2";
            this.aceToolBar2.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.aceToolBar2.Size = new System.Drawing.Size(945, 25);
            this.aceToolBar2.TabIndex = 2;
            this.aceToolBar2.Text = "הוספת גרף";
            this.aceToolBar2.ToolBarLocation = new System.Drawing.Point(0, 0);
            // 
            // m_AddHierarchyToolStrip
            // 
            this.m_AddHierarchyToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_AddHierarchyToolStrip.Name = "m_AddHierarchyToolStrip";
            this.m_AddHierarchyToolStrip.Size = new System.Drawing.Size(73, 22);
            this.m_AddHierarchyToolStrip.Text = "הוסף גרף";
            this.m_AddHierarchyToolStrip.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.m_AddHierarchyToolStrip_DropDownItemClicked);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // m_ReplaceHierarchyToolStrip
            // 
            this.m_ReplaceHierarchyToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_ReplaceHierarchyToolStrip.Name = "m_ReplaceHierarchyToolStrip";
            this.m_ReplaceHierarchyToolStrip.Size = new System.Drawing.Size(76, 22);
            this.m_ReplaceHierarchyToolStrip.Text = "החלף גרף";
            this.m_ReplaceHierarchyToolStrip.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.m_ReplaceHierarchyToolStrip_DropDownItemClicked);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // m_NssHierarchyToolStrip
            // 
            this.m_NssHierarchyToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_NssHierarchyToolStrip.Name = "m_NssHierarchyToolStrip";
            this.m_NssHierarchyToolStrip.Size = new System.Drawing.Size(59, 22);
            this.m_NssHierarchyToolStrip.Text = "NS גרף";
            this.m_NssHierarchyToolStrip.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.m_NssHierarchyToolStrip_DropDownItemClicked);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(6, 25);
            // 
            // m_Chart
            // 
            chartArea3.Area3DStyle.LightStyle = System.Windows.Forms.DataVisualization.Charting.LightStyle.Realistic;
            chartArea3.Name = "Default";
            this.m_Chart.ChartAreas.Add(chartArea3);
            this.m_Chart.Dock = System.Windows.Forms.DockStyle.Fill;
            legend3.Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Bottom;
            legend3.Name = "Default";
            this.m_Chart.Legends.Add(legend3);
            this.m_Chart.Location = new System.Drawing.Point(0, 0);
            this.m_Chart.Name = "m_Chart";
            this.m_Chart.Palette = System.Windows.Forms.DataVisualization.Charting.ChartColorPalette.Pastel;
            series8.BorderColor = System.Drawing.Color.FromArgb(120, 64, 64, 64);
            series8.BorderWidth = 2;
            series8.ChartArea = "Default";
            series8.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            series8.Legend = "Default";
            series8.Name = "Series1";
            series8.ShadowOffset = 1;
            series8.XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Double;
            series8.YValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Double;
            series9.BorderColor = System.Drawing.Color.FromArgb(120, 64, 64, 64);
            series9.BorderWidth = 2;
            series9.ChartArea = "Default";
            series9.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            series9.Legend = "Default";
            series9.Name = "Series2";
            series9.ShadowOffset = 1;
            series9.XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Double;
            series9.YValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Double;
            this.m_Chart.Series.Add(series8);
            this.m_Chart.Series.Add(series9);
            this.m_Chart.Size = new System.Drawing.Size(945, 332);
            this.m_Chart.TabIndex = 4;
            this.m_Chart.Text = "chart1";
            this.m_Chart.GetToolTipText += new System.EventHandler<System.Windows.Forms.DataVisualization.Charting.ToolTipEventArgs>(this.m_Chart_GetToolTipText);
            this.m_Chart.SizeChanged += new System.EventHandler(this.m_Chart_SizeChanged);
            this.m_Chart.MouseDown += new System.Windows.Forms.MouseEventHandler(this.m_Chart_MouseDown);
            // 
            // YieldCurveControl
            // 
            this.Controls.Add(this.aceToolBar1);
            this.Controls.Add(this.aceToolBar2);
            this.Controls.Add(this.m_Chart);
            this.Name = "YieldCurveControl";
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.Size = new System.Drawing.Size(945, 332);
            this.aceToolBar1.ResumeLayout(false);
            this.aceToolBar1.PerformLayout();
            this.aceToolBar2.ResumeLayout(false);
            this.aceToolBar2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_Chart)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
