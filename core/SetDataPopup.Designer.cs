namespace Lanralin.Core
{
    partial class SetDataPopup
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
            this.m_Provider = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.m_Item = new System.Windows.Forms.TextBox();
            this.m_ItemName = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.m_Field = new System.Windows.Forms.TextBox();
            this.m_FieldName = new System.Windows.Forms.Label();
            this.m_Context = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.m_Value = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.m_SetButton = new System.Windows.Forms.Button();
            this.m_CurrentValue = new System.Windows.Forms.Label();
            this.m_CheckRemoveAll = new System.Windows.Forms.CheckBox();
            this.m_CheckRemoveSingleItem = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(27, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Provider";
            // 
            // m_Provider
            // 
            this.m_Provider.FormattingEnabled = true;
            this.m_Provider.Items.AddRange(new object[] {
            "ddebuf",
            "k300"});
            this.m_Provider.Location = new System.Drawing.Point(99, 21);
            this.m_Provider.Name = "m_Provider";
            this.m_Provider.Size = new System.Drawing.Size(121, 21);
            this.m_Provider.TabIndex = 1;
            this.m_Provider.Text = "Select Provider";
            this.m_Provider.Enter += new System.EventHandler(this.m_Provider_Enter);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(27, 96);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(27, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Item";
            // 
            // m_Item
            // 
            this.m_Item.Location = new System.Drawing.Point(99, 93);
            this.m_Item.Name = "m_Item";
            this.m_Item.Size = new System.Drawing.Size(121, 20);
            this.m_Item.TabIndex = 3;
            this.m_Item.Text = "Enter Item Symbol";
            this.m_Item.TextChanged += new System.EventHandler(this.m_Item_TextChanged);
            this.m_Item.Enter += new System.EventHandler(this.m_Item_Enter);
            // 
            // m_ItemName
            // 
            this.m_ItemName.AutoSize = true;
            this.m_ItemName.Location = new System.Drawing.Point(239, 96);
            this.m_ItemName.Name = "m_ItemName";
            this.m_ItemName.Size = new System.Drawing.Size(54, 13);
            this.m_ItemName.TabIndex = 4;
            this.m_ItemName.Text = "שם הנייר";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(27, 176);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(29, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Field";
            // 
            // m_Field
            // 
            this.m_Field.Location = new System.Drawing.Point(99, 173);
            this.m_Field.Name = "m_Field";
            this.m_Field.Size = new System.Drawing.Size(121, 20);
            this.m_Field.TabIndex = 6;
            this.m_Field.Text = "Enter Field Symbol";
            this.m_Field.TextChanged += new System.EventHandler(this.m_Field_TextChanged);
            this.m_Field.Enter += new System.EventHandler(this.m_Field_Enter);
            // 
            // m_FieldName
            // 
            this.m_FieldName.AutoSize = true;
            this.m_FieldName.Location = new System.Drawing.Point(239, 176);
            this.m_FieldName.Name = "m_FieldName";
            this.m_FieldName.Size = new System.Drawing.Size(56, 13);
            this.m_FieldName.TabIndex = 7;
            this.m_FieldName.Text = "שם השדה";
            // 
            // m_Context
            // 
            this.m_Context.Location = new System.Drawing.Point(99, 223);
            this.m_Context.Name = "m_Context";
            this.m_Context.Size = new System.Drawing.Size(121, 20);
            this.m_Context.TabIndex = 9;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(27, 226);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(43, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Context";
            // 
            // m_Value
            // 
            this.m_Value.Location = new System.Drawing.Point(99, 278);
            this.m_Value.Name = "m_Value";
            this.m_Value.Size = new System.Drawing.Size(121, 20);
            this.m_Value.TabIndex = 11;
            this.m_Value.Text = "Enter Value Here";
            this.m_Value.TextChanged += new System.EventHandler(this.m_Value_TextChanged);
            this.m_Value.Enter += new System.EventHandler(this.m_Value_Enter);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(27, 281);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(34, 13);
            this.label5.TabIndex = 10;
            this.label5.Text = "Value";
            // 
            // m_SetButton
            // 
            this.m_SetButton.Location = new System.Drawing.Point(111, 372);
            this.m_SetButton.Name = "m_SetButton";
            this.m_SetButton.Size = new System.Drawing.Size(75, 23);
            this.m_SetButton.TabIndex = 12;
            this.m_SetButton.Text = "SetData";
            this.m_SetButton.UseVisualStyleBackColor = true;
            this.m_SetButton.Click += new System.EventHandler(this.m_SetButton_Click);
            // 
            // m_CurrentValue
            // 
            this.m_CurrentValue.AutoSize = true;
            this.m_CurrentValue.Location = new System.Drawing.Point(239, 281);
            this.m_CurrentValue.Name = "m_CurrentValue";
            this.m_CurrentValue.Size = new System.Drawing.Size(59, 13);
            this.m_CurrentValue.TabIndex = 13;
            this.m_CurrentValue.Text = "ערך נוכחי";
            // 
            // m_CheckRemoveAll
            // 
            this.m_CheckRemoveAll.AutoSize = true;
            this.m_CheckRemoveAll.Location = new System.Drawing.Point(30, 58);
            this.m_CheckRemoveAll.Name = "m_CheckRemoveAll";
            this.m_CheckRemoveAll.Size = new System.Drawing.Size(108, 17);
            this.m_CheckRemoveAll.TabIndex = 14;
            this.m_CheckRemoveAll.Text = "Remove All Items";
            this.m_CheckRemoveAll.UseVisualStyleBackColor = true;
            this.m_CheckRemoveAll.CheckedChanged += new System.EventHandler(this.m_CheckRemoveAll_CheckedChanged);
            // 
            // m_CheckRemoveSingleItem
            // 
            this.m_CheckRemoveSingleItem.AutoSize = true;
            this.m_CheckRemoveSingleItem.Location = new System.Drawing.Point(30, 132);
            this.m_CheckRemoveSingleItem.Name = "m_CheckRemoveSingleItem";
            this.m_CheckRemoveSingleItem.Size = new System.Drawing.Size(89, 17);
            this.m_CheckRemoveSingleItem.TabIndex = 15;
            this.m_CheckRemoveSingleItem.Text = "Remove Item";
            this.m_CheckRemoveSingleItem.UseVisualStyleBackColor = true;
            this.m_CheckRemoveSingleItem.CheckedChanged += new System.EventHandler(this.m_CheckRemoveSingleItem_CheckedChanged);
            // 
            // SetDataPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(342, 417);
            this.Controls.Add(this.m_CheckRemoveSingleItem);
            this.Controls.Add(this.m_CheckRemoveAll);
            this.Controls.Add(this.m_CurrentValue);
            this.Controls.Add(this.m_SetButton);
            this.Controls.Add(this.m_Value);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.m_Context);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.m_FieldName);
            this.Controls.Add(this.m_Field);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.m_ItemName);
            this.Controls.Add(this.m_Item);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_Provider);
            this.Controls.Add(this.label1);
            this.Name = "SetDataPopup";
            this.Text = "Set Data";
            this.Load += new System.EventHandler(this.SetDataPopup_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox m_Provider;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox m_Item;
        private System.Windows.Forms.Label m_ItemName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox m_Field;
        private System.Windows.Forms.Label m_FieldName;
        private System.Windows.Forms.TextBox m_Context;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox m_Value;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button m_SetButton;
        private System.Windows.Forms.Label m_CurrentValue;
        private System.Windows.Forms.CheckBox m_CheckRemoveAll;
        private System.Windows.Forms.CheckBox m_CheckRemoveSingleItem;
    }
}
