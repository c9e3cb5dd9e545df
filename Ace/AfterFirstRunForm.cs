using System;
using System.IO;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The first run after an install: when the user has no options of this version yet but has
	/// the files of the client's former version (its user folder AceMain.LegacyUserAppFolder), the
	/// user is asked to take them: the files (layouts, options, skins, ...) are copied into this
	/// version's user folder, without replacing files there, and the options are loaded again.
	/// </summary>
	public class AfterFirstRunForm : MziForm
	{
		private Button m_CopyBtn;
		private Button m_SkipBtn;

		public AfterFirstRunForm()
		{
			m_CopyBtn = new Button { Location = new System.Drawing.Point(150, 70), Size = new System.Drawing.Size(90, 25), Text = "העתק" };
			m_SkipBtn = new Button { Location = new System.Drawing.Point(250, 70), Size = new System.Drawing.Size(90, 25), Text = "דלג", DialogResult = DialogResult.Cancel };
			m_CopyBtn.Click += m_CopyBtn_Click;
			Controls.AddRange(new Control[] {
				new Label { Location = new System.Drawing.Point(10, 10), Size = new System.Drawing.Size(330, 50),
					Text = "נמצאו הגדרות ופרישות של הגירסה הקודמת. להעתיק אותן לגירסה זו?" },
				m_CopyBtn, m_SkipBtn });
			ClientSize = new System.Drawing.Size(350, 105);
			AcceptButton = m_CopyBtn;
			CancelButton = m_SkipBtn;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			Text = "הפעלה ראשונה";
		}

		public AceApplicationOptions AceOptions { get; set; }

		private static string LegacyFolder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AceMain.LegacyUserAppFolder); }
		}

		public static bool IsNeedToCopyLegacy(AceApplicationOptions options)
		{
			string user = AceFile.Instance.UserAppData;
			return !string.IsNullOrEmpty(user) && Directory.Exists(LegacyFolder)
				&& string.Compare(Path.GetFullPath(LegacyFolder).TrimEnd('/', '\\'), Path.GetFullPath(user).TrimEnd('/', '\\'), true) != 0
				&& !File.Exists(Path.Combine(user, "options.ace"))
				&& Directory.GetFileSystemEntries(LegacyFolder).Length > 0;
		}

		private void m_CopyBtn_Click(object sender, EventArgs e)
		{
			try
			{
				CopyFolder(LegacyFolder, AceFile.Instance.UserAppData);
				if (AceOptions != null)
					AceOptions.LoadOptions();
				Logger.WriteInfo("AfterFirstRunForm: copied {0} to {1}", LegacyFolder, AceFile.Instance.UserAppData);
			}
			catch (Exception x)
			{
				AceLogger.WriteException(x, "AfterFirstRunForm: failed to copy " + LegacyFolder);
			}
			DialogResult = DialogResult.OK;
		}

		private static void CopyFolder(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
			{
				string target = Path.Combine(to, Path.GetFileName(file));
				if (!File.Exists(target))
					File.Copy(file, target);
			}
			foreach (string dir in Directory.GetDirectories(from))
				CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
		}
	}
}
