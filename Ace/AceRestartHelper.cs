using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Starts the client again (a restart, or after an upgrade): the layout is saved into
	/// UserFilesFolder first and the new client loads it (-lay), and the processes the client
	/// started (its local core) can be closed.
	/// </summary>
	public class AceRestartHelper
	{
		public const string LayoutFileName = "restartlay.ace";
		private const string CoreProcessName = "core";
		private const int CloseWaitTime = 10000;

		public string UserFilesFolder { get; set; }

		/// <summary>The layout SaveUserFiles wrote, or null.</summary>
		public string SavedLayoutFile { get; private set; }

		public void SaveUserFiles()
		{
			SavedLayoutFile = null;
			if (string.IsNullOrEmpty(UserFilesFolder) || MziGui.Application == null)
				return;
			string file = Path.Combine(UserFilesFolder, LayoutFileName);
			try
			{
				MziGui.Application.SaveLayout(true, file);
				if (File.Exists(file))
					SavedLayoutFile = file;
			}
			catch (Exception x)
			{
				AceLogger.WriteException(x, "AceRestartHelper: failed to save the layout to " + file);
			}
		}

		/// <summary>
		/// Ends the local core: asked to close, then killed when it has not ended in time. False
		/// when one is still running.
		/// </summary>
		public bool CloseAttachedProcess()
		{
			bool ok = true;
			foreach (Process p in Process.GetProcessesByName(CoreProcessName))
			{
				try
				{
					Logger.WriteInfo("AceRestartHelper: closing {0} ({1})", p.ProcessName, p.Id);
					if (!p.CloseMainWindow() || !p.WaitForExit(CloseWaitTime))
					{
						p.Kill();
						p.WaitForExit(CloseWaitTime);
					}
					ok &= p.HasExited;
				}
				catch (Exception x)
				{
					AceLogger.WriteException(x, "AceRestartHelper: failed to close " + CoreProcessName);
					ok = false;
				}
			}
			return ok;
		}

		/// <summary>
		/// The client's arguments for the new client: the given ones without -lay, then cmd's, then
		/// -lay with the saved layout unless ignoreLay.
		/// </summary>
		private List<string> GetRerunArgs(IEnumerable<string> args, string cmd, bool ignoreLay)
		{
			var list = new List<string>();
			string[] given = args.ToArray();
			for (int i = 0; i < given.Length; i++)
			{
				if (string.Compare(given[i], "-lay", true) == 0)
					i++;
				else
					list.Add(given[i]);
			}
			if (!string.IsNullOrEmpty(cmd))
				list.AddRange(cmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			if (!ignoreLay && !string.IsNullOrEmpty(SavedLayoutFile))
			{
				list.Add("-lay");
				list.Add(SavedLayoutFile);
			}
			return list;
		}

		/// <summary>
		/// Starts a new client and ends this one; false when the new one could not be started.
		/// </summary>
		public bool RerunAce(string cmd, bool ignoreLay)
		{
			string exe = Assembly.GetEntryAssembly().Location;
			List<string> args = GetRerunArgs(Environment.GetCommandLineArgs().Skip(1), cmd, ignoreLay);
			var psi = new ProcessStartInfo(exe, UpgradeManager.ArgsToString(args.ToArray()));
			psi.WorkingDirectory = AceFile.Instance.RunDir;
			psi.UseShellExecute = false;
			Logger.WriteInfo("AceRestartHelper: starting {0} {1}", exe, psi.Arguments);
			try
			{
				if (FensaVio.Misc.RunProcess(psi) == null)
				{
					AceLogger.WriteError("AceRestartHelper: failed to start {0}", exe);
					return false;
				}
			}
			catch (Exception x)
			{
				AceLogger.WriteException(x, "AceRestartHelper: failed to start " + exe);
				return false;
			}
			MziGui.Application.Exit();
			return true;
		}
	}
}
