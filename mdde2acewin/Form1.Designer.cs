namespace Mdde2AceWin
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_MainText = new System.Windows.Forms.TextBox();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.m_TotalText = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_MainText
            // 
            this.m_MainText.BackColor = System.Drawing.SystemColors.Info;
            this.m_MainText.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_MainText.Cursor = System.Windows.Forms.Cursors.Default;
            this.m_MainText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_MainText.Font = new System.Drawing.Font("Miriam", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.m_MainText.ForeColor = System.Drawing.Color.Black;
            this.m_MainText.Location = new System.Drawing.Point(0, 0);
            this.m_MainText.Multiline = true;
            this.m_MainText.Name = "m_MainText";
            this.m_MainText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.m_MainText.Size = new System.Drawing.Size(993, 380);
            this.m_MainText.TabIndex = 0;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.m_MainText);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.m_TotalText);
            this.splitContainer1.Size = new System.Drawing.Size(993, 410);
            this.splitContainer1.SplitterDistance = 380;
            this.splitContainer1.TabIndex = 1;
            // 
            // m_TotalText
            // 
            this.m_TotalText.BackColor = System.Drawing.SystemColors.Info;
            this.m_TotalText.Cursor = System.Windows.Forms.Cursors.Default;
            this.m_TotalText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_TotalText.Font = new System.Drawing.Font("Miriam", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.m_TotalText.ForeColor = System.Drawing.Color.RoyalBlue;
            this.m_TotalText.Location = new System.Drawing.Point(0, 0);
            this.m_TotalText.Name = "m_TotalText";
            this.m_TotalText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.m_TotalText.Size = new System.Drawing.Size(993, 24);
            this.m_TotalText.TabIndex = 1;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(993, 410);
            this.Controls.Add(this.splitContainer1);
            this.Name = "Form1";
            this.Text = "Excel To Ace Convert";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TextBox m_MainText;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TextBox m_TotalText;
    }
}
