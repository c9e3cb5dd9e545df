using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.ServiceProcess;
using System.Xml;
using Lanralin;
using Lanralin.Utils;

namespace TalsaDex
{
    /// <summary>
    /// The upgrade engine that the TalsaDex form drives. It runs in the upgrade folder that the
    /// program's UpgradeManager prepared (the current folder, holding UpgradeFiles.zip, info.dat,
    /// the .dif files and acecert.ace) and upgrades the program in the folder above it.
    /// UpgradeFiles.zip is signed (sign.txt, sign.cer) and holds the new files and their list,
    /// upgfiles.xml: &lt;file Action="copy|del" Path="relative path"/&gt; in the order to apply.
    /// </summary>
    public class Upgrade
    {
        #region Variables
        const string UpgradeFilesZip = "UpgradeFiles.zip";
        const string SignFile = "sign.txt";
        const string FilesListName = "upgfiles.xml";
        const string UpgradeOutputFile = "UpgOutput.xml";
        const string ConfigRevisionXpath = "/configuration/applicationSettings/*/setting[@name='ConfigRevision']/value";

        private TalsaDex m_Parent;
        private string m_UpgradeFolder;
        private string m_ProgramFolder;
        private string m_NewFilesFolder;
        private string m_TargetExe;
        private Version m_OldVersion;
        private UpgFileInfoList m_PerformedList = new UpgFileInfoList();
        #endregion Variables

        public Upgrade(TalsaDex parent)
        {
            m_Parent = parent;
            m_UpgradeFolder = Directory.GetCurrentDirectory();
            m_ProgramFolder = Path.GetDirectoryName(m_UpgradeFolder);
            m_NewFilesFolder = Path.Combine(m_UpgradeFolder, "UpgradeFiles");
        }

        #region Properties
        public string ProgHebName { get; set; }
        public string UpgLayoutFile { get; set; }
        public string ProcsToKill { get; set; }
        public string MachineName { get; set; }
        public string ServiceName { get; set; }
        public string TargetProgramName { get; private set; }
        public string LastErrorMessage { get; private set; }
        #endregion Properties

        #region Upgrade
        /// <summary>
        /// The package is verified and read before anything is touched. Then the program is
        /// stopped, the listed files are backed up and the list is applied; on any failure the
        /// backed-up files are put back and a stopped service is started again.
        /// </summary>
        public bool StartUpgrade(string targetProg)
        {
            TargetProgramName = (targetProg ?? "").ToLower();
            Logger.WriteInfo("Upgrade {0} in {1} (upgrade folder {2}, kill {3})", targetProg, m_ProgramFolder, m_UpgradeFolder, ProcsToKill);
            if (string.IsNullOrEmpty(TargetProgramName))
            {
                return Fail("לא צוינה תוכנית לשדרוג");
            }
            m_Parent.AddMessage(string.Format("שדרוג {0} ({1})", ProgHebName, targetProg));
            m_TargetExe = Path.Combine(m_ProgramFolder, targetProg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? targetProg : targetProg + ".exe");

            UpgFileInfoList list = ReadSecuredPackage();
            if (list == null)
            {
                return false;
            }
            if (m_Parent.CheckAnotherUpgRunning())
            {
                return Fail("שדרוג אחר עדיין פועל");
            }
            m_OldVersion = GetTargetVersion();
            if (!StopService())
            {
                return false;
            }
            m_Parent.ForceKillProcs();

            if (!ApplyFiles(list))
            {
                if (!string.IsNullOrEmpty(ServiceName))
                {
                    StartService();
                }
                return false;
            }
            WriteUpgradeOutputFile();
            m_Parent.AddMessage("העדכון הותקן");
            return true;
        }

        bool Fail(string mesg)
        {
            LastErrorMessage = mesg;
            m_Parent.AddMessage(mesg);
            Logger.WriteError("Upgrade {0}: {1}", TargetProgramName, mesg);
            return false;
        }

