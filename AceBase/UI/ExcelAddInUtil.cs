/*
 * Checks for the Excel add-in, offers to install it and locates its files. Detection scans the
 * display names of the machine's uninstall registry entries in both the 32-bit and 64-bit views.
 * Installation runs the setup package from the run directory. GetAddinIstallFolder looks for the
 * add-in library in three fixed folders before asking the user.
 */
using Lanralin;
using FensaVio;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
#pragma warning disable CS0618

namespace Solvelin.Ace.UI
{
    public class ExcelAddInUtil
    {
        const string ADDIN_NAME = "AceExcelAddIn";
        const string ADDIN_SETUP_FILE = "AceExcelAddInSetup.msi";

        /// <summary>
        /// Returns true only when the add-in is already installed. When it is missing, the user is
        /// asked yes or no, the installer may be started, and false is returned either way.
        /// </summary>
        public static bool ChechkAndInstallAddin()
        {
            if (!IsAddinInstalled())
            {
                if (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.Yes, "הרצת תוכנת אקסל", " תוסף התוכנה עבור אקסל אינו מתוקן, האם להתקין?") == AceMessageBoxResult.Yes)
                {
                    InstallAddin();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The local-machine uninstall key is checked in the 32-bit view and then in the 64-bit
        /// view. A match in either counts.
        /// </summary>
        public static bool IsAddinInstalled()
        {
            string uninst = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            if (IsAddinInstalled(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(uninst)))
            {
                return true;
            }
            if (IsAddinInstalled(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(uninst)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null base key, as when the uninstall key can't be opened, counts as not installed.
        /// </summary>
        static bool IsAddinInstalled(RegistryKey baseKey)
        {
            if (baseKey == null) 
                return false;
            var SoftwareKey = baseKey;
            // Subkeys without a DisplayName give a null Application and are skipped by the match
            // below.
            var appslt = SoftwareKey.GetSubKeyNames().Select(a => new { App = a, Key = SoftwareKey.OpenSubKey(a) }).Select(a => new { Application = a.Key.GetValue("DisplayName") }).ToList();
            // ADDIN_NAME is used as a regex pattern, so it matches anywhere in the display name,
            // ignoring case.
            var addin = appslt.Find((c) => { return c.Application != null && Regex.IsMatch(c.Application.ToString(), ADDIN_NAME, RegexOptions.IgnoreCase); });
            return (addin != null);
        }

        /// <summary>
        /// Uses the run directory, or the current directory if that is empty. If the package is
        /// absent, a message is shown and nothing runs.
        /// </summary>
        public static void InstallAddin()
        {
            string dir = AceFile.Instance.RunDir;
            if (string.IsNullOrEmpty(dir))
            {
                dir = Environment.CurrentDirectory;
            }
            var path = Path.Combine(dir, GetExceAddinMsiName());
            if (File.Exists(path))
            {
                Misc.RunProcess(path, false);
            }
            else
            {
                AceMessageBox.Show("התקנת תוסף לאקסל", "תוסף התוכנה עבור אקסל אינו קיים במחיצת התוכנה...");
            }
        }

        static string GetExceAddinMsiName()
        {
            return ADDIN_SETUP_FILE;
        }

        /// <summary>
        /// Returns the first of three fixed folders that holds the add-in library. If none does,
        /// silent returns null; otherwise the user picks a folder, and cancelling returns null.
        /// </summary>
        public static string GetAddinIstallFolder(bool silent = false)
        {
            var addInFileName = "AceExcelAddIn.dll";

            var path = @"C:\LanralinZ\AceExcelAddIn";
            if (File.Exists(Path.Combine(path, addInFileName)))
            {
                return path;
            }

            path = @"C:\Program Files (x86)\AddIns\AceExcelAddIn";
            if (File.Exists(Path.Combine(path, addInFileName)))
            {
                return path;
            }

            path = @"C:\Program Files\AddIns\AceExcelAddIn";
            if (File.Exists(Path.Combine(path, addInFileName)))
            {
                return path;
            }

            if (silent)
                return null;

            var fd = new FolderBrowserDialog();
            fd.Description = @"לא נמצא התוסף לאקסל. יש לבחור את המחיצה בה הוא מותקן";
            if (fd.ShowDialog() == DialogResult.OK)
            {
                return fd.SelectedPath;
            }
            return null;
        }
    }
}
