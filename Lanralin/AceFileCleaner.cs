/*
 * Runs a background thread that periodically deletes files matching semicolon-separated wildcard
 * patterns from the application's run directory and its user application-data directory.
 * Initialize stores the settings in static fields and starts the thread. Each pass lists the
 * matching files, sorts them oldest first, and marks files by age, by count and by total size
 * before deleting them. A file is removed if any one of the three rules selects it.
 */
namespace Lanralin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using FensaVio;

    public static class AceFileCleaner
    {
        /// <summary>
        /// A null pattern string falls back to log files. The method returns false without starting
        /// a thread when no rule is active: the age limit is under one hour and neither count nor
        /// size is positive. Each call that returns true starts another thread, and all such
        /// threads read the same static fields.
        /// </summary>
        public static bool Initialize(string files, bool subdir, TimeSpan timespan, int count = 0, long size = 0L)
        {
            if (files == null)
            {
                files = "*.log";
            }
            Files = new List<string>(files.Split(';'));
            IncludeSubDirectories = subdir;
            MaxTime = timespan;
            MaxCount = count;
            MaxSize = size;
            if ((MaxTime.TotalHours < 1.0) && (MaxCount <= 0) && (MaxSize <= 0L))
            {
                return false;
            }
            Thread thread = new Thread(CleanupThread);
            thread.Name = "FileCleanup";
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        private static void CleanupThread()
        {
            while (true)
            {
                try
                {
                    List<FileInfo> fileList = new List<FileInfo>();
                    foreach (string str in Files)
                    {
                        DirectoryInfo runDir = new DirectoryInfo(AceFile.Instance.RunDir);
                        fileList.AddRange(runDir.GetFiles(str, IncludeSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                        DirectoryInfo userDir = new DirectoryInfo(AceFile.Instance.UserAppData);
                        fileList.AddRange(userDir.GetFiles(str, IncludeSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                    }
                    // The count and size rules below rely on this oldest-first order, in which
                    // index 0 is the least recently written file.
                    fileList.Sort((x, y) => x.LastWriteTime.CompareTo(y.LastWriteTime));
                    // Keyed by full path, so a file picked by several rules is deleted only once.
                    Dictionary<string, FileInfo> dictionary = new Dictionary<string, FileInfo>();
                    if (MaxTime.TotalHours > 0.0)
                    {
                        foreach (FileInfo file in fileList)
                        {
                            if ((file.LastWriteTime + MaxTime) < DateTime.Now)
                            {
                                dictionary[file.FullName] = file;
                            }
                        }
                    }
                    // Marks the oldest surplus files. With 7 files and MaxCount 5, indices 0 and 1
                    // are marked.
                    if ((MaxCount > 0) && (MaxCount < fileList.Count))
                    {
                        for (int i = 0; i < (fileList.Count - MaxCount); i++)
                        {
                            dictionary[fileList[i].FullName] = fileList[i];
                        }
                    }
                    if (MaxSize > 0L)
                    {
                        long totalSize = 0L;
                        // Walks from newest to oldest, summing lengths. Once the running total
                        // passes MaxSize, that file and every older one is marked. With MaxSize
                        // 100 and newest-first sizes 40, 50 and 30, the totals are 40, 90 and 120,
                        // so only the oldest file goes.
                        for (int j = fileList.Count - 1; j >= 0; j--)
                        {
                            totalSize += fileList[j].Length;
                            if (totalSize > MaxSize)
                            {
                                dictionary[fileList[j].FullName] = fileList[j];
                            }
                        }
                    }
                    Logger.WriteInfo("AceFileCleanup: about to delete {0} files out of {1}", new object[] { dictionary.Count, fileList.Count });
                    foreach (FileInfo file in dictionary.Values)
                    {
                        // Files accessed within the last 30 seconds are left for a later pass,
                        // although the log line above still counted them.
                        if (file.LastAccessTime.AddSeconds(30.0) < DateTime.Now)
                        {
                            file.Delete();
                            Logger.WriteVerbose("AceFileCleanup: deleted file {0} (time={1})", new object[] { file.FullName, file.LastWriteTime });
                        }
                    }

                    TimeSpan timeSpan = MaxTime;
                    if (timeSpan.Hours < 1)
                        timeSpan = new TimeSpan(1, 0, 0);
                    Thread.Sleep(timeSpan);
                }
                catch (Exception exception)
                {
                    // Any exception, such as a locked file during Delete, ends this pass early.
                    // The loop then logs it, waits an hour and starts a fresh pass.
                    AceLogger.WriteException(exception, "Exception in File Cleanup thread");
                    Thread.Sleep(new TimeSpan(1, 0, 0));
                }
            }
        }


        private static List<string> Files = null;
        private static bool IncludeSubDirectories = false;
        private static TimeSpan MaxTime = TimeSpan.MinValue;
        private static int MaxCount = 0;
        private static long MaxSize = 0L;
    }
}
