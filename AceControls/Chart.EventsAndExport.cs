/*
 * Handles the chart control's event plumbing and its exports. Cluster updates and item changes
 * that arrive on a background thread are re-posted to the UI thread through the application bar.
 * Once on the UI thread they rebuild the item list and flag the base rates as stale. Mouse, wheel,
 * keyboard and drag-drop input moves the bar view, places studies, or sends a fast order at the
 * double-clicked rate; bar-view moves are saved through the period manager. Base rates are
 * computed lazily: NeedSetBaseRateView only raises m_NeedSetBaseRate, SetBaseRatesView consumes
 * it, and the chart's RefValue it sets is what HandleChartNativePaint draws as a dashed line. The
 * caption is built from the data kind, period and cycle, and the chart can be exported as a
 * bitmap, a clipboard image or a CSV file.
 */
namespace Solvelin.Ace.UI
{
    using System;
    using System.Data;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Windows.Forms;
    using Solvelin.Ace.UI;
    using Solvelin.Ace.Util;
    using Lanralin;
    using Lanralin.Core;
    using Easychart.Finance;
    using Easychart.Finance.Objects;
    using Easychart.Finance.Win;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Media;
    using System.Text;
    using Lanralin.CoreClient;
    using FensaVio;

    public partial class Chart : AceRTControlBase, ILanralinHistUpdatee
    {
        /// <summary>
        /// Shortcut to the shared FastOrder singleton, so every chart instance writes to the same
        /// Context before applying an order.
        /// </summary>
        private static FastOrder FastOrder
        {
            get
            {
                return FastOrder.Instance;
            }
        }

        public override void OnClusterUpdate(ClusterUpdates updates )
        {
            base.OnClusterUpdate(updates);
            if (IsDisposed)
                return;
            // A negative row count or an empty cell set carries nothing to act on, so the update
            // is dropped before any thread marshalling.
            if (updates.RowsCount < 0 ||
                updates.Cells == null || updates.Cells.Count == 0)
                return;
            try
            {
                var ace = MziGui.Application.AceBar;
                // Off the UI thread, the same method is queued on the bar's thread and this call
                // ends; the queued call passes through the checks again and only then reaches the
                // flag below. Any exception while marshalling abandons the update.
                if (ace != null && ace.InvokeRequired) // called by background thread
                {
                    Action act = delegate { OnClusterUpdate(updates); };
                    ace.BeginInvoke(act);
                    return;
                }
            }
            catch (Exception ex)
            {
                return;
            }
            // No redraw happens here; the base rates are only marked stale and are recomputed when
            // SetBaseRatesView next runs.
            NeedSetBaseRateView();
        }

        public override void OnHierarchyChanged()
        {
            base.OnHierarchyChanged();
            // Before initialization the cluster items are not rebuilt; OnAfterInitialize sets up
            // the cluster later.
            if (!IsInitialized) return;
            this.OnClusterItemsChanged();
        }

        public override void OnClusterItemsChanged()
        {
            base.OnClusterItemsChanged();
            if (IsDisposed)
                return;
            try
            {
                var ace = MziGui.Application.AceBar;
                // Same UI-thread marshalling as in OnClusterUpdate: re-enter this method on the
                // bar's thread and return.
                if (ace != null && ace.InvokeRequired) // called by background thread
                {
                    Action act = delegate { OnClusterItemsChanged(); };
                    ace.BeginInvoke(act);
                    return;
                }
            }
            catch (Exception ex)
            {
                return;
            }
            ItemList items = base.Cluster.GetItems();
            ItemInfoList itemInfos = new ItemInfoList();
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                // A symbol unknown to CoreClient still gets an entry, built with the symbol as
                // both of its arguments, so ItemList keeps one entry per cluster item in cluster
                // order.
                ItemInfo itemInfo = CoreClient.GetItemInfo(item.Symbol);
                if (itemInfo == null)
                    itemInfo = new ItemInfo(item.Symbol, item.Symbol);
                itemInfos.Add(itemInfo);
            }
            ItemList = itemInfos;
            // Study pens stored with the layout can only be applied once the items exist. They are
            // applied on the first rebuild and then cleared so later rebuilds keep any user
            // changes.
            if (!string.IsNullOrEmpty(this.m_LayoutStudiesPens))
            {
                m_StudiesManager.StringToAreasPens(this.m_LayoutStudiesPens);
                m_Chart.AreasPens = this.m_StudiesManager.GetPens();
                m_LayoutStudiesPens = null;
            }
            NeedSetBaseRateView();
        }

