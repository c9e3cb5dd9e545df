/*
 * Shows real-time cluster data in a DataGridView and tells the Cluster which rows and columns are
 * on screen, so it can limit its updates to them. Each GUI timer tick does the refresh in a fixed
 * order. It rebuilds columns and then rows when a flag asks for it, pushes the visible bounds to
 * the cluster, and clears cell highlights whose time has passed. Several property setters only
 * store their value while IsLoading is true. Otherwise they apply it at once or raise
 * m_NeedRebuildRows or m_NeedRebuildColumns for the next tick. The Grouping, ShowTotals and
 * GrandTotal settings become header options on the cluster, and mouse handling selects rows,
 * toggles header rows and opens link cells after a short timer.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;


using Lanralin;
using FensaVio;
using Lanralin.CoreClient;
using Lanralin.UI;
using Lanralin.Core;

using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
    [MziControl("טבלה", "מציג נתוני זמן אמת בטבלה הניתנת למיון וחיתוך", "__grid.png", usage: MziControlUsage.All, grpName: "כלים")]
	[NeededTool("Solvelin.Ace.UI.ItemChooser")]
	[NeededTool("Solvelin.Ace.UI.FieldChooser")]
	[NeededTool("Solvelin.Ace.UI.AccountChooser")]
	[NeededTool("Solvelin.Ace.UI.ParamChooser")]
	[AceBridge(AceBridgeType.CorePush)]
	[ToolBarLayout("עמודה", true, Edge.Right)]
	[MultiTab]
	[TypeConverter(typeof(Solvelin.Ace.UI.MziControlTypeConverter))]
    public partial class FastGrid : AceRTControlBase, IFieldObjPropertiesControl, IAutoSaveControl
	{
        /// <summary>
        /// Row-header widths in pixels, combined by ShowRowNumbers and Grouping: a branch area for
        /// grouped rows, a numbering area when row numbers are shown, and a narrow header
        /// otherwise.
        /// </summary>
        private const int m_RowHeaderBranchWidth = 18;
        private const int m_RowHeaderNumberingWidth = 39;
        private const int m_RowHeaderNoneWidth = 8;
        private const string buyAmountField = "buyquantity@trade";
        private const string buyLimitField = "buylimit@trade";
        private const string sellAmountField = "sellquantity@trade";
        private const string sellLimitField = "selllimit@trade";
        private const string balanceField = "buyamount";
        private const string balanceFreeField = "nonblocked_balance";
        #region Declarations/Constructor
        private System.ComponentModel.IContainer components;
        private AceDataGridView m_DataGridView;
        private DragSourceHelper m_DragSourceHelper;
		private FieldInfoList m_DefaultColumns = null;
        private RowNumbering m_ShowRowNumbers = RowNumbering.None;
        /// <summary>
        /// Setters raise these flags instead of rebuilding at once, and HandleGuiTimer acts on them
        /// at its next tick, so several changes in a row cost one rebuild.
        /// </summary>
        private bool m_NeedRebuildColumns;
        private bool m_IgnoreColumnsReordering;
        private bool m_IgnoreColumnSizing;
		private int m_RowsHeight = 0;
        private int m_RowsHeightAdjust = 0;
        private int m_BatchModeStack;
        private bool m_NeedRebuildRows;
        private bool m_NeedRefreshCluster;
		private bool m_GrandTotal = true;
        private bool m_ShowTotals = true;
        /// <summary>
        /// Pixel height given to the row template. SetActualRowsHeight keeps it at 4 or more, which
        /// also keeps it a safe divisor in SetClusterUpdatesBounds.
        /// </summary>
        private int m_ActualRowsHeight = 16;
        private int m_MinimumColumnWidth = 12;
        private bool m_DisplayColumnHeaders = true;
        /// <summary>
        /// Together with m_ItemToSelect, holds a selection asked for by SelectFoundItem that could
        /// not be applied yet, because the row was not loaded or held a different item.
        /// </summary>
        private int m_RowToSelect = -1;
        private int m_FrozenColumnsCount = 2;
        /// <summary>
        /// A scroll position set through VertScrollPos, in "first:count" form. It is kept here and
        /// reported back by the getter instead of the grid's live position.
        /// </summary>
        private string m_PendingVertPos;
        private string m_MesgsField = "itemmesgscount";
		private int[] _columnIndeces;
		/// <summary>
		/// int.MinValue means no row is waiting to be scrolled into view. Any other value makes
		/// HandleGuiTimer call RebuildRows.
		/// </summary>
		private int m_RowToMakeVisible = int.MinValue;
        private System.Windows.Forms.ToolTip m_ToolTip = new ToolTip();
        private int m_SelectedColumnIndex = -1;
        private bool m_AllowSort = true;
        private Item m_ItemToSelect;
        private Item m_SelectedItem;
        /// <summary>
        /// At most one link open is pending at a time. OpenLink stops the previous timer, and the
        /// tick handler clears this field.
        /// </summary>
        private System.Windows.Forms.Timer m_OpenLinkTimer;
        private bool m_EditCellFromDoubleClick;
        private bool m_NeedBuildVisibleColumnIndexes;
        private bool m_EnableSelectionChangedEvent = true;
        private int m_ColumnIndexToMakeVisible = -1;
        private GridGrouping m_Grouping = GridGrouping.NoTopLevel;
        private SelectedType m_SelectType = SelectedType.None;
        private VoidDelegateVoid m_BuildColumnsDelegate;
        /// <summary>
        /// The cell SetSelectedRow puts into edit mode, set just before BeginEdit.
        /// </summary>
        private CellData m_EditingCell;
        private AceSimpleCommand m_ExportCommand;
        private bool m_InternalRowHeightChange;
        private bool m_HandleTabColumnsChanged = true;
        private Set<int> m_VisibleColumnIndexes = new Set<int>();
        private Dictionary<int, int> m_ColumnWidths = new Dictionary<int, int>();
        private Dictionary<int, int> m_ColumnWidthAdjust = new Dictionary<int, int>();
        private ConcurrentDictionary<string, int> m_MarkItems = new ConcurrentDictionary<string, int>();
        private ConcurrentDictionary<string, int> m_MarkColumns = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Periodic refresh. It rebuilds columns when flagged or when the grid's column count no
        /// longer matches TabColumns, so a changed field list is caught even without a flag. It
        /// rebuilds rows when flagged or when a row waits to be made visible.
        /// </summary>
        protected override void HandleGuiTimer(object sender, EventArgs e)
        {
            base.HandleGuiTimer(sender, e);
            if (m_NeedRebuildColumns || m_DataGridView.ColumnCount != TabColumns.Count)
            {
                RebuildColumns();
            }

            if (m_NeedRebuildRows || m_RowToMakeVisible != int.MinValue)
            {
                RebuildRows();
            }

            // false keeps Cluster.LastUpdate as it is and forces no immediate update; it only
            // refreshes the bounds and makes sure the cluster is enabled.
            SetViewableBounds(false);
            UnHighlightCells();
        }

        /// <summary>
        /// Returns false, with nothing applied, when the base class does not accept the option. A
        /// GridLines change only needs a repaint, because gridlines are drawn during painting.
        /// </summary>
        protected override bool HandleOptionPropertyChanged(string name, object value)
        {
            if (!base.HandleOptionPropertyChanged(name, value))
            {
                return false;
            }

            if (name == "GridLines")
            {
                m_DataGridView.Invalidate();
            }

            return true;
        }

        /// <summary>
        /// Does nothing until there is a cluster, a live grid, an active status and at least one
        /// column. With forceUpd, it resets LastUpdate to DateTime.MinValue before setting the
        /// bounds and asks CoreClient for updates right after, so the new bounds take effect at
        /// once.
        /// </summary>
        private void SetViewableBounds(bool forceUpd)
        {
            if (Cluster == null)
            {
                return;
            }

            if (m_DataGridView == null || m_DataGridView.IsDisposed)
            {
                return;
            }

            if (!ActiveStatus)
            {
                return;
            }

            if (m_DataGridView.Columns.Count == 0)
            {
                return;
            }

            if (forceUpd)
            {
                Cluster.LastUpdate = DateTime.MinValue;
            }

            SetClusterUpdatesBounds();

            // A cluster that was disabled is enabled here, and the caption is refreshed only on
            // that change.
            bool wasDisabled = !Cluster.Enabled;
            Cluster.Enabled = true;
            if (wasDisabled)
            {
                OnCaptionChanged();
            }

            if (forceUpd)
            {
                CoreClient.ForceClustersUpdatesNow(false);
            }
        }

        /// <summary>
        /// Row bounds come from the scrolled viewport. Column bounds are narrowed only for wide
        /// grids. Example: 30 columns with index 9 the last displayed gives lastColumn 10, and
        /// 30-10=20 is not below 5, so 10 is kept. With 15 columns, lastColumn becomes 15, which is
        /// then turned into 0.
        /// </summary>
        protected virtual void SetClusterUpdatesBounds()
        {
            int firstRow = m_DataGridView.FirstDisplayedScrollingRowIndex;
            int lastRow = m_DataGridView.FirstDisplayedScrollingRowIndex + m_DataGridView.DisplayedRowCount(true);
            // With no rows shown, FirstDisplayedScrollingRowIndex is -1 and the sum drops below
            // zero, so the row count is estimated from height. Example: (200 - 24) / 16 = 11.
            if (lastRow < 0)
            {
                lastRow = (m_DataGridView.Height - m_DataGridView.ColumnHeadersHeight) / m_ActualRowsHeight;
            }

            int firstColumn = 0;
            int columnCount = m_DataGridView.ColumnCount;
            int lastColumn = columnCount;
            DataGridViewColumn lastDisplayedColumn = m_DataGridView.Columns.GetLastColumn(DataGridViewElementStates.Displayed, DataGridViewElementStates.None);
            if (lastDisplayedColumn != null)
            {
                lastColumn = lastDisplayedColumn.Index + 1;
            }

            // Grids under 20 columns, or viewports within 5 columns of the end, ask for every
            // column.
            if (columnCount < 20 || columnCount - lastColumn < 5)
            {
                lastColumn = columnCount;
            }

            // Whenever the range reaches the column count, lastColumn is passed as 0.
            if (lastColumn >= columnCount)
            {
                lastColumn = 0;
            }

            // Both row bounds are passed one higher than the grid's zero-based row indexes.
            Cluster.SetBounds(firstRow + 1, lastRow + 1, firstColumn, lastColumn);
        }

        /// <summary>
        /// Walks only the rows on screen and clears the RecentlyUpdated flag of cells whose
        /// highlight has outlasted HighlightTime. Each such cell is invalidated so it repaints
        /// without the highlight. With no rows, lastRow is at most -1 and the loop does not run.
        /// </summary>
        private void UnHighlightCells()
        {
            int firstRow = m_DataGridView.FirstDisplayedScrollingRowIndex;
            // (Mono keeps the first displayed row after the rows below it are removed)
            int lastRow = Math.Min(m_DataGridView.FirstDisplayedScrollingRowIndex + m_DataGridView.DisplayedRowCount(true), m_DataGridView.RowCount);
            for (int rowIndex = firstRow; rowIndex < lastRow; rowIndex++)
            {
                foreach (DataGridViewCell cell in m_DataGridView.Rows[rowIndex].Cells)
                {
                    CellData cellData = cell.Tag as CellData;
                    if (cellData != null && cellData.RecentlyUpdated && !cellData.IsRecentlyUpdated(HighlightTime))
                    {
                        cellData.RecentlyUpdated = false;
                        m_DataGridView.InvalidateCell(cell);
                    }
                }
            }
        }

        /// <summary>
        /// In design mode, construction stops right after InitializeComponent, so no grid handlers
        /// are hooked and no columns are created.
        /// </summary>
        public FastGrid()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            InitializeComponent();
            if (InDesignMode)
            {
                return;
            }
            m_DataGridView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            m_DataGridView.RowHeadersWidth = m_RowHeaderBranchWidth;

            m_DataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            m_DataGridView.AllowUserToResizeRows = true;

            // The row height must be computed before the row template is given it.
            SetActualRowsHeight();
            DataGridViewRow row = m_DataGridView.RowTemplate;

            row.Height = m_ActualRowsHeight;
            row.MinimumHeight = 10;

            m_SupportAccount = true;

            m_DataGridView.CellValuePushed += new DataGridViewCellValueEventHandler(m_DataGridView_CellValuePushed);
            m_DataGridView.CellValidating += new DataGridViewCellValidatingEventHandler(m_DataGridView_CellValidating);
            m_DataGridView.CellEndEdit += new DataGridViewCellEventHandler(m_DataGridView_CellEndEdit);
            m_DataGridView.CellBeginEdit += new DataGridViewCellCancelEventHandler(m_DataGridView_CellBeginEdit);
            m_DataGridView.CellValueNeeded += new DataGridViewCellValueEventHandler(DataGridView_CellValueNeeded);
            m_DataGridView.EditingControlShowing += new DataGridViewEditingControlShowingEventHandler(m_DataGridView_EditingControlShowing);
            m_DataGridView.CellPainting += new DataGridViewCellPaintingEventHandler(DataGridView_CellPainting);
            m_DataGridView.RowPrePaint += new DataGridViewRowPrePaintEventHandler(m_DataGridView_RowPrePaint);
            m_DataGridView.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(DataGridView_ColumnHeaderMouseClick);
            m_DataGridView.MouseDown += new MouseEventHandler(DataGridView_MouseDown);
            m_DataGridView.MouseMove += new MouseEventHandler(HandleGridMouseMove);
            m_DataGridView.CellMouseEnter += new DataGridViewCellEventHandler(m_DataGridView_CellMouseEnter);
            m_DataGridView.CellMouseLeave += new DataGridViewCellEventHandler(m_DataGridView_CellMouseLeave);
            m_DataGridView.Scroll += new ScrollEventHandler(DataGridView_Scroll);
            m_DataGridView.ColumnWidthChanged += new DataGridViewColumnEventHandler(DataGridView_ColumnWidthChanged);
            m_DataGridView.SelectionChanged += new EventHandler(m_DataGridView_SelectionChanged);
            m_DataGridView.SizeChanged += new EventHandler(DataGridView_SizeChanged);
            m_DataGridView.KeyUp += new System.Windows.Forms.KeyEventHandler(HandleKeyUp);
            m_DataGridView.KeyDown += new System.Windows.Forms.KeyEventHandler(HandleKeyDown);
            m_DataGridView.ColumnDisplayIndexChanged += new DataGridViewColumnEventHandler(HandleColumnDisplayIndexChanged);
            m_DataGridView.RowHeightChanged += new DataGridViewRowEventHandler(HandleRowHeightChanged);

            // Only multi-tab instances follow tab switches.
            if (IsMultiTab)
            {
                TabsData.SelectedIndexChanged += new EventHandler(TabsData_SelectedIndexChanged);
            }

            m_DragSourceHelper = new DragSourceHelper(this);
            m_DragSourceHelper.BeforeStartDrag += new DragSourceHelperEventHandler(HandleBeforeStartDrag);

            // CreateDefaultColumns must fill m_DefaultColumns before TabColumns is taken from its
            // Clone.
            CreateDefaultColumns();
            TabColumns = m_DefaultColumns.Clone() as FieldInfoList;
        }
        #endregion
        #region Paint Events
        /// <summary>
        /// Copies the skin's colors and font to the grid and recomputes the row height from the new
        /// font. It then flags both rows and columns for rebuild on the next timer tick.
        /// </summary>
        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
            m_DataGridView.BackgroundColor = BackColor;
            m_DataGridView.ForeColor = ForeColor;
            m_DataGridView.Font = Font;
            
            SetActualRowsHeight();
            m_DataGridView.RowTemplate.Height = m_ActualRowsHeight;

            m_NeedRebuildRows = true;
            m_NeedRebuildColumns = true;
            m_DataGridView.Invalidate();
        }

        #endregion
        #region Configurable Properties
        /// <summary>
        /// Exposes the inner grid itself, not a wrapper.
        /// </summary>
        public DataGridView DataGrid
        {
            get { return m_DataGridView; }
        }
        #endregion
        #region Configurable Properties
        [DefaultValue(ContextClusterType.ClusterOnly)]
        [Saveable]
        [MziPropertyAttribute("Solvelin.Ace.UI.Resources.NoAccount.png;Mzi")]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצגת אחזקות")]
        [GlobalizedDescription("הצג את הניירות שבחשבון")]
		public virtual ContextClusterType ContextClusterType
		{
			get
			{
				return m_ContextClusterType;
			}
			set
			{
				if (value == m_ContextClusterType)
				{
					return;
				}

				m_ContextClusterType = value;

				if (IsLoading)
				{
					return;
				}

				FixClusterFromContextType(m_ContextClusterType);
			}
		}protected ContextClusterType m_ContextClusterType = ContextClusterType.ClusterOnly;
        
        [Saveable]
        [DefaultValue(2)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("עמודות קפואות")]
        [GlobalizedDescription("מספר העמודות מימין שהן קבועות ולא ניתנות להזזה")]
		public int FrozenColumnsCount
        {
            get { return m_FrozenColumnsCount; }
            set
            {
                if (m_FrozenColumnsCount == value)
                {
                    return;
                }

                m_FrozenColumnsCount = value;

                if (IsLoading)
                {
                    return;
                }

                RebuildColumns();
            }
        }

        [Saveable]
        [DefaultValue(true)]
        [GlobalizedDisplayName("אפשר מיון עמודות")]
        [GlobalizedCategory("Properties")]
        public bool AllowSort 
        {
            get { return m_AllowSort; }
            set 
            {
                if (m_AllowSort == value) { return; }
                m_AllowSort = value;

                if (m_AllowSort) { return; }
                foreach (DataGridViewColumn col in m_DataGridView.Columns)
                {
                    FieldInfo field = TabColumns[col.Index];
                    if (GetSortDirection(field) != SortOrder.None)
                        m_DataGridView.InvalidateColumn(col.Index);
                    ClearSort();
                }
            }
        }

        [Saveable]
        [DefaultValue(RowNumbering.None)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("מספרי שורות")]
        [GlobalizedDescription("הצג את מספרי השורות בכותרות השורות")]
        public RowNumbering ShowRowNumbers
        {
            get { return m_ShowRowNumbers; }
            set
            {
                if (m_ShowRowNumbers == value)
                {
                    return;
                }

                m_ShowRowNumbers = value;

				int width = m_RowHeaderNoneWidth;

				if (m_ShowRowNumbers != RowNumbering.None)
				{
					width = m_RowHeaderNumberingWidth;
				}

				if (Grouping != GridGrouping.None)
				{
					width += m_RowHeaderBranchWidth;
				}

				// if no header wanted
				if (width == 0)
				{
					m_DataGridView.RowHeadersVisible = false;
				}
				else
				{
					m_DataGridView.RowHeadersWidth = width;
					m_DataGridView.RowHeadersVisible = true;
				}

                m_DataGridView.Invalidate();
            }
        }

        [Saveable]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("מיקום הלשוניות")]
        [DefaultValue(MultiTabMziControlOrientation.Top)]
		public override MultiTabMziControlOrientation Orientation
        {
            get
            {
                return base.Orientation;
            }
            set
            {
                base.Orientation = value;
            }
        }

        [Saveable]
        [DefaultValue(GridGrouping.NoTopLevel)]
        [MziPropertyAttribute(typeof(AceToolStripEnumDropDownButton), null,
            "Solvelin.Ace.UI.FastGrid.Resources.group.png;AceControls")]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג ענפים")]
        [GlobalizedDescription("קבץ את הניירות לענפים")]
        public GridGrouping Grouping
        {
            get { return m_Grouping; }
            set
            {
                if (m_Grouping == value)
                {
                    return;
                }

                int width = m_RowHeaderNoneWidth;

                if (value != GridGrouping.None)
                {
                    width = m_RowHeaderBranchWidth;
                }

                if (m_ShowRowNumbers != RowNumbering.None)
                {
                    width += m_RowHeaderNumberingWidth;
                }

                if (width == 0)
                {
                    m_DataGridView.RowHeadersVisible = false;
                }
                else
                {
                    m_DataGridView.RowHeadersWidth = width;
                    m_DataGridView.RowHeadersVisible = true;
                }

                // Must be assigned before SetClusterGrouping, which reads m_Grouping instead of
                // the new value.
                m_Grouping = value;

                if (IsLoading)
                {
                    return;
                }

                SetClusterGrouping();

                RebuildRows();
            }
        }
        /// <summary>
        /// Rebuilds the cluster's header options from the current settings, then calls
        /// RefreshClusterId. Example: NoTopLevel with totals on and grand total on gives "onelevel"
        /// and "footer". Any grouping value not handled by the switch adds no grouping option. It
        /// does nothing without a cluster or while inactive.
        /// </summary>
        private void SetClusterGrouping()
        {
            if (Cluster == null)
            {
                return;
            }

            if (!ActiveStatus)
            {
                return;
            }
            
            string gr = "";
            switch (m_Grouping)
            {
                case GridGrouping.None:
                    gr = "none";
                    break;
                case GridGrouping.NoTopLevel:
                    gr = "onelevel";
                    break;
            }

            Cluster.HeadersOption.Clear();
            if (gr != "")
            {
                Cluster.HeadersOption.Add(gr);
            }

            if (m_ShowTotals)
            {
                Cluster.HeadersOption.Add("footer");
            }
            if (!m_GrandTotal)
            {
                Cluster.HeadersOption.Add("nototal");
            }

            RefreshClusterId();
        }

        [Saveable]
        [DefaultValue(true)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("שורת סיכום כללית")]
        [GlobalizedDescription("הצג שורת סיכום לטבלה כולה")]
        public bool GrandTotal
        {
            get { return m_GrandTotal; }
            set
            {
                if (m_GrandTotal == value)
                {
                    return;
                }

                m_GrandTotal = value;
                SetClusterGrouping();
                RebuildRows();
            }
        }

        [Saveable]
        [DefaultValue(true)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("שורות סיכום ענפיות")]
        [GlobalizedDescription("הצג שורות סיכום לכל ענף")]
        public bool ShowTotals
        {
            get { return m_ShowTotals; }
            set
            {
                if (m_ShowTotals == value)
                {
                    return;
                }

                m_ShowTotals = value;
                SetClusterGrouping();
                RebuildRows();
            }
        }

        [Saveable]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("לשונית פעילה")]
		[DefaultValue(0)]
        public override int SelectedIndex
        {
            get
            {
                return base.SelectedIndex;
            }
            set
            {
                base.SelectedIndex = value;
            }
        }

        [DefaultValue(0)]
        public int RowsHeight
        {
            get { return m_RowsHeight; }
            set
            {
                if (m_RowsHeight == value)
                {
                    return;
                }

                m_RowsHeight = value;
                SetActualRowsHeight();
                m_DataGridView.RowTemplate.Height = m_ActualRowsHeight;
                m_NeedRebuildRows = true;
                m_DataGridView.Invalidate();
            }
        }

        [Saveable]
        [DefaultValue(0)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("תוספת מרווח לשורות")]
        [GlobalizedDescription("תוספת בפיקסלים לכל שורה מעבר לגובה המחושב")]
        public int RowsHeightAdjust
        {
            get { return m_RowsHeightAdjust; }
            set
            {
                if (m_RowsHeightAdjust == value)
                {
                    return;
                }

                m_RowsHeightAdjust = value;
                SetActualRowsHeight();
                m_DataGridView.RowTemplate.Height = m_ActualRowsHeight;
                m_NeedRebuildRows = true;
                m_DataGridView.Invalidate();
            }
        }

        /// <summary>
        /// Row height is the digit height plus the adjustment plus the application's row spacing.
        /// Example: digit height 13, spacing 3 and a legacy RowsHeight of 20 give an adjustment of
        /// 20-13-3=4 and a height of 13+4+3=20. Results under 4 are raised to 4.
        /// </summary>
        private void SetActualRowsHeight()
        {
            int rowsMinHeight = this.GetAvgCharSize("0").Height;
            if (m_RowsHeight > 0) // For backward compatibility
            {
                m_RowsHeightAdjust = m_RowsHeight - rowsMinHeight - AceBase.ApplicationOptions.GridRowsSpacing;
                m_RowsHeight = 0;
            }

            m_ActualRowsHeight = rowsMinHeight + m_RowsHeightAdjust + AceBase.ApplicationOptions.GridRowsSpacing;
            if (m_ActualRowsHeight < 4)
                m_ActualRowsHeight = 4;
        }


        [Saveable]
        [DefaultValue(12)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("רוחב עמודה מינימלי")]
        public int MinimumColumnWidth
        {
            get { return m_MinimumColumnWidth; }
            set
            {
                if (m_MinimumColumnWidth == value)
                {
                    return;
                }
                if (value < 4)
                {
                    return;
                }

                m_MinimumColumnWidth = value;

                if (IsLoading)
                {
                    return;
                }

                RebuildColumns();
            }
        }

        [Saveable]
        [DefaultValue(ScrollBars.Both)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("פסי גלילה")]
        public ScrollBars ScrollBars
        {
            get
            {
                return m_DataGridView == null ? ScrollBars.Both : m_DataGridView.ScrollBars;
            }
            set
            {
                if (ScrollBars == value)
                {
                    return;
                }

                if (m_DataGridView == null)
                {
                    return;
                }
                m_DataGridView.ScrollBars = value;

                if (IsLoading)
                {
                    return;
                }

                m_DataGridView.Invalidate();
            }
        }

        [Saveable]
        [DefaultValue(true)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("הצג כותרות עמודות")]
        public bool DisplayColumnHeaders
        {
            get { return m_DisplayColumnHeaders; }
            set
            {
                if (m_DisplayColumnHeaders == value)
                {
                    return;
                }
                m_DisplayColumnHeaders = value;

                if (IsLoading)
                {
                    return;
                }
                RebuildColumns();
            }
        }

        [Saveable]
        public string VertScrollPos
        {
            get
            {

                if (m_PendingVertPos != null)
                {
                    return m_PendingVertPos;
                }

                if (m_DataGridView == null)
                {
                    return "";
                }
                return string.Format("{0}:{1}", m_DataGridView.FirstDisplayedScrollingRowIndex, m_DataGridView.RowCount);
            }
            set
            {
                m_PendingVertPos = value;
                m_NeedRebuildRows = true;
            }
        }

        /// <summary>
        /// This getter and the two below always return null; the attribute names the tool strip
        /// item to show.
        /// </summary>
        [MziPropertyAttribute(typeof(TopFilterToolStripItem))]
        [DisplayName("")]
        public object TopFilter { get { return null; } }

        [MziPropertyAttribute(typeof(GridFilterToolStrip))]
        [DisplayName("")]
        public object ColumnFilter { get { return null; } }

        [MziPropertyAttribute(typeof(FormatToolStripItem))]
        [DisplayName("")]
        public object ColumnFormat { get { return null; } }

        #endregion


        /// <summary>
        /// Scrolls the found row to the top and selects it if the row's first cell holds an item
        /// with the same symbol. If the row is beyond the loaded rows or holds another item, the
        /// request is stored in m_RowToSelect and m_ItemToSelect. Negative rows or a null item are
        /// ignored.
        /// </summary>
        public void SelectFoundItem(int rowIndex, Item item)
        {
            if (rowIndex < 0 || item == null)
            {
                return;
            }

            if (rowIndex >= m_DataGridView.RowCount)
            {
                m_RowToSelect = rowIndex;
                m_ItemToSelect = item;
                return;
            }

            m_DataGridView.Focus();
            m_DataGridView.FirstDisplayedScrollingRowIndex = rowIndex;
            
            CellData cellData = m_DataGridView.Rows[rowIndex].Cells[0].Tag as CellData;

            if (cellData == null || cellData.Item == null || cellData.Item.Symbol != item.Symbol)
            {
                m_RowToSelect = rowIndex;
                m_ItemToSelect = item;
                return;
            }
            ClearPrevSelection(item, -1);

            m_SelectedItem = cellData.Item;
            SetSelectedRow(rowIndex);
        }

        public Item SelectedItem
        {
            get
            {
                return m_SelectedItem;
            }
        }

        /// <summary>
        /// Selects a row and records its item as m_SelectedItem. The current cell and the row
        /// highlight are set only for real items, not for header or footer rows. It then repaints
        /// the rows of that item, may enter edit mode, and raises property change.
        /// </summary>
        public void SetSelectedRow(int index)
        {
            if (index < 0 || index >= m_DataGridView.Rows.Count) { return; }

            CellData cellData = m_DataGridView.Rows[index].Cells[0].Tag as CellData;

            if (cellData == null)
            {
                return;
            }
            ClearPrevSelection(cellData.Item, -1);

            m_SelectType = SelectedType.Row;

            // Header and footer rows are still recorded as selected items, but they never get a
            // current cell or edit mode.
            bool isItem = cellData != null
                && cellData.Item != null
                && !(cellData.Item is ItemHeader)
                && !(cellData.Item is ItemFooter);

            if (isItem)
            {
                int columnIndex = 0;
                // Keeps the user's column: the remembered column first, then the current cell's
                // column, and 0 otherwise.
                if (m_SelectedColumnIndex >= 0)
                {
                    columnIndex = m_SelectedColumnIndex;
                }
                else if (m_DataGridView.CurrentCell != null)
                {
                    columnIndex = m_DataGridView.CurrentCell.ColumnIndex;
                }

                if (columnIndex < 0)
                {
                    columnIndex = 0;
                }

                m_DataGridView.CurrentCell = m_DataGridView.Rows[index].Cells[columnIndex];
                m_DataGridView.Rows[index].Selected = true;
            }

            m_SelectedItem = cellData.Item;
            // The same item can appear in more than one visible row, so each such row is
            // repainted.
            foreach (int _index in GetVisibleRowsByItem(cellData.Item))
            {
                m_DataGridView.InvalidateRow(_index);
            }
            CellData cd = m_DataGridView.CurrentCell == null ? null : m_DataGridView.CurrentCell.Tag as CellData;
            // Only editable, non-link cells of real items go straight into edit mode; link cells
            // are left for the mouse handler to open.
            if (cd != null && IsEditableField(cd.Column) && isItem)
            {
                if (!cd.Column.Formatter.IsLink)
                {
                    m_EditingCell = cd;
                    m_DataGridView.BeginEdit(true);
                }
            }

            SetPageLeadingItem();

            OnPropertyChanged();
        }

        public event EventHandler SelectedRowChanged;
        /// <summary>
        /// A left click on a column header returns at once. A click outside any row clears the
        /// selection. A Ctrl+click on a cell selects nothing and raises no SelectedRowChanged. A
        /// click on a row header toggles a collapsible header row.
        /// </summary>
        private void DataGridView_MouseDown(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo a = m_DataGridView.HitTest(e.X, e.Y);
            if (a.Type == System.Windows.Forms.DataGridViewHitTestType.ColumnHeader && e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                return;
            }

            SelectedColumnIndex = a.ColumnIndex;

            if (a.RowIndex < 0)
            {
                ClearPrevSelection(null, -1);
                m_SelectType = SelectedType.None;
                return;
            }

            bool sendSelectedRowChanged = true;
            // An InvalidOperationException from the grid is caught and ignored, so
            // SelectedRowChanged is not raised for that click.
            try
            {
                if (a.ColumnIndex >= 0)
                {
                    bool isCtrlKey = (Control.ModifierKeys & Keys.Control) != 0;
                    sendSelectedRowChanged = !isCtrlKey;
                    if (!isCtrlKey)
                    {
                        SetSelectedRow(a.RowIndex);

                        // A link opens only if the current cell did not enter edit mode during
                        // SetSelectedRow.
                        LinkCellData cd = m_DataGridView.Rows[a.RowIndex].Cells[a.ColumnIndex].Tag as LinkCellData;
                        if (cd != null && !m_DataGridView.CurrentCell.IsInEditMode)
                        {
                            OpenLink(cd);
                        }
                    }
                }
                else
                {
                    // A negative column index means the row header was clicked. For header rows,
                    // the new collapsed state is also sent to the cluster.
                    CellData cd1 = m_DataGridView.Rows[a.RowIndex].Cells[0].Tag as CellData;
                    if (cd1 != null)
                    {
                        ItemHeader ih = cd1.Item as ItemHeader;
                        if (ih != null)
                        {
                            ih.Collapsed = !ih.Collapsed;
                            Cluster.SetCollapsedHeader(ih.Symbol, ih.Collapsed);
                        }
                    }
                }

                if (sendSelectedRowChanged)
                {
                    if (SelectedRowChanged != null)
                    {
                        SelectedRowChanged(this, System.EventArgs.Empty);
                    }
                }
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Opens the link on a 200 ms one-shot timer instead of inside the mouse handler. A second
        /// click before it fires replaces the pending link.
        /// </summary>
        private void OpenLink(LinkCellData lcd)
        {
            if (m_OpenLinkTimer != null) { m_OpenLinkTimer.Stop(); }
            m_OpenLinkTimer = new System.Windows.Forms.Timer();
            m_OpenLinkTimer.Tick += new System.EventHandler(m_OpenLinkTimer_Tick);
            m_OpenLinkTimer.Interval = 200;
            m_OpenLinkTimer.Tag = lcd;
            m_OpenLinkTimer.Start();
        }

        /// <summary>
        /// Stops and clears the timer first, so it fires only once. The messages column first tries
        /// the messages control, and other links fall through to building a URL.
        /// </summary>
        private void m_OpenLinkTimer_Tick(object sender, System.EventArgs e)
        {
            LinkCellData lcd = m_OpenLinkTimer.Tag as LinkCellData;

            m_OpenLinkTimer.Stop();
            m_OpenLinkTimer = null;

            if (lcd == null)
            {
                Lanralin.AceLogger.WriteError("FastGrid.OpenLinkTimer: oops. no data");
                return;
            }

            if (lcd.Column.Symbol == m_MesgsField && OpenMessagesControl(LastDays.Month))
            {
                return;
            }

            string url = lcd.Url;

            if (string.IsNullOrEmpty(url))
            {
                Lanralin.AceLogger.WriteError("FastGrid.OpenLink(): Cant open empty url");
                return;
            }

            // The URL is combined, through the rx_i type's division operator, with the item's
            // symbol and then with the CoreRoot core property.
            if (lcd.Item != null)
            {
                url += (Lanralin.rx_i)@"\$symbol\$" / lcd.Item.Symbol;
            }

            url += (Lanralin.rx_i)@"\$hub\$" / Lanralin.CoreClient.CoreClient.Instance.GetCoreProperty("CoreRoot");

            // External links run as a process, and errors are logged and swallowed. Internal links
            // go to a floating browser control, and nothing happens if none can be opened.
            if (IsLinkExternal(lcd))
            {
                Logger.WriteVerbose("Opening external link {0}", url);
                try
                {
                    Misc.RunProcess(url, false);
                }
                catch (System.Exception exc)
                {
                    Lanralin.AceLogger.WriteException(exc, "error opening external link " + url);
                }
            }
            else
            {
                Logger.WriteVerbose("Opening internal link {0}", url);
                WebBrowserControl wbc = WebBrowserControl.OpenFloating();
                if (wbc == null)
                {
                    return;
                }

                wbc.WebAddress = url;
            }
        }

        #region Private Methods

        /// <summary>
        /// A column is external only when its formatter and format string exist and the string
        /// matches the rx_i pattern for exturl. Any other column is opened internally.
        /// </summary>
        private static bool IsLinkExternal(LinkCellData lcd)
        {
            return lcd.Column.Formatter != null
                && lcd.Column.Formatter.FormatString != null
                && lcd.Column.Formatter.FormatString == (Lanralin.rx_i)@"^exturl$";
        }

        #endregion
    }
}
