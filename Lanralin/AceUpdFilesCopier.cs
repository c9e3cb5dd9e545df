/*
 * Copies files matching one or more '|'-separated patterns from a source directory to a
 * destination directory, each time a System.Threading.Timer fires. The constructor resolves
 * relative directories against the application base and creates the timer idle; Start arms it and
 * Stop disarms it. On each tick the matching files are listed, and those whose destination copy
 * already has the same length and last-write time are skipped. The rest are copied through a
 * temporary file beside the destination, and the owner is then told the destination path. Per-file
 * copy failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Lanralin
{
    public class AceUpdFilesCopier
    {
        Timer m_Timer;
        IDailyCopierOwner m_Owner;
        /// <summary>
        /// Timer period in milliseconds; it stays one minute unless Start(bool, int) replaces it.
        /// </summary>
        int m_Interval = 60 * 1000;
        string m_WorkDir = null;
        string m_SourceDirectory;
        string m_DestDirectory;
        /// <summary>
        /// The constructor always overwrites this default with its argument, even a null or empty
        /// one.
        /// </summary>
        string m_SearchPattern= "m2020*.*";

        #region Creation & Destruction
        /// <summary>
        /// The directory setters run before Initialize, and the timer is created without a due
        /// time, so no copy runs until Start is called.
        /// </summary>
        public AceUpdFilesCopier(IDailyCopierOwner owner, string sourceDirectory, string destDirectory, string searchPattern)
        {
            m_Owner = owner;
            SourceDirectory = sourceDirectory;
            DestDirectory = destDirectory;
            SearchPattern = searchPattern;
            Initialize();
        }
        #endregion

        #region Properties
        protected string WorkDirectory
        {
            get
            {
                if (m_WorkDir == null)
                {
                    // Resolved once and cached, so relative directories are taken from the
                    // application base, not the process's current directory.
                    m_WorkDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

                }
                return m_WorkDir;
            }
        }
        public string SourceDirectory
        {
            get { return m_SourceDirectory; }
            private set
            {
                // Null or empty input keeps the previous value (null at construction), and a value
                // equal to the stored one is skipped.
                if (
                    (string.IsNullOrEmpty(value))
                    || (value == m_SourceDirectory)
                    )
                    return;

                if (Path.IsPathRooted(value))
                {
                    m_SourceDirectory = value;
                }
                else
                {
                    // For example "upd" becomes the application base combined with "upd".
                    m_SourceDirectory = Path.Combine(WorkDirectory, value);
                }
            }
        }

        public string DestDirectory
        {
            get { return m_DestDirectory; }
            private set
            {
                if (
                    (string.IsNullOrEmpty(value))
                    || (value == m_DestDirectory)
                    )
                    return;

                if (Path.IsPathRooted(value))
                {
                    m_DestDirectory = value;
                }
                else
                {
                    m_DestDirectory = Path.Combine(WorkDirectory, value);
                }
            }
        }

        public string SearchPattern
        {
            get { return m_SearchPattern; }
            // Stored as given, with no check; GetDailyFiles splits it on '|'.
            private set { m_SearchPattern = value; }
        }
        #endregion

        #region Initialize & Start & Stop
        protected void Initialize()
        {
            TimerCallback callback = new TimerCallback(GetDailyFiles);
            // Both due time and period are Infinite, so the timer exists but never fires until
            // Start changes it.
            m_Timer = new Timer(callback, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start(bool immediate, int interval)
        {
            // The new interval is kept, so later Start(bool) calls reuse it.
            m_Interval = interval;
            Start(immediate);
        }

        public virtual void Start(bool immediate)
        {
            // Without immediate the first run waits one full interval.
            int initInterval = m_Interval;
            if (immediate)
            {
                initInterval = 0;
            }

            // Timer callbacks run on thread-pool threads, so if one copy round lasts longer than
            // the period, the next can start while it is still running.
            m_Timer.Change(initInterval, m_Interval);
        }

        public virtual void Start()
        {
            Start(false);
        }

        public virtual void Stop()
        {
            // This only stops future ticks; a round already running carries on.
            m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        #endregion

        #region GetDailyFiles
        /// <summary>
        /// Adapter with the TimerCallback signature; the state argument is ignored.
        /// </summary>
        protected void GetDailyFiles(object state)
        {
            GetDailyFiles();
        }

        /// <summary>
        /// Virtual so a subclass can change when a file counts as out of date.
        /// </summary>
        protected virtual bool NeedToCopyFile(FileInfo fi)
        {
            return NeedToCopyFile(fi, this.DestDirectory);
        }

        /// <summary>
        /// Returns true when the destination file is missing or differs in length or last-write
        /// time; equal size and timestamp count as already copied, whatever the contents. Any
        /// exception during the check is logged and answered with false, so the file is checked
        /// again on the next tick.
        /// </summary>
        public static bool NeedToCopyFile(FileInfo fi, string destDirectory)
        {
            try
            {
                string name = fi.Name;

                string destPath = Path.Combine(destDirectory, name);

                if (!File.Exists(destPath)) return true;

                FileInfo fiDest = new FileInfo(destPath);

                // For example a 2048-byte source against a 2048-byte destination written at a
                // different time still returns true.
                if ((fi.Length != fiDest.Length) || (fi.LastWriteTime != fiDest.LastWriteTime))
                    return true;
            }
            catch
            {
                AceLogger.WriteError("Fail to copy daily file {0}, [Operation = Check]", fi?.Name ?? "null");
                return false;
            }

            return false;
        }

        public void GetDailyFiles()
        {
            // "m2020*.*|*.dat" gives two searches; a file matching both patterns appears in the
            // list twice.
            string[] filterList = SearchPattern.Split('|');
            List<FileInfo> files = new List<FileInfo>();
            for (int i = 0; i < filterList.Length; i++)
            {
                // A missing or unreadable source directory adds nothing, so the round simply
                // copies no files.
                files.AddRange(GetFiles(SourceDirectory, filterList[i]));
            }


            for (int i = 0; i < files.Count; i++)
            {
                FileInfo f = files[i];
                if (NeedToCopyFile(f))
                {

                    // Only used to report the elapsed time when a copy fails.
                    DateTime Start = DateTime.Now;
                    Logger.WriteInfo("Start Copy Client daily file {0}", f.FullName);

                    string destPath = Path.Combine(DestDirectory, f.Name);
                    bool ret = TryCopyFile(f.FullName, destPath);
                    if (ret)
                    {
                        if (m_Owner != null)
                        {
                            // The owner hears only about successful copies, with the destination
                            // path, and on the timer's thread.
                            m_Owner.CoreDailyFileChanged(destPath);
                        }
                        Logger.WriteInfo("End Copy Ace file {0}", f.FullName);
                    }
                    else
                    {
                        AceLogger.WriteError("Failed to Copy Ace file {0} [{1} ms]", f.FullName, (DateTime.Now - Start).TotalMilliseconds);
                    }
                }
            }
        }
        #endregion

        #region File Copy
        /// <summary>
        /// Returns an empty list instead of throwing when the directory is missing or cannot be
        /// listed; a null or empty pattern lists every file, top directory only.
        /// </summary>
        public static List<FileInfo> GetFiles(string dir, string searchPattern)
        {
            List<FileInfo> files = new List<FileInfo>();
            if (!Directory.Exists(dir))
            {
                return files;
            }

            FileInfo[] daily;
            try
            {
                DirectoryInfo di = new DirectoryInfo(dir);
                if (!string.IsNullOrEmpty(searchPattern))
                {
                    daily = di.GetFiles(searchPattern);
                }
                else
                {
                    daily = di.GetFiles();
                }
            }
            catch
            {
                return files;
            }

            files.AddRange(daily);

            return files;
        }

        /// <summary>
        /// The source is copied under a temporary name first and only then moved onto the
        /// destination name, so a half-written copy never sits under that name. Returns false
        /// instead of throwing on any failure.
        /// </summary>
        public static bool TryCopyFile(string source, string dest)
        {
            string tempDest = GetTempFileName(dest);

            string directory = Path.GetDirectoryName(dest);
            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // File.Copy does not overwrite, which is why GetTempFileName picks a name that
                // does not exist yet.
                File.Copy(source, tempDest);
                if (File.Exists(dest))
                {
                    File.Delete(dest);
                }
                File.Move(tempDest, dest);

                //applies source.lastWritedTime
                DateTime srcFileLastWritedTime = File.GetLastWriteTime(source);
                // Sets the destination's last-write time to the source's, the value NeedToCopyFile
                // compares on later ticks.
                File.SetLastWriteTime(dest, srcFileLastWritedTime);

                return true;
            }
            catch
            {
                // Removes the temporary copy if one was made; errors during this cleanup are
                // ignored so the method still returns false.
                try
                {
                    if (File.Exists(tempDest))
                    {
                        File.Delete(tempDest);
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Builds the temporary name from the destination's name without its extension: "data.bin"
        /// tries "data.tmpcpy", then "data1.tmpcpy" up to "data99.tmpcpy". If all 100 exist it
        /// falls back to Path.GetTempFileName in the system temp folder.
        /// </summary>
        public static string GetTempFileName(string fname)
        {
            string path = Path.GetDirectoryName(fname);
            string ext = ".tmpcpy";
            string name = Path.GetFileNameWithoutExtension(fname);
            string tempFormat = Path.Combine(path, name);
            const int MaxTempCount = 100;
            string tempName = "";
            for (int i = 0; i < MaxTempCount; i++)
            {
                tempName = string.Format("{0}{1}{2}", tempFormat, i == 0 ? "" : i.ToString(), ext);
                if (!File.Exists(tempName))
                    return tempName;
            }

            return Path.GetTempFileName();
        }
        #endregion
    }
}
