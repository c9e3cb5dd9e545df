using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;

namespace Lanralin.Core
{
    /// <summary>
    /// The core's self-update: every minute it looks for a new upgrade package in the core's
    /// download folder; a package for this core (its version range, platform and hub mode) that
    /// verifies is prepared in the Upgrade folder with TalsaDex, and the core shuts down so that
    /// TalsaDex, started at the shutdown, can replace its files and start it again.
    /// </summary>
    public class CoreUpgradeManager : UpgradeManager
    {
        public static readonly CoreUpgradeManager Instance = new CoreUpgradeManager();

        private const string UpgradeProgram = "TalsaDex.exe";
        private const int CheckInterval = 60000;
        private Timer m_CheckTimer;

        private CoreUpgradeManager()
        {
        }

        public bool NeadToRunUpgradeProgram { get; private set; }

        public override void Initialize(string progName, string downFolder, string upgFname)
        {
            base.Initialize(progName, downFolder, upgFname);
            m_UpgradeData = new CoreUpgradeData();
        }

        public void StartCheckNewUpgradeTimer()
        {
            if (m_CheckTimer == null)
                m_CheckTimer = new Timer(CheckTimer, null, CheckInterval, Timeout.Infinite);
        }

        private void CheckTimer(object state)
        {
            try
            {
                if (!NeadToRunUpgradeProgram)
                    CheckForNewUpgrade();
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "CoreUpgradeManager: failed to check for an upgrade");
            }
            m_CheckTimer.Change(CheckInterval, Timeout.Infinite);
        }

        protected override bool IsthisStationUpgrade()
        {
            if (!base.IsthisStationUpgrade())
                return false;
            var mode = ((CoreUpgradeData)m_UpgradeData).CoreHubMode;
            if (mode == UpgHubMode.None)
                return true;
            return ((int)mode & (int)NorvaNoServer.Instance.HubMode) != 0;
        }

        public override void PerformUpgrade()
        {
            string err;
            string dir = Directory.GetCurrentDirectory();
            bool verified = SetCurrentDirectory(UpgradeFolder) && VerifyUpgradeFiles(out err);
            SetCurrentDirectory(dir);
            if (!verified || !CheckAndPrepareUpgexe(UpgradeProgram))
            {
                AceLogger.WriteError("CoreUpgradeManager: upgrade {0} is not valid", UpgradeFileNameFullPath);
                SaveLastUpgTime(m_UpgFileInfo.LastWriteTime);
                IsOnUpgrade = false;
                return;
            }
            SaveLastUpgTime(m_UpgFileInfo.LastWriteTime);
            NeadToRunUpgradeProgram = true;
            Logger.WriteInfo("CoreUpgradeManager: upgrade {0} is ready - shutting down to upgrade", UpgradeFileNameFullPath);
            NorvaNoServer.Instance.RequestShutdown();
        }

        /// <summary>
        /// Starts TalsaDex in the Upgrade folder for this program (and its service, when the core
        /// runs as one), passing on the core's own arguments.
        /// </summary>
        public void RunUpgradeProgram()
        {
            string args = "-upgrade " + ProgramName;
            if (NorvaNoServer.Instance.IsService)
                args += " -service . " + Program.Instance.ServiceName;
            if (Args != null && Args.Length > 0)
                args += " " + ArgsToString(Args);
            var psi = new ProcessStartInfo(Path.Combine(UpgradeFolder, UpgradeProgram), args);
            psi.WorkingDirectory = UpgradeFolder;
            psi.UseShellExecute = false;
            Logger.WriteInfo("CoreUpgradeManager: starting {0} {1}", psi.FileName, args);
            if (FensaVio.Misc.RunProcess(psi) == null)
                AceLogger.WriteError("CoreUpgradeManager: failed to start {0}", psi.FileName);
            NeadToRunUpgradeProgram = false;
        }

        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            XmlElement el = doc.CreateElement("CoreUpgrade");
            el.SetAttribute("File", UpgradeFileNameFullPath ?? "");
            el.SetAttribute("OnUpgrade", IsOnUpgrade.ToString());
            el.SetAttribute("OldVersion", OldVersion ?? "");
            el.SetAttribute("NewVersion", NewVersion ?? "");
            return el;
        }
    }
}
