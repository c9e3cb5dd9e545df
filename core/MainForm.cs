/*
 * Runs the main window of a server process: it shows buffered log lines in a list box, keeps a
 * tray icon whose picture, tooltip and balloon follow the system status, and passes menu commands
 * to Program.AceServer, NorvaNoServer.Instance and a set of popup forms. Any thread can hand a
 * message to LogWrite, which enqueues it under a lock. On the UI thread, logTimer drains the queue
 * with GetLogs, keeps a bounded history in m_LogLines and filters by Program.ScreenVerbosity
 * before display. toastTimer polls once a second to refresh the icon and caption and to show any
 * text gathered by Toast or reported by the server. Closing the window only minimizes it to the
 * tray, unless the user confirms exit through QuitWithPrompt, which sets m_CanExit first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Lanralin.Core;
using System.Configuration;
using System.Collections;
using System.Xml.Serialization;
using System.Reflection.Emit;

namespace Lanralin.Core
{
    /// <summary>
    /// ממשק משתמש ראשי לשרת המרכזי
    /// </summary>
	public partial class MainForm : Form, ILogControl 
	{
		/// <summary>
		/// Created and started in the constructor and left running while the form lives; Dispose
		/// stops it.
		/// </summary>
		private System.Windows.Forms.Timer toastTimer;
		/// <summary>
		/// The constructor sets up this timer but doesn't start it. Restoring the window from the
		/// tray starts it and minimizing stops it, so while hidden, messages wait in m_MsgQueue,
		/// bounded by the shrink rule.
		/// </summary>
		System.Windows.Forms.Timer logTimer = new System.Windows.Forms.Timer();
		private string m_Caption = "NorvaNo Server";
		private string m_StatusCaption = "";
		private string m_ShortCaption = string.Empty;
		private string m_ToastMessage = string.Empty;
		/// <summary>
		/// When an enqueue makes the queue longer than this, LogWrite drops m_ShrinkDelete of the
		/// oldest entries. Example with the defaults: the 1001st message makes the count 1001,
		/// which is over 1000, so 100 are removed and 901 remain.
		/// </summary>
		private int m_ShrinkThreshold = 1000;
		private int m_ShrinkDelete = 100;
		private Queue<string> m_MsgQueue = new Queue<string>();
		/// <summary>
		/// Read by the FormClosing handler; while false, any close request is turned into a
		/// minimize.
		/// </summary>
		private bool m_CanExit = false;
        /// <summary>
        /// Set only while the exit confirmation box is open, so a second exit click during that
        /// time is ignored.
        /// </summary>
        private bool m_InExitPrompt = false;
        /// <summary>
        /// Length of the unfiltered history in m_LogLines that ResetLogTextBox rebuilds the screen
        /// from when the verbosity changes.
        /// </summary>
        int MaxLogLines = 1000;
        /// <summary>
        /// Cap on list box rows. It is also passed as the balloon timeout in toastTimer_Tick, where
        /// it counts as 3000 ms.
        /// </summary>
        private const int MaxScreenLines = 3000;
        List<string> m_LogLines = new List<string>();
        /// <summary>
        /// Holds at most one monitor window; its FormClosed handler sets this back to null so the
        /// next click builds a new one.
        /// </summary>
        private UserMonitorPopup m_UserMonitorPopup;
        private System.Windows.Forms.Timer cache2logTimer;
		/// <summary>
		///בונה לחלון ראשי
		/// </summary>
		public MainForm()
		{
            // Must run first, because the following lines touch controls that it creates.
            InitializeComponent();
            this.Text = m_Caption;
			TopMost = true;
            // With no selection the list works as a read-only log view.
            m_ListBox.SelectionMode = SelectionMode.None;
            m_ListBox.HorizontalScrollbar = true;
            notifyIcon1.Text = this.Text;
			
			// Once a second the timer refreshes the memory label and moves queued messages to the
			// screen.
			logTimer.Interval = 1000;
            logTimer.Tick += logTimer_Tick;

			// toast timer
			toastTimer = new System.Windows.Forms.Timer();
			toastTimer.Interval = 1000;
			toastTimer.Tick += toastTimer_Tick;
			// Starts right away, so icon and caption updates run even while the window is hidden
			// in the tray.
			toastTimer.Start();
            InitCache2LogTimer();
            // Wired here rather than in the designer. The user submenu is rebuilt on each open,
            // and this one handler serves every item it gets.
            usersToolStripMenuItem.DropDownItemClicked += usersToolStripMenuItem_DropDownItemClicked;
        }

        private void InitCache2LogTimer()
        {
            // Guards against a second call, which would add a second timer writing the same line
            // twice.
            if (cache2logTimer != null)
            {
                return;
            }
            cache2logTimer = new System.Windows.Forms.Timer();
            // One minute, so 60000 ms.
            cache2logTimer.Interval = (int) new TimeSpan(0, 1, 0).TotalMilliseconds;
            cache2logTimer.Tick += Cache2logTimer_Tick;
            cache2logTimer.Start();
        }

        private void Cache2logTimer_Tick(object sender, EventArgs e)
        {
            Lanralin.Logger.WriteInfo("Cache Info:  {0}", NorvaNoServer.Instance.CachedMemoryString(""));
        }

        private void usersToolStripMenuItem_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // The "* Main User *" entry carries a null Tag, so it falls into the anonymous-token
            // branch of DisplayUserInfo.
            DisplayUserInfo(e.ClickedItem.Tag as Tuple<string, string, string>);
        }

        private void DisplayUserInfo(Tuple<string, string, string> tuser)
        {
            LorroRix.Token session;
            // A null tuple selects the main user, whose token comes from IamAnonymous rather than
            // from a lookup by name.
            if (tuser == null)
            {
                session = Program.AceServer.SecurityManager.IamAnonymous;
            }
            else
            {
                session = Program.AceServer.SecurityManager.FindToken(tuser.Item1, tuser.Item2);
            }
            if (session == null)
            {
                MessageBox.Show("No Session Found for " + tuser.Item1, "NorvaNoServer", MessageBoxButtons.OK);
                return;
            }
            var permissionsEnabled = true;
            if (tuser != null)
            {
                // Entries whose second item is "R" open the popup with permissions disabled; every
                // other entry, and the main user, gets them enabled.
                if (tuser.Item2 == "R")
                {
                    permissionsEnabled = false;
                }
            }
            var frm = new UserInfoPopup(session, permissionsEnabled);
            frm.Show(this);
        }

        private void testToastTimer_Tick(object sender, EventArgs e)
		{
			Toast($"Test toast {DateTime.Now.ToLongTimeString()}");
		}
		public void SetIcon()
		{
			// Reads the system status each tick; when there is no status object, the icon falls
			// back to the "unknown" case.
			var status = LanralinSystemStatus.GetSystemStatus();
			var stat = "unknown";
            string display = "";
			if (status != null)
			{
				stat = status.Status?.FastToLower();
                display = status.Display;
			}

			m_StatusCaption = display;
			// The status text is lowercased, so "OK" and "ok" match alike. A null Status also
			// lands in default and shows the yellow icon.
			switch (stat)
			{
				case "ok":
				case "maintain":
					notifyIcon1.Icon = Properties.Resources.Core;
					break;
				case "error":
					notifyIcon1.Icon = Properties.Resources.redcore;
					break;
				default:
					notifyIcon1.Icon = Properties.Resources.yellowcore;
					break;
			}

			// The window icon always mirrors the tray icon, so both change together.
			this.Icon = notifyIcon1.Icon;

		}

		/// <summary>
		/// כותרת החלון והאייקון במגש המערכת
		/// </summary>
		public string Caption
		{
			get { return m_Caption; }
			// Also updates the tray tooltip, and appends the last status display text that SetIcon
			// stored.
			set
			{
				m_Caption = value;
				this.Text = m_Caption;
				// m_ShortCaption is the part before "ver.", used as the balloon title. For
				// example, "NorvaNo Server ver. x" becomes "NorvaNo Server ". A caption that
				// starts with "ver." or has no "ver." in it is kept whole.
				var pos = m_Caption.IndexOf("ver.");
				if (pos > 0)
				{
					m_ShortCaption = m_Caption.Substring(0, pos);
				}
				else
				{
					m_ShortCaption = m_Caption;
				}

				// Example: caption "Server" with status display "Degraded" gives the title "Server
				// (Degraded)". While the status text is empty, the title is the caption alone.
				if (!string.IsNullOrEmpty(m_StatusCaption))
				{
					this.Text += " (" + m_StatusCaption + ")";
				}

				notifyIcon1.Text = this.Text;
			}
		}


		/// <summary>
		/// Runs once a second. It refreshes icon and caption first, then shows at most one balloon,
		/// built from pending Toast text or else from the server's tray message.
		/// </summary>
		void toastTimer_Tick(object sender, EventArgs e)
		{

            var status = LanralinSystemStatus.GetSystemStatus();
			SetIcon();
			SetCaption();

			// Text from Toast takes priority; the server's tray message is asked for only when
			// nothing is pending.
			if (String.IsNullOrEmpty(m_ToastMessage))
			{
				string message = string.Empty;
				if (Program.AceServer != null)
				{
					message = Program.AceServer.GetTrayMessage();
				}
				if (String.IsNullOrEmpty(message))
					return;
				m_ToastMessage = message;
			}


			// The balloon title is the short caption worked out in the Caption setter.
			notifyIcon1.ShowBalloonTip(MaxScreenLines, m_ShortCaption, m_ToastMessage, ToolTipIcon.Info);
			// Cleared after showing, so each pending text appears once and Toast's duplicate check
			// starts fresh.
			m_ToastMessage = string.Empty;
		}

		/// <summary>
		/// הגבלת אורך של תור ההודעות
		/// </summary>
		public int ShrinkThreshold
		{
			set { m_ShrinkThreshold = value; }
		}

		/// <summary>
		/// הגבלת אורך של תור ההודעות
		/// </summary>
		public int ShrinkDelete
		{
			set { m_ShrinkDelete = value; }
		}

		/// <summary>
		/// (פונקציה חשובה) סינכרוניזציה מול התור, מוסיפה הודעה.
		/// </summary>
		/// <param name="mesg">הודעה</param>
		public void LogWrite(string mesg)
		{
			// Locks the same queue object as GetLogs, so writers on other threads and the UI timer
			// never touch the queue at once.
			lock (m_MsgQueue)
			{
				m_MsgQueue.Enqueue(mesg);
				// clean up queue
				if (m_MsgQueue.Count > m_ShrinkThreshold)
				{
					// Drops the oldest entries first, keeping the newest messages.
					for (var i = 0; i < m_ShrinkDelete; i++)
					{
						m_MsgQueue.Dequeue();
					}
				}
			}
		}
		/// <summary>
		/// (פונקציה חשובה)
		/// סינכרוניזציה מול התור, מקבל את כל ההודעות
		/// </summary>
		/// <returns>מערך הודעות</returns>
		public string[] GetLogs()
		{
			// Drains the whole queue under the lock and returns the messages oldest first; an
			// empty queue gives an empty array. Each message is handed out once.
			lock (m_MsgQueue)
			{
				var n = m_MsgQueue.Count;
				var arr = new string[n];
				for (var i = 0; i < n; i++)
				{
					arr[i] = m_MsgQueue.Dequeue();
				}
				return arr;
			}
		}

        /// <summary>
        /// Filter list of logs according to verbosity level and cut them to maxLines... 
        /// </summary>
        /// <param name="logs"></param>
        /// <param name="maxLevel"></param>
        /// <param name="maxLines"></param>
        /// <returns></returns>
        private string[] GetScreenLogs(IEnumerable<string> logs, SourceLevels maxLevel, int maxLines = MaxScreenLines)
        {
            // Keeps lines whose level is at or below maxLevel, then cuts the result to maxLines by
            // keeping the first ones.
            List<string> screenLogs = new List<string>();
            foreach (var s1 in logs)
            {
                // When the pattern test fails, the line counts as Information.
                var lvl = SourceLevels.Information;
                if (s1 == (rx)@"\s\[([VIEWC])\]\s")
                {
                    switch (rx.D1)
                    {
                        case "V":
                            lvl = SourceLevels.Verbose;
                            break;
                        case "I":
                            lvl = SourceLevels.Information;
                            break;
                        case "W":
                            lvl = SourceLevels.Warning;
                            break;
                        case "E":
                            lvl = SourceLevels.Error;
                            break;
                        case "C":
                            lvl = SourceLevels.Critical;
                            break;
                        default:
                            lvl = SourceLevels.Information;
                            break;
                    }
                }
                // SourceLevels values grow with detail (Error 3, Warning 7, Information 15,
                // Verbose 31). With maxLevel Warning, a "[W]" line (7) and an "[E]" line (3) pass,
                // but an "[I]" line (15) and an untagged line are hidden.
                if (lvl <= maxLevel)
                {
                    screenLogs.Add(s1);
                }
            }
            // Removes from the end, so when there are too many lines the newest ones past maxLines
            // are dropped.
            if (screenLogs.Count > maxLines)
            {
                screenLogs.RemoveRange(maxLines, screenLogs.Count - maxLines);
            }
            return screenLogs.ToArray();
        }

		private void logTimer_Tick(object sender, EventArgs e)
		{
			// Shows the process's private memory in KB, with group separators, next to the count
			// from Cluster; for example, 52428800 bytes shows as 51,200.
			var currentProcess = Process.GetCurrentProcess();
			var mem = currentProcess.PrivateMemorySize64;
			memToolStrip.Text = $"{mem/1024:0,0} - {Cluster.GetExpandedClusterscount()}";

            // Get all new logs and put them in LogLines
            string[] logs = GetLogs();
            int lineCount = logs.Length;
            if (lineCount == 0)
			{
				return;
			}
            // All drained lines go into the history before filtering, so lowering the verbosity
            // later can still show lines that were hidden when they arrived.
            m_LogLines.AddRange(logs);
            // Trims the oldest lines so the history holds the newest 1000.
            if (m_LogLines.Count > MaxLogLines)
            {
                m_LogLines.RemoveRange(0, m_LogLines.Count - MaxLogLines);
            }

            // Filter recent logs according to Verbosity level
            string[] screenLogs = GetScreenLogs(logs, Program.ScreenVerbosity, MaxScreenLines);
            // If adding the batch would pass 3000 rows, the list is cleared first. Example: 2990
            // rows plus 20 new lines gives 3010, so the list is cleared and only the 20 new lines
            // remain.
            lineCount = screenLogs.Length;
            if (m_ListBox.Items.Count + lineCount > MaxScreenLines)
            {
                m_ListBox.Items.Clear();
            }

            AddLinesToScreen(screenLogs);
        }

        private void AddLinesToScreen(string[] screenLogs)
        {
            // After appending, the view scrolls to the bottom.
            m_ListBox.Items.AddRange(screenLogs);
            int lastLine = m_ListBox.Items.Count;
            // Number of whole rows that fit, minus one. For example, a height of 515 with an item
            // height of 15 gives 34 - 1 = 33.
            int screenLines = m_ListBox.Height / m_ListBox.ItemHeight - 1;
            // Auto-scroll is skipped while any mouse button is held, so a user dragging the
            // scrollbar is not pulled back. With 100 rows and 33 visible, TopIndex becomes 67.
            if (MouseButtons == MouseButtons.None && m_ListBox.TopIndex + screenLines <= lastLine)
            {
                m_ListBox.TopIndex = lastLine - screenLines;
            }
        }

        private void ResetLogTextBox()
        {
            // Rebuilds the screen from the stored history at the current verbosity, so only the
            // last MaxLogLines lines can come back.
            m_ListBox.Items.Clear();
            string[] screenLogs = GetScreenLogs(m_LogLines, Program.ScreenVerbosity, MaxScreenLines);
            AddLinesToScreen(screenLogs);
        }

        private void MainForm_Load(object sender, EventArgs e)
		{

        }

        private void m_MainForm_Resize(object sender, EventArgs e)
		{
			// see if we're being minimized - if so, hide ourself
			if (WindowState == FormWindowState.Minimized)
			{
				// A minimized window leaves the taskbar and stops refreshing the log; messages
				// keep queuing until the window is restored.
				Hide();
				logTimer.Stop();
			}
		}

		private void notifyIcon1_DoubleClick(object sender, EventArgs e)
		{
			// Restores from the tray and restarts the log refresh that the minimize stopped.
			Show();
			WindowState = FormWindowState.Normal;
			logTimer.Start();
		}

		private void restoreToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Show();
			WindowState = FormWindowState.Normal;
			logTimer.Start();
		}


	    private void openContainingFolderToolStripMenuItem_Click(object sender, EventArgs e)
	    {
            // Opens the run directory through the shell.
            Process.Start(AceFile.Instance.RunDir);
	    }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
            QuitWithPrompt();
        }

        private void m_MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Only an exit confirmed through QuitWithPrompt lets the close go through; any other
			// close is cancelled and the Resize handler then hides the window.
			if (m_CanExit) return;
			// don't allow user to close us
			e.Cancel = true;
			// just minimize ourselves
			WindowState = FormWindowState.Minimized;
		}

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Hides the tray icon before the process quits, so no dead icon stays in the tray.
			notifyIcon1.Visible = false;
			logTimer.Stop();
			Application.Exit();
		}

		// add a prompt if the user wishes to exit
		private bool ExitPrompt()
		{ // we need to remember we're in the exit prompt stage, so
            // we don't get the prompt again every time we close because
            // closing sends the FormClosing event
            m_InExitPrompt = true;
            // The default button is No, so pressing Enter keeps the server running.
            var dlgRes = MessageBox.Show(this, @"Do you really wish to terminate NorvaNo Server?",
				Text,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button2);
            m_InExitPrompt = false;
            return dlgRes == DialogResult.Yes;
		}

		private void testToastToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Toast("Hello my dear friends!?\nSome long text we have here so we will break it on pieces");
		}

		public void Toast(string s)
		{
			// Do not duplicate messages
			if (m_ToastMessage.Equals(s)) return;

			// Joins pending messages with newlines. Only an exact repeat of the whole pending text
			// is skipped: pending "A" plus Toast("A") stays "A", but after Toast("B"), Toast("A")
			// gives "A\nB\nA".
			if (!m_ToastMessage.Equals(String.Empty))
			{
				m_ToastMessage += "\n";
			}
			m_ToastMessage += s;

		}


		private void QuitWithPrompt()	{
			// don't wish to exit while already in the exit prompt
			// this can happen if the user clicks exit while in 
			// exit prompt
			if (m_InExitPrompt) return;

			// Must be set before any close happens, so the FormClosing handler lets the close
			// through instead of minimizing.
			m_CanExit = ExitPrompt();
			if (!m_CanExit) return;
            Lanralin.Logger.WriteInfo("NorvaNoServer closing - initiated by a user");
            QuitApp();

        }
		public void CloseForm()
		{
            // May be called from any thread. The body runs on the UI thread, and it closes only if
            // the window handle still exists.
            MethodInvoker del = () =>
				{
					notifyIcon1.Visible = false;
                                        // we need this check since we might have closed the form by hand
                                        // thru the system tray icon
                                        if (IsHandleCreated)
                                            Close();
				};
			// Invoke blocks the calling thread until the UI thread has run the delegate.
			if (InvokeRequired)
			{
				Invoke(del);
			}
			else
			{
				del();
			}
		}
		public void QuitApp()
		{
            // Shutdown is handed to Program.Exit.
            Program.Exit();
		}

		private void ExitButton_Click(object sender, EventArgs e)
		{
			QuitWithPrompt();
		}

		private void m_CoreInfoButton_Click(object sender, EventArgs e)
		{
		}

		private void toolStripButton1_Click(object sender, EventArgs e)
		{
			// Opens the counters window modally, owned by this form.
			CountersPopup popup = new CountersPopup();
			popup.ShowDialog(this);
		}

		void SetCaption()
		{
			// Unlike the Caption setter, the tray tooltip changes here only while a status text
			// exists, and it gets a leading space.
			this.Text = m_Caption;
			if (!string.IsNullOrEmpty(m_StatusCaption))
			{
                this.Text += " (" + m_StatusCaption + ")";
				notifyIcon1.Text = " " + m_Caption + " (" + m_StatusCaption + ")";
			}
		}

		void toolStripDropDownButtonDebug_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			// A single dispatcher for the Debug menu and its submenus, keyed by the clicked item's
			// Text. Renaming a menu item breaks its case, and unmatched texts are logged as
			// errors.
			Logger.WriteInfo("Clicked Debug command: {0}", e.ClickedItem.Text);
			switch (e.ClickedItem.Text)
			{
				case "Read From IN":

					string fileName = Path.Combine(AceFile.Instance.RunDir, "k300.dat");
					// Zero is passed as the read speed.
					int speed = 0;
					var openDialog = new OpenFileDialog
					{
						Filter = @"K300 files (k300*.dat)|k300*.dat|CBUF files (in*.dat)|in*.dat|All files (*.*)|*.*",
						InitialDirectory = Path.GetDirectoryName(fileName),
						FileName = Path.GetFileName(fileName),
						Title = @"בחר קובץ לקריאת השדרים",
						FilterIndex = 0
					};

					if (openDialog.ShowDialog() != DialogResult.OK)
					{
						return;
					}

					fileName = openDialog.FileName;
					if (string.IsNullOrEmpty(fileName))
					{
						return;
					}

					// The read runs off the UI thread, and the result box is shown from that
					// worker thread.
					Task.Factory.StartNew(() =>
					{
						bool ok = Program.AceServer.ReadFromK300File(fileName, speed);
						if (!ok)
						{
							MessageBox.Show("failed to read from " + fileName);
                            return;
						}
                        MessageBox.Show("Finished reading from " + fileName);
					});
					break;
				case "Resume":
					break;
				case "Yahoo Config":
					ConfigYahooParams();
					break;
				case "Reload XData":
					Program.AceServer.ReloadXData();
					break;
				case "Clear UDF Cache":
					ClearUDFCache();
					break;
				case "Clear Calc Cache":
					ClearCalcCache();
					break;
				case "Clear Params Cache":
					ClearParamsCache();
					break;
				case "Clear Mem":
					ClearMem();
					break;
                case "Clear Hist Cache":
                    Program.AceServer.ClearHistCache();
					break;
				case "Fields Stats":
					// Toggles the saved setting and passes the new value to the server; the menu
					// check mark is synced from it when the Debug menu opens.
					Properties.Settings.Default.FieldsStats = !Properties.Settings.Default.FieldsStats;
					Program.AceServer.SetFieldsStatsDebugMode(Properties.Settings.Default.FieldsStats);
					break;
				case "Daily":
                    Program.AceServer.NotifyListeners(null, CoreResult.coredailyFileNotify.ToString());
					break;
                case "Start Recording":
                    Program.AceServer.StartGetDataRecording();
                    break;
                case "Stop Recording":
                    Program.AceServer.StopGetDataRecording();
                    break;
                case "Playback":
                    Program.AceServer.LoadGetDataRecording();
                    PlaybackGetData();
                    break;
                case "GetData Info...":
                    var getDatapopup = new GetDataDebugPopup();
                    getDatapopup.Show(this);
                    break;
                case "SetData":
                    var setDatapopup = new SetDataPopup();
                    setDatapopup.Show(this);
			        break;
				case "Rebuild Hierarchy":
					Program.AceServer.RebuildHierarchy();
					break;
				case "Permissions Changed":
					Program.AceServer.OnPermissionsChanged();
					break;
				case "Cluster Values...":
					var popup = new ClusterDebugPopup();
					popup.Show(this);
					break;
                case "HubClient Counter":
                    // HubMode is treated as flags; without the Client flag this command does
                    // nothing.
                    var ha = NorvaNoServer.Instance.HubMode & CoreHubMode.Client;
                    if (ha == 0)
                        break;
                    var popup2 = new HubClienCounterPopup();
                    popup2.Show(this);
					break;
                 case "Reset Hub Tables":
                    var hv = NorvaNoServer.Instance.HubMode & CoreHubMode.Client;
                    if (hv == 0)
                        break;
                    HubClientManager2.Instance.ForceResetTables();
                    break;
				case "Show Unknown Items":
					// The check mark is the source of truth: it is flipped first, then the option
					// list is made to match it.
					showUnknownItemsToolStripMenuItem.Checked = !showUnknownItemsToolStripMenuItem.Checked;
					var showUnknownItemsCluster = showUnknownItemsToolStripMenuItem.Checked;
					var sectionName = "Lanralin.Core.Properties.Settings";
					var settingGroup = "userSettings";
					var settingName = "unknownitemscluster";
					var serializeAs = SettingsSerializeAs.String;
					var options = NorvaNoServer.Instance.Options;
					if (showUnknownItemsCluster)
						options.Add(settingName);
					else
						options.Remove(settingName);
					// All server options are stored as one space-separated string.
					var settingValue = string.Join(" ", options);
					try
					{
						// Writes the joined options into the "Debug" setting of the settings
						// section, not into a setting named after the option.
						MainForm.SetoToconfig(sectionName, "Debug", serializeAs, settingValue, settingGroup);
					}
					catch (Exception ex)
					{
						AceLogger.WriteException(ex, "failed to write to config file");
					}
					// Cluster caches are cleared whether or not the config write worked, so the
					// change takes effect for the running process anyway.
					Cluster.ClearAllCache();
					break;
				case "UDF Queue...":
					var popup4 = new UdfDebugPopup();
					popup4.Show(this);
					break;
                case "Download DB":
                    // Runs the download on a worker thread; the menu item stays disabled while the
                    // server reports a download in progress.
                    Task.Factory.StartNew(() => { NorvaNoServer.Instance.LanralinAdapterDownloadDbs(true); });
                    break;
				default:
					// Also reached for items that have no case here, such as the wrapper menus
					// whose clicks are forwarded.
					AceLogger.WriteError("unknown debug command: {0}", e.ClickedItem.Text);
					break;
			}
		}

        public static void SetoToconfig(string sectionName, string settingName, SettingsSerializeAs serializeAs, string settingValue, string settingGroup = "userSettings")
        {
            // Edits the executable's own config file: it finds the section group, updates or adds
            // one setting element, then saves.
            Configuration cfa = ConfigurationManager.OpenExeConfiguration(Application.ExecutablePath);
            ConfigurationSectionGroup SecGrp1 = cfa.GetSectionGroup(settingGroup);
            ConfigurationSectionCollection sections1 = SecGrp1.Sections;
            SetConfigSettingElement(sections1, sectionName, settingName, serializeAs, settingValue);

            // Minimal saves only the changed entries.
            cfa.Save(ConfigurationSaveMode.Minimal);
        }

        private static bool SetConfigSettingElement(ConfigurationSectionCollection sections,
            string sectionName, 
            string settingName,
            SettingsSerializeAs serializeAs, 
            string settingValue)
        {
            // Returns true once the named ClientSettingsSection has been updated or given a new
            // setting. It returns false if no such section exists, or if the section has no
            // settings to borrow an XML document from.
            foreach (string key in sections.Keys)
            {
                var csSection = sections[key] as ClientSettingsSection; 
                if (csSection == null)
                {
                    continue;
                }
                var name = csSection.SectionInformation.Name;
                if (name != sectionName)
                {
                    continue;
                }

                SettingElement founSetting = null;
                XmlDocument xmlDoc = null;

                foreach (SettingElement setting in csSection.Settings)
                {
                    if (xmlDoc == null)
                    {
                        // A new value element has to come from the same XmlDocument as the
                        // existing ones, so the first setting's owner document is kept for that.
                        xmlDoc = setting.Value.ValueXml.OwnerDocument;
                    }
                    if (setting.Name != settingName)
                    {
                        continue;
                    }

                    founSetting = setting;
                    break;
                }

                if (founSetting == null)
                {
                    // With an empty section there is no document to create the element from, so
                    // nothing is added.
                    if (xmlDoc == null)
                    {
                        return false;
                    }

                    founSetting = new SettingElement(settingName, serializeAs);
                    founSetting.Value = new SettingValueElement();
                    founSetting.Value.ValueXml = xmlDoc.CreateElement("value");
                    founSetting.Value.ValueXml.InnerText = settingValue;
                    csSection.Settings.Add(founSetting);
                    return true;
                }

                // The element is removed and added again around the value change, so the
                // collection treats it as a new entry.
                csSection.Settings.Remove(founSetting);
                founSetting.Value.ValueXml.InnerText = settingValue;
                csSection.Settings.Add(founSetting);
                return true;
            }
            // Reached when no section in the group has the requested name.
            return false;
        }


        private static void PlaybackGetData()
        {
            // Starts ten background threads, each passed its 1-based number (1 to 10). They don't
            // keep the process alive at exit.
            const int numThread = 10;
            for (var n = 0; n < numThread; n++)
            {
                var thread = new Thread(Program.AceServer.PlaybackGetData);
                thread.Name = "Playback " + (n + 1);
                thread.IsBackground = true;
                thread.Start(n + 1);
                // A short pause between starts, so the threads don't all begin at the same moment.
                Thread.Sleep(10);
            }
        }

        private void ClearMem()
		{
			// Each cache-clearing command below ends with this call.
			Program.AceServer.ClearMem();
        }

        private void ClearUDFCache()
		{
			Program.AceServer.ClearUDFCache();
			ClearMem();
		}

		private void ClearCalcCache()
		{
			Program.AceServer.ClearCalcProviderCache();
			ClearMem();
		}

		private void ClearParamsCache()
		{
			Program.AceServer.ClearParamTreeCache();
			ClearMem();
		}
		
		private void ConfigYahooParams()
		{
		}

		private void toolStripDropDownButtonDebug_DropDownOpening(object sender, EventArgs e)
		{
			// Looks items up by their designer Name, so a renamed control leaves that state
			// untouched.
			var item = toolStripDropDownButtonDebug.DropDownItems["fieldsStatsToolStripMenuItem"] as ToolStripMenuItem;
			if (item != null)
			{
				item.Checked = Core.Properties.Settings.Default.FieldsStats;
			}
			item = getDataToolStripMenuItem.DropDownItems["startRecordingToolStripMenuItem"] as ToolStripMenuItem;
			if (item != null)
			{
                // The same menu item serves as both start and stop. Its text picks the case in the
                // dispatcher, so it must match the current recording state.
                if (Program.AceServer.GetDataRecordStatus == NorvaNoServer.RecordingStatus.Record)
                {
                    item.Text = "Stop Recording";
                }
                else
                {
                    item.Text = "Start Recording";
                }
            }
            item = getDataToolStripMenuItem.DropDownItems["toolStripMenuItem1"] as ToolStripMenuItem;
            if (item != null)
            {
                // Playback is offered only when the recording file exists.
                item.Enabled = File.Exists(Program.AceServer.GetDataRecordingFileName);
            }
            if (downloadDBToolStripMenuItem != null)
                downloadDBToolStripMenuItem.Enabled = !NorvaNoServer.Instance.IsOnUpdaterDownload;
            hubClientToolStripMenuItem.Enabled = (NorvaNoServer.Instance.HubMode & CoreHubMode.Client) != 0;
            hubServerToolStripMenuItem.Enabled = (NorvaNoServer.Instance.HubMode & CoreHubMode.Server) != 0;
            // Exact equality, unlike the flag tests above. A node with both Server and Client set
            // enables the HubServer menu but not "Set Position...".
            setCurrSeqToolStripMenuItem.Enabled = NorvaNoServer.Instance.HubMode == CoreHubMode.Server;
        }

		private void clearCacheToolStripMenuItem_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			// Forwards submenu clicks to the shared dispatcher, which picks by item text.
			toolStripDropDownButtonDebug_DropDownItemClicked(sender, e);
		}

		private void clustersToolStripMenuItem_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			toolStripDropDownButtonDebug_DropDownItemClicked(sender, e);
		}

		private void ClustersToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
		{
			showUnknownItemsToolStripMenuItem.Checked = NorvaNoServer.Instance.Options != null && NorvaNoServer.Instance.Options.Contains("unknownitemscluster");
		}

		private void infoToolStripMenuItem_Click(object sender, EventArgs e)
		{
			CoreInfoPopup popup = new CoreInfoPopup();
			popup.ShowDialog(this);
		}

		private void toolStripDropDownButton1_DropDownOpened(object sender, EventArgs e)
		{
			// Rebuilds the user submenu each time the Info menu opens, so it shows the users at
			// that moment.
			var users = Program.AceServer.SecurityManager.GetUsers();
			usersToolStripMenuItem.DropDownItems.Clear();
			// Always present, even with no users. Its null Tag selects the main user's token.
			var it = new ToolStripMenuItem("* Main User *");
			it.Tag = null;
			usersToolStripMenuItem.DropDownItems.Add(it);
			if (users.Count == 0)
			{
				return;
			}
			usersToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
			foreach (var user in users)
			{
				it = new ToolStripMenuItem();
				// Example label: "alice [R] (x)". The whole tuple goes into Tag for
				// DisplayUserInfo.
				it.Text = $"{user.Item1} [{user.Item2}] ({user.Item3})";
				it.Tag = user;
				usersToolStripMenuItem.DropDownItems.Add(it);
			}
		}

        private void allUsersMonitorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Created once and reused until it closes.
            if (m_UserMonitorPopup == null)
            {
                m_UserMonitorPopup = new UserMonitorPopup(this);
                m_UserMonitorPopup.FormClosed += m_UserMonitorPopup_FormClosed;
            }
            // If it is already open, it is restored and brought forward instead of being opened a
            // second time.
            if (m_UserMonitorPopup.Visible == false)
            {
                m_UserMonitorPopup.Show(this);
            }
            else
            {
                m_UserMonitorPopup.WindowState = FormWindowState.Normal;
                m_UserMonitorPopup.BringToFront();
            }
        }

        private void m_UserMonitorPopup_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Dropping the closed instance makes the next click build a fresh window.
            m_UserMonitorPopup = null;
        }

        private void clustersFilteringToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ClustersFilterInfoPopup popup = new ClustersFilterInfoPopup();
            popup.Show(this);
        }

        private void logToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            var logit = sender as ToolStripMenuItem;
            if (logit == null)
            {
                return;
            }

            // Checks the item whose text equals the current verbosity's enum name, so the item
            // texts must stay spelled like SourceLevels names.
            foreach (var it in logit.DropDownItems)
            {
                var mit = it as ToolStripMenuItem;
                if (mit != null)
                {
                    mit.Checked = mit.Text == Program.ScreenVerbosity.ToString();
                }
            }
        }

        private void verboseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetScreenLogLevel(sender);
        }

        private void informationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetScreenLogLevel(sender);
        }

        private void warningToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetScreenLogLevel(sender);
        }

        private void errorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetScreenLogLevel(sender);
        }
        /// <summary>
        /// quick set log to verbosity log
        /// </summary>
        /// <param name="sender"></param>
        private void SetScreenLogLevel(object sender)
        {
            var mit = sender as ToolStripItem;
            if (mit == null)
            {
                return;
            }
            SourceLevels lvl;
            // Parses the item text as a SourceLevels name, ignoring case; texts that aren't level
            // names are ignored.
            var success = Enum.TryParse(mit.Text, true, out lvl);
            if (!success)
            {
                return;
            }
            Program.ScreenVerbosity = lvl;
            // Redraws the list from history, so lines hidden before can appear at the new level.
            ResetLogTextBox();
        }

        private void cacheInfoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new CacheInfoPopup(Program.AceServer);
            popup.ShowDialog(this);
        }

        private void SaveSnapshot()
		{
			string fileName = "snapshot.db";
			// Snapshots default to a folder under the user's app data. If that folder can't be
			// created, the error is logged and the dialog still opens.
			string initialDir = Path.Combine(AceFile.Instance.UserAppData, "Snapshots");

			if (!Directory.Exists(initialDir))
			{
				try
				{
					Directory.CreateDirectory(initialDir);
				}
				catch (Exception e)
				{
					AceLogger.WriteError("failed to create snapshot dir {0} error={1}", initialDir, e.Message);
				}
			}
			var saveDialog = new SaveFileDialog
			{
				Filter = @"SQLite files (*.db)|*.db|All files (*.*)|*.*",
				InitialDirectory = initialDir,
				FileName = fileName,
				Title = @"בחר קובץ בו ישמרו הנתונים",
				OverwritePrompt = true,
				FilterIndex = 0,
				RestoreDirectory = true
			};

			if (saveDialog.ShowDialog() != DialogResult.OK)
			{
				return;
			}

			fileName = saveDialog.FileName;
			if (string.IsNullOrEmpty(fileName))
			{
				return;
			}

            // Refuses to save into a system path and tells the user which directory is blocked.
            if (AceFile.Instance.IsSysPath(fileName))
            {
                var s = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
                MessageBox.Show(this, s, Caption);
                return;
            }


            // Writes on a worker thread so the UI stays responsive; success or failure is reported
            // with a message box.
            Task.Factory.StartNew(() =>
			{
                string s = "השמירה נכשלה";
                if (Program.AceServer.WriteSnapshot(fileName))
                {
                    s = "השמירה הסתיימה בהצלחה";
                }
                MessageBox.Show(this, s, Caption);
            });

		}

		private void LoadSnapshot()
		{
			string fileName = "snapshot.db";
			// Starts in the same folder SaveSnapshot uses.
			string dir = Path.Combine(AceFile.Instance.UserAppData, "Snapshots");
			var openDialog = new OpenFileDialog
			{
				Filter = @"SQLite files (*.db)|*.db|All files (*.*)|*.*",
				InitialDirectory = dir,
				FileName = fileName,
				Title = @"בחר קובץ לטעינת הנתונים",
				FilterIndex = 0
			};

			if (openDialog.ShowDialog() != DialogResult.OK)
			{
				return;
			}

			fileName = openDialog.FileName;
			if (string.IsNullOrEmpty(fileName))
			{
				return;
			}

            // Loads on a worker thread and reports the result in a message box.
            Task.Factory.StartNew(() =>
			{
                string s = "טעינת הנתונים נכשלה";
                if (Program.AceServer.LoadSnapshot(fileName))
				{
                    s = "טעינת הנתונים הסתיימה בהצלחה";
				}
                MessageBox.Show(this, s, Caption);
            });
		}

		private void saveSnapshotToolStripMenuItem_Click(object sender, EventArgs e)
		{
			SaveSnapshot();
		}

		private void toolStripDropDownButtonSnapshot_DropDownOpening(object sender, EventArgs e)
		{
            // Save and load are both gated by the same permission check.
            loadSnapshotToolStripMenuItem.Enabled = saveSnapshotToolStripMenuItem.Enabled = Program.AceServer.AllowPermission("", "sn", true);
            // Resume is offered only while a snapshot is loaded.
            resumeRealtimeToolStripMenuItem.Enabled = Program.AceServer.IsSnapshotLoaded();
        }

        private void ToolStripDropDownButton2_DropDownOpening(object sender, EventArgs e)
        {
            // These configuration dialogs are available only once the core reports it is loaded.
            connectionToolStripMenuItem.Enabled = NorvaNoServer.Instance.CoreStatus() == LanralinCoreStatus.CoreStatusLoaded;
            basicConfigToolStripMenuItem.Enabled = NorvaNoServer.Instance.CoreStatus() == LanralinCoreStatus.CoreStatusLoaded;
        }

        private void loadSnapshotToolStripMenuItem_Click(object sender, EventArgs e)
		{
			LoadSnapshot();
		}

		private void resumeRealtimeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Program.AceServer.ResumeConnection();
		}

		private void coresToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var popup = new HubServerStatsPopup();
			// Shown without an owner, so it is not tied to the main window.
			popup.Show();
			popup.BringToFront();
		}

		private void systemServicesToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var popup = new SystemServicesPopup();
			popup.ShowDialog(this);
		}

        private void setCurrSeqToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new SetProviderCounter();
            popup.ShowDialog(this);
        }

        private void hubPauseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Pausing applies only when the Client flag is set in HubMode.
            var ha = NorvaNoServer.Instance.HubMode & CoreHubMode.Client;
            if (ha == 0)
            {
                return;
            }
            var mi = sender as ToolStripMenuItem;
            if (mi == null)
            {
                return;
            }
            var text = mi.Text;
            if (text == null)
            {
                return;
            }
            // The seconds come from the leading number before the space in the item text: "10
            // Seconds" gives 10. Texts without that form do nothing.
            if (text != (rx)@"^(\d+) ")
            {
                return;
            }
            int seconds;
            if (!int.TryParse(rx.D1, out seconds))
            {
                return;
            }
            // A zero value does nothing.
            if (seconds <= 0)
            {
                return;
            }
            HubClientManager2.Instance.PauseReceive(seconds);
        }

        private void connectionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new ConnectionConfigForm();
            var dlgResult = popup.ShowDialog(this);
            if (dlgResult != DialogResult.OK)
            {
                return;
            }
            // After the user confirms new connection settings, the server's listeners are told to
            // restart so the settings take effect.
            Program.AceServer.NotifyListeners(null, "restart");
        }

        private void resetTableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new ResetHubTableDialog();
            popup.ShowDialog(this);
        }

        private void toolStripMenuItem2_Click(object sender, EventArgs e)
        {
            var popup = new SendMessageDialog();
            popup.ShowDialog(this);
        }

        private void hubTablesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new HubTablesPopup();
            popup.ShowDialog(this);
        }

        private void basicConfigToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new BasicConfigForm();
            var dlgResult = popup.ShowDialog(this);
            if (dlgResult != DialogResult.OK)
            {
                return;
            }
            // Like the connection dialog, an OK result triggers a restart notice.
            Program.AceServer.NotifyListeners(null, "restart");
        }

        private void loggerSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new LoggerSettingsForm();
            var dlgResult = popup.ShowDialog(this);
            if (dlgResult == DialogResult.OK)
            {
                Program.AceServer.NotifyListeners(null, "restart");
            }
        }
    }
}
