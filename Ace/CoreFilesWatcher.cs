using System;
using System.Collections.Generic;
using System.IO;
using Lanralin;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Watches the client's download folder (ClientDown), where the core's files (daily files,
	/// service packs, upgrades) are copied, and hands each new or changed file to the registered
	/// users. The files that come before SetReady (the end of the client's start) are held and
	/// handed on then.
	/// </summary>
	public class CoreFilesWatcher
	{
		public static readonly CoreFilesWatcher Instance = new CoreFilesWatcher();

		private readonly List<ICoreFileNotifyUser> m_Users = new List<ICoreFileNotifyUser>();
		private AceFileSystemWatcher m_Watcher;
		private bool m_Ready;
		private readonly List<FileInfo> m_Held = new List<FileInfo>();

		private CoreFilesWatcher()
		{
		}

		public void Initialize(string folder, string filter)
		{
			try
			{
				m_Watcher = new AceFileSystemWatcher();
				m_Watcher.Path = folder;
				m_Watcher.Filter = filter;
				m_Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
				m_Watcher.ReallyChanged += HandleFileChanged;
				m_Watcher.EnableRaisingEvents = true;
			}
			catch (Exception x)
			{
				AceLogger.WriteException(x, "CoreFilesWatcher: cannot watch " + folder);
			}
		}

		public void RegisterNotifyUser(ICoreFileNotifyUser user)
		{
			lock (m_Users)
			{
				if (!m_Users.Contains(user))
					m_Users.Add(user);
			}
		}

		/// <summary>
		/// Hands on the files held so far; from now on files are handed on as they come.
		/// </summary>
		public void SetReady()
		{
			FileInfo[] held;
			lock (m_Held)
			{
				m_Ready = true;
				held = m_Held.ToArray();
				m_Held.Clear();
			}
			foreach (FileInfo fi in held)
				Notify(fi);
		}

		private void HandleFileChanged(object sender, FileSystemEventArgs e)
		{
			var fi = new FileInfo(e.FullPath);
			lock (m_Held)
			{
				if (!m_Ready)
				{
					m_Held.Add(fi);
					return;
				}
			}
			Notify(fi);
		}

		private void Notify(FileInfo fi)
		{
			ICoreFileNotifyUser[] users;
			lock (m_Users)
				users = m_Users.ToArray();
			foreach (ICoreFileNotifyUser user in users)
			{
				try
				{
					user.OnNotifyCoreFile(fi);
				}
				catch (Exception x)
				{
					AceLogger.WriteException(x, "CoreFilesWatcher: failed to hand on " + fi.Name);
				}
			}
		}
	}
}
