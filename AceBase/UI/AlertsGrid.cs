/*
 * Shows the alerts returned by CoreClient in a Janus grid, refreshes them every second while the
 * control is active, and offers a context menu to edit, delete and pause the display of alerts.
 * AlertIntervals supplies caption and minute pairs for the pause submenus; each generated item
 * keeps its minutes in Tag and hands them to AlertActionPerformer.ResetPauseDisplay. The binding
 * list is built once, either on connect (marshalled to the AceBar thread) or lazily by the timer.
 * Later ticks clear and refill that same list, and LoadingRow computes the text columns of each
 * record row as the grid loads it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lanralin;
using Lanralin.CoreClient;
using Janus.Windows.GridEX;
using Solvelin.Ace;
using Lanralin.Core;
using Timer = System.Windows.Forms.Timer;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Immutable caption and minutes pair used to build pause menus; the last entry of each list
    /// uses -1 minutes, which consumers receive unchanged.
    /// </summary>
    public class AlertIntervals
    {
        public AlertIntervals(string cap, int min)
        {
            Caption = cap;
            Minutes = min;
        }

        public string Caption { get; private set; }
        public int Minutes { get; private set; }

        /// <summary>
        /// Builds a fresh array on every call: seven entries in ascending minutes followed by the
        /// -1 entry.
        /// </summary>
        public static AlertIntervals[] PauseChecksList()
        {
            return new AlertIntervals[]
            {
                new AlertIntervals("1 דק", 1),
                new AlertIntervals("5 דק", 5),
                new AlertIntervals("10 דק", 10),
                new AlertIntervals("15 דק", 15),
                new AlertIntervals("20 דק", 20),
                new AlertIntervals("30 דק", 30),
                new AlertIntervals("60 דק", 60),
                new AlertIntervals("עד מחר", -1),
            };
        }

        /// <summary>
        /// With a null or empty zeroCaption the result has 8 entries; with a caption it has 9, and
        /// the first entry has 0 minutes. This is how the all-alerts menu gets its zero-minute
        /// choice.
        /// </summary>
        public static AlertIntervals[] PauseDisplayList(string zeroCaption)
        {
            List<AlertIntervals> l = new List<AlertIntervals>();

            if (!string.IsNullOrEmpty(zeroCaption))
                l.Add(new AlertIntervals(zeroCaption, 0));

            l.AddRange(new AlertIntervals[]
            {
                new AlertIntervals("אל תציק דקה", 1),
                new AlertIntervals("אל תציק 2 דקות", 2),
                new AlertIntervals("אל תציק 5 דקות", 5),
                new AlertIntervals("אל תציק 10 דקות", 10),
                new AlertIntervals("אל תציק 20 דקות", 20),
                new AlertIntervals("אל תציק 30 דקות", 30),
                new AlertIntervals("אל תציק 60 דקות", 60),
                new AlertIntervals("אל תציק עד מחר ", -1),
            });

            return l.ToArray();
        }
    }

    [TypeConverter(typeof (MziControlTypeConverter))]
    [MziControl("סטטוס התראות ",
        "מאפשר לראות מצב כל ההתראות , לערוך להוסיף ועוד",
        "__AlertCluster.png",
        MziControlUsage.General), NeededTool("Solvelin.Ace.UI.ItemChooser")]
    public class AlertsGrid : AceControlBase, ICoreClientBase
    {
        /// <summary>
        /// Stays null until the first successful load, and that null test is the signal to retry
        /// the load. After that, the same instance is refilled in place so the grid's DataSource
        /// never has to be reassigned.
        /// </summary>
        private BindingList<Alert> m_AlertBinding;
        private IContainer components;
        private GridEX m_GridEX;
        private BindingSource alertToEditBindingSource;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem tsMenuItemDel;
        private ToolStripMenuItem tsMenuItemEdit;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem tsMenuItemDelayChecked;
        private ToolStripMenuItem tsMenuItemDelayAll;
        private ToolStripMenuItem tsMenuItemDelayRemove;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread like the grid it updates.
        /// </summary>
        private Timer m_Timer = new Timer();

        public AlertsGrid()
        {
            InitializeComponent();

            // Styles only the items created by the designer. Pause items added afterwards get
            // their colors inside AddMenuItemsForIntrevals.
            contextMenuStrip1.Renderer = LanralinMenuManager.Instance.CreateMenuRenderer();
            DrawStyle mds = LanralinMenuManager.Instance.DrawStyle;
            foreach (ToolStripItem tsi in contextMenuStrip1.Items)
            {
                tsi.BackColor = mds.BackColor;
                tsi.ForeColor = mds.ForeColor;
            }

            // pause times available
            AddMenuItemsForIntrevals(tsMenuItemDelayChecked, mds, false);
            // The per-alert submenu gets no zero-minute entry, while the all-alerts submenu gets
            // one at the top.
            AddMenuItemsForIntrevals(tsMenuItemDelayAll, mds, true);

            CoreClient.Instance.RegisterCoreClientUser(this);
        }

        private void AddMenuItemsForIntrevals(ToolStripMenuItem parent, DrawStyle ds, bool all)
        {
            if (parent == null)
                return;

            foreach (AlertIntervals pt in AlertIntervals.PauseDisplayList(all ? "התראה מיידית (בטל השהייה)" : null))
            {
                ToolStripMenuItem tsiPause = new ToolStripMenuItem();
                // Combines the parent name with the minutes, for example "tsMenuItemDelayAll_5".
                // The name stays unique within a submenu because no list repeats a minute value.
                tsiPause.Name = string.Format("{0}_{1}", parent.Name, pt.Minutes);
                tsiPause.Text = pt.Caption;
                // Stores the minutes as a boxed int; both click handlers unbox it with an (int)
                // cast.
                tsiPause.Tag = pt.Minutes;
                if (all)
                    tsiPause.Click += tsMenuItemPauseAll_Click;
                else tsiPause.Click += tsMenuItemPauseCurrent_Click;

                tsiPause.BackColor = ds.BackColor;
                tsiPause.ForeColor = ds.ForeColor;
                parent.DropDownItems.Add(tsiPause);
            }
        }

        private void tsMenuItemPauseAll_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem tsi = sender as ToolStripMenuItem;
            if (tsi == null)
                return;

            // Minutes may be 0 or -1 here. Null is passed in place of an alert array, whereas the
            // per-alert handler passes a one-element array.
            int minutes = (int) tsi.Tag;
            AlertActionPerformer.Instance.ResetPauseDisplay(minutes, null);
        }

        private void tsMenuItemPauseCurrent_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem tsi = sender as ToolStripMenuItem;
            if (tsi == null)
                return;

            int minutes = (int)tsi.Tag;
            var alert = GetCurrentAlert();
            if (alert == null)
                return;

            AlertActionPerformer.Instance.ResetPauseDisplay(minutes, new AlertBase[] { alert });
        }

        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);

            if (firstTime)
            {
                // Subscribing only on first activation keeps the handler from being attached
                // twice; later activations just restart the timer.
                m_Timer.Interval = 1000;
                m_Timer.Tick += m_Timer_Tick;
            }

            m_Timer.Start();
        }

        public void OnConnected()
        {
            SetAlertsBindingList();
        }

        public void OnPermissions()
        {
        }

        private void SetAlertsBindingList()
        {
            // When called off the UI thread, for example from OnConnected, the method re-posts
            // itself through AceBar.BeginInvoke and returns. If that check throws, the load is
            // dropped silently, m_AlertBinding stays null, and the next tick retries.
            try
            {
                XMziBar br = MziGui.Application.AceBar;
                if (br != null
                    && br.InvokeRequired)
                {
                    var action = new System.Action(() => SetAlertsBindingList());
                    br.BeginInvoke(action);
                    return;
                }
            }
            catch
            {
                return;
            }

            // Prevents a second list from replacing the one the grid is already bound to.
            if (m_AlertBinding != null)
                return;

            var alerts = CoreClient.Instance.GetAlerts(null, true);
            // A null result leaves the binding null, so the timer retries once per second.
            if (alerts != null)
            {
                m_AlertBinding = new BindingList<Alert>(alerts.ToList());
                m_GridEX.DataSource = m_AlertBinding;
            }
        }

        protected override void OnControlDeactivated()
        {
            base.OnControlDeactivated();

            m_Timer.Stop();
        }

        protected override void OnSkinChanged()
        {
            DrawStyle ds = GetDrawStyle();

            ApplyDrawStyle(this, ds);
            ApplyDrawStyle(m_GridEX, ds);
            ApplyDrawStyle(m_GridEX.RowFormatStyle, ds);

            DrawStyle hds = GetDrawStyle("ColumnHeader");
            ApplyDrawStyle(m_GridEX.HeaderFormatStyle, hds);
            ApplyDrawStyle(m_GridEX.GroupRowFormatStyle, hds);

            // If the selected-row color matches the normal background, selection would be
            // invisible, so the normal colors are swapped instead. For example, white on black
            // becomes black on white for selected and focused cells, and the SelectedRow style is
            // skipped.
            hds = GetDrawStyle("SelectedRow");
            Color c = hds.BackColor;
            if (c.Equals(ds.BackColor))
            {
                c = ds.ForeColor;
                m_GridEX.SelectedFormatStyle.BackColor = m_GridEX.FocusCellFormatStyle.BackColor = c;
                c = ds.BackColor;
                m_GridEX.SelectedFormatStyle.ForeColor = m_GridEX.FocusCellFormatStyle.ForeColor = c;
                m_GridEX.SelectedFormatStyle.Font = ds.Font;
                return;
            }

            ApplyDrawStyle(m_GridEX.SelectedFormatStyle, hds);
            ApplyDrawStyle(m_GridEX.FocusCellFormatStyle, hds);
        }

        private void ApplyDrawStyle(Control c, DrawStyle ds)
        {
            c.BackColor = ds.BackColor;
            c.ForeColor = ds.ForeColor;
            c.Font = ds.Font;
        }

        private void ApplyDrawStyle(GridEXFormatStyle s, DrawStyle ds)
        {
            s.BackColor = ds.BackColor;
            s.ForeColor = ds.ForeColor;
            s.Font = ds.Font;
        }

        private void m_GridEX_RowDoubleClick(object sender, RowActionEventArgs e)
        {
            // Rows with a negative index are ignored.
            if (e.Row.RowIndex < 0)
                return;

            OpenAlertEditor(e.Row);
        }

        void m_Timer_Tick(object sender, EventArgs e)
        {
            // Until the first load succeeds, each tick only retries building the list.
            if (m_AlertBinding == null)
            {
                SetAlertsBindingList();
                return;
            }

            using (TimedLock.Lock(m_GridEX))
            {
                try
                {
                    // Remembers the current row by position so the cursor can be put back after
                    // the list is cleared and refilled.
                    int idx = -1;
                    if (m_GridEX.CurrentRow != null)
                        idx = m_GridEX.CurrentRow.RowIndex;

                    var alerts = CoreClient.Instance.GetAlerts(null, true);
                    // The list is cleared before the null check, so a null result empties the grid
                    // until a later tick.
                    m_AlertBinding.Clear();
                    if (alerts != null)
                    {
                        foreach (Alert a in alerts)
                            m_AlertBinding.Add(a);

                        // The cursor is restored by index, not by alert identity, so a reordered
                        // list leaves a different alert current.
                        if (idx >= 0)
                            m_GridEX.MoveToRowIndex(idx);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged, and the next tick tries again.
                    Logger.WriteVerboseException(ex, "On AlertGrid timer");
                }
            }
        }

        private void tsMenuItemEdit_Click(object sender, EventArgs e)
        {
            OpenAlertEditor(m_GridEX.CurrentRow);
        }

        private void OpenAlertEditor(GridEXRow row)
        {
            if (row == null || row.RowIndex < 0)
                return;

            Alert a = row.DataRow as Alert;
            if (a == null)
                return;

            // Alerts with Id 0 are not opened. The editor receives both the item id and the alert
            // id.
            if (a.Id == 0)
                return;

            AlertActionPerformer.Instance.OpenEditor(a.ItemId, a.Id, null);
        }

        private void tsMenuItemDel_Click(object sender, EventArgs e)
        {
            // The result is null when no valid row is current, and it is passed on as is.
            var alert = GetCurrentAlert();
            AlertActionPerformer.Instance.DeleteAlert(this, alert);
        }

        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var rows = m_GridEX.GetRows();
            // With no rows at all, the menu does not open.
            if (rows == null || rows.Length == 0)
            {
                e.Cancel = true;
                return;
            }

            GridEXRow current = m_GridEX.CurrentRow;
            bool hasRowSelection = current != null && current.RowIndex >= 0;

            // When the next-display cell holds this exact caption, the remove-pause item is
            // hidden. In every other case both pause items are shown. The cell text comes from
            // LoadingRow's TimeToNextDisplay value.
            if (hasRowSelection && Convert.ToString(current.Cells["TimeToNextDisplay"].Value) == "מיידי")
            {
                tsMenuItemDelayChecked.Visible = true;
                tsMenuItemDelayRemove.Visible = false;
            }
            else
            {
                tsMenuItemDelayChecked.Visible = true;
                tsMenuItemDelayRemove.Visible = true;
            }


            // The all-alerts pause submenu is enabled only while a data row is current.
            tsMenuItemDelayAll.Enabled = hasRowSelection;
        }

        private void m_GridEX_LoadingRow(object sender, RowLoadEventArgs e)
        {
            // Only record rows whose data is an Alert with a positive Id get computed cells.
            if (e.Row.RowType != RowType.Record)
                return;

            Alert a = e.Row.DataRow as Alert;
            if (a == null || a.Id <= 0)
                return;

            e.Row.Cells["TemplateCaption"].Value = a.TemplateInfo.Caption;

            DateTime now = DateTime.Now;
            string str = null;
            if (a.OccurTime.HasValue)
            {
                str = AlertActionPerformer.FormatTimeGap(now - a.OccurTime.Value, false);

                // A null CondVal appends one suffix and true appends another; false appends
                // nothing.
                if (a.CondVal == null)
                    str += " -מכיל שגיאה";
                else if (a.CondVal.Value)
                    str += " ועכשיו";

                e.Row.Cells["TimeFromOccurrence"].Value = str;
            }

            str = null;
            // For example, 15 becomes "15" plus the minutes word, and -1 gets its own caption. A
            // value of 0 or any other negative number leaves the cell null.
            if (a.ChecksInterval == -1)
                str = "עד מחר";
            else if (a.ChecksInterval > 0)
                str = a.ChecksInterval.ToString() + " דקות";
            e.Row.Cells["ChecksIntervalStr"].Value = str;

            // When there is no next check time, a true CondVal leaves the cell untouched. A next
            // check time in the past also leaves the cell untouched.
            if (a.NextCheckTime == null)
            {
                if (a.CondVal == null)
                    e.Row.Cells["TimeToNextCheck"].Value = "שגיאה";
                else if (!a.CondVal.Value)
                    e.Row.Cells["TimeToNextCheck"].Value = "בהתרחשות";
            }
            else if (a.NextCheckTime >= now)
            {
                // Because NextCheckTime is at or after now in this branch, the span passed is zero
                // or negative.
                str = AlertActionPerformer.FormatTimeGap(now - a.NextCheckTime.Value, true);
                if (a.AlertImmediate)
                {
                    if (a.CondVal != null)
                    {
                        if (!a.CondVal.Value)
                            str += " ובהתרחשות";
                    }
                }
                e.Row.Cells["TimeToNextCheck"].Value = str;
            }

            // Alerts created today show only the short time; older ones use the general "g" date
            // and time format.
            if (a.Created.Date == now.Date)
                str = a.Created.ToShortTimeString();
            else str = a.Created.ToString("g");
            e.Row.Cells["Created"].Value = str;

            // This pause text is what the context menu's Opening handler compares against.
            var ts = AlertActionPerformer.Instance.GetTimeToDisplay(a.Id);
            e.Row.Cells["TimeToNextDisplay"].Value = AlertActionPerformer.FormatTimeGap(ts, true);

            double dif = a.ValueDistance;
            // The distance is shown only when the template is not in change mode and the value is
            // finite.
            if (!a.TemplateInfo.ChangeMode
                && !Double.IsNaN(dif)
                && !Double.IsInfinity(dif))
            {
                e.Row.Cells["ValueDistance"].Value = dif;
            }
        }

        private void tsMenuItemResumeDisplayAlert_Click(object sender, EventArgs e)
        {
            Alert a = GetCurrentAlert();
            if (a == null)
                return;

            // Clears the pause for the current alert only; with no current alert nothing happens.
            AlertActionPerformer.Instance.ClearPauseDisplay(new AlertBase[] { a });
        }

        private void tsMenuItemResumeDisplayAll_Click(object sender, EventArgs e)
        {
            // Passes null rather than an alert array.
            AlertActionPerformer.Instance.ClearPauseDisplay(null);
        }

        private void tsMenuItemDelayRemove_Click(object sender, EventArgs e)
        {
            Alert a = GetCurrentAlert();
            if (a == null)
                return;

            AlertActionPerformer.Instance.ClearPauseDisplay(new AlertBase[] { a });
        }

        /// <summary>
        /// Returns null for no current row, a negative index, or a row whose data is not an Alert.
        /// </summary>
        private Alert GetCurrentAlert()
        {
            GridEXRow current = m_GridEX.CurrentRow;
            if (current == null || current.RowIndex < 0)
                return null;

            return current.DataRow as Alert;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops the timer, which is not held in components, so that no Tick runs against
                // the disposed grid.
                if (m_Timer != null)
                    m_Timer.Stop();

                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            Janus.Windows.GridEX.GridEXLayout m_GridEX_DesignTimeLayout = new Janus.Windows.GridEX.GridEXLayout();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AlertsGrid));
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsMenuItemEdit = new System.Windows.Forms.ToolStripMenuItem();
            this.tsMenuItemDel = new System.Windows.Forms.ToolStripMenuItem();
            this.tsMenuItemDelayChecked = new System.Windows.Forms.ToolStripMenuItem();
            this.tsMenuItemDelayRemove = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsMenuItemDelayAll = new System.Windows.Forms.ToolStripMenuItem();
            this.m_GridEX = new Janus.Windows.GridEX.GridEX();
            this.alertToEditBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_GridEX)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.alertToEditBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsMenuItemEdit,
            this.tsMenuItemDel,
            this.tsMenuItemDelayChecked,
            this.tsMenuItemDelayRemove,
            this.toolStripSeparator1,
            this.tsMenuItemDelayAll});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.contextMenuStrip1.Size = new System.Drawing.Size(230, 148);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // tsMenuItemEdit
            // 
            this.tsMenuItemEdit.Name = "tsMenuItemEdit";
            this.tsMenuItemEdit.Size = new System.Drawing.Size(229, 22);
            this.tsMenuItemEdit.Text = "ערוך התראה";
            this.tsMenuItemEdit.Click += new System.EventHandler(this.tsMenuItemEdit_Click);
            // 
            // tsMenuItemDel
            // 
            this.tsMenuItemDel.Name = "tsMenuItemDel";
            this.tsMenuItemDel.Size = new System.Drawing.Size(229, 22);
            this.tsMenuItemDel.Text = "מחק התראה";
            this.tsMenuItemDel.Click += new System.EventHandler(this.tsMenuItemDel_Click);
            // 
            // tsMenuItemDelayChecked
            // 
            this.tsMenuItemDelayChecked.Name = "tsMenuItemDelayChecked";
            this.tsMenuItemDelayChecked.Size = new System.Drawing.Size(229, 22);
            this.tsMenuItemDelayChecked.Text = "השהה תצוגה";
            // 
            // tsMenuItemDelayRemove
            // 
            this.tsMenuItemDelayRemove.Name = "tsMenuItemDelayRemove";
            this.tsMenuItemDelayRemove.Size = new System.Drawing.Size(229, 22);
            this.tsMenuItemDelayRemove.Text = "בטל השהייה";
            this.tsMenuItemDelayRemove.Click += new System.EventHandler(this.tsMenuItemDelayRemove_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(226, 6);
            // 
            // tsMenuItemDelayAll
            // 
            this.tsMenuItemDelayAll.Name = "tsMenuItemDelayAll";
            this.tsMenuItemDelayAll.Size = new System.Drawing.Size(229, 22);
            this.tsMenuItemDelayAll.Text = "השהה תצוגה לכל ההתראות";
            // 
            // m_GridEX
            // 
            this.m_GridEX.AllowColumnDrag = false;
            this.m_GridEX.AllowEdit = Janus.Windows.GridEX.InheritableBoolean.False;
            this.m_GridEX.CardBorders = false;
            this.m_GridEX.CellToolTip = Janus.Windows.GridEX.CellToolTip.RowObject;
            this.m_GridEX.ColumnAutoSizeMode = Janus.Windows.GridEX.ColumnAutoSizeMode.DataWidth;
            this.m_GridEX.ContextMenuStrip = this.contextMenuStrip1;
            this.m_GridEX.DataSource = this.alertToEditBindingSource;
            m_GridEX_DesignTimeLayout.LayoutString = resources.GetString("m_GridEX_DesignTimeLayout.LayoutString");
            this.m_GridEX.DesignTimeLayout = m_GridEX_DesignTimeLayout;
            this.m_GridEX.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_GridEX.ExpandableCards = false;
            this.m_GridEX.ExpandableGroups = Janus.Windows.GridEX.InheritableBoolean.False;
            this.m_GridEX.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.m_GridEX.FrozenColumns = 1;
            this.m_GridEX.GroupByBoxVisible = false;
            this.m_GridEX.HeaderFormatStyle.Appearance = Janus.Windows.GridEX.Appearance.Flat;
            this.m_GridEX.HeaderFormatStyle.TextAlignment = Janus.Windows.GridEX.TextAlignment.Far;
            this.m_GridEX.Location = new System.Drawing.Point(0, 0);
            this.m_GridEX.Name = "m_GridEX";
            this.m_GridEX.RowFormatStyle.TextAlignment = Janus.Windows.GridEX.TextAlignment.Near;
            this.m_GridEX.Size = new System.Drawing.Size(1157, 353);
            this.m_GridEX.TabIndex = 6;
            this.m_GridEX.ThemedAreas = Janus.Windows.GridEX.ThemedArea.None;
            this.m_GridEX.RowDoubleClick += new Janus.Windows.GridEX.RowActionEventHandler(this.m_GridEX_RowDoubleClick);
            this.m_GridEX.LoadingRow += new Janus.Windows.GridEX.RowLoadEventHandler(this.m_GridEX_LoadingRow);
            // 
            // alertToEditBindingSource
            // 
            this.alertToEditBindingSource.DataSource = typeof(Lanralin.Core.Alert);
            // 
            // AlertsGrid
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_GridEX);
            this.Name = "AlertsGrid";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Size = new System.Drawing.Size(1157, 353);
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_GridEX)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.alertToEditBindingSource)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
