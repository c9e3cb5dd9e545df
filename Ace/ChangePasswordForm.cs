/*
 * Shows a modal dialog that changes a user's password at the dealer URL. The caller sets UserName,
 * CurrentPassWord, AceOptions and UseVerifyCode before showing it. On Load, InitControlVisibility
 * picks one of three layouts (verify code, first login, or normal), and AfterLoad fills the user
 * label and the title. The OK handler checks the inputs, calls
 * LanralinDealerHelper.ChangeUserPassword, and on success stores NewPassWord and closes with
 * DialogResult.OK. The forgot-password link can switch the open dialog into verify-code mode.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using Lanralin.Web;

namespace Solvelin.Ace.UI
{	
	public partial class ChangePasswordForm : System.Windows.Forms.Form
	{
        public AceApplicationOptions AceOptions { get; set; }
        public string DealerUrl { get; set; }
        public string UserName { get; set; }
        public string CurrentPassWord { get; set; }
        /// <summary>
        /// Set only after a successful change, so callers should read it only when the dialog
        /// returned OK.
        /// </summary>
        public string NewPassWord { get; private set; }

        public bool UseVerifyCode { get; set; }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label m_CurrentPassLabel;
        private System.Windows.Forms.Label m_UserLabel;
        private System.Windows.Forms.TextBox m_CurrentPasswsTxt;
        private System.Windows.Forms.Label m_UserNamaLbl;
        private System.Windows.Forms.Label m_NewPassLbl;
        private System.Windows.Forms.TextBox m_NewPassTxt;
        private System.Windows.Forms.Label m_ConfirmPassLbl;
        private System.Windows.Forms.TextBox m_ConfirmPassTxt;
        private System.Windows.Forms.Button m_CancelBtn;
        private System.Windows.Forms.Button m_OkBtn;
        private System.Windows.Forms.LinkLabel m_ForgotPassLnk;

        public ChangePasswordForm()
		{
			InitializeComponent();

            // Filled in the constructor, so a value the caller assigns afterwards replaces it;
            // AfterLoad reads it when building the title.
            DealerUrl = CoreUrlHelper.GetDealerInternetUrl();
            DrawStyle ds = MziGui.Application.GetDrawStyle(this);
            DrawStyle.ApplyDrawStyle(this, ds);
            m_ForgotPassLnk.LinkColor = Color.LightBlue;
		}
		
		private void ChangePasswordForm_Load(object sender, System.EventArgs e)
		{
            InitControlVisibility();		
			AfterLoad();
		}

		private void AfterLoad()
		{

			m_UserNamaLbl.Text = UserName;
			this.Text = "שינוי סיסמה - " + DealerUrl;

		}

        private void InitControlVisibility()
        {
            if (UseVerifyCode)
            {
                SetVerifyCodeMode();
                return;
            }

            // A first login is detected when the user name equals the current password. For
            // example, user "abc" with password "abc" hides the current-password box and prefills
            // it, so the OK handler's empty-password check still passes.
            bool isFirstLogin = (UserName == CurrentPassWord);

            m_CurrentPasswsTxt.Visible = m_CurrentPassLabel.Visible = m_ForgotPassLnk.Visible = !isFirstLogin;

            if (isFirstLogin)
            {
                m_CurrentPasswsTxt.Text = CurrentPassWord;
            }
        }

        private void SetVerifyCodeMode()
        {
            m_CurrentPassLabel.Text = "קוד אימות";
            m_CurrentPasswsTxt.Text = "";
            // The current-password box is reused for the code and shown as plain text. The caption
            // change here is what m_OkBtn_Click later tests to detect this mode.
            m_CurrentPassLabel.Visible = m_CurrentPasswsTxt.Visible = true;
            m_ForgotPassLnk.Visible = false;
            m_CurrentPasswsTxt.UseSystemPasswordChar = false;
        }

		private void m_OkBtn_Click(object sender, System.EventArgs e)
		{
            if (String.IsNullOrEmpty(m_NewPassTxt.Text))
            {
                AceMessageBox.Show(this.Text, "אנא הזן סיסמה חדשה");
                return;
            }

            if (m_NewPassTxt.Text != m_ConfirmPassTxt.Text)
            {
                AceMessageBox.Show(this.Text, "שגיאה באימות סיסמה");
                return;
            }
            
			
			// The mode is inferred from the caption text, so this string must exactly match the
			// one SetVerifyCodeMode assigns.
			bool isVerifyCodeMode = (m_CurrentPassLabel.Text == "קוד אימות");

			if (string.IsNullOrEmpty(m_CurrentPasswsTxt.Text))
			{
				string msg = "אנא הזן את הסיסמה הנוכחית";
				if (isVerifyCodeMode)
					msg = "אנא הזן את קוד האימות";
				AceMessageBox.Show(this.Text,msg);
				return;
			}

			
			LanralinDealerHelper h = new LanralinDealerHelper(false);


			string currentPassWord = m_CurrentPasswsTxt.Text;
			string confirmCode = null;

			// In verify-code mode the entered text is sent as the confirm code, and the
			// current-password argument becomes null.
			if (isVerifyCodeMode)
			{ 
				confirmCode = currentPassWord;
				currentPassWord = null;
			}
			List<string> list = h.ChangeUserPassword(DealerUrl , UserName , "ace" , currentPassWord , m_NewPassTxt.Text , confirmCode);
            // A null list means the change succeeded; otherwise each entry is an error to report.
            if (list == null)
            {
                NewPassWord = m_NewPassTxt.Text;
                AceMessageBox.Show("בשינוי סיסמה", "הסיסמה שונתה בהצלחה");
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                string msg = "";
                string sep = "\n";
                // Joins the errors with newlines and replaces the "BadConfirmCode" token with a
                // readable message. For example, ["A", "BadConfirmCode"] becomes two lines.
                for (int i = 0; i < list.Count; ++i)
                {
                    if (i != 0)
                        msg += sep;
                    string add = list[i];
                    if (add == "BadConfirmCode")
                        add = "קוד אימות שגוי";
                    msg += add;
                }
                AceMessageBox.Show("שגיאה בשינוי סיסמה" , msg);

            }
		}

		private void m_CancelBtn_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

        private void m_ForgotPassLnk_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ForgotPasswordForm frm = CoreUrlHelper.ShowForgotPasswordForm(AceOptions, DealerUrl, UserName);
            // Acts only when the forgot-password form was shown and returned OK.
            if (frm!=null && frm.DialogResult == DialogResult.OK)
            {
                // Stores the returned phone number, passed through XorStringWithPassword, in the
                // options. It then switches to verify-code mode and focuses the box so the user
                // can type the received code.
                AceOptions.RecoveryPhone = FensaVio.Misc.XorStringWithPassword(frm.PhoneNumber);
                SetVerifyCodeMode();
                m_CurrentPasswsTxt.Focus();
            }
        }
    }
}
