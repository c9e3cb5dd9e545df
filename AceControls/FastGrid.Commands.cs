/*
 * Runs the grid's menu commands. DefaultMenuClick takes a command name and a string parameter,
 * parses the parameter (usually a column index) and passes it to a method that edits rows or
 * columns, opens a dialog or toolbar drop-down, or exports. Edits work on Cluster and TabColumns,
 * then call OnClusterChanged or OnTabColumnsChanged, often RefreshClusterId, and mostly set Dirty.
 * GetAggregateFunctions builds menu entries whose command text, SetAggFunc(index,func[,field]),
 * SetAggFunc later splits apart. Export puts the cluster into a drag-and-drop data object for
 * AceBase, and GetCurrentCommands adds four export entries to the toolbar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI {
    public partial class FastGrid : AceRTControlBase, IFieldObjPropertiesControl, IAutoSaveControl
    {
        #region commands
        /// <summary>
        /// Dispatches a menu command by name. For column commands, parm must parse as an integer
        /// index, or the method returns and nothing happens. Names not listed here are ignored.
        /// </summary>
        void DefaultMenuClick(string component, string cmd, string parm)
        {
            switch (cmd)
            {
                case "AddHeaderItem":
                    AddHeaderItem();
                    break;
                case "RenameHeader":
                    RenameHeader(parm);
                    break;
                case "DeleteSelectedItem":
                    DeleteSelectedItem(true);
                    break;
                case "DeleteColumn":
                    int columnIndexToDelete;
                    if (!int.TryParse(parm, out columnIndexToDelete)) return;
                    DeleteColumn(columnIndexToDelete);
                    break;
                case "RenameColumnCaption":
                    int renameIndex;
                    if (!int.TryParse(parm, out renameIndex)) return;
                    RenameColumnCaption(renameIndex);
                    break;
                case "CopyColumn":
                    int copyIndex;
                    if (!int.TryParse(parm, out copyIndex)) return;
                    CopyColumn(copyIndex);
                    break;
                case "PasteColumn":
                    int pasteIndex;
                    if (!int.TryParse(parm, out pasteIndex)) return;
                    PasteColumn(pasteIndex);
                    break;
                case "ColumnStyleEditor":
                    {
                        int i;
                        if (!int.TryParse(parm, out i)) return;
                        ColumnStyleEditor(i);
                        break;
                    }
                case "ColumnProperties":
                    {
                        int i;
                        if (!int.TryParse(parm, out i)) return;
                        ColumnProperties(i);
                        break;
                    }
                case "FilterColumn":
                    {
                        int i;
                        if (!int.TryParse(parm, out i)) return;
                        FilterColumn(i);
                        break;
                    }
                case "FormatColumn":
                    {
                        int i;
                        if (!int.TryParse(parm, out i)) return;
                        FormatColumn(i);
                        break;
                    }
                case "CopyColumnToClipboard":
                    {
                        int i;
                        if (!int.TryParse(parm, out i)) return;
                        // Checks the bounds here because this case reads TabColumns directly
                        // instead of calling a method that does its own range check.
                        if (i < 0 || i >= TabColumns.Count) return;
                        Clipboard.SetText(TabColumns[i].FullSymbol, System.Windows.Forms.TextDataFormat.Text);
                        break;
                    }
                case "ClearFilter":
                    ClearFilter();
                    break;
                case "SortColumn":
                    SortColumn(parm);
                    break;
                case "SetAggFunc":
                    SetAggFunc(parm);
                    break;
                case "TransmitOrder":
                    TransmitOrder();
                    break;
                case "AddItem":
                    OpenItemChooser(null);
                    break;
                case "AddField":
                    OpenFieldChooser(SelectedColumn != null ? SelectedColumn.Symbol : null, false);
                    break;
                case "ExportToExcel":
                    bool external = true;
                    string tmp = null;
                    string trimmedParm = parm;
                    // When parm matches the comma pattern, Lanralin.rx.Pre becomes the mode text
                    // and Lanralin.rx.Post the external flag. Otherwise the whole parm is the mode
                    // and tmp stays null.
                    if (!string.IsNullOrEmpty(parm) && trimmedParm == (Lanralin.rx)",")
                    {
                        trimmedParm = Lanralin.rx.Pre;
                        tmp = Lanralin.rx.Post;
                    }
                    // bool.TryParse sets external to false when it fails, so an empty or
                    // unreadable flag is set back to true. Only a flag that parses keeps its
                    // value.
                    if (string.IsNullOrEmpty(tmp) || !bool.TryParse(tmp, out external)) external = true;
                    // Any mode text other than exactly "Snapshot", including empty text, exports
                    // in HotFull mode.
                    ExportMode exportMode = (trimmedParm == "Snapshot") ? ExportMode.Snapshot : ExportMode.HotFull;
                    ExportToExcel(exportMode, external);
                    break;
                case "PrivProperties":
                    {
                        PropertyControlDialog d = new PropertyControlDialog(this, "gridprops");
                        d.ShowDialog();
                        break;
                    }
                case "SetMarkItem":
                {
                    int index;
                    if (!int.TryParse(parm, out index)) return;
                    // After marking the item, the previous selection is cleared and the selection
                    // type is reset, so nothing stays highlighted after the command.
                    SetMarkItem(SelectedItem, index);
                    ClearPrevSelection(null, -1);
                    m_SelectType = SelectedType.None;
                    break;
                }
                case "ClearMarkItem":
                    ClearMarkItem(SelectedItem);
                    ClearPrevSelection(null, -1);
                    m_SelectType = SelectedType.None;
                    break;
                case "SetMarkColumn":
                {
                    int index;
                    if (!int.TryParse(parm, out index)) return;
                    SetMarkColumn(SelectedColumn, index);
                    // The column is invalidated so that its new mark is repainted at once.
                    m_DataGridView.InvalidateColumn(SelectedColumnIndex);
                    break;
                }
                case "ClearMarkColumn":
                    ClearMarkColumn(SelectedColumn);
                    m_DataGridView.InvalidateColumn(SelectedColumnIndex);
                    break;
                case "OpenColumnFloatingTemplate":
                    // Builds a template path from parm and the selected column's symbol, followed
                    // by the current item after a comma. With parm "X" and column symbol "S" this
                    // gives Fields\X\S.template plus the item symbol. With no selected column the
                    // symbol part is empty.
                    MenuClick(component, "OpenFloatingTemplate", string.Format("Fields\\{0}\\{1}.template,{2}", parm, SelectedColumnSymbol, CurrentItemSymbol));
                    break;
            }
        }

        void DropMenuClick(string cmd, string parm)
        {
            switch (cmd)
            {
                case "AddItems":
                    {
                        break;
                    }
            }
        }
        #endregion

        /// <summary>
        /// Appends a new header to the end of the cluster with a fixed default caption. It clears
        /// any pending row to scroll to before the cluster-changed handler rebuilds the view.
        /// </summary>
        protected void AddHeaderItem()
        {
            Lanralin.Core.ItemHeader header = new Lanralin.Core.ItemHeader("כותרת חדשה", "user", 1);
            Cluster.Add(header);
            m_RowToMakeVisible = -1;
            OnClusterChanged();
            this.Dirty = true;
        }

        /// <summary>
        /// Returns false for an empty cluster, otherwise whether the last element is a header.
        /// </summary>
        bool IsLastRowHeader()
        {
            if (Cluster.Elements.Count == 0) return false;
            return Cluster.Elements[Cluster.Elements.Count - 1].Kind == Lanralin.Core.ClusterElementKind.Header;
        }

        /// <summary>
        /// parm must look like "user.N". N is a 1-based position counted over header and item
        /// elements together; other element kinds are not counted. Example: for [Header, Item,
        /// Item, Header], "user.4" renames the second header.
        /// </summary>
        protected void RenameHeader(string parm)
        {
            int row = 0;
            const string strMainRegex = @"^user\.(\d+)$";
            // A parm that does not match the pattern does nothing. On a match, capture group 1
            // gives the row number.
            if (parm != (Lanralin.rx)strMainRegex) return;
            else row = int.Parse(Lanralin.rx.D1);
            int i = 1;
            foreach (Lanralin.Core.ClusterElement e in Cluster.Elements)
            {
                if (e.Kind == Lanralin.Core.ClusterElementKind.Header)
                {
                    Lanralin.Core.ItemHeader h = new Lanralin.Core.ItemHeader(e.Symbol);
                    // The post-increment compares the old value of i, so i moves on for every
                    // header whether or not it matches. Because of &&, the dialog opens only for
                    // the matching header. If the user cancels, the loop finishes without a
                    // change, since i has already passed row.
                    if (i++ == row && RenameHeader(h))
                    {
                        e.Symbol = Lanralin.Core.Cluster.GetHeaderSymbol(h);
                        OnClusterChanged();
                        RefreshClusterId();
                        m_NeedRebuildRows = true;
                        this.Dirty = true;
                        return;
                    }
                }
                // Items also move the counter forward, so headers and items share one position
                // sequence.
                if (e.Kind == Lanralin.Core.ClusterElementKind.Item) i++;
            }
        }

        /// <summary>
        /// Asks the user for a new caption, starting with the current one. Returns true only when
        /// the user confirms with OK and the text differs; only then is h changed. The caller then
        /// writes the new symbol back into the cluster.
        /// </summary>
        private bool RenameHeader(Lanralin.Core.ItemHeader h)
        {
            string caption = h.Caption;
            InputForm d = new InputForm();
            d.Header = "שנה כותרת לענף";
            d.Text = caption;
            d.Location = Cursor.Position;
            if (d.ShowDialog(this) != DialogResult.OK) return false;
            caption = d.Text;
            if (caption == h.Caption) return false;
            h.Caption = caption;
            return true;
        }

        /// <summary>
        /// Deletes the selected item or header, asking first when prompt is true. The Refresh call
        /// runs before SelectedItem is read. Footers can never be deleted.
        /// </summary>
        protected void DeleteSelectedItem(bool prompt)
        {
            Refresh();
            if (SelectedItem == null) return;
            if (SelectedItem is Lanralin.Core.ItemFooter) return;
            Lanralin.Core.ItemHeader header = SelectedItem as Lanralin.Core.ItemHeader;

            if (prompt)
            {
                string s = "האם אתה בטוח שברצונך למחוק את ";
                if (header != null) s += "הכותרת " + header.Caption+" וכל הניירות שתחתיה";
                else s += "הנייר " + CurrentItemName;
                s += " מהטבלה?";
                // The dialog's default answer is No, so any answer other than an explicit Yes
                // cancels the delete.
                if (AceMessageBox.Show(this, AceMessageBoxButtons.YesNo,AceMessageBoxResult.No,"מחיקה",s) != AceMessageBoxResult.Yes) return;
            }

            // Headers are removed through the two-argument overload with true, and plain items
            // through the one-argument overload.
            if (header != null) Cluster.Remove(header, true);
            else Cluster.Remove(SelectedItem);
            OnClusterChanged();
            RefreshClusterId();
            this.Dirty = true;
        }

        /// <summary>
        /// Out-of-range indexes and frozen columns are ignored. Column widths and width adjustments
        /// are stored in dictionaries keyed by column index, so the later entries have to be
        /// renumbered.
        /// </summary>
        protected void DeleteColumn(int columnIndex)
        {
            int iTabColumnIndex = columnIndex;
            if (iTabColumnIndex < 0 || iTabColumnIndex >= TabColumns.Count) return;
            if (iTabColumnIndex < FrozenColumnsCount) return;
            TabColumns.RemoveAt(columnIndex);
            // Moves each stored width one index down. Example: with 5 columns, deleting index 2
            // leaves 4, so this copies key 3 to 2 and key 4 to 3. The stale key 4 is then removed
            // below.
            for (int i = columnIndex; i < TabColumns.Count; i++)
            {
                int w;
                if (m_ColumnWidths.TryGetValue(i + 1, out w)) m_ColumnWidths[i] = w;
                if (m_ColumnWidthAdjust.TryGetValue(i + 1, out w)) m_ColumnWidthAdjust[i] = w;
            }
            if (m_ColumnWidths.ContainsKey(TabColumns.Count)) m_ColumnWidths.Remove(TabColumns.Count);
            if (m_ColumnWidthAdjust.ContainsKey(TabColumns.Count)) m_ColumnWidthAdjust.Remove(TabColumns.Count);

            // In multi-tab mode, the selected tab's stored column list and its string form are
            // replaced with a clone of the new columns, so switching tabs keeps the deletion.
            if (IsMultiTab && TabsData.SelectedTabData != null)
            {
                foreach (NamedProperty p in TabsData.SelectedTabData.Properties)
                {
                    if (p.Name == "TabColumns") p.Value = TabColumns.Clone() as Lanralin.Core.FieldInfoList;
                    else if (p.Name == "TabColumnsAsString") p.Value = Lanralin.Core.Cluster.FieldInfoListTostring(TabColumns.Clone() as Lanralin.Core.FieldInfoList, CoreClient);
                }
            }
            OnTabColumnsChanged();

            this.Dirty = true;
        }

        /// <summary>
        /// Puts XML text on the clipboard holding the whole cluster and the column index, not just
        /// the column. PasteColumn reads this format back.
        /// </summary>
        protected void CopyColumn(int columnIndex)
        {
            System.Xml.Linq.XElement xe = new System.Xml.Linq.XElement("Column",
                new System.Xml.Linq.XElement("Cluster", Cluster.ToString()),
                new System.Xml.Linq.XElement("ColumnIndex", columnIndex));
            Clipboard.SetData(DataFormats.Text, xe.ToString());
        }

        /// <summary>
        /// Rebuilds the copied cluster from the clipboard XML and inserts a clone of its column at
        /// columnIndex. Any failure, such as clipboard text that is missing or not XML, a missing
        /// element or a bad index, is caught and logged, and the grid is left as it was.
        /// </summary>
        protected void PasteColumn(int columnIndex)
        {
            string s = (string)Clipboard.GetData(DataFormats.Text);

            try
            {
                System.Xml.Linq.XElement xe = System.Xml.Linq.XElement.Parse(s);
                string s1 = xe.Element("Cluster").Value;
                Lanralin.Core.Cluster cl = new Lanralin.Core.Cluster(CoreClient);
                cl.Parse(s1);
                int i = int.Parse(xe.Element("ColumnIndex").Value);
                Lanralin.Core.FieldInfo f = cl.Columns[i].Clone() as Lanralin.Core.FieldInfo;
                // Moves the insertion point past the frozen columns, so a pasted column never
                // lands among them.
                if (columnIndex < FrozenColumnsCount) columnIndex = FrozenColumnsCount;
                if (columnIndex >= FrozenColumnsCount) TabColumns.Insert(columnIndex, f);
                else TabColumns.Add(f);
                RefreshClusterId();
                OnTabColumnsChanged();
                this.Dirty = true;
            }
            catch (Exception ex)
            {
                Lanralin.AceLogger.WriteException(ex, "failed to paste column");
            }
        }

        /// <summary>
        /// Asks for a new caption, starting with the header or, when that is empty, the field name.
        /// Any text confirmed with OK is stored, even if it is empty or unchanged.
        /// </summary>
        protected void RenameColumnCaption(int index)
        {
            if (index < 0 || index >= TabColumns.Count) return;
            Lanralin.Core.FieldInfo f = TabColumns[index];
            string caption = f.Header;
            if (string.IsNullOrEmpty(caption)) caption = f.Name;
            InputForm d = new InputForm();
            d.Header = "שנה כותרת עמודה";
            d.Text = caption;
            d.Location = Cursor.Position;
            if (d.ShowDialog(this) != DialogResult.OK) return;
            caption = d.Text;
            f.Header = caption;
            OnTabColumnsChanged();
            OnPropertyChanged();
            this.Dirty = true;
        }

        /// <summary>
        /// Needs the current control view of this grid's article to host this grid, and throws
        /// otherwise. It shows the tools and opens the operator drop-down of the first filter strip
        /// found. It throws when no such strip exists or the strip has no filter control.
        /// </summary>
        protected void FilterColumn(int index)
        {
            if (index < 0 || index >= TabColumns.Count) return;
            Lanralin.Core.FieldInfo f = TabColumns[index];
            Solvelin.Ace.UI.MziArticle a = MziArticle.GetArticle(this);
            if (a == null) throw new Lanralin.AceException("FilterColumn() - no AceArticle?");
            Solvelin.Ace.UI.MziControlView cv = a.CurrentControlView;
            if (cv == null || cv.MziControl != this) throw new Lanralin.AceException("FilterColumn() - wrong view?!");
            cv.ToolsVisible = true;
            foreach (AceToolBar atb in cv.ToolBarCollection)
                foreach (object o in atb.Items)
                {
                    GridFilterToolStrip tss = o as GridFilterToolStrip;
                    if (tss != null)
                    {
                        GridFilterControl c = tss.FilterControl;
                        if (c == null) throw new Lanralin.AceException("FilterColumn() - filter toolstrip contains no filter control?");
                        c.OpenOperatorDropDown();
                        return;
                    }
                }
            throw new Lanralin.AceException("FilterColumn() - cant find the filter toolstrip item");
        }

        protected void ClearFilter()
        {
            // Removing the cluster filter and then refreshing the cluster id makes the data be
            // reloaded without a filter.
            Cluster.Filter = null;
            OnClusterChanged();
            RefreshClusterId();
        }

        /// <summary>
        /// parm is "index,direction,replace". Example: "3,desc,1" takes column 3's full symbol,
        /// appends "-" and replaces every sort with that one. "3,asc,0" adds an ascending sort on
        /// it. Any direction other than none or desc sorts ascending.
        /// </summary>
        protected void SortColumn(string parm)
        {
            string[] defs = parm.Split(',');
            if (defs.Length != 3) return;
            int index;
            if (!int.TryParse(defs[0], out index)) return;
            string dir = defs[1];
            bool replace = defs[2] == "1";
            if (index < 0 || index >= TabColumns.Count) return;
            string s = TabColumns[index].FullSymbol;
            // A direction of none clears all sorting when replace is set, and otherwise removes
            // only this column's sort.
            if (dir == (Lanralin.rx_i)"^none$") { if (replace) ClearSort(); else RemoveSort(s); }
            else
            {
                if (dir == (Lanralin.rx_i)"^desc$") s += "-";
                if (replace) ReplaceSort(s, true);
                else AddSort(s);
            }
            m_DataGridView.InvalidateColumn(index);
            RefreshClusterId();
        }

        /// <summary>
        /// Same view checks as FilterColumn. It shows the tools and drops down the first format
        /// tool strip item, and throws if none is found.
        /// </summary>
        protected void FormatColumn(int index)
        {
            if (index < 0 || index >= TabColumns.Count) return;
            Lanralin.Core.FieldInfo f = TabColumns[index];
            Solvelin.Ace.UI.MziArticle a = MziArticle.GetArticle(this);
            if (a == null) throw new Lanralin.AceException("FormatColumn() - no AceArticle?");
            Solvelin.Ace.UI.MziControlView cv = a.CurrentControlView;
            if (cv == null || cv.MziControl != this) throw new Lanralin.AceException("FormatColumn() - wrong view?!");
            cv.ToolsVisible = true;
            foreach (AceToolBar atb in cv.ToolBarCollection)
                foreach (object o in atb.Items)
                {
                    FormatToolStripItem tss = o as FormatToolStripItem;
                    if (tss != null)
                    {
                        tss.ShowDropDown();
                        return;
                    }
                }
            throw new Lanralin.AceException("FormatColumn() - cant find the format toolstrip item");
        }

        protected void ColumnStyleEditor(int index)
        {
            if (index < 0 || index >= TabColumns.Count) return;
            Lanralin.Core.FieldInfo f = TabColumns[index];
            // Opens the skin manager's style dialog for this column's field.
            AceSkinManager.Instance.ShowStyleDialog(this, f);
        }

        protected void ColumnProperties(int index)
        {
            if (index < 0 || index >= TabColumns.Count) return;
            GridColumnProperties p = new GridColumnProperties(this, index);
            // Wraps the grid and column index in a GridColumnProperties object and shows it in the
            // application's property view.
            MziGui.Application.ShowPropertiesForObject(p);
        }

        /// <summary>
        /// Builds one menu entry per AggFunc value that has a description, for the selected column.
        /// Returns an empty list when no valid column is selected. Each entry's command text is
        /// parsed later by SetAggFunc.
        /// </summary>
        public LanralinAttribsList GetAggregateFunctions()
        {
            int index = SelectedColumnIndex;
            LanralinAttribsList l = new LanralinAttribsList();
            if (index < 0 || index >= TabColumns.Count) return l;
            Lanralin.Core.FieldInfo f = TabColumns[index];
            foreach (object o in Enum.GetValues(typeof(Lanralin.Core.AggFunc)))
            {
                Dictionary<string, object> m = new Dictionary<string, object>();
                string s = GetAggDesc(o);
                if (s == "") continue;
                m.Add("name", string.Format("Aggregate_{0}", o.ToString()));
                m.Add("command", string.Format("SetAggFunc({0},{1})", index, o.ToString()));
                m.Add("text", s);
                // Weighted average and product get no direct command. Instead they get a submenu
                // for choosing the weighting field, whose commands add that field as a third part.
                if ((Lanralin.Core.AggFunc)o == Lanralin.Core.AggFunc.WeightedAverage || (Lanralin.Core.AggFunc)o == Lanralin.Core.AggFunc.Product)
                {
                    m["command"] = "";
                    m.Add("items", GetWeightedAverageMenus(f, index, TabColumns, o));
                }
                // Entries stay in the list when disabled; enabled and checked only change how they
                // are shown.
                m.Add("enabled", IsFunctionRelevantForField(f, (Lanralin.Core.AggFunc)o));
                m.Add("checked", f != null && f.AggFunc == (Lanralin.Core.AggFunc)o);
                l.Add(m);
            }
            return l;
        }

        /// <summary>
        /// Gives the menu caption for an aggregate value. An empty string marks values that are
        /// left out of the menu.
        /// </summary>
        private static string GetAggDesc(object val)
        {
            switch ((Lanralin.Core.AggFunc)val)
            {
                case Lanralin.Core.AggFunc.Average: return "ממוצע";
                case Lanralin.Core.AggFunc.Count: return "מונה";
                case Lanralin.Core.AggFunc.Max: return "מקסימום";
                case Lanralin.Core.AggFunc.Min: return "מינימום";
                case Lanralin.Core.AggFunc.StdDev: return "סטיית תקן";
                case Lanralin.Core.AggFunc.Sum: return "סכום";
                case Lanralin.Core.AggFunc.WeightedAverage: return "ממוצע משוקלל";
                case Lanralin.Core.AggFunc.Product: return "סכום מוכפל";
                case Lanralin.Core.AggFunc.None: return "ללא סיכום";

                default: return "";
            }
        }

        /// <summary>
        /// Builds the weighting-field submenu: the common fields first, then a separator, then
        /// clones of the grid's numeric columns. A field may appear in both parts; the name
        /// prefixes keep their entry names different.
        /// </summary>
        LanralinMenuInfoList GetWeightedAverageMenus(Lanralin.Core.FieldInfo column, int columnIndex, Lanralin.Core.FieldInfoList allColumns, object value)
        {
            LanralinMenuInfoList l = new LanralinMenuInfoList();
            
            Lanralin.Core.FieldInfoList l1 = GetCommonWeightedAverageFields();
            l.AddRange(GetWavgMenuList(column, columnIndex, value, l1, "common_"));
            l.Add(new LanralinMenuInfo { Name = "wavg_sep", Text = "-" });
            
            Lanralin.Core.FieldInfoList l2 = new Lanralin.Core.FieldInfoList();
            foreach (Lanralin.Core.FieldInfo f in allColumns)
                if (IsFieldNumeric(f)) l2.Add(f.Clone() as Lanralin.Core.FieldInfo);
            l.AddRange(GetWavgMenuList(column, columnIndex, value, l2, "other_"));

            return l;
        }

        /// <summary>
        /// Creates one entry per field whose command is SetAggFunc(index,func,field). Example:
        /// column 2, WeightedAverage, field F gives "SetAggFunc(2,WeightedAverage,F)".
        /// </summary>
        private static LanralinMenuInfoList GetWavgMenuList(Lanralin.Core.FieldInfo column, int columnIndex, object value, Lanralin.Core.FieldInfoList commonFields, string name)
        {
            LanralinMenuInfoList l = new LanralinMenuInfoList();
            foreach (Lanralin.Core.FieldInfo f in commonFields)
            {
                LanralinMenuInfo m = new LanralinMenuInfo();
                m.Name = "Agg_wavg_" + name + f.FullSymbol;
                m.Text = f.Name;
                m.Command = string.Format("SetAggFunc({0},{1},{2})", columnIndex, value, f.FullSymbol);
                // An entry is checked only when the column already uses this function and its
                // weighting field has the same symbol, ignoring case.
                if (column != null && column.AggFunc.Equals(value) && column.WavgField != null &&
                    column.WavgField.Symbol.Equals(f.Symbol, StringComparison.OrdinalIgnoreCase))
                    m.Checked = "True";
                l.Add(m);
            }
            return l;
        }

        /// <summary>
        /// Fills the cache only once. If the user file gives no fields, it falls back to two
        /// built-in fields, so the common list is never empty after this runs.
        /// </summary>
        void InitWeightedAverageFields()
        {
            if (m_WeightedAverageFields.Count != 0) return;
            m_WeightedAverageFields = LoadWeightedAverageFields("WeightedAverageFields.ace");
            if (m_WeightedAverageFields.Count == 0)
            {
                m_WeightedAverageFields.Add(CoreClient.GetFieldInfo("market_value", ""));
                m_WeightedAverageFields.Add(CoreClient.GetFieldInfo("value", ""));
            }
        }

        /// <summary>
        /// Reads the fixed user file name and returns an empty list when it cannot be read. Each
        /// Field element under the AceFieldsCollection root gives one field from its Id attribute.
        /// Elements without an Id are skipped.
        /// </summary>
        Lanralin.Core.FieldInfoList LoadWeightedAverageFields(string fname)
        {
            Lanralin.Core.FieldInfoList l = new Lanralin.Core.FieldInfoList();
            string s = "WeightedAverageFields.ace";
            System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
            if (!Lanralin.AceFile.Instance.TryReadUserXmlFile(null, xd, s)) return l;
            System.Xml.XmlNodeList xnl = xd.SelectNodes("AceFieldsCollection/Field");
            if (xnl == null) return l;
            foreach (object o in xnl)
            {
                System.Xml.XmlElement xe = o as System.Xml.XmlElement;
                if (xe == null) continue;
                string symbol = xe.GetAttribute("Id");
                if (string.IsNullOrEmpty(symbol)) continue;
                l.Add(CoreClient.GetFieldInfo(symbol, ""));
            }
            return l;
        }

        /// <summary>
        /// Returns a clone, so callers that change the list do not change the cache.
        /// </summary>
        Lanralin.Core.FieldInfoList GetCommonWeightedAverageFields()
        {
            if (m_WeightedAverageFields.Count == 0) InitWeightedAverageFields();
            return m_WeightedAverageFields.Clone() as Lanralin.Core.FieldInfoList;
        }

        /// <summary>
        /// None fits every field, and numeric fields allow every function. DateTime fields allow
        /// only Max and Min, and any other type allows only Count.
        /// </summary>
        bool IsFunctionRelevantForField(Lanralin.Core.FieldInfo f, Lanralin.Core.AggFunc func)
        {
            if (func == Lanralin.Core.AggFunc.None) return true;
            if (IsFieldNumeric(f)) return true;
            if (f.DataType == typeof(DateTime)) return func == Lanralin.Core.AggFunc.Max || func == Lanralin.Core.AggFunc.Min;
            else return (func == Lanralin.Core.AggFunc.Count);
        }

        /// <summary>
        /// Only double, decimal and int count as numeric. A null field, and types such as float or
        /// long, do not.
        /// </summary>
        bool IsFieldNumeric(Lanralin.Core.FieldInfo f)
        {
            if (f == null) return false;
            return f.DataType == typeof(double) || f.DataType == typeof(decimal) || f.DataType == typeof(int);
        }

        /// <summary>
        /// parm is "index,func" or "index,func,field", as produced by the aggregate menus. With two
        /// parts any weighting field is removed; with three it is set to the given symbol. Other
        /// part counts, an unknown function name or a bad index are ignored.
        /// </summary>
        protected void SetAggFunc(string parm)
        {
            string[] defs = parm.Split(',');
            if (defs.Length < 2 || defs.Length > 3) return;
            int index;
            if (!int.TryParse(defs[0], out index)) return;
            Lanralin.Core.AggFunc aggFunc;
            if (!Enum.TryParse(defs[1], out aggFunc)) return;
            string wavgFieldSymbol = null;
            if (defs.Length == 3) wavgFieldSymbol = defs[2];
            if (index < 0 || index >= TabColumns.Count) return;
            Lanralin.Core.FieldInfo f = TabColumns[index];
            f.AggFunc = aggFunc;
            if (wavgFieldSymbol != null) f.WavgField = new Lanralin.Core.Field(wavgFieldSymbol);
            else f.WavgField = null;
            RefreshClusterId();
        }

        public void ExportToExcel(ExportMode exportMode, bool external)
        {
            ExportToExcel0(exportMode, external, null);
        }

        /// <summary>
        /// Puts the cluster text, this control and the selected tab's caption into a data object
        /// and wraps it in a drag event for AceBase.ExcelExport.
        /// </summary>
        private void ExportToExcel0(ExportMode exportMode, bool external, string fname)
        {
            DataObject d = new DataObject(this);
            d.SetData("Cluster", Cluster.ToString());
            d.SetData(typeof(Control), this);
            if (TabsData != null && TabsData.SelectedTabData != null)
                d.SetData("TabName", TabsData.SelectedTabData.Caption);

                DragDropEffects e = DragDropEffects.None;
                // Snapshot mode is passed through the event's effect value, Scroll, instead of
                // None.
                if (exportMode == ExportMode.Snapshot) e = DragDropEffects.Scroll;
                DragEventArgs event1 = new DragEventArgs(d, 0, 0, 0, DragDropEffects.All, e);
            // A file name means saving to that file automatically. Otherwise external chooses
            // between editing in Excel and the floating action.
            ExportToExcelAction a = ExportToExcelAction.Floating;
            if (fname != null) a = ExportToExcelAction.AutoSaveToFile;
            else if (external) a = ExportToExcelAction.EditWithExcel;
            AceBase.ExcelExport(MziMesh.GetMesh(this), event1, a, new string[] { fname });
        }

        public bool SaveToCSVFile(string fname)
        {
            return AceBase.SaveToCSVFile(fname, Cluster);
        }

        /// <summary>
        /// Saves through the export path in snapshot mode. It returns true without checking the
        /// result of the export.
        /// </summary>
        public bool SaveToXLSXFile(string fname)
        {
            ExportToExcel0(ExportMode.Snapshot, false, fname);
            return true;
        }

        #region IAutoSaveControl Members

        /// <summary>
        /// Before an auto-save, clears the account link and context and sends the provider a
        /// cache-clearing command.
        /// </summary>
        public void OnBeforeAutoSave()
        {
            LinkAccount = LinkAccountsOptions.NoLink;
            Context = null;
            MziGui.Application.ProviderCommand("clearudfcache");
        }

        #endregion



        /// <summary>
        /// Adds the Excel export command only when the grid is active and no caller is given. The
        /// command and its four sub-commands, hot or snapshot and internal or external, are built
        /// once and reused; only the image is loaded again on each call.
        /// </summary>
        public override List<Solvelin.Ace.ICommand> GetCurrentCommands(object caller)
        {
            List<Solvelin.Ace.ICommand> l = base.GetCurrentCommands(caller);
            if (!this.ActiveStatus) return l;
            if (caller != null) return l;

            Image img = Solvelin.Ace.Util.ImageLoader.Load("Solvelin.Ace.UI.Resources.excel.png;Mzi");
            if (m_ExportCommand == null)
            {
                m_ExportCommand = new AceSimpleCommand(null, img, null, string.Empty);
                m_ExportCommand.ToolbarName = "כללי";
                m_ExportCommand.AddSubCommand(new AceSimpleCommand("יצוא חם", null, this, "ExportToExcel", ExportMode.HotFull, false));
                m_ExportCommand.AddSubCommand(new AceSimpleCommand("תמונת מצב", null, this, "ExportToExcel", ExportMode.Snapshot, false));
                m_ExportCommand.AddSubCommand(AceSeparatorCommand.Instance);
                m_ExportCommand.AddSubCommand(new AceSimpleCommand("יצוא חם חיצוני", null, this, "ExportToExcel", ExportMode.HotFull, true));
                m_ExportCommand.AddSubCommand(new AceSimpleCommand("תמונת מצב חיצוני", null, this, "ExportToExcel", ExportMode.Snapshot, true));
            }
            else m_ExportCommand.Image = img;
            l.Add(m_ExportCommand);
            return l;
        }

        /// <summary>
        /// Returns an empty string when no column is selected, otherwise the column's name.
        /// </summary>
        public string SelectedColumnName
        {
            get
            {
                Lanralin.Core.FieldInfo f = SelectedColumn;
                if (f == null) return "";
                return f.Name;
            }
        }

        /// <summary>
        /// Returns an empty string when no column is selected. That empty value goes into the
        /// template path built for OpenColumnFloatingTemplate.
        /// </summary>
        public string SelectedColumnSymbol
        {
            get
            {
                Lanralin.Core.FieldInfo f = SelectedColumn;
                if (f == null) return "";
                return f.Symbol;
            }
        }
    }
}
