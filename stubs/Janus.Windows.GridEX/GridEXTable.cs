// Stand-in for Janus GridEX (Janus.Windows.GridEX, a commercial grid not served by any package
// registry), written from its callers: the grid's root table, its columns, sort keys and groups.
// Changing any of them makes the grid that shows the table take its columns and rows again.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace Janus.Windows.GridEX
{
    public class GridEXTable
    {
        public GridEXTable()
        {
            Columns = new GridEXColumnCollection(this);
            SortKeys = new GridEXCollection<GridEXSortKey>(delegate { if (Grid != null) Grid.InvalidateRows(); });
            Groups = new GridEXCollection<GridEXGroup>(OnGroupsChanged);
        }

        public GridEXColumnCollection Columns { get; private set; }
        public GridEXCollection<GridEXSortKey> SortKeys { get; private set; }
        public GridEXCollection<GridEXGroup> Groups { get; private set; }

        /// <summary>The grid that shows this table, or null.</summary>
        internal GridEX Grid { get; set; }

        private void OnGroupsChanged()
        {
            foreach (GridEXGroup group in Groups)
                group.Table = this;

            if (Grid != null)
                Grid.GroupsChangedInternal();
        }
    }

    /// <summary>A list that tells its owner of every change.</summary>
    public class GridEXCollection<T> : Collection<T>
    {
        private readonly Action m_Changed;

        internal GridEXCollection(Action changed)
        {
            m_Changed = changed;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            m_Changed();
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            m_Changed();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            m_Changed();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            m_Changed();
        }
    }

    public class GridEXColumnCollection : GridEXCollection<GridEXColumn>
    {
        internal GridEXColumnCollection(GridEXTable table)
            : base(delegate
            {
                foreach (GridEXColumn column in table.Columns)
                    column.Table = table;
                if (table.Grid != null)
                    table.Grid.ColumnsChanged();
            })
        {
        }

        /// <summary>The column of this key, or null.</summary>
        public GridEXColumn this[string key]
        {
            get
            {
                foreach (GridEXColumn column in this)
                    if (column.Key == key)
                        return column;
                return null;
            }
        }
    }

    /// <summary>
    /// A column: the item property it shows (DataMember; a column without one holds the values the
    /// code gives its cells), its caption, width, visibility, format and alignment, and how its
    /// cells are shown (text, an image, a check box) and edited.
    /// </summary>
    public class GridEXColumn
    {
        private string m_Caption;
        private string m_Key;
        private ColumnType m_ColumnType;
        internal int m_Width = 100;
        private bool m_Visible = true;
        private bool m_AllowSize = true;

        public GridEXColumn()
        {
            Selectable = true;
            AllowSort = true;
            CheckBoxTrueValue = true;
            CheckBoxFalseValue = false;
        }

        internal GridEXTable Table { get; set; }

        /// <summary>The column's place in its table's Columns, or -1.</summary>
        public int Index
        {
            get { return Table == null ? -1 : Table.Columns.IndexOf(this); }
        }

        public string Caption
        {
            get { return m_Caption; }
            set { m_Caption = value; Changed(); }
        }

        public string Key
        {
            get { return m_Key; }
            set { m_Key = value; Changed(); }
        }

        public ColumnType ColumnType
        {
            get { return m_ColumnType; }
            set { m_ColumnType = value; Changed(); }
        }

        public int Width
        {
            get { return m_Width; }
            set { m_Width = value; Changed(); }
        }

        public bool Visible
        {
            get { return m_Visible; }
            set { m_Visible = value; Changed(); }
        }

        /// <summary>Whether the user may change the column's width.</summary>
        public bool AllowSize
        {
            get { return m_AllowSize; }
            set { m_AllowSize = value; Changed(); }
        }

        public string DataMember { get; set; }

        /// <summary>The format of IFormattable values (e.g. N2, dd/MM/yy).</summary>
        public string FormatString { get; set; }

        public TextAlignment TextAlignment { get; set; }

        /// <summary>Kept only: the column's text reads in the grid's direction.</summary>
        public RightToLeft RightToLeft { get; set; }

        public Size BoundImageSize { get; set; }

        /// <summary>Whether the column's cells may be the focused cell; a click on another keeps the focus where it was.</summary>
        public bool Selectable { get; set; }

        /// <summary>Whether a click on the column's header sorts the rows by it.</summary>
        public bool AllowSort { get; set; }

        public EditType EditType { get; set; }
        public ColumnOwnerDrawnMode OwnerDrawnMode { get; set; }
        public CheckBoxAlignment CheckBoxAlignment { get; set; }
        public object CheckBoxTrueValue { get; set; }
        public object CheckBoxFalseValue { get; set; }
        public object CheckBoxNullValue { get; set; }

        /// <summary>Kept only: a check box shows checked or not.</summary>
        public bool CheckBoxTriState { get; set; }

        /// <summary>The column's check box is its row's own check (GridEXRow.IsChecked).</summary>
        public bool ShowRowSelector { get; set; }

        /// <summary>Kept only: no check box is drawn in the header.</summary>
        public bool UseHeaderSelector { get; set; }

        /// <summary>What a group header of this column shows before the value; null: the caption and ": ".</summary>
        public string DefaultGroupPrefix { get; set; }

        private void Changed()
        {
            if (Table != null && Table.Grid != null)
                Table.Grid.ColumnsChanged();
        }

        internal string FormatValue(object value)
        {
            if (value == null || value is DBNull)
                return string.Empty;

            IFormattable formattable = value as IFormattable;
            if (formattable != null && !string.IsNullOrEmpty(FormatString))
                return formattable.ToString(FormatString, null);

            return Convert.ToString(value);
        }

        internal bool IsChecked(object value)
        {
            return value != null && Equals(value, CheckBoxTrueValue);
        }
    }

    public class GridEXSortKey
    {
        public GridEXSortKey(GridEXColumn column, SortOrder sortOrder)
        {
            Column = column;
            SortOrder = sortOrder;
        }

        public GridEXColumn Column { get; private set; }
        public SortOrder SortOrder { get; private set; }
    }

    /// <summary>Grouping by a column: one group header per value of the column, its records under it.</summary>
    public class GridEXGroup
    {
        public GridEXGroup(GridEXColumn column)
        {
            Column = column;
        }

        public GridEXColumn Column { get; private set; }

        internal GridEXTable Table { get; set; }

        /// <summary>Expands every group header of this grouping.</summary>
        public void Expand()
        {
            if (Table != null && Table.Grid != null)
                Table.Grid.ExpandGroups(this);
        }
    }
}