        /// <summary>
        /// Forces the cluster to carry exactly one column, the "base" field, with the "none" and
        /// "nototal" header options. The base field is fetched once and cached in m_BaseField,
        /// which SetBaseRatesView later reads values from.
        /// </summary>
        private void SetClusterFields()
        {
            if (m_BaseField == null)
                m_BaseField = CoreClient.GetFieldInfo("base");

            base.Cluster.Columns.Clear();
            base.Cluster.Columns.Add(m_BaseField);
            base.Cluster.HeadersOption.Clear();
            base.Cluster.HeadersOption.Add("none");
            base.Cluster.HeadersOption.Add("nototal");
        }

        /// <summary>
        /// Inserted fields are ignored; the cluster is reset to the single base column instead.
        /// </summary>
        protected override void OnInsertFields(int index, FieldInfoList fieldInfoList)
        {
            SetClusterFields();
        }

        /// <summary>
        /// Field chooser changes are overridden the same way, keeping the base field as the only
        /// column.
        /// </summary>
        protected override void SetFieldChooserData(Field previousField, Field newField)
        {
            SetClusterFields();
        }

        /// <summary>
        /// A dropped cluster string replaces the cluster definition. The columns are then reset to
        /// the base field and a new cluster id is requested. A parse failure is logged and the
        /// current cluster stays as it was.
        /// </summary>
        protected override void DropCluster(string cluster)
        {
            try
            {
                Cluster.Parse(cluster);
                this.SetClusterFields();
                base.Cluster.GetNewClusterId(true);
            }
            catch (System.Exception ex)
            {
                Lanralin.AceLogger.WriteException(ex, "Bad cluster dropped: " + cluster);
            }
        }

        private void m_Chart_AfterMoveChartXBars(object sender, EventArgs e)
        {
            // Panning by the chart's own bar move is saved, and the period option drops to Auto
            // because the view no longer matches a preset period.
            m_ChartPeriodManager.SaveCurrentBarsView();
            this.ChartPeriodOption = ChartPeriodOption.Auto;
        }

