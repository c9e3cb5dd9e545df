/*
 * A modal dialog whose caller reads the button's DialogResult and, after OK, TemplateFile. Four
 * buttons close through their own DialogResult, while the save button first checks the typed name.
 * The constructor sets no texts, so InitializeLabels must be called before the dialog is shown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Asks how to save a template that was opened from a file: over the same file (Yes), as a
	/// new template of the folder under the name typed (OK, TemplateFile), to a file of the user's
	/// choice (Retry), or back to the template as it was (Abort).
	/// </summary>
	public class SaveTemplateForm : Form
	{
		private readonly string m_Folder;
		private readonly string m_File;
		private readonly string m_Caption;
		private Label m_InfoLbl;
		private TextBox m_NameTxt;
		private Button m_OverwriteBtn;
		private Button m_SaveBtn;
		private Button m_SaveAsBtn;
		private Button m_ResetBtn;
		private Button m_CancelBtn;

		public SaveTemplateForm(string folder, string file, string caption)
		{
			m_Folder = folder;
			m_File = file;
			m_Caption = caption;
			InitializeComponent();
		}

		/// <summary>The new template's file name (OK).</summary>
		public string TemplateFile { get; private set; }

		private void InitializeComponent()
		{
			m_InfoLbl = new Label { Location = new System.Drawing.Point(10, 10), Size = new System.Drawing.Size(400, 35) };
			m_NameTxt = new TextBox { Location = new System.Drawing.Point(10, 50), Size = new System.Drawing.Size(400, 20) };
			m_OverwriteBtn = new Button { Location = new System.Drawing.Point(10, 85), Size = new System.Drawing.Size(75, 25), DialogResult = DialogResult.Yes };
			m_SaveBtn = new Button { Location = new System.Drawing.Point(90, 85), Size = new System.Drawing.Size(75, 25) };
			m_SaveAsBtn = new Button { Location = new System.Drawing.Point(170, 85), Size = new System.Drawing.Size(75, 25), DialogResult = DialogResult.Retry };
			m_ResetBtn = new Button { Location = new System.Drawing.Point(250, 85), Size = new System.Drawing.Size(75, 25), DialogResult = DialogResult.Abort };
			m_CancelBtn = new Button { Location = new System.Drawing.Point(330, 85), Size = new System.Drawing.Size(75, 25), DialogResult = DialogResult.Cancel };
			m_SaveBtn.Click += m_SaveBtn_Click;
			Controls.AddRange(new Control[] { m_InfoLbl, m_NameTxt, m_OverwriteBtn, m_SaveBtn, m_SaveAsBtn, m_ResetBtn, m_CancelBtn });
			ClientSize = new System.Drawing.Size(420, 120);
			CancelButton = m_CancelBtn;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			RightToLeft = RightToLeft.Yes;
			StartPosition = FormStartPosition.CenterParent;
		}

		public void InitializeLabels()
		{
			Text = m_Caption;
			m_InfoLbl.Text = string.Format("התבנית {0} נפתחה מהמחיצה {1}. שם לתבנית חדשה:", m_File, m_Folder);
			// The proposed name is the opened file's name without its extension.
			m_NameTxt.Text = Path.GetFileNameWithoutExtension(m_File ?? "");
			m_OverwriteBtn.Text = "שמור";
			m_SaveBtn.Text = "שמור בשם";
			m_SaveAsBtn.Text = "שמור לקובץ";
			m_ResetBtn.Text = "אפס";
			m_CancelBtn.Text = "בטל";
		}

		private void m_SaveBtn_Click(object sender, EventArgs e)
		{
			string name = m_NameTxt.Text.Trim();
			// An empty or invalid name keeps the dialog open with no result.
			if (name == "" || !AceFile.IsValidFileName(name))
			{
				MessageBox.Show(this, "שם התבנית אינו חוקי", Text);
				return;
			}
			// A name without an extension takes the opened file's extension; for example "Daily"
			// with m_File "Old.xml" gives "Daily.xml". A name that has its own extension keeps it.
			if (Path.GetExtension(name) == "")
				name += Path.GetExtension(m_File ?? "");
			TemplateFile = name;
			DialogResult = DialogResult.OK;
		}
	}
}
