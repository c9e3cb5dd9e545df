namespace Lanralin.Core
{
    partial class GetDataDebugPopup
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
            this.m_User = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.m_ButtonCheck = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.m_Provider = new System.Windows.Forms.Label();
            this.m_Value = new System.Windows.Forms.Label();
            this.m_ValueType = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.m_ButtonReset = new System.Windows.Forms.Button();
            this.m_ItemProvider = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.m_Context = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.m_ItemName = new System.Windows.Forms.Label();
            this.m_FieldName = new System.Windows.Forms.Label();
            this.m_ItemCombo = new System.Windows.Forms.ComboBox();
            this.m_FieldCombo = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 116);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(50, 19);
            this.label1.TabIndex = 0;
            this.label1.Text = "User";
            // 
            // m_User
            // 
            this.m_User.Enabled = false;
            this.m_User.Location = new System.Drawing.Point(68, 113);
            this.m_User.Name = "m_User";
            this.m_User.Size = new System.Drawing.Size(117, 20);
            this.m_User.TabIndex = 10;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 20);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(50, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Item";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(13, 51);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(50, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Field";
            // 
            // m_ButtonCheck
            // 
            this.m_ButtonCheck.Location = new System.Drawing.Point(174, 186);
            this.m_ButtonCheck.Name = "m_ButtonCheck";
            this.m_ButtonCheck.Size = new System.Drawing.Size(69, 23);
            this.m_ButtonCheck.TabIndex = 3;
            this.m_ButtonCheck.Text = "Check";
            this.m_ButtonCheck.UseVisualStyleBackColor = true;
            this.m_ButtonCheck.Click += new System.EventHandler(this.button1_Click);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(13, 252);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(56, 19);
            this.label4.TabIndex = 7;
            this.label4.Text = "Provider";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(13, 284);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(56, 19);
            this.label5.TabIndex = 9;
            this.label5.Text = "Value";
            // 
            // m_Provider
            // 
            this.m_Provider.AutoSize = true;
            this.m_Provider.Location = new System.Drawing.Point(87, 252);
            this.m_Provider.Name = "m_Provider";
            this.m_Provider.Size = new System.Drawing.Size(19, 13);
            this.m_Provider.TabIndex = 10;
            this.m_Provider.Text = "***";
            // 
            // m_Value
            // 
            this.m_Value.AutoSize = true;
            this.m_Value.Location = new System.Drawing.Point(87, 284);
            this.m_Value.Name = "m_Value";
            this.m_Value.Size = new System.Drawing.Size(19, 13);
            this.m_Value.TabIndex = 11;
            this.m_Value.Text = "***";
            // 
            // m_ValueType
            // 
            this.m_ValueType.AutoSize = true;
            this.m_ValueType.Location = new System.Drawing.Point(87, 314);
            this.m_ValueType.Name = "m_ValueType";
            this.m_ValueType.Size = new System.Drawing.Size(19, 13);
            this.m_ValueType.TabIndex = 13;
            this.m_ValueType.Text = "***";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(13, 314);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(56, 19);
            this.label9.TabIndex = 12;
            this.label9.Text = "Type";
            // 
            // m_ButtonReset
            // 
            this.m_ButtonReset.Location = new System.Drawing.Point(174, 411);
            this.m_ButtonReset.Name = "m_ButtonReset";
            this.m_ButtonReset.Size = new System.Drawing.Size(69, 23);
            this.m_ButtonReset.TabIndex = 14;
            this.m_ButtonReset.Text = "Reset";
            this.m_ButtonReset.UseVisualStyleBackColor = true;
            this.m_ButtonReset.Click += new System.EventHandler(this.button2_Click);
            // 
            // m_ItemProvider
            // 
            this.m_ItemProvider.AutoSize = true;
            this.m_ItemProvider.Location = new System.Drawing.Point(87, 343);
            this.m_ItemProvider.Name = "m_ItemProvider";
            this.m_ItemProvider.Size = new System.Drawing.Size(19, 13);
            this.m_ItemProvider.TabIndex = 16;
            this.m_ItemProvider.Text = "***";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(12, 343);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(69, 19);
            this.label7.TabIndex = 15;
            this.label7.Text = "Item Provider";
            // 
            // m_Context
            // 
            this.m_Context.Enabled = false;
            this.m_Context.Location = new System.Drawing.Point(69, 80);
            this.m_Context.Name = "m_Context";
            this.m_Context.Size = new System.Drawing.Size(117, 20);
            this.m_Context.TabIndex = 18;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(13, 83);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(50, 19);
            this.label6.TabIndex = 17;
            this.label6.Text = "Context";
            // 
            // m_ItemName
            // 
            this.m_ItemName.AutoSize = true;
            this.m_ItemName.Enabled = false;
            this.m_ItemName.Location = new System.Drawing.Point(219, 20);
            this.m_ItemName.Name = "m_ItemName";
            this.m_ItemName.Size = new System.Drawing.Size(54, 13);
            this.m_ItemName.TabIndex = 19;
            this.m_ItemName.Text = "שם הנייר";
            // 
            // m_FieldName
            // 
            this.m_FieldName.AutoSize = true;
            this.m_FieldName.Enabled = false;
            this.m_FieldName.Location = new System.Drawing.Point(219, 51);
            this.m_FieldName.Name = "m_FieldName";
            this.m_FieldName.Size = new System.Drawing.Size(56, 13);
            this.m_FieldName.TabIndex = 20;
            this.m_FieldName.Text = "שם השדה";
            // 
            // m_ItemCombo
            // 
            this.m_ItemCombo.FormattingEnabled = true;
            this.m_ItemCombo.Location = new System.Drawing.Point(69, 17);
            this.m_ItemCombo.Name = "m_ItemCombo";
            this.m_ItemCombo.Size = new System.Drawing.Size(144, 21);
            this.m_ItemCombo.TabIndex = 1;
            this.m_ItemCombo.DropDown += new System.EventHandler(m_ItemCombo_DropDown);
            this.m_ItemCombo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.m_ItemCombo_KeyPress);
            this.m_ItemCombo.SelectedIndexChanged += new System.EventHandler(this.m_ItemCombo_SelectedIndexChanged);
            this.m_ItemCombo.TextChanged += new System.EventHandler(this.m_ItemCombo_TextChanged);
            // 
            // m_FieldCombo
            // 
            this.m_FieldCombo.FormattingEnabled = true;
            this.m_FieldCombo.Location = new System.Drawing.Point(69, 48);
            this.m_FieldCombo.Name = "m_FieldCombo";
            this.m_FieldCombo.Size = new System.Drawing.Size(144, 21);
            this.m_FieldCombo.TabIndex = 2;
            this.m_FieldCombo.DropDown += new System.EventHandler(m_FieldCombo_DropDown);
            this.m_FieldCombo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.m_FieldCombo_KeyPress);
            this.m_FieldCombo.SelectedIndexChanged += new System.EventHandler(this.m_FieldCombo_SelectedIndexChanged);
            this.m_FieldCombo.TextChanged += new System.EventHandler(this.m_FieldCombo_TextChanged);
            // 
            // GetDataDebugPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(413, 444);
            this.Controls.Add(this.m_FieldCombo);
            this.Controls.Add(this.m_ItemCombo);
            this.Controls.Add(this.m_FieldName);
            this.Controls.Add(this.m_ItemName);
            this.Controls.Add(this.m_Context);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.m_ItemProvider);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.m_ButtonReset);
            this.Controls.Add(this.m_ValueType);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.m_Value);
            this.Controls.Add(this.m_Provider);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.m_ButtonCheck);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_User);
            this.Controls.Add(this.label1);
            this.Name = "GetDataDebugPopup";
            this.Text = "GetDataDebugPopup";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox m_User;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button m_ButtonCheck;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label m_Provider;
        private System.Windows.Forms.Label m_Value;
        private System.Windows.Forms.Label m_ValueType;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Button m_ButtonReset;
        private System.Windows.Forms.Label m_ItemProvider;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox m_Context;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label m_ItemName;
        private System.Windows.Forms.Label m_FieldName;
        private System.Windows.Forms.ComboBox m_ItemCombo;
        private System.Windows.Forms.ComboBox m_FieldCombo;
    }
}
