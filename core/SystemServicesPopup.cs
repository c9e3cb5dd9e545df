/*
 * Shows a live table of service statuses from LanralinSystemStatus, rebuilding every row once a
 * second from a timer started on Load. While filling, it remembers the row of the dealer token
 * service, and double-clicking that row opens a DealerInfoPopup. Closing stops and unhooks the
 * timer, and the closed event disposes it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Lanralin.Core
{
    public partial class SystemServicesPopup : Form
    {
        private System.Windows.Forms.Timer m_Timer;
        /// <summary>
        /// -1 means no dealer token row has been seen yet.
        /// </summary>
        private int m_DealerStatusIndex = -1;

        public SystemServicesPopup()
        {
            InitializeComponent();
        }

        private void SystemServicesPopup_Load(object sender, EventArgs e)
        {
            FillData();
            SetTimer();
        }

        private void SetTimer()
        {
            m_Timer = new System.Windows.Forms.Timer();
            m_Timer.Tick += new EventHandler(M_Timer_Tick);
            // Interval in milliseconds.
            m_Timer.Interval = 1000;
            m_Timer.Start();
        }

        void M_Timer_Tick(object sender, EventArgs e)
        {
            FillData();
        }

        private void FillData()
        {
            // Rows are cleared first, so a null list leaves the grid empty.
            this.dataGridView1.Rows.Clear();

            List<LanralinServiceStatus> list = LanralinSystemStatus.ServiceStatuses;
            if (list == null)
            {
                return;
            }

            foreach (LanralinServiceStatus status in list)
            {
                this.dataGridView1.Rows.Add(status.Service, status.SubService, status.Priority, status.Status, status.Display, status.FullStatus);

                if (status.Service == "dealer" && status.SubService == "token")
                {
                    // Because AllowUserToAddRows is false, the last row is the one just added.
                    m_DealerStatusIndex = this.dataGridView1.RowCount - 1;
                }
            }
        }

        private void SystemServicesPopup_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_Timer.Dispose();
        }

        private void SystemServicesPopup_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stopping and unhooking here keeps a tick from refilling the grid while the form
            // closes; disposal waits for FormClosed.
            m_Timer.Stop();
            m_Timer.Tick -= new EventHandler(M_Timer_Tick);
        }

        private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Open dealer infomation for current , logged in dealer
            if (m_DealerStatusIndex == -1 || m_DealerStatusIndex != e.RowIndex)
            {
                return;
            }

            //Display dealer info...
            DealerInfoPopup popup = new DealerInfoPopup();
            popup.Show(this);
        }
    }
}
