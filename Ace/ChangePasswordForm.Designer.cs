namespace Solvelin.Ace.UI
{
    partial class ChangePasswordForm
    {
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.m_CurrentPassLabel = new System.Windows.Forms.Label();
            this.m_UserLabel = new System.Windows.Forms.Label();
            this.m_CurrentPasswsTxt = new System.Windows.Forms.TextBox();
            this.m_UserNamaLbl = new System.Windows.Forms.Label();
            this.m_NewPassLbl = new System.Windows.Forms.Label();
            this.m_NewPassTxt = new System.Windows.Forms.TextBox();
            this.m_ConfirmPassLbl = new System.Windows.Forms.Label();
            this.m_ConfirmPassTxt = new System.Windows.Forms.TextBox();
            this.m_CancelBtn = new System.Windows.Forms.Button();
            this.m_OkBtn = new System.Windows.Forms.Button();
            this.m_ForgotPassLnk = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // m_CurrentPassLabel
            // 
            this.m_CurrentPassLabel.Location = new System.Drawing.Point(186, 32);
            this.m_CurrentPassLabel.Name = "m_CurrentPassLabel";
            this.m_CurrentPassLabel.Size = new System.Drawing.Size(96, 13);
            this.m_CurrentPassLabel.TabIndex = 12;
            this.m_CurrentPassLabel.Text = "סיסמה נוכחית";
            this.m_CurrentPassLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_UserLabel
            // 
            this.m_UserLabel.Location = new System.Drawing.Point(183, 9);
            this.m_UserLabel.Name = "m_UserLabel";
            this.m_UserLabel.Size = new System.Drawing.Size(99, 13);
            this.m_UserLabel.TabIndex = 10;
            this.m_UserLabel.Text = "משתמש";
            this.m_UserLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_CurrentPasswsTxt
            // 
            this.m_CurrentPasswsTxt.Location = new System.Drawing.Point(14, 29);
            this.m_CurrentPasswsTxt.Name = "m_CurrentPasswsTxt";
            this.m_CurrentPasswsTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_CurrentPasswsTxt.Size = new System.Drawing.Size(163, 20);
            this.m_CurrentPasswsTxt.TabIndex = 11;
            this.m_CurrentPasswsTxt.UseSystemPasswordChar = true;
            // 
            // m_UserNamaLbl
            // 
            this.m_UserNamaLbl.Location = new System.Drawing.Point(14, 9);
            this.m_UserNamaLbl.Name = "m_UserNamaLbl";
            this.m_UserNamaLbl.Size = new System.Drawing.Size(163, 20);
            this.m_UserNamaLbl.TabIndex = 13;
            this.m_UserNamaLbl.Text = "user name";
            // 
            // m_NewPassLbl
            // 
            this.m_NewPassLbl.Location = new System.Drawing.Point(189, 58);
            this.m_NewPassLbl.Name = "m_NewPassLbl";
            this.m_NewPassLbl.Size = new System.Drawing.Size(93, 13);
            this.m_NewPassLbl.TabIndex = 15;
            this.m_NewPassLbl.Text = "סיסמה חדשה";
            this.m_NewPassLbl.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_NewPassTxt
            // 
            this.m_NewPassTxt.Location = new System.Drawing.Point(14, 55);
            this.m_NewPassTxt.Name = "m_NewPassTxt";
            this.m_NewPassTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_NewPassTxt.Size = new System.Drawing.Size(163, 20);
            this.m_NewPassTxt.TabIndex = 14;
            this.m_NewPassTxt.UseSystemPasswordChar = true;
            // 
            // m_ConfirmPassLbl
            // 
            this.m_ConfirmPassLbl.Location = new System.Drawing.Point(189, 84);
            this.m_ConfirmPassLbl.Name = "m_ConfirmPassLbl";
            this.m_ConfirmPassLbl.Size = new System.Drawing.Size(93, 13);
            this.m_ConfirmPassLbl.TabIndex = 17;
            this.m_ConfirmPassLbl.Text = "אימות סיסמה";
            this.m_ConfirmPassLbl.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_ConfirmPassTxt
            // 
            this.m_ConfirmPassTxt.Location = new System.Drawing.Point(14, 81);
            this.m_ConfirmPassTxt.Name = "m_ConfirmPassTxt";
            this.m_ConfirmPassTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_ConfirmPassTxt.Size = new System.Drawing.Size(163, 20);
            this.m_ConfirmPassTxt.TabIndex = 16;
            this.m_ConfirmPassTxt.UseSystemPasswordChar = true;
            // 
            // m_CancelBtn
            // 
            this.m_CancelBtn.Location = new System.Drawing.Point(136, 118);
            this.m_CancelBtn.Name = "m_CancelBtn";
            this.m_CancelBtn.Size = new System.Drawing.Size(70, 25);
            this.m_CancelBtn.TabIndex = 19;
            this.m_CancelBtn.Text = "בטל";
            this.m_CancelBtn.UseVisualStyleBackColor = true;
            this.m_CancelBtn.Click += new System.EventHandler(this.m_CancelBtn_Click);
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Location = new System.Drawing.Point(212, 118);
            this.m_OkBtn.Name = "m_OkBtn";
            this.m_OkBtn.Size = new System.Drawing.Size(70, 25);
            this.m_OkBtn.TabIndex = 18;
            this.m_OkBtn.Text = "אשר";
            this.m_OkBtn.UseVisualStyleBackColor = true;
            this.m_OkBtn.Click += new System.EventHandler(this.m_OkBtn_Click);
            // 
            // m_ForgotPassLnk
            // 
            this.m_ForgotPassLnk.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.m_ForgotPassLnk.Location = new System.Drawing.Point(1, 122);
            this.m_ForgotPassLnk.Name = "m_ForgotPassLnk";
            this.m_ForgotPassLnk.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_ForgotPassLnk.Size = new System.Drawing.Size(129, 24);
            this.m_ForgotPassLnk.TabIndex = 23;
            this.m_ForgotPassLnk.TabStop = true;
            this.m_ForgotPassLnk.Text = "שכחתי סיסמה נוכחית";
            this.m_ForgotPassLnk.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.m_ForgotPassLnk_LinkClicked);
            // 
            // ChangePasswordForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(295, 150);
            this.Controls.Add(this.m_ForgotPassLnk);
            this.Controls.Add(this.m_CancelBtn);
            this.Controls.Add(this.m_OkBtn);
            this.Controls.Add(this.m_ConfirmPassLbl);
            this.Controls.Add(this.m_ConfirmPassTxt);
            this.Controls.Add(this.m_NewPassLbl);
            this.Controls.Add(this.m_NewPassTxt);
            this.Controls.Add(this.m_UserNamaLbl);
            this.Controls.Add(this.m_CurrentPassLabel);
            this.Controls.Add(this.m_UserLabel);
            this.Controls.Add(this.m_CurrentPasswsTxt);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangePasswordForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "שינוי סיסמה";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ChangePasswordForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
