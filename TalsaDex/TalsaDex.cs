/*
 * Runs an upgrade of another program in a maximized, right-to-left progress window, and provides a
 * countdown dialog for its prompts. The form's Load event starts a 500 ms one-shot timer. That
 * timer's tick starts a 200 ms display timer and calls AfterFormLoad, which parses the command
 * line into fields, builds one Upgrade object, copies those settings onto it, runs the upgrade
 * steps and closes the form. Progress text is collected by AddMessage under a lock on m_MsgLines,
 * and the display timer copies it to the text box only when the volatile m_NewMessages flag is
 * set. Dialogs re-post themselves to the UI thread with BeginInvoke when called off it, and when a
 * service name was given they only log. TimedMessageBox is a modal box whose button counts seconds
 * down and which closes itself with a false result when the count runs out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Lanralin;
using Lanralin.Utils;

namespace TalsaDex
{
    /// <summary>
    /// Host form for a single upgrade run; the option fields below are filled by
    /// ProcessProgramOptions and then handed to the Upgrade object in AfterFormLoad.
    /// </summary>
    public class TalsaDex : Form
    {
        #region Variables

        /// <summary>
        /// Raw command line from the constructor, read once by ProcessProgramOptions.
        /// </summary>
        private string[] m_Args;
        /// <summary>
        /// Created once in AfterFormLoad; once it is non-null, AfterFormLoad returns at once
        /// instead of starting a second run.
        /// </summary>
        private Upgrade m_Upgrade;
        private string m_ProgHebName = "אייס";
        private string LayName = "";
        private string ProcsToKill = "";
        private string m_ServiceName = "";
        private string m_MachineName = "";
        private string m_ProcessName = "";
        /// <summary>
        /// Arguments that match no option, already lower-cased, passed to RerunTargetProgram after
        /// a successful upgrade.
        /// </summary>
        private List<string> m_ProcessArgs = new List<string>();
        /// <summary>
        /// Set by the Load handler; AfterFormLoad does nothing while it is false.
        /// </summary>
        private bool m_AfterLoad;
        /// <summary>
        /// Progress lines with the newest at index 0; also the lock object shared by AddMessage and
        /// ShowMessages.
        /// </summary>
        private List<string> m_MsgLines = new List<string>();
        /// <summary>
        /// Follows the last of "-upgrade" or "-downgrade" seen; stays false when neither is given.
        /// </summary>
        private bool m_IsUpgrade;
        /// <summary>
        /// Set by AddMessage and cleared by ShowMessages, so the text box is rewritten only when a
        /// message has arrived since the last tick.
        /// </summary>
        private volatile bool m_NewMessages = false;
        #endregion Variables

        #region Init

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer m_AfterLoadTimer;
        private TextBox m_MainText;
        private System.Windows.Forms.Timer m_ShowMessagesTimer;

        /// <summary>
        /// Logger is initialised before the first log write, and the registry check runs after it
        /// so its result lands in the new log file.
        /// </summary>
        public TalsaDex(string[] args)
        {
            InitializeComponent();
            m_Args = args;
            Logger.Init(Logger.RenameType.EveryRun, AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "TalsaDex", false);
            Logger.WriteVerbose("===== TalsaDex v{0} Started =========", GetVersionString(Assembly.GetEntryAssembly().GetName().Version));
            UpdateIsNeedExternalManifestFromReg();
        }

        /// <summary>
        /// The minor part is padded to two digits: 3.7 gives "3.07" and 3.12 gives "3.12", while a
        /// minor of 123 is kept whole as "3.123".
        /// </summary>
        public static string GetVersionString(Version ver)
        {
            return string.Format("{0}.{1:00}", ver.Major, ver.Minor);
        }

        /// <summary>
        /// A missing certificate file only logs a warning and returns true; false comes only from a
        /// failed load. The relative name is resolved against the current working directory.
        /// </summary>
        internal static bool TryInitSecurity()
        {
            string err;
            string allowedCertsFile = "acecert.ace";
            if (!File.Exists(allowedCertsFile))
            {
                Logger.WriteWarning("Security: allowed certs file {0} not exist", allowedCertsFile);
                return true;
            }
            if (!Security.LoadAllowedSelfSignCertificates(allowedCertsFile, out err))
            {
                Logger.WriteError("Failed to load allowed certs from {0} - error {1}", allowedCertsFile, err);
                return false;
            }
            return true;
        }
        #endregion Init

        #region Properties

        /// <summary>
        /// The setter also rewrites the window caption: the name follows a fixed prefix, or the
        /// prefix stands alone when the name is null or empty.
        /// </summary>
        public string ProgHebName
        {
            get { return m_ProgHebName; }
            set
            {
                m_ProgHebName = value;
                if (string.IsNullOrEmpty(m_ProgHebName))
                    this.Text = "עדכון";
                else
                    this.Text = string.Format("עדכון {0}", m_ProgHebName);
            }
        }

        /// <summary>
        /// Stays false unless the registry value exists as an integer equal to 1.
        /// </summary>
        public bool IsNeedSetExternalManifest { get; private set; }
        #endregion Properties

        void UpdateIsNeedExternalManifestFromReg()
        {
            try
            {
                // OpenSubKey returns null when the key is absent; GetValue then throws, the catch
                // logs it, and the property keeps its false default.
                RegistryKey testkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SideBySide");
                object val = testkey.GetValue("PreferExternalManifest");
                if (val is int)
                {
                    IsNeedSetExternalManifest = ((int)val == 1);
                }
                Logger.WriteInfo("IsNeedSetExternalManifest = {0}", IsNeedSetExternalManifest);
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "fail to get manifest status from Regestry");
            }
        }

        #region Methods
        public void Start(Upgrade upg)
        {
            this.Show();
        }

        #endregion Methods

        #region Events Handling

        /// <summary>
        /// Only arms the timer and raises the flag; the real work waits for the first tick, 500 ms
        /// later.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            m_AfterLoadTimer.Start();
            m_AfterLoad = true;
        }

        private void m_AfterLoadTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so this runs once, and the display timer is started
            // before the upgrade so the progress lines have something to show them.
            m_AfterLoadTimer.Stop();
            m_ShowMessagesTimer.Start();
            AfterFormLoad();
        }
        #endregion Events Handling

        /// <summary>
        /// Service mode is selected by a non-empty service name from "-service"; in that mode the
        /// dialogs log but show nothing.
        /// </summary>
        bool IsService { get { return !string.IsNullOrEmpty(m_ServiceName); } }

        /// <summary>
        /// Walks the arguments once; option names match case-insensitively and each option consumes
        /// its values. Example: "-Service PC1 Svc -upgrade Prog X" gives machine "PC1", service
        /// "Svc", process "Prog", upgrade mode and pass-through ["x"]. An option missing its value
        /// returns false at once, keeps whatever was parsed before it and skips the rest.
        /// </summary>
        bool ProcessProgramOptions()
        {
            List<string> args = new List<string>();
            args.AddRange(m_Args);
            m_ProcessArgs = new List<string>();

            for (int i = 0; i < args.Count; i++)
            {
                string arg = args[i].ToLower();
                if (arg == "-service")
                {
                    // "-service" needs two following values, the machine name first and then the
                    // service name.
                    if (i + 2 < args.Count)
                    {
                        m_MachineName = args[i + 1];
                        m_ServiceName = args[i + 2];
                        i += 2;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (arg == "-upgrade" || arg == "-downgrade")
                {
                    // arg is already lower-cased, so this is a plain comparison with the upgrade
                    // flag.
                    m_IsUpgrade = (arg.ToLower() == "-upgrade");
                    if (i + 1 < args.Count)
                    {
                        m_ProcessName = args[i + 1];
                        i++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (arg == "-heb")
                {
                    if (i + 1 < args.Count)
                    {
                        ProgHebName = args[i + 1];
                        i++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (arg == "-upglay")
                {
                    if (i + 1 < args.Count)
                    {
                        LayName = args[i + 1];
                        i++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (arg == "-killproc")
                {
                    if (i + 1 < args.Count)
                    {
                        ProcsToKill = args[i + 1];
                        i++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // Unknown arguments are stored in their lower-cased form, not as typed.
                    m_ProcessArgs.Add(arg);
                }
            }

            // Names are compared in lower case. A list that mentions "core" but not "m2k" gets two
            // more names, so "NorvaNo" becomes "norvano,m2k,acesolve". IsMatch tests for a
            // substring, not a whole name.
            if (!string.IsNullOrEmpty(ProcsToKill))
            {
                ProcsToKill = ProcsToKill.ToLower();
                if (Regex.IsMatch(ProcsToKill, "core")&& !Regex.IsMatch(ProcsToKill, "m2k"))
                {
                    ProcsToKill += ",m2k,acesolve";
                }
                
            }

            return true;
        }

        private void AfterFormLoad()
        {
            // Guards against a run before Load and against a second run once m_Upgrade exists.
            if (!m_AfterLoad || m_Upgrade != null)
            {
                m_AfterLoadTimer.Stop();
                return;
            }

            ProcessProgramOptions();

            m_Upgrade = new Upgrade(this);

            // All parsed options are handed over before any upgrade step runs.
            m_Upgrade.ProgHebName = ProgHebName;
            m_Upgrade.UpgLayoutFile = LayName;
            m_Upgrade.ProcsToKill = ProcsToKill;
            m_Upgrade.MachineName = m_MachineName;
            m_Upgrade.ServiceName = m_ServiceName;

            // Without "-upgrade", m_IsUpgrade is false and the downgrade branch is taken.
            if (m_IsUpgrade)
            {
                StartUpgrade(m_ProcessName);
            }
            else
            {
                StartDownGrade(m_ProcessName);
            }
        }

        private void StartUpgrade(string targetProg)
        {
            // On failure the Upgrade's LastErrorMessage is shown and the form closes, so none of
            // the later steps run.
            if (!m_Upgrade.StartUpgrade(targetProg))
            {
                ShowErrorMessageBox(m_Upgrade.LastErrorMessage);
                Close();
                return;
            }
            // The form may have been closed while StartUpgrade ran; in that case the follow-up
            // steps are skipped.
            if (IsDisposed)
            {
                return;
            }
            // The fixes and registration run before the success box, and the target program is
            // restarted only after that box is dismissed or times out.
            m_Upgrade.FixXmlFiles();
            m_Upgrade.FixAccountsLocation();
            m_Upgrade.StartAceClientReg();
            m_Upgrade.StartRunWhatsNew();
            ShowSuccessDialog();
            m_Upgrade.RerunTargetProgram(m_ProcessArgs);
            Close();
        }

        private void StartDownGrade(string targetProg)
        {
            // Every run without "-upgrade" ends here with an error box and no upgrade steps.
            ShowErrorMessageBox("Downgrade is not supported.");
            Close();
        }

        public void ShowErrorMessageBox(string mesg)
        {
            if (IsDisposed)
            {
                return;
            }
            try
            {
                // Off-thread callers get the box posted to the UI thread and return at once
                // without waiting. If BeginInvoke throws, the message is dropped without being
                // logged.
                if (InvokeRequired)
                {
                    Action act = new Action(() => { ShowErrorMessageBox(mesg); });
                    this.BeginInvoke(act);
                    return;
                }
            }
            catch
            {
                return;
            }

            string title = string.Format("שגיאה בעידכון {0}", ProgHebName);
            Logger.WriteVerbose("MessageBox: {0}", mesg);
            // In service mode the message reaches only the log.
            if (!IsService)
            {
                MessageBox.Show(mesg, title, MessageBoxButtons.OK);
            }
        }

        private void m_ShowMessagesTimer_Tick(object sender, EventArgs e)
        {
            ShowMessages();
        }


        /// <summary>
        /// Copies the whole list to the text box, newest line first, when there are new messages or
        /// force is true. The Refresh call sits outside the lock so painting does not hold it.
        /// </summary>
        public void ShowMessages(bool force = false)
        {
            try
            {
                if (InvokeRequired)
                {
                    Action act = new Action(() => { ShowMessages(); });
                    this.BeginInvoke(act);
                    return;
                }
            }
            catch
            {
                return;
            }

            // The lock keeps AddMessage from changing the list while ToArray copies it.
            lock (m_MsgLines)
            {
                if (!force && !m_NewMessages)
                {
                    return;
                }
                m_NewMessages = false;
                m_MainText.Lines = m_MsgLines.ToArray();
            }
            Refresh();
        }

        /// <summary>
        /// Example: on an empty list AddMessage("A") stores "\tA"; AddMessage("B") inserts "B"
        /// above it; AppendMessage(" ok") then turns that top line into "B ok". An append to an
        /// empty list acts like the first add, tab included.
        /// </summary>
        public void AddMessage(string mesg, bool newLine)
        {
            lock (m_MsgLines)
            {
                if (m_MsgLines.Count == 0)
                {
                    m_MsgLines.Add("\t" + mesg);
                }
                else if (newLine)
                {
                    m_MsgLines.Insert(0, mesg);
                }
                else
                {
                    m_MsgLines[0] += mesg;
                }
                m_NewMessages = true;
            }
            // Each piece is logged separately, so appended text shows in the log as its own entry.
            Logger.WriteVerbose(mesg);
        }

        public void AddMessage(string mesg)
        {
            AddMessage(mesg, true);
        }

        public void AppendMessage(string mesg)
        {
            AddMessage(mesg, false);
        }

        private void ShowWaitForServerUpgDialog()
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                if (InvokeRequired)
                {
                    Action act = new Action(() => { ShowWaitForServerUpgDialog(); });
                    this.BeginInvoke(act);
                    return;
                }
            }
            catch
            {
                return;
            }

            string title = string.Format("שדרוג {0}", ProgHebName);
            string mesg = string.Format("מחכה לסיום שדרוג השרת");
            string btnText = "אישור";
            // With the button disabled, this box closes only when the countdown ends, after about
            // 11 seconds.
            int count = 10;
            Logger.WriteVerbose(mesg);
            if (!IsService)
            {
                TimedMessageBox.Show(this, title, mesg, count, btnText, false);
            }
        }

        private void ShowSuccessDialog()
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                if (InvokeRequired)
                {
                    Action act = new Action(() => { ShowSuccessDialog(); });
                    this.BeginInvoke(act);
                    return;
                }
            }
            catch
            {
                return;
            }

            string title = string.Format("שדרוג {0}", ProgHebName);
            string mesg = string.Format("שדרוג {0} הסתיים בהצלחה", ProgHebName);
            string btnText = "אישור";
            // The success box stays up for about 16 seconds unless the button is clicked, and it
            // blocks the restart of the target program until then.
            int count = 15;
            Logger.WriteVerbose(mesg);
            if (!IsService)
            {
                TimedMessageBox.Show(this, title, mesg, count, btnText);
            }
        }

        private void TalsaDex_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The log is flushed and closed on every close path, including the early closes after
            // errors.
            Logger.WriteVerbose("=====Log File End=========");
            Logger.Flush();
            Logger.CloseLogFile();
        }

        /// <summary>
        /// Looks up processes named "talsadex"; a count above one is taken as another instance
        /// running, and a failed lookup counts as none.
        /// </summary>
        bool IsAnotherUpgRunning()
        {
            string name = "talsadex";
            try
            {
                var procs = Process.GetProcessesByName(name);
                return (procs.Length > 1);
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, string.Format("Could not get {0} process instance count", name));
                return false;
            }
        }

        /// <summary>
        /// Waits only for target names matching the pattern below, and needs m_Upgrade to be set
        /// already. Each of up to 12 rounds re-checks and then shows the 10-second wait box, so the
        /// wait is about two minutes. A true result means another instance was still running after
        /// the last round.
        /// </summary>
        internal bool CheckAnotherUpgRunning()
        {
            if (string.IsNullOrEmpty(m_Upgrade.TargetProgramName))
            {
                return false;
            }
            if (!Regex.IsMatch(m_Upgrade.TargetProgramName, @"aceclient"))
            {
                return false;
            }
            int maxTries = 12;
            int tries = 0;
            do
            {
                if (!IsAnotherUpgRunning())
                {
                    return false;
                }
                ShowWaitForServerUpgDialog();
                tries++;
            } while (tries < maxTries);
            return true;
        }

        /// <summary>
        /// The list is split on commas and each name is killed with retries. An exception stops the
        /// rest of the list and shows one error box. Empty names, as from "a,,b", count as killed.
        /// </summary>
        public void ForceKillProcs()
        {
            if (!string.IsNullOrEmpty(ProcsToKill))
            {
                string[] procsNames = Regex.Split(ProcsToKill, ",");
                try
                {
                    foreach (string progName in procsNames)
                        KillProcessRetry(progName);
                }
                catch (Exception ex)
                {
                    ShowErrorMessageBox("לא ניתן לסגור תוכניות נלוות");
                    Logger.WriteException(ex, @"fail to kill attached processes");
                }
            }
        }

        /// <summary>
        /// Kills every instance found under the name, then judges success by a second lookup that
        /// must find none. The outcome is appended to the progress line added just before the kill.
        /// </summary>
        bool KillProcess(string procName)
        {
            if (string.IsNullOrEmpty(procName))
            {
                return true;
            }
            try
            {
                AddMessage(string.Format("סגירת תוכנית {0}", procName));
                Process[] targetProcs = Process.GetProcessesByName(procName);
                AddMessage(string.Format("Kill process {0} - {1} instances found", procName, targetProcs.Length));
                foreach (Process pr in targetProcs)
                    pr.Kill();
                bool success = (Process.GetProcessesByName(procName).Length == 0);
                if (success)
                {
                    AppendMessage(" (הצליח)");
                }
                else
                {
                    AppendMessage(" (נכשל)");
                }
                Logger.WriteInfo("process {0} kill - {1}", procName, success);
                return success;
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, @"fail to kill process " + procName);
                AppendMessage(" (נכשל)");
                return false;
            }
        }

        /// <summary>
        /// Up to five tries, with the retry box shown after every failure including the last;
        /// titles run from (1) to (5). If the third try succeeds, two boxes have been shown.
        /// </summary>
        bool KillProcessRetry(string procName)
        {
            int maxTries = 5;
            int tries = 0;
            do
            {
                if (KillProcess(procName))
                {
                    return true;
                }
                ShowKillProcessRetryDialog(procName, tries + 1);
                tries++;
            } while (tries < maxTries);
            return false;
        }

        void ShowKillProcessRetryDialog(string procName, int tryNo)
        {
            string title = string.Format("שדרוג {0}", ProgHebName);
            // KillProcessRetry always passes at least 1, so from there the numbered title is used.
            if (tryNo > 0)
            {
                title = string.Format("שדרוג {0} ({1})", ProgHebName, tryNo);
            }
            string mesg = string.Format("לא ניתן לסגור תוכנית {0}", procName);
            string btnText = "נסה שנית";
            int count = 10;
            Logger.WriteInfo(title + ":" + mesg);
            if (!IsService)
            {
                TimedMessageBox.Show(this, title, mesg, count, btnText);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the two timers created in InitializeComponent.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TalsaDex));
            this.m_AfterLoadTimer = new System.Windows.Forms.Timer(this.components);
            this.m_MainText = new System.Windows.Forms.TextBox();
            this.m_ShowMessagesTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // m_AfterLoadTimer
            // 
            this.m_AfterLoadTimer.Interval = 500;
            this.m_AfterLoadTimer.Tick += new System.EventHandler(this.m_AfterLoadTimer_Tick);
            // 
            // m_MainText
            // 
            this.m_MainText.BackColor = System.Drawing.SystemColors.Info;
            this.m_MainText.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_MainText.Cursor = System.Windows.Forms.Cursors.Default;
            this.m_MainText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_MainText.Font = new System.Drawing.Font("Miriam", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            this.m_MainText.ForeColor = System.Drawing.Color.RoyalBlue;
            this.m_MainText.Location = new System.Drawing.Point(0, 0);
            this.m_MainText.Multiline = true;
            this.m_MainText.Name = "m_MainText";
            this.m_MainText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.m_MainText.Size = new System.Drawing.Size(748, 473);
            this.m_MainText.TabIndex = 1;
            // 
            // m_ShowMessagesTimer
            // 
            this.m_ShowMessagesTimer.Interval = 200;
            this.m_ShowMessagesTimer.Tick += new System.EventHandler(this.m_ShowMessagesTimer_Tick);
            // 
            // TalsaDex
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(748, 473);
            this.ControlBox = false;
            this.Controls.Add(this.m_MainText);
            this.ForeColor = System.Drawing.Color.Black;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TalsaDex";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Text = "עדכון אייס";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TalsaDex_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }

    /// <summary>
    /// Modal box with one button whose label shows the remaining seconds; Result tells a click
    /// apart from a timeout.
    /// </summary>
    public class TimedMessageBox : Form
    {
        #region Variables
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer m_Timer;
        private Label m_UpgLabel;
        private Button m_Button;
        private string m_ButtonText = "";
        #endregion Variables

        #region Init

        /// <summary>
        /// These defaults are overwritten by SetProperties in the private constructor. Manual start
        /// position lets the Location set by UpdateLocation take effect, and the countdown timer
        /// starts here, at construction.
        /// </summary>
        public TimedMessageBox()
        {
            InitializeComponent();

            ButtonText = "אישור";

            m_Timer.Start();
            SecondsCounter = 10;
            Title = "";
            Message = "";
            Result = false;
            StartPosition = FormStartPosition.Manual;

            m_Button.Select();
        }

        /// <summary>
        /// Used only by the static Show methods, which then place and show the box.
        /// </summary>
        TimedMessageBox(string title, string message, int counter, string btnText, bool btnEnabled)
            : this()
        {
            SetProperties(title, message, counter, btnText, btnEnabled);
        }
        #endregion Init

        #region Properties
        /// <summary>
        /// Seconds left before the box closes itself; Ctrl+T adds 60.
        /// </summary>
        int SecondsCounter { get; set; }

        public string Title
        {
            get { return Text; }
            set { Text = value; }
        }

        public string Message
        {
            get { return m_UpgLabel.Text; }
            set { m_UpgLabel.Text = value; }
        }

        /// <summary>
        /// Only stores the text; the button label is rebuilt from it in SetProperties and on each
        /// tick.
        /// </summary>
        public string ButtonText
        {
            get { return m_ButtonText; }
            set
            {
                m_ButtonText = value;
            }
        }

        /// <summary>
        /// True only when the button was clicked before the count ran out.
        /// </summary>
        public bool Result { get; private set; }
        #endregion Properties

        #region Methods

        /// <summary>
        /// The label is set at once so the first second shows the full count; btnEnabled false
        /// leaves the timeout as the only way to close.
        /// </summary>
        public void SetProperties(string title, string message, int counter, string btnText, bool btnEnabled = true)
        {
            Title = title;
            Message = message;
            SecondsCounter = counter;
            ButtonText = btnText;
            m_Button.Text = string.Format("{0} ({1})", ButtonText, SecondsCounter);
            m_Button.Enabled = btnEnabled;
        }
        #endregion Methods

        #region Events Handling
        /// <summary>
        /// Trace with counter 3: the label shows 3, then the ticks show 2, 1 and 0, and the fourth
        /// tick finds 0 and closes with Result false, so the box lives about counter + 1 seconds.
        /// </summary>
        private void m_Timer_Tick(object sender, EventArgs e)
        {
            if (SecondsCounter <= 0)
            {
                m_Timer.Stop();
                Result = false;
                Hide();
                Close();
            }
            SecondsCounter--;
            m_Button.Text = string.Format("{0} ({1})", ButtonText, SecondsCounter);
        }

        /// <summary>
        /// A click stops the countdown first, so a late tick cannot reset Result to false.
        /// </summary>
        private void m_OkBtn_Click(object sender, EventArgs e)
        {
            m_Timer.Stop();
            Result = true;
            Hide();
            Close();
        }

        /// <summary>
        /// Stops the timer on every way of closing, including ones that bypass the button.
        /// </summary>
        private void TimedMessageBox_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_Timer.Stop();
        }

        /// <summary>
        /// Centres on the owner using integer division. Example: owner at (100, 50) sized 800×600
        /// and box 320×150 gives x = 100 + 400 − 160 = 340 and y = 50 + 300 − 75 = 275. Without an
        /// owner it centres on the primary screen.
        /// </summary>
        void UpdateLocation()
        {
            int x;
            int y;
            if (Owner != null)
            {
                x = Owner.Location.X + (Owner.Width / 2) - (Width / 2);
                y = Owner.Location.Y + (Owner.Height / 2) - (Height / 2);
                Location = new Point(x, y);
            }
            else
            {
                x = (Screen.PrimaryScreen.Bounds.Width / 2) - (Width / 2);
                y = (Screen.PrimaryScreen.Bounds.Height / 2) - (Height / 2);
                Location = new Point(x, y);
            }
        }
        #endregion Events Handling

        #region Static Methods
        /// <summary>
        /// Blocks until the box closes and returns whether the button was clicked; the button is
        /// always enabled here.
        /// </summary>
        public static bool Show(Form owner, string title, string message, int counter, string btnText)
        {
            TimedMessageBox box = new TimedMessageBox(title, message, counter, btnText, true) { Owner = owner };
            box.UpdateLocation();
            box.ShowDialog();
            return box.Result;
        }

        /// <summary>
        /// Same as the overload above, but the caller decides whether the button can be clicked.
        /// </summary>
        public static bool Show(Form owner, string title, string message, int counter, string btnText, bool btnEnabled)
        {
            TimedMessageBox box = new TimedMessageBox(title, message, counter, btnText, btnEnabled) { Owner = owner };
            box.UpdateLocation();
            box.ShowDialog();
            return box.Result;
        }

        /// <summary>
        /// No owner, so the box is centred on the primary screen.
        /// </summary>
        public static bool Show(string title, string message, int counter, string btnText)
        {
            return Show(null, title, message, counter, btnText);
        }

        #endregion Static Methods

        private void TimedMessageBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+T extends the countdown by a minute; the label catches up on the next tick.
            if (e.Control && (e.KeyCode == Keys.T))
            {
                SecondsCounter += 60;
            }
        }

        private void m_Button_KeyDown(object sender, KeyEventArgs e)
        {
            // The button takes focus in the constructor, so this handler gives the same Ctrl+T
            // extension while the button has focus.
            if (e.Control && (e.KeyCode == Keys.T))
            {
                SecondsCounter += 60;
            }
        }
        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            // components holds the countdown timer, so disposing the box also releases it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TimedMessageBox));
            this.m_Timer = new System.Windows.Forms.Timer(this.components);
            this.m_UpgLabel = new System.Windows.Forms.Label();
            this.m_Button = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // m_Timer
            // 
            this.m_Timer.Interval = 1000;
            this.m_Timer.Tick += new System.EventHandler(this.m_Timer_Tick);
            // 
            // m_UpgLabel
            // 
            this.m_UpgLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.m_UpgLabel.Location = new System.Drawing.Point(5, 9);
            this.m_UpgLabel.Name = "m_UpgLabel";
            this.m_UpgLabel.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_UpgLabel.Size = new System.Drawing.Size(304, 55);
            this.m_UpgLabel.TabIndex = 3;
            this.m_UpgLabel.Text = "הודעת שדרוג";
            // 
            // m_Button
            // 
            this.m_Button.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.m_Button.Location = new System.Drawing.Point(109, 72);
            this.m_Button.Name = "m_Button";
            this.m_Button.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_Button.Size = new System.Drawing.Size(116, 26);
            this.m_Button.TabIndex = 4;
            this.m_Button.Text = "אישור";
            this.m_Button.UseVisualStyleBackColor = true;
            this.m_Button.Click += new System.EventHandler(this.m_OkBtn_Click);
            this.m_Button.KeyDown += new System.Windows.Forms.KeyEventHandler(this.m_Button_KeyDown);
            // 
            // TimedMessageBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(321, 110);
            this.Controls.Add(this.m_Button);
            this.Controls.Add(this.m_UpgLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TimedMessageBox";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Text = "שדרוג";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TimedMessageBox_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TimedMessageBox_KeyDown);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
