/*
 * Backs up, applies and restores the files of an upgrade, where each UpgFileInfoList entry gives a
 * path relative to a source root and a destination root. DoBackUpAction copies each listed file
 * that exists in the program folder into a backup folder and sets IsBackUp. For entries that are
 * not deletes, it also removes the original. DoUpgradeActions then copies or deletes each file in
 * the program folder and returns the entries it completed. RestoreUpgratedFiles extracts a backup
 * zip and copies back every entry marked IsBackUp. All three refuse any path that resolves outside
 * its root and stop at the first failure.
 */
using System;
using System.IO;
using System.IO.Compression;


namespace TalsaDex
{
    public class UpgFileManager
    {
        #region Data Members
        /// <summary>
        /// Parent form that receives the progress messages, supplies the program name for dialog
        /// titles and owns the retry dialogs.
        /// </summary>
        TalsaDex m_Parent;
        #endregion 

        #region Constructor
        public UpgFileManager(TalsaDex parent)
        {
            m_Parent = parent;
            // With 5, a retried copy or delete makes up to 5 attempts and shows 5 dialogs, one
            // after each failure including the last. The do-while loops still make one attempt
            // when this is 0 or negative.
            MaxActionTries = 5;
        }
        #endregion

        #region Properties
        public int MaxActionTries { get; set; }

        #endregion

        #region Methods
        //
        // DoUpgradeActions
        // sourceDir - the path to the new files directory
        // destDir - the destination folder (current EXE fodler)
        // 
        // The files are compared and syrnchronized by their order in the 
        // file list
        public bool DoUpgradeActions(string sourceDir, string destDir, UpgFileInfoList list,
            out UpgFileInfoList performedList)
        {
            // Created before any check, so the caller gets an empty list on early failure. If the
            // method returns false partway, the list holds the entries already applied, in order.
            performedList = new UpgFileInfoList();

            if (!Directory.Exists(sourceDir) || !Directory.Exists(destDir))
            {
                m_Parent.AddMessage("השדרוג נכשל, מחיצה לא חוקית");
                return false;
            }

            //
            // We need the comparision by order, because all the files are relative to 
            // the root directory. So it possible that we will need to 
            // copy a file from "A" to a directory "Exec" and from "B" to "Exec"
            // And it will be difficult to recognize because the file name is 
            // the same
            //
            for (int i = 0; i < list.Count; i++)
            {
                UpgFileInfo upgFile = list[i];
                if (!NeedToPerformFile(upgFile))
                    continue; // protection

                // Entries with no action are skipped and are not added to performedList.
                if (upgFile.Action == UpgFileInfo.FileAction.None)
                    continue;

                string relPath = upgFile.FileRelativePath;

                // Path.Combine returns relPath unchanged when it is rooted, so these paths can
                // leave the roots; the check below catches that.
                string newFilePath = Path.Combine(sourceDir, relPath);
                string curFilePath = Path.Combine(destDir, relPath);

                // A relPath such as "..\x.dll" resolves above destDir and aborts the whole run.
                // Files already changed stay changed and are listed in performedList.
                if (!IsPathInFolder(sourceDir, newFilePath) || !IsPathInFolder(destDir, curFilePath))
                {
                    m_Parent.AddMessage("השדרוג נכשל, מחיצה לא חוקית");
                    return false;
                }

                bool bSucceed = false;

                switch (upgFile.Action)
                {
                    case UpgFileInfo.FileAction.Copy:
                    // Any action other than Delete is treated as a copy.
                    default:
                        // CopyFile does not overwrite, so this only succeeds when the destination
                        // is absent. DoBackUpAction removes the original of every non-delete entry
                        // first.
                        bSucceed = CopyFileRetry(newFilePath, curFilePath);
                        break;

                    case UpgFileInfo.FileAction.Delete:
                        // A file that is already missing counts as deleted.
                        bSucceed = DeleteFileRetry(curFilePath);
                        break;
                }

                if (bSucceed) // add to the performed actions
                    performedList.Add(upgFile);
                else
                    return false;

                // Lets the form redraw its message list between files, since the loop runs on the
                // UI thread.
                System.Windows.Forms.Application.DoEvents();
            }

            return true;
        }

