/*
 * Detects when one file changes by comparing its last write time and length with the values from
 * the previous check, and can extract that file as a zip archive into the run directory.
 * Initialize sets the path, CheckForNewFile is then polled, and with AutoProcess set a detected
 * change runs DoProcess before the new values are stored.
 */
using System;
using System.IO;

using Lanralin;

namespace Lanralin.Core
{
    public class CoreFileInfo
    {
        public string FileName { get; private set; }
        public string NotificationMsg { get; private set; }
        public bool AutoProcess { get; private set; }

        /// <summary>
        /// Starts at MinValue, so the first check on an existing file normally reports it as new.
        /// </summary>
        private DateTime LastFileTime = DateTime.MinValue;
        private long LastFileSize;

        public void Initialize(string file, string notify, bool autoProcess=false)
        {
            FileName = file;
            NotificationMsg = notify;
            AutoProcess=autoProcess;
        }
        public bool CheckForNewFile()
        {
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
                return false;

            try
            {
                FileInfo fileInfo = new FileInfo(FileName);
                DateTime lastFileTime = fileInfo.LastWriteTime;
                
                long lastFileSize = fileInfo.Length;

                if (lastFileTime == LastFileTime && lastFileSize == LastFileSize)
                    return false;

                if(AutoProcess)
                    DoProcess();

                // The values are stored only after processing. If DoProcess throws, the error is
                // logged and false is returned, so the same change is detected again on the next
                // call.
                LastFileTime = lastFileTime;
                LastFileSize = lastFileSize;
                return true;
            }
            catch (Exception exc)
            {
                AceLogger.WriteException(exc, string.Format("CoreFileInfo.CheckForNewFile error for file {0}", FileName));
            }

            return false;
        }
        public void DoProcess()
        {
            Logger.WriteInfo("Process file {0} ...", FileName);
            CoreBase.ExtractZip(FileName, AceFile.Instance.RunDir, new string[] { @"(^|/)tlhol\.xml$", @"\.sec$" });
        }
    }
}
