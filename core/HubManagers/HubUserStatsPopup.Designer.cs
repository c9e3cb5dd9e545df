namespace Lanralin.Core.HubManagers
{
    partial class HubUserStatsPopup
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.m_TablesGrid = new System.Windows.Forms.DataGridView();
            this.m_TableNameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ToltalColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_SpeedColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnBlocked = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnBlockedTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendUpdatesLeft = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendMaxUpdatesLeft = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendMaxDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendMaxDelayEver = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnSendMaxDelayEverTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveUpdatesLeft = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveMaxUpdatesLeft = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_columnAliveMaxDelay = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveMaxDelayEver = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_ColumnAliveMaxDelayEverTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.label1 = new System.Windows.Forms.Label();
            this.m_LabelUser = new System.Windows.Forms.Label();
            this.m_LabelAddress = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.m_LabelMachine = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.m_ButtonDisconnect = new System.Windows.Forms.Button();
            this.m_ButtonReset = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.m_TablesGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // m_TablesGrid
            // 
            this.m_TablesGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_TablesGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_TablesGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.m_TableNameColumn,
            this.m_ToltalColumn,
            this.m_SpeedColumn,
            this.m_ColumnBlocked,
            this.m_ColumnBlockedTime,
            this.m_ColumnSendUpdatesLeft,
            this.m_ColumnSendMaxUpdatesLeft,
            this.m_ColumnSendDelay,
            this.m_ColumnSendMaxDelay,
            this.m_ColumnSendMaxDelayEver,
            this.m_ColumnSendMaxDelayEverTime,
            this.m_ColumnAliveUpdatesLeft,
            this.m_ColumnAliveMaxUpdatesLeft,
            this.m_ColumnAliveDelay,
            this.m_columnAliveMaxDelay,
            this.m_ColumnAliveMaxDelayEver,
            this.m_ColumnAliveMaxDelayEverTime});
            this.m_TablesGrid.Location = new System.Drawing.Point(0, 39);
            this.m_TablesGrid.Name = "m_TablesGrid";
            this.m_TablesGrid.Size = new System.Drawing.Size(1219, 496);
            this.m_TablesGrid.TabIndex = 0;
            // 
            // m_TableNameColumn
            // 
            this.m_TableNameColumn.Frozen = true;
            this.m_TableNameColumn.HeaderText = "Table";
            this.m_TableNameColumn.Name = "m_TableNameColumn";
            // 
            // m_ToltalColumn
            // 
            this.m_ToltalColumn.HeaderText = "KB";
            this.m_ToltalColumn.Name = "m_ToltalColumn";
            // 
            // m_SpeedColumn
            // 
            this.m_SpeedColumn.HeaderText = "KB/s";
            this.m_SpeedColumn.Name = "m_SpeedColumn";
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
            // m_ColumnSendMaxUpdatesLeft
            // 
            this.m_ColumnSendMaxUpdatesLeft.HeaderText = "Send Prev Updates";
            this.m_ColumnSendMaxUpdatesLeft.Name = "m_ColumnSendMaxUpdatesLeft";
            // 
            // m_ColumnSendDelay
            // 
            this.m_ColumnSendDelay.HeaderText = "Send Delay";
            this.m_ColumnSendDelay.Name = "m_ColumnSendDelay";
            // 
            // m_ColumnSendMaxDelay
            // 
            this.m_ColumnSendMaxDelay.HeaderText = "Send Prev Delay";
            this.m_ColumnSendMaxDelay.Name = "m_ColumnSendMaxDelay";
            // 
            // m_ColumnSendMaxDelayEver
            // 
            this.m_ColumnSendMaxDelayEver.HeaderText = "Send Max Delay";
            this.m_ColumnSendMaxDelayEver.Name = "m_ColumnSendMaxDelayEver";
            // 
            // m_ColumnSendMaxDelayEverTime
            // 
            this.m_ColumnSendMaxDelayEverTime.HeaderText = "Send Max Delay Time";
            this.m_ColumnSendMaxDelayEverTime.Name = "m_ColumnSendMaxDelayEverTime";
            this.m_ColumnSendMaxDelayEverTime.Width = 120;
            // 
            // m_ColumnAliveUpdatesLeft
            // 
            this.m_ColumnAliveUpdatesLeft.HeaderText = "Alive Updates";
            this.m_ColumnAliveUpdatesLeft.Name = "m_ColumnAliveUpdatesLeft";
            // 
            // m_ColumnAliveMaxUpdatesLeft
            // 
            this.m_ColumnAliveMaxUpdatesLeft.HeaderText = "Alive Prev Updates";
            this.m_ColumnAliveMaxUpdatesLeft.Name = "m_ColumnAliveMaxUpdatesLeft";
            // 
            // m_ColumnAliveDelay
            // 
            this.m_ColumnAliveDelay.HeaderText = "Alive Delay";
            this.m_ColumnAliveDelay.Name = "m_ColumnAliveDelay";
            // 
            // m_columnAliveMaxDelay
            // 
            this.m_columnAliveMaxDelay.HeaderText = "Alive Prev Delay";
            this.m_columnAliveMaxDelay.Name = "m_columnAliveMaxDelay";
            // 
            // m_ColumnAliveMaxDelayEver
            // 
            this.m_ColumnAliveMaxDelayEver.HeaderText = "Alive Max Delay";
            this.m_ColumnAliveMaxDelayEver.Name = "m_ColumnAliveMaxDelayEver";
            // 
            // m_ColumnAliveMaxDelayEverTime
            // 
            this.m_ColumnAliveMaxDelayEverTime.HeaderText = "Alive Max Delay Time";
            this.m_ColumnAliveMaxDelayEverTime.Name = "m_ColumnAliveMaxDelayEverTime";
            this.m_ColumnAliveMaxDelayEverTime.Width = 120;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(32, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "User:";
            // 
            // m_LabelUser
            // 
            this.m_LabelUser.AutoSize = true;
            this.m_LabelUser.Location = new System.Drawing.Point(50, 9);
            this.m_LabelUser.Name = "m_LabelUser";
            this.m_LabelUser.Size = new System.Drawing.Size(19, 13);
            this.m_LabelUser.TabIndex = 2;
            this.m_LabelUser.Text = " -- ";
            // 
            // m_LabelAddress
            // 
            this.m_LabelAddress.AutoSize = true;
            this.m_LabelAddress.Location = new System.Drawing.Point(259, 9);
            this.m_LabelAddress.Name = "m_LabelAddress";
            this.m_LabelAddress.Size = new System.Drawing.Size(19, 13);
            this.m_LabelAddress.TabIndex = 4;
            this.m_LabelAddress.Text = " -- ";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(205, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(48, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Address:";
            // 
            // m_LabelMachine
            // 
            this.m_LabelMachine.AutoSize = true;
            this.m_LabelMachine.Location = new System.Drawing.Point(500, 9);
            this.m_LabelMachine.Name = "m_LabelMachine";
            this.m_LabelMachine.Size = new System.Drawing.Size(19, 13);
            this.m_LabelMachine.TabIndex = 6;
            this.m_LabelMachine.Text = " -- ";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(443, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(51, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Machine:";
            // 
            // m_ButtonDisconnect
            // 
            this.m_ButtonDisconnect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_ButtonDisconnect.Location = new System.Drawing.Point(1135, 6);
            this.m_ButtonDisconnect.Name = "m_ButtonDisconnect";
            this.m_ButtonDisconnect.Size = new System.Drawing.Size(72, 27);
            this.m_ButtonDisconnect.TabIndex = 7;
            this.m_ButtonDisconnect.Text = "Disconnect";
            this.m_ButtonDisconnect.UseVisualStyleBackColor = true;
            this.m_ButtonDisconnect.Click += new System.EventHandler(this.m_ButtonDisconnect_Click);
            // 
            // m_ButtonReset
            // 
            this.m_ButtonReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_ButtonReset.Location = new System.Drawing.Point(1062, 6);
            this.m_ButtonReset.Name = "m_ButtonReset";
            this.m_ButtonReset.Size = new System.Drawing.Size(67, 26);
            this.m_ButtonReset.TabIndex = 8;
            this.m_ButtonReset.Text = "Reset";
            this.m_ButtonReset.UseVisualStyleBackColor = true;
            this.m_ButtonReset.Click += new System.EventHandler(this.m_ButtonReset_Click);
            // 
            // HubUserStatsPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1219, 535);
            this.Controls.Add(this.m_ButtonReset);
            this.Controls.Add(this.m_ButtonDisconnect);
            this.Controls.Add(this.m_LabelMachine);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.m_LabelAddress);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.m_LabelUser);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.m_TablesGrid);
            this.Name = "HubUserStatsPopup";
            this.Text = "HubUserStatsPopup";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HubUserStatsPopup_FormClosed);
            this.Load += new System.EventHandler(this.HubUserStatsPopup_Load);
            ((System.ComponentModel.ISupportInitialize)(this.m_TablesGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.DataGridView m_TablesGrid;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label m_LabelUser;
        private System.Windows.Forms.Label m_LabelAddress;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label m_LabelMachine;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_TableNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ToltalColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_SpeedColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnBlocked;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnBlockedTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendUpdatesLeft;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendMaxUpdatesLeft;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendMaxDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendMaxDelayEver;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnSendMaxDelayEverTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveUpdatesLeft;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveMaxUpdatesLeft;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_columnAliveMaxDelay;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveMaxDelayEver;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_ColumnAliveMaxDelayEverTime;
        private System.Windows.Forms.Button m_ButtonDisconnect;
        private System.Windows.Forms.Button m_ButtonReset;
    }
}
