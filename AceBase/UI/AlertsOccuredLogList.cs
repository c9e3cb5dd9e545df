/*
 * Shows a growing log of alerts fetched from the core client, polling once a second while the
 * control is active. Each fetch asks only for alerts newer than the latest occurrence time already
 * seen and inserts them at the top. Activation fetches at once and starts the timer, and
 * deactivation stops it. Double-clicking a row opens that alert in the editor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
    {
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControl("לוג התראות שהתרחשו ", "מאפשר לראות לוג התראות שהתרחשו מתחילת היום", "__AlertCluster.png")]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    public class AlertsOccuredLogList : AceControlBase
        {
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread. Its handler is attached only on
        /// the first activation, so reactivating does not add a second one.
        /// </summary>
        Timer m_Timer = new Timer();

        /// <summary>
        /// Cursor for incremental fetches. It starts at DateTime.MinValue and is replaced by each
        /// response's MaxOccurredTime.
        /// </summary>
        DateTime m_LastFecthTime;

        private IContainer components;
        private ListBox m_MainListBox;

        public AlertsOccuredLogList()
            {
            InitializeComponent();
            OnSkinChanged();
            AceSkinManager.Instance.CurrentSkinChanged += Instance_CurrentSkinChanged;
            }

        protected override void OnControlActivate(bool firstTime)
            {
            base.OnControlActivate(firstTime);
            if (firstTime)
                {
                m_Timer.Interval = 1000;
                m_Timer.Tick += m_Timer_Tick;
                }
            AddNewAlerts();
            m_Timer.Start();
            }

        protected override void OnControlDeactivated()
            {
            base.OnControlDeactivated();
            m_Timer.Stop();
            }

        private void Instance_CurrentSkinChanged(object sender, SkinEventArgs e)
            {
            OnSkinChanged();
            }

        protected override void OnSkinChanged()
            {
            DrawStyle style = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);
            AceSkinManager.SimpleApplyDrawStyle(this, style);
            }

        private void m_Timer_Tick(object sender, EventArgs e)
            {
            AddNewAlerts();
            }

        /// <summary>
        /// A null response leaves the cursor and the rows unchanged. An empty batch clears the rows
        /// only when the returned max time is MinValue; otherwise the existing rows are kept. For a
        /// non-empty batch, each alert is inserted at index 0, so a batch [A, B] shows B above A
        /// above older rows, and the top row is then selected.
        /// </summary>
        public void AddNewAlerts()
            {
            var list = CoreClient.Instance.GetAlertsOccurred(m_LastFecthTime);

            if (list == null)
                return;
            m_LastFecthTime = list.MaxOccurredTime;
            var a = list.Alerts;
            using (TimedLock.Lock(m_MainListBox))
                {
                if (a == null || a.Length == 0)
                    {
                    if (m_LastFecthTime == DateTime.MinValue)
                        {
                        m_MainListBox.BeginUpdate();
                        m_MainListBox.Items.Clear();
                        m_MainListBox.EndUpdate();
                        }
                    return;
                    }
                m_MainListBox.BeginUpdate();
                foreach (var alert in a)
                    {
                    m_MainListBox.Items.Insert(0, alert);
                    }
                m_MainListBox.SelectedIndex = 0;
                m_MainListBox.EndUpdate();
                }
            }

        /// <summary>
        /// The item is null when no row is selected or the row is not an AlertToShow. It is still
        /// passed to OpenEditor.
        /// </summary>
        private void m_MainListBox_DoubleClick(object sender, EventArgs e)
            {
            AlertToShow item;
            using (TimedLock.Lock(m_MainListBox))
                {
                item = m_MainListBox.SelectedItem as AlertToShow;
                }
            AlertActionPerformer.Instance.OpenEditor(item);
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
            m_MainListBox = new ListBox();
            SuspendLayout();

            m_MainListBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_MainListBox.DisplayMember = "FullMessage";
            m_MainListBox.FormattingEnabled = true;
            m_MainListBox.Location = new Point(9, 11);
            m_MainListBox.Name = "m_MainListBox";
            m_MainListBox.Size = new Size(412, 472);
            m_MainListBox.TabIndex = 11;
            m_MainListBox.ValueMember = "Id";
            m_MainListBox.DoubleClick += m_MainListBox_DoubleClick;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(m_MainListBox);
            MinimumSize = new Size(250, 180);
            Name = "AlertsOccuredLogList";
            RightToLeft = RightToLeft.Yes;
            Size = new Size(430, 495);
            ResumeLayout(false);
            }
        }
    }
