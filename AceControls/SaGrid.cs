/*
 * Shows financial rows as a collapsible tree in a read-only, virtual-mode grid. Columns from index
 * 5 on hold values; as each one is added, its MM/yy name is turned into a quarter count stored in
 * Tag, which both the column view filter and the year-over-year ratio read. Setting DataSource
 * marks the grid as binding. OnDataBindingComplete then reads each row's depth, links rows into
 * the tree, hides helper columns, restores the remembered selection and shows the grid. Changing
 * DisplayMode, PeriodMode or AmortMethod reruns Calc.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// An DatatableView For Stock Analyst.
    /// </summary>
    public class SaGrid : DataGridView
    {
        /// <summary>
        /// first column that contains values.
        /// </summary>
        private const int m_FirstValColIndex = 5;

        #region members
        private System.Windows.Forms.ImageList m_ImagePlusMinus;
        private System.ComponentModel.IContainer m_Components;

        private PeriodKind m_PeriodMode;
        private System.Drawing.Pen m_TreeButtonPen;
        private System.Drawing.Pen m_TreeButtonPenHighlighted;
        private int m_CompanyId;

        /// <summary>
        /// Last mode applied by SetCollumnViewMode; it is reapplied after every data source change
        /// so that the new columns get the same filter.
        /// </summary>
        private SaGridCollumnViewMode m_CollumnViewMode;
        /// <summary>
        /// Title text of the last selected row, kept across rebinding so that OnDataBindingComplete
        /// can reselect the row with the same title.
        /// </summary>
        private string m_SelectedRowValue;
        /// <summary>
        /// True from the DataSource setter until OnDataBindingComplete. While it is set,
        /// OnSelectionChanged ignores selection changes, so the selections made during binding
        /// cannot overwrite the remembered title.
        /// </summary>
        private bool m_InBind;
        private bool m_AllowCollapse;

        /// <summary>
        /// Background color per row level. RefreshLevel reads index Level - 1, so level 1 is White
        /// and the seven entries cover levels 1 to 7.
        /// </summary>
        private System.Drawing.Color[] m_levelColors = {
            System.Drawing.Color.White,
			System.Drawing.Color.AliceBlue,
			System.Drawing.Color.LightBlue,
			System.Drawing.Color.SteelBlue,
			System.Drawing.Color.RoyalBlue,
			System.Drawing.Color.MediumBlue,
			System.Drawing.Color.MidnightBlue,
		};
        #endregion members

        #region public Color
        public Color DownColor = Color.Red;
        public Color UpColor = Color.Green;
        #endregion public Color

        /// <summary>
        /// The grid starts hidden and OnDataBindingComplete makes it visible, so rows are never
        /// shown before they are linked and colored.
        /// </summary>
        public SaGrid()
        {
            InitializeComponent();
            Visible = false;
            // The grid creates every row by cloning this template, so all rows are SaGridRow,
            // which the casts in Calc, Refresh and the key handler depend on.
            RowTemplate = new SaGridRow();
            // Pens that SaTitleCell uses to draw the expand button: gray normally, white on a
            // selected row. Dispose releases both.
            m_TreeButtonPen = new Pen(new SolidBrush(Color.Gray));
            m_TreeButtonPenHighlighted = new Pen(new SolidBrush(Color.White));
        }

        /// <summary>
        /// Recomputes values for the new data, then reapplies the current column filter to the
        /// columns the new source created.
        /// </summary>
        protected override void OnDataSourceChanged(EventArgs e)
        {
            base.OnDataSourceChanged(e);
            Calc(true);
            SetCollumnViewMode(m_CollumnViewMode);
        }

        /// <summary>
        /// Loads the plus/minus image list from resources, sets up a read-only, full-row-select
        /// grid without row headers, and wires the key and mouse handlers.
        /// </summary>
        private void InitializeComponent()
        {
            m_Components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SaGrid));
            m_ImagePlusMinus = new System.Windows.Forms.ImageList(m_Components);
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // m_imagePlusMinus
            // 
            m_ImagePlusMinus.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imagePlusMinus.ImageStream")));
            m_ImagePlusMinus.TransparentColor = System.Drawing.Color.Transparent;
            m_ImagePlusMinus.Images.SetKeyName(0, "minus.bmp");
            m_ImagePlusMinus.Images.SetKeyName(1, "plus.bmp");
            // 
            // SaGrid
            // 
            this.AllowUserToAddRows = false;
            this.AllowUserToDeleteRows = false;
            this.AllowUserToResizeRows = false;
            this.ReadOnly = true;
            this.RowHeadersVisible = false;
            this.RowTemplate.Height = 30;
            this.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.VirtualMode = true;

            this.KeyDown += new System.Windows.Forms.KeyEventHandler(SaGrid_KeyDown);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(SaGrid_MouseDown);

            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);

            this.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.ColumnHeadersDefaultCellStyle.Format = "MM/yy";
            this.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.EnableHeadersVisualStyles = false;

            this.Anchor =
                AnchorStyles.Top | AnchorStyles.Bottom |
                AnchorStyles.Left | AnchorStyles.Right;
            this.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            this.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            this.DisplayMode = DisplayMode.Shekels;

            this.Location = new System.Drawing.Point(14, 60);
            this.Dock = System.Windows.Forms.DockStyle.Fill;
        }

        /// <summary>
        /// Handles the MouseDown event of the SaGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
        private void SaGrid_MouseDown(object sender, MouseEventArgs e)
        {
            // For right button, clear selection and select the item
            // for which there is mouse down event
            if (e.Button == MouseButtons.Right)
            {
                // On a right click, only the row under the pointer ends up selected. A click
                // outside any row has RowIndex -1 and leaves nothing selected.
                this.ClearSelection();
                DataGridView.HitTestInfo info = this.HitTest(e.X, e.Y);
                if (info.RowIndex >= 0)
                {
                    this.Rows[info.RowIndex].Selected = true;
                }
            }
        }

        /// <summary>
        /// Gets the color of the level.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <returns></returns>
        public System.Drawing.Color GetLevelColor(int level)
        {
            // The index is zero-based here, unlike SetLevelColor. An index outside 0 to 6 throws
            // IndexOutOfRangeException.
            return m_levelColors[level];
        }

        /// <summary>
        /// Sets the color of the level.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="c">The c.</param>
        public void SetLevelColor(int level, System.Drawing.Color c)
        {
            // The level is one-based: level 1 sets the first color and level 7 the last. Any other
            // value is ignored.
            if (level < 1 || level > m_levelColors.Length)
            {
                return;
            }

            m_levelColors[level - 1] = c;
        }

        /// <summary>
        /// Handles the KeyDown event of the SaGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.KeyEventArgs"/> instance containing the event data.</param>
        private void SaGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Left sets Expanded to true and Right sets it to false on the current row. Unlike a
            // mouse click, this does not check AllowCollapse.
            if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) && CurrentRow != null)
            {
                SaGridRow row = (SaGridRow)CurrentRow;
                row.Expanded = (e.KeyCode == Keys.Left);
            }
        }

        /// <summary>
        /// First recalculates every value cell, then fills derived values for the current
        /// DisplayMode: InternalPercent works from each level-1 row, RelativePercent works across
        /// all rows, and other modes keep the plain values. The derived passes run last because
        /// they set CalculatedValue on the same cells.
        /// </summary>
        private void Calc(bool invalidateAfterCalc)
        {
            foreach (SaGridRow row in Rows)
            {
                for (int colIndex = m_FirstValColIndex; colIndex < Columns.Count; colIndex++)
                {
                    ((SaValueCell)row.Cells[colIndex]).Calc();
                }
            }

            switch (DisplayMode)
            {
                case DisplayMode.InternalPercent:
                    foreach (SaGridRow row in Rows)
                    {
                        if (row.Level == 1)
                        {
                            CalcInternalPercent(row);
                        }
                    }
                    break;

                case DisplayMode.RelativePercent:
                    CalcRelativeRatio();
                    break;

                default:
                    break;

            }

            // Every caller in this class passes true, so each recalculation is followed by a
            // repaint.
            if (invalidateAfterCalc)
            {
                this.Invalidate();
            }
        }

        /// <summary>
        /// Calculates the percent for the specified row and all it's children.
        /// </summary>
        /// <param name="row">The row.</param>
        private void CalcInternalPercent(SaGridRow row)
        {
            // For each value column whose cell parses as a double, passes that total to the
            // per-column overload and sets the row's own value to 1.0, the whole. Cells that are
            // DBNull or do not parse are skipped.
            for (int colIndex = m_FirstValColIndex; colIndex < Columns.Count; colIndex++)
            {
                double totalVal;
                if (row.Cells[colIndex].Value != System.DBNull.Value &&
                    double.TryParse(row.Cells[colIndex].Value.ToString(), out totalVal))
                {
                    CalcInternalPercent(row, colIndex, totalVal);
                    ((SaValueCell)row.Cells[colIndex]).CalculatedValue = 1.0;
                }
            }
        }

        /// <summary>
        /// Calcs the Internal percent.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="colIndex">Index of the col.</param>
        /// <param name="totalVal">The total val.</param>
        private void CalcInternalPercent(SaGridRow row, int colIndex, double totalVal)
        {
        }

        /// <summary>
        /// Calcs the relative ratio.
        /// </summary>
        public void CalcRelativeRatio()
        {
            // Sets each value cell's CalculatedValue to its growth over the same quarter a year
            // earlier, val / prevValue - 1. For example, 120 now against 100 in quarter Tag - 4
            // gives 0.2.
            foreach (SaGridRow row in Rows)
            {
                for (int col = m_FirstValColIndex; col < Columns.Count; col++)
                {
                    // Columns keep their quarter number in Tag, so subtracting 4 gives the same quarter
                    // one year earlier: quarter 40 compares with 36.
                    int prevColName = (int)Columns[col].Tag - 4;
                    // Returns null when the year-earlier quarter has no column, as for the oldest
                    // four quarters shown; such cells get 0.0.
                    DataGridViewColumn prevCol = FindQuarterColumn(prevColName);
                    if (prevCol == null ||
                        row.Cells[col].Value == System.DBNull.Value ||
                        row.Cells[prevCol.Index].Value == System.DBNull.Value)
                    {
                        ((SaValueCell)row.Cells[col]).CalculatedValue = 0.0;
                    }
                    else
                    {
                        Type type = ((SaValueCell)row.Cells[col]).ValFormatter.GetDataType();
                        if (type != null &&
                            type != typeof(DateTime) &&
                            type != typeof(string))
                        {
                            double val = Convert.ToDouble(row.Cells[col].Value);
                            double prevValue = Convert.ToDouble(row.Cells[prevCol.Index].Value);

                            // A zero in either quarter gives 0.0 rather than a ratio: prevValue 0
                            // would give infinity, and val 0 would give -1.
                            if (prevValue == 0 || val == 0)
                            {
                                ((SaValueCell)row.Cells[col]).CalculatedValue = 0.0;
                            }
                            else
                            {
                                ((SaValueCell)row.Cells[col]).CalculatedValue = val / prevValue - 1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan of the value columns for the first one whose Tag is this quarter number;
        /// returns null if none matches. The is-int test skips columns without an int tag.
        /// </summary>
        private DataGridViewColumn FindQuarterColumn(int quarter)
        {
            for (int c = m_FirstValColIndex; c < Columns.Count; c++)
            {
                if (Columns[c].Tag is int && (int)Columns[c].Tag == quarter)
                {
                    return Columns[c];
                }
            }

            return null;
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public override void Refresh()
        {
            //  refresh the levels.
            foreach (SaGridRow row in Rows)
            {
                // Reapplies each row's level color before repainting, so colors changed with
                // SetLevelColor take effect.
                row.RefreshLevel();
            }

            base.Refresh();
        }

        #region properties
        /// <summary>
        /// Setting the current mode does nothing; a new mode re-filters the value columns at once.
        /// </summary>
        public SaGridCollumnViewMode ColumnViewMode
        {
            get
            {
                return m_CollumnViewMode;
            }

            set
            {
                if (m_CollumnViewMode == value)
                {
                    return;
                }
                
                SetCollumnViewMode(value);
            }
        }

        /// <summary>
        /// A real change recomputes all values and repaints; setting the current mode skips the
        /// recalculation.
        /// </summary>
        public DisplayMode DisplayMode
        {
            get
            {
                return m_DisplayMode;
            }

            set
            {
                if (m_DisplayMode == value)
                {
                    return;
                }

                Lanralin.Logger.WriteLine("SaGrid.DisplayMode - start");

                m_DisplayMode = value;
                Calc(true);

                Lanralin.Logger.WriteLine("SaGrid.DisplayMode - end");
            }
        }

        /// <summary>
        /// Like DisplayMode, a change reruns Calc over every cell and repaints.
        /// </summary>
        public PeriodKind PeriodMode
        {
            get
            {
                return m_PeriodMode;
            }

            set
            {
                if (m_PeriodMode == value)
                {
                    return;
                }

                Lanralin.Logger.WriteLine("SaGrid.PeriodMode - start");

                m_PeriodMode = value;
                Calc(true);

                Lanralin.Logger.WriteLine("SaGrid.PeriodMode - end");
            }
        }

        /// <summary>
        /// Like DisplayMode, a change reruns Calc over every cell and repaints.
        /// </summary>
        public AmortMethod AmortMethod
        {
            get
            {
                return m_AmortMethod;
            }

            set
            {
                if (m_AmortMethod == value)
                {
                    return;
                }
                Lanralin.Logger.WriteLine("SaGrid.AmortMethod - start");
                m_AmortMethod = value;
                Calc(true);
                Lanralin.Logger.WriteLine("SaGrid.AmortMethod - end");
            }
        }

        /// <summary>
        /// Gets or sets the tree button pen.
        /// </summary>
        /// <value>The tree button pen.</value>
        internal System.Drawing.Pen TreeButtonPen
        {
            get
            {
                return m_TreeButtonPen;
            }

            set
            {
                m_TreeButtonPen = value;
            }
        }

        /// <summary>
        /// Gets or sets the tree button pen highlighted.
        /// </summary>
        /// <value>The tree button pen highlighted.</value>
        internal Pen TreeButtonPenHighlighted
        {
            get
            {
                return m_TreeButtonPenHighlighted;
            }

            set
            {
                m_TreeButtonPenHighlighted = value;
            }
        }

        public ReportKind ReportKind
        {
            get { return m_ReportKind; }
            set { m_ReportKind = value; }
        }

        /// <summary>
        /// Field initializers run before the constructor, so the DisplayMode assignment in
        /// InitializeComponent finds Shekels already set and returns without calculating.
        /// </summary>
        private DisplayMode m_DisplayMode = DisplayMode.Shekels;
        private AmortMethod m_AmortMethod = AmortMethod.Gross;
        private ReportKind m_ReportKind = ReportKind.Undefined;

        /// <summary>
        /// The quarter of the last prediction date.
        /// </summary>
        public int LastQuarter
        {
            get
            {
                // Quarter count of the first value column, at index 5. With fewer than six
                // columns, this index throws ArgumentOutOfRangeException.
                return Convert.ToInt32(Columns[m_FirstValColIndex].Tag);
            }
        }

        public int CompanyId
        {
            get { return m_CompanyId; }
            set { m_CompanyId = value; }
        }

        #endregion

        #region overrides
        /// <summary>
        /// Disposes the two tree-button pens and nulls them, so a second Dispose call skips them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (TreeButtonPen != null)
            {
                TreeButtonPen.Dispose();
                TreeButtonPen = null;
            }

            if (TreeButtonPenHighlighted != null)
            {
                TreeButtonPenHighlighted.Dispose();
                TreeButtonPenHighlighted = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Width given to the title column after each binding; OnColumnWidthChanged updates it when
        /// the user resizes, so a rebound grid keeps that width.
        /// </summary>
        int m_TitledWidth = 260;
        #endregion

        #region internal methods

        /// <summary>
        /// Quarter 0 in the numbering used by ToQtr. SetCollumnViewMode adds quarters * 3 months to
        /// this date to get back a column's month.
        /// </summary>
        private static DateTime MinReportDate = new DateTime(1980, 03, 01);

        #endregion

        // converts dt : MM/yy to quarter
        private int ToQtr(string dt)
        {
            // A null or empty name gives quarter 0, the same number as 03/80.
            if (string.IsNullOrEmpty(dt))
            {
                return 0;
            }

            int quarter, year, month;

            //converts dt : MM/yy to date
            month = Convert.ToInt32(dt.Substring(0, 2));
            // Expects exactly MM/yy: characters 0-1 are the month and 3-4 are the year. A shorter
            // or non-numeric name throws.
            year = Convert.ToInt32(dt.Substring(3, 2));

            // Two-digit years above 50 become 19xx, and 50 or below become 20xx: 99 becomes 1999,
            // and 05 becomes 2005.
            if (year < 100)
            {
                if (year > 50)
                {
                    year = year + 1900;
                }
                else
                {
                    year = year + 2000;
                }
            }

            // Counts quarters from March 1980 as 0: 12/05 gives (2005 - 1980) * 4 + 12 / 3 - 1 =
            // 103. Integer division rounds other months down, so 05 counts the same as 03.
            quarter = ((year - 1980) * 4) + (month / 3) - 1;
            return quarter;
        }

        /// <summary>
        /// The mode value times 3 is the month to keep. A value of 0 shows every value column.
        /// Otherwise a column stays visible only if its quarter maps back to that month; for
        /// example, a mode value of 4 keeps month 12 only. The mode is stored after the columns are
        /// filtered.
        /// </summary>
        private void SetCollumnViewMode(SaGridCollumnViewMode val)
        {
            int month = (int)val * 3;

            for (int col = m_FirstValColIndex; col < Columns.Count; col++)
            {
                if (month == 0)
                {
                    Columns[col].Visible = true;
                }
                else
                {
                    int quarters = Convert.ToInt32(Columns[col].Tag);
                    DateTime monthTo = MinReportDate.AddMonths(quarters * 3);
                    Columns[col].Visible = (monthTo.Month == month);
                }
            }

            m_CollumnViewMode = val;
        }

        #region event overrides
        /// <summary>
        /// Cell templates are set before the base raises ColumnAdded: the title column draws
        /// through SaTitleCell, and every column at index 5 or later uses SaValueCell, which the
        /// casts in Calc depend on.
        /// </summary>
        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            if (e.Column.Name == "title")
            {
                e.Column.CellTemplate = new SaTitleCell();
            }
            if (e.Column.Index >= m_FirstValColIndex)
            {
                e.Column.CellTemplate = new SaValueCell();
                // keep the column date as quarter.
                e.Column.Tag = ToQtr(e.Column.Name);
            }

            base.OnColumnAdded(e);
        }

        /// <summary>
        /// Walks rows from the bottom up while lastLevels holds the latest row seen at each level.
        /// A row therefore becomes a child of the nearest row below it whose level is one less. For
        /// example, top-down rows A(2), B(2), C(1) give C the children B and then A. A row with no
        /// such row below it gets no parent.
        /// </summary>
        protected override void OnDataBindingComplete(DataGridViewBindingCompleteEventArgs e)
        {
            SaGridRow toBeSelected = null;
            Dictionary<int, SaGridRow> lastLevels = new Dictionary<int, SaGridRow>();
            for (int i = Rows.Count - 1; i >= 0; i--)
            {
                SaGridRow row = (SaGridRow)Rows[i];
                DataGridViewCell collTitle = row.Cells["title"];
                // Because the scan runs bottom-up and later matches overwrite earlier ones, the
                // topmost row with the remembered title is chosen.
                if (m_SelectedRowValue != null)
                    if (collTitle != null && collTitle.Value != null && collTitle.Value.ToString() == m_SelectedRowValue)
                        toBeSelected = row;

                // The depth comes from the bound DataRowView, so the source must supply a depth
                // column. The Level setter asserts that the value is positive and recolors the
                // row.
                row.Level = Convert.ToInt32(((DataRowView)row.DataBoundItem)["depth"]);
                lastLevels[row.Level] = row;
                SaGridRow parentRow;
                if (lastLevels.TryGetValue(row.Level - 1, out parentRow))
                {
                    parentRow.Children.Add(row);
                }
            }

            // The title column is frozen so it stays in view while values scroll. Each column
            // named here must exist in the source, since a missing name returns null.
            Columns["title"].HeaderText = "";
            Columns["title"].Width = m_TitledWidth;
            Columns["title"].Frozen = true;
            Columns["depth"].Visible = false;

            Columns["FieldProperties"].Visible = false; ;
            Columns["ValFormatter"].Visible = false;
            Columns["PercFormatter"].Visible = false;

            // Cleared before the reselection just below, so that selection change runs through
            // OnSelectionChanged and moves the current cell to the title.
            m_InBind = false;

            if (toBeSelected != null)
                toBeSelected.Selected = true;

            base.OnDataBindingComplete(e);
            Visible = true;
        }

        /// <summary>
        /// Remembers the user's title column width for the next binding.
        /// </summary>
        protected override void OnColumnWidthChanged(DataGridViewColumnEventArgs e)
        {
            if (e.Column.Name == "title")
                m_TitledWidth = e.Column.Width;
            base.OnColumnWidthChanged(e);
        }

        public bool InBind
        {
            get { return m_InBind; }
        }

        /// <summary>
        /// Only the first selected row counts. If its title value is null, the previous title stays
        /// remembered.
        /// </summary>
        protected override void OnSelectionChanged(EventArgs e)
        {
            base.OnSelectionChanged(e);
            if (m_InBind)
                return;

            DataGridViewSelectedRowCollection rows = this.SelectedRows;
            if ((rows == null) || (rows.Count == 0))
                return;

            DataGridViewCell collTitle = rows[0].Cells["title"];
            if (collTitle.Value != null)
                m_SelectedRowValue = collTitle.Value.ToString();
            // The current cell moves to the title cell so the keyboard expand and collapse act on
            // this row. (Mono raises SelectionChanged again on any move, so only a move to another cell is made.)
            if (this.CurrentCell != collTitle)
                this.CurrentCell = collTitle;
        }

        /// <summary>
        /// This property hides DataGridView.DataSource rather than overriding it, so only
        /// assignments made through an SaGrid reference set m_InBind and clear the columns.
        /// </summary>
        public object DataSource
        {
            get
            {
                return base.DataSource;
            }
            set
            {
                // Clearing the old columns means the new table's columns are added afresh and each
                // passes through OnColumnAdded for its template and quarter tag.
                if (value is DataTable && this.Columns != null)
                    this.Columns.Clear();
                // Set before the base assignment, so selection changes raised while binding are
                // ignored.
                m_InBind = true;
                base.DataSource = value;
            }
        }

        /// <summary>
        /// Turning collapse off first expands every row, so no row stays hidden once the buttons
        /// are gone. Refresh then redraws, and SaTitleCell draws buttons only while collapse is on.
        /// </summary>
        public bool AllowCollapse
        {
            get
            {
                return m_AllowCollapse;
            }

            set
            {
                if (m_AllowCollapse == value)
                {
                    return;
                }

                m_AllowCollapse = value;
                if (!m_AllowCollapse)
                {
                    Expand();
                }

                Refresh();
            }
        }

        /// <summary>
        /// Expands every SaGridRow. Rows without children only have their flag set to true.
        /// </summary>
        public void Expand()
        {
            foreach (DataGridViewRow row in this.Rows)
            {
                if (row is SaGridRow)
                {
                    ((SaGridRow)row).Expanded = true;
                }
            }
        }

        #endregion
    }
}
