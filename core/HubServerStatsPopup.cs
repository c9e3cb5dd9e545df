/*
 * A Windows Forms window that lists per-client statistics from the hub server in a grid and
 * refreshes it once per second. When the form loads, a timer starts. Each tick rebuilds the grid
 * from the XML snapshot returned by NorvaNoServer.Instance.HubServerStats.GetStats(), turning each
 * Client element's attributes into one typed row. The rebuild keeps the user's selected row and
 * sort column across refreshes. Closing the form stops the timer, and double-clicking a row opens
 * a HubUserStatsPopup for that client using four of its cells, two of which are hidden columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using Lanralin.Core.HubManagers;

namespace Lanralin.Core
{
    public class HubServerStatsPopup : Form
    {
        /// <summary>
        /// Created in the Load handler rather than the constructor, and stopped in the FormClosed
        /// handler.
        /// </summary>
        Timer m_Timer;
        public HubServerStatsPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to Load in InitializeComponent. The 1000 ms interval gives one grid rebuild per
        /// second, and a Windows Forms timer ticks on the UI thread, so FillStats can touch the
        /// grid directly.
        /// </summary>
        void HubServerStatsPopup_Load(object sender, EventArgs e)
        {
            m_Timer = new Timer();
            m_Timer.Tick += new System.EventHandler(this.M_Timer_Tick);
            m_Timer.Interval = 1000;
            m_Timer.Start();
        }

        void M_Timer_Tick(object sender, EventArgs e)
        {
            // A tick that arrives while the form is being torn down would otherwise rebuild a grid
            // that is being disposed.
            if (this.Disposing || this.IsDisposed)
                return;

            this.FillStats();
        }

        /// <summary>
        /// Rebuilds every row from scratch. It captures the sort column, sort order and selected
        /// client first, because Rows.Clear discards the selection and the new rows arrive in XML
        /// order.
        /// </summary>
        void FillStats()
        {
            var sortColumn = m_Grid.SortedColumn;
            var sortOrder = m_Grid.SortOrder;
      
            // The selection key is the first cell (user), or the second cell (address) when the
            // user is empty. It is later matched against either field of each new row.
            string selClient = null;
            DataGridViewSelectedRowCollection selRows = m_Grid.SelectedRows;
            if (selRows != null && selRows.Count > 0)
            {
                selClient = selRows[0].Cells[0].Value?.ToString();
                if (string.IsNullOrEmpty(selClient))
                    selClient = selRows[0].Cells[1].Value?.ToString();
            }

            // Clearing happens before the fetch, so a null snapshot leaves the grid empty until a
            // later tick returns data.
            m_Grid.Rows.Clear();
                    
            var stats = NorvaNoServer.Instance.HubServerStats?.GetStats();
            if (stats == null)
                return;

            // Descendants finds Client elements at any depth and returns an empty sequence rather
            // than null, so an empty snapshot simply adds no rows.
            var clients = stats.Descendants("Client");
            if (clients == null)
                return;


            foreach (var client in clients)
            {
                // Counts Table elements at any depth under this client. For example, three nested
                // tables show 3 in the Tables column.
                var tables = client.Descendants("Table");
                int tablesCnt = 0;
                if(tables != null)
                    tablesCnt =tables.Count();

                // Every attribute read in this loop must be present, because a missing one makes
                // Attribute return null and .Value throws. TryParse only covers values that are
                // present but unparsable, which fall back to 0 or DateTime.MinValue.
                var user = client.Attribute("Name").Value;
                var address = client.Attribute("Address").Value;


                double bytes;
                if (!double.TryParse(client.Attribute("Total").Value, out bytes))
                    bytes = 0;

                double speed;
                if (!double.TryParse(client.Attribute("Speed").Value, out speed))
                    speed = 0;

                double prevSpeed;
                if (!double.TryParse(client.Attribute("PrevSpeed").Value, out prevSpeed))
                    prevSpeed = 0;

                int sendUpdatesLeft;
                if (!int.TryParse(client.Attribute("SendUpdatesLeft").Value, out sendUpdatesLeft))
                    sendUpdatesLeft = 0;

                int sendPrevUpdatesLeft;
                if (!int.TryParse(client.Attribute("SendMaxUpdatesLeft").Value, out sendPrevUpdatesLeft))
                    sendPrevUpdatesLeft = 0;


                double sendDelay;
                if (!double.TryParse(client.Attribute("SendDelay").Value, out sendDelay))
                    sendDelay = 0;

                double sendPrevDelay;
                if (!double.TryParse(client.Attribute("SendMaxDelay").Value, out sendPrevDelay))
                    sendPrevDelay = 0;

                double sendMaxDelay;
                if (!double.TryParse(client.Attribute("SendMaxDelayEver").Value, out sendMaxDelay))
                    sendMaxDelay = 0;

                DateTime sendMaxDelayTime;
                // DateTime.MinValue marks an unparsable timestamp, so such rows show that value
                // instead of being skipped.
                if (!DateTime.TryParse(client.Attribute("SendMaxDelayEverTime").Value, out sendMaxDelayTime))
                    sendMaxDelayTime = DateTime.MinValue;


                int blocked;
                if (!int.TryParse(client.Attribute("Blocked").Value, out blocked))
                    blocked = 0;

                long blockedTime;
                if (!Int64.TryParse(client.Attribute("LastBlockedTime").Value, out blockedTime))
                    blockedTime = 0;


                int aliveUpdatesLeft;
                if (!int.TryParse(client.Attribute("AliveUpdatesLeft").Value, out aliveUpdatesLeft))
                    aliveUpdatesLeft = 0;

                int alivePrevUpdatesLeft;
                if (!int.TryParse(client.Attribute("AliveMaxUpdatesLeft").Value, out alivePrevUpdatesLeft))
                    alivePrevUpdatesLeft = 0;


                double aliveDelay;
                if (!double.TryParse(client.Attribute("AliveDelay").Value, out aliveDelay))
                    aliveDelay = 0;

                double alivePrevDelay;
                if (!double.TryParse(client.Attribute("AliveMaxDelay").Value, out alivePrevDelay))
                    alivePrevDelay = 0;

                double aliveMaxDelay;
                if (!double.TryParse(client.Attribute("AliveMaxDelayEver").Value, out aliveMaxDelay))
                    aliveMaxDelay = 0;

                DateTime aliveMaxDelayTime;
                if (!DateTime.TryParse(client.Attribute("AliveMaxDelayEverTime").Value, out aliveMaxDelayTime))
                    aliveMaxDelayTime = DateTime.MinValue;



                // The 23 values are positional and must stay in the same order as the 23 columns
                // added in InitializeComponent. Inserting a value here without a matching column
                // shifts every later cell. Token and StartAt are stored as raw strings because the
                // double-click handler reads them back with "as string".
                m_Grid.Rows.Add(new object[] { 
                    user, 
                    address,
                    client.Attribute("Version").Value,
                    client.Attribute("Token").Value,
                    client.Attribute("StartAt").Value,  
                    tablesCnt, 
                    bytes,
                    speed,
                    prevSpeed,

                    blocked,
                    blockedTime,

                    sendUpdatesLeft,
                    sendPrevUpdatesLeft,

                    sendDelay,
                    sendPrevDelay,
                    sendMaxDelay,
                    sendMaxDelayTime,
                    
                    aliveUpdatesLeft,
                    alivePrevUpdatesLeft,

                    aliveDelay,
                    alivePrevDelay,
                    aliveMaxDelay,
                    aliveMaxDelayTime,
                    });


                // Restores the selection captured before the clear. For example, if the saved row
                // had an empty user cell, selClient holds its address and matches through the
                // address comparison.
                if (selClient != null)
                {
                    if (selClient == user || selClient == address)
                    {
                        m_Grid.Rows[m_Grid.Rows.Count - 1].Selected = true;
                    }
                }
            }




            // Reapplies the previous sort. Any order other than Ascending maps to Descending, and
            // nothing is sorted if no column was sorted before.
            if(sortColumn != null)
                m_Grid.Sort(sortColumn, (sortOrder == SortOrder.Ascending) ? 
                    System.ComponentModel.ListSortDirection.Ascending:
                    System.ComponentModel.ListSortDirection.Descending);
        }

        /// <summary>
        /// Without this, the timer would keep calling FillStats after the window closes.
        /// </summary>
        private void HubServerStatsPopup_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_Timer.Stop();
        }

        /// <summary>
        /// Header double-clicks report RowIndex -1, which the bounds check rejects. The handler
        /// also gives up when the user cell is not a string. Each double-click opens a separate,
        /// non-modal HubUserStatsPopup.
        /// </summary>
        void m_Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= m_Grid.Rows.Count)
                return;

            var row = m_Grid.Rows[e.RowIndex];
            if (row == null)
                return;
            var user = row.Cells[this.m_ColumnUser.Name].Value as string;
            if (user == null)
                return;
            var address = row.Cells[this.m_ColumnAddress.Name].Value as string;
            var token = row.Cells[this.m_ColumnToken.Name].Value as string;
            var startAt = row.Cells[this.m_ColumnStartTime.Name].Value as string;

            HubUserStatsPopup stats = new HubUserStatsPopup(
                 user, address, token, startAt);

            stats.Show();
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Releases the designer container before the base form disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the grid with 23 text columns, single full-row selection and programmatic-only
        /// editing. It hides Token and StartAt, and wires the double-click, Load and FormClosed
        /// handlers. The column order set by AddRange defines the indices that FillStats relies on,
        /// with user at index 0 and address at index 1.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_Grid = new System.Windows.Forms.DataGridView();
            this.m_ColumnUser = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAddress = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnToken = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnStartTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnTables = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnBytes = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSpeed = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnPrevSpeed = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnBlocked = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnBlockedTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendUpdatesLeft = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendPrevUpdates = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendPrevDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendMaxDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendMaxDelayTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveUpdatesLeft = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAlivePrevUpdates = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAlivePrevDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveMaxDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveMaxDelayTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.m_Grid)).BeginInit();
            this.SuspendLayout();
            // 
            // m_Grid
            // 
            this.m_Grid.AllowUserToAddRows = false;
            this.m_Grid.AllowUserToDeleteRows = false;
            this.m_Grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_Grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.m_ColumnUser,
            this.m_ColumnAddress,
            this.m_ColumnVersion,
            this.m_ColumnToken,
            this.m_ColumnStartTime,
            this.m_ColumnTables,
            this.m_ColumnBytes,
            this.m_ColumnSpeed,
            this.m_ColumnPrevSpeed,
            this.m_ColumnBlocked,
            this.m_ColumnBlockedTime,
            this.m_ColumnSendUpdatesLeft,
            this.m_ColumnSendPrevUpdates,
            this.m_ColumnSendDelay,
            this.m_ColumnSendPrevDelay,
            this.m_ColumnSendMaxDelay,
            this.m_ColumnSendMaxDelayTime,
            this.m_ColumnAliveUpdatesLeft,
            this.m_ColumnAlivePrevUpdates,
            this.m_ColumnAliveDelay,
            this.m_ColumnAlivePrevDelay,
            this.m_ColumnAliveMaxDelay,
            this.m_ColumnAliveMaxDelayTime});
            this.m_Grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_Grid.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.m_Grid.Location = new System.Drawing.Point(0, 0);
            this.m_Grid.MultiSelect = false;
            this.m_Grid.Name = "m_Grid";
            this.m_Grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.m_Grid.Size = new System.Drawing.Size(1114, 443);
            this.m_Grid.TabIndex = 0;
            this.m_Grid.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.m_Grid_CellDoubleClick);
            // 
            // m_ColumnUser
            // 
            this.m_ColumnUser.Frozen = true;
            this.m_ColumnUser.HeaderText = "Client";
            this.m_ColumnUser.Name = "m_ColumnUser";
            this.m_ColumnUser.Width = 120;
            // 
            // m_ColumnAddress
            // 
            this.m_ColumnAddress.HeaderText = "Address";
            this.m_ColumnAddress.Name = "m_ColumnAddress";
            this.m_ColumnAddress.Width = 200;
            // 
            // m_ColumnVersion
            // 
            this.m_ColumnVersion.HeaderText = "Version";
            this.m_ColumnVersion.Name = "m_ColumnVersion";
            // 
            // m_ColumnToken
            // 
            this.m_ColumnToken.HeaderText = "Token";
            this.m_ColumnToken.Name = "m_ColumnToken";
            this.m_ColumnToken.Visible = false;
            // 
            // m_ColumnStartTime
            // 
            this.m_ColumnStartTime.HeaderText = "StartAt";
            this.m_ColumnStartTime.Name = "m_ColumnStartTime";
            this.m_ColumnStartTime.Visible = false;
            // 
            // m_ColumnTables
            // 
            this.m_ColumnTables.HeaderText = "Tables";
            this.m_ColumnTables.Name = "m_ColumnTables";
            this.m_ColumnTables.Width = 50;
            // 
            // m_ColumnBytes
            // 
            this.m_ColumnBytes.HeaderText = "KB";
            this.m_ColumnBytes.Name = "m_ColumnBytes";
            // 
            // m_ColumnSpeed
            // 
            this.m_ColumnSpeed.HeaderText = "KB/s";
            this.m_ColumnSpeed.Name = "m_ColumnSpeed";
            this.m_ColumnSpeed.Width = 80;
            // 
            // m_ColumnPrevSpeed
            // 
            this.m_ColumnPrevSpeed.HeaderText = "Prev KB/s";
            this.m_ColumnPrevSpeed.Name = "m_ColumnPrevSpeed";
            this.m_ColumnPrevSpeed.Width = 80;
            // 
            // m_ColumnBlocked
            // 
            this.m_ColumnBlocked.HeaderText = "Blocked";
            this.m_ColumnBlocked.Name = "m_ColumnBlocked";
            this.m_ColumnBlocked.Width = 80;
            // 
            // m_ColumnBlockedTime
            // 
            this.m_ColumnBlockedTime.HeaderText = "Blocked Time";
            this.m_ColumnBlockedTime.Name = "m_ColumnBlockedTime";
            this.m_ColumnBlockedTime.Width = 60;
            // 
            // m_ColumnSendUpdatesLeft
            // 
            this.m_ColumnSendUpdatesLeft.HeaderText = "Send Updates";
            this.m_ColumnSendUpdatesLeft.Name = "m_ColumnSendUpdatesLeft";
            // 
            // m_ColumnSendPrevUpdates
            // 
            this.m_ColumnSendPrevUpdates.HeaderText = "Send Prev Updates";
            this.m_ColumnSendPrevUpdates.Name = "m_ColumnSendPrevUpdates";
            // 
            // m_ColumnSendDelay
            // 
            this.m_ColumnSendDelay.HeaderText = "Send Delay";
            this.m_ColumnSendDelay.Name = "m_ColumnSendDelay";
            // 
            // m_ColumnSendPrevDelay
            // 
            this.m_ColumnSendPrevDelay.HeaderText = "Send Prev Delay";
            this.m_ColumnSendPrevDelay.Name = "m_ColumnSendPrevDelay";
            // 
            // m_ColumnSendMaxDelay
            // 
            this.m_ColumnSendMaxDelay.HeaderText = "Send Max Delay";
            this.m_ColumnSendMaxDelay.Name = "m_ColumnSendMaxDelay";
            // 
            // m_ColumnSendMaxDelayTime
            // 
            this.m_ColumnSendMaxDelayTime.HeaderText = "Send Max Delay Time";
            this.m_ColumnSendMaxDelayTime.Name = "m_ColumnSendMaxDelayTime";
            this.m_ColumnSendMaxDelayTime.Width = 120;
            // 
            // m_ColumnAliveUpdatesLeft
            // 
            this.m_ColumnAliveUpdatesLeft.HeaderText = "Alive Updates";
            this.m_ColumnAliveUpdatesLeft.Name = "m_ColumnAliveUpdatesLeft";
            // 
            // m_ColumnAlivePrevUpdates
            // 
            this.m_ColumnAlivePrevUpdates.HeaderText = "Alive Prev Updates";
            this.m_ColumnAlivePrevUpdates.Name = "m_ColumnAlivePrevUpdates";
            // 
            // m_ColumnAliveDelay
            // 
            this.m_ColumnAliveDelay.HeaderText = "Alive Delay";
            this.m_ColumnAliveDelay.Name = "m_ColumnAliveDelay";
            // 
            // m_ColumnAlivePrevDelay
            // 
            this.m_ColumnAlivePrevDelay.HeaderText = "Alive Prev Delay";
            this.m_ColumnAlivePrevDelay.Name = "m_ColumnAlivePrevDelay";
            // 
            // m_ColumnAliveMaxDelay
            // 
            this.m_ColumnAliveMaxDelay.HeaderText = "Alive Max Delay";
            this.m_ColumnAliveMaxDelay.Name = "m_ColumnAliveMaxDelay";
            // 
            // m_ColumnAliveMaxDelayTime
            // 
            this.m_ColumnAliveMaxDelayTime.HeaderText = "Alive Max Delay Time";
            this.m_ColumnAliveMaxDelayTime.Name = "m_ColumnAliveMaxDelayTime";
            this.m_ColumnAliveMaxDelayTime.Width = 120;
            // 
            // HubServerStatsPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1114, 443);
            this.Controls.Add(this.m_Grid);
            this.Name = "HubServerStatsPopup";
            this.Text = "HubServerStatsPopup";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HubServerStatsPopup_FormClosed);
            this.Load += new System.EventHandler(this.HubServerStatsPopup_Load);
            ((System.ComponentModel.ISupportInitialize)(this.m_Grid)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The column Name values assigned above serve as cell keys in m_Grid_CellDoubleClick, so
        /// renaming a column there must keep those lookups consistent.
        /// </summary>
        private System.Windows.Forms.DataGridView m_Grid;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnUser;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAddress;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnVersion;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnToken;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnStartTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnTables;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnBytes;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSpeed;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnPrevSpeed;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnBlocked;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnBlockedTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendUpdatesLeft;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendPrevUpdates;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendPrevDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendMaxDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendMaxDelayTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveUpdatesLeft;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAlivePrevUpdates;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAlivePrevDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveMaxDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveMaxDelayTime;
    }
}