        private void m_Chart_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                // Each mouse down refreshes which study is under the cursor and raises the
                // selection change without the flag used after a drop.
                this.GetSelectedStudyDetails();
                this.OnSelectedStudyChanged(false);
            }
            catch (System.Exception ex)
            {
                Lanralin.Logger.WriteVerbose("Error: On mouse down: " + ex.Message);
            }
        }
        protected override void HandleDoubleClick(object sender, EventArgs e)
        {
            // Sends an order only when double-click ordering is enabled, an item is selected and
            // an account was used before.
            if (IsDoubleClickFastOrder == false)
                return;
            Item selectedItem = GetSelectedItem();
            if (selectedItem == null || string.IsNullOrEmpty(AceBase.LastAccountUsed))
                return;
            Point pos = m_Chart.PointToClient(Cursor.Position);
            FormulaHitInfo hitInfo = m_Chart.Chart.GetHitInfo(pos.X, pos.Y);
            // The hit must land on a formula at a valid bar index. The order price is that
            // formula's value at the cursor bar, not the mouse's Y position.
            if (hitInfo.Formula == null || hitInfo.CursorPos < 0 || hitInfo.CursorPos >= hitInfo.Data.Length)
                return;
            double rate = hitInfo.Data[hitInfo.CursorPos];
            Lanralin.Logger.WriteVerbose("Chart Doubleclick - Transmit Order");
            FastOrder.Context = new Context(AceBase.LastAccountUsed);
            // Shift held at the time of the double click is passed through as the final flag of
            // the order.
            if (!FastOrder.ApplyOrder(this, selectedItem, 0, (decimal)FixRateForOrder(selectedItem,rate), "", "", ModifierKeys == Keys.Shift))
                Logger.WriteVerbose("Chart - Transmit Order for {0} {1} fail", selectedItem.FullSymbol, FastOrder.Context.Symbol);

        }

        /// <summary>
        /// Rounds the rate to the recommended display format by formatting and parsing it back. For
        /// example, a format of "0.00" turns 101.237 into "101.24" and then 101.24. NaN, or text
        /// that fails to parse, comes back unchanged.
        /// </summary>
        private double FixRateForOrder(Item item, double rate)
        {
            if (double.IsNaN(rate))
                return rate;
            string format = BursaTradePeriod.GetRecommendRateFormat(item, HistSqlDataKind.Day, rate);
            double rate2;
            if (double.TryParse(rate.ToString(format), out rate2))
                return rate2;
            return rate;
        }


        private void m_Chart_MouseWheel(object sender, MouseEventArgs e)
        {
            // Wheel direction picks the sign and MouseWheelCandels the size. With 5 candles, a
            // positive delta moves 5 bars and a negative one moves -5.
            int bars = Math.Sign(e.Delta) * MouseWheelCandels;
            var chartMoveMode = ChartWinControl.ChartMoveMode.Jump;
            bool isAlt = (Control.ModifierKeys & Keys.Alt) != 0;
            bool isControl = (Control.ModifierKeys & Keys.Control) != 0;
            // Exactly one modifier changes the move mode: Ctrl gives JumpReverse and Alt gives
            // New. Both or neither keep Jump. The first test is implied by the second.
            if ((isAlt || isControl) && isControl != isAlt)
                chartMoveMode = isControl ? ChartWinControl.ChartMoveMode.JumpReverse : ChartWinControl.ChartMoveMode.New;
            m_Chart.ChangeChartBarsView(chartMoveMode, bars);
            m_ChartPeriodManager.SaveCurrentBarsView();
        }

        void m_Chart_AfterMouseMove(object sender, MouseEventArgs e, FormulaHitInfo HitInfo)
        {
            var item = MainItem;
            // A dividend tooltip is shown only when the cursor is over the dividend study or the
            // main study; otherwise the tooltip is cleared at the end.
            if (item != null && HitInfo.Formula != null)
                if (HitInfo.Formula.Name==StudiesManager.DividendStudyName || HitInfo.Formula.FormulaName == StudiesManager.MainStudyName)
                {
                    var mgr = m_HistManager as ChartHistoricalDataManager;
                    if (mgr == null)
                        return;
                    DateTime start = m_Chart.Chart.IndexToDate(HitInfo.CursorPos);
                    DateTime end=DateTime.MinValue;
                    var datacyc = m_Chart.CurrentDataCycle;
                    // For bars longer than one day, such as weekly or multi-day cycles, the search
                    // range ends the day before the next bar starts, so it spans the whole bar.
                    // For daily or shorter bars, end stays DateTime.MinValue.
                    if (datacyc.CycleBase > DataCycleBase.DAY || (datacyc.CycleBase == DataCycleBase.DAY && datacyc.Repeat > 1))
                    {
                        end = m_Chart.Chart.IndexToDate(HitInfo.CursorPos + 1);
                        end= end.AddDays(-1);
                    }
                    var divd = mgr.GetItemRangeDateDividendInfo(item, start,end);
                    // With no dividend found the method returns without clearing the tooltip, so a
                    // previous tip can stay up.
                    if (divd == null)
                        return;
                    string tip =String.Format("דיבידנד : {0} {1}%'", divd.Time.ToShortDateString(),divd.Close);
                    m_ToolTip.SetToolTip(m_Chart,tip);
                    return;
                }
            m_ToolTip.SetToolTip(m_Chart, string.Empty);
        }

        private void m_ChartPeriodManager_DataChanged(object sender, EventArgs e)
        {
            try
            {
                // The flag is raised for the duration of the UI refresh so other code can tell
                // these changes come from the period manager. The finally block lowers it even if
                // a step throws.
                m_OnPeriodManagerDataChanged = true;
                this.UpdateChartPeriodOptionToolStrip();
                this.UpdateViewDateTimesValues();
                base.OnPropertyChanged();
            }
            finally
            {
                m_OnPeriodManagerDataChanged = false;
            }
        }

        private void UpdateViewDateTimesValues()
        {
            // DateTime.MinValue marks an unset view bound; the pickers are left alone unless both
            // bounds are known.
            if (m_ChartPeriodManager.ViewStartTime == DateTime.MinValue || m_ChartPeriodManager.ViewEndTime == DateTime.MinValue)
                return;
            m_StartTimeToolStrip.Value = m_ChartPeriodManager.ViewStartTime;
            m_EndTimeToolStrip.Value = m_ChartPeriodManager.ViewEndTime;
        }

        public event EventHandler ChartModeChanged;

        /// <summary>
        /// Raises ChartModeChanged with the caller's sender and args; does nothing when nobody
        /// subscribed.
        /// </summary>
        protected void OnChartModeChanged(object sender,EventArgs e)
        {
            if (ChartModeChanged != null)
                ChartModeChanged(sender, e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The base size handling runs first, then the chart's own resize logic.
            this.HandleOnSizeChanged();
            
        }

        /// <summary>
        /// Maps a displayed data kind to its caption label, returning an empty string for kinds
        /// without one. Revach gets a different label when the item is a CPI or theoretic CPI item.
        /// </summary>
        string HistSqlDataKindToHeb(HistSqlDataKind dk, ItemInfo itemi)
        {
            switch (dk)
            {
                case HistSqlDataKind.TheoreticClose: return "ס\"ת";
                case HistSqlDataKind.Ptsoa: return "תשואה";
                case HistSqlDataKind.Revach: 
                {
                    if (itemi!=null)
                    {
                        if (itemi.ItemType==ItemType.Cpi || itemi.ItemType==ItemType.CpiTheoretic)
                            return "ציפיות אינפלציה";
                    }
                    return "הפרש ממשלתי"; 
                }
                    
                case HistSqlDataKind.SMUnified: return "Smart Money מאוחד";
                case HistSqlDataKind.SMOldFunds: return "Smart Money קרנות";
                case HistSqlDataKind.SMInstitutional: return "Smart Money מוסדי";
                case HistSqlDataKind.SMPortfolioManagement: return "Smart Money ניהול תיקים";
                case HistSqlDataKind.SMETF: return "Smart Money ETF";
                case HistSqlDataKind.SMESupply: return "Smart Money נוסטרו";
                case HistSqlDataKind.Source: return "שער מקור";
                case HistSqlDataKind.Mlf: return "מחמ";
                case HistSqlDataKind.MarketCap: return "שווי שוק נייר";
                case HistSqlDataKind.PeRatio: return "מכפיל רווח";
                case HistSqlDataKind.PbvRatio: return "מכפיל הון";
                case HistSqlDataKind.Nav: return "שער יחידה NAV";
                case HistSqlDataKind.TradeablePrice: return "שער פדיון";
                case HistSqlDataKind.ShortBalance: return "יתרות שורט באלפי שח";
                default: return String.Empty;
            }
        }

        public override string Caption
        {
            get
            {
                // With no items the base caption is used unchanged.
                if (ItemList == null || ItemList.Count == 0)
                    return base.Caption;
                string s = "";
                // An empty label from HistSqlDataKindToHeb leaves the parentheses out entirely.
                string typeName = HistSqlDataKindToHeb(this.DisplayedDataKind, MainItem); 
                
                if (!string.IsNullOrEmpty(typeName))
                    s += "(" + typeName + ") ";

                // The period option appears only when it is not Auto. For example, the result is
                // "(label) PeriodDesc/CycleText - BaseCaption".
                if (this.ChartPeriodOption != ChartPeriodOption.Auto)
                    s = s + Reflection.GetEnumValueDescription(this.ChartPeriodOption) + "/";

                s += DataCycleToolStrip.Text;

                if (!string.IsNullOrEmpty(s))
                    return s + " - " + base.Caption;

                return base.Caption;
            }
        }

        protected override bool SetItemFromChooser(Item previousItem, Item newItem)
        {
            if (newItem == null)
                return false;

            // Works on a copy of ItemList so the swap is applied in one step through
            // ReplaceItemCluster.
            ItemInfoList itemList = new ItemInfoList();
            itemList.AddRange(this.ItemList);
            ItemInfo newItemInfo = CoreClient.GetItemInfo(newItem.Symbol);
            // Unknown symbols and chains are rejected, and false tells the chooser nothing
            // changed.
            if (newItemInfo == null || newItemInfo.IsChain)
                return false;
            if (previousItem == null)
                itemList.Add(newItemInfo);
            else
            {
                ItemInfo previousItemInfo = CoreClient.GetItemInfo(previousItem.Symbol);
                // The new item takes the previous item's slot when that item is found; otherwise,
                // or with no previous item, it is appended.
                int i = itemList.IndexOf(previousItemInfo);
                if (i > -1)
                    itemList[i] = newItemInfo;
                else
                    itemList.Add(newItemInfo);
            }
            this.ReplaceItemCluster(itemList);
            return true;
        }

        protected override void OnLockedChanged()
        {
            // Locking the control disables user edits in m_Manager before the base handler runs.
            if (m_Manager != null)
                m_Manager.AllowUserChanges = !base.Locked;
            base.OnLockedChanged();
        }

        private void OnAfterInitialize()
        {
            // Drawing objects are loaded and the period view is reset before the cluster is
            // rebuilt and given a new id.
            LoadDrawObjectsXmlElements();

            if (m_ChartPeriodManager != null)
                m_ChartPeriodManager.ForceResetCurrentChartView();

            this.SetClusterFields();
            base.Cluster.GetNewClusterId(true);
        }

        protected override void HandleDragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(List<StudyInfo>)))
            {
                // Dropped study
                List<StudyInfo> studyInfoList = e.Data.GetData(typeof(List<StudyInfo>)) as List<StudyInfo>;
                // Only a drop of exactly one non-null study is handled; larger drops are ignored.
                if (studyInfoList == null || studyInfoList.Count != 1  || studyInfoList[0] == null)
                    return;
                BaseStudy studyObject = this.GetBaseStudy(studyInfoList[0]);
                if (studyObject == null)
                    return;

                Point pos = this.PointToClient(Cursor.Position);
                FormulaHitInfo hitInfo = m_Chart.Chart.GetHitInfo(pos.X, pos.Y);

                // Handle dropped of study
                int areaIndex = -1;
                // Area index -1 means the drop point is on no chart area.
                if (hitInfo.Area != null)
                    areaIndex = m_Chart.Chart.Areas.IndexOf(hitInfo.Area);

                if (hitInfo.AxisY != null) // dropped on medium Y-axis
                    return;

                // A drop outside every area opens a new study area and returns; this path does not
                // update the selected study.
                if (areaIndex < 0)
                {
                    m_StudiesManager.AddNewStudyArea(studyObject);
                    return;
                }
                // On an X axis the study gets a new area inserted after the hit area. Inside an
                // area it joins that area.
                if (hitInfo.AxisX != null)
                    m_StudiesManager.AddNewStudyArea(areaIndex + 1, studyObject);
                else
                    m_StudiesManager.AddStudyToArea(areaIndex, studyObject);

                m_SelectedStudy = studyObject;
                this.OnSelectedStudyChanged(true);
            }
            else
                base.HandleDragDrop(sender, e);
        }

        protected override void HandleDragOver(object sender, DragEventArgs e)
        {
            // A locked chart refuses every drag.
            if (Locked)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            if (e.Data.GetDataPresent(typeof(List<StudyInfo>)))
            {
                Point pos = this.PointToClient(Cursor.Position);
                FormulaHitInfo hitInfo = m_Chart.Chart.GetHitInfo(pos.X, pos.Y);
                int areaIndex = -1;
                if (hitInfo.Area != null)
                    areaIndex = m_Chart.Chart.Areas.IndexOf(hitInfo.Area);

                // The effects mirror HandleDragDrop: Move for an area, Copy for an X axis where a
                // new area will be made, and None for a Y axis or no area.
                e.Effect = DragDropEffects.Move;
                if (areaIndex < 0 || hitInfo.AxisY != null) // dropped on medium Y-axis or on dirty area
                    e.Effect = DragDropEffects.None;
                else if (hitInfo.AxisX != null)
                    e.Effect = DragDropEffects.Copy;
            }
            else if (ItemList != null && ItemList.Count >= 10 &&  IsDragDropClusterKind(e.Data))
            {
                // KeyState bits are 1 for the left button, 4 for Shift, 8 for Ctrl and 32 for Alt.
                // So 9, 5 and 13 are left plus Ctrl, Shift or both, and 37, 41 and 45 add Alt.
                // With 10 or more items these modified cluster drops are refused.
                if (e.KeyState == 9 || e.KeyState == 5 || e.KeyState == 13 || // Shift/Ctrl + Left Button
                     e.KeyState == 37 || e.KeyState == 41 || e.KeyState == 45) // Alt + Shift/Ctrl + Left Button
                {
                    e.Effect = DragDropEffects.None;
                }
                else
                    base.HandleDragOver(sender, e);
            }
            else
                base.HandleDragOver(sender, e);
        }

        private void m_Chart_ViewChanged(object sender, ViewChangedArgs e)
        {
            // After any view change the selection display is refreshed and the first-bar reference
            // value is recomputed for the new start bar.
            ShowControlSelectedStudy();
            SetFirstBarBaseRateValue();
        }
        
        private void m_Chart_StatisticClosed(object sender, EventArgs e)
        {
            // Closing the statistics window is recorded as Hide and announced as a property
            // change.
            ShowStatisticWindowType = ShowStatisticType.Hide;
            base.OnPropertyChanged();
        }

        void m_Chart_OnSaveChartProperties(object sender, EventArgs e)
        {
            // Nothing is done when the saved default formulas already match the current studies
            // text.
            if (m_Chart.DefaultFormulas == m_StudiesManager.AreaStudiesToString())
                return;
            m_StudiesManager.SetStudies(m_Chart.DefaultFormulas);
            bool changedItems = false;
            // Starts at 1, so the item at index 0 is never checked here. Each item no longer used
            // by area 0's studies is removed.
            for (int i = 1; i < ItemList.Count; i++)
            {
                ItemInfo itemInfo = ItemList[i];
                if (!m_StudiesManager.ItemExist(0,itemInfo))
                {
                    if (itemInfo == this.MainItem)
                        Lanralin.AceLogger.WriteException(new Exception("Chart: try to remove main item"));
                    RemoveItem(itemInfo);
                    // Steps back so the same index is examined again after a removal.
                    i--;
                    changedItems = true;
                }
            }
            // The cluster is rebuilt only when at least one item was dropped.
            if (changedItems)
                ReplaceItemCluster(ItemList);
            base.OnPropertyChanged();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            int candels = this.MouseWheelCandels;
            bool isShift = (keyData & Keys.Shift) != 0;
            bool isAlt = (keyData & Keys.Alt) != 0;
            bool isControl = (keyData & Keys.Control) != 0;
            Lanralin.Logger.WriteLine("keydata={0} - {1},{2},{3},{4}, {5}",keyData,isShift,isAlt,isControl  ,keyData&Keys.Right, keyData == (Keys.Right | Keys.Shift));
            
            bool sentToMove = false;
            // Only the exact key combinations listed are handled. Others, such as Ctrl+Alt+Left,
            // fall through to the base handler.
            switch (keyData)
            {
            case Keys.Delete:
                // Delete on a locked chart only beeps, and it is still reported as handled.
                if (Locked)
                {
                    SystemSounds.Beep.Play();
                    return true;
                }

                this.DeleteSelectedStudy();
                break;
            case Keys.Left:
            case Keys.Left | Keys.Shift:
            case Keys.Left | Keys.Control:
            case Keys.Left | Keys.Alt:
                // Any single modifier moves the bar view by MouseWheelCandels; Shift alone uses
                // Jump. Left moves by +candels, the same sign as an upward wheel step.
                if (isAlt || isControl || isShift)
                {
                    var chartMoveMode = ChartWinControl.ChartMoveMode.Jump;
                    if (isControl != isAlt)
                        chartMoveMode = isControl ? ChartWinControl.ChartMoveMode.JumpReverse : ChartWinControl.ChartMoveMode.New;
                    this.m_Chart.ChangeChartBarsView(chartMoveMode, candels);
                    sentToMove = true;
                }
                else
                {
                    // A plain arrow moves the cursor one bar instead of scrolling the view.
                    this.m_Chart.AdjustCursorByPos(-1, 0);
                    return true;
                }
                break;
            case Keys.Right:
            case Keys.Right | Keys.Shift:
            case Keys.Right | Keys.Control:
            case Keys.Right | Keys.Alt:
                if (isAlt || isControl || isShift)
                {
                    var chartMoveMode = ChartWinControl.ChartMoveMode.Jump;
                    if (isControl != isAlt)
                        chartMoveMode = isControl ? ChartWinControl.ChartMoveMode.JumpReverse : ChartWinControl.ChartMoveMode.New;
                    // Right uses the negated count, moving the view the opposite way from Left.
                    this.m_Chart.ChangeChartBarsView(chartMoveMode, candels * -1);
                    sentToMove = true;
                }
                else
                {
                    this.m_Chart.AdjustCursorByPos(1, 0);
                    return true;
                }
                break;
            }
            // Every view move is saved through the period manager and the key is consumed.
            if (sentToMove)
            {
                m_ChartPeriodManager.SaveCurrentBarsView();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public override Item  GetActiveItem()
        {
            // The chart's selected item wins only when the base class has no pending item.
            if (base.GetPendingItem() == null)
            {
                Item selectedItem = this.GetSelectedItem();
                if (selectedItem != null)
                    return selectedItem;
            }
            return base.GetActiveItem();
        }

        public override object GetSyncValue(string kind)
        {
            // "^Item" sync requests skip the selected-item override above and return the base
            // class's active item.
            if (kind == "^Item")
                return base.GetActiveItem();
            return base.GetSyncValue(kind);
        }

        /// <summary>
        /// Only marks the base rates as stale; SetBaseRatesView does the work.
        /// </summary>
        private void NeedSetBaseRateView()
        {
            m_NeedSetBaseRate = true;
        }
        private void SetBaseRatesView()
        {
            // Runs only while the stale flag is set and a main item exists, and clears the flag
            // before computing. A failure part way through therefore does not retry until
            // NeedSetBaseRateView is called again.
            if(!m_NeedSetBaseRate || MainItem == null)
                return;
            m_NeedSetBaseRate = false;
            bool fail = false;
            bool isHistCycle = IsHistCycle;
            if (isHistCycle)
            {
                // In a historical cycle, first-bar mode just resets the stored rates. Otherwise
                // each series takes its rate from the bar before the visible start.
                if (BaseRateIsFirstBar)
                    m_StudiesManager.ResetBaseRates(isHistCycle);
                else
                {
                    try
                    {
                        // For example, a view starting at bar 10 reads bar 9. A view starting at
                        // bar 0 gives -1, which is clamped to 0.
                        int index = m_Chart.Chart.DateToIndex(m_Chart.StartTime)-1;
                        if (index < 0)
                            index = 0;
                        for (int i = 0; i < m_Chart.Chart.MainArea.FormulaDataArray.Count; i++)
                        {
                            FormulaData fd = m_Chart.Chart.MainArea.FormulaDataArray[i];
                            string formulaName = fd.ParentFormula.FormulaName.ToUpper();
                            // Only the main series and the item-comparison studies carry base
                            // rates. The main series uses the chart symbol and the others use
                            // their StockCode parameter.
                            if (formulaName.Contains(StudiesManager.ItemCStudyName) || formulaName == "MAIN")
                            {
                                string symb;
                                if (formulaName == "MAIN")
                                    symb = m_Chart.Symbol;
                                else
                                    symb = fd.ParentFormula.GetParam("StockCode");
                                double rate = 0;
                                // An existing valid rate is kept; only a missing or NaN rate is
                                // filled. If the index is past the data, a rate of 0 is stored.
                                if (!m_StudiesManager.TryGetItemBaseRate(symb, out rate, isHistCycle) || double.IsNaN(rate))
                                {
                                    if(index<fd.Data.Length)
                                        rate = fd.Data[index];
                                    m_StudiesManager.SetItemBaseRate(symb, rate, isHistCycle);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // In a non-historical cycle, each item's base rate is the last value of the
                // cluster's base field, parsed after stripping "%". For example, "2.5%" becomes
                // 2.5. An empty or unparsable value marks the run as failed, and that item gets no
                // rate.
                m_StudiesManager.ResetBaseRates(isHistCycle);
                if (m_BaseField != null )
                {
                    for (int i = 0; i < m_ItemList.Count;i++ )
                    {
                        var item = new Item(m_ItemList[i].Symbol);
                        string s = Cluster.GetLastUpdatedValue(item, m_BaseField);
                        if (string.IsNullOrEmpty(s))
                        {
                            fail = true;
                        }
                        else
                        {
                            s = s.Replace("%", "");
                            double rate;
                            if (!double.TryParse(s, out rate))
                            {
                                fail = true;
                            }
                            else
                                m_StudiesManager.SetItemBaseRate(item, rate, isHistCycle);
                        }
                    }
                    
                }
                else
                {
                    fail = true;
                }
            }
            double MainItemofst = double.NaN;
            // Except in historical first-bar mode, the main item's rate becomes the chart's
            // RefValue, and NaN when it has none. In first-bar mode, RefValue is left to
            // SetFirstBarBaseRateValue.
            if (!BaseRateIsFirstBar || !isHistCycle)
            {
                if (!m_StudiesManager.TryGetItemBaseRate(new Item(MainItem.Symbol), out MainItemofst, isHistCycle))
                {
                    fail = true;
                    MainItemofst = double.NaN;
                }
                m_Chart.Chart.RefValue=MainItemofst;
            }
            m_StudiesManager.UpdateMainAreaView(isHistCycle);
            m_Chart.NeedRedraw();
            // Failures are only logged; the view is updated and redrawn regardless.
            if (fail)
            {
                Logger.WriteVerbose("Fail to update items base rate - main={0}", MainItem == null ? "no item" : MainItem.Symbol);
            }

        }

        /// <summary>
        /// Sets RefValue to NaN when percent display is off. With percent on, the method acts only
        /// in historical first-bar mode, using the main formula's close at the bar before the
        /// visible start (clamped to 0). In other percent cases it leaves RefValue untouched.
        /// </summary>
        private void SetFirstBarBaseRateValue()
        {
            double refvalue=double.NaN;
            if (ShowAsPercent)
            {
                if (!BaseRateIsFirstBar || !IsHistCycle)
                    return;
                int index = m_Chart.Chart.DateToIndex(m_Chart.StartTime) - 1;
                if (index < 0)
                    index = 0;
                if (m_Chart.Chart.MainArea.Formulas[0].CLOSE.Length > index)
                    refvalue = m_Chart.Chart.MainArea.Formulas[0].CLOSE[index];
            }
            m_Chart.Chart.RefValue=refvalue;
        }

        private void HandleChartNativePaint(object sender, NativePaintArgs e)
        {
            // The base rate line is drawn only with a main item, the line enabled, a chart in OK
            // state and data loaded for the item.
            if (MainItem == null || !m_ShowBaseRateLine || m_Chart.Chart.ErrorStatus != ChartErrorStatus.OK || ChartDataManager.DataManager.IsEmpty(MainItem))
                return;
            try
            {
                double refvalue = m_Chart.Chart.RefValue;
                // A NaN RefValue means no base rate, so no line is drawn.
                if (double.IsNaN(refvalue))
                    return;
                PointF p1 = m_Chart.Chart.GetPointAt(m_Chart.Chart.StartTime, refvalue);
                // The line spans from the left edge to the start of the first area's Y axis, at
                // the RefValue height.
                p1.X = 0;
                PointF p2 = m_Chart.Chart.GetPointAt(m_Chart.Chart.EndTime, refvalue);
                if (m_Chart.Chart.Areas.Count > 0)
                    p2.X = m_Chart.Width - m_Chart.Chart.Areas[0].AxisY.Width;

                // The dashed pen takes its color from the "BaseRate" draw style and is disposed
                // after drawing.
                using (Pen pen = new Pen(GetDrawStyle("BaseRate").BackColor))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    e.Graphics.DrawLine(pen, p1, p2);
                }
            }
            catch (System.Exception ex)
            {
                Lanralin.Logger.WriteVerbose("Chart.HandleChartNativePaint: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the main item's name, or null without a main item; the export defaults and the
        /// auto-save name use it.
        /// </summary>
        private string GetMainItemCaption()
        {
            
            string caption = null;
            var item = this.MainItem;
            if (item!=null)
                caption = item.Name;
            return caption; 
        }

        public void ExportToBitmap()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = "bmp";
            sfd.Filter = "Object File(*.bmp)|*.bmp";
            string fname = FieldGraphHelper.GetDefaultFileName("chart", GetMainItemCaption(), ".bmp");
            sfd.FileName = fname;
            if (sfd.ShowDialog() != DialogResult.OK)
                return;
            fname = sfd.FileName;
            // Files may not be saved under the application's system path; the user is told and
            // nothing is written.
            if (AceFile.Instance.IsSysPath(fname))
            {
                string m = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
                AceMessageBox.Show(MziGui.Application.Caption, m);
                return;
            }
            // The image comes from the chart's in-memory bitmap. After a successful write the file
            // is opened through Misc.RunProcess.
            var img = m_Chart.Chart.GetMemBitmap();
            if (!AceFile.Instance.TryWriteUserImage(null, img, fname))
            {
                AceMessageBox.Show("גרף", "לא ניתן לכתוב לקובץ " + fname);
                AceLogger.WriteError("Chart: fail to write file {0}", fname);
                return;
            }
            Misc.RunProcess(fname, false);
        }

        public void CopyBitmapToClipboard()
        {
            // Puts the same in-memory bitmap that ExportToBitmap writes onto the clipboard.
            var bmp = m_Chart.Chart.GetMemBitmap();
            Clipboard.SetImage(bmp);
        }

        public void ExportToExcel()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = "csv";
            sfd.Filter = "Object File(*.csv)|*.csv";
            string fname = FieldGraphHelper.GetDefaultFileName("chart", GetMainItemCaption(), ".csv");
            sfd.FileName = fname;
            if (sfd.ShowDialog() != DialogResult.OK)
                return;
            fname = sfd.FileName;
            if (AceFile.Instance.IsSysPath(fname))
            {
                string m = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
                AceMessageBox.Show(MziGui.Application.Caption, m);
                return;
            }
            // Same flow as ExportToBitmap, but writes the chart data text from
            // ChartExcelExportManager with the system default encoding.
            string txt = new ChartExcelExportManager(m_Chart).GetChartDataText();
            if (!AceFile.Instance.TryWriteUserFile(null, fname, txt, Encoding.Default))
            {
                AceMessageBox.Show("גרף", "לא ניתן לכתוב לקובץ " + fname);
                AceLogger.WriteError("Chart: fail to write file {0}", fname);
                return;
            }
            Misc.RunProcess(fname, false);
        }

        private string GetAutoSaveFname()
        {
            var itemName = GetMainItemCaption();
            // Without a main item name there is no auto-save name, and an empty string is
            // returned.
            if (string.IsNullOrEmpty(itemName))
                return string.Empty;
            itemName = AceFile.GetValidFileName(itemName);
            // The name is made file-safe and placed in m_ChartAutoSaveDir with a ".template"
            // extension.
            itemName = Path.Combine(Chart.m_ChartAutoSaveDir, itemName + ".template");
            return itemName;
        }

        private bool IsAutoSaveFile()
        {
            // True whenever GetAutoSaveFullFname yields a non-null name.
            return GetAutoSaveFullFname() != null;
        }

    }
}
