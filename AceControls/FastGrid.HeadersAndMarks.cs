/*
 * Paints the grid's column headers, group ("branch") header rows and cells, and keeps per-item and
 * per-column mark numbers as saveable strings. DataGridView_CellPainting is the entry point: it
 * sends each cell to row-header, column-header, branch-header or data-cell drawing by its indexes
 * and CellData. GridColumnProperties edits one grid column, picked by index, and asks the grid to
 * rebuild its columns after a change. FormatToolStripItem is a drop-down that lists number formats
 * for the grid's selected column and applies the chosen one. It rebuilds its items whenever the
 * selected column changes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using Lanralin.Core;
using Lanralin.CoreClient;
using System.Xml.Serialization;
using System.Drawing;
using Lanralin;
using System.Windows.Forms.VisualStyles;
using Solvelin.Ace.UI;
using System.Collections.Concurrent;
using System.Linq;

namespace Solvelin.Ace.UI
{
	public partial class FastGrid : AceRTControlBase, IFieldObjPropertiesControl, IAutoSaveControl
    {
        /// <summary>
        /// Marked Flags, so Row and Column can be combined into the value 3.
        /// </summary>
        [Flags()]
        enum SelectedType
        {
            None = 0,
            Row = 1,
            Column = 2
        }

        /// <summary>
        /// Static, so one list is shared by every FastGrid instance.
        /// </summary>
        static FieldInfoList m_WeightedAverageFields = new FieldInfoList();

		public enum RowNumbering
		{
			[EnumDisplayName("ללא")]
			None = 0, // default first index implies default value :-)
			[EnumDisplayName("בטבלה")]
			Total = 1,
			[EnumDisplayName("בענף")]
			InBranch = 2
		}

        /// <summary>
        /// Values start at 1, so a zero value matches no named member.
        /// </summary>
        public enum ExportMode
        {
            HotFull = 1, //_HOT_ _W_FIELDS_
            Snapshot = 2 //_FIXED_ _All_FIELDS_
        }

		/// <summary>
		/// Picks one draw style by state, fills the background, draws grid lines, then draws the
		/// mark glyphs and the caption. It sets Handled so the default header painting does not run
		/// on top.
		/// </summary>
		private void DrawColumnHeader(DataGridViewCellPaintingEventArgs e)
		{
			// externally added exceptional condition, may happen when adding derived columns
			if (e.ColumnIndex < 0 || e.ColumnIndex >= TabColumns.Count)
				return;

			StringFormat sf = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap | StringFormatFlags.NoClip);
			sf.Alignment = StringAlignment.Center;
			sf.LineAlignment = StringAlignment.Center;

			string caption = e.Value as string;
			FieldInfo col = TabColumns[e.ColumnIndex];

			SortOrder so = this.GetSortDirection(col);

			string op;

            object lhsOut, rhsOut;
            ExpNode fn = null;
            // With no cluster filter, fn stays null and no filter state or glyph is shown for any
            // column.
            if (this.Cluster.Filter != null)
			    fn = this.Cluster.Filter.FindLastFieldNode(col, out op, out lhsOut, out rhsOut);

			Lanralin.Core.Cluster.TopOperator top;
			int take;
			string atField;
			// GetTop reports a single top/bottom setting and the field it applies to, so only the
			// column whose FullSymbol matches keeps it.
			Cluster.GetTop(out top, out take, out atField);
			if (atField != col.FullSymbol)		// look only for top condition for current column
				top = Lanralin.Core.Cluster.TopOperator.None;

			// Only the first matching state picks the style, in this order: selected, ascending,
			// descending, filtered, top. A selected column that is also sorted uses "Selected",
			// and its sort state shows only through the glyphs.
			string key = "";
			if (e.ColumnIndex >= 0 && e.ColumnIndex == this.SelectedColumnIndex)
				key = "Selected";
			else if (so == SortOrder.Ascending)
				key = "SortAsc";
			else if (so == SortOrder.Descending)
				key = "SortDesc";
			else if (e.ColumnIndex >= 0 && fn != null)
				key = "Filtered";
			else if (top != Lanralin.Core.Cluster.TopOperator.None)
				key = "Top";

			// Odd columns use the second style name: index 3 gives "ColumnHeader2" and index 2
			// gives "ColumnHeader", so headers alternate.
			string cs = "ColumnHeader";
			if (e.ColumnIndex % 2 == 1)
				cs += "2";
			DrawStyle style = base.ControlToStyle.GetDrawStyle(cs, key);

			Brush backBrush = new SolidBrush(style.BackColor);
			Brush foreBrush = new SolidBrush(style.ForeColor);

			e.Graphics.FillRectangle(backBrush, e.CellBounds);

            DrawStyle ds = base.ControlToStyle.GetDrawStyle("GridLines");
			// With grid lines on, the whole cell is outlined, shrunk by one pixel top and bottom.
			// With them off, only a bottom separator line is drawn.
			if (AceBase.ApplicationOptions.ShowGridLines())
			{
				Rectangle rectCb = e.CellBounds;
				rectCb.Inflate(0, -1);
				using (Pen p = new Pen(ds.ForeColor))
					e.Graphics.DrawRectangle(p, rectCb);
			}
			else
			{
				Rectangle rectCb = e.CellBounds;
				using (Pen p = new Pen(ds.ForeColor))
					e.Graphics.DrawLine(p, rectCb.Left, rectCb.Bottom - 1, rectCb.Right, rectCb.Bottom - 1);
			}

            Rectangle rect = e.CellBounds;

			Formatter f_strF = Formatter.GetDefault(typeof(string));
			// Average character width comes from measuring "000". If a cell is 80 px wide and
			// "000" measures 21 px, w_char is 7 and cap_len is ceil(11.43) = 12, which is passed
			// to the string formatter.
			double w_char = e.Graphics.MeasureString("000", style.Font).Width / 3;
			int cap_len = Convert.ToInt32(Math.Ceiling(rect.Width / w_char));
			string cap_str = f_strF.ToString(caption, typeof(string), cap_len);

			// Mark glyphs are appended in a fixed order: top/bottom, then sort direction, then
			// filter, then the editable marker.
			string str_top = string.Empty;
			if (top == Lanralin.Core.Cluster.TopOperator.Top)
				str_top = "Ý";
			else if (top == Lanralin.Core.Cluster.TopOperator.Bottom)
				str_top = "Þ";

			if (so == SortOrder.Descending)
				str_top = str_top + "Ú";
			else if (so == SortOrder.Ascending)
				str_top = str_top + "Ù";
			if (fn != null)
				str_top = str_top + "ü";

            if (col != null)
            {
                if (IsEditableField(col))
                    str_top += "?";
            }

			if (!String.IsNullOrEmpty(str_top))
			{
				StringFormat sf_mark = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap | StringFormatFlags.NoClip);
				sf_mark.Alignment = StringAlignment.Near;
				sf_mark.LineAlignment = StringAlignment.Center;
				// The marks are drawn in the Wingdings font at the caption's font size, at the
				// near edge of the cell.
				Font markF = new Font("Wingdings", style.Font.Size);
				e.Graphics.DrawString(str_top, markF, foreBrush, rect, sf_mark);
				// The caption rectangle is narrowed by the measured width of the marks before the
				// caption is centered in it.
				rect.Width = rect.Width - (int)Math.Ceiling(e.Graphics.MeasureString(str_top, markF).Width);
			}

			e.Graphics.DrawString(cap_str, style.Font, foreBrush, rect, sf);

			backBrush.Dispose();
			foreBrush.Dispose();

			e.Handled = true;
		}

		// ==========================================================================
		private void HandleBranchHeader(CellData cd, DataGridViewCellPaintingEventArgs e)
		{
			// The branch row counts as selected when its item's Symbol equals the selected item's
			// Symbol. That row then uses the "Selected" variant of the "Branch" style.
			bool sel = false;
			if (m_SelectedItem != null && cd.Item != null && m_SelectedItem.Symbol == cd.Item.Symbol)
				sel = true;

			DrawStyle style = base.ControlToStyle.GetDrawStyle("Branch", sel ? "Selected" : "");
			Brush backBrush = new SolidBrush(style.BackColor);
			Brush foreBrush = new SolidBrush(style.ForeColor);
			Font f = style.Font;

			e.Graphics.FillRectangle(backBrush, e.CellBounds);

			if (AceBase.ApplicationOptions.ShowGridLines())
			{
				using (Pen p = new Pen(base.ControlToStyle.GetDrawStyle("GridLines").ForeColor))
				{
					e.Graphics.DrawLine(p, e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Right, e.CellBounds.Y);
					e.Graphics.DrawLine(p, e.CellBounds.X, e.CellBounds.Bottom, e.CellBounds.Right, e.CellBounds.Bottom);
					// Vertical lines are drawn only at the outer edges, so a branch row reads as
					// one band. Column 0 gets both sides. The last column gets one side, chosen by
					// RightToLeft. With a single column, the last-column rule runs second and
					// wins.
					bool rt = m_DataGridView.RightToLeft == RightToLeft.Yes;
					bool ls = false, rs = false;
					if (e.ColumnIndex == 0) ls = rs = true;
					if (e.ColumnIndex == m_DataGridView.ColumnCount - 1) { ls = !rt; rs = rt; }
					if (ls)
						e.Graphics.DrawLine(p, e.CellBounds.Right, e.CellBounds.Y, e.CellBounds.Right, e.CellBounds.Bottom);
					if (rs)
						e.Graphics.DrawLine(p, e.CellBounds.Left, e.CellBounds.Y, e.CellBounds.Left, e.CellBounds.Bottom);
				}
			}

            // Cells whose item is not an ItemHeader get only the background and lines.
            ItemHeader itemHeader = cd.Item as ItemHeader;
            if (itemHeader == null)
            {
                return;
            }

			// Column 1 holds the caption, indented 8 px per level below 1. Level 3 takes 16 px off
			// the width.
			if (e.ColumnIndex == 1)
			{
				Rectangle captionRect = e.CellBounds;
				captionRect.Width -= (itemHeader.Level - 1) * 8;

				StringFormat sf = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap | StringFormatFlags.NoClip);
				sf.Alignment = StringAlignment.Near;
				sf.LineAlignment = StringAlignment.Center;

				string caption = itemHeader.Caption;
				if (caption == null)
					caption = string.Empty;

				// A non-empty value that is not a core error is appended in parentheses: caption
				// "North" with value "42" becomes "North (42)".
				if (cd.Value != null)
				{
					string valueText = cd.Value;
					if (!string.IsNullOrEmpty(valueText) && !CoreResult.IsCoreError(valueText))
						caption = caption + " (" + valueText + ")";
				}

				string fullCaption = caption;
				// Each pass keeps all but the last 4 characters and adds "...", so the caption
				// gets one character shorter. "ABCDEFGHIJ" becomes "ABCDEF...". The loop stops
				// when the text fits or is 5 characters or fewer.
				while (caption.Length > 5 && e.Graphics.MeasureString(caption, f).Width > captionRect.Width)
					caption = caption.Remove(caption.Length - 4) + "...";

				// The tooltip carries the full caption only when it was cut. Otherwise it is
				// cleared, so a tooltip from an earlier, narrower paint does not stay.
				DataGridViewCell cell = m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];
				if (fullCaption != caption)
					cell.ToolTipText = fullCaption;
				else
					cell.ToolTipText = string.Empty;

				e.Graphics.DrawString(caption, f, foreBrush, captionRect, sf);
				return;
			}

			// Other columns show the cell value. A null value or a NaN double leaves the cell
			// blank.
			object value = cd.Value;
			if (value == null)
				return;
			if (value is double && double.IsNaN((double)value))
				return;

			FieldInfo col = cd.Column;
			if (col == null)
				return;

			// The cell is inset one pixel on each side so the text does not touch the grid lines.
			Rectangle valueRect = new Rectangle(e.CellBounds.Location, e.CellBounds.Size);
			valueRect.Inflate(-1, -1);

			RightToLeft rtl = col.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
			StringAlignment align = col.StringAlign;
			AceSkinManager.DrawTextWithStyle(e.Graphics, value, valueRect, null, style, rtl, align, StringAlignment.Center);
		}
		// ==========================================================================

		private void DataGridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
		{
			// Visible column indexes are rebuilt lazily, before any cell of a pass is painted.
			if (m_NeedBuildVisibleColumnIndexes)
				MakeVisibleColumnIndexes();

			// The row-header test comes first, so the top-left corner cell, where both indexes are
			// -1, is drawn as a row header.
			if (e.ColumnIndex < 0)
			{
				DrawRowHeader(e);
				e.Handled = true;
				return;
			}
			if (e.RowIndex < 0)
			{
				DrawColumnHeader(e);
				e.Handled = true;
				return;
			}

			// Cells without CellData or without an item get only the "RTData" background.
			CellData cd = e.Value as CellData;
			if (cd == null || cd.Item == null)
			{
                using (Brush b = new SolidBrush(base.ControlToStyle.GetDrawStyle("RTData").BackColor))
                    e.Graphics.FillRectangle(b, e.CellBounds);

				e.Handled = true;
				return;
			}

            if (cd.Item is ItemHeader)
            {
				HandleBranchHeader(cd, e);
				e.Handled = true;
				return;
			}

			HandleDrawGridCell(cd, e);
			e.Handled = true;
		}

		/// <summary>
		/// Sets every painted row to m_ActualRowsHeight. m_InternalRowHeightChange is true only
		/// while that assignment runs.
		/// </summary>
		void m_DataGridView_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
		{
			if (e.RowIndex < 0)
				return;

			m_InternalRowHeightChange = true;
			m_DataGridView.Rows[e.RowIndex].Height = m_ActualRowsHeight;
			m_InternalRowHeightChange = false;
		}

		#region save mark items/columns

		[SaveableAttribute]
		public string MarkItems
		{
			get { return GetMarkProperty(m_MarkItems); }
			set { SetMarkProperty(value, m_MarkItems); }
		}

		[SaveableAttribute]
		public string MarkColumns
		{
			get { return GetMarkProperty(m_MarkColumns); }
			set { SetMarkProperty(value, m_MarkColumns); }
		}

		/// <summary>
		/// Writes each entry as "key:value" followed by a space. {A:1, B:2} gives "A:1 B:2 ", with
		/// keys in dictionary enumeration order. A null dictionary gives "".
		/// </summary>
		private string GetMarkProperty(ConcurrentDictionary<string, int> mark)
		{
			if (mark == null)
				return "";

			string s = "";

			foreach (string item in mark.Keys)
				s = s + item + ":" + mark[item] + " ";

			return s;
		}

		/// <summary>
		/// Clears first, so loading replaces the marks instead of merging with them. A null string
		/// leaves the dictionary empty.
		/// </summary>
		private void SetMarkProperty(string s, ConcurrentDictionary<string, int> mark)
		{
			if (mark == null)
				throw new Exception("Null Mark Dictionary");

			mark.Clear();
			if (s == null) // null SetProp is normal for empty ctrls
				return;

			// Space-separated tokens that fail the rx check are skipped, and a part after the
			// colon that is not an integer drops that token.
			string[] pairs = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string el in pairs)
			{
				if (el != (rx)":")
					continue;

				string key = rx.Pre;
				int value;
				if (int.TryParse(rx.Post, out value))
					mark[key] = value;
			}
		}

		/// <summary>
		/// When the symbol is missing, FirstOrDefault returns a default pair whose Value is 0, so 0
		/// means "unmarked". A null item also gives 0.
		/// </summary>
		private int GetMarkItem(Item item)
		{
			if (item == null)
				return 0;

			var p = m_MarkItems.FirstOrDefault(x => x.Key == item.Symbol);

			return p.Value;
		}

		/// <summary>
		/// Setting 0 removes the entry, so 0 is never stored and never written to the saved string.
		/// </summary>
		private void SetMarkItem(Item item, int num)
		{
			if (item == null)
				return;

			if (num == 0)
			{
				ClearMarkItem(item);
				return;
			}

			m_MarkItems[item.Symbol] = num;
		}

		/// <summary>
		/// TryRemove does nothing when the symbol is absent.
		/// </summary>
		private void ClearMarkItem(Item item)
		{
			if (item == null)
				return;

			int n;
			m_MarkItems.TryRemove(item.Symbol, out n);
		}

		/// <summary>
		/// Same as GetMarkItem, but keyed by the column's FullSymbol; a missing column gives 0.
		/// </summary>
		private int GetMarkColumn(FieldInfo col)
		{
			if (col == null)
				return 0;

			var p = m_MarkColumns.FirstOrDefault(x => x.Key == col.FullSymbol);

			return p.Value;
		}

		/// <summary>
		/// A value of 0 removes the column's mark, as in SetMarkItem.
		/// </summary>
		private void SetMarkColumn(FieldInfo col, int num)
		{
			if (col == null)
				return;

			if (num == 0)
			{
				ClearMarkColumn(col);
				return;
			}

			m_MarkColumns[col.FullSymbol] = num;
		}

		private void ClearMarkColumn(FieldInfo col)
		{
			if (col == null)
				return;

			int n;
			m_MarkColumns.TryRemove(col.FullSymbol, out n);
		}
		#endregion
    }

	/// <summary>
	/// Holds only the grid and a column index. Each property reads the field through Column again,
	/// so it follows whatever column is at that index now.
	/// </summary>
	public class GridColumnProperties : FieldObjProperties
	{
		int m_ColumnIndex;

		public GridColumnProperties(FastGrid grid, int columnIndex) : base(grid, null)
		{
			m_Ctrl = grid;
			m_ColumnIndex = columnIndex;
			// m_Column takes the field present at construction time.
			m_Column = Column;
		}

		FieldInfo Column
		{
			get
			{
				FastGrid g = m_Ctrl as FastGrid;
				if (g == null)
					return null;
				// An index outside TabColumns gives null instead of throwing.
				if (m_ColumnIndex < 0 || m_ColumnIndex >= g.TabColumns.Count)
					return null;

				return g.TabColumns[m_ColumnIndex];
			}
		}

		public bool IsInternal
		{
			get { return Column == null || Column.IsInternal; }
		}

		public bool IsEditable
		{
			get { return Column != null && Column.IsEditable; }
		}

		/// <summary>
		/// Only widths from 1 to 100 are accepted; others, such as 150, are ignored, and so is an
		/// unchanged value. The grid converts the stored width to pixels through
		/// GetColumnWidthInPixels.
		/// </summary>
		public int Width
		{
			get { return Column.Width; }
			set
			{
				if (value <= 0 || value > 100)
					return;

				FieldInfo field = Column;
				if (field.Width == value)
					return;

				field.Width = value;
				FastGrid g = m_Ctrl as FastGrid;
				if (g == null)
					return;

				g.SetColumnWidth(m_ColumnIndex, g.GetColumnWidthInPixels(value));
			}
		}

		/// <summary>
		/// A changed header rebuilds the grid's columns and marks the grid Dirty.
		/// </summary>
		public string Header
		{
			get { return Column.Header; }
			set
			{
				FieldInfo field = Column;
				if (field == null || field.Header == value)
					return;
				field.Header = value;
				FastGrid g = m_Ctrl as FastGrid;
				if (g == null)
					return;

				g.ForceRebuildColumns();
				g.Dirty = true;
			}
		}

		/// <summary>
		/// A changed aggregate rebuilds the columns but does not set Dirty.
		/// </summary>
		public AggFunc Aggregate
		{
			get { return Column.AggFunc; }
			set
			{
				FieldInfo field = Column;
				if (field == null || field.AggFunc == value)
					return;

				field.AggFunc = value;
				FastGrid g = m_Ctrl as FastGrid;
				if (g == null)
					return;

				g.ForceRebuildColumns();
			}
		}

		/// <summary>
		/// Exposed as the weighting field's FullSymbol, or "" when none is set.
		/// </summary>
		public string WavgField
		{
			get
			{
				FieldInfo field = Column;
                if (field == null || field.WavgField == null)
					return "";
                return field.WavgField.FullSymbol;
			}
			set
			{
				FieldInfo field = Column;
                if (field == null || (field.WavgField != null && field.WavgField.FullSymbol == value))
					return;

                // The symbol is looked up through CoreClient, and a symbol it cannot resolve
                // leaves the field unchanged.
                var c = Lanralin.CoreClient.CoreClient.Instance.GetFieldInfo(value, "");
                if (c == null)
                    return;

				field.WavgField = c;
				FastGrid g = m_Ctrl as FastGrid;
				if (g == null)
					return;

				g.ForceRebuildColumns();
			}
		}
	}

	/// <summary>
	/// Its items, checked entry, caption and enabled state track the grid's selected column.
	/// </summary>
	public class FormatToolStripItem : ToolStripDropDownButton
	{
		FastGrid m_Grid;
		/// <summary>
		/// Throws unless the control is a FastGrid. Starts disabled until a selected-column change
		/// enables it.
		/// </summary>
		public FormatToolStripItem(IMziControl c, System.Reflection.PropertyInfo pi)
		{
			m_Grid = c as FastGrid;
			if (m_Grid == null)
				throw new Lanralin.AceException("Format toolstrip: Control must be of type FastGrid");

			DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
			AutoSize = true;
			Enabled = false;

			m_Grid.PropertyChanged += m_MziControl_PropertyChanged;
			m_Grid.SelectedColumnChanged += HandleGridSelectedColumnChanged;

			DropDownItemClicked += new ToolStripItemClickedEventHandler(FormatToolStripItem_DropDownItemClicked);
			DropDownOpening += new EventHandler(FormatToolStripItem_DropDownOpening);

			SetFromFormat();
		}

		/// <summary>
		/// Rebuilds the list: the available formats, then the looked-up field's format if the list
		/// lacked it, then the column's own format if it differs from both, then "Advanced" unless
		/// the formatter is a link. Finally it sets the button text.
		/// </summary>
		void SetToolStripItems(FieldInfo column)
		{
			DropDownItems.Clear();

			if (column == null)
				return;

			Type t = column.DataType;
			// A string or untyped column gets items only when its format passes Formatter.IsExt.
			// The type is then set to null before the available formats are requested.
			if (t == null || t == typeof(string))
			{
				if (column.Formatter == null || !Formatter.IsExt(column.Formatter.FormatString))
					return;
				t = null;
			}

			IEnumerable<FormatItem> items = FormatsManager.GetAvailableFormats(t);
            // The field looked up by FullSymbol through CoreClient may carry a different format
            // from the grid's column. Both are compared with each list entry.
            FieldInfo fullField = Lanralin.CoreClient.CoreClient.Instance.GetFieldInfo(column.FullSymbol, "");
			bool fullColFormatItemAdded = false;
			bool originalColFormatItemAdded = false;

			foreach (FormatItem formatItem in items)
			{
				ToolStripMenuItem item = CreateMenuItem();

				item.Text = formatItem.Caption;
				item.Tag = formatItem.Format;
				if (formatItem.Format != formatItem.Caption)
					item.ToolTipText = formatItem.Format;

				if (fullField != null && fullField.Formatter != null && fullField.Formatter.FormatString == formatItem.Format)
				{
					fullColFormatItemAdded = true;
				}
				if (column != null && column.Formatter != null && column.Formatter.FormatString == formatItem.Format)
				{
					originalColFormatItemAdded = true;
					item.Checked = true;
				}

				DropDownItems.Add(item);
			}

			// If the list lacks the looked-up field's format, it is added. It is checked only when
			// the column uses that same format and no list item was already checked.
			if (fullField != null && fullField.Formatter != null && !String.IsNullOrEmpty(fullField.Formatter.FormatString) && !fullColFormatItemAdded)
			{
				ToolStripMenuItem fullColFormatItem = CreateMenuItem();
				string format = fullField.Formatter.FormatString;

				fullColFormatItem.Tag = format;
				fullColFormatItem.Text = GetFormatCaption(format);
				if (fullColFormatItem.Text != format)
					fullColFormatItem.ToolTipText = format;
				if (column != null && column.Formatter != null)
				{
					if (!originalColFormatItemAdded && column.Formatter.FormatString == format)
						fullColFormatItem.Checked = true;
				}
				DropDownItems.Add(fullColFormatItem);
			}

			if (column != null && column.Formatter != null && !String.IsNullOrEmpty(column.Formatter.FormatString) && !originalColFormatItemAdded
				&& fullField != null && fullField.Formatter != null && column.Formatter.FormatString != fullField.Formatter.FormatString)
			{
				ToolStripMenuItem originalColFormatItem = CreateMenuItem();
				string format = column.Formatter.FormatString;

				originalColFormatItem.Tag = format;
				originalColFormatItem.Text = GetFormatCaption(format);
				if (originalColFormatItem.Text != format)
					originalColFormatItem.ToolTipText = format;
				originalColFormatItem.Checked = true;
				DropDownItems.Add(originalColFormatItem);
			}

			if (column == null || column.Formatter == null || !column.Formatter.IsLink)
			{
				ToolStripMenuItem advancedMenu = CreateMenuItem();
				advancedMenu.Text = "...מתקדם";
				advancedMenu.Tag = "Advanced";

				DropDownItems.Add(advancedMenu);
			}

			if (column.Formatter == null)
				Text = "פורמט";
			else
				Text = GetFormatCaption(FormatsManager.GetFormatCaption(column.Formatter.FormatString));
		}

		private ToolStripMenuItem CreateMenuItem()
		{
			ToolStripMenuItem mi = new ToolStripMenuItem();
			mi.ForeColor = ForeColor;
			mi.BackColor = BackColor;
			mi.Font = Font;
			return mi;
		}

		/// <summary>
		/// Enabled for any non-string column, or for a string column whose format passes
		/// Formatter.IsExt.
		/// </summary>
		void HandleGridSelectedColumnChanged(object sender, EventArgs e)
		{
			Enabled = m_Grid.SelectedColumn != null &&
					(m_Grid.SelectedColumn.DataType != typeof(string) ||
					(m_Grid.SelectedColumn.Formatter != null && m_Grid.SelectedColumn.Formatter.FormatString != null && Formatter.IsExt(m_Grid.SelectedColumn.Formatter.FormatString)));

			SetToolStripItems(m_Grid.SelectedColumn);
		}

		private void FormatToolStripItem_DropDownOpening(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Each item's Tag holds its format string. "Advanced" opens CustomFormatDialog with the
		/// active item's value as a sample, or "1234.56" when there is none. Cancelling the dialog
		/// leaves the format unchanged.
		/// </summary>
		private void FormatToolStripItem_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			string str = e.ClickedItem.Tag as string;
			if (str == null)
			{
				AceLogger.WriteError("unexpected null format tag in format toolstrip item {0}", e.ClickedItem.Text);
				return;
			}
			if (str == "Advanced")
			{
				FieldInfo curColFI = m_Grid.SelectedColumn;
				if (curColFI == null)
				{
					AceLogger.WriteError("format toolstrip item {0} clicked - but no column to set?", e.ClickedItem.Text);
					return;
				}
				Item curItem = m_Grid.GetActiveItem();
				string orig = "1234.56";
				object v = curItem == null ? null : Lanralin.CoreClient.CoreClient.Instance.GetData(curItem, curColFI, null);
				if (v != null && !CoreResult.IsCoreError(v))
					orig = v.ToString();

				string currentFormat = "";
				if (curColFI.Formatter != null)
					currentFormat = curColFI.Formatter.ToString();

				CustomFormatDialog dlg = new CustomFormatDialog(currentFormat, orig, curColFI.DataType);
				if (dlg.ShowDialog(m_Grid) != DialogResult.OK)
					return;
				str = dlg.Format;
			}

			SetColumnFormat(str);
			if (m_Grid.SelectedColumn != null)
				SetToolStripItems(m_Grid.SelectedColumn);
		}

		/// <summary>
		/// Returns the first item whose Tag or Text equals the column's format string. The scan
		/// stops at the first entry that is not a ToolStripMenuItem.
		/// </summary>
		private ToolStripMenuItem GetMenuItem(FieldInfo column)
		{
			if (column == null || column.Formatter == null)
				return null;

			foreach (object o in DropDownItems)
			{
				ToolStripMenuItem item = o as ToolStripMenuItem;

				if (item == null)
					break;
				if ((item.Tag as string) == column.Formatter.FormatString || item.Text == column.Formatter.FormatString)
					return item;
			}

			return null;
		}

		/// <summary>
		/// Replaces the selected column's formatter, then refreshes the checked item and the button
		/// text.
		/// </summary>
		private void SetColumnFormat(string text)
		{
			m_Grid.SelectedColumn.Formatter = new Formatter(text);
			m_Grid.Cluster.GetNewClusterId(true); // full clid container so we get new values and does not write over data
			SetFromFormat();
		}

		/// <summary>
		/// Unchecks every item, then checks the matching one and copies its text to the button.
		/// With no match, the button shows the formatter's own text.
		/// </summary>
		private void SetFromFormat()
		{
			foreach (object o in DropDownItems)
			{
				ToolStripMenuItem item = o as ToolStripMenuItem;

				if (item != null)
					item.Checked = false;
			}

			ToolStripMenuItem fmt = GetMenuItem(m_Grid.SelectedColumn);
			if (fmt != null)
			{
				fmt.Checked = true;
				Text = fmt.Text;
				return;
			}

			if (m_Grid != null && m_Grid.SelectedColumn != null && m_Grid.SelectedColumn.Formatter != null)
				Text = m_Grid.SelectedColumn.Formatter.ToString();
		}

		string GetFormatCaption(string format)
		{
			// A null format gives null.
			if (format == null)
				return null;
			if (format == (rx)@"^(\+?)([^;]+);-([^;]+)(;#)?$" && rx.D2 == rx.D3)
				format = rx.D1 + rx.D2;

			format += (rx)"#" / "9";
			return format;
		}

		private void m_MziControl_PropertyChanged(object sender, EventArgs e)
		{
			SetFromFormat();
		}

		/// <summary>
		/// Unsubscribes from both grid events so the grid no longer calls into this disposed item.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_Grid != null)
				{
					m_Grid.PropertyChanged -= m_MziControl_PropertyChanged;
					m_Grid.SelectedColumnChanged -= HandleGridSelectedColumnChanged;
				}
				DropDownItemClicked -= FormatToolStripItem_DropDownItemClicked;
				DropDownOpening -= FormatToolStripItem_DropDownOpening;

				m_Grid = null;
			}
			base.Dispose(disposing);
		}
	}
}
