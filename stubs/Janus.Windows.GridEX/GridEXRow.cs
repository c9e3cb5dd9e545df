// Stand-in for Janus GridEX (Janus.Windows.GridEX, a commercial grid not served by any package
// registry), written from its callers: the grid's rows and cells. A record row shows one item of
// the data source; a group header row gathers the records (or inner group headers) of one value.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Janus.Windows.GridEX
{
    public class GridEXRow
    {
        internal readonly GridEX Grid;
        private readonly Dictionary<GridEXColumn, GridEXCell> m_Cells = new Dictionary<GridEXColumn, GridEXCell>();
        internal readonly List<GridEXRow> Children = new List<GridEXRow>();
        internal GridEXRow Parent;
        internal int Level;
        internal int m_Position = -1;
        internal bool m_Expanded = true;
        private string m_GroupCaption;
        private readonly GridEXGroup m_Group;

        internal GridEXRow(GridEX grid, RowType rowType, object dataRow, int rowIndex, GridEXGroup group, object groupValue)
        {
            Grid = grid;
            RowType = rowType;
            DataRow = dataRow;
            RowIndex = rowIndex;
            m_Group = group;
            GroupValue = groupValue;
            Cells = new GridEXCellCollection(this);
        }

        public RowType RowType { get; private set; }

        /// <summary>The item of the data source a record shows; null for a group header.</summary>
        public object DataRow { get; private set; }

        /// <summary>A record's index in the data source; -1 for a group header.</summary>
        public int RowIndex { get; private set; }

        /// <summary>The row's place among the rows shown (GridEX.GetRow(position)), or -1 when a collapsed group hides it.</summary>
        public int Position
        {
            get { return m_Position; }
        }

        public GridEXCellCollection Cells { get; private set; }

        /// <summary>A style laid over the row's cells (over RowFormatStyle, under a cell's own).</summary>
        public GridEXFormatStyle RowStyle { get; set; }

        /// <summary>The grouping of a group header, or of the group a record is in; null when rows are not grouped.</summary>
        public GridEXGroup Group
        {
            get { return RowType == RowType.GroupHeader ? m_Group : (Parent == null ? null : Parent.Group); }
        }

        /// <summary>The value a group header gathers.</summary>
        public object GroupValue { get; private set; }

        /// <summary>A group header's text: the column's group prefix and the value, unless the code gives another.</summary>
        public string GroupCaption
        {
            get
            {
                if (RowType != RowType.GroupHeader)
                    return null;
                if (m_GroupCaption != null)
                    return m_GroupCaption;

                GridEXColumn column = m_Group.Column;
                return (column.DefaultGroupPrefix ?? column.Caption + ": ") + column.FormatValue(GroupValue);
            }
            set { m_GroupCaption = value; }
        }

        /// <summary>The current row is the selected one.</summary>
        public bool Selected
        {
            get { return Grid.CurrentRowInternal == this; }
        }

        /// <summary>Whether the row's check box (that of the column with ShowRowSelector) is checked.</summary>
        public bool IsChecked
        {
            get
            {
                foreach (GridEXColumn column in Grid.RootTable.Columns)
                    if (column.ShowRowSelector)
                        return column.IsChecked(Cells[column].Value);
                return false;
            }
        }

        /// <summary>
        /// A group header: whether its rows are shown. A record: whether every group it is in is
        /// expanded. Setting it expands or collapses a group header; a record has nothing to expand.
        /// </summary>
        public bool Expanded
        {
            get
            {
                if (RowType == RowType.GroupHeader)
                    return m_Expanded;
                for (GridEXRow parent = Parent; parent != null; parent = parent.Parent)
                    if (!parent.m_Expanded)
                        return false;
                return true;
            }
            set
            {
                if (RowType != RowType.GroupHeader || m_Expanded == value)
                    return;
                m_Expanded = value;
                Grid.InvalidateVisibleRows();
            }
        }

        /// <summary>The rows right under a group header; none under a record.</summary>
        public GridEXRow[] GetChildRows()
        {
            return Children.ToArray();
        }

        /// <summary>The records under a group header, in all its inner groups.</summary>
        public GridEXRow[] GetChildRecords()
        {
            List<GridEXRow> records = new List<GridEXRow>();
            AddRecords(records);
            return records.ToArray();
        }

        private void AddRecords(List<GridEXRow> records)
        {
            foreach (GridEXRow child in Children)
            {
                if (child.RowType == RowType.Record)
                    records.Add(child);
                else
                    child.AddRecords(records);
            }
        }

        /// <summary>What identifies the row when the rows are made again: its item, or its group values.</summary>
        internal object Key
        {
            get
            {
                if (RowType == RowType.Record)
                    return DataRow;
                return (Parent == null ? string.Empty : Parent.Key + "\u0001") + Level + ":" + Convert.ToString(GroupValue);
            }
        }

        internal GridEXCell GetCell(GridEXColumn column, bool create)
        {
            GridEXCell cell;
            if (!m_Cells.TryGetValue(column, out cell) && create)
            {
                cell = new GridEXCell(this, column);
                m_Cells.Add(column, cell);
            }
            return cell;
        }

        /// <summary>What FormattingRow gives a row is given again each time it is drawn.</summary>
        internal void ResetFormatting()
        {
            m_GroupCaption = null;
            foreach (GridEXCell cell in m_Cells.Values)
                cell.m_Text = null;
        }

        /// <summary>A record's value of the column's item property; a group header's check box is checked when all its records are.</summary>
        internal object GetBoundValue(GridEXColumn column)
        {
            if (RowType == RowType.Record)
                return Grid.GetItemValue(DataRow, column.DataMember);
            if (column.ColumnType != ColumnType.CheckBox)
                return null;

            GridEXRow[] records = GetChildRecords();
            foreach (GridEXRow record in records)
                if (!column.IsChecked(record.Cells[column].Value))
                    return column.CheckBoxFalseValue;
            return records.Length > 0 ? column.CheckBoxTrueValue : column.CheckBoxFalseValue;
        }
    }

    public class GridEXCellCollection
    {
        private readonly GridEXRow m_Row;

        internal GridEXCellCollection(GridEXRow row)
        {
            m_Row = row;
        }

        public GridEXCell this[GridEXColumn column]
        {
            get { return m_Row.GetCell(column, true); }
        }

        public GridEXCell this[int index]
        {
            get { return this[m_Row.Grid.RootTable.Columns[index]]; }
        }

        public GridEXCell this[string key]
        {
            get
            {
                GridEXColumn column = m_Row.Grid.RootTable.Columns[key];
                if (column == null)
                    throw new ArgumentException("The grid has no column " + key, "key");
                return this[column];
            }
        }
    }

    /// <summary>
    /// A cell: its value (the item's property, until the code gives it one), its text (the value
    /// in the column's format, unless the code gives another), style, tool tip and image.
    /// </summary>
    public class GridEXCell
    {
        private readonly GridEXRow m_Row;
        private object m_Value;
        private bool m_HasValue;
        internal string m_Text;

        internal GridEXCell(GridEXRow row, GridEXColumn column)
        {
            m_Row = row;
            Column = column;
        }

        public GridEXColumn Column { get; private set; }

        public object Value
        {
            get { return m_HasValue ? m_Value : m_Row.GetBoundValue(Column); }
            set
            {
                m_Value = value;
                m_HasValue = true;
            }
        }

        public string Text
        {
            get { return m_Text ?? Column.FormatValue(Value); }
            set { m_Text = value; }
        }

        /// <summary>A style laid over the cell, over its row's.</summary>
        public GridEXFormatStyle FormatStyle { get; set; }

        public string ToolTipText { get; set; }

        /// <summary>The image an Image column shows in this cell (else its value, when that is an image).</summary>
        public Image Image { get; set; }
    }
}