        public bool RestoreUpgratedFiles(string zipFile, string targetDir, UpgFileInfoList list)
        {
            m_Parent.AddMessage("משחזר קבצים...");
            if (!File.Exists(zipFile))
            {
                m_Parent.AddMessage("לא נמצא קובץ השחזור");
                return false;
            }

            string sourceDir = Path.GetDirectoryName(zipFile);
            // The backup is extracted into a "Restore" folder next to the zip file, and that
            // folder is used as the copy source.
            sourceDir = Path.Combine(sourceDir, "Restore");

            if (!Upgrade.ExtractNotSecuredFile(zipFile, sourceDir))
            {
                m_Parent.AddMessage("לא ניתן לפתוח קובץ השחזור");
                return false;
            }

            for (int i = 0; i < list.Count; i++)
            {
                UpgFileInfo upgFile = list[i];
                // Only entries whose backup copy succeeded in DoBackUpAction are restored, so pass
                // the same list that method marked.
                if (! upgFile.IsBackUp)
                    continue; // protection

                string relPath = upgFile.FileRelativePath;

                string backUpedfile = Path.Combine(sourceDir, relPath);
                string curFilePath = Path.Combine(targetDir, relPath);

                if (!IsPathInFolder(sourceDir, backUpedfile) || !IsPathInFolder(targetDir, curFilePath))
                {
                    m_Parent.AddMessage("השדרוג נכשל, מחיצה לא חוקית");
                    return false;
                }

                // No retry here, and CopyFile does not overwrite, so a file still present in
                // targetDir makes the restore fail.
                if (!CopyFile(backUpedfile, curFilePath))
                    return false;
            }

            try
            {  
                // Removing the extracted folder is best effort; a failure does not change the
                // result. When a copy fails, the method returns before this step and the folder
                // stays.
                Directory.Delete(sourceDir, true);
            }
            catch
            {}

            return true;
        }

        // DoBackup
        //
        public bool DoBackUpAction(string sourceDir, string targetDir, UpgFileInfoList list)
        {
            if (!Directory.Exists(sourceDir) || !Directory.Exists(targetDir))
            {
                m_Parent.AddMessage("השדרוג נכשל, מחיצה לא חוקית");
                return false;
            }

            for (int i = 0; i < list.Count; i++)
            {
                UpgFileInfo upgFile = list[i];

                // Files that are about to be deleted still need a backup so they can be restored
                // on cancel. They are copied without retry and are left in place for the later
                // delete.
                bool bDelete = (upgFile.Action == UpgFileInfo.FileAction.Delete);

                string relPath = upgFile.FileRelativePath;

                string sourcefile = Path.Combine(sourceDir, relPath);
                string destfile = Path.Combine(targetDir, relPath);

                if (!IsPathInFolder(sourceDir, sourcefile) || !IsPathInFolder(targetDir, destfile))
                {
                    m_Parent.AddMessage("השדרוג נכשל, מחיצה לא חוקית");
                    return false;
                }

                // Listed files that are absent from the program folder are not backed up, and
                // their IsBackUp keeps its earlier value.
                if(File.Exists(sourcefile))
                { 
                    // file exists, copy to backup directory

                    if (bDelete)
                    {
                        // A backup copy is mandatory on delete, The file is deleted 
                        // from programs directory, and will be restored on cancel
                        
                        // Do not retry on delete file fail
                        upgFile.IsBackUp = CopyFile(sourcefile, destfile);
                        if (!upgFile.IsBackUp)
                            return false;
                    }
                    else
                    {
                        // Do retry
                        upgFile.IsBackUp = CopyFileRetry(sourcefile, destfile);
                        // After the backup, the original is removed so the later copy can place
                        // the new file without overwriting. The result of that delete is not
                        // checked, and the message is written either way.
                        if (!upgFile.IsBackUp)
                            return false;

                        // Delete the original file
                        // It is becase the difference between
                        // programs directory and the new version 
                        DeleteFileRetry(sourcefile);
                        m_Parent.AddMessage(string.Format("קובץ אחרי גיבוי נמחק {0}", sourcefile));
                    }
                }
            }

            // Delete the temp files (used for copy)
            DeleteTempFiles(sourceDir);

            return true;
        }


        /// <summary>
        /// The title carries the try number when it is above 0. The retry loops pass 1 and up. The
        /// box is shown with a timeout of 10 and a single button.
        /// </summary>
        void ShowCopyRetryDialog(string fname, int tryNo)
        {
            string title = string.Format("שדרוג {0}", m_Parent.ProgHebName);

            if (tryNo > 0)
                title = string.Format("שדרוג {0} ({1})", m_Parent.ProgHebName, tryNo);

            string text = string.Format("לא ניתן להעתיק את הקובץ {0}. ייתכן שהקובץ בשימוש", fname);
            string okButtonCaption = "נסה שנית";
            const int timeout = 10; // 10 seconds;

            TimedMessageBox.Show(m_Parent, title, text, timeout, okButtonCaption);
        }

        /// <summary>
        /// Same as the copy dialog, but with the delete text.
        /// </summary>
        void ShowDeleteRetryDialog(string fname, int tryNo)
        {
            string title = string.Format("שדרוג {0}", m_Parent.ProgHebName);

            if (tryNo > 0)
                title = string.Format("שדרוג {0} ({1})", m_Parent.ProgHebName, tryNo);

            string text = string.Format("לא ניתן למחוק את הקובץ {0}, ייתכן שהקובץ בשימוש", fname);
            string okButtonCaption = "נסה שנית";
            const int timeout = 10; // 10 seconds;

            TimedMessageBox.Show(m_Parent, title, text, timeout, okButtonCaption);
        }

        bool NeedToPerformFile(UpgFileInfo upgFile)
        {
            return true;
        }

