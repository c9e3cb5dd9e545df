/*
 * Lists the hub tables of every external data provider in a read-only grid and refreshes their
 * times, counters and update age once per second. FillTables adds one row per provider and table
 * pair, and then UpdateGrid runs on each timer tick. UpdateGrid finds each row's provider and
 * table again by the names stored in that row. The timer is created and started in Load and is
 * stopped and disposed in FormClosed. DateTime.MinValue stands for "never" and is shown as a blank
 * cell.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Lanralin.Core
{
    /// <summary>
    /// Table monitor. The provider/table rows are built once on Load, and the timer refreshes only
    /// their values. Tables that appear later are not listed until the window is reopened.
    /// </summary>
    public class HubTablesPopup : Form
    {
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so UpdateGrid can write to the grid
        /// cells directly.
        /// </summary>
        Timer m_Timer;

        public HubTablesPopup()
        {
            InitializeComponent();
        }

        void HubTablesPopup_Load(object sender, EventArgs e)
        {
            // Filling first means the grid has content before the first tick.
            FillTables();

            m_Timer = new Timer();
            // Once per second, which is the step at which the age column advances.
            m_Timer.Interval = 1000;
            m_Timer.Tick += new System.EventHandler(this.M_Timer_Tick);
            m_Timer.Start();

        }

        void HubTablesPopup_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_Timer.Stop();
            m_Timer.Dispose();
        }

        void M_Timer_Tick(object sender, EventArgs e)
        {
            this.UpdateGrid();
        }

        /// <summary>
        /// Each row is resolved again from the provider and table names in its first two cells.
        /// Rows whose provider or table can no longer be found keep their last values.
        /// </summary>
        void UpdateGrid()
        {

            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                // These cells are always set by FillTables, so Value is not null here.
                string providerName = row.Cells[this.m_ColumnProvider.Name].Value.ToString();
                string table = row.Cells[this.m_ColumnTable.Name].Value.ToString();


                // The cast gives null for providers that are not ExternalProvider, and such rows
                // keep their values.
                var prov = NorvaNoServer.Instance.GetProviderByName(providerName) as ExternalProvider;

                if (prov != null)
                {
                    var dt = prov.GetHubDataTable(table);

                    if (dt != null)
                    {
                        // Field names and headers do not pair by name: LastUpdate goes in the
                        // "Total Upd Counter" column. Check the header text when changing this
                        // mapping.
                        row.Cells[this.m_ColumnCounter.Name].Value = dt.LastUpdate;

                        row.Cells[this.m_ColumnImageCounter.Name].Value = dt.ImageUpdateCounter;


                        row.Cells[this.m_ColumnTimeTable.Name].Value = GetTime(dt.ImageTime);
                        row.Cells[this.m_ColumnUpdatesTime.Name].Value = GetTime(dt.LastUpdateTime);

                        // The age is measured against the local clock on every tick, so it keeps
                        // growing between updates even when dt itself does not change.
                        row.Cells[this.m_ColumnAgeUpdate.Name].Value = this.FormatTimeFromNow(dt.LastUpdateTime);
                    }
                        

                }
            }
        }


        /// <summary>
        /// Time since the given moment, in a unit that grows with its size. For example 5.25 s
        /// gives "05.25", 125.4 s gives "02:05.4", and 7200 s gives "02:00:00". One day or more
        /// uses the general "g" format. MinValue, meaning never, gives an empty string.
        /// </summary>
        string FormatTimeFromNow(DateTime time)
        {
            if (time == DateTime.MinValue)
                return "";

            TimeSpan span = DateTime.Now - time;

            // Absolute seconds, so a moment in the future picks its unit the same way as one in
            // the past. For example, -30 s gives spav 30.
            var spav = Math.Abs(span.TotalMilliseconds) / 1000;

            string minus = "";
            // Custom TimeSpan formats never print a sign, so the minus is added as an escaped
            // literal. The -30 s case therefore gives "-30.00".
            if (span.TotalMilliseconds < 0)
                minus = "\\-";

            if (spav < 60)
            {
                // Below 60 s the ss field holds the whole value, so no minutes are lost.
                return span.ToString(minus + "ss\\.ff");
            }
            if (spav < 3600)
            {
                return span.ToString(minus + "mm\\:ss\\.f");
            }

            if (spav < 3600 * 24)
            {
                return span.ToString(minus + "hh\\:mm\\:ss");
            }

            // The "g" format writes its own sign, so minus is not used here. For example, 90000 s
            // gives "1:1:00:00".
            return span.ToString("g");
        }

        /// <summary>
        /// Returns an object so that the cell shows a blank for MinValue and the DateTime itself
        /// otherwise.
        /// </summary>
        object GetTime(DateTime time)
        {
            if (time == DateTime.MinValue)
                return "";
            return time;
        }

        void FillTables()
        {
            // Clearing first lets a second call rebuild the rows instead of adding duplicates.
            dataGridView1.Rows.Clear();

            foreach (var prov in NorvaNoServer.Instance.DataProviders)
            {
                var eprov = prov as ExternalProvider;
                if (eprov != null)
                {
                    var tables = eprov.HubTables;

                    // A provider with no HubTables adds no rows.
                    if(tables != null)
                    {
                        foreach (string table in tables.Tables)
                        {
                            // Only the provider and table cells are set here. The value cells stay
                            // empty until UpdateGrid fills them.
                            dataGridView1.Rows.Add(new object[]{
                            eprov.GetName(), 
                            table});
                        }
                    }
                }
            }

            UpdateGrid();
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each column's Name is set to its field name, and UpdateGrid uses those names as cell
        /// keys. The provider and table columns are frozen, so they stay visible while scrolling
        /// sideways.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.m_ColumnProvider = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnTable = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnTimeTable = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnImageCounter = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnUpdatesTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnCounter = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAgeUpdate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.m_ColumnProvider,
            this.m_ColumnTable,
            this.m_ColumnTimeTable,
            this.m_ColumnImageCounter,
            this.m_ColumnUpdatesTime,
            this.m_ColumnCounter,
            this.m_ColumnAgeUpdate});
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.Size = new System.Drawing.Size(800, 450);
            this.dataGridView1.TabIndex = 0;
            // 
            // m_ColumnProvider
            // 
            this.m_ColumnProvider.Frozen = true;
            this.m_ColumnProvider.HeaderText = "Provider";
            this.m_ColumnProvider.Name = "m_ColumnProvider";
            this.m_ColumnProvider.ReadOnly = true;
            this.m_ColumnProvider.Width = 71;
            // 
            // m_ColumnTable
            // 
            this.m_ColumnTable.Frozen = true;
            this.m_ColumnTable.HeaderText = "Table";
            this.m_ColumnTable.Name = "m_ColumnTable";
            this.m_ColumnTable.ReadOnly = true;
            this.m_ColumnTable.Width = 59;
            // 
            // m_ColumnTimeTable
            // 
            this.m_ColumnTimeTable.HeaderText = "Table Time";
            this.m_ColumnTimeTable.Name = "m_ColumnTimeTable";
            this.m_ColumnTimeTable.ReadOnly = true;
            this.m_ColumnTimeTable.Width = 85;
            // 
            // m_ColumnImageCounter
            // 
            this.m_ColumnImageCounter.HeaderText = "Table Recv@Counter";
            this.m_ColumnImageCounter.Name = "m_ColumnImageCounter";
            this.m_ColumnImageCounter.ReadOnly = true;
            this.m_ColumnImageCounter.Width = 124;
            // 
            // m_ColumnUpdatesTime
            // 
            this.m_ColumnUpdatesTime.HeaderText = "Upd Time";
            this.m_ColumnUpdatesTime.Name = "m_ColumnUpdatesTime";
            this.m_ColumnUpdatesTime.ReadOnly = true;
            this.m_ColumnUpdatesTime.Width = 72;
            // 
            // m_ColumnCounter
            // 
            this.m_ColumnCounter.HeaderText = "Total Upd Counter";
            this.m_ColumnCounter.Name = "m_ColumnCounter";
            this.m_ColumnCounter.ReadOnly = true;
            this.m_ColumnCounter.Width = 109;
            // 
            // m_ColumnAgeUpdate
            // 
            this.m_ColumnAgeUpdate.HeaderText = "No Upd Age";
            this.m_ColumnAgeUpdate.Name = "m_ColumnAgeUpdate";
            this.m_ColumnAgeUpdate.ReadOnly = true;
            this.m_ColumnAgeUpdate.Width = 84;
            // 
            // HubTablesPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.dataGridView1);
            this.Name = "HubTablesPopup";
            this.Text = "HubTablesPopup";
            this.Load += new System.EventHandler(this.HubTablesPopup_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HubTablesPopup_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnProvider;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnTable;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnTimeTable;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnImageCounter;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnUpdatesTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnCounter;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAgeUpdate;
    }
}
