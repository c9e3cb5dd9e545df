using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Lanralin
{
    /// <summary>
    /// The program's log: every write goes through the Trace listeners that Init sets up. The file
    /// listener keeps the levels of FileVerbosity, the console and window listeners those of
    /// ScreenVerbosity. RenameType decides the file name for each run or day.
    /// </summary>
    public class Logger
    {
        public enum RenameType
        {
            /// <summary>A new file each run: prefix_yyyyMMdd_HHmmss.log.</summary>
            EveryRun,
            /// <summary>One file a day: prefix_yyyyMMdd.log.</summary>
            EveryDay,
            /// <summary>prefix.log; a file left by an earlier run is renamed after its last write time first.</summary>
            BeforeFileName,
            /// <summary>prefix.log; a file of an earlier day moves to prefix_ddd.log, so a week of files cycles.</summary>
            Cycle
        }

        /// <summary>
        /// On adds the managed memory in use to every line.
        /// </summary>
        public enum MemDebugMode { Off, On }

        protected const string FileListenerName = "LogFile";
        const string ConsoleListenerName = "Console";
        const string WindowListenerName = "Window";

        protected static string m_LogFileDir;
        protected static string m_LogFilePrefix;
        protected static RenameType m_RenameType = RenameType.EveryDay;
        protected static bool initialized_;
        protected static bool m_HasDefaultListeners;

        static SourceLevels m_FileVerbosity = SourceLevels.Information;
        static SourceLevels m_ScreenVerbosity = SourceLevels.Information;
        static DateTime m_FileDay = DateTime.MinValue;

        protected Logger() { }

        public static string LogFileName { get; private set; }
        public static bool Initialized { get { return initialized_; } }
        public static bool IsConsoleApp { get; private set; }
        /// <summary>True while an assert failure is being reported.</summary>
        public static bool InsideAssert { get; set; }
        public static MemDebugMode DebugMode { get; set; }

        public static RenameType FileRenameType
        {
            get { return m_RenameType; }
            set { m_RenameType = value; }
        }

        public static SourceLevels FileVerbosity
        {
            get { return m_FileVerbosity; }
            set { m_FileVerbosity = value; SetFilter(value, FileListenerName); }
        }

        public static SourceLevels ScreenVerbosity
        {
            get { return m_ScreenVerbosity; }
            set { m_ScreenVerbosity = value; SetFilter(value, ConsoleListenerName, WindowListenerName); }
        }

        static void SetFilter(SourceLevels level, params string[] names)
        {
            lock (Trace.Listeners)
            {
                foreach (string name in names)
                {
                    TraceListener l = Trace.Listeners[name];
                    if (l != null)
                        l.Filter = new EventTypeFilter(level);
                }
            }
        }

        public static void Init(RenameType renameType, string logFileDir, string logFilePrefix, bool isConsoleApp)
        {
            Init(renameType, logFileDir, logFilePrefix, isConsoleApp, null);
        }

        /// <summary>
        /// Logs to a file named after the program, in the program's folder.
        /// </summary>
        public static void Init(RenameType renameType, bool isConsoleApp)
        {
            Init(renameType, null, null, isConsoleApp, null);
        }

        /// <summary>
        /// As Init(renameType, isConsoleApp), and also shows the lines of ScreenVerbosity on the control.
        /// </summary>
        public static void Init(RenameType renameType, ILogControl control, bool isConsoleApp)
        {
            Init(renameType, null, null, isConsoleApp, control);
        }

        /// <summary>
        /// For a module loaded into another program: one file a day, and when that file is held by
        /// another process the name takes this process id.
        /// </summary>
        public static void InitShare(string logFileDir, string logFilePrefix, bool isConsoleApp)
        {
            Init(RenameType.EveryDay, logFileDir, logFilePrefix, isConsoleApp, null);
        }

        static void Init(RenameType renameType, string logFileDir, string logFilePrefix, bool isConsoleApp, ILogControl control)
        {
            lock (Trace.Listeners)
            {
                if (initialized_)
                    return;
                m_RenameType = renameType;
                m_LogFileDir = logFileDir ?? m_LogFileDir ?? AppDomain.CurrentDomain.BaseDirectory;
                m_LogFilePrefix = logFilePrefix ?? m_LogFilePrefix ?? ProgramName();
                IsConsoleApp = isConsoleApp;

                Trace.Listeners.Clear();
                Trace.Listeners.Add(new LanralinDefaultTraceListener());
                SetDefaultFileListener();
                if (isConsoleApp)
                    Trace.Listeners.Add(new CustomConsoleListener { Name = ConsoleListenerName, Filter = new EventTypeFilter(m_ScreenVerbosity) });
                if (control != null)
                    Trace.Listeners.Add(new WindowListener(control) { Name = WindowListenerName, Filter = new EventTypeFilter(m_ScreenVerbosity) });
                Trace.AutoFlush = true;
                m_HasDefaultListeners = true;
                initialized_ = true;
            }
        }

        static string ProgramName()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            return entry != null ? entry.GetName().Name : Process.GetCurrentProcess().ProcessName;
        }

        /// <summary>
        /// (Re)opens the log file of m_LogFileDir, m_LogFilePrefix and m_RenameType for today.
        /// </summary>
        protected static void SetDefaultFileListener()
        {
            lock (Trace.Listeners)
            {
                CloseFileListener();
                Directory.CreateDirectory(m_LogFileDir);
                DateTime now = DateTime.Now;
                string name = m_LogFilePrefix;
                if (m_RenameType == RenameType.EveryRun)
                    name += now.ToString("_yyyyMMdd_HHmmss");
                else if (m_RenameType == RenameType.EveryDay)
                    name += now.ToString("_yyyyMMdd");
                string path = Path.Combine(m_LogFileDir, name + ".log");
                if (File.Exists(path))
                {
                    DateTime last = File.GetLastWriteTime(path);
                    if (m_RenameType == RenameType.BeforeFileName && m_FileDay == DateTime.MinValue)
                        MoveOld(path, name + last.ToString("_yyyyMMdd_HHmmss"));
                    else if (m_RenameType == RenameType.Cycle && last.Date < now.Date)
                        MoveOld(path, name + "_" + last.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture));
                }
                CustomTextWriterListener listener;
                try
                {
                    listener = new CustomTextWriterListener(path, FileListenerName);
                }
                catch (IOException)
                {
                    // The file is held by another process of the same program.
                    path = Path.Combine(m_LogFileDir, name + "_" + Process.GetCurrentProcess().Id + ".log");
                    listener = new CustomTextWriterListener(path, FileListenerName);
                }
                listener.Filter = new EventTypeFilter(m_FileVerbosity);
                Trace.Listeners.Add(listener);
                LogFileName = path;
                m_FileDay = now.Date;
            }
        }

        static void MoveOld(string path, string oldName)
        {
            string old = Path.Combine(Path.GetDirectoryName(path), oldName + ".log");
            if (File.Exists(old))
                File.Delete(old);
            File.Move(path, old);
        }

        static void CloseFileListener()
        {
            TraceListener l = Trace.Listeners[FileListenerName];
            if (l == null)
                return;
            Trace.Listeners.Remove(l);
            lock (l)
                l.Close();
        }

        public static void WriteCritical(string fmt, params object[] args) { Write(TraceEventType.Critical, fmt, args); }
        public static void WriteError(string fmt, params object[] args) { Write(TraceEventType.Error, fmt, args); }
        public static void WriteWarning(string fmt, params object[] args) { Write(TraceEventType.Warning, fmt, args); }
        public static void WriteInfo(string fmt, params object[] args) { Write(TraceEventType.Information, fmt, args); }
        public static void WriteVerbose(string fmt, params object[] args) { Write(TraceEventType.Verbose, fmt, args); }

        /// <summary>
        /// Logs the exception with its stack at Error level and returns the text written.
        /// </summary>
        public static string WriteException(Exception ex)
        {
            return WriteException(ex, null, TraceEventType.Error);
        }

        public static string WriteException(Exception ex, string s)
        {
            return WriteException(ex, s, TraceEventType.Error);
        }

        public static string WriteException(Exception ex, string s, TraceEventType level)
        {
            string text = string.IsNullOrEmpty(s) ? ex.ToString() : s + ": " + ex;
            Write(level, text, null);
            return text;
        }

        public static string WriteVerboseException(Exception ex)
        {
            return WriteException(ex, null, TraceEventType.Verbose);
        }

        public static string WriteVerboseException(Exception ex, string s)
        {
            return WriteException(ex, s, TraceEventType.Verbose);
        }

        /// <summary>
        /// Like Trace.WriteLine: written by every listener whatever its level.
        /// </summary>
        public static void WriteLine(string fmt, params object[] args)
        {
            string line = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " [-] " + Format(fmt, args);
            foreach (TraceListener l in Listeners())
                lock (l)
                    l.WriteLine(line);
        }

        /// <summary>
        /// Writes the text to the log file only, whatever FileVerbosity is.
        /// </summary>
        public static void AddToLogFile(string s)
        {
            TraceListener l = Trace.Listeners[FileListenerName];
            if (l != null)
                lock (l)
                    l.WriteLine(s);
        }

        static string Format(string fmt, object[] args)
        {
            return args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
        }

        static TraceListener[] Listeners()
        {
            lock (Trace.Listeners)
            {
                var ls = new TraceListener[Trace.Listeners.Count];
                Trace.Listeners.CopyTo(ls, 0);
                return ls;
            }
        }

        static void Write(TraceEventType level, string fmt, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                // Text without arguments is written as it is, braces included.
                args = new object[] { fmt };
                fmt = "{0}";
            }
            if (DebugMode != MemDebugMode.Off)
                fmt += " [mem " + (GC.GetTotalMemory(false) >> 10) + "K]";
            if (initialized_ && DateTime.Now.Date != m_FileDay && (m_RenameType == RenameType.EveryDay || m_RenameType == RenameType.Cycle))
                SetDefaultFileListener();
            var cache = new TraceEventCache();
            string source = AppDomain.CurrentDomain.FriendlyName;
            foreach (TraceListener l in Listeners())
            {
                lock (l)
                {
                    l.TraceEvent(cache, source, level, 0, fmt, args);
                    if (Trace.AutoFlush)
                        l.Flush();
                }
            }
        }

        public static void Flush()
        {
            foreach (TraceListener l in Listeners())
                lock (l)
                    l.Flush();
        }

        /// <summary>
        /// Closes the log file; a later Init opens one again.
        /// </summary>
        public static void CloseLogFile()
        {
            lock (Trace.Listeners)
            {
                CloseFileListener();
                m_FileDay = DateTime.MinValue;
                initialized_ = false;
            }
        }

        /// <summary>
        /// Called by a listener after it reported an assert failure: the failure reaches the disk at once.
        /// </summary>
        public static void OnFail(TraceListener listener)
        {
            lock (listener)
                listener.Flush();
        }
    }
}
