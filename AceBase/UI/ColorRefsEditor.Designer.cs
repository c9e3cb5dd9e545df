namespace Solvelin.Ace.UI {
    partial class ColorRefsEditor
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
            this.m_OkBtn = new System.Windows.Forms.Button();
            this.m_CancelBtn = new System.Windows.Forms.Button();
            this.m_ColorRefs = new System.Windows.Forms.ListBox();
            this.webColorPicker1 = new Lanralin.UI.WebColorPicker();
            this.m_AdvanceBtn = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.m_ColorRefGroupsList = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.m_FontInc = new System.Windows.Forms.Button();
            this.m_FontDis = new System.Windows.Forms.Button();
            this.m_InfoLabel = new System.Windows.Forms.Label();
            this.m_NewGroupLabel = new System.Windows.Forms.Label();
            this.m_NewGroupText = new System.Windows.Forms.TextBox();
            this.m_FontSize = new System.Windows.Forms.Label();
            this.m_AllControlsChk = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_OkBtn.Location = new System.Drawing.Point(260, 529);
            this.m_OkBtn.Name = "m_OkBtn";
            this.m_OkBtn.Size = new System.Drawing.Size(80, 25);
            this.m_OkBtn.TabIndex = 2;
            this.m_OkBtn.Text = "אישור";
            this.m_OkBtn.UseVisualStyleBackColor = true;
            this.m_OkBtn.Click += new System.EventHandler(this.m_OkBtn_Click);
            // 
            // m_CancelBtn
            // 
            this.m_CancelBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_CancelBtn.Location = new System.Drawing.Point(161, 529);
            this.m_CancelBtn.Name = "m_CancelBtn";
            this.m_CancelBtn.Size = new System.Drawing.Size(80, 25);
            this.m_CancelBtn.TabIndex = 3;
            this.m_CancelBtn.Text = "בטל";
            this.m_CancelBtn.UseVisualStyleBackColor = true;
            this.m_CancelBtn.Click += new System.EventHandler(this.m_CancelBtn_Click);
            // 
            // m_ColorRefs
            // 
            this.m_ColorRefs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_ColorRefs.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_ColorRefs.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.m_ColorRefs.FormattingEnabled = true;
            this.m_ColorRefs.ItemHeight = 15;
            this.m_ColorRefs.Location = new System.Drawing.Point(3, 1);
            this.m_ColorRefs.Name = "m_ColorRefs";
            this.m_ColorRefs.Size = new System.Drawing.Size(340, 407);
            this.m_ColorRefs.TabIndex = 0;
            this.m_ColorRefs.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.m_ColorRefs_DrawItem);
            this.m_ColorRefs.DoubleClick += new System.EventHandler(this.m_ColorRefs_DoubleClick);
            this.m_ColorRefs.MouseDown += new System.Windows.Forms.MouseEventHandler(this.m_ColorRefs_MouseDown);
            // 
            // webColorPicker1
            // 
            this.webColorPicker1.AutoColor = System.Drawing.Color.Empty;
            this.webColorPicker1.Color = System.Drawing.Color.Black;
            this.webColorPicker1.Location = new System.Drawing.Point(93, 23);
            this.webColorPicker1.Name = "webColorPicker1";
            this.webColorPicker1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.webColorPicker1.Size = new System.Drawing.Size(142, 151);
            this.webColorPicker1.TabIndex = 1;
            // 
            // m_AdvanceBtn
            // 
            this.m_AdvanceBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_AdvanceBtn.Location = new System.Drawing.Point(3, 529);
            this.m_AdvanceBtn.Name = "m_AdvanceBtn";
            this.m_AdvanceBtn.Size = new System.Drawing.Size(73, 25);
            this.m_AdvanceBtn.TabIndex = 4;
            this.m_AdvanceBtn.Text = "מתקדם";
            this.m_AdvanceBtn.UseVisualStyleBackColor = true;
            this.m_AdvanceBtn.Click += new System.EventHandler(this.m_AdvanceBtn_Click);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.Location = new System.Drawing.Point(272, 469);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 23);
            this.label1.TabIndex = 5;
            this.label1.Text = "תת סגנון";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_ColorRefGroupsList
            // 
            this.m_ColorRefGroupsList.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_ColorRefGroupsList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_ColorRefGroupsList.FormattingEnabled = true;
            this.m_ColorRefGroupsList.Location = new System.Drawing.Point(161, 471);
            this.m_ColorRefGroupsList.Name = "m_ColorRefGroupsList";
            this.m_ColorRefGroupsList.Size = new System.Drawing.Size(105, 21);
            this.m_ColorRefGroupsList.TabIndex = 1;
            this.m_ColorRefGroupsList.SelectedIndexChanged += new System.EventHandler(this.m_ColorRefGroupsList_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.Location = new System.Drawing.Point(82, 469);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(71, 23);
            this.label2.TabIndex = 7;
            this.label2.Text = "גודל פונט";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_FontInc
            // 
            this.m_FontInc.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_FontInc.Location = new System.Drawing.Point(43, 494);
            this.m_FontInc.Name = "m_FontInc";
            this.m_FontInc.Size = new System.Drawing.Size(33, 27);
            this.m_FontInc.TabIndex = 8;
            this.m_FontInc.Text = "+";
            this.m_FontInc.UseVisualStyleBackColor = true;
            this.m_FontInc.Click += new System.EventHandler(this.m_FontInc_Click);
            // 
            // m_FontDis
            // 
            this.m_FontDis.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_FontDis.Location = new System.Drawing.Point(4, 494);
            this.m_FontDis.Name = "m_FontDis";
            this.m_FontDis.Size = new System.Drawing.Size(33, 27);
            this.m_FontDis.TabIndex = 9;
            this.m_FontDis.Text = "-";
            this.m_FontDis.UseVisualStyleBackColor = true;
            this.m_FontDis.Click += new System.EventHandler(this.m_FontDis_Click);
            // 
            // m_InfoLabel
            // 
            this.m_InfoLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_InfoLabel.Location = new System.Drawing.Point(3, 414);
            this.m_InfoLabel.Name = "m_InfoLabel";
            this.m_InfoLabel.Size = new System.Drawing.Size(337, 29);
            this.m_InfoLabel.TabIndex = 10;
            // 
            // m_NewGroupLabel
            // 
            this.m_NewGroupLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_NewGroupLabel.Location = new System.Drawing.Point(272, 498);
            this.m_NewGroupLabel.Name = "m_NewGroupLabel";
            this.m_NewGroupLabel.Size = new System.Drawing.Size(71, 23);
            this.m_NewGroupLabel.TabIndex = 11;
            this.m_NewGroupLabel.Text = "שם חדש";
            this.m_NewGroupLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.m_NewGroupLabel.Visible = false;
            // 
            // m_NewGroupText
            // 
            this.m_NewGroupText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_NewGroupText.Location = new System.Drawing.Point(161, 498);
            this.m_NewGroupText.Name = "m_NewGroupText";
            this.m_NewGroupText.Size = new System.Drawing.Size(105, 20);
            this.m_NewGroupText.TabIndex = 12;
            this.m_NewGroupText.Visible = false;
            this.m_NewGroupText.TextChanged += new System.EventHandler(this.m_NewGroupText_TextChanged);
            // 
            // m_FontSize
            // 
            this.m_FontSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_FontSize.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_FontSize.Location = new System.Drawing.Point(4, 469);
            this.m_FontSize.Name = "m_FontSize";
            this.m_FontSize.Size = new System.Drawing.Size(72, 23);
            this.m_FontSize.TabIndex = 13;
            this.m_FontSize.Text = "10.25";
            this.m_FontSize.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_AllControlsChk
            // 
            this.m_AllControlsChk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_AllControlsChk.Location = new System.Drawing.Point(161, 443);
            this.m_AllControlsChk.Name = "m_AllControlsChk";
            this.m_AllControlsChk.Size = new System.Drawing.Size(179, 23);
            this.m_AllControlsChk.TabIndex = 14;
            this.m_AllControlsChk.Text = "החל על כל החלונות מסוג זה";
            this.m_AllControlsChk.UseVisualStyleBackColor = true;
            // 
            // ColorRefsEditor
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = this.m_CancelBtn;
            this.ClientSize = new System.Drawing.Size(344, 561);
            this.Controls.Add(this.m_AllControlsChk);
            this.Controls.Add(this.m_FontSize);
            this.Controls.Add(this.m_NewGroupText);
            this.Controls.Add(this.m_NewGroupLabel);
            this.Controls.Add(this.m_InfoLabel);
            this.Controls.Add(this.m_FontDis);
            this.Controls.Add(this.m_FontInc);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_ColorRefGroupsList);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.m_AdvanceBtn);
            this.Controls.Add(this.m_ColorRefs);
            this.Controls.Add(this.m_CancelBtn);
            this.Controls.Add(this.m_OkBtn);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(360, 360);
            this.Name = "ColorRefsEditor";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "שינוי סגנון";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ColorRefsEditor_Load);
            this.Resize += new System.EventHandler(this.ColorRefsEditor_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button m_OkBtn;
        private System.Windows.Forms.Button m_CancelBtn;
        private System.Windows.Forms.ListBox m_ColorRefs;
        private Lanralin.UI.WebColorPicker webColorPicker1;
        private System.Windows.Forms.Button m_AdvanceBtn;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox m_ColorRefGroupsList;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button m_FontInc;
        private System.Windows.Forms.Button m_FontDis;
        private System.Windows.Forms.Label m_InfoLabel;
        private System.Windows.Forms.Label m_NewGroupLabel;
        private System.Windows.Forms.TextBox m_NewGroupText;
        private System.Windows.Forms.Label m_FontSize;
        private System.Windows.Forms.CheckBox m_AllControlsChk;
    }
}
