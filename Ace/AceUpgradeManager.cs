using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Lanralin;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The client's self-update. The core hands its upgrade packages to the client's download
	/// folder; a new package for this client (its version range and platform) whose files verify
	/// is prepared in the Upgrade folder, and TalsaDex, started there, replaces the client's files
	/// and starts it again with its layout, saved before the client ends.
	/// </summary>
	public class AceUpgradeManager : UpgradeManager, ICoreFileNotifyUser
	{
		public static readonly AceUpgradeManager Instance = new AceUpgradeManager();

		private const string UpgradeProgram = "TalsaDex.exe";
		private AceRestartHelper m_Restart;
		private FileInfoUser m_UpgFileUser;

		private AceUpgradeManager()
		{
		}

		/// <summary>
		/// Reads what the last upgrade left (IsAfterUpgrade, OldVersion, NewVersion).
		/// </summary>
		public void Initialize(string progName, string downFolder, string upgFname, AceRestartHelper restart)
		{
			Initialize(progName, downFolder, upgFname);
			m_Restart = restart;
			ReadUpgradeOutputFile();
		}

		/// <summary>
		/// The core client copies the core's package into the download folder when it changes; the
		/// package there is checked now, and again each time it comes.
		/// </summary>
		public void StartListenToNewUpgFiles()
		{
			if (m_UpgFileUser == null)
			{
				m_UpgFileUser = new FileInfoUser(null, UpdradeFileName.ToLower(), DownFloder);
				CoreClient.Instance.RegisterCoreClientUser(m_UpgFileUser);
				CoreFilesWatcher.Instance.RegisterNotifyUser(this);
			}
			HandleUpgrade();
		}

		public void OnNotifyCoreFile(FileInfo fi)
		{
			if (fi != null && string.Compare(fi.Name, UpdradeFileName, true) == 0)
				CheckForNewUpgrade();
		}

		public override void PerformUpgrade()
		{
			string err = null;
			string dir = Directory.GetCurrentDirectory();
			bool verified = SetCurrentDirectory(UpgradeFolder) && VerifyUpgradeFiles(out err);
			SetCurrentDirectory(dir);
			if (!verified)
			{
				SaveLastUpgTime(m_UpgFileInfo.LastWriteTime);
				OnShowErrorMesg("קבצי העידכון לא תקינים");
				IsOnUpgrade = false;
				return;
			}
			if (!CheckAndPrepareUpgexe(UpgradeProgram))
				return;
			SaveLastUpgTime(m_UpgFileInfo.LastWriteTime);
			Logger.WriteInfo("AceUpgradeManager: upgrade {0} is ready", UpgradeFileNameFullPath);
			OnUiThread(RunUpgradeProgram);
		}

		/// <summary>
		/// Saves the layout beside the client, starts TalsaDex for this client and ends the client.
		/// </summary>
		private void RunUpgradeProgram()
		{
			IApplication app = MziGui.Application;
			m_Restart.UserFilesFolder = AceFile.Instance.RunDir;
			m_Restart.SaveUserFiles();
			string prog = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
			string args = string.Format("-upgrade {0} -heb \"{1}\"", prog, app != null ? app.Caption : prog);
			if (m_Restart.SavedLayoutFile != null)
				args += " -upglay " + Path.GetFileName(m_Restart.SavedLayoutFile);
			if (Args != null && Args.Length > 0)
				args += " " + ArgsToString(Args);
			var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(UpgradeFolder, UpgradeProgram), args);
			psi.WorkingDirectory = UpgradeFolder;
			psi.UseShellExecute = false;
			Logger.WriteInfo("AceUpgradeManager: starting {0} {1}", psi.FileName, args);
			if (FensaVio.Misc.RunProcess(psi) == null)
			{
				OnShowErrorMesg(string.Format("לא ניתן להפעיל את {0}", UpgradeProgram));
				IsOnUpgrade = false;
				return;
			}
			if (app != null)
				app.Exit();
		}

		public override void OnShowErrorMesg(string errMsg)
		{
			AceLogger.WriteError("AceUpgradeManager: {0}", errMsg);
			OnUiThread(() => MessageBox.Show(MziGui.Application.AceBar, errMsg, "עידכון גירסה", MessageBoxButtons.OK, MessageBoxIcon.Error));
		}

		/// <summary>
		/// Runs the action on the main window's thread; without a main window (no client) it does
		/// not run.
		/// </summary>
		private static void OnUiThread(Action action)
		{
			Form bar = MziGui.Application != null ? MziGui.Application.AceBar : null;
			if (bar == null || bar.IsDisposed)
				return;
			if (bar.InvokeRequired)
				bar.BeginInvoke(action);
			else
				action();
		}
	}
}
