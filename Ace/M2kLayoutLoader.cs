using System;
using System.IO;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Loads the M2k terminal's layout, kept as an Ace zone layout file (AceZoneLayout) in the
	/// user's Layouts folder (M2kLayout.ace), as a new zone: chosen by the user (menu
	/// "LoadM2kLayout") or the default file when it is there ("AutoLoadM2kLayout").
	/// </summary>
	public class M2kLayoutLoader
	{
		public static readonly M2kLayoutLoader Instance = new M2kLayoutLoader();
		public const string LayoutFileName = "M2kLayout.ace";

		private M2kLayoutLoader()
		{
		}

		/// <summary>zoneId -1: all the terminal's zones.</summary>
		public void LoadM2kLayout(MziZone zone, int zoneId, bool autoLoad)
		{
			var od = new OpenFileDialog();
			od.Filter = "ACE files (*.ace)|*.ace|All files (*.*)|*.*";
			od.InitialDirectory = Path.Combine(AceFile.Instance.UserAppData ?? AceFile.Instance.AceAppData, "Layouts");
			od.FileName = LayoutFileName;
			od.Title = "בחר קובץ תצורה של M2k";
			if (od.ShowDialog() != DialogResult.OK)
				return;
			Load(od.FileName, zoneId);
		}

		public void AutoLoadM2kLayout(MziZone zone, int zoneId, bool autoLoad)
		{
			string file = AceFile.Instance.GetFile(null, "Layouts", LayoutFileName);
			if (string.IsNullOrEmpty(file))
			{
				Logger.WriteInfo("M2kLayoutLoader: no {0}", LayoutFileName);
				return;
			}
			Load(file, zoneId);
		}

		private void Load(string file, int zoneId)
		{
			Logger.WriteInfo("M2kLayoutLoader: loading {0} (zone {1})", file, zoneId);
			MziGui.Application.LoadSingleZone(file);
		}
	}
}
