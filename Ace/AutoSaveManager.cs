using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Saves the data of the client's controls that can (IAutoSaveControl: grids) to files, as the
	/// auto-save options say: on the days of SaveDay, once a day at StartTime (no EndTime) or
	/// between StartTime and EndTime every Interval (30 minutes when none is set); as CSV or XLSX
	/// (DefaultFileType) into AutoSaveFolder (under the user's folder when not rooted), a file a
	/// control named by its caption, with the time added when TimeFileName. The client's timer
	/// calls DoAutoSave every second while it is connected.
	/// </summary>
	public class AutoSaveManager : IAutoSaveOptionsUser
	{
		public static readonly AutoSaveManager Instance = new AutoSaveManager();
		private static readonly TimeSpan DefaultInterval = new TimeSpan(0, 30, 0);

		private AutoSaveOptions m_Options;
		private DateTime m_LastSave = DateTime.MinValue;

		private AutoSaveManager()
		{
		}

		public void Initialize(AutoSaveOptions options)
		{
			m_Options = options;
			m_Options.AutoSaveUser = this;
			m_LastSave = DateTime.MinValue;
		}

		/// <summary>The options changed: the times count from now, and the options are saved.</summary>
		public void OnOptionChanged()
		{
			m_LastSave = DateTime.MinValue;
			var app = MziGui.Application as AceApplication;
			if (app != null)
				app.SaveOptions();
		}

		/// <summary>The folder the files are saved in; null for none.</summary>
		public string GetSaveFolderFullPath(string folder)
		{
			if (string.IsNullOrWhiteSpace(folder))
				return null;
			if (Path.IsPathRooted(folder))
				return folder;
			return Path.Combine(AceFile.Instance.UserAppData ?? AceFile.Instance.RunDir, folder);
		}

		public void OpenAutoSaveOptionsDialog()
		{
			using (var dlg = new AutoSaveOptConf())
			{
				dlg.Options = m_Options;
				dlg.ShowDialog(MziGui.Application.AceBar);
			}
		}

		public void DoAutoSave()
		{
			DoAutoSave(DateTime.Now);
		}

		/// <summary>Saves when it is time to at the given time; true when it saved.</summary>
		public bool DoAutoSave(DateTime now)
		{
			if (m_Options == null || !IsTimeToSave(now))
				return false;
			m_LastSave = now;
			SaveControls(now);
			return true;
		}

		private bool IsTimeToSave(DateTime now)
		{
			var day = (AutoSaveDay)(1 << ((int)now.DayOfWeek + 1));
			if ((m_Options.SaveDay & day) == 0 || !m_Options.StartTime.HasValue)
				return false;
			TimeSpan start = m_Options.StartTime.Value.TimeOfDay;
			TimeSpan time = now.TimeOfDay;
			if (!m_Options.EndTime.HasValue)
				return time >= start && (m_LastSave.Date < now.Date || m_LastSave.TimeOfDay < start);
			TimeSpan end = m_Options.EndTime.Value.TimeOfDay;
			bool inRange = start <= end ? time >= start && time <= end : time >= start || time <= end;
			return inRange && now - m_LastSave >= (m_Options.Interval ?? DefaultInterval);
		}

		private void SaveControls(DateTime now)
		{
			string folder = GetSaveFolderFullPath(m_Options.AutoSaveFolder);
			if (folder == null || !Directory.Exists(folder))
			{
				AceLogger.WriteError("AutoSaveManager: no folder to save in ({0})", m_Options.AutoSaveFolder);
				return;
			}
			bool xlsx = m_Options.DefaultFileType == "Xlsx";
			foreach (IMziControl control in AceControlsManager.Instance.LoadedControls.Cast<IMziControl>().ToArray())
			{
				var saver = control as IAutoSaveControl;
				if (saver == null)
					continue;
				string name = Regex.Replace(control.Caption ?? control.Id ?? "control", "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]", "_");
				if (m_Options.TimeFileName)
					name += now.ToString("_yyyyMMdd_HHmmss");
				string file = Path.Combine(folder, name + (xlsx ? ".xlsx" : ".csv"));
				try
				{
					saver.OnBeforeAutoSave();
					bool ok = xlsx ? saver.SaveToXLSXFile(file) : saver.SaveToCSVFile(file);
					Logger.WriteInfo("AutoSaveManager: {0} {1}", file, ok ? "saved" : "not saved");
				}
				catch (Exception x)
				{
					AceLogger.WriteException(x, "AutoSaveManager: failed to save " + file);
				}
			}
		}
	}
}
