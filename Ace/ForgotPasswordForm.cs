/*
 * Runs the password-recovery dialog. Typing in the phone box enables or disables Send by the
 * dash-free length. Send calls the server through SendFindMyPhone, and only a null reply closes
 * the dialog with OK. The constructor fills DealerUrl with a default, and Load copies it and
 * UserName into the title and label. After an OK close, the change-password form reads PhoneNumber
 * to store the recovery number.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;


using Lanralin.Web;

namespace Solvelin.Ace.UI
{	
	/// <summary>
	/// Asks for the phone number linked to UserName and has the server send an SMS code. Closes
	/// with OK only after the server accepts the request.
	/// </summary>
	public class ForgotPasswordForm : System.Windows.Forms.Form
	{
		public AceApplicationOptions AceOptions { get; set; }
		public string DealerUrl { get; set; }
		public string UserName { get; set; }
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label m_PhoneLabel;
		private System.Windows.Forms.Label m_UserLabel;
		private System.Windows.Forms.TextBox m_PhoneTxt;
		private System.Windows.Forms.Label m_UserNamaLbl;

		public ForgotPasswordForm()
		{
			InitializeComponent();

			// This default is set at construction, so a caller that assigns DealerUrl afterwards
			// but before showing the form replaces it, and the title built at Load uses the
			// caller's value.
			DealerUrl = CoreUrlHelper.GetDealerInternetUrl();
			DrawStyle ds = MziGui.Application.GetDrawStyle(this);
			DrawStyle.ApplyDrawStyle(this, ds);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private System.Windows.Forms.Button m_CancelBtn;
		private System.Windows.Forms.Button m_OkBtn;
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_PhoneLabel = new System.Windows.Forms.Label();
            this.m_UserLabel = new System.Windows.Forms.Label();
            this.m_PhoneTxt = new System.Windows.Forms.TextBox();
            this.m_UserNamaLbl = new System.Windows.Forms.Label();
            this.m_CancelBtn = new System.Windows.Forms.Button();
            this.m_OkBtn = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // m_PhoneLabel
            // 
            this.m_PhoneLabel.Location = new System.Drawing.Point(128, 161);
            this.m_PhoneLabel.Name = "m_PhoneLabel";
            this.m_PhoneLabel.Size = new System.Drawing.Size(89, 13);
            this.m_PhoneLabel.TabIndex = 12;
            this.m_PhoneLabel.Text = "מס. טלפון";
            this.m_PhoneLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_UserLabel
            // 
            this.m_UserLabel.Location = new System.Drawing.Point(125, 9);
            this.m_UserLabel.Name = "m_UserLabel";
            this.m_UserLabel.Size = new System.Drawing.Size(92, 13);
            this.m_UserLabel.TabIndex = 10;
            this.m_UserLabel.Text = "משתמש";
            this.m_UserLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_PhoneTxt
            // 
            this.m_PhoneTxt.Location = new System.Drawing.Point(14, 158);
            this.m_PhoneTxt.Name = "m_PhoneTxt";
            this.m_PhoneTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_PhoneTxt.Size = new System.Drawing.Size(98, 20);
            this.m_PhoneTxt.TabIndex = 11;
            this.m_PhoneTxt.TextChanged += new System.EventHandler(this.m_PhoneTxt_TextChanged);
            // 
            // m_UserNamaLbl
            // 
            this.m_UserNamaLbl.Location = new System.Drawing.Point(12, 6);
            this.m_UserNamaLbl.Name = "m_UserNamaLbl";
            this.m_UserNamaLbl.Size = new System.Drawing.Size(84, 20);
            this.m_UserNamaLbl.TabIndex = 13;
            this.m_UserNamaLbl.Text = "user name";
            // 
            // m_CancelBtn
            // 
            this.m_CancelBtn.Location = new System.Drawing.Point(42, 197);
            this.m_CancelBtn.Name = "m_CancelBtn";
            this.m_CancelBtn.Size = new System.Drawing.Size(70, 25);
            this.m_CancelBtn.TabIndex = 19;
            this.m_CancelBtn.Text = "בטל";
            this.m_CancelBtn.UseVisualStyleBackColor = true;
            this.m_CancelBtn.Click += new System.EventHandler(this.m_CancelBtn_Click);
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Enabled = false;
            this.m_OkBtn.Location = new System.Drawing.Point(125, 197);
            this.m_OkBtn.Name = "m_OkBtn";
            this.m_OkBtn.Size = new System.Drawing.Size(70, 25);
            this.m_OkBtn.TabIndex = 18;
            this.m_OkBtn.Text = "שלח";
            this.m_OkBtn.UseVisualStyleBackColor = true;
            this.m_OkBtn.Click += new System.EventHandler(this.m_OkBtn_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(15, 35);
            this.label1.Name = "label1";
            this.label1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label1.Size = new System.Drawing.Size(205, 107);
            this.label1.TabIndex = 22;
            this.label1.Text = "אנא הזן מספר טלפון ששייך למשתמש זה (או מנהל הרשת שלך, לפי הרשום במקור) לשליחת קוד" +
    " אימות להחלפת הסיסמה לחדשה.\r\nלאחר לחיצה על שלח, תישלח לטלפון הודעת SMS עם קוד אימ" +
    "ות, אותו יש להזין בחלון שינוי סיסמה.";
            // 
            // ForgotPasswordForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(238, 234);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.m_CancelBtn);
            this.Controls.Add(this.m_OkBtn);
            this.Controls.Add(this.m_UserNamaLbl);
            this.Controls.Add(this.m_PhoneLabel);
            this.Controls.Add(this.m_UserLabel);
            this.Controls.Add(this.m_PhoneTxt);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ForgotPasswordForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "שחזור סיסמה";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ForgotPasswordForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
		#endregion

		private void ForgotPasswordForm_Load(object sender, System.EventArgs e)
		{
			AfterLoad();
		}

		private void AfterLoad()
		{

			// UserName and DealerUrl are read at Load, so callers set them before showing the
			// form.
			m_UserNamaLbl.Text = UserName;
			this.Text = "שחזור סיסמה - " + DealerUrl;

		}

		private void m_OkBtn_Click(object sender, System.EventArgs e)
		{


			// On failure the dialog stays open so the number can be corrected.
			if (!SendFindMyPhone())
				return;

			AceMessageBox.Show("איפוס סיסמה","נשלחה אליך הודעה עם קוד לאימות, אנא הזן אותו במסך הבא. באותו מסך בחר גם בסיסמה חדשה");
			this.DialogResult = DialogResult.OK;
			this.Close();

		}
		
		public string PhoneNumber
		{
			get
			{
				// Dashes are dropped before the length check and the server call, so
				// "123-456-7890" becomes "1234567890", which is 10 characters.
				return m_PhoneTxt.Text.Replace("-", "");
			}
			set
			{
				// The raw value is written, dashes included. Setting Text raises TextChanged, so
				// the Send button is re-evaluated against the dash-free length.
				m_PhoneTxt.Text = value;
			}
		}
		

		private bool SendFindMyPhone()
		{
			LanralinDealerHelper h = new LanralinDealerHelper(false);

			// The dash-free number goes out with the user name, the dealer URL and the literal
			// "ace" as the last argument.
			string result = h.FindMyPhone(DealerUrl , UserName, PhoneNumber, "ace");

			// A null result means the code was sent. Any other string is an error to show.
			if (result==null)
				return true;

			// Only this server code is translated; other results are shown as they come.
			if (result == "PhoneNotExist")
				result = "מספר הטלפון אינו משויך לחשבון זה, יש להתקשר לתמיכה ולבקש איפוס סיסמה";

			// The message is shown before returning false, so the click handler just returns
			// without a second message.
			AceMessageBox.Show("שגיאה באיפוס סיסמה",result);

			return false;

		}

		private void m_CancelBtn_Click(object sender, System.EventArgs e)
		{
			// A Cancel result fails the caller's OK check, so the change-password form neither
			// stores a phone number nor switches to code mode.
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}
        private void m_PhoneTxt_TextChanged(object sender, EventArgs e)
        {
            // Send is enabled only when the dash-free text is exactly 10 characters. It starts
            // disabled in the designer.
            m_OkBtn.Enabled = (PhoneNumber.Length==10);
        }
    }
}
