namespace Solvelin.Ace.UI
{
    partial class LoggerDialog
    {
        private bool m_IgnoreSelectedChangedEvent = false;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.GroupBox m_GroupClient;
        private System.Windows.Forms.ComboBox m_ComboClientVerbosity;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.DateTimePicker m_TimeClientRestore;
        private System.Windows.Forms.CheckBox m_CheckClientRestore;
        private System.Windows.Forms.GroupBox m_GroupCore;
        private System.Windows.Forms.DateTimePicker m_TimeCoreRestore;
        private System.Windows.Forms.CheckBox m_CheckCoreRestore;
        private System.Windows.Forms.ComboBox m_ComboCoreVerbosity;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.CheckBox m_CheckCopyCore;
        private System.Windows.Forms.Button m_ButtonOK;
        private System.Windows.Forms.Button m_ButtonCancel;
        private bool m_FirstClientLevelChanged = true;
        private System.Windows.Forms.Label m_LabelClientRestore;
        private System.Windows.Forms.Label m_LabelCoreRestore;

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
            this.m_GroupClient = new System.Windows.Forms.GroupBox();
            this.m_LabelClientRestore = new System.Windows.Forms.Label();
            this.m_TimeClientRestore = new System.Windows.Forms.DateTimePicker();
            this.m_CheckClientRestore = new System.Windows.Forms.CheckBox();
            this.m_ComboClientVerbosity = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.m_GroupCore = new System.Windows.Forms.GroupBox();
            this.m_LabelCoreRestore = new System.Windows.Forms.Label();
            this.m_TimeCoreRestore = new System.Windows.Forms.DateTimePicker();
            this.m_CheckCoreRestore = new System.Windows.Forms.CheckBox();
            this.m_ComboCoreVerbosity = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.m_CheckCopyCore = new System.Windows.Forms.CheckBox();
            this.m_ButtonOK = new System.Windows.Forms.Button();
            this.m_ButtonCancel = new System.Windows.Forms.Button();
            this.m_GroupClient.SuspendLayout();
            this.m_GroupCore.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_GroupClient
            // 
            this.m_GroupClient.Controls.Add(this.m_LabelClientRestore);
            this.m_GroupClient.Controls.Add(this.m_TimeClientRestore);
            this.m_GroupClient.Controls.Add(this.m_CheckClientRestore);
            this.m_GroupClient.Controls.Add(this.m_ComboClientVerbosity);
            this.m_GroupClient.Controls.Add(this.label1);
            this.m_GroupClient.Location = new System.Drawing.Point(12, 12);
            this.m_GroupClient.Name = "m_GroupClient";
            this.m_GroupClient.Size = new System.Drawing.Size(247, 105);
            this.m_GroupClient.TabIndex = 0;
            this.m_GroupClient.TabStop = false;
            this.m_GroupClient.Text = "מגמה קליינט";
            // 
            // m_LabelClientRestore
            // 
            this.m_LabelClientRestore.Location = new System.Drawing.Point(123, 79);
            this.m_LabelClientRestore.Name = "m_LabelClientRestore";
            this.m_LabelClientRestore.Size = new System.Drawing.Size(100, 16);
            this.m_LabelClientRestore.TabIndex = 4;
            this.m_LabelClientRestore.Text = "ל Information";
            // 
            // m_TimeClientRestore
            // 
            this.m_TimeClientRestore.Enabled = false;
            this.m_TimeClientRestore.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.m_TimeClientRestore.Location = new System.Drawing.Point(6, 56);
            this.m_TimeClientRestore.Name = "m_TimeClientRestore";
            this.m_TimeClientRestore.Size = new System.Drawing.Size(103, 20);
            this.m_TimeClientRestore.TabIndex = 3;
            this.m_TimeClientRestore.ValueChanged += new System.EventHandler(this.m_TimeClientRestore_ValueChanged);
            // 
            // m_CheckClientRestore
            // 
            this.m_CheckClientRestore.AutoSize = true;
            this.m_CheckClientRestore.Enabled = false;
            this.m_CheckClientRestore.Location = new System.Drawing.Point(118, 59);
            this.m_CheckClientRestore.Name = "m_CheckClientRestore";
            this.m_CheckClientRestore.Size = new System.Drawing.Size(123, 17);
            this.m_CheckClientRestore.TabIndex = 2;
            this.m_CheckClientRestore.Text = "אפס דרגת כתיבה ב";
            this.m_CheckClientRestore.UseVisualStyleBackColor = true;
            this.m_CheckClientRestore.CheckedChanged += new System.EventHandler(this.m_CheckClientRestore_CheckedChanged);
            // 
            // m_ComboClientVerbosity
            // 
            this.m_ComboClientVerbosity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_ComboClientVerbosity.FormattingEnabled = true;
            this.m_ComboClientVerbosity.Location = new System.Drawing.Point(6, 19);
            this.m_ComboClientVerbosity.Name = "m_ComboClientVerbosity";
            this.m_ComboClientVerbosity.Size = new System.Drawing.Size(165, 21);
            this.m_ComboClientVerbosity.TabIndex = 1;
            this.m_ComboClientVerbosity.SelectedIndexChanged += new System.EventHandler(this.m_ComboClientVerbosity_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(177, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(69, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "דרגת כתיבה";
            // 
            // m_GroupCore
            // 
            this.m_GroupCore.Controls.Add(this.m_LabelCoreRestore);
            this.m_GroupCore.Controls.Add(this.m_TimeCoreRestore);
            this.m_GroupCore.Controls.Add(this.m_CheckCoreRestore);
            this.m_GroupCore.Controls.Add(this.m_ComboCoreVerbosity);
            this.m_GroupCore.Controls.Add(this.label2);
            this.m_GroupCore.Enabled = false;
            this.m_GroupCore.Location = new System.Drawing.Point(12, 167);
            this.m_GroupCore.Name = "m_GroupCore";
            this.m_GroupCore.Size = new System.Drawing.Size(247, 105);
            this.m_GroupCore.TabIndex = 4;
            this.m_GroupCore.TabStop = false;
            this.m_GroupCore.Text = "שרת קור";
            // 
            // m_LabelCoreRestore
            // 
            this.m_LabelCoreRestore.Location = new System.Drawing.Point(123, 79);
            this.m_LabelCoreRestore.Name = "m_LabelCoreRestore";
            this.m_LabelCoreRestore.Size = new System.Drawing.Size(100, 16);
            this.m_LabelCoreRestore.TabIndex = 5;
            this.m_LabelCoreRestore.Text = "ל Information";
            // 
            // m_TimeCoreRestore
            // 
            this.m_TimeCoreRestore.Enabled = false;
            this.m_TimeCoreRestore.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.m_TimeCoreRestore.Location = new System.Drawing.Point(6, 56);
            this.m_TimeCoreRestore.Name = "m_TimeCoreRestore";
            this.m_TimeCoreRestore.Size = new System.Drawing.Size(103, 20);
            this.m_TimeCoreRestore.TabIndex = 3;
            // 
            // m_CheckCoreRestore
            // 
            this.m_CheckCoreRestore.AutoSize = true;
            this.m_CheckCoreRestore.Enabled = false;
            this.m_CheckCoreRestore.Location = new System.Drawing.Point(119, 59);
            this.m_CheckCoreRestore.Name = "m_CheckCoreRestore";
            this.m_CheckCoreRestore.Size = new System.Drawing.Size(123, 17);
            this.m_CheckCoreRestore.TabIndex = 2;
            this.m_CheckCoreRestore.Text = "אפס דרגת כתיבה ב";
            this.m_CheckCoreRestore.UseVisualStyleBackColor = true;
            // 
            // m_ComboCoreVerbosity
            // 
            this.m_ComboCoreVerbosity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_ComboCoreVerbosity.FormattingEnabled = true;
            this.m_ComboCoreVerbosity.Location = new System.Drawing.Point(6, 19);
            this.m_ComboCoreVerbosity.Name = "m_ComboCoreVerbosity";
            this.m_ComboCoreVerbosity.Size = new System.Drawing.Size(165, 21);
            this.m_ComboCoreVerbosity.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(177, 22);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(69, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "דרגת כתיבה";
            // 
            // m_CheckCopyCore
            // 
            this.m_CheckCopyCore.AutoSize = true;
            this.m_CheckCopyCore.Checked = true;
            this.m_CheckCopyCore.CheckState = System.Windows.Forms.CheckState.Checked;
            this.m_CheckCopyCore.Location = new System.Drawing.Point(82, 132);
            this.m_CheckCopyCore.Name = "m_CheckCopyCore";
            this.m_CheckCopyCore.Size = new System.Drawing.Size(177, 17);
            this.m_CheckCopyCore.TabIndex = 5;
            this.m_CheckCopyCore.Text = "שנה אוטומטית גם לשרת הקור";
            this.m_CheckCopyCore.UseVisualStyleBackColor = true;
            this.m_CheckCopyCore.CheckedChanged += new System.EventHandler(this.m_CheckCopyCore_CheckedChanged);
            // 
            // m_ButtonOK
            // 
            this.m_ButtonOK.Location = new System.Drawing.Point(185, 295);
            this.m_ButtonOK.Name = "m_ButtonOK";
            this.m_ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonOK.TabIndex = 6;
            this.m_ButtonOK.Text = "אשר";
            this.m_ButtonOK.UseVisualStyleBackColor = true;
            this.m_ButtonOK.Click += new System.EventHandler(this.m_ButtonOK_Click);
            // 
            // m_ButtonCancel
            // 
            this.m_ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_ButtonCancel.Location = new System.Drawing.Point(104, 295);
            this.m_ButtonCancel.Name = "m_ButtonCancel";
            this.m_ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonCancel.TabIndex = 7;
            this.m_ButtonCancel.Text = "בטל";
            this.m_ButtonCancel.UseVisualStyleBackColor = true;
            this.m_ButtonCancel.Click += new System.EventHandler(this.m_ButtonCancel_Click);
            // 
            // LoggerDialog
            // 
            this.AcceptButton = this.m_ButtonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_ButtonCancel;
            this.ClientSize = new System.Drawing.Size(272, 328);
            this.Controls.Add(this.m_ButtonCancel);
            this.Controls.Add(this.m_ButtonOK);
            this.Controls.Add(this.m_CheckCopyCore);
            this.Controls.Add(this.m_GroupCore);
            this.Controls.Add(this.m_GroupClient);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoggerDialog";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "אפשרויות כתיבה ללוג";
            this.Load += new System.EventHandler(this.LoggerDialog_Load);
            this.m_GroupClient.ResumeLayout(false);
            this.m_GroupClient.PerformLayout();
            this.m_GroupCore.ResumeLayout(false);
            this.m_GroupCore.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
