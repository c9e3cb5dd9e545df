/*
 * Shows a top-most dialog listing alerts that have arrived and lets the user pause them for a
 * chosen number of minutes, or close and go to editing, deleting, the log, the status grid or the
 * alert's item. AddToList marshals itself onto the bar's UI thread, appends to m_Items under a
 * lock and rebuilds the checked list through SetListBox. The pause choice and the check marks
 * drive SetButtons, which swaps the close, edit and delete buttons for the two pause buttons. The
 * pause buttons record a CloseAction before closing. FormClosing reads that action and the chosen
 * minutes, passes the pause to AlertActionPerformer and then empties both lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
    {
    public class AlertsOccuredDailog : MziForm
        {
        /// <summary>
        /// Set by the two pause buttons just before Close. FormClosing reads it to choose between
        /// pausing nothing, only the checked alerts, or every alert. Load resets it to None on each
        /// showing.
        /// </summary>
        private enum CloseAction
            {
            None,
            PauseSelected,
            PauseAll
            }

        /// <summary>
        /// Holds every alert received since the dialog last closed, in arrival order, and is
        /// guarded by TimedLock on itself. The list box is always rebuilt from here, so alerts
        /// hidden by the idle filter are kept and reappear when the filter changes. FormClosing
        /// clears it.
        /// </summary>
        readonly List<AlertToShow> m_Items = new List<AlertToShow>();
        CloseAction m_CloseAction;
        /// <summary>
        /// Raised while ItemCheck clears the select-all box, so that
        /// m_SelectAllCheckBox_CheckedChanged does not respond by unchecking every row.
        /// </summary>
        bool m_IgnoreChecked;

        private IContainer components;
        private CheckedListBox m_MainListBox;
        private Panel panel1;
        private Button m_BtnDoForMarked;
        private Button m_BtnStatusGird;
        private Panel panel2;
        private CheckBox m_SelectAllCheckBox;
        private ComboBox m_PauseTimeComboBox;
        private Button m_BtnExit;
        private ToolTip m_ToolTip;
        private Button m_BtnEdit;
        private CheckBox m_ShowOccurredInIdle;
        private Button m_BtnPauseAll;
        private Button m_BtnAlertsLog;
        private Button m_BtnDel;

        public AlertsOccuredDailog()
            {
            InitializeComponent();

            // SelectedValue becomes the Minutes of the chosen entry. FormClosing treats 0 as "no
            // pause".
            m_PauseTimeComboBox.DataSource = AlertIntervals.PauseDisplayList("אל תציק...");
            m_PauseTimeComboBox.ValueMember = "Minutes";
            m_PauseTimeComboBox.DisplayMember = "Caption";
            m_SelectAllCheckBox.Checked = true;

            m_ToolTip.SetToolTip(m_BtnExit, "צא מבלי לבצע שינוי");
            m_ToolTip.SetToolTip(m_BtnDoForMarked, "צא והשהה את כל ההתראות שנבחרו לזמן המבוקש");
            m_ToolTip.SetToolTip(m_BtnPauseAll, "צא והשהה את כל ההתראות במערכת");
            m_ToolTip.SetToolTip(m_BtnEdit, "צא ופתח מסך עריכה על ההתראה בשורה המסומנת ");
            m_ToolTip.SetToolTip(m_BtnAlertsLog, "צא ופתח חלון לוג התראות ");
            m_ToolTip.SetToolTip(m_BtnStatusGird, "צא ופתח חלון סטטוס התראות ");

            // Applies the current skin once, then follows later changes. Dispose removes this
            // handler from the singleton so the form is not kept alive after it is closed.
            OnSkinChanged();
            AceSkinManager.Instance.CurrentSkinChanged += Instance_CurrentSkinChanged;
            }

        /// <summary>
        /// Converts the one-based screen number from the options to a zero-based index, and falls
        /// back to the first screen when the result is out of range. Example: a setting of 2 with
        /// two monitors gives 1. A setting of 3 with two monitors gives 2, which is out of range
        /// and becomes 0. A setting of 0 stays 0.
        /// </summary>
        protected override int GetScreenId()
            {
            int screenId = ((AceApplicationOptions)MziGui.Application.Options).AlertsScreenId;
            if (screenId > 0)
                screenId--;

            if (screenId < 0 || screenId >= Screen.AllScreens.Length)
                screenId = 0;
            return screenId;
            }

        /// <summary>
        /// Returns without adding anything if the form is disposed. When called off the bar's UI
        /// thread, it re-posts itself with BeginInvoke and returns at once, so the alerts are added
        /// later on the UI thread. Any exception while checking or posting drops the batch
        /// silently.
        /// </summary>
        internal void AddToList(List<AlertToShow> alerts)
            {
            if (IsDisposed)
                return;
            try
                {
                var bar = MziGui.Application.AceBar;
                if (bar?.InvokeRequired == true)
                    {
                    Action action = () =>
                    {
                        AddToList(alerts);
                    };
                    bar.BeginInvoke(action);
                    return;
                    }
                }
            catch
                {
                return;
                }
            // Appends first, then rebuilds every row from m_Items. Any check marks the user
            // changed by hand are lost and replaced by the select-all state.
            using (TimedLock.Lock(m_Items))
                {
                m_Items.AddRange(alerts);
                SetListBox();
                }
            }

        /// <summary>
        /// Rebuilds the rows from m_Items, inserting each at index 0 so the newest alert is on top.
        /// Example: m_Items [A, B, C] gives rows C, B, A. Alerts in pause display are skipped
        /// unless the idle box is checked. Each inserted row is checked while select-all is on, and
        /// the top row is selected. Callers hold the m_Items lock.
        /// </summary>
        private void SetListBox()
            {
            m_MainListBox.BeginUpdate();
            m_MainListBox.Items.Clear();
            foreach (var alert in m_Items)
                {
                if (m_ShowOccurredInIdle.Checked || !alert.InPauseDisplay)
                    {
                    m_MainListBox.Items.Insert(0, alert);
                    if (m_SelectAllCheckBox.Checked)
                        m_MainListBox.SetItemChecked(0, true);
                    }
                }
            if (m_MainListBox.Items.Count > 0)
                m_MainListBox.SelectedIndex = 0;
            m_MainListBox.EndUpdate();
            }

        /// <summary>
        /// Resets the state for each showing: select-all on, no close action, and the pause choice
        /// back to the entry whose value is 0.
        /// </summary>
        private void AlertsOccuredDailog_Load(object sender, EventArgs e)
            {
            m_SelectAllCheckBox.Checked = true;
            m_CloseAction = CloseAction.None;
            m_PauseTimeComboBox.SelectedValue = 0;
            }

        private void Instance_CurrentSkinChanged(object sender, SkinEventArgs e)
            {
            OnSkinChanged();
            }

        private void OnSkinChanged()
            {
            DrawStyle style = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);
            AceSkinManager.SimpleApplyDrawStyle(this, style);
            }

        /// <summary>
        /// Applies a pause only when the chosen value is nonzero and a pause button set
        /// m_CloseAction; other closes pause nothing. PauseAll passes null to ResetPauseDisplay,
        /// while PauseSelected passes the checked rows as AlertBase. SuspendActoins stays raised
        /// for the whole block and is lowered in finally, even when an exception is logged. Both
        /// lists are then emptied so the next showing starts blank.
        /// </summary>
        private void AlertsOccurDisplay_FormClosing(object sender, FormClosingEventArgs e)
            {
            try
                {
                AlertActionPerformer.Instance.SuspendActoins = true;
                AlertBase[] aa = null;
                // If nothing is selected, this cast throws. The exception is logged and the lists
                // are not cleared.
                var time = (int)m_PauseTimeComboBox.SelectedValue;
                if (time != 0)
                    {
                    if (m_CloseAction == CloseAction.PauseAll)
                        {
                        AlertActionPerformer.Instance.ResetPauseDisplay(time, null);
                        }
                    else if (m_CloseAction == CloseAction.PauseSelected)
                        {
                        using (TimedLock.Lock(m_Items))
                            {
                            aa = new AlertBase[m_MainListBox.CheckedItems.Count];
                            for (int i = 0; i < m_MainListBox.CheckedItems.Count; i++)
                                aa[i] = (AlertBase)m_MainListBox.CheckedItems[i];
                            }
                        AlertActionPerformer.Instance.ResetPauseDisplay(time, aa);
                        }
                    }
                using (TimedLock.Lock(m_Items))
                    {
                    m_MainListBox.Items.Clear();
                    m_Items.Clear();
                    }
                }
            catch (Exception ex)
                {
                AceLogger.WriteException(ex);
                }
            finally
                {
                AlertActionPerformer.Instance.SuspendActoins = false;
                }
            }

        /// <summary>
        /// Pause mode is on when an entry past the first is chosen and at least one row is checked.
        /// In that mode only the two pause buttons show. Otherwise close, edit and delete show, and
        /// the buttons that act on one row are enabled only while a row is selected. Example: index
        /// 2 chosen with three rows checked shows the pause buttons.
        /// </summary>
        private void SetButtons()
            {
            var resetPause = m_PauseTimeComboBox.SelectedIndex > 0 && m_MainListBox.CheckedIndices.Count > 0;
            m_BtnExit.Visible = m_BtnEdit.Visible = m_BtnDel.Visible = !resetPause;
            m_BtnStatusGird.Enabled = m_BtnAlertsLog.Enabled = m_BtnEdit.Enabled = m_BtnDel.Enabled =
                !resetPause && m_MainListBox.SelectedIndex > -1;
            m_BtnDoForMarked.Visible = m_BtnPauseAll.Visible = resetPause;
            }

        private void m_PauseTimeComboBox_SelectedIndexChanged(object sender, EventArgs e)
            {
            SetButtons();
            }

        /// <summary>
        /// Applies the box's state to every row except AlertToShow rows in pause display, which
        /// keep their current mark. Skipped while ItemCheck is clearing the box itself.
        /// </summary>
        private void m_SelectAllCheckBox_CheckedChanged(object sender, EventArgs e)
            {
            if (m_IgnoreChecked)
                return;
            var b = m_SelectAllCheckBox.Checked;
            for (int i = 0; i < m_MainListBox.Items.Count; i++)
                {
                var alert = m_MainListBox.Items[i] as AlertToShow;
                if (alert == null || !alert.InPauseDisplay)
                    m_MainListBox.SetItemChecked(i, b);
                }
            SetButtons();
            }

        private void m_MainListBox_SelectedIndexChanged(object sender, EventArgs e)
            {
            SetButtons();
            }

        private void m_BtnDoMarked_Click(object sender, EventArgs e)
            {
            m_CloseAction = CloseAction.PauseSelected;
            Close();
            }

        private void m_BtnPauseAll_Click(object sender, EventArgs e)
            {
            if (AceMessageBox.Show(this, AceMessageBoxButtons.OKCancel, AceMessageBoxResult.OK, "השהיית התראות", " ההשהייה תכלול גם ההתראות שאינן במסך זה!") != AceMessageBoxResult.OK)
                return;
            m_CloseAction = CloseAction.PauseAll;
            Close();
            }

        /// <summary>
        /// ItemCheck fires before the state changes, so CheckedItems still counts the row being
        /// unchecked. A count of 1 therefore means the last checked row is going, and the
        /// pause-selected button is hidden. Unchecking any row also clears select-all without
        /// re-running its handler. Does nothing while the first pause entry is chosen.
        /// </summary>
        private void m_MainListBox_ItemCheck(object sender, ItemCheckEventArgs e)
            {
            if (m_PauseTimeComboBox.SelectedIndex <= 0)
                return;
            if (e.NewValue == CheckState.Unchecked)
                {
                if (m_SelectAllCheckBox.Checked)
                    {
                    m_IgnoreChecked = true;
                    m_SelectAllCheckBox.Checked = false;
                    m_IgnoreChecked = false;
                    }
                if (m_MainListBox.CheckedItems.Count == 1)
                    {
                    m_BtnDoForMarked.Visible = false;
                    }
                }
            else
                m_BtnDoForMarked.Visible = true;
            }

        private void m_BtnExit_Click_1(object sender, EventArgs e)
            {
            Close();
            }

        /// <summary>
        /// Needs a selected row, although the selection is not passed on to the status control.
        /// </summary>
        private void m_BtnStatusGird_Click(object sender, EventArgs e)
            {
            if (m_MainListBox.SelectedIndex < 0)
                return;
            AlertActionPerformer.Instance.OpenStatusControl();
            Close();
            }

        private void m_EditBtn_Click(object sender, EventArgs e)
            {
            if (m_MainListBox.SelectedIndex < 0)
                return;
            AlertActionPerformer.Instance.OpenEditor(m_MainListBox.SelectedItem as AlertToShow);
            Close();
            }

        private void m_ShowOccurredInIdle_CheckedChanged(object sender, EventArgs e)
            {
            using (TimedLock.Lock(m_Items))
                {
                SetListBox();
                }
            }

        /// <summary>
        /// A cluster alert opens a floating FastGrid and hands it the cluster id as a simulated
        /// drop: a DataObject holding the id under the key Cluster is passed by reflection to the
        /// grid's non-public OnDragDrop. If that method is not found, the dialog stays open. Any
        /// other alert opens the details window for its item. The host control is the active
        /// control of the mesh under the cursor, or the bar when there is none.
        /// </summary>
        private void m_MainListBox_DoubleClick(object sender, EventArgs e)
            {
            if (m_MainListBox.SelectedIndex < 0)
                return;
            AlertBase alert = m_MainListBox.SelectedItem as AlertBase;
            if (alert == null || String.IsNullOrEmpty(alert.ItemId))
                return;
            Control c = GetControlFromActivePage();
            if (c == null)
                c = MziGui.Application.AceBar;

            var cluster = alert as AlertToShow;
            if (cluster != null && cluster.IsClusterAlert)
                {
                var dataObject = new DataObject();
                dataObject.SetData("Cluster", alert.ItemId);
                var grid = AceBase.OpenFloatingArticle(MziMesh.GetMesh(c), "Solvelin.Ace.UI.FastGrid", null, null, null);
                MethodInfo method = grid.GetType().GetMethod
                    (
                    "OnDragDrop",
                    BindingFlags.Instance | BindingFlags.NonPublic
                    );
                if (method == null)
                    return;
                var eventArgs = new DragEventArgs(dataObject, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
                method.Invoke(grid, new object[] { eventArgs });
                }
            else
                {
                Item item = new Item(alert.ItemId);
                DetailsWindow.Instance.Show(c, item, DetailsWindowType.Item, false);
                }
            Close();
            }

        private void m_BtnAlertsLog_Click(object sender, EventArgs e)
            {
            AlertActionPerformer.Instance.OpenOccurredLogControl();
            Close();
            }

        private void m_BtnDel_Click(object sender, EventArgs e)
            {
            if (m_MainListBox.SelectedIndex < 0)
                return;
            var alert = m_MainListBox.SelectedItem as AlertToShow;

            AlertActionPerformer.Instance.DeleteAlert(this, alert);
            Close();
            }

        /// <summary>
        /// Returns the first AceControlBase with ActiveStatus set in the mesh under the mouse
        /// cursor, or null when there is no mesh, no control list or no active control.
        /// </summary>
        private Control GetControlFromActivePage()
            {
            MziMesh mesh = MziControlHelper.GetMeshAtPoint(Cursor.Position);
            if (mesh == null)
                return null;

            List<IMziControl> mziControls = mesh.GetMziControls();

            if (mziControls != null)
                {
                for (int i = 0; i < mziControls.Count; i++)
                    {
                    AceControlBase control = mziControls[i] as AceControlBase;
                    if (control != null && control.ActiveStatus)
                        {
                        return control;
                        }
                    }
                }
            return null;
            }

        protected override void Dispose(bool disposing)
            {
            if (disposing && (components != null))
                {
                components.Dispose();
                }
            if (disposing)
                AceSkinManager.Instance.CurrentSkinChanged -= Instance_CurrentSkinChanged;
            base.Dispose(disposing);
            }

        private void InitializeComponent()
            {
            components = new Container();
            panel1 = new Panel();
            m_PauseTimeComboBox = new ComboBox();
            m_BtnDel = new Button();
            m_BtnExit = new Button();
            m_BtnEdit = new Button();
            m_BtnDoForMarked = new Button();
            m_BtnPauseAll = new Button();
            m_BtnStatusGird = new Button();
            panel2 = new Panel();
            m_BtnAlertsLog = new Button();
            m_SelectAllCheckBox = new CheckBox();
            m_ShowOccurredInIdle = new CheckBox();
            m_ToolTip = new ToolTip(components);
            m_MainListBox = new CheckedListBox();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            SuspendLayout();

            panel1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel1.Controls.Add(m_PauseTimeComboBox);
            panel1.Controls.Add(m_BtnDel);
            panel1.Controls.Add(m_BtnExit);
            panel1.Controls.Add(m_BtnEdit);
            panel1.Controls.Add(m_BtnDoForMarked);
            panel1.Controls.Add(m_BtnPauseAll);
            panel1.Location = new Point(7, 219);
            panel1.Name = "panel1";
            panel1.Size = new Size(416, 38);
            panel1.TabIndex = 15;

            m_PauseTimeComboBox.Anchor = AnchorStyles.Right;
            m_PauseTimeComboBox.DropDownHeight = 200;
            m_PauseTimeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_PauseTimeComboBox.DropDownWidth = 115;
            m_PauseTimeComboBox.FlatStyle = FlatStyle.Popup;
            m_PauseTimeComboBox.FormattingEnabled = true;
            m_PauseTimeComboBox.ItemHeight = 13;
            m_PauseTimeComboBox.Items.AddRange(new object[]
                {
                "אל תציק ...",
                "אל תציק 1 דקות",
                "אל תציק  2 דקות",
                "אל תציק 5 דקות",
                "אל תציק 10 דקות",
                "אל תציק 20 דקות",
                "אל תציק 60 דקות",
                "אל תציק לי עד מחר"
                });
            m_PauseTimeComboBox.Location = new Point(189, 6);
            m_PauseTimeComboBox.Name = "m_PauseTimeComboBox";
            m_PauseTimeComboBox.RightToLeft = RightToLeft.Yes;
            m_PauseTimeComboBox.Size = new Size(115, 21);
            m_PauseTimeComboBox.TabIndex = 17;
            m_PauseTimeComboBox.SelectedIndexChanged += m_PauseTimeComboBox_SelectedIndexChanged;

            m_BtnDel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_BtnDel.Location = new Point(310, 4);
            m_BtnDel.MinimumSize = new Size(30, 23);
            m_BtnDel.Name = "m_BtnDel";
            m_BtnDel.Size = new Size(50, 23);
            m_BtnDel.TabIndex = 21;
            m_BtnDel.Text = "מחק";
            m_BtnDel.UseVisualStyleBackColor = true;
            m_BtnDel.Click += m_BtnDel_Click;

            m_BtnExit.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_BtnExit.Location = new Point(0, 4);
            m_BtnExit.MinimumSize = new Size(60, 23);
            m_BtnExit.Name = "m_BtnExit";
            m_BtnExit.Size = new Size(102, 23);
            m_BtnExit.TabIndex = 15;
            m_BtnExit.Text = "סגור";
            m_BtnExit.UseVisualStyleBackColor = true;
            m_BtnExit.Click += m_BtnExit_Click_1;

            m_BtnEdit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_BtnEdit.Location = new Point(366, 4);
            m_BtnEdit.MinimumSize = new Size(30, 23);
            m_BtnEdit.Name = "m_BtnEdit";
            m_BtnEdit.Size = new Size(50, 23);
            m_BtnEdit.TabIndex = 16;
            m_BtnEdit.Text = "ערוך";
            m_BtnEdit.UseVisualStyleBackColor = true;
            m_BtnEdit.Click += m_EditBtn_Click;

            m_BtnDoForMarked.Anchor = AnchorStyles.Right;
            m_BtnDoForMarked.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 177);
            m_BtnDoForMarked.Location = new Point(310, 0);
            m_BtnDoForMarked.MinimumSize = new Size(60, 23);
            m_BtnDoForMarked.Name = "m_BtnDoForMarked";
            m_BtnDoForMarked.Size = new Size(106, 30);
            m_BtnDoForMarked.TabIndex = 16;
            m_BtnDoForMarked.Text = "בצע להתראות המסומנות";
            m_BtnDoForMarked.UseCompatibleTextRendering = true;
            m_BtnDoForMarked.UseVisualStyleBackColor = true;
            m_BtnDoForMarked.Visible = false;
            m_BtnDoForMarked.Click += m_BtnDoMarked_Click;

            m_BtnPauseAll.Anchor = AnchorStyles.Left;
            m_BtnPauseAll.AutoSize = true;
            m_BtnPauseAll.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 177);
            m_BtnPauseAll.Location = new Point(0, 0);
            m_BtnPauseAll.MinimumSize = new Size(60, 23);
            m_BtnPauseAll.Name = "m_BtnPauseAll";
            m_BtnPauseAll.Size = new Size(156, 30);
            m_BtnPauseAll.TabIndex = 20;
            m_BtnPauseAll.Text = "בצע לכל (!) ההתראות במערכת";
            m_BtnPauseAll.UseCompatibleTextRendering = true;
            m_BtnPauseAll.UseVisualStyleBackColor = true;
            m_BtnPauseAll.Visible = false;
            m_BtnPauseAll.Click += m_BtnPauseAll_Click;

            m_BtnStatusGird.Location = new Point(5, 3);
            m_BtnStatusGird.MinimumSize = new Size(60, 23);
            m_BtnStatusGird.Name = "m_BtnStatusGird";
            m_BtnStatusGird.Size = new Size(64, 23);
            m_BtnStatusGird.TabIndex = 14;
            m_BtnStatusGird.Text = "סטטוס";
            m_BtnStatusGird.UseCompatibleTextRendering = true;
            m_BtnStatusGird.UseVisualStyleBackColor = true;
            m_BtnStatusGird.Click += m_BtnStatusGird_Click;

            panel2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            panel2.Controls.Add(m_BtnAlertsLog);
            panel2.Controls.Add(m_BtnStatusGird);
            panel2.Controls.Add(m_SelectAllCheckBox);
            panel2.Controls.Add(m_ShowOccurredInIdle);
            panel2.Location = new Point(7, 1);
            panel2.Name = "panel2";
            panel2.Size = new Size(416, 29);
            panel2.TabIndex = 17;

            m_BtnAlertsLog.Location = new Point(75, 3);
            m_BtnAlertsLog.MinimumSize = new Size(60, 23);
            m_BtnAlertsLog.Name = "m_BtnAlertsLog";
            m_BtnAlertsLog.Size = new Size(64, 23);
            m_BtnAlertsLog.TabIndex = 20;
            m_BtnAlertsLog.Text = "לוג";
            m_BtnAlertsLog.UseCompatibleTextRendering = true;
            m_BtnAlertsLog.UseVisualStyleBackColor = true;
            m_BtnAlertsLog.Click += m_BtnAlertsLog_Click;

            m_SelectAllCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            m_SelectAllCheckBox.Location = new Point(336, 6);
            m_SelectAllCheckBox.Name = "m_SelectAllCheckBox";
            m_SelectAllCheckBox.Size = new Size(78, 19);
            m_SelectAllCheckBox.TabIndex = 18;
            m_SelectAllCheckBox.Text = "סמן הכל";
            m_SelectAllCheckBox.UseVisualStyleBackColor = true;
            m_SelectAllCheckBox.CheckedChanged += m_SelectAllCheckBox_CheckedChanged;

            m_ShowOccurredInIdle.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            m_ShowOccurredInIdle.Location = new Point(336, 7);
            m_ShowOccurredInIdle.Name = "m_ShowOccurredInIdle";
            m_ShowOccurredInIdle.Size = new Size(75, 17);
            m_ShowOccurredInIdle.TabIndex = 19;
            m_ShowOccurredInIdle.Text = "הצג כולל בהשהייה";
            m_ShowOccurredInIdle.UseVisualStyleBackColor = true;
            m_ShowOccurredInIdle.Visible = false;
            m_ShowOccurredInIdle.CheckedChanged += m_ShowOccurredInIdle_CheckedChanged;

            m_MainListBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_MainListBox.FormattingEnabled = true;
            m_MainListBox.Location = new Point(7, 32);
            m_MainListBox.Name = "m_MainListBox";
            m_MainListBox.Size = new Size(416, 184);
            m_MainListBox.TabIndex = 11;
            m_MainListBox.ItemCheck += m_MainListBox_ItemCheck;
            m_MainListBox.SelectedIndexChanged += m_MainListBox_SelectedIndexChanged;
            m_MainListBox.DoubleClick += m_MainListBox_DoubleClick;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(430, 259);
            Controls.Add(panel2);
            Controls.Add(panel1);
            Controls.Add(m_MainListBox);
            MinimizeBox = false;
            MinimumSize = new Size(250, 180);
            Name = "AlertsOccuredDailog";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.Manual;
            Text = "התראות שהתרחשו";
            TopMost = true;
            FormClosing += AlertsOccurDisplay_FormClosing;
            Load += AlertsOccuredDailog_Load;
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            panel2.ResumeLayout(false);
            ResumeLayout(false);
            }
        }
    }
