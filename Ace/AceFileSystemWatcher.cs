using System;
using System.Collections.Generic;
using System.IO;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// A FileSystemWatcher that tells of a file's change once: a write raises several Changed
	/// events, so ReallyChanged is raised only when the file's size or write time differs from what
	/// the last event of that file saw.
	/// </summary>
	public class AceFileSystemWatcher : FileSystemWatcher
	{
		private readonly Dictionary<string, KeyValuePair<long, DateTime>> m_Seen = new Dictionary<string, KeyValuePair<long, DateTime>>(StringComparer.OrdinalIgnoreCase);

		public event FileSystemEventHandler ReallyChanged;

		public AceFileSystemWatcher()
		{
			Changed += HandleChanged;
			Created += HandleChanged;
		}

		private void HandleChanged(object sender, FileSystemEventArgs e)
		{
			var fi = new FileInfo(e.FullPath);
			if (!fi.Exists)
				return;
			var state = new KeyValuePair<long, DateTime>(fi.Length, fi.LastWriteTime);
			lock (m_Seen)
			{
				KeyValuePair<long, DateTime> last;
				if (m_Seen.TryGetValue(e.FullPath, out last) && last.Equals(state))
					return;
				m_Seen[e.FullPath] = state;
			}
			ReallyChanged?.Invoke(this, e);
		}
	}
}
