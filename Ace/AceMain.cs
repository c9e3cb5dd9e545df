using System;
using System.IO;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The client's start: the user's data folder and log, the options (LoadOptions), the
	/// application (which logs in to the core), its windows (InitGui), and the message loop until
	/// the application exits.
	/// </summary>
	public static class AceMain
	{
		/// <summary>The user's data folder under the user's ApplicationData.</summary>
		public const string UserAppFolder = "AceClientZ";
		/// <summary>The user's data folder of the client's former version (AfterFirstRunForm).</summary>
		public const string LegacyUserAppFolder = "AceClient";
		/// <summary>The browser host programs the browser farm (aiefarm) runs.</summary>
		public const string AChromeHostName = "AChromeHost.exe";
		public const string AChromeNewHostName = "AChromeNewHost.exe";

		[STAThread]
		public static void Main(string[] args)
		{
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
			Args.ProcessOptions(args, "-l :s; -lay :s; -debugimg");
			UpgradeManager.Args = args;

			string userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UserAppFolder);
			Directory.CreateDirectory(userDir);
			AceFile.Instance.Init(userDir);
			Logger.Init(Logger.RenameType.EveryDay, Path.Combine(userDir, "Logs"), "ace", false);

			var options = new AceApplicationOptions();
			options.LoadOptions();
			Logger.FileVerbosity = options.LoggerOptions.FileVerbosity;

			var app = new AceApplication(options);
			try
			{
				app.InitGui();
				System.Windows.Forms.Application.Run();
			}
			catch (AceException x)
			{
				// a start InitGui refuses (-lay with a missing file) is told, and the client ends
				AceLogger.WriteException(x, "Client start failed");
				AceMessageBox.Show("שגיאה", "{0}", x.Message);
			}
			app.FinalCleanup();
			Logger.CloseLogFile();
			// the core client's and the services' threads end with the program
			Environment.Exit(0);
		}
	}
}
