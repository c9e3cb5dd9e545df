using System;
using System.IO;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Keeps the client's menus up to date: when the menus file (LanralinMenuManager's, in the
	/// program's ApplicationData/Menu) is replaced or changed, the menus are loaded again.
	/// </summary>
	public class AceMenuHelper
	{
		private AceFileSystemWatcher m_Watcher;

		public void Start()
		{
			string dir = Path.Combine(AceFile.Instance.AceAppData, "Menu");
			if (m_Watcher != null || !Directory.Exists(dir))
				return;
			m_Watcher = new AceFileSystemWatcher();
			m_Watcher.Path = dir;
			m_Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
			m_Watcher.ReallyChanged += HandleMenuFileChanged;
			m_Watcher.EnableRaisingEvents = true;
		}

		private void HandleMenuFileChanged(object sender, FileSystemEventArgs e)
		{
			if (string.Compare(e.Name, LanralinMenuManager.Instance.MenuFileName, true) != 0)
				return;
			Form bar = MziGui.Application != null ? MziGui.Application.AceBar : null;
			if (bar == null || bar.IsDisposed)
				return;
			Logger.WriteInfo("AceMenuHelper: {0} changed, loading the menus", e.Name);
			bar.BeginInvoke(new Action(() => LanralinMenuManager.Instance.LoadMenus()));
		}
	}
}
