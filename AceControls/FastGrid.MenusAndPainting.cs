/*
 * Supplies the FastGrid's context-menu state queries and its custom cell and row-header painting.
 * The boolean properties read the current selection, the cluster, the clipboard and the trading
 * connection, so menu items can be enabled or checked. SetFormat, SetContext and
 * SetTemplateContext change the cluster's column formats, contexts or filter. HandleDrawGridCell
 * picks a style element from selection, marks, highlight, footer and alternate-branch state, fills
 * the cell, and then either draws text or passes "trend_" columns to DrawTrend, whose three
 * painters draw one small glyph per character of the value. The row-header painters draw collapse
 * signs on grouped header rows, branch lines on other rows, and optional row numbers.
 */
namespace Solvelin.Ace.UI
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;
    using Lanralin;
    using Lanralin.Core;
    using Lanralin.CoreClient;
    using System.Xml.Linq;
    using System.IO;

    public partial class FastGrid : Solvelin.Ace.UI.AceRTControlBase, Solvelin.Ace.UI.IFieldObjPropertiesControl, Solvelin.Ace.UI.IAutoSaveControl
    {
        #region context & template menu

        /// <summary>
        /// change model column format by user's choice
        /// </summary>
        public void SetFormat(Lanralin.Core.FieldInfo fi, string format)
        {
            // Returns without any change when no field is given or its formatter already holds the
            // same format string, so choosing the current format again does not renew the cluster
            // id.
            if (fi == null || (fi.Formatter != null && fi.Formatter.FormatString == format)) return;
            fi.Formatter = new Lanralin.Core.Formatter(format);
            // The cluster id is renewed only after the formatter has actually been replaced.
            this.Cluster.GetNewClusterId(true);
        }

        /// <summary>
        /// The base context handling always runs first. fi must not be null, because its Header is
        /// read after the base call returns.
        /// </summary>
        public override void SetContext(FieldInfo fi, string context)
        {
            base.SetContext(fi, context);
            if (fi.Header != null && fi.Header == (rx)@"\{[^}]*\}")
                m_NeedRebuildColumns = true;
        }

        public bool HasSelectedColumn
        {
            // A negative index means no column is selected; zero is the first valid column.
            get { return m_SelectedColumnIndex >= 0; }
        }

        #region template per field

        /// <summary>
        /// Returns false when no column is selected, without touching the file system. Otherwise
        /// the template path is built from the application data folder, the control name and the
        /// column symbol. For example, control "FastGrid" and symbol "last" give
        /// &lt;AceAppData&gt;\Templates\Fields\FastGrid\last.template.
        /// </summary>
        public bool SelectedColumnHasTemplate(string control)
        {
            var fi = SelectedColumn;
            if (fi == null)
            {
                return false;
            }
            string path = System.IO.Path.Combine(AceFile.Instance.AceAppData, string.Format(@"Templates\Fields\{0}", control));
            return System.IO.File.Exists(System.IO.Path.Combine(path, fi.Symbol + ".template"));
        }
        #endregion


        #region paste column from clipboard

        /// <summary>
        /// Clipboard text qualifies only if it starts with "&lt;", parses as XML whose root is
        /// named Column, has a Cluster child that parses into a Cluster, and has a ColumnIndex
        /// within that cluster's column range. A missing child element, unparsable XML or a
        /// non-numeric index throws inside the try and yields false. For example, ColumnIndex 3
        /// with three columns gives false, because the valid indices are 0 to 2.
        /// </summary>
        public bool CanPasteColumn
        {
            get
            {
                var s = (string)Clipboard.GetData(DataFormats.Text);
                if (string.IsNullOrEmpty(s)) 
                    return false;
                // Text that cannot start an XML element is rejected before any parse is attempted.
                if (!s.StartsWith("<"))
                    return false;
                try
                {
                    XElement e = XElement.Parse(s);
                    if (e.Name != "Column")
                        return false;
                    var cc = e.Element("Cluster").Value;
                    Cluster c = new Cluster(this.CoreClient);
                    c.Parse(cc);
                    int index = int.Parse(e.Element("ColumnIndex").Value);
                    return index >= 0 && index < c.Columns.Count;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        #endregion

        #region add header menu

        public bool CanAddHeader
        {
            // A header can be added only to an unlocked grid with grouping on, and not when
            // IsLastRowHeader reports true.
            get { return !Locked && Grouping != GridGrouping.None && !IsLastRowHeader(); }
        }

        public bool IsSelectedItemHeader
        {
            get
            {
                return SelectedItem is ItemHeader;
            }
        }

        #endregion

        #region filter and sort menu

        public bool HasFilter
        {
            get { return Cluster.Filter != null; }
        }

        public bool HasOtherPrimarySortField
        {
            get
            {
                // True only when a column is selected, the cluster has at least one sort field,
                // and the first sort field is not this column's symbol. An empty sort list gives
                // false.
                return SelectedColumn != null && Cluster.SortFields.Count != 0 && Cluster.SortFields[0] != SelectedColumn.Symbol;
            }
        }

        #endregion filter and sort menu

        #region transmit order menu

        public bool CanTransmitOrder
        {
            get
            {
                // Order of checks: a context, then a connected trade helper, then at least one tab
                // column in the "trade" namespace. The first check that fails returns false.
                if (Context == null)
                    return false;
                if (!AceBase.TradeHelper.Connected)
                    return false;
                var clone = TabColumns.Clone() as FieldInfoList;
                foreach (var fi in clone)
                {
                    if (fi.NameSpace == "trade")
                    return true;
                }
                return false;
            }
        }

        #endregion transmit order menu

        #region remove row menu

        /// <summary>
        /// Can delete selected item, unless it is a footer.
        /// </summary>
        public override bool CanDeleteItem
        {
            get
            {
                // Header items can be deleted; only footers and an empty selection are excluded.
                return SelectedItem != null && !(SelectedItem is ItemFooter);
            }
        }

        #endregion remove row menu

        #region mark item menu

        /// <summary>
        /// Gets if selected item has some sort of mark for user's choice
        /// </summary>
        public bool SelectedItemHasMark
        {
            get
            {
                // A mark value above zero counts as marked, and values 1 to 6 map to the
                // SelectedItemIsMarkN properties below. A value above 6 would count as marked but
                // match none of the six.
                return GetMarkItem(m_SelectedItem) > 0;
            }
        }

        /// <summary>
        /// Gets selected item mark type = 1
        /// </summary>
        public bool SelectedItemIsMark1
        {
            get { return GetMarkItem(m_SelectedItem) == 1; }
        }

        /// <summary>
        /// Gets selected item mark type =2
        /// </summary>
        public bool SelectedItemIsMark2
        {
            get { return GetMarkItem(m_SelectedItem) == 2; }
        }

        /// <summary>
        /// Gets selected item mark type =3
        /// </summary>
        public bool SelectedItemIsMark3
        {
            get { return GetMarkItem(m_SelectedItem) == 3; }
        }

        /// <summary>
        /// Gets selected item mark type =4
        /// </summary>
        public bool SelectedItemIsMark4
        {
            get { return GetMarkItem(m_SelectedItem) == 4; }
        }

        /// <summary>
        /// Gets selected item mark type =5
        /// </summary>
        public bool SelectedItemIsMark5
        {
            get { return GetMarkItem(m_SelectedItem) == 5; }
        }

        /// <summary>
        /// Gets selected item mark type =6
        /// </summary>
        public bool SelectedItemIsMark6
        {
            get { return GetMarkItem(m_SelectedItem) == 6; }
        }

        #endregion mark item menu

        #region mark column menu

        public bool SelectedColumnHasMark
        {
            get
            {
                // Same scheme as the item marks, applied to the selected column through
                // GetMarkColumn.
                return GetMarkColumn(this.SelectedColumn) > 0;
            }
        }

        public bool SelectedColumnIsMark1
        {
            get { return GetMarkColumn(this.SelectedColumn) == 1; }
        }

        public bool SelectedColumnIsMark2
        {
            get { return GetMarkColumn(this.SelectedColumn) == 2; }
        }

        public bool SelectedColumnIsMark3
        {
            get { return GetMarkColumn(this.SelectedColumn) == 3; }
        }

        public bool SelectedColumnIsMark4
        {
            get { return GetMarkColumn(this.SelectedColumn) == 4; }
        }

        public bool SelectedColumnIsMark5
        {
            get { return GetMarkColumn(this.SelectedColumn) == 5; }
        }

        public bool SelectedColumnIsMark6
        {
            get { return GetMarkColumn(this.SelectedColumn) == 6; }
        }

        #endregion mark column menu

        #endregion context & template menu

        #region drawing
        /// <summary>
        /// Reports "ColumnHeader" only when the point hits a column header of the inner grid view.
        /// Other hits, and the case where no grid view exists, are left to the base class.
        /// </summary>
        protected override string GetMenuComponent(Point at)
        {
            if (m_DataGridView != null)
            {
                DataGridView.HitTestInfo h = m_DataGridView.HitTest(at.X, at.Y);
                if (h.Type == DataGridViewHitTestType.ColumnHeader)
                    return "ColumnHeader";
            }
            return base.GetMenuComponent(at);
        }

        /// <summary>
        /// A null or empty string changes nothing. The template context is merged into the cluster
        /// context only when that context is present and non-empty, into the filter only when one
        /// exists, and into each column only when that column already has a non-empty context.
        /// Columns without a context therefore do not receive the template context.
        /// </summary>
        protected override void SetTemplateContext(string scontext)
        {
            if (string.IsNullOrEmpty(scontext))
                return;
            Lanralin.Core.Context context = new Lanralin.Core.Context(scontext);
            if (this.Cluster.Context != null && !this.Cluster.Context.IsEmpty)
            {
                Cluster.Context = Lanralin.Core.Context.MergeContexts(Cluster.Context, context);
            }
            if (Cluster.Filter != null)
            {
                Cluster.Filter = Cluster.Filter.MergeContext(context, false);
            }
            foreach (var fi in Cluster.Columns)
            {
                if (fi.Context != null && !fi.Context.IsEmpty)
                {
                    fi.Context = Lanralin.Core.Context.MergeContexts(fi.Context, context);
                }
            }
            // The merged cluster is reapplied through its string form by calling the base
            // SetCluster directly.
            base.SetCluster(Cluster.ToString());
        }


        /// <summary>
        /// Paints one data cell: it decides whether the cell is selected, whether it is
        /// highlighted, which marks apply and which style element to use, then fills the
        /// background, draws grid lines and draws either a trend glyph row or text. Tooltip text is
        /// set from the drawn width.
        /// </summary>
        private void HandleDrawGridCell(CellData cd, System.Windows.Forms.DataGridViewCellPaintingEventArgs e)
        {
            Lanralin.Core.Item item = cd.Item;
            Lanralin.Core.FieldInfo col = cd.Column;
            bool selectedItem = false;
            bool isNotHeaderOrFooter = !(item is ItemHeader) && !(item is ItemFooter);
            // In row-select mode, ordinary items match by Symbol, so every row sharing the
            // selected item's symbol paints as selected. Headers and footers match only the same
            // object.
            if ((m_SelectType & FastGrid.SelectedType.Row) != 0 && m_SelectedItem != null && item != null)
            {
                //Choose only items with same key if it's not header, else choose header by reference.
                if ((isNotHeaderOrFooter && m_SelectedItem.Symbol == item.Symbol) ||      
                    (!isNotHeaderOrFooter && m_SelectedItem == item))
                {
                    selectedItem = true;
                }
            }
            // In column-select mode, every cell of the selected column index also paints as
            // selected.
            if ((m_SelectType & FastGrid.SelectedType.Column) != 0)
            {
                if (m_SelectedColumnIndex >= 0 && m_SelectedColumnIndex == e.ColumnIndex)
                {
                    selectedItem = true;
                }
            }
            string value = cd.Value;
            System.Windows.Forms.DataGridViewCell cell = this.m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // Both the cell data's RecentlyUpdated flag and the local hilite are set from
            // HighlightTime. The frozen-column option below clears only the local hilite.
            bool hilite = cd.RecentlyUpdated = cd.IsRecentlyUpdated(this.HighlightTime);
            if (hilite && AceBase.ApplicationOptions.NoHighlightForFrozenColumns && e.ColumnIndex < FrozenColumnsCount)
                hilite = false;

            int itemMark = GetMarkItem(item);
            int colMark = GetMarkColumn(col);
            // GetElement gives the base element from selection, marks and highlight; the footer,
            // grand-total and alternate-branch adjustments then build on it.
            string element = GetElement(selectedItem, hilite, itemMark, colMark);
            bool ignoreBranch = element == (rx)@"^Mark";
            // Only an unselected, unmarked and unhighlighted footer becomes "Total". When
            // GrandTotal is on, the last grid row becomes "GrandTotal" instead.
            if (item is ItemFooter && element == "RTData")
            {
                element = "Total";
                if (GrandTotal && e.RowIndex == m_DataGridView.RowCount - 1)
                {
                    element = "GrandTotal";
                }
            }
            ClientItem ci = item as ClientItem;
            // Items with an odd BranchCount use alternate elements. For example, BranchCount 3
            // turns "RTData" into "RTData2" and "Highlight" into "Highlight2", while Mark elements
            // keep their name.
            bool isAlter = ci != null && ci.BranchCount % 2 == 1;
            if (isAlter && !ignoreBranch)
                element = element + "2";
            string style = cd.Stance.StyleString();
            DrawStyle ds = base.ControlToStyle.GetDrawStyle(element, col, style);
            // Link cells draw with an underlined copy of the style's font and the same colors.
            if (cd is LinkCellData)
            {
                ds = new DrawStyle(ds.ForeColor, ds.BackColor, new Font(ds.Font, FontStyle.Underline));
            }
         
            // For alternate rows, the style's background is compared with the generic field's
            // background for the same unmarked element. If they are equal, the generic "2" variant
            // is looked up, and its background replaces the cell's when it differs. The cell's
            // fore color and font are kept. For example, if "Selected" for this column matches
            // generic "Selected", the back color of generic "Selected2" is used.
            if (isAlter)
            {
                string ge = GetElement(selectedItem, hilite, 0, 0);
                var field = new Field("generic");
                DrawStyle dg = base.ControlToStyle.GetDrawStyle(ge, field, style);
                if (ds.BackColor == dg.BackColor)
                {
                    ge = ge + "2";
                    dg = base.ControlToStyle.GetDrawStyle(ge, field, style);
                    if (ds.BackColor != dg.BackColor)
                    {
                        ds = new DrawStyle(ds.ForeColor, dg.BackColor, ds.Font);
                    }
                }
            }
            // An ArgumentException raised while drawing is swallowed, and the cell stays as far as
            // it was painted.
            try
            {
                using (System.Drawing.Brush brush = new System.Drawing.SolidBrush(ds.BackColor))
                {
                    e.Graphics.FillRectangle(brush, e.CellBounds);
                }
                System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(e.CellBounds.Location, e.CellBounds.Size);
                // On the last grid row, the height is cut by one pixel so the outline's bottom
                // edge stays inside the cell.
                if (e.RowIndex == m_DataGridView.RowCount - 1)
                    rectangle.Height--;
                if (AceBase.ApplicationOptions.ShowGridLines())
                {
                    DrawStyle gridStyle = this.ControlToStyle.GetDrawStyle("GridLines");
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(gridStyle.ForeColor))
                    {
                        e.Graphics.DrawRectangle(pen, rectangle);
                    }
                }
                // Content is drawn one pixel inside the outline so text and trend glyphs do not
                // overwrite the grid lines.
                rectangle.Inflate(-1, -1);
                System.Windows.Forms.RightToLeft rtl = (col != null && col.RightToLeft) ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
                System.Drawing.StringAlignment align = col != null ? col.StringAlign : System.Drawing.StringAlignment.Near;
                int width = 0;
                string field = "";
                if (col != null) 
                    field = col.Symbol;
                bool drawn = false;
                // Only symbols with the ordinal prefix "trend_" try trend painting. A "trend_"
                // symbol that DrawTrend does not know falls back to text.
                if (field != null && field.StartsWith("trend_", StringComparison.Ordinal))
                {
                    drawn = DrawTrend(field, e.Graphics, value, rectangle, ds, element, col);
                }
                if (!drawn)
                {
                    width = AceSkinManager.DrawTextWithStyle(e.Graphics, value, rectangle, null, ds, rtl, align, System.Drawing.StringAlignment.Center);
                }
                // The tooltip is set only when text was drawn with a positive width. Trend cells
                // leave width at 0, so they get an empty tooltip.
                cell.ToolTipText = (width > 0 && value != null) ? value.ToString() : string.Empty;
            } 
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Priority is Selected, then MarkItem, then MarkColumn, then Highlight, then the default
        /// RTData. For example, an unselected cell with item mark 2 and column mark 5 gives
        /// "MarkItem2", because the item mark wins.
        /// </summary>
        private string GetElement(bool selected, bool hilite, int mi, int mc)
        {
            string element = "RTData";
            if (selected)
            {
                element = "Selected";
            }
            else if (mi > 0)
            {
                element = "MarkItem" + mi;
            }
            else if (mc > 0)
            {
                element = "MarkColumn" + mc;
            }
            else if (hilite)
            {
                element = "Highlight";
            }
            return element;
        }

        /// <summary>
        /// Returns true only for the three known trend symbols, after their painter has run. Any
        /// other symbol returns false without drawing.
        /// </summary>
        private bool DrawTrend(string field, Graphics graphics, string value, Rectangle bounds, DrawStyle ds, string element, FieldInfo col)
        {
            if (field == "trend_book")
            {
                DrawBookTrend(graphics, value, bounds, ds, element, col);
            }
            else if (field == "trend_rate")
            {
                DrawRateTrend(graphics, value, bounds, ds, element, col);
            }
            else if (field == "trend_rate_vs_book")
            {
                DrawRateVsBookTrend(graphics, value, bounds, ds, element, col);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Draws two stacked squares per value character, with the top square colored by the upper
        /// sign and the bottom square by the lower sign. The up, down and none colors are the fore
        /// colors of this element and field under the Up, Down and None stance styles.
        /// </summary>
        private void DrawBookTrend(Graphics graphics, string value, Rectangle bounds, DrawStyle ds, string element, FieldInfo field)
        {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Color up = this.ControlToStyle.GetDrawStyle(element, field, StanceValue.Up.StyleString()).ForeColor;
            Color down = this.ControlToStyle.GetDrawStyle(element, field, StanceValue.Down.StyleString()).ForeColor;
            Color none = this.ControlToStyle.GetDrawStyle(element, field, StanceValue.None.StyleString()).ForeColor;
            #region draw background 
            // The background is filled before the null or error check, so the cell is cleared even
            // when nothing else is drawn.
            using (var bb = new SolidBrush(ds.BackColor))
            {
                graphics.FillRectangle(bb, bounds);
            }
            #endregion
            if (value == null || CoreResult.IsCoreError(value))
                return;
            int firstLeft = bounds.Left + 1;
            System.Drawing.Size ts = System.Windows.Forms.TextRenderer.MeasureText(".", ds.Font);
            var firstTop = bounds.Top + 1;
            var firstBottom = bounds.Bottom;
            // Despite its name, secondLeft is a vertical coordinate: the cell's middle row. Each
            // square is as tall and wide as the gap from the top to that middle row.
            var secondLeft = bounds.Top + bounds.Height / 2;
            var height = secondLeft - firstTop;
            // Each character takes the square size plus a one-pixel gap. When the row of glyphs is
            // wider than the cell, drawing starts left of the cell so the rightmost glyphs stay
            // visible. For example, Left 0, Width 30, Top 10 and Height 21 give height 9 and a
            // 10-pixel step, so four characters need 40 pixels and firstLeft becomes -10.
            var totalWidth = (height + 1) * value.Length;
            if (totalWidth > bounds.Width)
                firstLeft = bounds.Right - totalWidth;
            for (int i = 0; i < value.Length; i++)
            {
                var c = value[i];
                int upper = 0;
                int lower = 0;
                #region cases
                // Each character sets the sign of the upper and lower squares. A character not
                // listed leaves both at 0, which draws two squares in the none color.
                switch (c)
                {
                    case 'U':
                        lower = 1;
                        upper = 1;
                        break;
                    case 'C':
                        lower = 1;
                        upper = -1;
                        break;
                    case 'B':
                        lower = 1;
                        upper = 0;
                        break;
                    case 'E':
                        lower = -1;
                        upper = 1;
                        break;
                    case 'D':
                        lower = -1;
                        upper = -1;
                        break;
                    case 'b':
                        lower = -1;
                        upper = 0;
                        break;
                    case 'A':
                        lower = 0;
                        upper = 1;
                        break;
                    case 'a':
                        lower = 0;
                        upper = -1;
                        break;
                }
                #endregion 
                Rectangle r1 = new Rectangle(firstLeft, firstTop, height, height);
                Rectangle r2 = new Rectangle(firstLeft, secondLeft + 1, height, height);
                // Glyphs that start left of the cell are pinned to its left edge. In the example
                // above, the first glyph moves from -10 to 0 and overlaps the second.
                if (r1.X < bounds.Left)
                    r1.X = bounds.Left;
                if (r2.X < bounds.Left)
                    r2.X = bounds.Left;
                DrawBookTrendRectangle(graphics, upper, up, down, none, r1);
                DrawBookTrendRectangle(graphics, lower, up, down, none, r2);
                firstLeft += height + 1;
            }
        }

        /// <summary>
        /// Fills the rectangle in the up color for a positive v, the down color for a negative v,
        /// and the none color for zero.
        /// </summary>
        private void DrawBookTrendRectangle(Graphics graphics, int v, Color cup, Color cdown, Color cnone, Rectangle rect)
        {
            Color color = cnone;
            if (v > 0)
            {
                color = cup;
            }
            else if (v < 0)
            {
                color = cdown;
            }
            using (Brush brush = new SolidBrush(color))
            {
                graphics.FillRectangle(brush, rect);
            }
        }

        /// <summary>
        /// Draws one glyph per value character: an up triangle for '^', a down triangle for 'v',
        /// and a horizontal line at the middle row for '-'. Any other character leaves its slot
        /// blank but still advances the position.
        /// </summary>
        private void DrawRateTrend(Graphics graphics, string value, Rectangle bounds, DrawStyle ds, string element, FieldInfo field)
        {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            #region load style
            System.Drawing.Color up = ControlToStyle.GetDrawStyle(element, field, StanceValue.Up.StyleString()).ForeColor;
            System.Drawing.Color down = ControlToStyle.GetDrawStyle(element, field, StanceValue.Down.StyleString()).ForeColor;
            System.Drawing.Color none = ControlToStyle.GetDrawStyle(element, field, StanceValue.None.StyleString()).ForeColor;
            #endregion
            #region draw background 
            using (var bb = new SolidBrush(ds.BackColor))
            {
                graphics.FillRectangle(bb, bounds);
            }
            #endregion
            if (value == null || CoreResult.IsCoreError(value))
                return;
            int firstLeft = bounds.Left + 1;
            System.Drawing.Size ts = System.Windows.Forms.TextRenderer.MeasureText(".", ds.Font);
            var firstTop = bounds.Top + 1;
            var firstBottom = bounds.Bottom - 1;
            var firstMiddle = bounds.Top + bounds.Height / 2;
            var height = firstMiddle - firstTop;
            var totalWidth = (height + 1) * value.Length;
            // Uses the same right-aligned overflow start as the book trend. Glyph positions are
            // not pinned to the cell's left edge here.
            if (totalWidth > bounds.Width)
                firstLeft = bounds.Right - totalWidth;
            for (int i = 0; i < value.Length; i++)
            {
                var c = value[i];
                Rectangle r1 = new Rectangle(firstLeft, firstTop, height, height);
                Rectangle r2 = new Rectangle(firstLeft, firstMiddle + 1, height, height);
                if (c == '^')
                {
                    DrawTriangle(graphics, 1, up, firstLeft, firstTop, height, firstBottom);
                }
                else if (c == 'v')
                {
                    DrawTriangle(graphics, -1, down, firstLeft, firstTop, height, firstBottom);
                }
                else if (c == '-')
                {
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(none))
                    {
                        graphics.DrawLine(pen, new Point(firstLeft, firstMiddle), new Point(firstLeft + height, firstMiddle));
                    }
                }
                firstLeft += height + 1;
            }
        }

        /// <summary>
        /// Each character picks a change sign and a glyph kind. 'A', 'a' and 'm' fill the top
        /// square, 'B', 'b' and 'k' fill the bottom square, 'U' and 'D' draw triangles, and 'N'
        /// draws a middle line. The color comes from the sign: up for positive, down for negative,
        /// none for zero.
        /// </summary>
        private void DrawRateVsBookTrend(Graphics graphics, string value, Rectangle bounds, DrawStyle ds, string element, FieldInfo field)
        {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            #region load style
            Color up = this.ControlToStyle.GetDrawStyle(element, field, StanceValue.Up.StyleString()).ForeColor;
            Color down = this.ControlToStyle.GetDrawStyle(element, field, StanceValue.Down.StyleString()).ForeColor;
            Color none = this.ControlToStyle.GetDrawStyle(element, field, StanceValue.None.StyleString()).ForeColor;
            #endregion
            #region draw background 
            using (var bb = new SolidBrush(ds.BackColor))
            {
                graphics.FillRectangle(bb, bounds);
            }
            #endregion
            if (value == null || CoreResult.IsCoreError(value))
                return;
            int firstLeft = bounds.Left + 1;
            System.Drawing.Size ts = System.Windows.Forms.TextRenderer.MeasureText(".", ds.Font);
            var firstTop = bounds.Top + 1;
            var firstBottom = bounds.Bottom - 1;
            var firstMiddle = bounds.Top + bounds.Height / 2;
            var height = firstMiddle - firstTop;
            var totalWidth = (height + 1) * value.Length;
            if (totalWidth > bounds.Width)
                firstLeft = bounds.Right - totalWidth;
            for (int i = 0; i < value.Length; i++)
            {
                var c = value[i];
                bool soldTaken = false;
                bool bookColors = false;
                int rateChange = 0;
                // A character not listed leaves rateChange at 0 with neither flag set, so it draws
                // the middle line in the none color, like 'N'.
                switch (c)
                {
                    case 'B':
                        bookColors = true;
                        rateChange = 1;
                        break;
                    case 'b':
                        bookColors = true;
                        rateChange = -1;
                        break;
                    case 'k':
                        bookColors = true;
                        rateChange = 0;
                        break;
                    case 'A':
                        soldTaken = true;
                        rateChange = 1;
                        break;
                    case 'a':
                        soldTaken = true;
                        rateChange = -1;
                        break;
                    case 'm':
                        soldTaken = true;
                        rateChange = 0;
                        break;
                    case 'U':
                        rateChange = 1;
                        break;
                    case 'D':
                        rateChange = -1;
                        break;
                    case 'N':
                        rateChange = 0;
                        break;

                }
                Rectangle r1 = new Rectangle(firstLeft, firstTop, height, height);
                Rectangle r2 = new Rectangle(firstLeft, firstMiddle + 1, height, height);
                if (r1.X < bounds.Left)
                    r1.X = bounds.Left;
                if (r2.X < bounds.Left)
                    r2.X = bounds.Left;
                Color color = none;
                if (rateChange > 0)
                {
                    color = up;
                }
                else if (rateChange < 0)
                {
                    color = down;
                }
                // The square kinds take precedence, so a zero-change top or bottom square is still
                // filled, in the none color.
                if (soldTaken)
                {
                    using (System.Drawing.Brush brush = new System.Drawing.SolidBrush(color))
                    {
                        graphics.FillRectangle(brush, r1);
                    }
                }
                else if (bookColors)
                {
                    using (System.Drawing.Brush brush = new System.Drawing.SolidBrush(color))
                    {
                        graphics.FillRectangle(brush, r2);
                    }
                }
                else if (rateChange != 0)
                {
                    DrawTriangle(graphics, rateChange, color, firstLeft, firstTop, height, firstBottom);
                }
                else
                {
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(color))
                    {
                        graphics.DrawLine(pen, new Point(firstLeft, firstMiddle), new Point(firstLeft + height, firstMiddle));
                    }
                }
                firstLeft += height + 1;
            }
        }

        /// <summary>
        /// Fills a triangle inset by a third of the width from the top and bottom: pointing up for
        /// positive chg, down otherwise. For example, left 0, top 11, width 9 and bottom 30 give
        /// the up points (0,27), (4,14), (9,27) and the down points (0,15), (4,27), (9,15).
        /// </summary>
        private void DrawTriangle(Graphics graphics, int chg, Color color, int left, int top, int width, int bottom)
        {
            int middle = left + width / 2;
            System.Drawing.Point[] p;
            if (chg > 0)
            {
                p = new System.Drawing.Point[3] { new Point(left, bottom - width / 3), new Point(middle, top + width / 3), new Point(left + width, bottom - width / 3) };
            }
            else
            {
                p = new System.Drawing.Point[3] { new Point(left, top + width / 3 + 1), new Point(middle, bottom - width / 3), new Point(left + width, top + width / 3 + 1) };
            }
            using (System.Drawing.Brush brush = new System.Drawing.SolidBrush(color))
            {
                graphics.FillPolygon(brush, p);
            }
        }

        /// <summary>
        /// Fills the whole cell with the header background, then centers an 8x8 box in the branch
        /// strip with a dotted lead-in line from the strip's left edge. Inside the box, a
        /// horizontal bar is drawn, plus a vertical bar when collapsed, which forms a plus sign.
        /// For example, with a strip 16 wide and a cell 20 high at the origin, the box sits at
        /// (4,6) and the bar runs from x 6 to 10 at y 10.
        /// </summary>
        private void DrawCollapseSign(System.Windows.Forms.DataGridViewCellPaintingEventArgs e, DrawStyle headerStyle, bool bCollpased, int level)
        {
            DrawStyle ds = headerStyle;
            e.Graphics.FillRectangle(new SolidBrush(ds.BackColor), e.CellBounds);
            System.Drawing.Rectangle r = e.CellBounds;
            r.Width = m_RowHeaderBranchWidth;
            System.Drawing.Rectangle rIn = new Rectangle(r.X + (r.Width - 8) / 2, r.Y + (r.Height - 8) / 2, 8, 8);
            string stype = "CollapseSign";
            // Level 2 selects CollapseSign2 and deeper levels select CollapseSign3. Levels 0 and 1
            // share CollapseSign, and the pen takes that style's back color.
            if (level == 2)
                stype = "CollapseSign2";
            else if (level > 2)
                stype = "CollapseSign3";
            using (Pen p = new Pen(this.ControlToStyle.GetDrawStyle(stype).BackColor))
            {
                p.DashStyle = DashStyle.Dot;
                e.Graphics.DrawLine(p, r.X, r.Y + r.Height / 2, rIn.X - 1, r.Y + r.Height / 2);
                // The box and its bars are solid up to level 2 and dash-dot-dot below that, after
                // the lead-in line has been drawn dotted.
                if (level <= 2)
                    p.DashStyle = DashStyle.Solid;
                else
                    p.DashStyle = DashStyle.DashDotDot;
                e.Graphics.DrawRectangle(p, rIn);
                e.Graphics.DrawLine(p, rIn.X + 2, rIn.Y + 4, rIn.Right - 2, rIn.Y + 4);
                if (bCollpased)
                    e.Graphics.DrawLine(p, rIn.X + 4, rIn.Y + 2, rIn.X + 4, rIn.Bottom - 2);
            }
        }

        /// <summary>
        /// In grouped grids, the number area starts right of the branch strip, and nothing is drawn
        /// when no width remains.
        /// </summary>
        private void DrawRowNumbers(System.Windows.Forms.DataGridViewCellPaintingEventArgs e)
        {
            int left = e.CellBounds.Left + 1;
            int rw = e.CellBounds.Width - 1;
            if (this.Grouping != GridGrouping.None)
            {
                left += m_RowHeaderBranchWidth;
                rw -= m_RowHeaderBranchWidth;
                if (rw <= 0)
                {
                    return;
                }
            }
            DrawStyle ds = this.ControlToStyle.GetDrawStyle("RowNumbers");
            System.Drawing.Brush backbr = new System.Drawing.SolidBrush(ds.BackColor);
            System.Drawing.Brush forebr = new System.Drawing.SolidBrush(ds.ForeColor);
            System.Drawing.Rectangle r = new Rectangle(left, e.CellBounds.Top, rw, e.CellBounds.Height);
            e.Graphics.FillRectangle(backbr, r);
            string srow = string.Empty;
            ClientItem ci = GetItemByRow(e.RowIndex) as ClientItem;
            if (ci != null)
            {
                // Total mode shows Count and InBranch mode shows BranchCount. A zero count, or a
                // row without a ClientItem, gives an empty string over the already filled
                // background.
                if (ShowRowNumbers == RowNumbering.Total && ci.Count > 0)
                    srow = ci.Count.ToString();
                else if (ShowRowNumbers == RowNumbering.InBranch && ci.BranchCount > 0)
                    srow = ci.BranchCount.ToString();
            }
            r.X += 3;
            r.Width -= 6;
            // Right-to-left direction with Near alignment places the number against the right
            // edge, inside 3 pixels of padding on each side.
            System.Drawing.StringFormat sf = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.DirectionRightToLeft | System.Drawing.StringFormatFlags.NoWrap);
            sf.Alignment = System.Drawing.StringAlignment.Near;
            sf.LineAlignment = System.Drawing.StringAlignment.Center;
            e.Graphics.DrawString(srow, ds.Font, forebr, r, sf);
        }

        /// <summary>
        /// Builds the brush and pen from the "RowHeader" style, paints through the overload below,
        /// and disposes both afterwards.
        /// </summary>
        private void DrawRowHeader(System.Windows.Forms.DataGridViewCellPaintingEventArgs e)
        {
            DrawStyle ds = this.ControlToStyle.GetDrawStyle("RowHeader");
            System.Drawing.Brush backbr = new System.Drawing.SolidBrush(ds.BackColor);
            System.Drawing.Pen bordpen = new System.Drawing.Pen(ds.ForeColor);
            DrawRowHeader(e, ds, backbr, bordpen);
            backbr.Dispose();
            bordpen.Dispose();
        }

        private void DrawRowHeader(System.Windows.Forms.DataGridViewCellPaintingEventArgs e, DrawStyle ds, Brush backBrush, Pen borderPen)
        {
            // A negative row index is the header row of the grid. That cell is only filled and
            // outlined.
            if (e.RowIndex < 0)
            {
                e.Graphics.FillRectangle(backBrush, e.CellBounds);
                var xr = e.CellBounds;
                e.Graphics.DrawRectangle(borderPen, xr);
            }
            else
            {
                if (this.Grouping != GridGrouping.None)
                {
                    var ch = this.GetItemByRow(e.RowIndex) as ItemHeader;
                    if (ch != null)
                    {
                        var level = ch.Level;
                        // Unless grouping is All, every header draws as level 0 and so uses the
                        // plain CollapseSign style.
                        if (this.Grouping != GridGrouping.All)
                            level = 0;
                        DrawCollapseSign(e, ds, ch.Collapsed, level);
                    }
                    else
                    {
                        // Non-header rows get a dotted vertical line through the middle of the
                        // branch strip. The dash style stays set on the caller's pen after this
                        // call.
                        var xr = e.CellBounds;
                        xr.Inflate(-1, 0);
                        xr.Width = m_RowHeaderBranchWidth;
                        e.Graphics.FillRectangle(backBrush, xr);
                        borderPen.DashStyle = DashStyle.Dot;
                        e.Graphics.DrawLine(borderPen, xr.X + xr.Width / 2, xr.Y, xr.X + xr.Width / 2, xr.Bottom);
                    }
                }

                // Row numbers are drawn after the branch area so they sit to its right, and only
                // when numbering is on.
                if (this.ShowRowNumbers != RowNumbering.None)
                    DrawRowNumbers(e);
            }
        }

        #endregion drawing

    }
}
