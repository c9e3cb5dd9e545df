namespace Solvelin.Ace.UI
{
    partial class SystemStatusPopup
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose (bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent ()
        {
            this.m_Grid = new System.Windows.Forms.DataGridView ();
            this.m_Service = new System.Windows.Forms.DataGridViewTextBoxColumn ();
            this.m_SubService = new System.Windows.Forms.DataGridViewTextBoxColumn ();
            this.m_Priority = new System.Windows.Forms.DataGridViewTextBoxColumn ();
            this.m_Status = new System.Windows.Forms.DataGridViewTextBoxColumn ();
            this.m_StatusText = new System.Windows.Forms.DataGridViewTextBoxColumn ();
            this.m_StatusDescription = new System.Windows.Forms.DataGridViewTextBoxColumn ();
            ((System.ComponentModel.ISupportInitialize) (this.m_Grid)).BeginInit ();
            this.SuspendLayout ();
            // 
            // m_Grid
            // 
            this.m_Grid.AllowUserToAddRows = false;
            this.m_Grid.AllowUserToDeleteRows = false;
            this.m_Grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_Grid.Columns.AddRange (new System.Windows.Forms.DataGridViewColumn [] {
            this.m_Service,
            this.m_SubService,
            this.m_Priority,
            this.m_Status,
            this.m_StatusText,
            this.m_StatusDescription});
            this.m_Grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_Grid.Location = new System.Drawing.Point (0, 0);
            this.m_Grid.Name = "m_Grid";
            this.m_Grid.ReadOnly = true;
            this.m_Grid.RowHeadersVisible = false;
            this.m_Grid.Size = new System.Drawing.Size (759, 363);
            this.m_Grid.TabIndex = 0;
            this.m_Grid.KeyDown += new System.Windows.Forms.KeyEventHandler (this.m_Grid_KeyDown);
            // 
            // m_Service
            // 
            this.m_Service.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.m_Service.Frozen = true;
            this.m_Service.HeaderText = "Service";
            this.m_Service.Name = "m_Service";
            this.m_Service.ReadOnly = true;
            this.m_Service.Width = 68;
            // 
            // m_SubService
            // 
            this.m_SubService.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.m_SubService.Frozen = true;
            this.m_SubService.HeaderText = "SubService";
            this.m_SubService.Name = "m_SubService";
            this.m_SubService.ReadOnly = true;
            this.m_SubService.Width = 87;
            // 
            // m_Priority
            // 
            this.m_Priority.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.m_Priority.HeaderText = "Priority";
            this.m_Priority.Name = "m_Priority";
            this.m_Priority.ReadOnly = true;
            this.m_Priority.Width = 63;
            // 
            // m_Status
            // 
            this.m_Status.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.m_Status.HeaderText = "Status";
            this.m_Status.Name = "m_Status";
            this.m_Status.ReadOnly = true;
            this.m_Status.Width = 62;
            // 
            // m_StatusText
            // 
            this.m_StatusText.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.m_StatusText.HeaderText = "Text";
            this.m_StatusText.Name = "m_StatusText";
            this.m_StatusText.ReadOnly = true;
            this.m_StatusText.Width = 53;
            // 
            // m_StatusDescription
            // 
            this.m_StatusDescription.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.m_StatusDescription.HeaderText = "Description";
            this.m_StatusDescription.Name = "m_StatusDescription";
            this.m_StatusDescription.ReadOnly = true;
            // 
            // SystemStatusPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size (759, 363);
            this.Controls.Add (this.m_Grid);
            this.Name = "SystemStatusPopup";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "סטטוס מערכת";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler (this.SystemStatusPopup_FormClosed);
            this.Load += new System.EventHandler (this.SystemStatusPopup_Load);
            ((System.ComponentModel.ISupportInitialize) (this.m_Grid)).EndInit ();
            this.ResumeLayout (false);
        }
        #endregion

        private System.Windows.Forms.DataGridView m_Grid;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_Service;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_SubService;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_Priority;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_Status;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_StatusText;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_StatusDescription;
    }
}
