/*
 * Shows the trades of one chosen item in three linked virtual-mode grids: a top grid of the latest
 * trades, a main grid of all trades and a one-row totals grid. Each chosen Item gets a
 * LanralinTradeClient, built with this control and registered with CoreClient. OnDataUpdate, the
 * entry point for trade batches, only sets flags under the m_DataGridView lock. The GUI timer then
 * runs HandleDataUpdate, which filters the client's values, and DoDataUpdate and BindData turn
 * them into TradeRow lists and set the grids' row counts. No grid stores values:
 * HandleCellValueNeeded reads them from the row lists or the client's total trade,
 * HandleCellPainting formats and draws them, and column widths, row header widths and horizontal
 * scrolling are mirrored across the grids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Solvelin.Ace;
using Solvelin.Ace.UI;
using Solvelin.Ace.Util;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using FensaVio;



#pragma warning disable 1591

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A single-item control (IsSingleItem is set in the constructor) that keeps one trade client
    /// for its current Item and passes itself to each client it creates. The m_DataGridView object
    /// is the single lock for the trade lists, the selection, the client and the flags, so any code
    /// that touches them from another thread must take it.
    /// </summary>
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControl("עסקאות", "טבלת עסקאות", "__trade.png", MziControlUsage.Default, "מידע לנייר בודד")]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.StaySubscribed)]
    public class TradesControl : AceRTControlBase, ILanralinTradeUser
    {
        #region Fields

        /// <summary>
        /// How many of the newest trades BindTopGridData copies into the top grid. The
        /// TopTradesNumber setter keeps it at 1 or more.
        /// </summary>
        private int m_TopTradesNumber = 5;

        /// <summary>
        /// Pixel height given to new rows of the main and top grids through RowTemplate. The
        /// constructor and OnSkinChanged replace this default with the measured height of one digit
        /// plus two pixels.
        /// </summary>
        private int m_RowHeight = 16;

        /// <summary>
        /// When false, the totals panel is collapsed, SetTotalGridAreaSize skips its sizing and
        /// DataToCSV leaves the totals line out.
        /// </summary>
        private bool m_TotalRow = true;

        /// <summary>
        /// When true, the shown list is rebuilt from the client's values keeping only trades whose
        /// IsRealTrade returns true, in their original order.
        /// </summary>
        private bool m_RealTradesOnly = true;

        /// <summary>
        /// Starts as BottomArea, so only the main grid shows until the user or a saved setting
        /// picks another layout.
        /// </summary>
        private AreaAppearance m_GridAreaAppearance = AreaAppearance.BottomArea;

        /// <summary>
        /// Starts Descending, so the newest trades are at the top of the main grid and
        /// BindTopGridData reads them from the head of the list.
        /// </summary>
        private SortOrder m_SortOrder = SortOrder.Descending;

        /// <summary>
        /// The key SortTrades orders by whenever m_SortOrder is not None. It is also used to mark
        /// the sorted column's header.
        /// </summary>
        private TradeRowSortType m_TradeRowSortType = TradeRowSortType.TradeTime;

        /// <summary>
        /// Set by OnDataUpdate and read and cleared by HandleDataUpdate, both under the grid lock.
        /// </summary>
        private bool m_TradesChanged = false;

        /// <summary>
        /// Stays set across several batches until the next timer tick. Once any batch asks for a
        /// total refresh, the next bind rebuilds every row instead of appending.
        /// </summary>
        private bool m_TotalRefresh = false;

        /// <summary>
        /// The list last handed to DoDataUpdate, already filtered when RealTradesOnly is on.
        /// BindData builds m_TradeRowList from it.
        /// </summary>
        private TradeInfoExList m_TradesList = new TradeInfoExList();

        /// <summary>
        /// The formatters are set once in InitFormatters, from the core's field descriptions where
        /// they exist and from fixed patterns otherwise.
        /// </summary>
        private Formatter m_PercentFormatter;

        private Formatter m_NumberFormatter;

        private Formatter m_IntegerFormatter;

        private Formatter m_DateTimeFormatter;

        private Formatter m_VolumeFormatter;

        /// <summary>
        /// Set when a new Item is chosen so that the next OnDataUpdate draws its first batch at
        /// once instead of on the next timer tick.
        /// </summary>
        private bool m_MainItemFirstChanged = false;
        #endregion Fields


        public TradesControl()
        {
            // The designer layout must exist before the font, columns and handlers below can be
            // set on its grids.
            InitializeComponent();

            this.DefaultDragDropEffect = System.Windows.Forms.DragDropEffects.Scroll;
            
            // The control takes the main grid's designer font so that the row height measured next
            // matches the text the grids draw.
            this.Font = m_DataGridView.Font;
            Size sz = TextRenderer.MeasureText("8", this.Font);
            // For example, a digit 13 px high gives rows 15 px high.
            m_RowHeight = sz.Height + 2;

            // Both row lists must exist before any bind or cell request, since BindData,
            // GetRowData and the painting code read them.
            m_TradeRowList = new TradeRowList();
            m_TopTradeRowList = new TradeRowList();

            InitFormatters();
            // Each of the three grids gets the same eleven columns and the same cell, selection
            // and scroll handlers. Only the main grid gets header-click sorting and the
            // Control+click reset.
            InitTable(m_DataGridView);
            m_DataGridView.ColumnHeaderMouseClick +=
                m_DataGridView_ColumnHeaderMouseClick;
            m_DataGridView.MouseClick += m_DataGridView_MouseClick;

            InitTable(m_TopDataGridView);
            InitTable(m_TotalGrid);

            // Adds the two header option names to the cluster's option list.
            InitDefaultData();

            // The control shows trades of one item at a time; OnClusterItemsChanged sets that item
            // from the cluster.
            this.IsSingleItem = true;

            // The GUI timer drives the batched redraws every 500 ms. See OnDataUpdate.
            this.TimerInterval = 500;
        }

        private void InitDefaultData()
        {
            // These entries go into the cluster's HeadersOption collection, which the base control
            // owns.
            this.Cluster.HeadersOption.Add("none");
            this.Cluster.HeadersOption.Add("nototal");
        }

        /// <summary>
        /// Wired only to the main grid in the constructor, so the top and totals grids do not clear
        /// the sort.
        /// </summary>
        private void m_DataGridView_MouseClick(object sender, MouseEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            // Control+click on the top-left header cell clears the sort. It does nothing when no
            // sort is set.
            if ((ModifierKeys & Keys.Control) != Keys.Control || grid == null || m_SortOrder == SortOrder.None)
                return;

            // HitTest maps the click point to the grid part under it; only the corner cell above
            // the row headers counts.
            DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
            if (hit != null && hit.Type == DataGridViewHitTestType.TopLeftHeader)
            {
                ResetSort();
            }
        }

        /// <summary>
        /// A new value goes to the row templates of the main and top grids, and RebuildRows then
        /// recreates their rows so that they take it. The totals grid is left alone;
        /// SetTotalGridAreaSize sets the height of its one row.
        /// </summary>
        public int RowHeight
        {
            get { return m_RowHeight; }
            set
            {
                if (m_RowHeight == value)
                    return;

                m_RowHeight = value;

                m_TopDataGridView.RowTemplate.Height = m_RowHeight;
                m_DataGridView.RowTemplate.Height = m_RowHeight;

                RebuildRows();
            }
        }

        /// <summary>
        /// Default name offered by the export dialog. With no item the symbol passed to
        /// FieldGraphHelper.GetDefaultFileName is null.
        /// </summary>
        public string ExcelFileName
        {
            get
            {
                string symbol = null;
                if (this.Item != null)
                    symbol = this.Item.Symbol;
                return FieldGraphHelper.GetDefaultFileName("trades", symbol, ".csv");
            }
        }

        /// <summary>
        /// Saved and copied with the control. After a change BindTopGridData refills the top list,
        /// SetTopGridAreaSize resizes the top area for the new row count, and OnPropertyChanged
        /// refreshes the tool strip item's enabled state.
        /// </summary>
        [GlobalizedCategory("מאפיינים")]
        [DisplayName("מספר עסקאות אחרונות להצגה")]
        [MziProperty(typeof(AceToolStripIntegerUpDown), "כללי")]
        [Saveable]
        [AutoCopy]
        public int TopTradesNumber
        {
            get { return this.m_TopTradesNumber; }
            set
            {

                if (this.m_TopTradesNumber == value)
                    return;

                this.m_TopTradesNumber = value;

                // Values below 1 are raised to 1. The equality check runs on the raw value, so
                // setting 0 twice still rebinds the top grid the second time.
                if (this.m_TopTradesNumber < 1)
                    this.m_TopTradesNumber = 1;

                // The top list is refilled from the current main list, so the new count takes
                // effect without waiting for new trades.
                BindTopGridData();
                SetTopGridAreaSize();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Turning the row on sizes the totals row before its panel is shown; turning it off only
        /// collapses the panel.
        /// </summary>
        [DefaultValue(true)]
        [GlobalizedCategory("Properties")]
        [DisplayName("שורת סיכום")]
        [Saveable]
        [MziProperty(null, "כללי", "total.png", "FalseImage=nototal.png")]
        [AutoCopy]
        public bool TotalRow
        {
            get { return m_TotalRow; }
            set
            {
                if (m_TotalRow == value)
                    return;

                m_TotalRow = value;
                SetTotalGridAreaSize();
                // Panel2 of the main split holds the totals grid, so collapsing it gives all
                // height to the grid area above.
                m_MainSplitContainer.Panel2Collapsed = !m_TotalRow;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Changing it rebuilds the shown list at once from the client's full Values through
        /// DoDataFilter, which passes reset=true, so all rows are rebuilt and the selection is
        /// dropped.
        /// </summary>
        [DefaultValue(true)]
        [GlobalizedCategory("Properties")]
        [DisplayName("עסקאות אמיתיות בלבד")]
        [Saveable]
        [MziProperty(null, "כללי", "kdealsreal.png", "FalseImage=kdealsall.png")]
        [AutoCopy]
        public bool RealTradesOnly
        {
            get { return m_RealTradesOnly; }
            set
            {
                if (m_RealTradesOnly == value)
                    return;

                m_RealTradesOnly = value;
                DoDataFilter(m_RealTradesOnly);
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Which grids the area split shows: All shows both, TopAreal only the top grid and
        /// BottomArea only the main grid. OnPropertyChanged enables the TopTradesNumber tool strip
        /// item only when the top grid can be shown.
        /// </summary>
        [Saveable]
		public AreaAppearance GridAreaAppearance
        {
            get { return m_GridAreaAppearance; }
            set
            {
                if (m_GridAreaAppearance == value)
                    return;
                m_GridAreaAppearance = value;
                SetGridAreaAppearance(m_GridAreaAppearance);
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Setting the property re-sorts and scrolls to row 0 and reports the change, unlike a
        /// column header click, which writes the field directly.
        /// </summary>
        [Saveable]
        public SortOrder SortOrder
        {
            get { return m_SortOrder; }
            set
            {
                if (m_SortOrder == value)
                    return;
                m_SortOrder = value;
                SortTrades();

                ScroolToFirstRow();

                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Setting the property re-sorts the main list but keeps the scroll position.
        /// </summary>
        [Saveable]
        public TradeRowSortType TradeRowSortType
        {
            get { return m_TradeRowSortType; }
            set
            {
                if (m_TradeRowSortType == value)
                    return;
                m_TradeRowSortType = value;
                SortTrades();
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Saved as the text from GetColumnsWidthsString. A change is reported only when
        /// SetColumnsWidthsString applied something.
        /// </summary>
        [Saveable]
        public string ColumnsWidths
        {
            get { return this.GetColumnsWidthsString(); }
            set
            {
                if (this.SetColumnsWidthsString(value))
                    this.OnPropertyChanged();
            }
        }

        private void SetGridAreaAppearance(AreaAppearance appearance)
        {
            // The top area also stays collapsed while it has no rows, whatever the appearance
            // setting.
            this.m_AreaSplitContainer.Panel1Collapsed = appearance == AreaAppearance.BottomArea || m_TopDataGridView.RowCount == 0;
            // Panel2 holds the main grid, which is hidden only in TopAreal mode.
            this.m_AreaSplitContainer.Panel2Collapsed = appearance == AreaAppearance.TopAreal;
            if (!this.m_AreaSplitContainer.Panel2Collapsed)
            {
                // With the main grid shown, the top grid gets only a vertical scrollbar. Its
                // horizontal scrolling follows the main grid through the Scroll handlers.
                m_TopDataGridView.ScrollBars = ScrollBars.Vertical;
                return;
            }
            // With the main grid hidden, the top grid scrolls on its own in both directions.
            m_TopDataGridView.ScrollBars = ScrollBars.Both;
        }


        /// <summary>
        /// For example, "41,,60" sets the row header width to 41, leaves column 0 as it is and sets
        /// column 1 to 60, and true comes back. Only the main grid is set here; its
        /// ColumnWidthChanged and RowHeadersWidthChanged handlers copy each new width to the top
        /// and totals grids.
        /// </summary>
        private bool SetColumnsWidthsString(string widths)
        {
            // The string is ignored when it matches the current widths, so nothing is changed and
            // the caller does not raise a property change.
            if (string.IsNullOrEmpty(widths) || widths == this.GetColumnsWidthsString())
                return false;

            string[] arr = widths.Split(new Char[] { ',' });

            if (arr.Length == 0)
                return false;

            for (int i = 0; i < arr.Length; i++)
            {

                string w = arr[i];
                if (string.IsNullOrEmpty(w))
                    continue;


                int width;
                if (!int.TryParse(w, out width))
                    return false;

                // The first entry is the row header width, and the column widths follow in order.
                // Empty entries leave that column as it is. A non-number stops parsing, though
                // columns already set keep their new widths. Extra entries are ignored.
                if (i == 0)
                    m_DataGridView.RowHeadersWidth = width;
                else
                {
                    int idx = i - 1;
                    if (idx >= m_DataGridView.Columns.Count)
                        break;
                    m_DataGridView.Columns[idx].Width = width;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the main grid is read, since the width handlers keep the other two grids in step
        /// with it.
        /// </summary>
        private string GetColumnsWidthsString()
        {
            string delimiter = ",";
            StringBuilder builder = new StringBuilder();


            // The format is the row header width followed by each column width, comma separated,
            // for example "41,40,40,40". SetColumnsWidthsString reads it back in the same order.
            builder.Append(m_DataGridView.RowHeadersWidth);

            for (int i = 0; i < m_DataGridView.Columns.Count; i++)
            {
                builder.Append(delimiter);
                builder.Append(m_DataGridView.Columns[i].Width);
            }
            return builder.ToString();
        }



        /// <summary>
        /// When the base does not accept the option, nothing else runs and false goes back to the
        /// caller.
        /// </summary>
        protected override bool HandleOptionPropertyChanged(string name, object value)
        {
            if (!base.HandleOptionPropertyChanged(name,value))
                return false;

            switch (name)
            {
                // The painting handlers read ShowGridLines on each paint, so invalidating all
                // three grids is enough to add or drop the borders.
                case "GridLines":
                    m_DataGridView.Invalidate();
                    m_TopDataGridView.Invalidate();
                    m_TotalGrid.Invalidate();
                    break;
            }

            return true;
        }


        /// <summary>
        /// Runs after every property change here. It looks up the tool strip item bound to
        /// TopTradesNumber by reflection and disables it in BottomArea mode, where the top grid is
        /// hidden and the count has no visible effect.
        /// </summary>
        protected override void OnPropertyChanged()
        {
            base.OnPropertyChanged();
            ToolStripItem item = MziControlHelper.GetToolStripItem(this,
                this.GetType().GetProperty("TopTradesNumber"));
            if (item != null)
                item.Enabled = this.GridAreaAppearance != AreaAppearance.BottomArea;
        }

        /// <summary>
        /// After the base succeeds, the drop-down button is set to match the saved appearance, and
        /// the main grid scrolls to row 0 when a sort is set or to its last row when unsorted,
        /// before the areas are sized.
        /// </summary>
        public override bool Initialize()
        {
            if (!base.Initialize())
                return false;

            SetAriaAppearanceToolStrip();
            if (SortOrder != SortOrder.None)
                ScroolToFirstRow();
            else
                ScrollToLastRow();
            this.SetAreaSize();

            return true;
        }

        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();

            // The skin's default style gives the colours and font for the control and for the main
            // and top grids.
            DrawStyle style = this.GetDrawStyle();

            this.BackColor = style.BackColor;
            m_DataGridView.BackColor = this.BackColor;
            m_TopDataGridView.BackColor = this.BackColor;
            m_DataGridView.BackgroundColor = this.BackColor;
            m_TopDataGridView.BackgroundColor = this.BackColor;

            this.ForeColor = style.ForeColor;
            m_DataGridView.ForeColor = this.ForeColor;
            m_TopDataGridView.ForeColor = this.ForeColor;

            this.Font = style.Font;
            m_DataGridView.Font = this.Font;
            m_TopDataGridView.Font = this.Font;
            // RowHeight is two pixels above the measured line height. Its setter rebuilds the rows
            // only when the value changes.
            RowHeight = 2 + TextRenderer.MeasureText("8", this.Font).Height;

            // The totals grid takes its font from the TotalRow style, not from the default style.
            DrawStyle totalStyle = this.GetDrawStyle("TotalRow");
            m_TotalGrid.BackgroundColor = this.BackColor;
            m_TotalGrid.Font = totalStyle.Font;

            this.SetAreaSize();

            // Each split container's back colour is set to the fore colour, so its 1 px splitter
            // shows as a line in the text colour.
            this.m_AreaSplitContainer.BackColor = ForeColor;
            this.m_MainSplitContainer.BackColor = ForeColor;

            m_ExportToExcelToolStrip.Image = ImageLoader.Load("excel.png");

            // Repaints the control so that every cell is drawn again with the new styles.
            Refresh();
        }

        /// <summary>
        /// Picks up the item the cluster now holds. It does nothing once the control is disposed.
        /// </summary>
        public override void OnClusterItemsChanged()
        {
            base.OnClusterItemsChanged();

            if (IsDisposed)
                return;

            XMziBar bar;
            // The call comes back through the bar's thread when this is called from another
            // thread. If the bar cannot be reached, the update is dropped.
            try
            {
                bar = MziGui.Application.AceBar;
                if (bar != null && bar.InvokeRequired)
                {
                    Action a = delegate() { OnClusterItemsChanged(); };
                    bar.BeginInvoke(a);
                    return;
                }
            }
            catch
            {
                return;
            }

            using (TimedLock.Lock(m_DataGridView))
            {
                // The item is set under the grid lock, so a trade update cannot run against
                // half-swapped client state.
                Item = GetActiveItem();
            }
        }

        /// <summary>
        /// Activation is passed on to the trade client through the Active property.
        /// </summary>
        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);
            this.Active = true;
        }

        protected override void OnControlDeactivated()
        {
            // Active is cleared before the base runs its own deactivation.
            this.Active = false;
            base.OnControlDeactivated();
        }

        /// <summary>
        /// Asks CoreClient for the field description of the given field symbol. A missing
        /// description or an empty symbol gives null, which InitFormatters replaces with a fixed
        /// pattern.
        /// </summary>
        private Formatter GetFieldFormatter(string symbol)
        {
            FieldInfo fieldInfo = CoreClient.GetFieldInfo(symbol, "");
            if (fieldInfo == null || fieldInfo.Symbol == "")
                return null;
            return fieldInfo.Formatter;
        }

        /// <summary>
        /// Called once from the constructor, so formatters do not follow later changes to the
        /// core's field descriptions. Times, trade counts, prices and percents use the matching
        /// field's formatter when one exists.
        /// </summary>
        private void InitFormatters()
        {
            m_DateTimeFormatter = GetFieldFormatter("UpdateTime");
            if (m_DateTimeFormatter == null)
                m_DateTimeFormatter = new Formatter("HH:mm:ss");

            m_IntegerFormatter = GetFieldFormatter("TradesCount");
            if (m_IntegerFormatter == null)
                m_IntegerFormatter = Formatter.GetDefault(typeof(int));

            m_NumberFormatter = GetFieldFormatter("Last");
            if (m_NumberFormatter == null)
                m_NumberFormatter = new Formatter("0.####");

            m_PercentFormatter = GetFieldFormatter("PercentChange");
            if (m_PercentFormatter == null)
                m_PercentFormatter = new Formatter("+0.00%;-0.00%;");

            // The volume formatter is never taken from field info; it always uses its own fixed
            // pattern.
            m_VolumeFormatter = new Formatter("#,#|#0,K|#0,,.0M|#0,,M");
        }

        /// <summary>
        /// Formats by the value's runtime type and the width in characters from PixelsToStringLen.
        /// The value must not be null, since its type is read; both callers check that first. With
        /// no formatter a default Formatter is made on each call.
        /// </summary>
        private string GetFormattedValue(Formatter formatter, object val, int width)
        {
            if (formatter == null)
                formatter = new Formatter();

            return formatter.ToString(val, val.GetType(), width);
        }

        /// <summary>
        /// Chooses the text by column index, with -1 for the row header offset. Where a column sets
        /// fmt, the formatter's result is returned; other columns return val. An index that no case
        /// handles gives empty text.
        /// </summary>
        private string GetFormattedValue(object value, int ColumnIndex, int width, bool isTopGrid)
        {
            // Null or empty values are never formatted, so the cells stay blank when there is no
            // data.
            if (value == null || value.ToString() == string.Empty)
                return string.Empty;

            string val = string.Empty;
            Formatter fmt = null;
            switch (ColumnIndex)
            {
                // A zero offset shows a fixed label in the top grid and blank in the main grid;
                // any other offset shows its number, for example -2.
                case m_LastTradeIndex:
                    val = value.ToString();
					if (Convert.ToInt32(value) == 0)
					{
						if (isTopGrid)
							val = "אחרונה";
						else
							val = string.Empty;
					}
					break;
                case m_RateChangeIndex:
                    val = value.ToString();
					// A zero percent change shows blank instead of +0.00%.
					if (Convert.ToDouble(value) == 0)
						val = string.Empty;
					else
						fmt = m_PercentFormatter;
					break;
                // Point changes are shown with the same formatter as prices, zero included.
                case m_RateChangePointsIndex:
                    val = value.ToString();
                    fmt = m_NumberFormatter;
                    break;
                 // As with the change from base, a zero change from the previous trade shows
                 // blank.
                 case m_PrevRateChangeIndex:
                    val = value.ToString();
					if (Convert.ToDouble(value) == 0)
						val = string.Empty;
					else
						fmt = m_PercentFormatter;
					break;
                case m_PrevRateChangePointsIndex:
                    val = value.ToString();
                    fmt = m_NumberFormatter;
                    break;
                // Prices use the formatter of the Last field, or the fixed fallback pattern.
                case m_RateIndex:
                    val = value.ToString();
                    fmt = m_NumberFormatter;
                    break;
                case m_TradeVolumeIndex:
                    val = value.ToString();
                    fmt = m_VolumeFormatter;
                    break;
                case m_TradeExVolumeIndex:
                    val = value.ToString();
                    fmt = m_VolumeFormatter;
                    break;
                // The formatter set here decides the time text, at the width the cell allows.
                case m_TradeTimeIndex:
                    val = DateTimeParser.ToDateTime(value).ToShortTimeString();
                    fmt = m_DateTimeFormatter;
                    break;
                case m_TradesIndex:
                    val = value.ToString();
                    fmt = m_IntegerFormatter;
                    break;
                case m_TradeStageIndex:
                    // This cast assumes the cell value is the boxed TradeStage that
                    // HandleCellValueNeeded supplies.
                    val = this.TradeStageToString((TradeStage)value);
                    break;
                // Special-trade codes are mapped to display words, not formatted.
                case m_JumboIndex:
                    val = this.SpecialTradeCodeToString(value.ToString());
                    break;
            }

            if (fmt != null)
                return this.GetFormattedValue(fmt, value, width);

            return val;
        }

        /// <summary>
        /// Maps the two known one-letter codes to display words and passes any other code through
        /// unchanged, so an empty code stays empty.
        /// </summary>
        private string SpecialTradeCodeToString(string s)
        {
            if (s == null)
                return "";
            switch (s)
            {
                case "B":
                    return "בלוק";
                case "J":
                    return "ג'מבו";
                default:
                    return s;
            }

        }

        /// <summary>
        /// Display words for the trade stages, shared by the grid painting and the CSV export
        /// through TradeStageToString.
        /// </summary>
        private static string m_theoreticStr = "תאורטי";
        private static string m_openStr = "פתיחה";
        private static string m_tradeStr = "מסחר";
        private static string m_volcloseStr = "נעילה";
        private static string m_closeStr = "סגירה";
        private static string m_endStr = "סיום";
        private static string m_baseStr = "בסיס";

        private string TradeStageToString(TradeStage ts)
        {
            // The map is built on first use and then kept. Stages that are not in it show as empty
            // text.
            if (m_TradeStageToString == null)
            {
                m_TradeStageToString = new Dictionary<TradeStage, string>();
                m_TradeStageToString.Add(TradeStage.Theoretic, m_theoreticStr);
                m_TradeStageToString.Add(TradeStage.Open, m_openStr);
                m_TradeStageToString.Add(TradeStage.Trade, m_tradeStr);
                m_TradeStageToString.Add(TradeStage.VolClose, m_volcloseStr);
                m_TradeStageToString.Add(TradeStage.Close, m_closeStr);
                m_TradeStageToString.Add(TradeStage.End, m_endStr);
                m_TradeStageToString.Add(TradeStage.Base, m_baseStr);
            }

            string res;

            if (this.m_TradeStageToString.TryGetValue(ts, out res))
                return res;

            return string.Empty;
        }
            
        #region Data

        /// <summary>
        /// Column indexes shared by the value, formatting, painting, sort and export code. They
        /// must match the order in which InitTable adds the columns; -1 is the row header column,
        /// which shows the row offset.
        /// </summary>
        private const int m_LastTradeIndex = -1;
        private const int m_TradeTimeIndex = 0;
        private const int m_RateIndex = 1;
        private const int m_TradeVolumeIndex = 2;
        private const int m_TradeExVolumeIndex = 3;
        private const int m_RateChangeIndex = 4;
        private const int m_RateChangePointsIndex = 5;
        private const int m_PrevRateChangeIndex = 6;
        private const int m_PrevRateChangePointsIndex = 7;
        private const int m_TradesIndex = 8;
        private const int m_TradeStageIndex = 9;
        private const int m_JumboIndex = 10;

        /// <summary>
        /// Built on first use by TradeStageToString and then kept.
        /// </summary>
        private Dictionary<TradeStage, string> m_TradeStageToString;

        /// <summary>
        /// Rows of the main grid in display order. SortTrades reorders it in place, and a grid row
        /// index is an index into this list.
        /// </summary>
        private TradeRowList m_TradeRowList;

        /// <summary>
        /// Rows of the top grid, rebuilt by BindTopGridData as new TradeRow objects with offsets 0,
        /// -1, -2 and so on.
        /// </summary>
        private TradeRowList m_TopTradeRowList;

        /// <summary>
        /// Current item. The Item setter writes it under the grid lock, and BindData does nothing
        /// while it is null.
        /// </summary>
        private Item  m_Item;

        /// <summary>
        /// The Base-stage trade found at the head of the last unfiltered list, or null.
        /// HandleCellValueNeeded measures the change-from-base columns from it.
        /// </summary>
        private TradeInfoEx base_ti = null;

        /// <summary>
        /// The trade the user picked in the main grid, kept by reference so that it can be found
        /// again after re-sorting. BindData stops following new trades while it is set.
        /// </summary>
        private TradeRow m_SelectedTradeRow = null;

        /// <summary>
        /// Only one client is kept at a time; the TradeClient setter registers and unregisters it
        /// with CoreClient.
        /// </summary>
        private LanralinTradeClient m_TradeClient;

        /// <summary>
        /// Kept even while there is no client, so that a client created later starts in the same
        /// state.
        /// </summary>
        private bool m_Active;

        /// <summary>
        /// Assigning the same client does nothing. Otherwise the old client is unregistered before
        /// the new one is kept, and null only unregisters.
        /// </summary>
        public LanralinTradeClient TradeClient
        {
            get { return m_TradeClient; }
            private set
            {
                if (m_TradeClient == value)
                    return;
                if (m_TradeClient != null)
                {
                    this.CoreClient.UnRegisterLanralinTradeClient(m_TradeClient);
                }
                m_TradeClient = value;
                if (m_TradeClient != null)
                {
                    // The new client takes the control's current activation state before it is
                    // registered, so a control that is not active does not start out as an active
                    // client.
                    m_TradeClient.Active = m_Active;
                    this.CoreClient.RegisterLanralinTradeClient(m_TradeClient);
                }

            }
        }



        /// <summary>
        /// Every set is copied to the current client, if any.
        /// </summary>
        private bool Active
        {
            get { return m_Active; }
            set { 
                m_Active = value;
                if (m_TradeClient != null)
                    m_TradeClient.Active = m_Active;
            }
        }

        /// <summary>
        /// It only records flags under the grid lock, whatever thread calls it; the grids are
        /// changed later by HandleDataUpdate, which moves itself to the bar's thread and reads
        /// TradeClient.Values itself.
        /// </summary>
        public void OnDataUpdate(TradeInfoExList updates, bool TotalRefresh)
        {
            using (TimedLock.Lock(m_DataGridView))
            {
                m_TradesChanged = true;
                // A total refresh asked for by any batch stays set until the next bind.
                m_TotalRefresh = m_TotalRefresh || TotalRefresh;
                // Only the first update after a new Item is handled at once. Every later update
                // just sets the flags and waits for the GUI timer, so a burst of updates costs one
                // rebind per tick.
                if (m_MainItemFirstChanged)
                {
                    m_MainItemFirstChanged = false;
                    HandleDataUpdate();
                }
            }

        }

        /// <summary>
        /// The whole change runs under the grid lock, so a trade update cannot see the new item
        /// with the old client. Setting the same item does nothing, so there is no resubscription
        /// or reset.
        /// </summary>
        public Item Item
        {
            get { return m_Item; }
            set
            {
                using (TimedLock.Lock(m_DataGridView))
                {

                    if (this.m_Item == value)
                        return;

                    this.m_Item = value;

                    // Setting TradeClient unregisters the old client from CoreClient before the
                    // new one is registered, so there is never more than one client per control.
                    if (m_Item == null)
                        TradeClient = null;
                    else
                    TradeClient = new LanralinTradeClient(
                        this.m_Item,
                        this);

                    // CoreClient is asked to deliver trade updates now, so the new client's first
                    // batch need not wait for its normal schedule.
                    CoreClient.ForceTradeUpdatesNow();
                    // This flag is set after the forced update is requested and after the new
                    // client is registered. OnDataUpdate clears it and handles that first batch
                    // right away, not waiting for the 500 ms timer.
                    m_MainItemFirstChanged = true;
                    // The grids are emptied last. ResetData may move itself to the bar's thread
                    // with BeginInvoke and then runs after this lock is released.
                    ResetData();
                }
            }
        }

        /// <summary>
        /// A null list, as when no client exists, empties everything. Otherwise the list is swapped
        /// in under the lock and bound; reset=true forces a full rebuild of the rows. The areas are
        /// then resized and the appearance set again, because the top grid's row count decides
        /// whether its panel is collapsed.
        /// </summary>
        private void DoDataUpdate(TradeInfoExList list, bool reset)
        {
            if (list == null)
            {
                ResetData();
                return;
            }

            using (TimedLock.Lock(m_DataGridView))
            {
                this.m_TradesList = list;
            }

            BindData(reset);
            SetAreaSize();
            SetGridAreaAppearance(this.m_GridAreaAppearance);
        }

        #endregion Data

        /// <summary>
        /// Each tick, every 500 ms as set in the constructor, checks the flags, so updates are
        /// drawn in batches.
        /// </summary>
        protected override void HandleGuiTimer(object sender, EventArgs e)
        {
            base.HandleGuiTimer(sender, e);
            HandleDataUpdate();
        }

        /// <summary>
        /// Must run on the bar's thread, since it changes grids; called from elsewhere, it queues
        /// itself there and returns. If the bar cannot be read, the call returns before the flags
        /// are cleared, so the next tick still sees them.
        /// </summary>
        private void HandleDataUpdate()
        {
            XMziBar bar;
            try
            {
                bar = MziGui.Application.AceBar;
                if (bar != null && bar.InvokeRequired)
                {
                    Action a = delegate() { HandleDataUpdate(); };
                    bar.BeginInvoke(a);
                    return;
                }
            }
            catch
            {
                return;
            }

            bool changed = false;
            bool total = false;
            TradeInfoExList list = null;
            using (TimedLock.Lock(m_DataGridView))
            {
                // A total refresh counts as a change even when no new trades were flagged. Both
                // flags are read and cleared under the same lock that OnDataUpdate writes them
                // under, so an update that arrives between the read and the clear is not lost.
                changed = m_TradesChanged || m_TotalRefresh;
                total = m_TotalRefresh;

                // The flags are cleared before the list is rebound, outside the lock. An update
                // that comes in while binding sets them again, and the next timer tick picks it
                // up.
                m_TradesChanged = m_TotalRefresh = false;

                // The client's values are read under the lock. With no client the list stays null,
                // and DoDataUpdate then empties the grids.
                if (TradeClient != null)
                    list = TradeClient.Values;
            }
            if (changed)
            {
                // The base trade is taken only when the first item of the unfiltered list is a
                // Base-stage trade. It is captured before the real-trades filter runs, so the
                // change columns can still measure from it when the filter drops it from the shown
                // list.
                if (list != null && list.Count > 0 && list[0].TradeStage == TradeStage.Base)
                {
                    base_ti = list[0];
                }
                else
                    base_ti = null;
                // The filter is applied to a new list built by GetRealTradesList. The client's own
                // Values list is never cut down here.
                if (m_RealTradesOnly)
                    list = GetRealTradesList(list);
                DoDataUpdate(list, total);
            }
        }

        /// <summary>
        /// Empties the stored list, both row lists and all three grids under the lock, then resizes
        /// the areas. Like HandleDataUpdate, it first moves itself to the bar's thread.
        /// </summary>
        private void ResetData()
        {
            XMziBar bar;
            try
            {
                bar = MziGui.Application.AceBar;
                if (bar != null && bar.InvokeRequired)
                {
                    Action a = delegate() { ResetData(); };
                    bar.BeginInvoke(a);
                    return;
                }
            }
            catch
            {
                return;
            }

            using (TimedLock.Lock(m_DataGridView))
            {
                if (m_TradesList != null)
                    this.m_TradesList.Clear();
                this.m_DataGridView.Rows.Clear();
                // After Rows.Clear the row count is also set to 0, so the virtual grid has no rows
                // to ask values for.
                this.m_DataGridView.RowCount = 0;
                if (m_TradeRowList != null)
                    this.m_TradeRowList.Clear();
                this.m_TopDataGridView.Rows.Clear();
                this.m_TopDataGridView.RowCount = 0;
                this.m_TopTradeRowList.Clear();
                this.m_TotalGrid.Rows.Clear();
                this.m_TotalGrid.RowCount = 0;
            }
            SetAreaSize();
            SetGridAreaAppearance(this.m_GridAreaAppearance);
        }

        /// <summary>
        /// Runs when RealTradesOnly changes. With no client nothing changes, and base_ti stays as
        /// HandleDataUpdate last set it.
        /// </summary>
        private void DoDataFilter(bool realOnly)
        {
            TradeInfoExList list = null;
            using (TimedLock.Lock(m_DataGridView))
            {
                if (TradeClient == null)
                    return;
                list = TradeClient.Values;
            }
            if (realOnly)
                list = GetRealTradesList(list);
            DoDataUpdate(list, true);
        }

        /// <summary>
        /// Keeps the trades in list order. An empty input gives an empty list, and null gives null
        /// so that DoDataUpdate empties the grids.
        /// </summary>
        private TradeInfoExList GetRealTradesList(TradeInfoExList list)
        {
            if (list == null)
                return null;

            TradeInfoExList res = new TradeInfoExList();

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].IsRealTrade())
                    res.Add(list[i]);
            }
            return res;
        }
        
        #region Grids Binding

        /// <summary>
        /// Incremental bind with no forced reset.
        /// </summary>
        private void BindData()
        {
            BindData(false);
        }

        /// <summary>
        /// Returns with nothing changed while no item is set or no list was supplied. The top and
        /// totals grids are refreshed after the main grid, outside this lock.
        /// </summary>
        private void BindData(bool reset)
        {
            using (TimedLock.Lock(m_DataGridView))
            {
                if ((m_Item == null) || (this.m_TradesList == null))
                    return;

                // Counts partly shown rows too, so a row that is cut off at the bottom still
                // counts as in view.
                int DisplayedCount = this.m_DataGridView.DisplayedRowCount(true);
                // This is the index one past the last shown row, taken before RowCount changes.
                // The follow test in ascending order compares it with the old row count.
                int LastScrolledRow = this.m_DataGridView.FirstDisplayedScrollingRowIndex + DisplayedCount;

                bool ScrollToLastRow = false;

                // The view follows new trades only when nothing is selected and the order is by
                // trade time or unsorted. In descending order it follows only if the first row is
                // in view. Otherwise it follows only if the last row was in view before the
                // update.
                if (m_SelectedTradeRow == null)
                {
                    if (this.TradeRowSortType == TradeRowSortType.TradeTime || this.SortOrder == SortOrder.None)
                    {
                        if (m_SortOrder == SortOrder.Descending)
                        {
                            ScrollToLastRow = this.m_DataGridView.FirstDisplayedScrollingRowIndex == 0;
                        }
                        else
                        {
                            if (LastScrolledRow >= this.m_DataGridView.RowCount)
                                ScrollToLastRow = true;
                        }
                    }
                }



                // The grid is rebuilt from scratch on a reset, or when the source list is shorter
                // than the rows already built, for example after a filter or a new item. Otherwise
                // trades are only appended from index m_TradeRowList.Count onward, which assumes
                // the source list only grows at its end.
                bool fillData = reset || this.m_TradesList.Count < m_TradeRowList.Count;
                if (fillData)
                {
                    // RowCount is dropped to zero before the row list is replaced. In virtual mode
                    // the grid then asks for no cell values against the new list while its old row
                    // count still stands.
                    this.m_DataGridView.RowCount = 0;
                    this.m_TradeRowList = TradesToTradesRowList(this.m_TradesList);
                    this.m_DataGridView.Rows.Clear();
                    // A full rebuild makes new TradeRow objects, so the old selected row would no
                    // longer be found by reference. The selection is dropped, and the view scrolls
                    // to the newest trade.
                    this.m_SelectedTradeRow = null;

                    ScrollToLastRow = true;
                }
                else
                {
                    TradeInfoExList list = this.m_TradesList;
                    // For example, with 120 rows built and a list of 123 trades, only trades 120,
                    // 121 and 122 are added, and the whole list is then sorted again.
                    for (int i = m_TradeRowList.Count; i < list.Count; i++)
                    {
                        m_TradeRowList.AddTrade(list[i]);
                    }
                }

                // In virtual mode this count is all the grid knows of the data; each cell is then
                // asked for through CellValueNeeded.
                this.m_DataGridView.RowCount = GetRowsCount();
                SortTrades();

                if (fillData)
                {
                    // After a rebuild any highlighted cells are cleared too, since they belong to
                    // rows that no longer match.
                    DeselectRow(this.m_DataGridView);
                }

                // The selection is kept only while its row is still on screen after sorting. Once
                // new trades push it out of view, it is cleared, so the view is not pinned to an
                // old trade.
                if (m_SelectedTradeRow != null)
                {
                    int idx = GetTradeRowIndex(m_SelectedTradeRow);
                    if (IsDisplayedRow(m_DataGridView, idx))
                        SelectRow(m_DataGridView, idx);
                    else
                        DeselectRow(m_DataGridView);
                }
                else if (ScrollToLastRow)
                    ScrollToLastUpdate(this.m_DataGridView);

            }
            BindTopGridData();
            BindTotalGridData();
        }

        /// <summary>
        /// For example, with TopTradesNumber 5 and 3 trade rows, the top grid gets 3 rows with
        /// offsets 0, -1 and -2. The top rows are new TradeRow objects, so they never match a main
        /// grid row by reference.
        /// </summary>
        private void BindTopGridData()
        {
           
            using (TimedLock.Lock(m_DataGridView))
            {
                int cnt = 0;
                m_TopTradeRowList.Clear();
                if (m_SortOrder == SortOrder.Descending)
                {
                    // In descending order the newest trades are at the head of the list. In any
                    // other order they are taken from the tail, so the top area always shows the
                    // latest TopTradesNumber trades.
                    for (int i = 0; i < m_TradeRowList.Count && m_TopTradeRowList.Count < this.TopTradesNumber; i++)
                    {
                        // Row offsets are 0, -1, -2 and so on. The newest top row gets 0, which
                        // GetFormattedValue shows as the "latest" label in the top grid and as
                        // blank in the main grid.
                        int d = cnt * -1;
                        m_TopTradeRowList.Add(new TradeRow(m_TradeRowList[i].TradeInfo, d));

                        cnt++;
                    }
                }
                else
                {
                    for (int i = m_TradeRowList.Count - 1; i >= 0  && m_TopTradeRowList.Count < this.TopTradesNumber; i--)
                    {
                        int d = cnt * -1;
                        m_TopTradeRowList.Add(new TradeRow(m_TradeRowList[i].TradeInfo, d));

                        cnt++;
                    }
                }

                // Refresh makes the virtual grid ask again for every shown cell, since the row
                // objects behind each index have changed.
                m_TopDataGridView.RowCount = m_TopTradeRowList.Count;
                m_TopDataGridView.Refresh();
            }
        }

        /// <summary>
        /// The totals grid gets its one row once any trade row exists. It is not set back to zero
        /// here; only ResetData empties it.
        /// </summary>
        private void BindTotalGridData()
        {
           
            using (TimedLock.Lock(m_DataGridView))
            {
                if (m_TradeRowList.Count > 0)
                    m_TotalGrid.RowCount = 1;
                m_TotalGrid.Refresh();
            }
        }
        #endregion Grids Binding

        #region Grids Handlers

        /// <summary>
        /// Clearing the rows and restoring the same counts makes the main and top grids recreate
        /// their virtual rows from the row templates, so a new height takes effect.
        /// </summary>
        private void RebuildRows()
        {

            using (TimedLock.Lock(m_DataGridView))
            {
                int cnt = m_DataGridView.Rows.Count;
                int cnt2 = m_TopDataGridView.Rows.Count;
                // The selected row's index is found before the rows are cleared, and the row is
                // selected again after the re-sort.
                int selected = GetTradeRowIndex(this.m_SelectedTradeRow);

                m_DataGridView.Rows.Clear();
                m_TopDataGridView.Rows.Clear();

                m_DataGridView.RowCount = cnt;
                m_TopDataGridView.RowCount = cnt2;

                SortTrades();

                SelectRow(m_DataGridView, selected);
                m_TopDataGridView.Refresh();
            }
        }

        /// <summary>
        /// The main list's count, which is 0 for an empty list.
        /// </summary>
        private int GetRowsCount()
        {
            int rows = 0;
            using (TimedLock.Lock(m_DataGridView))
            {
                if (m_TradeRowList.Count > 0)
                    rows = m_TradeRowList.Count;
            }
            return rows;

        }

        /// <summary>
        /// Scrolls so that the newest trade shows: row 0 in descending order and the last row
        /// otherwise. Setting FirstDisplayedScrollingRowIndex can throw, for example when the grid
        /// has no room to show rows; the error is swallowed and false comes back.
        /// </summary>
        private bool ScrollToLastUpdate(DataGridView grid)
        {
            if (grid == null)
                return false;
            if (grid.RowCount > 0)
            {
                try
                {
                    int idx = grid.RowCount - 1;
                    if (m_SortOrder == SortOrder.Descending)
                        idx = 0;
                    grid.FirstDisplayedScrollingRowIndex = idx;
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Rejects indexes past the end. Any exception from the scroll setter is swallowed and
        /// false comes back, so callers can ignore the result.
        /// </summary>
        private bool ScrollToRow(int rowIndex)
        {
            using (TimedLock.Lock(m_DataGridView))
            {
                if ((m_DataGridView.RowCount > 0)
                     && (m_DataGridView.RowCount > rowIndex))
                {
                    try
                    {
                        m_DataGridView.FirstDisplayedScrollingRowIndex = rowIndex;
                        return true;
                    }
                    catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// An empty grid gives -1 here, which the row count test in ScrollToRow rejects.
        /// </summary>
        private bool ScrollToLastRow()
        {
            return this.ScrollToRow(m_DataGridView.RowCount - 1);
        }

        private bool ScroolToFirstRow()
        {

            return this.ScrollToRow(0);
        }

        #endregion Grids Handlers

        #region Data transforamtions

        /// <summary>
        /// Builds rows in list order through AddTrade, so a full rebuild and an append pass feed
        /// AddTrade the same trades in the same order.
        /// </summary>
        private TradeRowList TradesToTradesRowList(TradeInfoExList tradeList)
        {
            TradeRowList  tradeRowList = new TradeRowList();
            for (int i = 0; i < tradeList.Count; i++)
            {
                tradeRowList.AddTrade(tradeList[i]);
            }
            return tradeRowList;
        }

        /// <summary>
        /// Builds the export text: a title line naming the item, a header line, one line per main
        /// grid row in its current order and, when the totals row is on and filled, a blank line
        /// and the totals line. Every field, the last one included, is followed by a comma.
        /// </summary>
        private string DataToCSV()
        {
            StringBuilder csv = new StringBuilder();

            if (Item == null)
                csv.Append("לא נבחר נייר");
            else
                csv.Append(string.Format("נתונים עבור {0}", Item));

            csv.Append("\r\n");

            using (TimedLock.Lock(m_DataGridView))
            {

                foreach (DataGridViewColumn column in m_DataGridView.Columns)
                {
                    // Multi-line headers are flattened with "|" so that the header stays on one
                    // CSV row.
                    string header = column.HeaderText.Replace("\n", "|");
                    csv.Append(header);
                    csv.Append(",");
                }
                csv.Append("\r\n");

                DataGridViewRowCollection rows = m_DataGridView.Rows;

                for (int i = 0; i < rows.Count; i++)
                {
                    // Reading Value on a virtual-mode cell raises CellValueNeeded, so the raw
                    // values from HandleCellValueNeeded are written, and numbers do not pass
                    // through the grid formatters.
                    DataGridViewCellCollection cells = rows[i].Cells;

                    for (int j = 0; j < cells.Count; j++)
                    {
                        // The export reads the main grid's own row cells in their current sort
                        // order. Commas are removed and line breaks become "|" so that each trade
                        // stays on one CSV line.
                        string datum = cells[j].Value.ToString();
                        if (datum != string.Empty)
                        {
                            switch (j)
                            {
                                // Stage and special-code cells get the same display words as the
                                // grid shows.
                                case m_TradeStageIndex:
                                    datum = this.TradeStageToString((TradeStage)cells[j].Value);
                                    break;
                                case m_JumboIndex:
                                    datum = this.SpecialTradeCodeToString(datum);
                                    break;
                                default:
                                    {

                                        datum = datum.Replace("\r\n", "|");
                                        datum = datum.Replace("\n", "|");
                                        datum = datum.Replace(",", "");
                                        break;
                                    }
                            }
                        }
                        csv.Append(datum);
                        csv.Append(",");
                    }
                    csv.Append("\r\n");
                }

                // Add Total Row
                if (this.m_TotalRow && m_TotalGrid.RowCount > 0)
                {
                    csv.Append("\r\n");
                    DataGridViewCellCollection totalCells = m_TotalGrid.Rows[0].Cells;

                    for (int i = 0; i < totalCells.Count; i++)
                    {
                        string datum = string.Empty;
                        // The label goes in the first column's field, which
                        // HandleCellTotalValueNeeded leaves empty for the totals row.
                        if (i == 0)
                            datum = "סה\"כ";
                        else
                            if (totalCells[i].Value != null)
                            datum = totalCells[i].Value.ToString();

                        datum = datum.Replace("\r\n", "|");
                        datum = datum.Replace("\n", "|");
                        datum = datum.Replace(",", "");
                        csv.Append(datum);
                        csv.Append(",");
                    }
                    csv.Append("\r\n");
                }


                return csv.ToString();
            }
        }
        #endregion Data transforamtions

        #region ICloneable Members

        /// <summary>
        /// The base makes the copy; each setting is then assigned through its property so that the
        /// copy's grids and layout react to it.
        /// </summary>
        public override object Clone()
        {

            TradesControl rep =
                base.Clone() as TradesControl;

            rep.TopTradesNumber = TopTradesNumber;
            rep.TotalRow = TotalRow;
            rep.GridAreaAppearance = GridAreaAppearance;
            // SortOrder is copied before TradeRowSortType, and both run SortTrades. Item is set
            // last, so the copy subscribes with its settings already in place.
            rep.SortOrder = SortOrder;
            rep.TradeRowSortType = TradeRowSortType;
            rep.ColumnsWidths = ColumnsWidths;

            rep.Item = Item;

            return rep;

        }

        #endregion ICloneable Members

        #region Size Appearance Behavior

        /// <summary>
        /// Wired to FontChanged, SizeChanged and VisibleChanged, so the areas are laid out again
        /// after any of them.
        /// </summary>
        private void HandleSizeChanged(object sender, EventArgs e)
        {
            
            SetAreaSize();
        }

        /// <summary>
        /// Top area first, then the totals row.
        /// </summary>
        private void SetAreaSize()
        {
            SetTopGridAreaSize();
            SetTotalGridAreaSize();
        }

        private void SetTopGridAreaSize()
        {
            // Layout is skipped while hidden or zero-sized, since the measured rectangles are
            // empty then. The VisibleChanged and SizeChanged handlers run it again later.
            if (!this.Visible ||
                this.Width == 0 ||
                this.Height == 0)
                return;
            //   *                 *******
            //   *   topgrid       *topgrid
            //   *******************
            //   *maingrid
            //   *
            //   *
            //
            using (TimedLock.Lock(m_DataGridView))
            {
                int height = 0;
                if (m_TopDataGridView.RowCount > 0)
                {
                    // The top area's height is the header height plus the tallest shown row times
                    // (RowCount + 2). For example, 5 rows of 18 px under a 20 px header give 20 +
                    // 18 * 7 = 146 px. That is capped at one pixel less than the split container.
                    height = m_TopDataGridView.GetCellDisplayRectangle(-1, 0, false).Height;
                    int rowHeight = 0;
                    // The grid is undocked while its rows are measured and docked to Fill again
                    // before the splitter moves.
                    m_TopDataGridView.Dock = DockStyle.None;
                    for (int i = 0; i < m_TopDataGridView.RowCount; i++)
                    {
                        int h = m_TopDataGridView.GetRowDisplayRectangle(i, false).Height;
                        if (h > rowHeight)
                            rowHeight = h;
                    }
                    // Rows that are not yet laid out measure 0, so 22 px is used as their height.
                    if (rowHeight == 0)
                        rowHeight = 22;
                    if (rowHeight > 0)
                        height += rowHeight * (m_TopDataGridView.RowCount + 2);
                }
                else
                {
                    // With no top rows the top panel is hidden and the height stays 0.
                    this.m_AreaSplitContainer.Panel1Collapsed = true;
                }

                if (height >= this.m_AreaSplitContainer.Height)
                    height = m_AreaSplitContainer.Height - 1;
                if (height < 0)
                    height = 0;
                    m_TopDataGridView.Dock = DockStyle.Fill;

                try
                {
                    // SplitterDistance throws when the value breaks the panel minimum sizes, such
                    // as Panel1MinSize of 40. The old split is kept in that case.
                    this.m_AreaSplitContainer.SplitterDistance = height;

                }
                catch
                { }
            }
        }

        /// <summary>
        /// Runs only while the totals row is on and filled. Any layout exception is ignored, and
        /// the previous split stays.
        /// </summary>
        private void SetTotalGridAreaSize()
        {
            if (TotalRow && m_TotalGrid.RowCount > 0)
            {
                try
                {
                    Size size = TextRenderer.MeasureText("8", m_TotalGrid.Font);
                    // A scale of 1.0 keeps the row exactly as high as the measured text.
                    double res = 1.0;
                    int height = (int)(size.Height * res);

                    m_TotalGrid.Rows[0].Height = height;
                    // The total panel is kept exactly one text line high by moving the splitter,
                    // while the main panel takes the rest. For example, a 504 px container and a
                    // 13 px line put the splitter at 491.
                    this.m_MainSplitContainer.SplitterDistance = m_MainSplitContainer.Height - height;

                    // Keeps the grid's only row as the first shown one.
                    m_TotalGrid.FirstDisplayedScrollingRowIndex = m_TotalGrid.RowCount - 1;
                }
                catch { }
            }
        }

        #endregion Size Appearance Behavior

        #region UI Events Handlers

        /// <summary>
        /// Copies the text and image of the menu entry that matches the current appearance to the
        /// drop-down button; BottomArea and any other value use the main entry.
        /// </summary>
        private void SetAriaAppearanceToolStrip()
        {
            switch (this.GridAreaAppearance)
            {
                case AreaAppearance.All:
                    AriaAppearanceToolStrip.Text = ShowAllToolStrip.Text;
                    AriaAppearanceToolStrip.Image = ShowAllToolStrip.Image;
                    break;
                case AreaAppearance.TopAreal:
                    AriaAppearanceToolStrip.Text = ShowLastToolStrip.Text;
                    AriaAppearanceToolStrip.Image = ShowLastToolStrip.Image;
                    break;
                default:
                    AriaAppearanceToolStrip.Text = ShowMainToolStrip.Text;
                    AriaAppearanceToolStrip.Image = ShowMainToolStrip.Image;
                    break;
            }
        }

        /// <summary>
        /// Each click sets the property first, which lays out the areas, and then relabels the
        /// button. The third entry, and any other item, selects BottomArea.
        /// </summary>
        private void AriaAppearanceToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem == this.ShowAllToolStrip)
            {
                this.GridAreaAppearance = AreaAppearance.All;
                AriaAppearanceToolStrip.Text = ShowAllToolStrip.Text;
                AriaAppearanceToolStrip.Image = ShowAllToolStrip.Image;
            }
            else if (e.ClickedItem == this.ShowLastToolStrip)
            {
                this.GridAreaAppearance = AreaAppearance.TopAreal;
                AriaAppearanceToolStrip.Text = ShowLastToolStrip.Text;
                AriaAppearanceToolStrip.Image = ShowLastToolStrip.Image;
            }
            else
            {
                this.GridAreaAppearance = AreaAppearance.BottomArea;
                AriaAppearanceToolStrip.Text = ShowMainToolStrip.Text;
                AriaAppearanceToolStrip.Image = ShowMainToolStrip.Image;
            }
        }

        private void Handlem_ExportToExcelToolStripClick(object sender, EventArgs e)
        {
            ExportToExcel();
        }

        /// <summary>
        /// Offers the default name in a save dialog, and a cancel ends the export.
        /// Encoding.Default, the system's ANSI code page on .NET Framework, is passed to the
        /// writer; a failed write is shown to the user and logged.
        /// </summary>
        public void ExportToExcel()
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = "csv";
            dlg.Filter = "Object File(*.csv)|*.csv";
            dlg.FileName = ExcelFileName;
            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            string filename = dlg.FileName;
            // Files may not be written into the application's system folder. The user is told, and
            // nothing is written.
            if (AceFile.Instance.IsSysPath(filename))
            {
                string message = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
                AceMessageBox.Show(MziGui.Application.Caption, message);
                return;
            }

            // The text is built only after the path has been accepted.
            string airs = DataToCSV();

            if (!AceFile.Instance.TryWriteUserFile(null, filename, airs, Encoding.Default))
            {
                AceMessageBox.Show("עסקאות", "לא ניתן לכתוב לקובץ " + filename);
                AceLogger.WriteError("Trades: fail to write file {0}", filename);
                return;
            }

            // A successful export opens the file with its default program.
            FensaVio.Misc.RunProcess(filename, false);
        }

        #endregion UI Events Handlers

        #region Grids Appearance

        /// <summary>
        /// Clears and adds the eleven columns in the order of the index constants. Widths are
        /// multiples of one digit's width, for example 5 × 7 px = 35 px, with 6 digits for the
        /// previous-change-points column. The first two columns are frozen so that they stay in
        /// view when the others scroll.
        /// </summary>
        private void InitTable(DataGridView grid)
        {
            Size size1 = TextRenderer.MeasureText("8", grid.Font);
            
            int width = size1.Width;  
            grid.Columns.Clear();

            DataGridViewTextBoxColumn m_Index = new DataGridViewTextBoxColumn();
            m_Index.Name = "TradeTime";
            m_Index.HeaderText = "זמן";
            m_Index.Width = 5 * width;
            m_Index.Frozen = true;
            grid.Columns.Add(m_Index);

            DataGridViewTextBoxColumn m_Rate = new DataGridViewTextBoxColumn();
            m_Rate.Name = "Rate";
            m_Rate.HeaderText = "שער";
            m_Rate.Width = 5 * width;
            m_Rate.Frozen = true;
            grid.Columns.Add(m_Rate);

            DataGridViewTextBoxColumn m_TradeVolume = new DataGridViewTextBoxColumn();
            m_TradeVolume.HeaderText = "כמות";
            
            m_TradeVolume.Name = "TradeVolume";
            m_TradeVolume.Width = 5 * width;
            grid.Columns.Add(m_TradeVolume);

            DataGridViewTextBoxColumn m_TradeExVolume = new DataGridViewTextBoxColumn();
            m_TradeExVolume.HeaderText = "תמורה";
            m_TradeExVolume.Name = "TradeExVolume";
            m_TradeExVolume.Width = 5 * width;
            grid.Columns.Add(m_TradeExVolume);

            DataGridViewTextBoxColumn m_RateChange = new DataGridViewTextBoxColumn();
            m_RateChange.HeaderText = "שינוי\nמבסיס";
            m_RateChange.Name = "RateChange";
            m_RateChange.Width = 5 * width;
            grid.Columns.Add(m_RateChange);

            DataGridViewTextBoxColumn m_RateChangePoints = new DataGridViewTextBoxColumn();
            m_RateChangePoints.HeaderText = "שינוי\nבנקודות";
            m_RateChangePoints.Name = "RateChangePoints";
            m_RateChangePoints.Width = 5 * width;
            grid.Columns.Add(m_RateChangePoints);

            DataGridViewTextBoxColumn m_PrevRateChange = new DataGridViewTextBoxColumn();
            m_PrevRateChange.HeaderText = "שינוי\nמקודם";
            m_PrevRateChange.Name = "PrevRateChange";
            m_PrevRateChange.Width = 5 * width;
            grid.Columns.Add(m_PrevRateChange);

            DataGridViewTextBoxColumn m_PrevRateChangePoints = new DataGridViewTextBoxColumn();
            m_PrevRateChangePoints.HeaderText = "שינוי נק\nמקודם";
            m_PrevRateChangePoints.Name = "PrevRateChangePoints";
            m_PrevRateChangePoints.Width = 6 * width;
            grid.Columns.Add(m_PrevRateChangePoints);

            DataGridViewTextBoxColumn m_Trades = new DataGridViewTextBoxColumn();
            m_Trades.HeaderText = "עיסקות";
            m_Trades.Name = "Trades";
            m_Trades.Width = 5 * width;
            grid.Columns.Add(m_Trades);

            DataGridViewTextBoxColumn m_TradeStage = new DataGridViewTextBoxColumn();
            m_TradeStage.HeaderText = "שלב\nמסחר";
            m_TradeStage.Name = "TradeStage";
            m_TradeStage.Width = 5 * width;
            grid.Columns.Add(m_TradeStage);

            DataGridViewTextBoxColumn jumbo = new DataGridViewTextBoxColumn();
            jumbo.HeaderText = "מיוחדת";
            jumbo.Name = "Jumbo";
            jumbo.Width = 5 * width;
            grid.Columns.Add(jumbo);


            // Every grid is in virtual mode. Rows are never stored, and values come from
            // CellValueNeeded on demand.
            grid.RowCount = 0;
            grid.RowTemplate.Height = m_RowHeight;

            // InitTable runs once per grid in the constructor; a second call would add each
            // handler again.
            grid.CellValueNeeded += new DataGridViewCellValueEventHandler(HandleCellValueNeeded);
            grid.CellPainting += new DataGridViewCellPaintingEventHandler(HandleCellPainting);
            grid.SelectionChanged += new EventHandler(HandleSelectionChanged);
            grid.Scroll += new ScrollEventHandler(grid_Scroll);

        }

        /// <summary>
        /// Drops the selection once every selected row has scrolled out of view, so BindData's
        /// follow logic is no longer held back by it.
        /// </summary>
        void grid_Scroll(object sender, ScrollEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || grid.RowCount == 0 || grid.SelectedRows.Count == 0)
                return;
            
            bool isDislayed = false;
            for (int i = 0; i < grid.SelectedRows.Count && !isDislayed; i++)
                isDislayed = IsDisplayedRow(grid, grid.SelectedRows[i].Index);
            
            if (!isDislayed)
                DeselectRow(grid);
        }
        /// <summary>
        /// For example, a first shown row of 40 and 20 rows shown give rows 40 to 59.
        /// </summary>
        private bool IsDisplayedRow(DataGridView grid, int rowidx)
        {
            if (grid == null || grid.RowCount == 0)
                return false;
            int frd = grid.FirstDisplayedScrollingRowIndex;
            // The shown row count is always taken from the main grid, even when the top grid is
            // tested.
            int lrd = frd + m_DataGridView.DisplayedRowCount(true) - 1;
            return (rowidx >= frd && rowidx <= lrd);
        }
        /// <summary>
        /// Clears the highlight and the remembered trade, whichever grid is passed.
        /// </summary>
        private void DeselectRow(DataGridView grid)
        {
            foreach (DataGridViewCell cell in grid.SelectedCells)
                cell.Selected = false;
            m_SelectedTradeRow = null;
        }
        /// <summary>
        /// Out-of-range indexes, such as -1 from GetTradeRowIndex for a row that is gone, are
        /// ignored.
        /// </summary>
        private void SelectRow(DataGridView grid, int idx)
        {
            if (idx >= 0 && idx < grid.Rows.Count)
                grid.Rows[idx].Selected = true;
        }

        private void HandleSelectionChanged(object sender, EventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || grid.SelectedCells.Count == 0)
                return;

            // The totals row is never recorded as the selected trade.
            if (grid == m_TotalGrid)
                return;

            // With MultiSelect off in every grid, the first selected cell gives the row, and the
            // whole row is then highlighted.
            int row = grid.SelectedCells[0].RowIndex;
            if (row >= 0 && row < grid.Rows.Count)
            {
                grid.Rows[row].Selected = true;
                // The selection is kept as a TradeRow reference so that it survives re-sorting.
                // GetTradeRowIndex finds it again by reference.
                m_SelectedTradeRow = GetRowData(row, false);
            }
        }

        /// <summary>
        /// Cycles None to Ascending to Descending, and Descending falls back to the None default.
        /// </summary>
        private SortOrder GetNextSortOrder(SortOrder order)
        {
            SortOrder newOrder = SortOrder.None;

            if (order == SortOrder.Ascending)
                newOrder = SortOrder.Descending;
            else if (order == SortOrder.None)
                newOrder = SortOrder.Ascending;
            return newOrder;
        }

        /// <summary>
        /// Maps a column index to its sort key, with -1 for the row header. Column 0, the time
        /// column, gets TradeTime through the default.
        /// </summary>
        private TradeRowSortType GetSortType(int columnIndex)
        {
            TradeRowSortType res = TradeRowSortType.TradeTime;

            switch (columnIndex)
            {
                case m_LastTradeIndex:
                    res = TradeRowSortType.LastTrade;
                    break;
                case m_RateIndex:
                    res = TradeRowSortType.Rate;
                    break;
                case m_TradeVolumeIndex:
                    res = TradeRowSortType.TradeVolume;
                    break;
                case m_TradeExVolumeIndex:
                    res = TradeRowSortType.TradeExVolume;
                    break;
                case m_RateChangeIndex:
                    res = TradeRowSortType.RateChange;
                    break;
                case m_RateChangePointsIndex:
                    res = TradeRowSortType.RateChangePoints;
                    break;
                case m_PrevRateChangeIndex:
                    res = TradeRowSortType.PrevRateChange;
                    break;
                case m_PrevRateChangePointsIndex:
                    res = TradeRowSortType.PrevRateChangePoints;
                    break;
                case m_TradesIndex:
                    res = TradeRowSortType.Trades;
                    break;
                case m_TradeStageIndex:
                    res = TradeRowSortType.TradeStage;
                    break;
                case m_JumboIndex:
                    res = TradeRowSortType.Jumbo;
                    break;
                
            }
            return res;
        }
        private void m_DataGridView_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            // Column indexes that are not mapped, including the row header column at -1 (which
            // GetSortType maps to LastTrade), fall back to sorting by TradeTime.
            TradeRowSortType newType = GetSortType(e.ColumnIndex);
            // A click on a new column restarts the cycle from None, so its first click gives
            // Ascending. Clicks on the same column go Ascending, Descending, None, and then
            // Ascending again.
            if (newType != m_TradeRowSortType)
                m_SortOrder = SortOrder.None;

            m_TradeRowSortType = newType;

            // This writes the fields directly and skips the SortOrder and TradeRowSortType
            // setters. OnPropertyChanged is not raised, so a column click does not mark the
            // saveable sort as changed.
            m_SortOrder = GetNextSortOrder(m_SortOrder);

            // The view jumps to row 0 after each click so that the head of the new order is shown.
            SortTrades();
            if (m_DataGridView.RowCount > 0)
                m_DataGridView.FirstDisplayedScrollingRowIndex = 0;
        }

        /// <summary>
        /// Sorts the main list in place and repaints the main grid; the top list is not sorted
        /// here.
        /// </summary>
        private void SortTrades()
        {
            using (TimedLock.Lock(m_DataGridView))
            {
                if (m_SortOrder == SortOrder.None)
                {
                    // Without a chosen order the rows fall back to ascending by LastTrade, not to
                    // trade time.
                    m_TradeRowList.Sort(SortOrder.Ascending, TradeRowSortType.LastTrade);
                }
                else
                    m_TradeRowList.Sort(m_SortOrder, m_TradeRowSortType);
                m_DataGridView.Refresh();
            }
        }

        /// <summary>
        /// The marker for the current order: v for descending, ^ for ascending and empty otherwise.
        /// </summary>
        private string GetSortOrderChar()
        {
            string s = string.Empty;
            if (m_SortOrder == SortOrder.Descending)
                s = "v";
            else if (m_SortOrder == SortOrder.Ascending)
                s = "^";
            return s;
        }

        /// <summary>
        /// Writes the fields directly, so no property change is raised; SortTrades then orders by
        /// LastTrade ascending.
        /// </summary>
        public void ResetSort()
        {
            m_SortOrder = SortOrder.None;
            m_TradeRowSortType = TradeRowSortType.TradeTime;
            SortTrades();
        }

        /// <summary>
        /// Returns the row at an index in the main or top list, or null for an index outside it,
        /// such as a negative one.
        /// </summary>
        private TradeRow GetRowData(int rowIndex, bool isTopGrid)
        {

            TradeRow tradeRow = null;

            using (TimedLock.Lock(m_DataGridView))
            {
                TradeRowList list = m_TradeRowList;

                if (isTopGrid)
                    list = m_TopTradeRowList;

                if (list == null || rowIndex < 0 || rowIndex >= list.Count)
                    return null;

                tradeRow = list[rowIndex];
            }
            return tradeRow;
        }

        /// <summary>
        /// Looks up the row by reference in the main list. It gives -1 for null or for a row no
        /// longer in the list, as after a full rebuild.
        /// </summary>
        private int GetTradeRowIndex(TradeRow tradeRow)
        {
            using (TimedLock.Lock(m_DataGridView))
            {
                if (tradeRow == null)
                    return -1;
                else
                    return this.m_TradeRowList.IndexOf(tradeRow);
            }
        }

        /// <summary>
        /// Every column starts empty; only volume, value, trade count and the last column get
        /// numbers, from the client's TotalTrade read under the lock.
        /// </summary>
        private void HandleCellTotalValueNeeded(DataGridView grid, DataGridViewCellValueEventArgs e)
        {
            e.Value = "";
            TradeInfoEx ti = null;
            using (TimedLock.Lock(m_DataGridView))
            {
                if (TradeClient == null || TradeClient.TotalTrade == null)
                    return;

                ti = TradeClient.TotalTrade;
            }
            switch (e.ColumnIndex)
            {
                case m_TradeVolumeIndex:
                    e.Value = ti.Volume;
                    break;
                case m_TradeExVolumeIndex:
                    e.Value = ti.ExVolume;
                    break;
                case m_TradesIndex:
                    // The totals count is one less than the total trade's Trades value.
                    e.Value = ti.Trades - 1;
                    break;
                case m_JumboIndex:
                    // The last column of the totals row shows the total trade's RateChange, not a
                    // special-trade code.
                    e.Value = ti.RateChange;
                    break;
            }
        }
            
        private void HandleCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null)
                return;
            TradeRow row = null;
            // Cell values are read under the grid lock, because the trade lists are swapped by the
            // data update path.
            using (TimedLock.Lock(m_DataGridView))
            {
                bool isTopGrid = (grid == this.m_TopDataGridView);

                // The totals grid reads from TradeClient.TotalTrade and does not use the row
                // lists.
                if (grid == m_TotalGrid)
                {
                    HandleCellTotalValueNeeded(grid, e);
                    return;
                }

                row = GetRowData(e.RowIndex, isTopGrid);

                if (this.m_TradesList == null)
                    return;
                // A row index beyond the current list shows empty while the row count catches up
                // after a rebuild.
                if (row == null || m_TradesList.Count == 0)
                {
                    e.Value = string.Empty;
                    return;
                }
            }
            // The value is taken from the TradeRow fetched under the lock, so a list swap at this
            // point does not change which row is read.
            switch (e.ColumnIndex)
            {
                case m_LastTradeIndex:
                    e.Value = row.LastTrade;
                    break;
                case m_TradeTimeIndex:
                    e.Value = row.TradeTime;
                    break;
                case m_RateIndex:
                    e.Value = row.Rate;
                    break;
                case m_TradeVolumeIndex:
                    e.Value = row.TradeVolume;
                    break;
                case m_TradeExVolumeIndex:
                    e.Value = row.TradeExVolume;
                    break;
                case m_RateChangeIndex:
                    // Change from base, as a fraction of the base trade's rate: a base of 100.0
                    // and a row rate of 102.5 give (102.5 - 100.0) / 100.0 = 0.025, which the
                    // percent formatter shows as +2.50%. A base rate that is NaN, zero or not
                    // above 0.00001 is not used, so the division never runs on it, and the row's
                    // own RateChange is shown instead.
                    if (base_ti != null && !Double.IsNaN(base_ti.Rate) && base_ti.Rate > 0.00001)
                        e.Value = ((row.Rate - base_ti.Rate) / base_ti.Rate);
                    else
                        e.Value = row.RateChange;
                    break;
                case m_RateChangePointsIndex:
                    // With a base trade the point change is the plain difference of rates, for
                    // example 102.5 - 100.0 = 2.5. Without one it is derived from the row's
                    // RateChange as Rate - Rate / (1 + RateChange): a rate of 102.5 and a change
                    // of 0.025 give 102.5 - 102.5 / 1.025 = 2.5.
                    if (base_ti != null)
                        e.Value = row.Rate - base_ti.Rate;
                    else
                        e.Value = row.Rate - row.Rate / (1 + row.RateChange);
                    break;
                case m_PrevRateChangeIndex:
                    e.Value = row.PrevRateChange;
                    break;
                case m_PrevRateChangePointsIndex:
                    // The previous rate is rebuilt from the row's rate and its fractional change
                    // from the previous trade. A rate of 102.5 and a PrevRateChange of 0.025 give
                    // a previous rate of 102.5 / 1.025 = 100.0, so the cell holds 2.5. A
                    // PrevRateChange of exactly -1 divides by zero.
                    e.Value = row.Rate - row.Rate / (1 + row.PrevRateChange);
                    break;
                case m_TradesIndex:
                    e.Value = row.Trades;
                    break;
                case m_TradeStageIndex:
                    e.Value = row.TradeStage;
                    break;
                case m_JumboIndex:
                    e.Value = row.SpecialTradeCode;
                    break;
                default:
                    e.Value = string.Empty;
                    break;
            }
        }

        private DrawStyle getCellDrawStyle(DataGridViewCellPaintingEventArgs e, bool isTopGrid)
        {
            return getCellDrawStyle(e, false, isTopGrid);

        }

        /// <summary>
        /// Picks the named skin style for a cell. Header cells alternate ColumnHeader and
        /// ColumnHeader2 by column parity, and in the main grid the sorted column gets a SortAsc or
        /// SortDesc state. Data rows alternate Data and Data2 by row parity unless the row is
        /// selected or is the totals row.
        /// </summary>
        private DrawStyle getCellDrawStyle(DataGridViewCellPaintingEventArgs e, bool selected, bool isTopGrid)
        {
            if (e.RowIndex < 0)
                {
                    string name = "ColumnHeader";
                    // For example, column 3 gets ColumnHeader2 and column 4 gets ColumnHeader.
                    name += ((e.ColumnIndex % 2 != 0) ? "2" : "");
                    string state = "";
                    if (!isTopGrid)
                    {
                        if (m_TradeRowSortType == GetSortType(e.ColumnIndex))
                        {
                            if (m_SortOrder == SortOrder.Descending)
                                state = "SortDesc";
                            else if (m_SortOrder == SortOrder.Ascending)
                                state = "SortAsc";
                        }
                    }

                    return GetDrawStyle(name, state);

                }
            else
            {
                string rowName = ((e.RowIndex % 2 != 0) ? "2" : "");
                // Row header cells that are not selected use the RowHeader styles; selected row
                // header cells fall through to the Selected style.
                if (e.ColumnIndex < 0 && !selected)
                    return GetDrawStyle("RowHeader" + rowName);

                {
                    // In the main grid, a row index equal to the trade count is styled as the
                    // totals row.
                    bool isTotalRow = !isTopGrid && (this.m_TradeRowList.Count == e.RowIndex);

                    string name = "Data" + rowName;

                    if (selected)
                        name = "Selected";
                    else
                        if (isTotalRow)
                            name = "Total";
                    
                    string state = "";
                    TradeRow row = GetRowData(e.RowIndex, isTopGrid);
                    if (row != null)
                    {
                        switch (e.ColumnIndex)
                        {
                            case m_RateIndex:
                            case m_RateChangeIndex:
                            case m_RateChangePointsIndex:
                            case m_PrevRateChangeIndex:
                            case m_PrevRateChangePointsIndex:
                                // Up/down colouring of the price columns uses RateChange. The two
                                // previous-change columns use PrevRateChange instead. Zero gives
                                // no state.
                                double val = row.RateChange;
                                if (e.ColumnIndex == m_PrevRateChangeIndex || e.ColumnIndex == m_PrevRateChangePointsIndex)
                                    val = row.PrevRateChange;
                                if (val < 0)
                                    state = "Down";
                                else if (val > 0)
                                    state = "Up";
                                break;
                        }
                    }

                    return GetDrawStyle(name, state);

                }
            }

        }

        private int PixelsToStringLen(Graphics g, int w, Font font)
        {
            // This is the width of one digit, averaged over three, and so how many characters fit
            // in the cell. For example, a 60 px cell with 7 px digits fits ceil(60 / 7) = 9.
            double len = g.MeasureString("000", font).Width / 3.0;
            return Convert.ToInt32(Math.Ceiling(w / len));
        }

        /// <summary>
        /// Paints each totals cell with the TotalRow style: background, an optional 2 px border in
        /// the GridLines back colour, then the number formatted with the price formatter. The row
        /// header cell shows a fixed label. Handled is set so that the grid draws nothing of its
        /// own.
        /// </summary>
        private void HandleTotalRowCellPainting(DataGridView grid, DataGridViewCellPaintingEventArgs e, bool selected)
        {
            DrawStyle style = GetDrawStyle("TotalRow");

            e.CellStyle.BackColor = style.BackColor;
            e.CellStyle.ForeColor = style.ForeColor;
            e.CellStyle.Font = style.Font;

            string text = string.Empty;

            using (Brush cap = new SolidBrush(GetDrawStyle("GridLines").BackColor))
            using (Brush backBrush = new SolidBrush(e.CellStyle.BackColor))
            using (Brush foreBrush = new SolidBrush(e.CellStyle.ForeColor))
            using (Pen captionPen = new Pen(cap, 2))
            {
                e.Graphics.FillRectangle(backBrush, e.CellBounds);
                if (AceBase.ApplicationOptions.ShowGridLines())
                    e.Graphics.DrawRectangle(captionPen, e.CellBounds);

                StringFormat format = new StringFormat(
                    StringFormatFlags.DirectionRightToLeft |
                    StringFormatFlags.NoWrap |
                    StringFormatFlags.NoClip);

                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Center;

                if (e.ColumnIndex == -1)
                    text = "סה\"כ";
                else
                    if (e.Value == null)
                    text = string.Empty;
                else
                     text = GetFormattedValue(m_NumberFormatter, e.Value, PixelsToStringLen(e.Graphics, e.CellBounds.Width, e.CellStyle.Font));
                AceSkinManager.DrawTextWithStyle(e.Graphics, text, e.CellBounds, null, style, RightToLeft.No, ContentAlignment.MiddleRight);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Header rows go to the header painter and the totals grid to its own painter; other cells
        /// are drawn here with their skin style and formatted text, and Handled stops the grid's
        /// default painting.
        /// </summary>
        private void HandleCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null)
                return;

            bool isTopGrid = (grid == m_TopDataGridView);
            bool isTotalRow = (grid == m_TotalGrid);
            bool selected = (e.State & DataGridViewElementStates.Selected) ==
                DataGridViewElementStates.Selected;

            if (e.RowIndex < 0)
            {
                HandleColumnHeaderCellPainting(sender, e, isTopGrid);
                return;
            }

            if (isTotalRow)
            {
                HandleTotalRowCellPainting(grid, e, selected);
                return;
            }

            object value = e.Value;
            // The row header cell shows the row's LastTrade offset. It is drawn through the
            // m_LastTradeIndex (-1) case of GetFormattedValue.
            if (e.ColumnIndex < 0)
            {
                TradeRow row = GetRowData(e.RowIndex, isTopGrid);
                if (row != null)
                    value = row.LastTrade;
            }

            // The control's colours and font are set first, so a null style still leaves usable
            // defaults.
            e.CellStyle.BackColor = this.BackColor;
            e.CellStyle.ForeColor = this.ForeColor;
            e.CellStyle.Font = this.Font;

            DrawStyle style = getCellDrawStyle(e, selected, isTopGrid);
            DrawStyle border = GetDrawStyle("GridLines");

            if (style != null)
            {
                e.CellStyle.ForeColor = style.ForeColor;
                e.CellStyle.BackColor = style.BackColor;
                e.CellStyle.Font = style.Font;
            }


            string text = GetFormattedValue(value, e.ColumnIndex, PixelsToStringLen(e.Graphics, e.CellBounds.Width, e.CellStyle.Font), isTopGrid);

            using (Brush cap = new SolidBrush(border.ForeColor))
            using (Brush backBrush = new SolidBrush(e.CellStyle.BackColor))
            using (Brush foreBrush = new SolidBrush(e.CellStyle.ForeColor))
            using (Pen captionPen = new Pen(cap))
            {

                e.Graphics.FillRectangle(backBrush, e.CellBounds);
                // Only the last column gets a line along its left edge, drawn before the text.
                if (e.ColumnIndex == grid.ColumnCount - 1)
                {
                    captionPen.Width = 1;
                    e.Graphics.DrawLine(captionPen, e.CellBounds.Left, e.CellBounds.Top, e.CellBounds.Left, e.CellBounds.Bottom);
                }

                StringFormat format = new StringFormat(
                    StringFormatFlags.DirectionRightToLeft |
                    StringFormatFlags.NoWrap |
                    StringFormatFlags.NoClip);

                format.Alignment = StringAlignment.Near;

                if (e.ColumnIndex < 0)
                    format.Alignment = StringAlignment.Center;

                format.LineAlignment = StringAlignment.Center;
                AceSkinManager.DrawTextWithStyle(e.Graphics, text, e.CellBounds, null, style, RightToLeft.No, ContentAlignment.MiddleRight);
                // Borders are drawn after the text so that they lie on top of it.
                if (AceBase.ApplicationOptions.ShowGridLines())
                    e.Graphics.DrawRectangle(captionPen, e.CellBounds);
                e.Handled = true;
            }

        }

        /// <summary>
        /// The header text gets a v or ^ prefix in the main grid's sorted column; the top grid
        /// never shows a marker. Without grid lines only a line along the bottom is drawn.
        /// </summary>
        private void HandleColumnHeaderCellPainting(object sender, DataGridViewCellPaintingEventArgs e, bool isTopGrid)
        {
            DrawStyle style = getCellDrawStyle(e, isTopGrid);
            e.CellStyle.BackColor = style.BackColor;
            e.CellStyle.ForeColor = style.ForeColor;
            e.CellStyle.Font = style.Font;

            DataGridView grid = sender as DataGridView;
            if (grid == null)
                return;
            string text = string.Empty;

            if (e.ColumnIndex >= 0)
                text = grid.Columns[e.ColumnIndex].HeaderText;


            if (!isTopGrid)
            {
                if (m_TradeRowSortType == GetSortType(e.ColumnIndex))
                {
                    if (m_SortOrder == SortOrder.Descending)
                        text = "v " + text;

                    else if (m_SortOrder == SortOrder.Ascending)
                        text = "^ " + text;
                }
            }




            using (Brush cap = new SolidBrush(GetDrawStyle("GridLines").ForeColor))
            using (Brush backBrush = new SolidBrush(e.CellStyle.BackColor))
            using (Brush foreBrush = new SolidBrush(e.CellStyle.ForeColor))
            using (Pen captionPen = new Pen(cap))
            {
               
                e.Graphics.FillRectangle(backBrush, e.CellBounds);
                StringFormat format = new StringFormat(
                    StringFormatFlags.DirectionRightToLeft |
                    StringFormatFlags.NoWrap |
                    StringFormatFlags.NoClip);

                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;

                e.Graphics.DrawString(text, e.CellStyle.Font, foreBrush, e.CellBounds, format);


                if (AceBase.ApplicationOptions.ShowGridLines())
                    e.Graphics.DrawRectangle(captionPen, e.CellBounds);
                else
                    e.Graphics.DrawLine(captionPen, e.CellBounds.X, e.CellBounds.Y + e.CellBounds.Height - 1, e.CellBounds.X + e.CellBounds.Width, e.CellBounds.Y + e.CellBounds.Height - 1);
                e.Handled = true;
            }
        }

        #endregion Grids Appearance

        #region MenuClick

        /// <summary>
        /// Handles the control's own commands by name and passes any other command to the base.
        /// </summary>
        public override void MenuClick(string component, string cmd, string parm)
        {
            switch (cmd)
            {
                case "TotalRowCommandClick":
                    TotalRowCommandClick();
                    break;
                case "AreaAppearanceAllCommandClick":
                    AreaAppearanceAllCommandClick();
                    break;
                case "AreaAppearanceTopArealCommandClick":
                    AreaAppearanceTopArealCommandClick();
                    break;
                case "AreaAppearanceBottomAreaCommandClick":
                    AreaAppearanceBottomAreaCommandClick();
                    break;
                case "ExcelExportCommandClick":
                    ExcelExportCommandClick();
                    break;
                case "RealTradesCommand":
                    RealTradesCommandClick();
                    break;
                default:
                    base.MenuClick(component, cmd, parm);
                    break;
            }
        }

        /// <summary>
        /// Shortcuts that test the current appearance.
        /// </summary>
        private bool IsAreaAll
        {
            get { return this.GridAreaAppearance == AreaAppearance.All; }
        }

        private bool IsAreaTop
        {
            get { return this.GridAreaAppearance == AreaAppearance.TopAreal; }
        }

        private bool IsAreaButtom
        {
            get { return this.GridAreaAppearance == AreaAppearance.BottomArea; }
        }

        /// <summary>
        /// Goes through the property, so the panel and layout update as well.
        /// </summary>
        private void TotalRowCommandClick()
        {
            this.TotalRow = !this.TotalRow;
        }

        /// <summary>
        /// Goes through the property, so the shown list is rebuilt at once.
        /// </summary>
        private void RealTradesCommandClick()
        {
            this.RealTradesOnly = !this.RealTradesOnly;
        }

        /// <summary>
        /// Unlike the drop-down handler, this changes only the button's text, not its image.
        /// </summary>
        private void AreaAppearanceAllCommandClick()
        {
            this.GridAreaAppearance = AreaAppearance.All;
            AriaAppearanceToolStrip.Text = ShowAllToolStrip.Text;
        }

        private void AreaAppearanceTopArealCommandClick()
        {
            this.GridAreaAppearance = AreaAppearance.TopAreal;
            AriaAppearanceToolStrip.Text = ShowLastToolStrip.Text;
        }

        private void AreaAppearanceBottomAreaCommandClick()
        {
            this.GridAreaAppearance = AreaAppearance.BottomArea;
            AriaAppearanceToolStrip.Text = ShowMainToolStrip.Text;
        }

        private void ExcelExportCommandClick()
        {
            ExportToExcel();
        }
        #endregion Command Handling

        #region Grids synhronization

        /// <summary>
        /// Column widths are kept the same across all three grids. SetGridColWidth skips grids that
        /// already match, which stops the mutual ColumnWidthChanged events from looping.
        /// </summary>
        private void GridColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            // e.Column.Index names the same column in every grid, because InitTable adds the
            // columns in one order.
            SetGridColWidth(m_DataGridView, e.Column.Index, e.Column.Width);
            SetGridColWidth(m_TopDataGridView, e.Column.Index, e.Column.Width);
            SetGridColWidth(m_TotalGrid, e.Column.Index, e.Column.Width);

        }

        /// <summary>
        /// Indexes outside the grid's columns are ignored.
        /// </summary>
        private void SetGridColWidth(DataGridView grid, int colIdx, int w)
        {
            if (grid == null || colIdx < 0 || colIdx >= grid.ColumnCount)
                return;

            if (grid.Columns[colIdx].Width != w)
                grid.Columns[colIdx].Width = w;
        }
        /// <summary>
        /// Each assignment raises this handler on that grid again, which then finds all three
        /// widths equal and stops.
        /// </summary>
        private void GridRowHeadersWidthChanged(object sender, EventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null)
                return;

            int w = grid.RowHeadersWidth;
            if (m_TopDataGridView.RowHeadersWidth != w)
                m_TopDataGridView.RowHeadersWidth = w;
            if (m_DataGridView.RowHeadersWidth != w)
                m_DataGridView.RowHeadersWidth = w;
            if (m_TotalGrid.RowHeadersWidth != w)
                m_TotalGrid.RowHeadersWidth = w;
        }

        /// <summary>
        /// FirstDisplayedScrollingColumnIndex may be -1 when nothing scrolls; Columns[-1] then
        /// throws and the catch ignores it.
        /// </summary>
        private void SetGridScrollingColumnIndex(DataGridView grid, int idx)
        {
            try
            {
                if (grid == null || grid.ColumnCount <= idx)
                    return;

                // Frozen columns cannot be the first scrolling column, and the grid throws if
                // asked to make them one.
                if (!grid.Columns[idx].Frozen)
                    grid.FirstDisplayedScrollingColumnIndex = idx;
            }
            catch { }
        }

        /// <summary>
        /// The main grid's first scrolling column is copied to the other two grids, so their
        /// columns stay lined up.
        /// </summary>
        private void m_DataGridView_Scroll(object sender, ScrollEventArgs e)
        {
            int idx = m_DataGridView.FirstDisplayedScrollingColumnIndex;
            SetGridScrollingColumnIndex(m_TotalGrid, idx);
            SetGridScrollingColumnIndex(m_TopDataGridView, idx);
        }

        /// <summary>
        /// The same copy starting from the top grid.
        /// </summary>
        private void m_TopDataGridView_Scroll(object sender, ScrollEventArgs e)
        {
            int idx = m_TopDataGridView.FirstDisplayedScrollingColumnIndex;
            SetGridScrollingColumnIndex(m_TotalGrid, idx);
            SetGridScrollingColumnIndex(m_DataGridView, idx);
        }
        #endregion Grids synchronization

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Holds the top grid in Panel1 and the main grid in Panel2. Panel1 is fixed and the
        /// splitter cannot be dragged, so SetTopGridAreaSize sets its height.
        /// </summary>
        private System.Windows.Forms.SplitContainer m_AreaSplitContainer;
        private AceToolBar m_AppearanceToolBar;
        private System.Windows.Forms.ToolStripDropDownButton AriaAppearanceToolStrip;
        private System.Windows.Forms.ToolStripMenuItem ShowAllToolStrip;
        private System.Windows.Forms.ToolStripMenuItem ShowLastToolStrip;
        private System.Windows.Forms.ToolStripMenuItem ShowMainToolStrip;
        private System.Windows.Forms.ToolStripButton m_ExportToExcelToolStrip;
        private AceDataGridView m_DataGridView;
        private AceDataGridView m_TopDataGridView;
        /// <summary>
        /// Holds the grid area in Panel1 and the totals grid in Panel2, whose height
        /// SetTotalGridAreaSize keeps at one text line.
        /// </summary>
        private System.Windows.Forms.SplitContainer m_MainSplitContainer;
        private AceDataGridView m_TotalGrid;

        /// <summary>
        /// Designer layout: the toolbar and the main split fill the control, and all three grids
        /// are read-only, right-to-left, in virtual mode with single selection. Width mirroring,
        /// scrolling and sizing events are wired here, and cell events are wired by InitTable.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle topHeadersStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle topCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle topRowHeadersStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TradesControl));
            System.Windows.Forms.DataGridViewCellStyle totalHeadersStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle totalCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle totalRowHeadersStyle = new System.Windows.Forms.DataGridViewCellStyle();
            this.m_DataGridView = new AceDataGridView();
            this.m_AreaSplitContainer = new System.Windows.Forms.SplitContainer();
            this.m_TopDataGridView = new AceDataGridView();
            this.m_AppearanceToolBar = new AceToolBar();
            this.AriaAppearanceToolStrip = new System.Windows.Forms.ToolStripDropDownButton();
            this.ShowAllToolStrip = new System.Windows.Forms.ToolStripMenuItem();
            this.ShowLastToolStrip = new System.Windows.Forms.ToolStripMenuItem();
            this.ShowMainToolStrip = new System.Windows.Forms.ToolStripMenuItem();
            this.m_ExportToExcelToolStrip = new System.Windows.Forms.ToolStripButton();
            this.m_MainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.m_TotalGrid = new AceDataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.m_DataGridView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_AreaSplitContainer)).BeginInit();
            this.m_AreaSplitContainer.Panel1.SuspendLayout();
            this.m_AreaSplitContainer.Panel2.SuspendLayout();
            this.m_AreaSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_TopDataGridView)).BeginInit();
            this.m_AppearanceToolBar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_MainSplitContainer)).BeginInit();
            this.m_MainSplitContainer.Panel1.SuspendLayout();
            this.m_MainSplitContainer.Panel2.SuspendLayout();
            this.m_MainSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_TotalGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // m_DataGridView
            // 
            this.m_DataGridView.AllowUserToAddRows = false;
            this.m_DataGridView.AllowUserToDeleteRows = false;
            this.m_DataGridView.AllowUserToResizeRows = false;
            this.m_DataGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_DataGridView.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            this.m_DataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_DataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_DataGridView.Location = new System.Drawing.Point(0, 0);
            this.m_DataGridView.MultiSelect = false;
            this.m_DataGridView.Name = "m_DataGridView";
            this.m_DataGridView.ReadOnly = true;
            this.m_DataGridView.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_DataGridView.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.m_DataGridView.ShowEditingIcon = false;
            this.m_DataGridView.Size = new System.Drawing.Size(682, 367);
            this.m_DataGridView.TabIndex = 0;
            this.m_DataGridView.VirtualMode = true;
            this.m_DataGridView.RowHeadersWidthChanged += new System.EventHandler(this.GridRowHeadersWidthChanged);
            this.m_DataGridView.ColumnWidthChanged += new System.Windows.Forms.DataGridViewColumnEventHandler(this.GridColumnWidthChanged);
            this.m_DataGridView.Scroll += new System.Windows.Forms.ScrollEventHandler(this.m_DataGridView_Scroll);
            // 
            // m_AreaSplitContainer
            // 
            this.m_AreaSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_AreaSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.m_AreaSplitContainer.IsSplitterFixed = true;
            this.m_AreaSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.m_AreaSplitContainer.Name = "m_AreaSplitContainer";
            this.m_AreaSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.m_AreaSplitContainer.Panel1.Controls.Add(this.m_TopDataGridView);
            this.m_AreaSplitContainer.Panel1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_AreaSplitContainer.Panel1MinSize = 40;
            this.m_AreaSplitContainer.Panel2.Controls.Add(this.m_DataGridView);
            this.m_AreaSplitContainer.Panel2.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_AreaSplitContainer.Size = new System.Drawing.Size(682, 478);
            this.m_AreaSplitContainer.SplitterDistance = 110;
            this.m_AreaSplitContainer.SplitterWidth = 1;
            this.m_AreaSplitContainer.TabIndex = 1;
            // 
            // m_TopDataGridView
            // 
            this.m_TopDataGridView.AllowUserToAddRows = false;
            this.m_TopDataGridView.AllowUserToDeleteRows = false;
            this.m_TopDataGridView.AllowUserToResizeRows = false;
            this.m_TopDataGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_TopDataGridView.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            topHeadersStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            topHeadersStyle.BackColor = System.Drawing.SystemColors.Control;
            topHeadersStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            topHeadersStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            topHeadersStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            topHeadersStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            topHeadersStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.m_TopDataGridView.ColumnHeadersDefaultCellStyle = topHeadersStyle;
            this.m_TopDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            topCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            topCellStyle.BackColor = System.Drawing.SystemColors.Window;
            topCellStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            topCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            topCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            topCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            topCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.m_TopDataGridView.DefaultCellStyle = topCellStyle;
            this.m_TopDataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_TopDataGridView.EnableHeadersVisualStyles = false;
            this.m_TopDataGridView.Location = new System.Drawing.Point(0, 0);
            this.m_TopDataGridView.MultiSelect = false;
            this.m_TopDataGridView.Name = "m_TopDataGridView";
            this.m_TopDataGridView.ReadOnly = true;
            this.m_TopDataGridView.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_TopDataGridView.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            topRowHeadersStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            topRowHeadersStyle.BackColor = System.Drawing.SystemColors.Control;
            topRowHeadersStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            topRowHeadersStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            topRowHeadersStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            topRowHeadersStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            topRowHeadersStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.m_TopDataGridView.RowHeadersDefaultCellStyle = topRowHeadersStyle;
            this.m_TopDataGridView.ShowEditingIcon = false;
            this.m_TopDataGridView.Size = new System.Drawing.Size(682, 110);
            this.m_TopDataGridView.TabIndex = 2;
            this.m_TopDataGridView.VirtualMode = true;
            this.m_TopDataGridView.RowHeadersWidthChanged += new System.EventHandler(this.GridRowHeadersWidthChanged);
            this.m_TopDataGridView.ColumnWidthChanged += new System.Windows.Forms.DataGridViewColumnEventHandler(this.GridColumnWidthChanged);
            this.m_TopDataGridView.Scroll += new System.Windows.Forms.ScrollEventHandler(this.m_TopDataGridView_Scroll);
            // 
            // m_AppearanceToolBar
            // 
            this.m_AppearanceToolBar.Caption = "סרגל כלים לא ידוע";
            this.m_AppearanceToolBar.Dock = System.Windows.Forms.DockStyle.None;
            this.m_AppearanceToolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.m_AppearanceToolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.AriaAppearanceToolStrip,
            this.m_ExportToExcelToolStrip});
            this.m_AppearanceToolBar.LayoutLocation = new System.Drawing.Point(0, 0);
            this.m_AppearanceToolBar.Location = new System.Drawing.Point(3, 0);
            this.m_AppearanceToolBar.Name = "m_AppearanceToolBar";
            this.m_AppearanceToolBar.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_AppearanceToolBar.Size = new System.Drawing.Size(130, 25);
            this.m_AppearanceToolBar.TabIndex = 2;
            this.m_AppearanceToolBar.Text = "תצוגה";
            this.m_AppearanceToolBar.ToolBarLocation = new System.Drawing.Point(3, 0);
            // 
            // AriaAppearanceToolStrip
            // 
            this.AriaAppearanceToolStrip.AutoSize = false;
            this.AriaAppearanceToolStrip.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ShowAllToolStrip,
            this.ShowLastToolStrip,
            this.ShowMainToolStrip});
            this.AriaAppearanceToolStrip.Name = "AriaAppearanceToolStrip";
            this.AriaAppearanceToolStrip.Size = new System.Drawing.Size(104, 22);
            this.AriaAppearanceToolStrip.Text = "כל העסקאות";
            this.AriaAppearanceToolStrip.ToolTipText = "סוג הצגה";
            this.AriaAppearanceToolStrip.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.AriaAppearanceToolStrip_DropDownItemClicked);
            // 
            // ShowAllToolStrip
            // 
            this.ShowAllToolStrip.Name = "ShowAllToolStrip";
            this.ShowAllToolStrip.Size = new System.Drawing.Size(146, 22);
            this.ShowAllToolStrip.Text = "כל העסקאות";
            // 
            // ShowLastToolStrip
            // 
            this.ShowLastToolStrip.Name = "ShowLastToolStrip";
            this.ShowLastToolStrip.Size = new System.Drawing.Size(146, 22);
            this.ShowLastToolStrip.Text = "אחרונות";
            // 
            // ShowMainToolStrip
            // 
            this.ShowMainToolStrip.Name = "ShowMainToolStrip";
            this.ShowMainToolStrip.Size = new System.Drawing.Size(146, 22);
            this.ShowMainToolStrip.Text = "ראשונות";
            // 
            // m_ExportToExcelToolStrip
            // 
            this.m_ExportToExcelToolStrip.Image = ((System.Drawing.Image)(resources.GetObject("m_ExportToExcelToolStrip.Image")));
            this.m_ExportToExcelToolStrip.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.m_ExportToExcelToolStrip.Name = "m_ExportToExcelToolStrip";
            this.m_ExportToExcelToolStrip.Size = new System.Drawing.Size(23, 22);
            this.m_ExportToExcelToolStrip.ToolTipText = "Excel יצוא ל";
            this.m_ExportToExcelToolStrip.Click += new System.EventHandler(this.Handlem_ExportToExcelToolStripClick);
            // 
            // m_MainSplitContainer
            // 
            this.m_MainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_MainSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.m_MainSplitContainer.IsSplitterFixed = true;
            this.m_MainSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.m_MainSplitContainer.Name = "m_MainSplitContainer";
            this.m_MainSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.m_MainSplitContainer.Panel1.Controls.Add(this.m_AreaSplitContainer);
            this.m_MainSplitContainer.Panel1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_MainSplitContainer.Panel2.Controls.Add(this.m_TotalGrid);
            this.m_MainSplitContainer.Panel2.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_MainSplitContainer.Size = new System.Drawing.Size(682, 504);
            this.m_MainSplitContainer.SplitterDistance = 478;
            this.m_MainSplitContainer.SplitterWidth = 1;
            this.m_MainSplitContainer.TabIndex = 1;
            // 
            // m_TotalGrid
            // 
            this.m_TotalGrid.AllowUserToAddRows = false;
            this.m_TotalGrid.AllowUserToDeleteRows = false;
            this.m_TotalGrid.AllowUserToResizeRows = false;
            totalHeadersStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            totalHeadersStyle.BackColor = System.Drawing.SystemColors.Control;
            totalHeadersStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            totalHeadersStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            totalHeadersStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            totalHeadersStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            totalHeadersStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.m_TotalGrid.ColumnHeadersDefaultCellStyle = totalHeadersStyle;
            this.m_TotalGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_TotalGrid.ColumnHeadersVisible = false;
            totalCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            totalCellStyle.BackColor = System.Drawing.SystemColors.Window;
            totalCellStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            totalCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            totalCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            totalCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            totalCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.m_TotalGrid.DefaultCellStyle = totalCellStyle;
            this.m_TotalGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_TotalGrid.Location = new System.Drawing.Point(0, 0);
            this.m_TotalGrid.MultiSelect = false;
            this.m_TotalGrid.Name = "m_TotalGrid";
            this.m_TotalGrid.ReadOnly = true;
            this.m_TotalGrid.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            totalRowHeadersStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            totalRowHeadersStyle.BackColor = System.Drawing.SystemColors.Control;
            totalRowHeadersStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            totalRowHeadersStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            totalRowHeadersStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            totalRowHeadersStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            totalRowHeadersStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.m_TotalGrid.RowHeadersDefaultCellStyle = totalRowHeadersStyle;
            this.m_TotalGrid.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.m_TotalGrid.ShowEditingIcon = false;
            this.m_TotalGrid.Size = new System.Drawing.Size(682, 25);
            this.m_TotalGrid.TabIndex = 3;
            this.m_TotalGrid.VirtualMode = true;
            this.m_TotalGrid.RowHeadersWidthChanged += new System.EventHandler(this.GridRowHeadersWidthChanged);
            this.m_TotalGrid.ColumnWidthChanged += new System.Windows.Forms.DataGridViewColumnEventHandler(this.GridColumnWidthChanged);
            // 
            // TradesControl
            // 
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.m_MainSplitContainer);
            this.Controls.Add(this.m_AppearanceToolBar);
            this.Name = "TradesControl";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Size = new System.Drawing.Size(682, 504);
            this.FontChanged += new System.EventHandler(this.HandleSizeChanged);
            this.SizeChanged += new System.EventHandler(this.HandleSizeChanged);
            this.VisibleChanged += new System.EventHandler(this.HandleSizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.m_DataGridView)).EndInit();
            this.m_AreaSplitContainer.Panel1.ResumeLayout(false);
            this.m_AreaSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_AreaSplitContainer)).EndInit();
            this.m_AreaSplitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_TopDataGridView)).EndInit();
            this.m_AppearanceToolBar.ResumeLayout(false);
            this.m_AppearanceToolBar.PerformLayout();
            this.m_MainSplitContainer.Panel1.ResumeLayout(false);
            this.m_MainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_MainSplitContainer)).EndInit();
            this.m_MainSplitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_TotalGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Component Designer generated code

        #region Nested Items Classes

        /// <summary>
        /// The three layouts of the area split, saved through GridAreaAppearance.
        /// </summary>
        public enum AreaAppearance
        {
            All,
            TopAreal,
            BottomArea            
        }
        #endregion Nested Classes

    }
}
#pragma warning restore 1591
