/*
 * Shows a live table of service statuses in a popup window. On Load the grid is filled once, and
 * then a one-second WinForms timer refills it until the form closes, when the timer is stopped and
 * disposed. The window title gets the overall status text. The skin is applied in the constructor
 * and again on each application skin-change event. Pressing Escape in the grid closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Lanralin;

namespace Solvelin.Ace.UI
{
    public partial class SystemStatusPopup : Form
    {
        #region Member Variables
        /// <summary>
        /// Created in Load and disposed in FormClosed, so it is null before Load runs.
        /// </summary>
        System.Windows.Forms.Timer m_Timer;
        #endregion

        #region Constructors
        public SystemStatusPopup ()
        {
            InitializeComponent ();
            // Styles the form before it is first shown; the subscription below covers later skin
            // changes.
            OnSkinChanged ();
            MziGui.Application.CurrentSkinChanged += new
                SkinEventHandler (HandleCurrentSkinChanged);
        }
        #endregion

        #region Event Handling
        private void SystemStatusPopup_Load (object sender, EventArgs e)
        {
            // Fills the grid right away instead of leaving it empty until the first tick.
            DisplayStatus ();

            // create timer
            m_Timer = new System.Windows.Forms.Timer ();
            // With 1000 ms the grid is rebuilt once per second, and Tick runs on the UI thread, so
            // DisplayStatus can touch controls directly.
            m_Timer.Interval = 1000;    // ms
            m_Timer.Tick += new EventHandler (M_Timer_Tick);
            m_Timer.Start ();
        }
        private void M_Timer_Tick (object sender, EventArgs e)
        {
            DisplayStatus ();
        }
        private void DisplayStatus ()
        {
            LanralinServiceStatus ass = LanralinSystemStatus.GetSystemStatus ();
            // A null overall status leaves the previous title in place.
            if (null != ass)
            {
                this.Text = "סטטוס מערכת - " + ass.Display;
            }

            // Rows are rebuilt from scratch on each call, so any row selection is lost at every
            // refresh.
            m_Grid.Rows.Clear ();
            foreach (LanralinServiceStatus ss in LanralinSystemStatus.ServiceStatuses.ToArray ())
            {
                // The values must stay in the same order as the six designer columns.
                m_Grid.Rows.Add (new Object [] 
                {
                    ss.Service,
                    ss.SubService,
                    ss.Priority,
                    ss.Status,
                    ss.Display,
                    ss.FullStatus
                });
            }
        }
        private void SystemStatusPopup_FormClosed (object sender, FormClosedEventArgs e)
        {
            // Relies on Load having created the timer.
            m_Timer.Stop ();
            m_Timer.Dispose ();
        }
        #endregion

        #region Skin Support
        private void HandleCurrentSkinChanged (object sender, EventArgs e)
        {
            OnSkinChanged ();
        }
        private void OnSkinChanged ()
        {
            DrawStyle drawStyle = MziGui.Application.GetDrawStyle (this);
			DrawStyle.ApplyDrawStyle (this, drawStyle);

            // special handling of grid
            this.m_Grid.BackgroundColor = drawStyle.BackColor;
			DrawStyle.ApplyDrawStyle (this, drawStyle);
			this.m_Grid.DefaultCellStyle.BackColor = drawStyle.BackColor;
			this.m_Grid.DefaultCellStyle.ForeColor = drawStyle.ForeColor;
        }

        private void ApplyDrawStyle (Control c, DrawStyle ds)
        {
            c.BackColor = ds.BackColor;
            c.ForeColor = ds.ForeColor;
            c.Font = ds.Font;
        }

        private void m_Grid_KeyDown (object sender, KeyEventArgs e)
        {
            // The grid fills the whole form and is its only control, so it is the one that
            // receives key presses.
            if (e.KeyCode == Keys.Escape)
            {
                this.Close ();
            }
        }
        #endregion
    }
}
