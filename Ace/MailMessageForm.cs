/*
 * A dialog where the user types a recipient, subject and body, then mails m_File as the only
 * attachment through a Mailer built from the application's mail server options. The send handler
 * checks for a recipient first, shows a wait cursor while sending and restores it in finally. On
 * success it logs and closes the dialog with OK; on an exception it logs, shows the error and
 * leaves the dialog open. Cancel and Esc close it without a handler.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Utils;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Sends a file (the layout, menu "SendLayout") by mail: to, subject and text are typed, the
	/// file is attached, and the mail goes through the mail server of the options
	/// (MailServerOptions: server, user, password, the sender's address).
	/// </summary>
	public class MailMessageForm : MziForm
	{
		private readonly string m_File;
		private TextBox m_ToTxt;
		private TextBox m_SubjectTxt;
		private TextBox m_BodyTxt;
		private Button m_SendBtn;
		private Button m_CancelBtn;

		public MailMessageForm(string file)
		{
			m_File = file;
			m_ToTxt = new TextBox { Location = new System.Drawing.Point(10, 30), Size = new System.Drawing.Size(380, 20) };
			// The subject starts as the file's name without its folder; a null file gives an empty
			// subject.
			m_SubjectTxt = new TextBox { Location = new System.Drawing.Point(10, 75), Size = new System.Drawing.Size(380, 20), Text = Path.GetFileName(file ?? "") };
			m_BodyTxt = new TextBox { Location = new System.Drawing.Point(10, 120), Size = new System.Drawing.Size(380, 120), Multiline = true };
			m_SendBtn = new Button { Location = new System.Drawing.Point(230, 250), Size = new System.Drawing.Size(75, 25), Text = "שלח" };
			// Setting DialogResult on the button, and CancelButton below, makes both a click and
			// Esc close the dialog with Cancel.
			m_CancelBtn = new Button { Location = new System.Drawing.Point(315, 250), Size = new System.Drawing.Size(75, 25), Text = "בטל", DialogResult = DialogResult.Cancel };
			m_SendBtn.Click += m_SendBtn_Click;
			Controls.AddRange(new Control[] {
				new Label { Location = new System.Drawing.Point(10, 10), AutoSize = true, Text = "אל" }, m_ToTxt,
				new Label { Location = new System.Drawing.Point(10, 55), AutoSize = true, Text = "נושא" }, m_SubjectTxt,
				new Label { Location = new System.Drawing.Point(10, 100), AutoSize = true, Text = "תוכן" }, m_BodyTxt,
				m_SendBtn, m_CancelBtn });
			ClientSize = new System.Drawing.Size(400, 285);
			CancelButton = m_CancelBtn;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			Text = "שליחת קובץ בדואר";
		}

		private void m_SendBtn_Click(object sender, EventArgs e)
		{
			// A recipient made only of spaces counts as missing, and the dialog stays open.
			if (m_ToTxt.Text.Trim() == "")
			{
				AceMessageBox.Show(this, Text, "חסרה כתובת נמען");
				return;
			}
			MailServerOptions server = AceBase.ApplicationOptions.MailServerOptions;
			Cursor = Cursors.WaitCursor;
			try
			{
				// Built on each click from the options as they are at that moment, so changed
				// server settings apply to the next send.
				var mailer = new Mailer(server.Address, server.UserName, server.Password);
				mailer.Send(server.EmailAdress, m_ToTxt.Text.Trim(), m_SubjectTxt.Text, m_BodyTxt.Text, new string[] { m_File });
				Logger.WriteInfo("MailMessageForm: {0} sent to {1}", m_File, m_ToTxt.Text);
			}
			catch (Exception x)
			{
				AceLogger.WriteException(x, "MailMessageForm: failed to send " + m_File);
				AceMessageBox.Show(this, Text, "שליחת הדואר נכשלה\n{0}", x.Message);
				// Returning here skips the OK result so the user can correct and retry; finally
				// still restores the cursor.
				return;
			}
			finally
			{
				Cursor = Cursors.Default;
			}
			// Reached only when Send threw nothing; setting DialogResult on a modal form closes
			// it.
			DialogResult = DialogResult.OK;
		}
	}
}
