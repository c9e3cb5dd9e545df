/*
 * Runs a background thread that periodically deletes files matching semicolon-separated patterns
 * from AceFile.Instance.RunDir and AceFile.Instance.UserAppData. Initialize stores the settings in
 * static fields that the thread reads on each pass. Each pass collects the matching files, sorts
 * them oldest first, and marks files for deletion under an age rule, a count rule and a total-size
 * rule. The marks go into one dictionary keyed by full path, so a file hit by several rules is
 * deleted once. Marked files are deleted unless accessed in the last 30 seconds, then the thread
 * sleeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Lanralin
{
    public static class AceFileCleaner
    {
        static List<string> Files = null;
        static bool IncludeSubDirectories = false;
        static TimeSpan MaxTime = TimeSpan.MinValue;
        static int MaxCount = 0;
        static long MaxSize = 0L;

        public static bool Initialize(string files, bool subdir, TimeSpan timespan, int count, long size)
        {
            // A null pattern list defaults to "*.log"; each ';'-separated entry is used as a
            // GetFiles search pattern.
            if (files == null) files = "*.log";
            Files = new List<string>(files.Split(';'));
            IncludeSubDirectories = subdir;
            MaxTime = timespan;
            MaxCount = count;
            MaxSize = size;
            // With count and size limits of zero or less, a span under one hour counts as no
            // limit; for example 30 minutes, 0, 0 returns false and no thread is started.
            if (MaxTime.TotalHours < 1 && MaxCount <= 0 && MaxSize <= 0) return false;

            System.Threading.Thread thread = new System.Threading.Thread(CleanupThread);
            thread.Name = "FileCleanup";
            // Background, so this endless loop does not keep the process alive at shutdown.
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        static void CleanupThread()
        {
            while (true)
            {
                try
                {
                    List<FileInfo> delFiles = new List<FileInfo>();
                    foreach (string file in Files)
                    {
                        DirectoryInfo dir = new DirectoryInfo(AceFile.Instance.RunDir);
                        // Both directories are searched for every pattern, with the subdirectory
                        // option applied to each.
                        delFiles.AddRange(dir.GetFiles(file, IncludeSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                        DirectoryInfo dir2 = new DirectoryInfo(AceFile.Instance.UserAppData);
                        delFiles.AddRange(dir2.GetFiles(file, IncludeSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                    }
                    // Oldest last-write time first; the count and size rules below depend on this
                    // order.
                    delFiles.Sort(delegate(FileInfo x, FileInfo y) {
                        return x.LastWriteTime.CompareTo(y.LastWriteTime);
                    });
                    Dictionary<string, FileInfo> delDct = new Dictionary<string, FileInfo>();
                    if (MaxTime.TotalHours > 0.0)
                    {
                        foreach(FileInfo df in delFiles)
                        {
                            if (df.LastWriteTime.Add(MaxTime) < DateTime.Now)
                                delDct[df.FullName] = df;
                        }
                    }

                    // Keeps the newest MaxCount files, e.g. 12 files with MaxCount 10 marks
                    // indices 0 and 1, the two oldest.
                    if (MaxCount > 0 && MaxCount < delFiles.Count)
                    {
                        for (int i = 0; i < delFiles.Count - MaxCount; i++)
                            delDct[delFiles[i].FullName] = delFiles[i];
                    }

                    if (MaxSize > 0)
                    {
                        long size = 0;
                        // Walks from newest to oldest, adding up lengths; once the total passes
                        // MaxSize, this file and every older one are marked. Sizes 4, 3, 5 MB
                        // newest first with an 8 MB limit give totals 4, 7, 12, so only the third
                        // is marked.
                        for(int i = delFiles.Count - 1; i >= 0; i--)
                        {
                            size += delFiles[i].Length;
                            if (size > MaxSize)
                                delDct[delFiles[i].FullName] = delFiles[i];
                        }
                    }
                    Logger.WriteInfo("AceFileCleanup: about to delete {0} files out of {1}", delDct.Count, delFiles.Count);
                    foreach (FileInfo df in delDct.Values)
                    {
                        // Files read within the last 30 seconds are skipped this pass and
                        // reconsidered on the next one.
                        if (df.LastAccessTime.AddSeconds(30) < DateTime.Now)
                        {
                            df.Delete();
                            Logger.WriteVerbose("AceFileCleanup: deleted file {0} (time={1})", df.FullName, df.LastWriteTime);
                        }
                    }
                    var sleep = MaxTime;
                    // Hours is the hours component, not the total, so a span such as exactly one
                    // day gives 0 and the pass sleeps one hour.
                    if (sleep.Hours < 1) sleep = new TimeSpan(1, 0, 0);
                    System.Threading.Thread.Sleep(sleep);
                }
                catch (Exception ex)
                {
                    // Any failure ends the current pass early; it is logged and the loop retries
                    // after an hour.
                    AceLogger.WriteException(ex, "Exception in File Cleanup thread");
                    System.Threading.Thread.Sleep(new TimeSpan(1, 0, 0));
                }
            }
        }
    }
}
