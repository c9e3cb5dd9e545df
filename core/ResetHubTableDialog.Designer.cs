namespace Lanralin.Core
{
    partial class ResetHubTableDialog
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
            this.label1 = new System.Windows.Forms.Label();
            this.m_ComboProvider = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.m_ComboTable = new System.Windows.Forms.ComboBox();
            this.m_ButtonReset = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 30);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Provider";
            // 
            // m_ComboProvider
            // 
            this.m_ComboProvider.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_ComboProvider.FormattingEnabled = true;
            this.m_ComboProvider.Location = new System.Drawing.Point(64, 27);
            this.m_ComboProvider.Name = "m_ComboProvider";
            this.m_ComboProvider.Size = new System.Drawing.Size(137, 21);
            this.m_ComboProvider.TabIndex = 1;
            this.m_ComboProvider.SelectedIndexChanged += new System.EventHandler(this.m_ComboProvider_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 61);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(34, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Table";
            // 
            // m_ComboTable
            // 
            this.m_ComboTable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_ComboTable.FormattingEnabled = true;
            this.m_ComboTable.Location = new System.Drawing.Point(64, 58);
            this.m_ComboTable.Name = "m_ComboTable";
            this.m_ComboTable.Size = new System.Drawing.Size(137, 21);
            this.m_ComboTable.TabIndex = 3;
            this.m_ComboTable.SelectedIndexChanged += new System.EventHandler(this.m_ComboTable_SelectedIndexChanged);
            // 
            // m_ButtonReset
            // 
            this.m_ButtonReset.Enabled = false;
            this.m_ButtonReset.Location = new System.Drawing.Point(85, 129);
            this.m_ButtonReset.Name = "m_ButtonReset";
            this.m_ButtonReset.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonReset.TabIndex = 4;
            this.m_ButtonReset.Text = "Reset";
            this.m_ButtonReset.UseVisualStyleBackColor = true;
            this.m_ButtonReset.Click += new System.EventHandler(this.m_ButtonReset_Click);
            // 
            // ResetHubTableDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(256, 164);
            this.Controls.Add(this.m_ButtonReset);
            this.Controls.Add(this.m_ComboTable);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_ComboProvider);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ResetHubTableDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Reset HubTable";
            this.Load += new System.EventHandler(this.ResetHubTableDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox m_ComboProvider;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox m_ComboTable;
        private System.Windows.Forms.Button m_ButtonReset;
    }
}
