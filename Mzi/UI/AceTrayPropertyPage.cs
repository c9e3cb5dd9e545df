/*
 * Mirrors a tray's ShowClock and ShowSeconds values in two check boxes. Ticking a box writes to
 * the tray through the CheckedChanged handlers, and the tray's PropertyChanged event copies both
 * values back into the boxes. OnSelectedObjectChanged moves that subscription to the new tray and
 * loads its values; until it has run, the box handlers do nothing. The cached PropertyInfo objects
 * let ContainsProperty and SelectedProperty match a property to its box, which SelectedProperty
 * decides by keyboard focus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Page with two check boxes that edit ShowClock and ShowSeconds of an MziTray, kept in sync
    /// both ways.
    /// </summary>
    public class AceTrayPropertyPage : AcePropertyPage
    {
        private CheckBox m_ShowClock;
        private CheckBox m_ShowSeconds;
        private MziTray m_SelectedAceTray;

        private PropertyInfo m_ShowClockPI;
        private PropertyInfo m_ShowSecondsPI;

        public AceTrayPropertyPage()
            : base(typeof(MziTray))
        {
            InitializeComponent();

            // ContainsProperty and SelectedProperty compare against these two instances with
            // Equals, so a match needs the tray type's own ShowClock or ShowSeconds property.
            m_ShowClockPI = typeof(MziTray).GetProperty("ShowClock");
            m_ShowSecondsPI = typeof(MziTray).GetProperty("ShowSeconds");

            m_ShowClock.CheckedChanged += new EventHandler(HandleShowClockCheckedChanged);
            m_ShowClock.MouseHover += new EventHandler(HandleShowClockMouseHover);
            m_ShowClock.Focus();

            m_ShowSeconds.CheckedChanged += new EventHandler(HandleShowSecondsCheckedChanged);
            m_ShowSeconds.MouseHover += new EventHandler(HandleShowSecondsMouseHover);
        }

        /// <summary>
        /// Hovering moves focus to the box, so SelectedProperty then reports the property under the
        /// mouse.
        /// </summary>
        void HandleShowSecondsMouseHover(object sender, EventArgs e)
        {
            m_ShowSeconds.Focus();
        }

        void HandleShowClockMouseHover(object sender, EventArgs e)
        {
            m_ShowClock.Focus();
        }

        void HandleShowSecondsCheckedChanged(object sender, EventArgs e)
        {
            // Check box events before any tray is selected are ignored.
            if (m_SelectedAceTray == null)
                return;
            // If the tray raises PropertyChanged, both boxes are set back to the tray's values.
            // Setting Checked to the value it already has raises no CheckedChanged, so this does
            // not loop.
            m_SelectedAceTray.ShowSeconds = m_ShowSeconds.Checked;
        }

        void HandleShowClockCheckedChanged(object sender, EventArgs e)
        {
            if (m_SelectedAceTray == null)
                return;
            m_SelectedAceTray.ShowClock = m_ShowClock.Checked;
        }

        // When the object referenced by SelectedObject is altered.
        void HandleSelectedAceTrayPropertyChanged(object sender, EventArgs e)
        {
            // This runs only after OnSelectedObjectChanged has subscribed to a tray, so
            // m_SelectedAceTray is set here.
            m_ShowClock.Checked = m_SelectedAceTray.ShowClock;
            m_ShowSeconds.Checked = m_SelectedAceTray.ShowSeconds;
        }

        protected override void OnSelectedObjectChanged()
        {
            // Unsubscribe from the previous tray so its changes no longer update this page.
            if (m_SelectedAceTray != null)
            {
                m_SelectedAceTray.PropertyChanged -= HandleSelectedAceTrayPropertyChanged;
            }

            m_SelectedAceTray = m_SelectedObject as MziTray;
            // Clearing the selection to null fails here and at the subscription below, because
            // only a tray is expected.
            Trace.Assert(m_SelectedAceTray != null);

            m_SelectedAceTray.PropertyChanged += HandleSelectedAceTrayPropertyChanged;

            // The tray is already stored, so any CheckedChanged raised by these two lines writes
            // the same value back to it.
            m_ShowClock.Checked = m_SelectedAceTray.ShowClock;
            m_ShowSeconds.Checked = m_SelectedAceTray.ShowSeconds;

            m_ShowClock.Focus();
        }

        public override bool ContainsProperty(PropertyInfo pi)
        {
            // A null pi throws here.
            if (pi.Equals(m_ShowClockPI) || pi.Equals(m_ShowSecondsPI))
                return true;
            return false;
        }

        // Allow appealing the fields focus defined for application's needs.
        public override PropertyInfo SelectedProperty
        {
            get
            {
                if (m_ShowClock.Focused)
                    return m_ShowClockPI;
                if (m_ShowSeconds.Focused)
                    return m_ShowSecondsPI;
                // Focus on anything other than the two boxes reports no property.
                return null;
            }
            // Moves focus to the matching check box; unknown properties are ignored and null
            // throws.
            set
            {
                if (value.Equals(m_ShowClockPI))
                {
                    m_ShowClock.Focus();
                    return;
                }
                if (value.Equals(m_ShowSecondsPI))
                {
                    m_ShowSeconds.Focus();
                    return;
                }
            }
        }

        private void InitializeComponent()
        {
            this.m_ShowClock = new System.Windows.Forms.CheckBox();
            this.m_ShowSeconds = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // m_ShowClock
            // 
            this.m_ShowClock.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.m_ShowClock.Location = new System.Drawing.Point(3, 3);
            this.m_ShowClock.Name = "m_ShowClock";
            this.m_ShowClock.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_ShowClock.Size = new System.Drawing.Size(81, 24);
            this.m_ShowClock.TabIndex = 0;
            this.m_ShowClock.Text = "הצג שעון";
            this.m_ShowClock.UseVisualStyleBackColor = false;
            // 
            // m_ShowSeconds
            // 
            this.m_ShowSeconds.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.m_ShowSeconds.Location = new System.Drawing.Point(3, 33);
            this.m_ShowSeconds.Name = "m_ShowSeconds";
            this.m_ShowSeconds.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_ShowSeconds.Size = new System.Drawing.Size(81, 24);
            this.m_ShowSeconds.TabIndex = 1;
            this.m_ShowSeconds.Text = "הצג שניות";
            this.m_ShowSeconds.UseVisualStyleBackColor = true;
            // 
            // AceTrayPropertyPage
            // 
            this.Controls.Add(this.m_ShowSeconds);
            this.Controls.Add(this.m_ShowClock);
            this.MinimumSize = new System.Drawing.Size(87, 57);
            this.Name = "AceTrayPropertyPage";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Size = new System.Drawing.Size(87, 57);
            this.ResumeLayout(false);

        }
    }
}
