namespace Lanralin.Core
{
    partial class SetProviderCounter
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
            this.m_TextCounter = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.m_ButtonOk = new System.Windows.Forms.Button();
            this.m_ButtonRefresh = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.m_ComboProviders = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // m_TextCounter
            // 
            this.m_TextCounter.Location = new System.Drawing.Point(81, 40);
            this.m_TextCounter.Name = "m_TextCounter";
            this.m_TextCounter.Size = new System.Drawing.Size(121, 20);
            this.m_TextCounter.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(28, 43);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Position";
            // 
            // m_ButtonOk
            // 
            this.m_ButtonOk.Location = new System.Drawing.Point(31, 85);
            this.m_ButtonOk.Name = "m_ButtonOk";
            this.m_ButtonOk.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonOk.TabIndex = 2;
            this.m_ButtonOk.Text = "Set";
            this.m_ButtonOk.UseVisualStyleBackColor = true;
            this.m_ButtonOk.Click += new System.EventHandler(this.m_ButtonOk_Click);
            // 
            // m_ButtonRefresh
            // 
            this.m_ButtonRefresh.Location = new System.Drawing.Point(144, 85);
            this.m_ButtonRefresh.Name = "m_ButtonRefresh";
            this.m_ButtonRefresh.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonRefresh.TabIndex = 3;
            this.m_ButtonRefresh.Text = "Refresh";
            this.m_ButtonRefresh.UseVisualStyleBackColor = true;
            this.m_ButtonRefresh.Click += new System.EventHandler(this.m_ButtonRefresh_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(26, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(46, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Provider";
            // 
            // m_ComboProviders
            // 
            this.m_ComboProviders.FormattingEnabled = true;
            this.m_ComboProviders.Location = new System.Drawing.Point(81, 9);
            this.m_ComboProviders.Name = "m_ComboProviders";
            this.m_ComboProviders.Size = new System.Drawing.Size(121, 21);
            this.m_ComboProviders.TabIndex = 5;
            // 
            // SetProviderCounter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(272, 124);
            this.Controls.Add(this.m_ComboProviders);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_ButtonRefresh);
            this.Controls.Add(this.m_ButtonOk);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.m_TextCounter);
            this.Name = "SetProviderCounter";
            this.Text = "SetProviderCounter";
            this.Load += new System.EventHandler(this.SetProviderCounter_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox m_TextCounter;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button m_ButtonOk;
        private System.Windows.Forms.Button m_ButtonRefresh;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox m_ComboProviders;
    }
}
