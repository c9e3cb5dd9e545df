// Stand-in for Janus GridEX (Janus.Windows.GridEX, a commercial grid not served by any package
// registry), written from its callers (AceMessagesGrid, AlertsGrid and the controls that host them).
// It is a Windows Forms DataGridView in virtual mode: the rows are made from the items of the
// DataSource (a list, a BindingList, a BindingSource, a DataTable), remade when the list changes,
// sorted by the root table's sort keys (a click on a header sorts by its column) and grouped by its
// groups, under group headers that expand and collapse. The columns are the root table's (made from
// the items' properties when it has none), or those of a layout (GridEXLayout). The grid raises
// LoadingRow when it makes a row, FormattingRow each time it draws one, DrawGridArea for the cells
// of owner-drawn columns, EditingCell before a check box is toggled, RowDoubleClick, and
// SelectionChanged and CurrentCellChanged when the current row or cell changes. The format styles
// (rows, group rows, header, selected row, focused cell, a row's and a cell's own) are laid over the
// cells in that order. A right-to-left grid is laid out from the right (Mono's view does not do it
// itself). The group-by box, card view and column headers' check boxes are not shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Janus.Windows.GridEX
{
    public class GridEX : UserControl, ISupportInitialize
    {
        private const int GlyphSize = 9;
        private const int IndentWidth = 16;

        /// <summary>Windows' DataGridView lays out a right-to-left grid from the right; Mono's does not, so the grid does it.</summary>
        private static readonly bool s_ViewMirrors = Type.GetType("Mono.Runtime") == null;

        private readonly DataGridView m_View;
        private GridEXTable m_RootTable;
        private object m_DataSource;
        private IList m_List;
        private IBindingList m_BindingList;
        private GridEXLayout m_DesignTimeLayout;
        private readonly Dictionary<GridEXBuiltInText, string> m_BuiltInTexts = new Dictionary<GridEXBuiltInText, string>();

        private List<GridEXRow> m_TopRows = new List<GridEXRow>();
        private readonly List<GridEXRow> m_Visible = new List<GridEXRow>();
        private bool m_RowsDirty;
        private bool m_VisibleDirty;
        private bool m_UpdatePosted;
        private bool m_Updating;
        private bool m_SyncingColumns;
        private bool m_NoCurrentRow;
        private GridEXRow m_CurrentRow;
        private GridEXColumn m_CurrentColumn;
        private object m_LastRowKey;
        private GridEXColumn m_LastColumn;

        public GridEX()
        {
            m_View = new DataGridView();
            m_View.Dock = DockStyle.Fill;
            m_View.VirtualMode = true;
            // The view is read-only, so in this stub a text cell is never edited in place and only
            // check box cells change, through ToggleCheckBox. Janus GridEX, unlike this stub,
            // edits text cells when AllowEdit is True.
            m_View.ReadOnly = true;
            m_View.AllowUserToAddRows = false;
            m_View.AllowUserToDeleteRows = false;
            m_View.AllowUserToResizeRows = false;
            m_View.AutoGenerateColumns = false;
            m_View.MultiSelect = false;
            m_View.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            m_View.RowHeadersVisible = false;
            m_View.EnableHeadersVisualStyles = false;
            m_View.BorderStyle = BorderStyle.None;
            m_View.ShowCellToolTips = true;

            m_View.CellValueNeeded += View_CellValueNeeded;
            m_View.CellFormatting += View_CellFormatting;
            m_View.CellPainting += View_CellPainting;
            m_View.RowPrePaint += View_RowPrePaint;
            m_View.RowPostPaint += View_RowPostPaint;
            m_View.CellToolTipTextNeeded += View_CellToolTipTextNeeded;
            m_View.CurrentCellChanged += delegate { if (!m_Updating) OnViewCurrentCellChanged(); };
            m_View.CellMouseClick += View_CellMouseClick;
            m_View.ColumnHeaderMouseClick += View_ColumnHeaderMouseClick;
            m_View.ColumnWidthChanged += View_ColumnWidthChanged;
            m_View.MouseDown += delegate(object s, MouseEventArgs e) { OnMouseDown(ToGrid(e)); };
            m_View.MouseUp += delegate(object s, MouseEventArgs e) { OnMouseUp(ToGrid(e)); };
            m_View.MouseMove += delegate(object s, MouseEventArgs e) { OnMouseMove(ToGrid(e)); };
            m_View.MouseClick += delegate(object s, MouseEventArgs e) { OnMouseClick(ToGrid(e)); };
            m_View.MouseDoubleClick += View_MouseDoubleClick;
            m_View.Click += delegate { OnClick(EventArgs.Empty); };
            m_View.DoubleClick += delegate { OnDoubleClick(EventArgs.Empty); };
            Controls.Add(m_View);

            RowFormatStyle = NewStyle();
            GroupRowFormatStyle = NewStyle();
            SelectedFormatStyle = NewStyle();
            FocusCellFormatStyle = NewStyle();
            HeaderFormatStyle = NewStyle();
            HeaderFormatStyle.Changed += delegate { ApplyHeaderStyle(); };

            BackColor = SystemColors.Window;
            RootTable = new GridEXTable();
        }

        #region Events

        public event RowActionEventHandler RowDoubleClick;
        public event RowLoadEventHandler LoadingRow;
        public event RowLoadEventHandler FormattingRow;
        public event DrawGridAreaEventHandler DrawGridArea;
        public event EditingCellEventHandler EditingCell;
        public event EventHandler SelectionChanged;
        public event EventHandler CurrentCellChanged;

        #endregion

        #region Properties

        /// <summary>The columns, sort keys and groups the grid shows.</summary>
        public GridEXTable RootTable
        {
            get { return m_RootTable; }
            set
            {
                if (m_RootTable != null)
                    m_RootTable.Grid = null;
                m_RootTable = value ?? new GridEXTable();
                m_RootTable.Grid = this;
                ColumnsChanged();
                InvalidateRows();
            }
        }

        /// <summary>A list, an IListSource (DataTable) or a BindingSource; its items are the grid's records.</summary>
        public object DataSource
        {
            get { return m_DataSource; }
            set
            {
                if (m_BindingList != null)
                    m_BindingList.ListChanged -= List_ListChanged;

                m_DataSource = value;
                IListSource listSource = value as IListSource;
                m_List = listSource != null ? listSource.GetList() : value as IList;
                m_BindingList = m_List as IBindingList;
                if (m_BindingList != null)
                    m_BindingList.ListChanged += List_ListChanged;

                m_NoCurrentRow = false;
                InvalidateRows();
            }
        }

        /// <summary>Applies the layout's columns, sort keys and groups to the root table (see GridEXLayout).</summary>
        public GridEXLayout DesignTimeLayout
        {
            get { return m_DesignTimeLayout; }
            set
            {
                m_DesignTimeLayout = value;
                if (value != null)
                    ApplyLayout(value.LayoutString);
            }
        }

        public GridEXFormatStyle RowFormatStyle { get; private set; }
        public GridEXFormatStyle GroupRowFormatStyle { get; private set; }
        public GridEXFormatStyle HeaderFormatStyle { get; private set; }
        public GridEXFormatStyle SelectedFormatStyle { get; private set; }
        public GridEXFormatStyle FocusCellFormatStyle { get; private set; }

        /// <summary>False: no cell is edited; True or Default: check box columns with EditType CheckBox are.</summary>
        public InheritableBoolean AllowEdit { get; set; }

        /// <summary>False: group headers can't be collapsed by the user, and show no expand box.</summary>
        public InheritableBoolean ExpandableGroups { get; set; }

        public bool AllowColumnDrag
        {
            get { return m_View.AllowUserToOrderColumns; }
            set { m_View.AllowUserToOrderColumns = value; }
        }

        /// <summary>How many of the first shown columns stay in place when the grid scrolls sideways.</summary>
        public int FrozenColumns
        {
            get { return m_FrozenColumns; }
            set { m_FrozenColumns = value; ColumnsChanged(); }
        }

        private int m_FrozenColumns;

        public GroupMode GroupMode { get; set; }
        public CellSelectionMode CellSelectionMode { get; set; }
        public CellToolTip CellToolTip { get; set; }
        /// <summary>
        /// In this stub SelectionMode is only stored: the view always selects one whole row because
        /// MultiSelect is false. Janus GridEX, unlike this stub, lets several rows be selected when
        /// SelectionMode is MultipleSelection.
        /// </summary>
        public SelectionMode SelectionMode { get; set; }
        public HideSelection HideSelection { get; set; }
        public ThemedArea ThemedAreas { get; set; }
        public ColumnAutoSizeMode ColumnAutoSizeMode { get; set; }
        public bool GroupByBoxVisible { get; set; }
        public bool CardBorders { get; set; }
        public bool ExpandableCards { get; set; }
        public bool UseCompatibleTextRendering { get; set; }

        /// <summary>Texts of the grid's own parts, kept for the group-by box this stand-in does not show.</summary>
        public Dictionary<GridEXBuiltInText, string> BuiltInTexts
        {
            get { return m_BuiltInTexts; }
        }

        public string BuiltInTextsData { get; set; }

        /// <summary>The top rows: the records, or the outer group headers when the rows are grouped.</summary>
        public GridEXRow[] GetRows()
        {
            EnsureRows();
            return m_TopRows.ToArray();
        }

        /// <summary>The number of rows shown (those in collapsed groups aside).</summary>
        public int RowCount
        {
            get
            {
                EnsureRows();
                return m_Visible.Count;
            }
        }

        /// <summary>The row shown at this position, or null.</summary>
        public GridEXRow GetRow(int position)
        {
            EnsureRows();
            return position >= 0 && position < m_Visible.Count ? m_Visible[position] : null;
        }

        /// <summary>The current row, or null.</summary>
        public GridEXRow GetRow()
        {
            return CurrentRow;
        }

        public GridEXRow CurrentRow
        {
            get
            {
                EnsureRows();
                return m_CurrentRow;
            }
        }

        internal GridEXRow CurrentRowInternal
        {
            get { return m_CurrentRow; }
        }

        /// <summary>The current row's position; setting a position outside the rows (e.g. -3) leaves no current row.</summary>
        public int Row
        {
            get
            {
                EnsureRows();
                return m_CurrentRow == null ? -1 : m_CurrentRow.m_Position;
            }
            set
            {
                EnsureRows();
                GridEXRow row = value >= 0 && value < m_Visible.Count ? m_Visible[value] : null;
                m_NoCurrentRow = row == null;
                SetCurrentRow(row);
            }
        }

        /// <summary>The position of the first row shown at the top.</summary>
        public int FirstRow
        {
            get
            {
                EnsureRows();
                return m_View.FirstDisplayedScrollingRowIndex;
            }
        }

        #endregion

        #region Methods

        /// <summary>Makes the record of this index in the data source current, expanding its groups.</summary>
        public bool MoveToRowIndex(int rowIndex)
        {
            EnsureRows();
            GridEXRow record = FindRecord(m_TopRows, rowIndex);
            if (record == null)
                return false;

            for (GridEXRow parent = record.Parent; parent != null; parent = parent.Parent)
                parent.Expanded = true;
            EnsureRows();
            m_NoCurrentRow = false;
            SetCurrentRow(record);
            return true;
        }

        /// <summary>Scrolls the rows so that the row at this position is shown.</summary>
        public void EnsureVisible(int position)
        {
            EnsureRows();
            if (position < 0 || position >= m_Visible.Count)
                return;

            if ((m_View.Rows.GetRowState(position) & DataGridViewElementStates.Displayed) == 0)
                ScrollTo(position);
        }

        /// <summary>Expands every group header.</summary>
        public void ExpandGroups()
        {
            ExpandGroups(null);
        }

        internal void ExpandGroups(GridEXGroup group)
        {
            EnsureRows();
            ForEachRow(m_TopRows, delegate(GridEXRow row)
            {
                if (row.RowType == RowType.GroupHeader && (group == null || row.Group == group))
                    row.Expanded = true;
            });
            EnsureRows();
        }

        /// <summary>The part of the grid at this point of the grid's client area.</summary>
        public GridArea HitTest(int x, int y)
        {
            EnsureRows();
            DataGridView.HitTestInfo hit = m_View.HitTest(x - m_View.Left, y - m_View.Top);
            switch (hit.Type)
            {
                case DataGridViewHitTestType.Cell:
                    return m_Visible[hit.RowIndex].RowType == RowType.GroupHeader ? GridArea.GroupRow : GridArea.Cell;
                case DataGridViewHitTestType.RowHeader:
                    return GridArea.Record;
                case DataGridViewHitTestType.ColumnHeader:
                    return GridArea.ColumnHeader;
                default:
                    return GridArea.Nowhere;
            }
        }

        /// <summary>The column under the mouse, or null.</summary>
        public GridEXColumn ColumnFromPoint()
        {
            Point p = PointToClient(Cursor.Position);
            return ColumnFromPoint(p.X, p.Y);
        }

        /// <summary>The column at this point of the grid's client area (a cell or a header), or null.</summary>
        public GridEXColumn ColumnFromPoint(int x, int y)
        {
            DataGridView.HitTestInfo hit = m_View.HitTest(x - m_View.Left, y - m_View.Top);
            return hit.ColumnIndex >= 0 ? ColumnOf(hit.ColumnIndex) : null;
        }

        /// <summary>The position of the row at this point of the grid's client area, or -1.</summary>
        public int RowPositionFromPoint(int x, int y)
        {
            EnsureRows();
            DataGridView.HitTestInfo hit = m_View.HitTest(x - m_View.Left, y - m_View.Top);
            return hit.Type == DataGridViewHitTestType.Cell || hit.Type == DataGridViewHitTestType.RowHeader ? hit.RowIndex : -1;
        }

        /// <summary>Called when the root table's groups change, after the rows are to be regrouped.</summary>
        protected virtual void OnGroupsChanged(GroupsChangedEventArgs e)
        {
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        #endregion

        #region Rows

        internal void InvalidateRows()
        {
            m_RowsDirty = true;
            PostUpdate();
        }

        internal void InvalidateVisibleRows()
        {
            m_VisibleDirty = true;
            PostUpdate();
        }

        internal void GroupsChangedInternal()
        {
            InvalidateRows();
            OnGroupsChanged(new GroupsChangedEventArgs());
        }

        private void List_ListChanged(object sender, ListChangedEventArgs e)
        {
            InvalidateRows();
        }

        /// <summary>Rows are remade once after a run of changes: at the next call that reads them, or soon after.</summary>
        private void PostUpdate()
        {
            if (m_UpdatePosted || !IsHandleCreated || IsDisposed)
                return;

            m_UpdatePosted = true;
            BeginInvoke(new MethodInvoker(delegate
            {
                m_UpdatePosted = false;
                if (!IsDisposed)
                    EnsureRows();
            }));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            EnsureRows();
        }

        internal void EnsureRows()
        {
            if (m_Updating || !(m_RowsDirty || m_VisibleDirty))
                return;

            m_Updating = true;
            try
            {
                object currentKey = m_CurrentRow == null ? null : m_CurrentRow.Key;
                int firstRow = m_View.FirstDisplayedScrollingRowIndex;
                if (m_RowsDirty)
                {
                    m_RowsDirty = false;
                    BuildRows();
                }
                m_VisibleDirty = false;

                m_Visible.Clear();
                ForEachRow(m_TopRows, delegate(GridEXRow row) { row.m_Position = -1; });
                AddVisible(m_TopRows);
                m_View.RowCount = m_Visible.Count;

                GridEXRow current = currentKey == null ? null : FindRow(currentKey);
                while (current != null && current.m_Position < 0)
                    current = current.Parent;
                if (current == null && !m_NoCurrentRow && m_Visible.Count > 0)
                    current = m_Visible[0];
                SetViewCurrentCell(current);

                if (firstRow >= 0 && firstRow < m_Visible.Count)
                    ScrollTo(firstRow);
            }
            finally
            {
                m_Updating = false;
            }

            RaiseCurrentChanged();
            m_View.Invalidate();
        }

        private void BuildRows()
        {
            Dictionary<object, bool> expanded = new Dictionary<object, bool>();
            ForEachRow(m_TopRows, delegate(GridEXRow row)
            {
                if (row.RowType == RowType.GroupHeader)
                    expanded[row.Key] = row.m_Expanded;
            });

            if (m_RootTable.Columns.Count == 0 && m_DataSource != null)
                RetrieveStructure();

            List<GridEXRow> records = new List<GridEXRow>();
            if (m_List != null)
            {
                for (int i = 0; i < m_List.Count; i++)
                {
                    GridEXRow record = new GridEXRow(this, RowType.Record, m_List[i], i, null, null);
                    records.Add(record);
                    OnLoadingRow(record);
                }
            }

            records.Sort(CompareRecords);
            GridEXColumn sorted = m_RootTable.SortKeys.Count > 0 ? m_RootTable.SortKeys[0].Column : null;
            foreach (DataGridViewColumn column in m_View.Columns)
                column.HeaderCell.SortGlyphDirection = column.Tag == sorted ? m_RootTable.SortKeys[0].SortOrder : SortOrder.None;
            m_TopRows = Group(records, 0, null, expanded);
        }

        private void OnLoadingRow(GridEXRow row)
        {
            if (LoadingRow != null)
                LoadingRow(this, new RowLoadEventArgs(row));
        }

        /// <summary>The columns of the items' properties, for a grid given data but no columns.</summary>
        private void RetrieveStructure()
        {
            foreach (PropertyDescriptor property in ListBindingHelper.GetListItemProperties(m_DataSource))
            {
                GridEXColumn column = new GridEXColumn();
                column.Key = column.DataMember = property.Name;
                column.Caption = property.DisplayName;
                if (property.PropertyType == typeof(bool))
                    column.ColumnType = ColumnType.CheckBox;
                m_RootTable.Columns.Add(column);
            }
        }

        private int CompareRecords(GridEXRow a, GridEXRow b)
        {
            foreach (GridEXSortKey key in m_RootTable.SortKeys)
            {
                int result = CompareValues(a.Cells[key.Column].Value, b.Cells[key.Column].Value);
                if (result != 0)
                    return key.SortOrder == SortOrder.Descending ? -result : result;
            }
            return a.RowIndex.CompareTo(b.RowIndex);
        }

        private static int CompareValues(object a, object b)
        {
            bool aNull = a == null || a is DBNull, bNull = b == null || b is DBNull;
            if (aNull || bNull)
                return aNull == bNull ? 0 : (aNull ? -1 : 1);

            IComparable comparable = a as IComparable;
            if (comparable != null && a.GetType() == b.GetType())
                return comparable.CompareTo(b);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
        }

        /// <summary>The rows of this level: the records themselves, or a group header for each value of the level's group.</summary>
        private List<GridEXRow> Group(List<GridEXRow> records, int level, GridEXRow parent, Dictionary<object, bool> expanded)
        {
            if (level >= m_RootTable.Groups.Count)
            {
                foreach (GridEXRow record in records)
                {
                    record.Parent = parent;
                    record.Level = level;
                }
                return records;
            }

            GridEXGroup group = m_RootTable.Groups[level];
            List<object> values = new List<object>();
            Dictionary<object, List<GridEXRow>> byValue = new Dictionary<object, List<GridEXRow>>();
            List<GridEXRow> nullValued = new List<GridEXRow>();
            foreach (GridEXRow record in records)
            {
                object value = record.Cells[group.Column].Value;
                List<GridEXRow> members;
                if (value == null)
                    members = nullValued;
                else if (!byValue.TryGetValue(value, out members))
                {
                    byValue.Add(value, members = new List<GridEXRow>());
                    values.Add(value);
                }
                members.Add(record);
            }

            SortOrder order = SortOrder.Ascending;
            foreach (GridEXSortKey key in m_RootTable.SortKeys)
                if (key.Column == group.Column)
                    order = key.SortOrder;
            values.Sort(delegate(object a, object b) { return order == SortOrder.Descending ? CompareValues(b, a) : CompareValues(a, b); });
            if (nullValued.Count > 0)
                values.Insert(0, null);

            List<GridEXRow> headers = new List<GridEXRow>();
            foreach (object value in values)
            {
                GridEXRow header = new GridEXRow(this, RowType.GroupHeader, null, -1, group, value);
                header.Parent = parent;
                header.Level = level;
                bool wasExpanded;
                header.m_Expanded = expanded.TryGetValue(header.Key, out wasExpanded) ? wasExpanded : GroupMode == GroupMode.Expanded;
                header.Children.AddRange(Group(value == null ? nullValued : byValue[value], level + 1, header, expanded));
                headers.Add(header);
                OnLoadingRow(header);
            }
            return headers;
        }

        private void AddVisible(List<GridEXRow> rows)
        {
            foreach (GridEXRow row in rows)
            {
                row.m_Position = m_Visible.Count;
                m_Visible.Add(row);
                if (row.RowType == RowType.GroupHeader && row.m_Expanded)
                    AddVisible(row.Children);
            }
        }

        private static void ForEachRow(List<GridEXRow> rows, Action<GridEXRow> action)
        {
            foreach (GridEXRow row in rows)
            {
                action(row);
                ForEachRow(row.Children, action);
            }
        }

        private GridEXRow FindRow(object key)
        {
            GridEXRow found = null;
            ForEachRow(m_TopRows, delegate(GridEXRow row)
            {
                if (found == null && Equals(row.Key, key))
                    found = row;
            });
            return found;
        }

        private static GridEXRow FindRecord(List<GridEXRow> rows, int rowIndex)
        {
            foreach (GridEXRow row in rows)
            {
                GridEXRow found = row.RowType == RowType.Record ? (row.RowIndex == rowIndex ? row : null) : FindRecord(row.Children, rowIndex);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal object GetItemValue(object item, string member)
        {
            if (item == null || string.IsNullOrEmpty(member))
                return null;

            PropertyDescriptor property = TypeDescriptor.GetProperties(item).Find(member, true);
            return property == null ? null : property.GetValue(item);
        }

        #endregion

        #region Current row

        private void SetCurrentRow(GridEXRow row)
        {
            m_Updating = true;
            try
            {
                SetViewCurrentCell(row);
            }
            finally
            {
                m_Updating = false;
            }
            RaiseCurrentChanged();
            m_View.Invalidate();
        }

        private void SetViewCurrentCell(GridEXRow row)
        {
            m_CurrentRow = row;
            DataGridViewColumn column = m_CurrentColumn == null ? null : ViewColumnOf(m_CurrentColumn);
            if (column == null || !column.Visible)
            {
                m_CurrentColumn = FirstColumn();
                column = m_CurrentColumn == null ? null : ViewColumnOf(m_CurrentColumn);
            }

            try
            {
                m_View.CurrentCell = row == null || row.m_Position < 0 || column == null ? null : m_View[column.Index, row.m_Position];
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>The first shown column that may hold the focus, else the first shown column.</summary>
        private GridEXColumn FirstColumn()
        {
            GridEXColumn first = null;
            foreach (DataGridViewColumn column in ShownColumns())
            {
                GridEXColumn gridColumn = (GridEXColumn)column.Tag;
                if (gridColumn.Selectable)
                    return gridColumn;
                if (first == null)
                    first = gridColumn;
            }
            return first;
        }

        private void OnViewCurrentCellChanged()
        {
            DataGridViewCell cell = m_View.CurrentCell;
            if (cell == null || cell.RowIndex >= m_Visible.Count)
                return;

            m_CurrentRow = m_Visible[cell.RowIndex];
            m_NoCurrentRow = false;
            GridEXColumn column = ColumnOf(cell.ColumnIndex);
            if (column.Selectable || m_CurrentColumn == null || !m_CurrentColumn.Visible)
                m_CurrentColumn = column;
            RaiseCurrentChanged();
            m_View.Invalidate();
        }

        private void RaiseCurrentChanged()
        {
            object key = m_CurrentRow == null ? null : m_CurrentRow.Key;
            bool rowChanged = !Equals(key, m_LastRowKey);
            if (!rowChanged && m_LastColumn == m_CurrentColumn)
                return;

            m_LastRowKey = key;
            m_LastColumn = m_CurrentColumn;
            if (rowChanged && SelectionChanged != null)
                SelectionChanged(this, EventArgs.Empty);
            if (CurrentCellChanged != null)
                CurrentCellChanged(this, EventArgs.Empty);
        }

        private void ScrollTo(int position)
        {
            try
            {
                m_View.FirstDisplayedScrollingRowIndex = position;
            }
            catch (InvalidOperationException)
            {
            }
        }

        #endregion

        #region Columns

        /// <summary>A right-to-left grid whose view does not mirror itself: its columns are shown from the right and Near is the right side.</summary>
        private bool ReverseColumns
        {
            get { return RightToLeft == RightToLeft.Yes && !s_ViewMirrors; }
        }

        /// <summary>Makes the view's columns those of the root table; the view's own moves of the current cell meanwhile are undone.</summary>
        internal void ColumnsChanged()
        {
            if (m_SyncingColumns || m_RootTable == null)
                return;

            bool updating = m_Updating;
            m_SyncingColumns = m_Updating = true;
            try
            {
                GridEXColumnCollection columns = m_RootTable.Columns;
                for (int i = m_View.Columns.Count - 1; i >= 0; i--)
                {
                    GridEXColumn column = (GridEXColumn)m_View.Columns[i].Tag;
                    if (!columns.Contains(column) || (m_View.Columns[i] is DataGridViewCheckBoxColumn) != (column.ColumnType == ColumnType.CheckBox))
                        m_View.Columns.RemoveAt(i);
                }

                bool reverse = ReverseColumns;
                List<DataGridViewColumn> order = new List<DataGridViewColumn>();
                for (int i = 0; i < columns.Count; i++)
                {
                    GridEXColumn column = columns[reverse ? columns.Count - 1 - i : i];
                    DataGridViewColumn viewColumn = ViewColumnOf(column);
                    if (viewColumn == null)
                    {
                        viewColumn = column.ColumnType == ColumnType.CheckBox ? new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
                        viewColumn.Tag = column;
                        viewColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
                        m_View.Columns.Add(viewColumn);
                    }

                    viewColumn.Name = column.Key;
                    viewColumn.HeaderText = column.Caption;
                    viewColumn.Width = Math.Max(column.Width, viewColumn.MinimumWidth);
                    viewColumn.Visible = column.Visible;
                    viewColumn.Resizable = column.AllowSize ? DataGridViewTriState.True : DataGridViewTriState.False;
                    viewColumn.Frozen = false;
                    order.Add(viewColumn);
                }

                // The view's columns are shown in the root table's order (from the right when reversed).
                for (int i = 0; i < order.Count; i++)
                {
                    if (order[i].DisplayIndex != i)
                    {
                        m_View.Columns.Clear();
                        m_View.Columns.AddRange(order.ToArray());
                        break;
                    }
                }

                int frozen = reverse ? 0 : m_FrozenColumns;
                foreach (DataGridViewColumn viewColumn in order)
                    viewColumn.Frozen = viewColumn.Visible && frozen-- > 0;
                SetViewCurrentCell(m_CurrentRow);
            }
            finally
            {
                m_SyncingColumns = false;
                m_Updating = updating;
            }
            m_View.Invalidate();
        }

        /// <summary>The view's visible columns in the order they are read.</summary>
        private List<DataGridViewColumn> ShownColumns()
        {
            List<DataGridViewColumn> columns = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn column in m_View.Columns)
                if (column.Visible)
                    columns.Add(column);
            columns.Sort(delegate(DataGridViewColumn a, DataGridViewColumn b) { return a.DisplayIndex.CompareTo(b.DisplayIndex); });
            if (ReverseColumns)
                columns.Reverse();
            return columns;
        }

        private DataGridViewColumn ViewColumnOf(GridEXColumn column)
        {
            foreach (DataGridViewColumn viewColumn in m_View.Columns)
                if (viewColumn.Tag == column)
                    return viewColumn;
            return null;
        }

        private GridEXColumn ColumnOf(int viewColumnIndex)
        {
            return (GridEXColumn)m_View.Columns[viewColumnIndex].Tag;
        }

        private void View_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            if (!m_SyncingColumns)
                ((GridEXColumn)e.Column.Tag).m_Width = e.Column.Width;
        }

        private void View_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            GridEXColumn column = ColumnOf(e.ColumnIndex);
            if (e.Button != MouseButtons.Left || !column.AllowSort)
                return;

            GridEXCollection<GridEXSortKey> keys = m_RootTable.SortKeys;
            SortOrder order = keys.Count == 1 && keys[0].Column == column && keys[0].SortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            keys.Clear();
            keys.Add(new GridEXSortKey(column, order));
            EnsureRows();
        }

        private void ApplyHeaderStyle()
        {
            DataGridViewCellStyle style = m_View.ColumnHeadersDefaultCellStyle;
            style.Alignment = ReverseColumns ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.NotSet;
            HeaderFormatStyle.ApplyTo(style, ReverseColumns);
            m_View.Invalidate();
        }

        protected override void OnRightToLeftChanged(EventArgs e)
        {
            base.OnRightToLeftChanged(e);
            ColumnsChanged();
            ApplyHeaderStyle();
        }

        /// <summary>Sets the root table's columns, sort keys and groups from a layout string (see GridEXLayout).</summary>
        private void ApplyLayout(string layout)
        {
            if (string.IsNullOrEmpty(layout))
                return;

            XElement root = XElement.Parse(layout);
            foreach (XElement element in root.Elements("Column"))
            {
                GridEXColumn column = m_RootTable.Columns[(string)element.Attribute("Key")];
                bool added = column == null;
                if (added)
                    column = new GridEXColumn();

                foreach (XAttribute attribute in element.Attributes())
                {
                    PropertyInfo property = typeof(GridEXColumn).GetProperty(attribute.Name.LocalName);
                    if (property != null && property.CanWrite)
                        property.SetValue(column, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value), null);
                }

                if (added)
                    m_RootTable.Columns.Add(column);
            }

            foreach (XElement element in root.Elements("SortKey"))
            {
                SortOrder order = (SortOrder)Enum.Parse(typeof(SortOrder), (string)element.Attribute("SortOrder") ?? "Ascending");
                m_RootTable.SortKeys.Add(new GridEXSortKey(m_RootTable.Columns[(string)element.Attribute("Column")], order));
            }

            foreach (XElement element in root.Elements("Group"))
                m_RootTable.Groups.Add(new GridEXGroup(m_RootTable.Columns[(string)element.Attribute("Column")]));
        }

        #endregion

        #region Drawing

        private GridEXFormatStyle NewStyle()
        {
            GridEXFormatStyle style = new GridEXFormatStyle();
            style.Changed += delegate { m_View.Invalidate(); };
            return style;
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            m_View.BackgroundColor = BackColor;
            m_View.DefaultCellStyle.BackColor = BackColor;
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            m_View.DefaultCellStyle.ForeColor = ForeColor;
        }

        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            m_View.Invalidate();
        }

        protected override void OnContextMenuStripChanged(EventArgs e)
        {
            base.OnContextMenuStripChanged(e);
            m_View.ContextMenuStrip = ContextMenuStrip;
        }

        private GridEXRow VisibleRow(int position)
        {
            return position >= 0 && position < m_Visible.Count ? m_Visible[position] : null;
        }

        private void View_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
        {
            GridEXRow row = VisibleRow(e.RowIndex);
            if (row == null || FormattingRow == null)
                return;

            row.ResetFormatting();
            FormattingRow(this, new RowLoadEventArgs(row));
        }

        private void View_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            GridEXRow row = VisibleRow(e.RowIndex);
            if (row == null)
                return;

            GridEXColumn column = ColumnOf(e.ColumnIndex);
            if (column.ColumnType == ColumnType.CheckBox)
                e.Value = column.IsChecked(row.Cells[column].Value);
            else if (row.RowType == RowType.Record && column.ColumnType == ColumnType.Text)
            {
                if (column.OwnerDrawnMode == ColumnOwnerDrawnMode.Cell && DrawGridArea != null)
                    DrawGridArea(this, new DrawGridAreaEventArgs(row, column));
                e.Value = row.Cells[column].Text;
            }
        }

        private void View_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            GridEXRow row = VisibleRow(e.RowIndex);
            if (row == null)
                return;

            GridEXColumn column = ColumnOf(e.ColumnIndex);
            DataGridViewCellStyle style = e.CellStyle;
            bool reverse = ReverseColumns;
            if (reverse)
                style.Alignment = DataGridViewContentAlignment.MiddleRight;
            if (column.TextAlignment != TextAlignment.Default)
                style.Alignment = GridEXFormatStyle.ToAlignment(column.TextAlignment, reverse);
            if (column.ColumnType == ColumnType.CheckBox)
                style.Alignment = column.CheckBoxAlignment == CheckBoxAlignment.Right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleCenter;

            (row.RowType == RowType.GroupHeader ? GroupRowFormatStyle : RowFormatStyle).ApplyTo(style, reverse);
            if (row.RowStyle != null)
                row.RowStyle.ApplyTo(style, reverse);
            GridEXCell cell = row.GetCell(column, false);
            if (cell != null && cell.FormatStyle != null)
                cell.FormatStyle.ApplyTo(style, reverse);
            if (row == m_CurrentRow)
            {
                ApplySelectedStyle(style, reverse);
                if (CellSelectionMode == CellSelectionMode.SingleCell && column == m_CurrentColumn)
                    FocusCellFormatStyle.ApplyTo(style, reverse);
            }

            // The view's own selection colours would hide the styles: the current row is drawn as styled above.
            style.SelectionBackColor = style.BackColor;
            style.SelectionForeColor = style.ForeColor;
        }

        /// <summary>The selected row's style; the system's highlight colours where it gives none.</summary>
        private void ApplySelectedStyle(DataGridViewCellStyle style, bool nearOnRight)
        {
            if (SelectedFormatStyle.BackColor.IsEmpty)
            {
                style.BackColor = SystemColors.Highlight;
                style.ForeColor = SystemColors.HighlightText;
            }
            SelectedFormatStyle.ApplyTo(style, nearOnRight);
        }

        private void View_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            GridEXRow row = VisibleRow(e.RowIndex);
            if (row == null || e.ColumnIndex < 0)
                return;

            GridEXColumn column = ColumnOf(e.ColumnIndex);
            bool header = row.RowType == RowType.GroupHeader;
            if (column.ColumnType == ColumnType.CheckBox || (!header && column.ColumnType == ColumnType.Text))
                return;

            e.PaintBackground(e.ClipBounds, false);
            e.Handled = true;
            if (header)
                return;

            GridEXCell cell = row.GetCell(column, false);
            Image image = (cell == null ? null : cell.Image) ?? row.Cells[column].Value as Image;
            if (image == null)
                return;

            Size size = column.BoundImageSize.IsEmpty ? image.Size : column.BoundImageSize;
            Rectangle bounds = e.CellBounds;
            e.Graphics.DrawImage(image, bounds.X + (bounds.Width - size.Width) / 2, bounds.Y + (bounds.Height - size.Height) / 2, size.Width, size.Height);
        }

        /// <summary>A group header's caption runs over its cells from the first text column, in reading order.</summary>
        private void View_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            GridEXRow row = VisibleRow(e.RowIndex);
            if (row == null || row.RowType != RowType.GroupHeader)
                return;

            Rectangle bounds = CaptionBounds(e.RowIndex, e.RowBounds);
            DataGridViewCellStyle style = new DataGridViewCellStyle(m_View.DefaultCellStyle);
            GroupRowFormatStyle.ApplyTo(style, false);
            if (row.RowStyle != null)
                row.RowStyle.ApplyTo(style, false);
            if (row == m_CurrentRow)
                ApplySelectedStyle(style, false);

            using (Brush back = new SolidBrush(style.BackColor))
                e.Graphics.FillRectangle(back, bounds.X, bounds.Y, bounds.Width, bounds.Height - 1);

            bool rightToLeft = RightToLeft == RightToLeft.Yes;
            int indent = row.Level * IndentWidth + 4;
            if (ExpandableGroups != InheritableBoolean.False)
            {
                Rectangle glyph = GlyphBounds(bounds, row.Level, rightToLeft);
                e.Graphics.FillRectangle(Brushes.White, glyph);
                e.Graphics.DrawRectangle(Pens.Gray, glyph);
                int middle = glyph.Y + glyph.Height / 2, center = glyph.X + glyph.Width / 2;
                e.Graphics.DrawLine(Pens.Black, glyph.X + 2, middle, glyph.Right - 2, middle);
                if (!row.m_Expanded)
                    e.Graphics.DrawLine(Pens.Black, center, glyph.Y + 2, center, glyph.Bottom - 2);
                indent += GlyphSize + 4;
            }

            Rectangle text = new Rectangle(rightToLeft ? bounds.X : bounds.X + indent, bounds.Y, bounds.Width - indent, bounds.Height);
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (rightToLeft)
                flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(e.Graphics, row.GroupCaption, style.Font ?? Font, text, style.ForeColor, flags);
        }

        private Rectangle CaptionBounds(int rowIndex, Rectangle rowBounds)
        {
            List<KeyValuePair<GridEXColumn, Rectangle>> cells = new List<KeyValuePair<GridEXColumn, Rectangle>>();
            foreach (DataGridViewColumn column in m_View.Columns)
            {
                Rectangle bounds = column.Visible ? m_View.GetCellDisplayRectangle(column.Index, rowIndex, false) : Rectangle.Empty;
                if (bounds.Width > 0)
                    cells.Add(new KeyValuePair<GridEXColumn, Rectangle>((GridEXColumn)column.Tag, bounds));
            }

            bool rightToLeft = RightToLeft == RightToLeft.Yes;
            cells.Sort(delegate(KeyValuePair<GridEXColumn, Rectangle> a, KeyValuePair<GridEXColumn, Rectangle> b)
            {
                return rightToLeft ? b.Value.X.CompareTo(a.Value.X) : a.Value.X.CompareTo(b.Value.X);
            });

            Rectangle caption = Rectangle.Empty;
            foreach (KeyValuePair<GridEXColumn, Rectangle> cell in cells)
            {
                if (!caption.IsEmpty)
                    caption = Rectangle.Union(caption, cell.Value);
                else if (cell.Key.ColumnType == ColumnType.Text)
                    caption = cell.Value;
            }
            return caption.IsEmpty ? rowBounds : caption;
        }

        private static Rectangle GlyphBounds(Rectangle caption, int level, bool rightToLeft)
        {
            int offset = level * IndentWidth + 4;
            int x = rightToLeft ? caption.Right - offset - GlyphSize : caption.X + offset;
            return new Rectangle(x, caption.Y + (caption.Height - GlyphSize) / 2, GlyphSize, GlyphSize);
        }

        private void View_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            GridEXRow row = VisibleRow(e.RowIndex);
            if (row == null || e.ColumnIndex < 0)
                return;

            GridEXCell cell = row.GetCell(ColumnOf(e.ColumnIndex), false);
            if (cell != null && !string.IsNullOrEmpty(cell.ToolTipText))
                e.ToolTipText = cell.ToolTipText;
            else if (CellToolTip == CellToolTip.RowObject && row.DataRow != null)
                e.ToolTipText = row.DataRow.ToString();
        }

        #endregion

        #region Mouse

        private MouseEventArgs ToGrid(MouseEventArgs e)
        {
            return new MouseEventArgs(e.Button, e.Clicks, e.X + m_View.Left, e.Y + m_View.Top, e.Delta);
        }

        /// <summary>A click on a group header's box expands or collapses it; a click on a check box edits it.</summary>
        private void View_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            GridEXRow row = VisibleRow(e.RowIndex);
            if (row == null || e.ColumnIndex < 0 || e.Button != MouseButtons.Left)
                return;

            GridEXColumn column = ColumnOf(e.ColumnIndex);
            if (column.ColumnType == ColumnType.CheckBox)
            {
                if (column.EditType == EditType.CheckBox && AllowEdit != InheritableBoolean.False)
                    ToggleCheckBox(row, column);
                return;
            }

            if (row.RowType == RowType.GroupHeader && ExpandableGroups != InheritableBoolean.False)
            {
                Rectangle cell = m_View.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
                Point point = new Point(cell.X + e.X, cell.Y + e.Y);
                Rectangle glyph = GlyphBounds(CaptionBounds(e.RowIndex, m_View.GetRowDisplayRectangle(e.RowIndex, true)), row.Level, RightToLeft == RightToLeft.Yes);
                glyph.Inflate(3, 3);
                if (glyph.Contains(point))
                {
                    row.Expanded = !row.Expanded;
                    EnsureRows();
                }
            }
        }

        private void ToggleCheckBox(GridEXRow row, GridEXColumn column)
        {
            object value = row.Cells[column].Value;
            EditingCellEventArgs args = new EditingCellEventArgs(column, column.IsChecked(value));
            if (EditingCell != null)
                EditingCell(this, args);
            if (args.Cancel)
                return;

            object newValue = column.IsChecked(value) ? column.CheckBoxFalseValue : column.CheckBoxTrueValue;
            GridEXRow[] records = row.RowType == RowType.Record ? new GridEXRow[] { row } : row.GetChildRecords();
            foreach (GridEXRow record in records)
            {
                PropertyDescriptor property = string.IsNullOrEmpty(column.DataMember) ? null : TypeDescriptor.GetProperties(record.DataRow).Find(column.DataMember, true);
                if (property != null && !property.IsReadOnly)
                    property.SetValue(record.DataRow, newValue);
                else
                    record.Cells[column].Value = newValue;
            }
            m_View.Invalidate();
        }

        private void View_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            OnMouseDoubleClick(ToGrid(e));

            DataGridView.HitTestInfo hit = m_View.HitTest(e.X, e.Y);
            GridEXRow row = hit.Type == DataGridViewHitTestType.Cell ? VisibleRow(hit.RowIndex) : null;
            if (row != null && RowDoubleClick != null)
                RowDoubleClick(this, new RowActionEventArgs(row));
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_BindingList != null)
                m_BindingList.ListChanged -= List_ListChanged;
            base.Dispose(disposing);
        }
    }
}
