/*
 * A fixed dialog whose result tells the caller what to do. The register button closes it with Yes
 * when the auto-register box is checked and with No otherwise. The cancel button, or Escape,
 * closes it with Cancel. ExcelAddinAutoRegister lets the caller preset the box before showing the
 * dialog and read it afterwards.
 */
using System;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Asks to register the Excel add-in: Yes registers it and again at every start of the client
	/// (ExcelAddinAutoRegister checked), No registers it this time only, Cancel does nothing.
	/// </summary>
	public class AddinRegisterWin : Form
	{
		private Label m_InfoLbl;
		private CheckBox m_AutoRegisterChk;
		private Button m_RegisterBtn;
		private Button m_CancelBtn;

		public AddinRegisterWin()
		{
			m_InfoLbl = new Label { Location = new System.Drawing.Point(10, 10), Size = new System.Drawing.Size(300, 30), Text = "רישום תוסף האקסל של התוכנה" };
			m_AutoRegisterChk = new CheckBox { Location = new System.Drawing.Point(10, 45), Size = new System.Drawing.Size(300, 20), Text = "רשום את התוסף בכל הפעלה" };
			m_RegisterBtn = new Button { Location = new System.Drawing.Point(150, 80), Size = new System.Drawing.Size(75, 25), Text = "רשום" };
			m_CancelBtn = new Button { Location = new System.Drawing.Point(235, 80), Size = new System.Drawing.Size(75, 25), Text = "בטל", DialogResult = DialogResult.Cancel };
			// Setting DialogResult on a modal form closes it, so one click both records the choice
			// and ends the dialog. The box's state at that moment picks Yes or No.
			m_RegisterBtn.Click += (s, e) => DialogResult = m_AutoRegisterChk.Checked ? DialogResult.Yes : DialogResult.No;
			Controls.AddRange(new Control[] { m_InfoLbl, m_AutoRegisterChk, m_RegisterBtn, m_CancelBtn });
			ClientSize = new System.Drawing.Size(320, 115);
			AcceptButton = m_RegisterBtn;
			CancelButton = m_CancelBtn;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			RightToLeft = RightToLeft.Yes;
			StartPosition = FormStartPosition.CenterParent;
			Text = "תוסף אקסל";
		}

		public bool ExcelAddinAutoRegister
		{
			get { return m_AutoRegisterChk.Checked; }
			set { m_AutoRegisterChk.Checked = value; }
		}
	}
}