        /// <summary>
        /// The signature is checked with the allowed self-signed certificates of acecert.ace. Only
        /// a verified package is unpacked, and its list must hold valid entries only.
        /// </summary>
        UpgFileInfoList ReadSecuredPackage()
        {
            string zip = Path.Combine(m_UpgradeFolder, UpgradeFilesZip);
            string err;
            if (!File.Exists(zip))
            {
                Fail(string.Format("לא נמצא קובץ העדכון {0}", zip));
                return null;
            }
            if (!TalsaDex.TryInitSecurity())
            {
                Fail("לא ניתן לטעון את רשימת האישורים");
                return null;
            }
            if (!Security.VerifyZip(zip, SignFile, out err, true))
            {
                Fail(string.Format("חתימת קובץ העדכון לא תקינה ({0})", err));
                return null;
            }
            if (!ExtractNotSecuredFile(zip, m_NewFilesFolder))
            {
                Fail("לא ניתן לפתוח את קובץ העדכון");
                return null;
            }

            UpgFileInfoList list = new UpgFileInfoList();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(m_NewFilesFolder, FilesListName));
                foreach (XmlElement el in doc.DocumentElement.SelectNodes("file"))
                {
                    UpgFileInfo upgFile = new UpgFileInfo(m_ProgramFolder);
                    upgFile.FileRelativePath = el.GetAttribute("Path");
                    upgFile.Action = UpgFileInfo.StringToFileAction(el.GetAttribute("Action"));
                    if (!upgFile.IsValid())
                    {
                        throw new AceException("invalid entry '{0}' '{1}'", el.GetAttribute("Action"), upgFile.FileRelativePath);
                    }
                    list.Add(upgFile);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "bad upgrade files list");
                list.Clear();
            }
            if (list.Count == 0)
            {
                Fail("תוכן קובץ העדכון לא תקין");
                return null;
            }
            return list;
        }

        /// <summary>
        /// The backup is zipped even when it failed half way, since the files it already moved
        /// away come back from that zip, or from the backup folder when it cannot be zipped.
        /// Before a restore, every listed file that was backed up or written by the upgrade is
        /// removed, so files the package added are gone as well.
        /// </summary>
        bool ApplyFiles(UpgFileInfoList list)
        {
            UpgFileManager fm = new UpgFileManager(m_Parent);
            string backupDir = Path.Combine(m_UpgradeFolder, "BackUp");
            string backupZip = Path.Combine(m_UpgradeFolder, "BackUp.zip");
            try
            {
                if (Directory.Exists(backupDir))
                {
                    Directory.Delete(backupDir, true);
                }
                Directory.CreateDirectory(backupDir);
                File.Delete(backupZip);
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "fail to prepare backup folder " + backupDir);
                return Fail("לא ניתן להכין את מחיצת הגיבוי");
            }

            m_Parent.AddMessage("מגבה קבצים...");
            bool ok = fm.DoBackUpAction(m_ProgramFolder, backupDir, list);
            try
            {
                ZipFile.CreateFromDirectory(backupDir, backupZip);
                Directory.Delete(backupDir, true);
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "fail to zip backup folder " + backupDir);
                foreach (UpgFileInfo upgFile in list)
                {
                    if (upgFile.IsBackUp && !File.Exists(upgFile.FullFileName) && !fm.CopyFile(Path.Combine(backupDir, upgFile.FileRelativePath), upgFile.FullFileName))
                    {
                        return Fail(string.Format("הגיבוי נכשל, הקבצים נשמרו ב {0}", backupDir));
                    }
                }
                return Fail("הגיבוי נכשל, הקבצים שוחזרו");
            }
            if (ok)
            {
                m_Parent.AddMessage("מעתיק קבצים חדשים...");
                ok = fm.DoUpgradeActions(m_NewFilesFolder, m_ProgramFolder, list, out m_PerformedList);
            }
            if (ok)
            {
                return true;
            }

            foreach (UpgFileInfo upgFile in list)
            {
                if (!upgFile.IsBackUp && !m_PerformedList.Contains(upgFile))
                {
                    continue;
                }
                try
                {
                    File.Delete(upgFile.FullFileName);
                }
                catch (Exception ex)
                {
                    Logger.WriteException(ex, "fail to remove " + upgFile.FullFileName);
                }
            }
            if (!fm.RestoreUpgratedFiles(backupZip, m_ProgramFolder, list))
            {
                return Fail(string.Format("השדרוג נכשל ושחזור הקבצים נכשל, הגיבוי ב {0}", backupZip));
            }
            return Fail("השדרוג נכשל, הקבצים שוחזרו");
        }

        /// <summary>
        /// Unpacks with no signature check: for the backup TalsaDex made itself, and for the
        /// package once VerifyZip passed. The folder is emptied first.
        /// </summary>
        public static bool ExtractNotSecuredFile(string zipFile, string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
                ZipFile.ExtractToDirectory(zipFile, dir);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, string.Format("fail to extract {0} to {1}", zipFile, dir));
                return false;
            }
        }

        Version GetTargetVersion()
        {
            try
            {
                return AssemblyName.GetAssemblyName(m_TargetExe).Version;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The program's UpgradeManager reads this file on its next start (ReadUpgradeOutputFile)
        /// and so knows the package is applied.
        /// </summary>
        void WriteUpgradeOutputFile()
        {
            Version newVersion = GetTargetVersion();
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement ver = doc.CreateElement("version");
                ver.SetAttribute("OldVersion", m_OldVersion == null ? "none" : TalsaDex.GetVersionString(m_OldVersion));
                ver.SetAttribute("NewVersion", newVersion == null ? "none" : TalsaDex.GetVersionString(newVersion));
                doc.AppendChild(doc.CreateElement("upgrade")).AppendChild(ver);
                doc.Save(Path.Combine(m_UpgradeFolder, UpgradeOutputFile));
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "fail to write " + UpgradeOutputFile);
            }
        }
        #endregion Upgrade

        #region Service
        bool StopService()
        {
            if (string.IsNullOrEmpty(ServiceName))
            {
                return true;
            }
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName, string.IsNullOrEmpty(MachineName) ? "." : MachineName))
                {
                    m_Parent.AddMessage(string.Format("עוצר שירות {0}", ServiceName));
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "fail to stop service " + ServiceName);
                return Fail(string.Format("לא ניתן לעצור את השירות {0}", ServiceName));
            }
        }

        void StartService()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName, string.IsNullOrEmpty(MachineName) ? "." : MachineName))
                {
                    m_Parent.AddMessage(string.Format("מפעיל שירות {0}", ServiceName));
                    sc.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "fail to start service " + ServiceName);
                m_Parent.ShowErrorMessageBox(string.Format("לא ניתן להפעיל את השירות {0}", ServiceName));
            }
        }
        #endregion Service

        #region After Upgrade
        /// <summary>
        /// Each .dif file of the package patches the program's XML file of the same name without
        /// ".dif" (core.exe.config.dif patches core.exe.config), unless the settings file already
        /// holds its revision or the old version already had it.
        /// </summary>
        public void FixXmlFiles()
        {
            double ver = m_OldVersion == null ? 0 : m_OldVersion.Major + m_OldVersion.Minor * 0.0001;
            foreach (string dif in Directory.GetFiles(m_UpgradeFolder, "*.dif"))
            {
                string xmlFile = Path.Combine(m_ProgramFolder, Path.GetFileNameWithoutExtension(dif));
                if (!File.Exists(xmlFile))
                {
                    continue;
                }
                try
                {
                    XmlFileUpdater updater = new XmlFileUpdater(dif, xmlFile, ConfigRevisionXpath);
                    if (!updater.CheckVersion(ver) && updater.PatchFile())
                    {
                        m_Parent.AddMessage(string.Format("עודכן קובץ {0}", Path.GetFileName(xmlFile)));
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteException(ex, "fail to patch " + xmlFile);
                }
            }
        }

        /// <summary>
        /// The accounts are read from an Accounts folder (XmlAccountManager); account files that
        /// an older version kept in ApplicationData itself are moved into it.
        /// </summary>
        public void FixAccountsLocation()
        {
            string appData = Path.Combine(m_ProgramFolder, "ApplicationData");
            string accountsDir = Path.Combine(appData, "Accounts");
            foreach (string name in new string[] { "AceAccounts.ace", "AceExcelAccounts.xml" })
            {
                string oldFile = Path.Combine(appData, name);
                string newFile = Path.Combine(accountsDir, name);
                if (!File.Exists(oldFile) || File.Exists(newFile))
                {
                    continue;
                }
                try
                {
                    Directory.CreateDirectory(accountsDir);
                    File.Move(oldFile, newFile);
                    m_Parent.AddMessage(string.Format("הקובץ {0} הועבר ל {1}", name, accountsDir));
                }
                catch (Exception ex)
                {
                    Logger.WriteException(ex, "fail to move " + oldFile);
                }
            }
        }

        /// <summary>
        /// After a client upgrade the Excel add-in is registered again, the way the client does it,
        /// when the registrator and the add-in stand in the program folder.
        /// </summary>
        public void StartAceClientReg()
        {
            string registrator = Path.Combine(m_ProgramFolder, "adxregistrator.exe");
            if (TargetProgramName != "aceclient" || !File.Exists(registrator) || !File.Exists(Path.Combine(m_ProgramFolder, "AceExcelAddIn.dll")))
            {
                return;
            }
            StartProcess(registrator, "/install=\"AceExcelAddIn.dll\" /privileges=user");
        }

        /// <summary>
        /// Opens whatsnew.htm when this package brought a new one and someone may read it.
        /// </summary>
        public void StartRunWhatsNew()
        {
            if (!string.IsNullOrEmpty(ServiceName))
            {
                return;
            }
            UpgFileInfo whatsNew = m_PerformedList.Find(f => f.Action == UpgFileInfo.FileAction.Copy && string.Compare(f.FileSimpleName, "whatsnew.htm", true) == 0);
            if (whatsNew != null)
            {
                try
                {
                    Process.Start(whatsNew.FullFileName);
                }
                catch (Exception ex)
                {
                    Logger.WriteException(ex, "fail to open " + whatsNew.FullFileName);
                }
            }
        }

        /// <summary>
        /// A service is started again. A program is started from its folder with the arguments
        /// TalsaDex did not use itself, and with "-lay file" when -upglay named a layout, in place of
        /// the "-lay file" among them (the program's own, passed on after an earlier upgrade).
        /// </summary>
        public void RerunTargetProgram(List<string> args)
        {
            if (!string.IsNullOrEmpty(ServiceName))
            {
                StartService();
                return;
            }
            List<string> progArgs = new List<string>(args);
            if (!string.IsNullOrEmpty(UpgLayoutFile))
            {
                int lay = progArgs.FindIndex(a => string.Compare(a, "-lay", true) == 0);
                if (lay >= 0)
                {
                    progArgs.RemoveRange(lay, Math.Min(2, progArgs.Count - lay));
                }
                progArgs.Add("-lay");
                progArgs.Add(UpgLayoutFile);
            }
            if (!StartProcess(m_TargetExe, UpgradeManager.ArgsToString(progArgs.ToArray())))
            {
                m_Parent.ShowErrorMessageBox(string.Format("לא ניתן להפעיל את {0}", m_TargetExe));
            }
        }

        bool StartProcess(string file, string args)
        {
            try
            {
                m_Parent.AddMessage(string.Format("מפעיל {0} {1}", Path.GetFileName(file), args));
                ProcessStartInfo psi = new ProcessStartInfo(file, args);
                psi.UseShellExecute = false;
                psi.WorkingDirectory = m_ProgramFolder;
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, string.Format("fail to start {0} {1}", file, args));
                return false;
            }
        }
        #endregion After Upgrade
    }
}
