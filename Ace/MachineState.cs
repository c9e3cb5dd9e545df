/*
 * Shows this machine's and this process's state as name and value rows in a dialog. FillState runs
 * on each Shown, clearing and refilling the list so every opening reads fresh values. Add turns
 * each value to text with Convert.ToString.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The state of this machine and of the client on it (menu "MachineState"): system, memory,
	/// screens, disk and the client's process, read each time the window opens.
	/// </summary>
	public class MachineState : Form
	{
		private ListView m_StateLV;
		private Button m_CloseBtn;

		public MachineState()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			m_StateLV = new ListView();
			m_CloseBtn = new Button();
			SuspendLayout();
			m_StateLV.Dock = DockStyle.Top;
			m_StateLV.Size = new System.Drawing.Size(460, 300);
			m_StateLV.View = View.Details;
			m_StateLV.FullRowSelect = true;
			m_StateLV.Columns.Add("נושא", 160);
			m_StateLV.Columns.Add("ערך", 280);
			m_CloseBtn.Text = "סגור";
			m_CloseBtn.Location = new System.Drawing.Point(190, 310);
			m_CloseBtn.DialogResult = DialogResult.Cancel;
			ClientSize = new System.Drawing.Size(460, 345);
			Controls.Add(m_StateLV);
			Controls.Add(m_CloseBtn);
			CancelButton = m_CloseBtn;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			RightToLeft = RightToLeft.Yes;
			RightToLeftLayout = true;
			StartPosition = FormStartPosition.CenterParent;
			Text = "מצב המחשב";
			Shown += (s, e) => FillState();
			ResumeLayout(false);
		}

		private void Add(string name, object value)
		{
			m_StateLV.Items.Add(new ListViewItem(new string[] { name, Convert.ToString(value) }));
		}

		private void FillState()
		{
			m_StateLV.Items.Clear();
			Process me = Process.GetCurrentProcess();
			Add("מחשב", Environment.MachineName);
			Add("משתמש", Environment.UserName);
			Add("מערכת הפעלה", Environment.OSVersion);
			Add("64 ביט", Environment.Is64BitOperatingSystem);
			Add("מעבדים", Environment.ProcessorCount);
			Add(".NET", Environment.Version);
			Add("מסכים", Screen.AllScreens.Length);
			foreach (Screen s in Screen.AllScreens)
				Add(s.DeviceName, string.Format("{0}x{1}", s.Bounds.Width, s.Bounds.Height));
			// Subtracting the process start time gives the run time as a TimeSpan, shown in its
			// default text form.
			Add("זמן ריצה", DateTime.Now - me.StartTime);
			// Integer division gives whole megabytes, rounded down: 3,500,000 bytes shows as 3.
			Add("זיכרון תוכנה (MB)", me.WorkingSet64 / (1024 * 1024));
			Add("זיכרון מנוהל (MB)", GC.GetTotalMemory(false) / (1024 * 1024));
			Add("תהליכונים", me.Threads.Count);
			// If RunDir's drive can't be read, the disk row is logged and skipped, and the rows
			// after it are still added.
			try
			{
				var drive = new DriveInfo(Path.GetPathRoot(AceFile.Instance.RunDir));
				Add("מקום פנוי בדיסק (MB)", drive.AvailableFreeSpace / (1024 * 1024));
			}
			catch (Exception x)
			{
				AceLogger.WriteException(x, "MachineState: no disk state");
			}
			Add("מחיצת התוכנה", AceFile.Instance.RunDir);
			Add("מחיצת המשתמש", AceFile.Instance.UserAppData);
		}
	}
}
