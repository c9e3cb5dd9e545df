/*
 * Draws the title column cell with a tree expand/collapse button and toggles the row when that
 * button is clicked. Paint fills background and border over the full cell, draws the text in
 * bounds narrowed by Level * 12 pixels, then draws an 8-pixel button just past the narrowed right
 * edge. OnMouseClick tests the click against the same position, computed from the column width,
 * and only acts when the grid allows collapsing.
 */
using System.Drawing;
using System.Windows.Forms;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    public class SaTitleCell : DataGridViewTextBoxCell
    {
        /// <summary>
        /// Pixels taken off the cell's right side per level, both when painting and when
        /// hit-testing the button.
        /// </summary>
        private const int LevelPadding = 12;
        Rectangle m_tbRect;

        public SaTitleCell()
        {
            this.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            bool selected = OwningRow.Selected;

            // A selected row's title cell takes the grid's selection colors rather than its level
            // color.
            if (selected)
            {
                cellStyle.BackColor = this.DataGridView.DefaultCellStyle.SelectionBackColor;
            }

            formattedValue = Formatter.DefaultString.ToString(formattedValue, typeof(string), 80);
            // The first pass paints only background and border, before the width is reduced, so
            // the background still fills the whole cell.
            base.Paint(graphics, clipBounds, cellBounds, RowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
            // Narrows the content area: at level 2, a 260-pixel cell draws its text in 236 pixels.
            cellBounds.Width -= ((SaGridRow)OwningRow).Level * LevelPadding;

            if (selected)
            {
                cellStyle.ForeColor = this.DataGridView.DefaultCellStyle.SelectionForeColor;
            }

            // The second pass draws only the text, inside the narrowed bounds.
            base.Paint(graphics, clipBounds, cellBounds, RowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, DataGridViewPaintParts.ContentForeground);
            SaGridRow row = (SaGridRow)OwningRow;
            if (!row.HasChildren)
            {
                return;
            }

            // Plus marks a collapsed row and Minus an expanded one.
            TreeButtonType tbType = TreeButtonType.Plus;
            if (row.Expanded)
            {
                tbType = TreeButtonType.Minus;
            }

            // The button is an 8x8 square starting at the narrowed right edge and centered
            // vertically; in a 30-pixel row it starts 11 pixels down.
            cellBounds.X = cellBounds.Right;
            cellBounds.Y += (cellBounds.Height - 8) / 2;
            cellBounds.Width = cellBounds.Height = 8;
            DrawTreeButton(graphics, cellBounds, tbType, selected);
        }

        private void DrawTreeButton(Graphics g, Rectangle rect, TreeButtonType tb, bool selected)
        {	
            m_tbRect = rect;
            SaGrid grid = (SaGrid)this.DataGridView;
            // With collapsing off, no button is drawn, which matches OnMouseClick ignoring clicks
            // in that state.
            if (!grid.AllowCollapse)
            {
                return;
            }
            Pen p = grid.TreeButtonPen;
            if (selected)
                p = ((SaGrid)DataGridView).TreeButtonPenHighlighted;
            // The box with a horizontal bar is the minus sign; the vertical bar, inset 2 pixels at
            // each end, is added only for Plus.
            g.DrawRectangle(p, rect);
            int midY = rect.Y + rect.Height / 2;
            g.DrawLine(p, rect.Left + 2, midY, rect.Right - 2, midY);
            if (tb != TreeButtonType.Plus)
            {
				return;
            }

            int midX = rect.X + rect.Width / 2;
            g.DrawLine(p, midX, rect.Top + 2, midX, rect.Bottom - 2);
        }

        protected override void OnMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only column 0 toggles, so this cell type works only while the title column comes
            // first.
            if (e.ColumnIndex != 0)
            {
                return;
            }

            SaGridRow row = (SaGridRow)OwningRow;
            if (row.DataGridView is SaGrid)
            {
                if (!((SaGrid)row.DataGridView).AllowCollapse)
                {
                    return;
                }
            }

            if (!row.HasChildren)
            {
                return;
            }

            // The click window starts 2 pixels left of the button and is 10 pixels wide. For
            // example, with a 260-pixel column at level 2, the button spans 236 to 244, and clicks
            // strictly between 234 and 244 toggle the row.
            int minX = this.OwningColumn.Width - row.Level * LevelPadding - 2;
            int maxX = minX + 10;
            if (e.Location.X > minX)
            {
                if (e.Location.X < maxX)
                {
                    row.Expanded = !row.Expanded;
                }
            }
        }
    }
}
