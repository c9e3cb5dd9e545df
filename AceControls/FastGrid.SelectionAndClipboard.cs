/*
 * Handles selection, sorting, editing and mouse and keyboard input for a virtual-mode DataGridView
 * whose cells carry CellData objects in their Tag. CellValueNeeded builds each cell's CellData
 * from the cluster's last update and caches it in the Tag. The double-click, validation, editing,
 * tooltip and hit-test code then read those Tags to find the item and column under the pointer.
 * Header clicks first select a column, and a repeated click cycles the sort stored in
 * Cluster.SortFields, where a trailing "-" marks descending. Edited values go to the core through
 * UpdateEditableField, and selection changes are published with Sync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Serialization;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Infragistics.Win;

namespace Solvelin.Ace.UI {
  /// <summary>
  /// A control capable of showing a virtually unlimited amount of data in a columnar format.<br/>
  /// The control is highly enhanced by providing the following abilities:<br/>
  /// - Fast ordering is applied by double clicking a cell containing a buy/sell amount.<br/>
  /// - Editable fields are editable by double clicking the cell.<br/>
  /// - Field-based sorting by clicking a column header.<br/>
  /// - Separation of view and data - cell-data based evaluation.<br/>
  /// </summary>
  public partial class FastGrid : AceRTControlBase, IFieldObjPropertiesControl, IAutoSaveControl {
    #region Item Selection

    protected override void HandleDoubleClick(object sender, EventArgs e) {
      // Stop the pending link timer so the first click of this double-click does not also trigger
      // its delayed action.
      if (m_OpenLinkTimer != null) {
        m_OpenLinkTimer.Stop();
      }

      if (m_DataGridView.IsCurrentCellInEditMode) {
        // Need to cancel edit in this situation to avoid click on first grid column that 
        // results in opening the item dialog
        return;
      }

      Point pt = m_DataGridView.PointToClient(Control.MousePosition);
      DataGridView.HitTestInfo hit = m_DataGridView.HitTest(pt.X, pt.Y);
      // Clicks on headers or outside the cells return here, so only real data cells go on.
      if (hit.ColumnIndex < 0 || hit.RowIndex < 0) {
        return;
      }
      // Ctrl changes which item is opened. Without Ctrl the current SelectedItem is used. With
      // Ctrl the item is read from the clicked row's first cell.
      bool control = (Control.ModifierKeys & Keys.Control) != 0;
      Item item = null;
      if (!control) {
        // Editable field, initiate editing. Otherwise (might be an order field) open the associated item.
        if (hit.ColumnIndex < TabColumns.Count) {
          bool bEditableCell = false;
          FieldInfo fi = TabColumns[hit.ColumnIndex];
          if (fi != null) {
            bEditableCell = IsEditableField(fi);
          }
          if (bEditableCell) {
              // Instructing to start inline editing of the cell
              m_EditCellFromDoubleClick = true;
              m_DataGridView.BeginEdit(true);
              return;
          } else if (IsDoubleClickFastOrder && Context != null && SelectedItem != null) {
            Logger.WriteVerbose("FastGrid Doubleclick - Transmit Order");
            FastOrder.Context = new Context(Context.Symbol);
            bool shift = (Control.ModifierKeys == Keys.Shift);
            // ReSharper disable once SuggestBaseTypeForParameter
            if (FastOrder.ApplyOrder(this, fi, SelectedItem, shift)) {
              return;
            }
          }
        }
        item = SelectedItem;
      } else {
        CellData cd = m_DataGridView.Rows[hit.RowIndex].Cells[0].Tag as CellData;
        // Group header and footer rows carry ItemHeader or ItemFooter objects and never open a
        // dialog.
        if (cd != null && cd.Item != null && !(cd.Item is ItemHeader) && !(cd.Item is ItemFooter)) {
          item = cd.Item;
        }
      }
      if (item == null) {
        return;
      }
      // Shift held at this point is passed on as the alt flag of the dialog.
      bool alt = (Control.ModifierKeys & Keys.Shift) != 0;

      ClientItem itm = item as ClientItem;
      if (itm != null) {
        // A ClientItem is swapped for a plain Item built from its FullSymbol before the dialog
        // gets it.
        item = new Item(itm.FullSymbol);
      }
      ShowItemDialog(item, alt);
    }

    public override void ShowItemDialog(Item item, bool alt = false) {
      // Headers, footers and null are ignored here, so other callers such as ShowRelatedItem and
      // the Return key need no checks of their own.
      if (item == null || item is ItemHeader || item is ItemFooter) {
        return;
      }
      // The stopwatch only measures how long the details window takes to show, for the verbose
      // log.
      Stopwatch sw = new Stopwatch();
      sw.Start();
      DetailsWindow.Instance.Show(this, item, alt);
      sw.Stop();

      Logger.WriteVerbose("ShowItemDialog took {0}", sw.ElapsedMilliseconds);
    }

    protected override void ShowRelatedItem(Item item) {
      ShowItemDialog(item, false);
    }



    #endregion

    /// <summary>
    /// Messages browsing command which sends the details window to the relevant tab
    /// </summary>
    /// <param name="lastDays">Last days</param>
    /// <returns></returns>
    private bool OpenMessagesControl(LastDays lastDays) {
      // Returns false with no selection. The lastDays argument is not read; SelectedItem's
      // messages are shown whatever its value.
      if (SelectedItem == null) {
        return false;
      }

      ShowItemRssMessages(SelectedItem);

      return true;
    }

    void DataGridView_SizeChanged(object sender, EventArgs e) {
      // A new size can change which columns are on screen, so the cached visible-column list is
      // dropped under the control's lock.
      using (TimedLock.Lock(this))
        m_VisibleColumnIndexes.Clear();
    }

    void DataGridView_Scroll(object sender, ScrollEventArgs e) {
      SetViewableBounds(true);
      // Vertical scrolling only refreshes the viewable bounds. Horizontal scrolling also marks the
      // visible-column list for a rebuild.
      if (e.ScrollOrientation == ScrollOrientation.VerticalScroll) {
        return;
      }

      m_NeedBuildVisibleColumnIndexes = true;
    }

    void MakeVisibleColumnIndexes() {
      using (TimedLock.Lock(this)) {
        // Rebuilds the cache from scratch. A column counts as visible when its display rectangle,
        // taken without cutting overflow, is not empty. The rebuild flag is cleared inside the
        // same lock.
        m_VisibleColumnIndexes.Clear();
        foreach (DataGridViewColumn column in m_DataGridView.Columns) {
          if (!m_DataGridView.GetColumnDisplayRectangle(column.Index, false).IsEmpty) {
            m_VisibleColumnIndexes.Add(column.Index);
          }
        }
        m_NeedBuildVisibleColumnIndexes = false;
      }
    }

    #region Item Properties
    public bool DebugMode {
      get; set;
    }


    public void ClearSelectionRow() {
      // Each on-screen row of the old selected item is repainted so its highlight disappears.
      // Indexes outside the grid's row range are skipped.
      foreach (int row in GetVisibleRowsByItem(m_SelectedItem)) {
        if (row >= 0 && row < m_DataGridView.Rows.Count) {
          m_DataGridView.InvalidateRow(row);
        }
      }
      m_SelectedItem = null;
    }


    #region IFieldObjPropertiesControl Members
    /// <summary>
    /// Returns null both when nothing is selected and when the selection is a group header or
    /// footer row.
    /// </summary>
    public override Item GetActiveItem() {
      Item itm = SelectedItem;
      if (itm == null) {
        return null;
      }
      if (itm is ItemHeader || itm is ItemFooter) {
        return null;
      }
      return itm;
    }
    #endregion

    #endregion

    /// <summary>
    /// Clears column selection and/or row selection by comparing the given column and item to the previously
    /// selected column and row
    /// </summary>
    /// <param name="item"></param>
    /// <param name="column"></param>
    void ClearPrevSelection(Item item, int column) {
      // The old column is repainted only when column selection is on and the new column differs
      // from it or is negative.
      if ((m_SelectType & SelectedType.Column) != 0 && m_SelectedColumnIndex >= 0) {
        if (column < 0 || column != m_SelectedColumnIndex) {
          m_DataGridView.InvalidateColumn(m_SelectedColumnIndex);
        }
      }
      if ((m_SelectType & SelectedType.Row) != 0) {
        // The row highlight is cleared when the new item is null or not equal to the current
        // selection.
        if (item == null || !item.Equals(m_SelectedItem)) {
          ClearSelectionRow();
        }
      }
    }

    CellData GetCurrentCell() {
      // Converts the cursor into client coordinates and returns the hit cell's cached CellData, or
      // null off the cells.
      Point pt = PointToClient(Cursor.Position);
      DataGridView.HitTestInfo hit = m_DataGridView.HitTest(pt.X, pt.Y);
      if (hit.ColumnIndex < 0 || hit.RowIndex < 0) {
        return null;
      }
      return m_DataGridView.Rows[hit.RowIndex].Cells[hit.ColumnIndex].Tag as CellData;
    }



    /// <summary>
    /// Called when the columns are changed
    /// </summary>
    protected void OnTabColumnsChanged() {
      // Column changes during or after disposal are ignored. Rebuilding is also skipped while
      // m_HandleTabColumnsChanged is false.
      if (IsDisposed || Disposing) {
        return;
      }

      if (!m_HandleTabColumnsChanged) {
        return;
      }

      // Batch mode wraps the rebuild and the cluster id refresh so both are applied as one batch.
      StartBatchMode();
      // Off the UI thread, RebuildColumns is run through a synchronous Invoke on the application
      // bar's thread. The delegate is created once and reused.
      if (MziGui.Application.AceBar.InvokeRequired) {
        if (m_BuildColumnsDelegate == null) {
          m_BuildColumnsDelegate = RebuildColumns;
        }
        MziGui.Application.AceBar.Invoke(m_BuildColumnsDelegate);
      } else {
        RebuildColumns();
      }
      RefreshClusterId();
      EndBatchMode();
    }
    
    void DataGridView_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e) {

      if (e.Button != MouseButtons.Left) {
        return;
      }

      // With column styling on, the old selection is cleared and the selection mode becomes
      // column-only.
      if (AceBase.ApplicationOptions.StyleSelectedColumn) {
        ClearPrevSelection(null, e.ColumnIndex);
        m_SelectType = SelectedType.Column;
      }
      int prevSelection = m_SelectedColumnIndex;
      this.SelectedColumnIndex = e.ColumnIndex;
      // The first click on a header only selects the column. A second click on the same column
      // changes its sort, and only when sorting is allowed.
      if (!m_AllowSort || prevSelection != e.ColumnIndex) {
        return;
      }
      bool shift = (Control.ModifierKeys == Keys.Shift);
      // Every column is repainted so all header sort marks refresh, not just the clicked one.
      // TabColumns is indexed by grid column index, so it must have an entry for each grid column.
      foreach (DataGridViewColumn column in m_DataGridView.Columns) {
        FieldInfo fi = TabColumns[column.Index];
        if (e.ColumnIndex == column.Index) {
          SetColumnSorting(shift, fi);
        }
        m_DataGridView.InvalidateColumn(column.Index);
      }
      RefreshClusterId();
    }

    void SetColumnSorting(bool shift, FieldInfo fi) {
      // Each click moves one step through a cycle that depends on the field type. Numeric fields
      // go None, Descending, Ascending, None. String fields go None, Ascending, Descending, None.
      // For example, a numeric column sorted ascending returns to None.
      SortOrder currentPrimary = GetSortDirection(fi);
      SortOrder sort = currentPrimary;
      bool stringField = fi.DataType == typeof(string);
      switch (currentPrimary) {
        case SortOrder.None:
          sort = stringField ? SortOrder.Ascending : SortOrder.Descending;
          break;
        case SortOrder.Descending:
          sort = stringField ? SortOrder.None : SortOrder.Ascending;
          break;
        case SortOrder.Ascending:
          sort = stringField ? SortOrder.Descending : SortOrder.None;
          break;
      }
      string field = fi.FullSymbol;

      // Turning the sort off with Shift removes only this field. Without Shift every sort field is
      // cleared.
      if (sort == SortOrder.None) {
        if (shift) {
          RemoveSort(field);
        } else {
          ClearSort();
        }
        return;
      }

      if (sort == SortOrder.Descending) {
        // A descending field is stored with a trailing "-". For example, a field "price" becomes
        // "price-".
        field += "-";
      }
      
      // Shift adds the field as an extra sort key when it was not sorted yet, or updates it in
      // place when it was. Without Shift this field becomes the only sort key.
      if (shift && currentPrimary == SortOrder.None) {
        AddSort(field);
      } else if (shift) {
        ReplaceSort(field, false);
      } else {
        ReplaceSort(field);
      }
    }

    bool IsPrimarySort(FieldInfo fi) {
      // Only the first entry of SortFields, the primary key, is compared. A missing cluster or an
      // empty list means no column is primary.
      if (Cluster == null || Cluster.SortFields == null || Cluster.SortFields.Count == 0) {
        return false;
      }
      string field = Cluster.SortFields[0];
      // When the entry matches the trailing-dash pattern, the name from rx.Pre is compared instead
      // of the raw entry.
      if (field == (rx)@"\-\s*$") {
        field = rx.Pre;
      }

      return field == fi.FullSymbol;
    }

    public SortOrder GetSortDirection(FieldInfo fi) {
      if (Cluster == null || Cluster.SortFields == null) {
        return SortOrder.None;
      }

      // The first entry whose name equals the field's FullSymbol decides the result. Entries
      // matching the trailing-dash pattern are Descending and all others Ascending.
      foreach (string sortfield in Cluster.SortFields) {
        string field = sortfield;
        SortOrder order = SortOrder.Ascending;
        if (field == (rx)@"\-\s*$") {
          order = SortOrder.Descending;
          field = rx.Pre;
        }

        if (field == fi.FullSymbol) {
          return order;
        }
      }
      return SortOrder.None;
    }

    void RemoveSort(string f) {
      // The ascending form is tried first, then the "-" form. The method returns after the first
      // removal.
      if (Cluster.SortFields.Contains(f)) {
        Cluster.SortFields.Remove(f);
        return;
      }
      f += "-";
      if (Cluster.SortFields.Contains(f)) {
        Cluster.SortFields.Remove(f);
      }
    }

    void ClearSort() {
      Cluster.SortFields.Clear();
    }

    void AddSort(string f) {
      Cluster.SortFields.Add(f);
    }

    void ReplaceSort(string f, bool primary = true) {
      if (primary) {
        // Primary mode makes f the only sort field and drops all earlier keys.
        Cluster.SortFields.Clear();
        Cluster.SortFields.Add(f);
        return;
      }

      // ReplaceSort with primary=false looks for the same field at every index, comparing names
      // with any trailing "-" removed, and replaces it in place. Example: with ["price-",
      // "vol"], replacing "vol-" gives ["price-", "vol-"]. A field found nowhere
      // is appended, so no other sort field is overwritten here.
      string basic = f - (rx)@"-\s*$" / "";

      for (int i = 0; i < Cluster.SortFields.Count; i++) {
        if (Cluster.SortFields[i] - (rx)@"-\s*$" / "" == basic) {
          Cluster.SortFields[i] = f;
          return;
        }
      }
      
      Cluster.SortFields.Add(f);
    }

    [TabData]
    public int SelectedColumnIndex {
      // Defaults to -1 when no column is selected, as the SelectedColumn setter writes.
      get { return m_SelectedColumnIndex; }
      set {
        // Setting the same index does nothing, so no events are raised.
        if (m_SelectedColumnIndex == value) {
          return;
        }

        // Both the old and the new column are repainted so the highlight moves. Out-of-range
        // indexes, such as -1, are not invalidated.
        if (m_SelectedColumnIndex >= 0 && m_SelectedColumnIndex < m_DataGridView.ColumnCount) {
          m_DataGridView.InvalidateColumn(m_SelectedColumnIndex);
        }
        m_SelectedColumnIndex = value;
        if (m_SelectedColumnIndex >= 0 && m_SelectedColumnIndex < m_DataGridView.ColumnCount) {
          m_DataGridView.InvalidateColumn(m_SelectedColumnIndex);
        }

        OnSelectedColumnChanged();
        OnPropertyChanged();
      }

    }

    public FieldInfo SelectedColumn {
      get {
        // Returns null when there are no columns, when nothing is selected, or when the index lies
        // past the end of TabColumns.
        if (TabColumns == null) {
          return null;
        }
        int index = this.SelectedColumnIndex;
        if (index < 0) {
          return null;
        }
        if (TabColumns.Count <= index) {
          return null;
        }
        return TabColumns[index];
      }
      set {
        if (value == null) {
          SelectedColumnIndex = -1;
          return;
        }

        // A FieldInfo not found in TabColumns gives -1, which clears the column selection.
        int index = TabColumns.IndexOf(value);
        SelectedColumnIndex = index;
      }
    }




    public event EventHandler SelectedColumnChanged;

    protected void OnSelectedColumnChanged() {
      if (SelectedColumnChanged != null)
        SelectedColumnChanged(this, EventArgs.Empty);
    }



    #region Clipboard Drag & drop

    private void m_DataGridView_SelectionChanged(object sender, EventArgs e) {
      // While m_EnableSelectionChangedEvent is false, grid selection changes are neither published
      // nor reported.
      if (!m_EnableSelectionChangedEvent) {
        return;
      }
      SetPageLeadingItem();
      OnSelectedColumnChanged();
    }

    /// <summary>
    /// Publishes the selected item to a controller if any exists
    /// </summary>
    void SetPageLeadingItem() {
      // Nothing is published when no real item is active, such as a header row.
      if (GetActiveItem() == null) {
        return;
      }
      Sync(AceBase.BridgeSyncName);
    }

    protected virtual void HandleKeyUp(object sender, KeyEventArgs e) {
      // Only Delete is handled. A locked grid beeps instead of deleting.
      if (e.KeyCode != Keys.Delete) {
        return;
      }
      if (Locked) {
        System.Media.SystemSounds.Beep.Play();
        return;
      }
      // The argument is true without Shift and false with Shift held.
      DeleteSelectedItem(!e.Shift);
      e.Handled = true;
    }

    private void HandleKeyDown(object sender, KeyEventArgs e) {
      int rowToMakeVisible = 0;
      // GetRowByItem gives the selected item's row, which is the base for Up and Down. Return
      // keeps the same row after opening the dialog.
      int selectedRow = GetRowByItem(m_SelectedItem);
      if (e.KeyCode == Keys.Return) {
        if (SelectedItem == null) {
          return;
        }
        ShowItemDialog(SelectedItem, false);
        rowToMakeVisible = selectedRow;
      } else if (e.KeyCode == Keys.Up) {
        rowToMakeVisible = selectedRow - 1;
      } else if (e.KeyCode == Keys.Down) {
        rowToMakeVisible = selectedRow + 1;
      } else { 
        return;
      }
      // The new row is scrolled into view before it is selected, and SelectedRowChanged is raised
      // for Return, Up and Down.
      MakeRowVisible(rowToMakeVisible);
      SetSelectedRow(rowToMakeVisible);
      if (SelectedRowChanged != null) {
        SelectedRowChanged(this, EventArgs.Empty);
      }
      e.Handled = true; // Prevents the grid itself from changing the selection row (when Down or Up key is pressed)
    }

    void MakeRowVisible(int rowIndex) {
      // Negative rows and an empty grid leave the scroll position alone.
      if (rowIndex < 0) {
        return;
      }
      if (m_DataGridView.Rows.Count == 0) {
        return;
      }

      // i and vr bound the rows shown now. For example, with first row 10 and 20 rows shown, vr is
      // 29. Row 35 makes i = 35 + 1 - 20 = 16, so row 35 becomes the last visible row. Row 5 makes
      // i = 5.
      int i = m_DataGridView.FirstDisplayedScrollingRowIndex;
      int vr = i + m_DataGridView.DisplayedRowCount(false) - 1;

      if (rowIndex > vr) {
        i = rowIndex + 1 - m_DataGridView.DisplayedRowCount(false);
      }

      if (rowIndex < m_DataGridView.FirstDisplayedScrollingRowIndex) {
        i = rowIndex;
      }

      // An index outside the row range falls back to the top row.
      if (i < 0 || i >= m_DataGridView.Rows.Count) {
        i = 0;
      }
      if (i != m_DataGridView.FirstDisplayedScrollingRowIndex) {
        m_DataGridView.FirstDisplayedScrollingRowIndex = i;
      }
    }

    void MakeColumnVisible(int colIndex) {
      if (colIndex < 0) {
        return;
      }

      int i = m_DataGridView.FirstDisplayedScrollingColumnIndex;
      int vr = i + m_DataGridView.DisplayedColumnCount(false) - 1;

      // A column already within the displayed range causes no scroll. Otherwise the grid scrolls
      // so that column becomes the first displayed one.
      if (colIndex >= i && colIndex <= vr) {
        return;
      }

      i = colIndex;

      // An out-of-range column falls back to the first column.
      if (i < 0 || i >= m_DataGridView.ColumnCount) {
        i = 0;
      }

      m_DataGridView.FirstDisplayedScrollingColumnIndex = i;
    }

    /// <summary>
    /// Returns <code>true</code> if (x,y) is a valid position for a mouse hit over a valid cell clickable area
    /// </summary>
    /// <param name="pt">The point</param>
    protected bool IsInClientArea(Point pt) {
      DataGridView.HitTestInfo hit = m_DataGridView.HitTest(pt.X, pt.Y);

      // Account for a special case where the mouse is positioned over a header boundary that
      // is used for resizing - we do not want to consider it as a clickable position
      if (IsRowResizePosition(hit)) {
        return false;
      }
      // Cells, row headers and the top-left header count as clickable. Column headers and empty
      // space do not.
      return hit.Type == DataGridViewHitTestType.Cell || hit.Type == DataGridViewHitTestType.RowHeader 
        || hit.Type == DataGridViewHitTestType.TopLeftHeader;
    }

    private bool IsRowResizePosition(DataGridView.HitTestInfo hit) {
      // The hit type is read through reflection from the HitTestInfo's non-public "typeInternal"
      // field. Its name is then compared against the two row-resize edge values.
      var x = hit.GetType().GetField("typeInternal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(hit).ToString();
      return x.Equals("RowResizeTop") || x.Equals("RowResizeBottom");
    }

    protected bool IsAllGridDragLocation(Point pt) {
      DataGridView.HitTestInfo hit = m_DataGridView.HitTest(pt.X, pt.Y);

      // The top-left corner header is the only spot treated as a drag of the whole grid.
      return hit.Type == DataGridViewHitTestType.TopLeftHeader;
    }
    
    private void HandleGridMouseMove(object sender, MouseEventArgs e) {
      // The hand cursor marks three spots: the top-left header, a group header's row header, and a
      // cell with a link.
      if (IsAllGridDragLocation(e.Location)) {
        Cursor = Cursors.Hand;
        return;
      }
      if (IsCollapseHeaderLocation(e.Location)) {
        Cursor = Cursors.Hand;
        return;
      }

      if (IsLinkLocation(e.Location)) {
        Cursor = Cursors.Hand;
        return;
      }

      // The cursor is reset only when it is the hand, so cursors the grid sets itself, such as the
      // column resize cursor, are left alone.
      if (Cursor == Cursors.Hand) {
        // Tricky. Note that the cursor changes when hovering over the resizing boundary of a column header
        Cursor = Cursors.Default;
      }
    }

    private bool IsLinkLocation(Point pt) {
      DataGridView.HitTestInfo hit = m_DataGridView.HitTest(pt.X, pt.Y);

      if (hit.Type != DataGridViewHitTestType.Cell) {
        return false;
      }

      int row = hit.RowIndex;
      int col = hit.ColumnIndex;
      if (row < 0 || col < 0) {
        return false;
      }
      // A cell counts as a link only when its Tag is a LinkCellData with a non-empty Url.
      LinkCellData cd = m_DataGridView.Rows[row].Cells[col].Tag as LinkCellData;
      return cd != null && !string.IsNullOrEmpty(cd.Url);
    }

    /// <summary>
    /// Returns <code>true</code> if the point is over the row header of a group header row
    /// </summary>
    /// <param name="pt">The point</param>
    private bool IsCollapseHeaderLocation(Point pt) {
      DataGridView.HitTestInfo hit = m_DataGridView.HitTest(pt.X, pt.Y);

      if (hit.Type != DataGridViewHitTestType.RowHeader) {
        return false;
      }

      int rowIndex = hit.RowIndex;
      if (rowIndex < 0) {
        return false;
      }

      // A row header is a collapse spot only when the row's first cell carries an ItemHeader.
      CellData cd = m_DataGridView.Rows[rowIndex].Cells[0].Tag as CellData;
      if (cd == null) {
        return false;
      }

      return (cd.Item is ItemHeader);
    }

    private void m_DataGridView_CellMouseLeave(object sender, DataGridViewCellEventArgs e) {
      // Leaving a cell removes all tooltips so no old text stays on screen.
      m_ToolTip.RemoveAll();
      m_ToolTip.Hide(m_DataGridView);
    }

    private void m_DataGridView_CellMouseEnter(object sender, DataGridViewCellEventArgs e) {
      m_ToolTip.Hide(m_DataGridView);
      string toolTipText = string.Empty;
      // Row index -1 is the column header row, so headers show the column's tooltip and data cells
      // show the cell's own.
      if (e.RowIndex >= 0 && e.ColumnIndex >= 0) {
        toolTipText = m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText;
      } else if (e.RowIndex == -1 && e.ColumnIndex >= 0) {
        toolTipText = m_DataGridView.Columns[e.ColumnIndex].ToolTipText;
      }
      if (!string.IsNullOrEmpty(toolTipText)) {
        m_ToolTip.Show(toolTipText, m_DataGridView);
      }
    }

    CellData GetCelldata(int rowIndex, int colIndex) {
      CellData cd = new CellData();
      // For a column index outside Cluster.Columns, an empty CellData is returned.
      if (colIndex < 0 || colIndex >= Cluster.Columns.Count) {
        return cd;
      }

      // Grid rows are zero-based and cluster indexes are offset by one, so grid row 0 reads
      // cluster index 1.
      Item itm = Cluster.IndexToItem(rowIndex + 1);
      FieldInfo fi = Cluster.Columns[colIndex];

      ClusterCellUpdate dcu = Cluster.GetLastUpdatedCell(itm, fi);
      // With no update yet, the cell gets placeholder "none" item and column objects when the real
      // ones are null. Later code reading cd.Item and cd.Column then finds an object instead of
      // null.
      if (dcu == null) {
        cd.Item = itm ?? new Item("none");
        cd.Column = fi ?? new FieldInfo("none", "none");
        cd.Stance = StanceValue.None;
        return cd;
      }
      cd.Value = dcu.Value;
      cd.Item = itm;
      cd.Column = fi;
      cd.Stance = dcu.Stance;
      // Inserted for placing red cell mark marker for items that has been recently updated
      if (dcu.PrevValue != null && dcu.Value != dcu.PrevValue && !CoreResult.IsCoreError(dcu.PrevValue) && !CoreResult.IsCoreError(dcu.Value)) {
        cd.LastUpdate = DateTime.UtcNow;
      } else {
        cd.LastUpdate = DateTime.MinValue;
      }

      string url;
      string text;
      if (IsLink(fi)) {
        // Link columns whose value parses into text and url become a LinkCellData copied from cd.
        // Values that fail to parse stay a plain CellData.
        if (LinkCellData.TryParseLink(dcu.Value, out text, out url)) {
          cd = new LinkCellData(cd) { Text = text, Url = url };
        }
      }
      // Values of the "name" field are also stored in the client's item-name cache under the
      // item's symbol.
      if (fi != null && fi.Symbol == "name" && !string.IsNullOrEmpty(dcu.Value)) {
        CoreClient.SetItemNameCache(itm.Symbol, dcu.Value);
      }

      return cd;
    }

    private void DataGridView_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e) {
      // Retrieve the datum stored in the DataGridView cell.
      CellData cd = m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as CellData;
      // The CellData is built once per cell and kept in the Tag. Later requests, and the hit-test
      // and editing code, reuse that same object.
      if (cd == null) {
        cd = GetCelldata(e.RowIndex, e.ColumnIndex);
        m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag = cd;
      }

      if (cd == null) {
        e.Value = null;
        return;
      }
      e.Value = cd;
    }

    bool CellValueValid(DataGridViewCellValidatingEventArgs e) {
      // Empty input and cells without a real, editable item and column are accepted. Only editable
      // fields are checked with CanConvertFrom.
      if (e.FormattedValue == null || string.IsNullOrEmpty(e.FormattedValue.ToString())) {
        return true;
      }
      DataGridViewCell cell = m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];
      if (cell == null) {
        return true;
      }
      CellData cd = cell.Tag as CellData;
      if (cd == null) {
        return true;
      }
      if (cd.Item == null || (cd.Item is ItemHeader)) {
        return true;
      }

      FieldInfo fi = cd.Column;
      if (fi == null || !fi.IsEditable) {
        return true;
      }
      return fi.CanConvertFrom(e.FormattedValue);
    }

    private void m_DataGridView_CellValidating(object sender, DataGridViewCellValidatingEventArgs e) {
      if (CellValueValid(e)) {
        return;
      }
      // Cancelling keeps the cell in edit mode. The user also hears a beep and sees a message
      // built from the entered value and, when known, the item's symbol.
      e.Cancel = true;
      System.Media.SystemSounds.Beep.Play();
      string s = "הערך ";
      if (e.FormattedValue != null) {
        s += e.FormattedValue.ToString();
      }
      s += " אותו הזנת ";
      Item item = GetValidatingCellItem(e);

      if (item != null) {
        s += @"לנייר " + item.Symbol + @" ";
      }
      s += "אינו תקין";

      AceMessageBox.ShowAnnoying("שגיאה בהזנת ערך", s);
    }

    private Item GetValidatingCellItem(DataGridViewCellValidatingEventArgs e) {
      // Returns the cell's item, or null for negative indexes, a missing CellData, or header and
      // footer rows.
      if (e.RowIndex < 0 || e.ColumnIndex < 0) {
        return null;
      }
      DataGridViewCell cell = m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];
      if (cell == null) {
        return null;
      }
      CellData cd = cell.Tag as CellData;
      if (cd == null) {
        return null;
      }
      if (cd.Item is ItemHeader || cd.Item is ItemFooter) {
        return null;
      }
      return cd.Item;
    }

    /// <summary>
    /// Post opertion of a cell editting
    /// </summary>
    private void m_DataGridView_CellEndEdit(object sender, DataGridViewCellEventArgs e) {
    }

    /// <summary>
    /// Prepares a cell for editting
    /// </summary>
    /// <remarks>
    /// Mainly cancels an edit if it is a read only cell
    /// </remarks>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void m_DataGridView_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e) {
      CellData cd = m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as CellData;
      if (cd == null) {
        return;
      }
      // Editing is refused on rows without a real item, such as group headers and footers.
      if (cd.Item == null || (cd.Item is ItemHeader || cd.Item is ItemFooter)) {
        e.Cancel = true;
      }
      // A link cell that already has a value can only be edited when the edit came from
      // HandleDoubleClick. This keeps a single click on a link from opening the editor.
      if (!m_EditCellFromDoubleClick && cd.Column != null && cd.Column.Formatter != null && cd.Column.Formatter.IsLink && !string.IsNullOrEmpty(cd.Value)) {
        e.Cancel = true;
      }
      // Reset on every begin-edit so the double-click permission covers just one edit.
      m_EditCellFromDoubleClick = false;
    }

    /// <summary>
    /// Pushes an edited value of an editable cell to the core
    /// </summary>
    private void m_DataGridView_CellValuePushed(object sender, DataGridViewCellValueEventArgs e) {
      CellData cd = m_DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as CellData;
      if (cd == null) {
        return;
      }
      // Values are pushed only for editable columns. Others are dropped.
      if (!cd.Column.IsEditable) {
        return;
      }

      UpdateEditableField(cd.Item, cd.Column, Context, e.Value);
    }

    void UpdateEditableField(Item item, Field field, Context context, object value) {
      try {
        string ctx = context == null ? null : context.Symbol;
        string val = value == null ? null : value.ToString();

        // A non-empty return is an error text from the core and is published as a system error.
        string tup = CoreClient.UpdateData(item.Symbol, field.FullSymbol, ctx, val);

        if (!string.IsNullOrEmpty(tup)) {
          // The core's invalid-context error, raised when no context is set, is replaced by a
          // fixed user message.
          if (tup.StartsWith("!error!context invalid for field")) {
            tup = "לא ניתן להכניס ערך לשדה תלוי חשבון כאשר לא מוגדר חשבון";
          }
          SystemMessage.PublishError("עריכת שדה", tup);
        }
      }
      catch (Exception ex) {
        // Failures are logged and not rethrown, so a failed update never escapes the grid's event
        // handler.
        AceLogger.WriteException(ex);
      }
    }




    private void m_DataGridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e) {
      // Attach the doubleclick event handler to the editing control
      e.Control.MouseDoubleClick -= HandleEditingControlDoubleClick;
      e.Control.MouseDoubleClick += HandleEditingControlDoubleClick;

      //
      // Code for getting rid of the Infragistics pinkish color
      //
      e.CellStyle.BackColor = Color.White;
      e.CellStyle.ForeColor = Color.Black;
    }

    private void HandleEditingControlDoubleClick(object sender, MouseEventArgs e) {

      if (m_EditingCell == null || m_EditingCell.Item == null || m_EditingCell.Column == null) {
        return;
      }
      TextBox tb = sender as TextBox;
      if (tb == null) {
        return;
      }
      bool control = Control.ModifierKeys.HasFlag(Keys.Control);
      bool shift = Control.ModifierKeys.HasFlag(Keys.Shift);

      // Only one of Ctrl or Shift may be held. With both or neither, the text is left unchanged.
      if (!(control ^ shift)) {
        return;
      }
      // Price limit fields step by the item's price pips value and quantity fields by its amount
      // pips value. Other fields are ignored.
      switch (m_EditingCell.Column.Symbol) {
        case "selllimit":
        case "buylimit":
          ModifyEditableCellByPips(tb, control, shift, "trade_price_pips");
          return;
        case "sellquantity":
        case "buyquantity":
          ModifyEditableCellByPips(tb, control, shift, "trade_amount_pips");
          return;
      }
    }

    private void ModifyEditableCellByPips(TextBox tb, bool control, bool shift, string pipsField) {
      try {
        double priceOrLotPips = Convert.ToDouble(CoreClient.GetData(m_EditingCell.Item.FullSymbol, pipsField, null));
        double d = double.Parse(tb.Text);
        // Ctrl subtracts one pips step and Shift adds one. For example, text 1.2500 with a step of
        // 0.0001 becomes 1.2499 with Ctrl.
        if (control) { d -= priceOrLotPips; } else if (shift) { d += priceOrLotPips; }

        tb.Text = d.ToString();
      } catch (Exception ex) {
        // Text that does not parse as a number, or a failed pips lookup, is logged and leaves the
        // text unchanged.
        AceLogger.WriteException(ex, "Exception in modifying an editable cell value by pips");
      }
    }

    #endregion

    #region Overrides

    public override void OnClusterItemsChanged() {
    }

    protected override void OnControlActivate(bool firstTime) {
      base.OnControlActivate(firstTime);

      // The cluster is disabled on every activation. On the first one, grouping is set up and the
      // rows are built.
      Cluster.Enabled = false;
      if (firstTime) {
        SetClusterGrouping();
        RebuildRows();
      }
    }

    protected override void OnControlActivateDone() {
      base.OnControlActivateDone();
      // Tool strip items are refreshed once activation finishes and again whenever the context
      // changes.
      SetToolStripItems();
    }

    protected override void OnContextChanged(Context newContext) {
      base.OnContextChanged(newContext);
      SetToolStripItems();
    }

    protected override bool OnConnectToCore() {
      // Default columns are created before the base connection. When the base returns false, false
      // is returned and nothing else runs.
      CreateDefaultColumns();
      if (!base.OnConnectToCore()) {
        return false;
      }
      if (Cluster != null) {
        Cluster.Enabled = false;
      }
      // Both rebuild flags are set so columns and rows are rebuilt after the connection.
      m_NeedRebuildColumns = m_NeedRebuildRows = true;
      return true;
    }
    #endregion


    public override void OnPermissions() {
      base.OnPermissions();
      // A permission change only marks the columns for a rebuild.
      m_NeedRebuildColumns = true;
    }

  }
}