        /// <summary>
        /// Example: baseDir "C:\App" becomes "C:\App\". "C:\App\bin\a.dll" passes, while
        /// "C:\AppOld\a.dll" and "C:\App" itself fail. The match ignores case, and an empty or null
        /// baseDir means the current directory. Any exception thrown while resolving the paths
        /// yields false.
        /// </summary>
        static bool IsPathInFolder(string baseDir, string path)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? Directory.GetCurrentDirectory() : baseDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true on the first successful copy. Otherwise a dialog is shown after each failed
        /// attempt, up to MaxActionTries attempts.
        /// </summary>
        bool CopyFileRetry(string source, string dest)
        {
            int retry = 0;
            do
            {
                if (CopyFile(source, dest))
                    return true;

                ShowCopyRetryDialog(dest, retry + 1);

                retry++;
            }
            while(retry < MaxActionTries);

            return false; 
        }

        /// <summary>
        /// Same loop as CopyFileRetry, but around DeleteFile.
        /// </summary>
        bool DeleteFileRetry(string source)
        {
            int retry = 0;
            do
            {
                if (DeleteFile(source))
                    return true;

                ShowDeleteRetryDialog(source, retry + 1);

                retry++;
            }
            while (retry < MaxActionTries);

            return false;
        }
        
        public bool CopyFile(string source, string dest)
        {
            GetTempFileName(source);

            try
            {
                string fileName = Path.GetFileName(source);

                m_Parent.AddMessage(string.Format("מעתיק קובץ {0}", fileName));

                // A missing source is a failure here, unlike DeleteFile, which treats a missing
                // file as success.
                if (!File.Exists(source))
                {
                    m_Parent.AppendMessage(" (קובץ לא קיים)");
                    return false;
                }

                string dir = Path.GetDirectoryName(dest);
                if(!Directory.Exists(dir))
                {
                    // Creates any missing subfolders for nested relative paths before copying.
                    Directory.CreateDirectory(dir);
                }

                // The two-argument File.Copy throws if dest exists. The catch below then logs the
                // error and returns false.
                File.Copy(source, dest);

                m_Parent.AppendMessage(" (הצליח)");

                return true;
            }
            catch(Exception ex)
            {
                m_Parent.AppendMessage(" (נכשל)");

                Lanralin.Logger.WriteException(ex, "Copy file fail "  + source);
                return false;
            }
        }

        bool DeleteFile(string source)
        {
            try
            {
                string fileName = Path.GetFileName(source);
                m_Parent.AddMessage(string.Format("מוחק קובץ {0}", fileName));

                // Treating a missing file as deleted makes repeated deletes succeed.
                if (!File.Exists(source))
                {
                    m_Parent.AppendMessage(" (לא קיים)");
                    return true;
                }

                File.Delete(source);
                m_Parent.AppendMessage(" (הצליח)");
                return true;
            }
            catch (Exception ex)
            {
                m_Parent.AppendMessage(" (נכשל)");

                Lanralin.Logger.WriteException(ex, "Delete file fail " + source);
                return false;
            }
        }

        public static string TempFolder
        {
            get
            {
                return "Temp";
            }
        }
        
        /// <summary>
        /// For "C:\App\a.dll", tries "C:\App\a.tmpcpy", then "a1.tmpcpy" through "a99.tmpcpy", and
        /// returns the first name with no existing file. The file is not created. The old extension
        /// is dropped, so "a.dll" and "a.exe" share candidates.
        /// </summary>
        public static string GetTempFileName(string fname)
        {
            string dir = Path.GetDirectoryName(fname);
            string newext = ".tmpcpy"; //temp copy
            string oldExtNoDot = Path.GetFileNameWithoutExtension(fname);
            string oldFileNoExt = Path.Combine(dir, oldExtNoDot);

            int numTries = 100;
            string newFileName = "";
            // The search for a file name is not very progressive
            // The chance of failure is very small
            for (int i = 0; i < numTries; i++)
            {
                newFileName = string.Format("{0}{1}{2}", oldFileNoExt, (i == 0 ? "" : i.ToString()), newext);
                if (!File.Exists(newFileName))
                    return newFileName;
            }

            // When all 100 names are taken, falls back to Path.GetTempFileName, which creates an
            // empty file in the system temp folder.
            return Path.GetTempFileName();
        }

        public static bool DeleteTempFiles(string folder)
        {
            // files with ABC001.tmpcpy 

            try
            {
                // Searches only the top level of folder, not subfolders.
                string[] globtempfiles = Directory.GetFiles(folder, "*.tmpcpy");

                // The first delete that throws stops the loop. That error is logged and false is
                // returned, and later files are left in place.
                foreach (string tempFile in globtempfiles)
                    File.Delete(tempFile);

                return true;
            }
            catch (Exception ex)
            {
                Lanralin.Logger.WriteException(ex, "DeleteTempFiles from dir" + folder);
                return false;
            }
        }
        #endregion
    }

}
