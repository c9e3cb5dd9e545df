/*
 * Manages the grid's columns and its drag-and-drop. The cluster's field list (TabColumns) is the
 * source of truth, and RebuildColumns turns it into DataGridView columns. Pixel widths come from
 * two maps keyed by column index: absolute widths, and adjustments relative to a character-based
 * width. User resizing and reordering write back into the field list and both maps, and switching
 * tabs swaps the whole list and rebuilds. Drag start packs the selection, columns, context and a
 * hit-test into a DataObject. Cluster-id refreshes are deferred while a batch counter is above
 * zero and issued once when the outermost batch ends.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Solvelin.Ace;
using Solvelin.Ace.UI;
using System.Collections.Generic;
using Lanralin.CoreClient;
using Solvelin.Ace.Util;
using Lanralin.Core;
using Lanralin;
using System.Text.RegularExpressions;

namespace Solvelin.Ace.UI
{
  public partial class FastGrid : AceRTControlBase, IFieldObjPropertiesControl, IAutoSaveControl
  {
    protected override void DropFields(IDataObject data, bool replace, int columnIndex)
    {
      // After the base class has inserted the dropped fields, the control is flagged Dirty.
      base.DropFields(data, replace, columnIndex);
      Dirty = true;
    }

    protected override void DropCluster(string cluster)
    {
      // After the base class has applied the dropped cluster, the control is flagged Dirty.
      base.DropCluster(cluster);
      Dirty = true;
    }

    private void ReorderItems(DragEventArgs e)
    {
      IDataObject data = e.Data;
      // The source row comes from the hit-test that GetDragData stored in the drag data when the
      // drag began. The target row comes from the current mouse position.
      DataGridView.HitTestInfo hitTestInfo1 = data.GetData(typeof(DataGridView.HitTestInfo)) as DataGridView.HitTestInfo;
      if (hitTestInfo1 == null)
        return;
      int rowIndex1 = hitTestInfo1.RowIndex;
      Lanralin.Core.Item item = data.GetData(typeof(Lanralin.Core.Item)) as Lanralin.Core.Item;
      // When an ItemInfo is present it takes precedence over a plain Item as the dragged entry.
      ItemInfo itemInfo = data.GetData(typeof(Lanralin.Core.ItemInfo)) as ItemInfo;
      if (itemInfo != null)
        item = itemInfo;
      Point client1 = m_DataGridView.PointToClient(new Point(e.X, e.Y));
      DataGridView.HitTestInfo hitTestInfo2 = m_DataGridView.HitTest(client1.X, client1.Y);
      int rowIndex2 = hitTestInfo2.RowIndex;
      Item itemByRow1 = GetItemByRow(rowIndex2);
      // Dropping onto an empty row or a header row is ignored.
      if (itemByRow1 == null || itemByRow1 is ItemHeader)
        return;
      if (rowIndex1 < 0 || rowIndex2 < 0)
        return;
      if (rowIndex1 == rowIndex2)
        return;
      // Builds the new order by skipping the source row, headers, footers and "none" rows, and
      // inserting the dragged item just before the target row. Example: with rows 0..4, dragging
      // row 1 onto row 3 gives 0,2,item,3,4. Dragging row 3 onto row 1 gives 0,item,1,2,4.
      Lanralin.CoreClient.ItemList itemList = new Lanralin.CoreClient.ItemList();
      for (int index = 0; index < m_DataGridView.RowCount; ++index)
      {
        if (index != rowIndex1)
        {
          Item itemByRow3 = GetItemByRow(index);
          if (itemByRow3 != null && !(itemByRow3 is ItemHeader) && (!(itemByRow3 is ItemFooter) && !(itemByRow3.Symbol == "none")))
          {
            if (index == rowIndex2)
              itemList.Add(item);
            itemList.Add(itemByRow3);
          }
        }
      }
      Cluster.Reorder(itemList);
      OnClusterChanged();
      // The cluster id is refreshed, or deferred if a batch is open.
      RefreshClusterId();
    }

    private void BaseHandleDragDrop(object sender, DragEventArgs e)
    {
      // The batch groups every cluster-id refresh caused by the drop into a single refresh at
      // EndBatchMode.
      StartBatchMode();
      bool itemClusterEmpty = IsItemClusterEmpty();
      if (itemClusterEmpty)
      {
        Lanralin.CoreClient.ItemList itemList = e.Data.GetData(typeof(Lanralin.CoreClient.ItemList)) as Lanralin.CoreClient.ItemList;
        // A single dragged item whose symbol is "#", dropped into an empty cluster, switches the
        // context type to PortfolioOnly.
        if (itemList != null && itemList.Count == 1 && itemList[0] != null && itemList[0].Symbol == "#")
          m_ContextClusterType = ContextClusterType.PortfolioOnly;
      }
      base.HandleDragDrop(sender, e);
      // When the first items land in an empty grid that still shows only the default tab and
      // columns, tabs of default fields are added for the dropped item type.
      if (itemClusterEmpty && !IsItemClusterEmpty() && ContainsOnlyDefaultTabsAndFields())
        AddTabs(GetDefaultFields());
      EndBatchMode();
    }

    private bool ContainsOnlyDefaultTabsAndFields()
    {
      if (TabCount != 1)
        return false;
      // Only the column count is compared with the defaults, not which fields they are.
      return TabColumns.Count == m_DefaultColumns.Count;
    }

    private bool IsItemClusterEmpty()
    {
      return Cluster.Elements.Count == 0;
    }

    public override bool IsDragDropFieldKind(IDataObject data)
    {
      // Cluster drags are kept out of field-drop handling even if the base class would accept
      // their data.
      if (IsDragDropClusterKind(data))
        return false;
      return base.IsDragDropFieldKind(data);
    }

    protected override int GetColumnIndexFromPoint(int x, int y)
    {
      Point client = PointToClient(new Point(x, y));
      int columnIndex = m_DataGridView.HitTest(client.X, client.Y).ColumnIndex;
      // Any negative hit-test column, such as on a row header or outside the columns, is reported
      // as -1.
      if (columnIndex < 0)
        return -1;
      return columnIndex;
    }

    private FieldChainList GetDefaultFields()
    {
      // Equity with an empty view type is the fallback when no cluster item has item info.
      ItemType type = ItemType.Equity;
      string viewType = "";
      foreach (ClusterElement allItem in Cluster.GetAllItems())
      {
        if (allItem.Kind == ClusterElementKind.Item)
        {
          ItemInfo itemInfo = CoreClient.GetItemInfo(allItem.Symbol, "");
          if (itemInfo != null)
          {
            type = itemInfo.ItemType;
            viewType = itemInfo.ViewType;
            // Only the first item with known info decides the default fields.
            break;
          }
        }
      }
      return AceBase.GetDefaultFields(type, viewType);
    }

    protected virtual void GetDragData(Point pt, out List<object> data)
    {
      data = new List<object>();
      if (SelectedItem != null)
      {
        // Client items are converted to a core Item built from the symbol without context.
        if (SelectedItem is Lanralin.CoreClient.ClientItem)
          data.Add(new Lanralin.Core.Item(SelectedItem.NoContextSymbol));
        else
          data.Add(SelectedItem);
      }
      if (SelectedColumn != null)
        data.Add(SelectedColumn);
      if (Context != null)
        data.Add(Context);

      // The hit-test is always added, even when no row was hit. ReorderItems reads the source row
      // from it on drop.
      DataGridView.HitTestInfo hitTestInfo = m_DataGridView.HitTest(pt.X, pt.Y);
      data.Add(hitTestInfo);
      if (hitTestInfo.RowIndex < 0)
        return;
      Item itemByRow = GetItemByRow(hitTestInfo.RowIndex);
      // On a row header the row's item and a clone of the current columns are both added, so a
      // drop target gets the whole row.
      if (hitTestInfo.Type == DataGridViewHitTestType.RowHeader)
      {
        if (!data.Contains(itemByRow))
          data.Add(itemByRow);
        FieldInfoList fieldInfoList = TabColumns.Clone() as FieldInfoList;
        data.Add(fieldInfoList);
      }
    }

    protected void HandleBeforeStartDrag(object sender, DragSourceHelperEventArgs e)
    {
      if (!IsInClientArea(e.Location))
      {
        // Drags starting outside the client area are cancelled.
        e.Cancel = true;
      }
      else
      {
        if (IsAllGridDragLocation(e.Location))
        {
          DataObject local_1 = new DataObject();
          // Dragging from the all-grid spot carries the whole cluster as a string under the
          // "Cluster" format, plus the grid itself.
          local_1.SetData("Cluster", Cluster.ToString());
          local_1.SetData(this);
          e.Data = local_1;
          e.DragSource = this;
        }
        else
        {
          List<object> data;
          GetDragData(e.Location, out data);
          if (data.Count == 0)
          {
            e.Cancel = true;
          }
          else
          {
            // The collected objects are split into three groups: a footer (the last one seen is
            // kept), items gathered into one ItemList, and everything else stored under its own
            // runtime type.
            Lanralin.Core.ItemFooter allFooter1 = null;
            Lanralin.CoreClient.ItemList allItems = new Lanralin.CoreClient.ItemList();
            List<object> local_5 = new List<object>();
            foreach (object o in data)
            {
              Lanralin.Core.Item item = o as Lanralin.Core.Item;
              if (item != null)
              {
                if (item is Lanralin.Core.ItemFooter)
                {
                  allFooter1 = o as Lanralin.Core.ItemFooter;
                  continue;
                }
                else
                {
                  allItems.Add(item);
                  continue;
                }
              }
              else
              {
                local_5.Add(o);
                Lanralin.Core.FieldInfo field = o as Lanralin.Core.FieldInfo;
                // Each FieldInfo is also stored as a Field built from its full symbol, so targets
                // expecting either type can read it.
                if (field != null)
                  local_5.Add(new Lanralin.Core.Field(field.FullSymbol));
              }
            }
            DataObject dragData = new DataObject();
            if (allFooter1 != null)
              dragData.SetData(typeof(Lanralin.Core.ItemFooter), allFooter1);
            if (allItems.Count > 0)
              dragData = CommonDragArgs.MakeData(allItems, null);
            foreach (object obj in local_5)
              dragData.SetData(obj.GetType(), obj);
            dragData.SetData(this);
            e.Data = dragData;
            e.DragSource = this;
          }
        }
      }
    }

    private void InternalSetTabColumns(FieldInfoList columns)
    {
      XMziBar aceBar = AceBase.Application.AceBar;
      // If the application bar's thread differs from the caller's, the call is re-run on that
      // thread through a blocking Invoke.
      if (aceBar != null && aceBar.InvokeRequired)
      {
        aceBar.Invoke(new Action(() => InternalSetTabColumns(columns)));
      }
      else
      {
        // Both width maps are keyed by column position. They are cleared because the positions no
        // longer match the new columns.
        m_ColumnWidths.Clear();
        m_ColumnWidthAdjust.Clear();
        Cluster.SetColumns(columns);
        OnTabColumnsChanged();
      }
    }

    [DisplayName("עמודות נוכחיות")]
    [Solvelin.Ace.AceObject]
    public FieldInfoList TabColumns
    {
      get
      {
        return Cluster.Columns;
      }
      set
      {
        if (TabColumns == value)
          return;
        // A null value is ignored, so columns cannot be cleared through this property.
        if (value == null)
          return;
        InternalSetTabColumns(value);
      }
    }

    [TabData]
    public string TabColumnsAsString
    {
      get
      {
        return Lanralin.Core.Cluster.FieldInfoListTostring(Cluster.Columns, CoreClient);
      }
      set
      {
        // Columns are cleared before parsing. A null result or a parse exception therefore leaves
        // the cluster with no columns.
        Cluster.Columns.Clear();
        try
        {
          Lanralin.Core.FieldInfoList fildInfoList = Lanralin.Core.Cluster.ParseFieldInfoList(value, CoreClient, "");
          if (fildInfoList == null)
            return;
          Cluster.Columns.AddRange(fildInfoList);
        }
        catch (Exception )
        {
        }
      }
    }

    [TabData]
    public string ColumnWidths
    {
      get
      {
        // The format is comma-separated "index:width" pairs in dictionary order. For example,
        // {0:80, 2:120} becomes "0:80,2:120".
        return ColumnWidthsToString(m_ColumnWidths);
      }
      set
      {
        string colsWidths = ColumnWidths;
        if (value == colsWidths)
          return;
        // The map is replaced only when the text differs from the current one.
        m_ColumnWidths = this.ColumnWidthsFromString(value);
      }
    }

    [TabData]
    public string ColumnWidthAdjust
    {
      get
      {
        return ColumnWidthsToString(m_ColumnWidthAdjust);
      }
      set
      {
        string colsWidths = ColumnWidthAdjust;
        if (value == colsWidths)
          return;
        // Adjustment values may be negative, because they are the pixel difference from the
        // character-based width.
        m_ColumnWidthAdjust = this.ColumnWidthsFromString(value);
      }
    }

    private string ColumnWidthsToString(Dictionary<int, int> columnWidths)
    {
      string result = "";
      // A null map gives an empty string.
      if (columnWidths == null)
        return result;
      foreach (int key in columnWidths.Keys)
      {
        if (result != "")
          result += ",";
        result += String.Format("{0}:{1}", key, columnWidths[key]);
      }
      return result;
    }

    private Dictionary<int, int> ColumnWidthsFromString(string s)
    {
      Dictionary<int, int> result = new Dictionary<int, int>();

      // A null string gives an empty map.
      if (s == null)
        return result;
      string[] widths = s.Split(',');
      foreach (string w in widths)
      {
        // An entry must match "index:width", where width may carry a minus sign. Entries that
        // don't match are logged and skipped, and the rest still load.
        if (w != (Lanralin.rx)@"^\s*(\d+):(-?\d+)\s*$")
        {
          AceLogger.WriteError("FastGrid: Bad column widths string: {0}", s);
          continue;
        }
        int columnIndex = int.Parse(Lanralin.rx.D1);
        int w1 = int.Parse(Lanralin.rx.D2);
        // If an index appears twice, the later entry wins.
        result[columnIndex] = w1;
      }
      return result;
    }

    protected void HandleTabColumnChanged(object sender, EventArgs e)
    {
      OnTabColumnsChanged();
    }

    public void SetTabColumns(FieldInfoList columns)
    {
      TabColumns = columns;
    }

    private void CreateDefaultColumns()
    {
      m_DefaultColumns = new FieldInfoList();
      // Every tab created through AddTab starts with these two fields ahead of its own fields.
      m_DefaultColumns.Add(CoreClient.GetFieldInfo("updatetime", ""));
      m_DefaultColumns.Add(CoreClient.GetFieldInfo("name", ""));
    }

    public void AddTabs(FieldChainList groupList)
    {
      // Nothing happens when the grid is locked or there are no groups.
      if (Locked || groupList == null || groupList.Count == 0)
        return;
      StartBatchMode();
      if (TabsData.Count > 0)
      {
        Lanralin.Core.FieldInfoList fieldInfoList = null;
        // Reads the first tab's columns from either the list property or its string form. The list
        // property stops the search, while the string form is parsed and may be overridden by a
        // later property.
        foreach (NamedProperty property in TabsData[0].Properties)
        {
          if (property.Name == "TabColumns")
          {
            fieldInfoList = property.Value as FieldInfoList;
            break;
          }
          if (property.Name == "TabColumnsAsString")
          {
            try
            {
              Lanralin.Core.FieldInfoList fildInfoList = Lanralin.Core.Cluster.ParseFieldInfoList(property.Value as string, CoreClient, "");
              if (fildInfoList != null)
                fieldInfoList = fildInfoList;
            }
            catch (Exception )
            {
            }
          }
        }
        // A first tab with exactly the default column count is treated as the placeholder tab and
        // removed before the new tabs are added.
        if (fieldInfoList != null && fieldInfoList.Count == m_DefaultColumns.Count)
          this.RemoveTab(0);
      }
      foreach (FieldChain group in (List<Lanralin.Core.FieldChain>) groupList)
      {
        Lanralin.Core.FieldInfoList olist = new Lanralin.Core.FieldInfoList();
        olist.AddRange(group.Content);
        // Tabs are added unselected, so the cluster columns change only through ApplyProperties
        // below.
        AddTab(false, olist, group.Name);
      }
      if (TabsData.Count > 0)
      {
        base.ApplyProperties(TabsData.SelectedTabData.Properties);
        if (Parent != null)
        {
          UltraTabSelectionControl tabSelectionControl = Parent.Controls[0] as UltraTabSelectionControl;
          if (tabSelectionControl != null)
            tabSelectionControl.SelectedIndex = TabsData.Count - groupList.Count;
        }
      }
      EndBatchMode();
    }

    public override void AddTab(bool select, object olist, string tabCaption)
    {
      if (Locked)
        return;
      Lanralin.Core.FieldInfoList olist1 = olist as Lanralin.Core.FieldInfoList;
      base.AddTab(select, olist1, tabCaption);
      // The new tab's columns are the default columns followed by the given ones. For example,
      // updatetime and name followed by two group fields gives four columns.
      Lanralin.Core.FieldInfoList fieldInfoList = m_DefaultColumns.Clone() as Lanralin.Core.FieldInfoList;
      if (olist1 != null)
        fieldInfoList.AddRange(olist1);
      // Both property forms on the newest tab are written from separate clones, so the stored tab
      // data never shares a list with the cluster.
      foreach (NamedProperty property in TabsData[TabsData.Count - 1].Properties)
      {
        if (property.Name == "TabColumns")
        {
          property.Value = fieldInfoList.Clone() as Lanralin.Core.FieldInfoList;
        }
        else
        {
          if (property.Name == "TabColumnsAsString")
            property.Value = Lanralin.Core.Cluster.FieldInfoListTostring(fieldInfoList.Clone() as Lanralin.Core.FieldInfoList, CoreClient);
        }
      }
      if (!select)
        return;
      // Only a selected tab applies its columns to the cluster at once.
      Cluster.SetColumns(fieldInfoList);
      OnTabColumnsChanged();
    }

    protected override string GetDefaultTabCaption()
    {
      return Locale.GetString("מסחר");
    }

    protected override void OnInsertFields(int index, Lanralin.Core.FieldInfoList fieldInfoList)
    {
      base.OnInsertFields(index, fieldInfoList);
      if (index != -1)
      {
        // Width entries past the insertion point are shifted right by the inserted count. The loop
        // runs from the end so that no source entry is overwritten before it is read. Example:
        // inserting 2 fields at index 1 into 4 columns (now 6) moves old entries 3,2,1 to 5,4,3.
        for (int column = TabColumns.Count - 1; column > index && column >= fieldInfoList.Count; --column)
        {
          int num;
          if (m_ColumnWidths.TryGetValue(column - fieldInfoList.Count, out num))
            m_ColumnWidths[column] = num;
          if (m_ColumnWidthAdjust.TryGetValue(column - fieldInfoList.Count, out num))
            m_ColumnWidthAdjust[column] = num;
        }
        // Entries at the inserted positions are removed, so RebuildColumns computes fresh widths
        // for the new fields.
        for (int offset = 0; offset < fieldInfoList.Count; ++offset)
        {
          int key = index + offset;
          if (m_ColumnWidths.ContainsKey(key))
            m_ColumnWidths.Remove(key);
          if (m_ColumnWidthAdjust.ContainsKey(key))
            m_ColumnWidthAdjust.Remove(key);
        }
      }
      OnPropertyChanged();
      OnTabColumnsChanged();
    }

    protected override void OnReplaceFields(Lanralin.Core.FieldInfoList fieldInfoList)
    {
      base.OnReplaceFields(fieldInfoList);
      // After a replacement, positions no longer match the old fields, so all width entries are
      // dropped.
      m_ColumnWidths.Clear();
      m_ColumnWidthAdjust.Clear();
      OnPropertyChanged();
      OnTabColumnsChanged();
    }

    private void TabsData_SelectedIndexChanged(object sender, EventArgs e)
    {
      RefreshClusterId();
      // After rebuilding, the view scrolls to the first unfrozen visible column, so a newly
      // selected tab starts at its leftmost scrollable column.
      RebuildColumns();
      int firstDisplayedScrollingColumnIndex = -1;
      foreach (DataGridViewColumn column in (BaseCollection) m_DataGridView.Columns)
      {
        if (!column.Frozen && column.Visible && firstDisplayedScrollingColumnIndex == -1)
          firstDisplayedScrollingColumnIndex = column.Index;
      }
      if (firstDisplayedScrollingColumnIndex != -1)
        m_DataGridView.FirstDisplayedScrollingColumnIndex = firstDisplayedScrollingColumnIndex;
      MakeVisibleColumnIndexes();
    }

    internal void ForceRebuildColumns()
    {
      // This only sets the flag. The rebuild itself happens in RebuildColumns, which clears the
      // flag.
      m_NeedRebuildColumns = true;
    }

    private void RebuildColumns()
    {
      if (m_DataGridView == null)
        return;
      // The pending reorder map is reset, and DisplayIndex events fired during the rebuild are
      // ignored.
      _columnIndeces = null;
      m_IgnoreColumnsReordering = true;
      int displayedScrollingColumnIndex = m_DataGridView.FirstDisplayedScrollingColumnIndex;
      Lanralin.Core.FieldInfo selectedColumn = SelectedColumn;
      List<Lanralin.Core.FieldInfo> fieldInfoList;
      using (TimedLock.Lock(this))
      {
        fieldInfoList = new List<Lanralin.Core.FieldInfo>(TabColumns);
        // A placeholder column is added before the old columns are removed, so the grid never
        // drops to zero columns. The placeholder then stays at index 0, and the final RemoveAt
        // drops the last new column instead. The result is one column per field.
        m_DataGridView.Columns.Add(new DataGridViewTextBoxColumn());
        while (m_DataGridView.Columns.Count > 1)
          m_DataGridView.Columns.RemoveAt(m_DataGridView.Columns.Count - 2);
        int missingColumns = fieldInfoList.Count - (m_DataGridView.Columns.Count - 1);
        if (missingColumns > 0)
        {
          DataGridViewTextBoxColumn[] gridViewTextBoxColumnArray = new DataGridViewTextBoxColumn[missingColumns];
          for (int index = 0; index < missingColumns; ++index)
          {
            DataGridViewTextBoxColumn textBoxColumn = new DataGridViewTextBoxColumn();
            textBoxColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
            gridViewTextBoxColumnArray[index] = textBoxColumn;
          }

          m_DataGridView.Columns.AddRange(gridViewTextBoxColumnArray);
        }
        m_DataGridView.Columns.RemoveAt(m_DataGridView.Columns.Count - 1);
      }
      m_DataGridView.SuspendLayout();
      int columnIndex = 0;
      foreach (Lanralin.Core.FieldInfo fieldInfo in fieldInfoList)
      {
        DataGridViewTextBoxColumn textBoxColumn = m_DataGridView.Columns[columnIndex++] as DataGridViewTextBoxColumn;
        if (textBoxColumn != null)
        {
          textBoxColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
          textBoxColumn.Name = fieldInfo.Symbol;
          int num = textBoxColumn.Width;
          // The base width is the field's character width converted to pixels, or the column's
          // current width when the field gives none.
          if (fieldInfo.Width != 0)
            num = GetColumnWidthInPixels(fieldInfo.Width);
          int dpixels = 0;
          // With no stored adjustment, it is derived from a stored absolute width, or set to zero.
          // Example: with a 10-char field at 7 px per char (70 px) and a stored width of 85, the
          // adjustment is 15. If the font later gives 8 px per char, the width becomes 80 + 15 =
          // 95.
          if (!m_ColumnWidthAdjust.TryGetValue(textBoxColumn.Index, out dpixels))
          {
            int width;
            if (m_ColumnWidths.TryGetValue(textBoxColumn.Index, out width))
              dpixels = width - num;
            else
              m_ColumnWidths[textBoxColumn.Index] = num;
            m_ColumnWidthAdjust[textBoxColumn.Index] = dpixels;
          }
          int width1 = num + dpixels;
          if (width1 != 0 && width1 != textBoxColumn.Width)
          {
            // The flag keeps this programmatic resize from being recorded as a user resize by the
            // width-changed handlers.
            m_IgnoreColumnSizing = true;
            textBoxColumn.Width = width1;
            m_IgnoreColumnSizing = false;
          }
          textBoxColumn.MinimumWidth = m_MinimumColumnWidth;
          string headerText = "";
          if (fieldInfo.Header != null)
          {
            // A '|' in a header becomes a line break. Context placeholders are filled from the
            // grid context merged with the field's context.
            headerText = Regex.Replace(fieldInfo.Header, "\\|", "\n");
            Lanralin.Core.Context mergedContexts = Lanralin.Core.Context.MergeContexts(Context, fieldInfo.Context);
            headerText = AceBase.ReplaceColumnHeaderContext(headerText, mergedContexts);
          }
          if (headerText == "" && fieldInfo.Name != null)
            headerText = Regex.Replace(fieldInfo.Name, "\\|", "\n");
          textBoxColumn.HeaderCell.ToolTipText = headerText;
          textBoxColumn.HeaderText = headerText;
          textBoxColumn.ReadOnly = !IsEditableField(fieldInfo);
          // The first m_FrozenColumnsCount columns stay frozen while scrolling.
          textBoxColumn.Frozen = textBoxColumn.Index < m_FrozenColumnsCount;
        }
      }
      m_DataGridView.ResumeLayout();
      if (displayedScrollingColumnIndex >= 0 && displayedScrollingColumnIndex < m_DataGridView.ColumnCount)
      {
        // The previous scroll position is kept unless a pending column to show lies outside the
        // displayed range, in which case the view scrolls to that column. The pending request is
        // consumed either way.
        int lastDisplayedIndex = displayedScrollingColumnIndex + m_DataGridView.DisplayedColumnCount(false);
        if (this.m_ColumnIndexToMakeVisible >= 0 && (this.m_ColumnIndexToMakeVisible < displayedScrollingColumnIndex || this.m_ColumnIndexToMakeVisible > lastDisplayedIndex))
          displayedScrollingColumnIndex = this.m_ColumnIndexToMakeVisible;
        this.m_ColumnIndexToMakeVisible = -1;
        m_DataGridView.FirstDisplayedScrollingColumnIndex = displayedScrollingColumnIndex;
      }
      if (selectedColumn != null)
        SelectedColumn = selectedColumn;
      m_IgnoreColumnsReordering = false;
      MakeVisibleColumnIndexes();
      SetColumnHeadersHeight();
      m_NeedRebuildColumns = false;
      // Reordering is re-enabled here after columnsReordered turned it off until the rebuild.
      m_DataGridView.AllowUserToOrderColumns = true;
    }

    private bool IsEditableField(Lanralin.Core.FieldInfo field)
    {
      if (field == null)
        return false;
      return field.IsEditable;
    }

    private void SetColumnHeadersHeight()
    {
      // The header height is at least 20 px, or the tallest header text plus 6 px. For example, a
      // two-line header measuring 30 px gives 36.
      int height = 20;
      DrawStyle drawStyle = base.ControlToStyle.GetDrawStyle("ColumnHeader", "");
      for (int index = 0; index < m_DataGridView.ColumnCount; ++index)
      {
        Size textSize = TextRenderer.MeasureText(m_DataGridView.Columns[index].HeaderText, drawStyle.Font);
        int textHeight = textSize.Height + 6;
        if (textHeight > height)
          height = textHeight;
      }
      m_DataGridView.ColumnHeadersVisible = m_DisplayColumnHeaders;
      m_DataGridView.ColumnHeadersHeight = height;
    }

    private Size GetAvgCharSize(string s)
    {
      // An empty string is measured as "0" so the size is never empty.
      if (string.IsNullOrEmpty(s))
        s = "0";
      DrawStyle drawStyle = base.ControlToStyle.GetDrawStyle();
      return TextRenderer.MeasureText(s, drawStyle.Font);
    }

    private int GetAvgCharWidth()
    {
      // Measures ten zeros and divides by ten, rounding. For example, 72 px gives 7.2, which
      // rounds to 7 px per char.
      return Convert.ToInt32(Math.Round((double) GetAvgCharSize("0000000000").Width / "0000000000".Length));
    }

    internal int GetColumnWidthInPixels(int chars)
    {
      return GetAvgCharWidth() * chars;
    }

    internal int GetColumnWidthInChars(int pixels)
    {
      int avgCharWidth = GetAvgCharWidth();
      // A zero character width returns 0 instead of dividing by zero.
      if (avgCharWidth == 0)
        return 0;
      // Rounds up. For example, 75 px at 7 px per char is 10.7, which becomes 11 chars.
      return Convert.ToInt32(Math.Ceiling(pixels / (double) avgCharWidth));
    }

    protected void OnColumnWidthChanged(int columnIndex, int width)
    {
      if (m_IgnoreColumnSizing)
        return;
      // Stores the difference between the actual width and the rounded character width. Example:
      // 75 px at 7 px per char is 11 chars or 77 px, so the adjustment is -2. A rebuild later
      // gives back 77 - 2 = 75.
      int pixels = GetColumnWidthInPixels(GetColumnWidthInChars(width));
      m_ColumnWidthAdjust[columnIndex] = width - pixels;
      // The absolute entry is removed so the new adjustment alone describes this column.
      if (m_ColumnWidths.ContainsKey(columnIndex))
        m_ColumnWidths.Remove(columnIndex);
      OnPropertyChanged();
      RefreshClusterId();
      MakeVisibleColumnIndexes();
    }

    public void SetColumnWidth(int columnIndex, int width)
    {
      m_DataGridView.Columns[columnIndex].Width = width;
      OnColumnWidthChanged(columnIndex, width);
    }

    private void DataGridView_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
    {
      if (m_IgnoreColumnSizing)
        return;
      int index = e.Column.Index;
      if (index >= 0 && index < TabColumns.Count)
        TabColumns[index].Width = GetColumnWidthInChars(e.Column.Width);
      OnColumnWidthChanged(index, e.Column.Width);
    }

    private void StartBatchMode()
    {
      // This is a nesting counter, so batches may be started inside other batches.
      ++m_BatchModeStack;
    }

    private void EndBatchMode()
    {
      --m_BatchModeStack;
      // Only the outermost EndBatchMode issues the pending refresh.
      if (m_BatchModeStack != 0 || !m_NeedRefreshCluster)
        return;
      Cluster.GetNewClusterId(true);
    }

    private void RefreshClusterId()
    {
      // Inside a batch the refresh is only marked as needed, and EndBatchMode performs it.
      if (m_BatchModeStack > 0)
        m_NeedRefreshCluster = true;
      else
        Cluster.GetNewClusterId(true);
    }

    private void HandleColumnDisplayIndexChanged(object sender, DataGridViewColumnEventArgs e)
    {
      if (m_IgnoreColumnsReordering)
        return;
      int count = m_DataGridView.Columns.Count;
      // Maps display position to column index, starting from the identity order. It persists
      // across events until a reorder is committed or columns are rebuilt.
      if (_columnIndeces == null)
      {
        _columnIndeces = new int[count];
        for (int index = 0; index < count; ++index)
          _columnIndeces[index] = index;
      }
      _columnIndeces[e.Column.DisplayIndex] = e.Column.Index;
      // The grid moves columns one event at a time. The map is committed only once it is a
      // permutation again. Example: dragging column 2 to the front of 3 gives [2,1,2] (duplicate),
      // then [2,0,2] (duplicate), then [2,0,1], which is committed.
      bool flag = true;
      bool[] flagArray = new bool[count];
      for (int index = 0; index < count; ++index)
      {
        int indece = _columnIndeces[index];
        if (flagArray[indece])
        {
          flag = false;
          break;
        }
        flagArray[indece] = true;
      }
      if (!flag)
        return;
      columnsReordered();
    }

    private void columnsReordered()
    {
      if (m_DataGridView.Columns.Count != TabColumns.Count)
        throw new AceException("columns!= grid columns");

      this._columnIndeces = null;
      Lanralin.Core.FieldInfoList fieldInfoList = new Lanralin.Core.FieldInfoList();
      for (int index = 0; index < TabColumns.Count; ++index)
        fieldInfoList.Add(null);
      Dictionary<int, int> columnWidths = new Dictionary<int, int>();
      Dictionary<int, int> columnWidthAdjust = new Dictionary<int, int>();
      // Both the fields and the width entries are rebuilt keyed by display position, so the new
      // list order matches what the user sees.
      foreach (DataGridViewColumn column in (BaseCollection)m_DataGridView.Columns)
      {
        fieldInfoList[column.DisplayIndex] = TabColumns[column.Index];
        int num;
        if (m_ColumnWidths.TryGetValue(column.Index, out num))
          columnWidths[column.DisplayIndex] = num;
        if (m_ColumnWidthAdjust.TryGetValue(column.Index, out num))
          columnWidthAdjust[column.DisplayIndex] = num;
      }
      m_HandleTabColumnsChanged = false;
      // The setter clears both width maps through InternalSetTabColumns, so the remapped maps must
      // be assigned after it.
      TabColumns = fieldInfoList;
      m_ColumnWidths = columnWidths;
      m_ColumnWidthAdjust = columnWidthAdjust;
      m_HandleTabColumnsChanged = true;
      OnPropertyChanged();
      // Grid columns still have their old indexes. Reordering is blocked and a rebuild is flagged
      // to realign them with the new field order.
      m_DataGridView.AllowUserToOrderColumns = false;
      m_NeedRebuildColumns = true;
    }

    public override void MenuClick(string component, string cmd, string parm)
    {
      if (component == "DropMenu")
        DropMenuClick(cmd, parm);
      else
        DefaultMenuClick(component, cmd, parm);
      // The base class also handles every menu command, after the grid's own handler.
      base.MenuClick(component, cmd, parm);
    }
  }
}
