/*
 * Trace listeners that send formatted trace events to the default debug output, the console, an
 * appended text file or an ILogControl. Each one has its own LogConcatHelper and the same
 * TraceEvent path: format the message, ask the helper whether to print it, write any summary text
 * the helper returns, then write a timestamped line with a one-letter level. The helper collapses
 * runs of identical messages: after a few repeats it goes silent and later emits a count of what
 * it held back. The Fail overrides write the failure, some with a stack listing from LogStack, and
 * call Logger.OnFail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Lanralin
{
    class LanralinDefaultTraceListener : DefaultTraceListener
    {
        public LanralinDefaultTraceListener()
        {
            Name = "LanralinDefault";
        }

        public override void Fail(string message, string detailMessage)
        {
            // InsideAssert stays true through the forwarding, base.Fail and Logger.OnFail, and is
            // cleared only after all of them return.
            Logger.InsideAssert = true;

            if (Logger.IsConsoleApp)
            {
                // In a console process no one can click the assert dialog, so base.Fail below only
                // writes the message.
                AssertUiEnabled = false;
            }
            else
            {
                // Only listeners registered after this one get Fail here, so they write their
                // failure output before base.Fail can block on the modal assert dialog.
                for (int cur = Trace.Listeners.IndexOf(this) + 1; cur < Trace.Listeners.Count; cur++)
                {
                    Trace.Listeners[cur].Fail(message, detailMessage);
                }
            }

            base.Fail(message, detailMessage);

            Logger.OnFail(this);

            Logger.InsideAssert = false;
        }

        public override void TraceEvent(TraceEventCache eventCache,
            string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            EventTypeFilter filter = null;
            string message;

            // An EventTypeFilter passes an event when its SourceLevels bits overlap the event
            // type; with no filter, or a filter of another type, every event passes.
            if ((filter = Filter as EventTypeFilter) == null ||
                (((int)filter.EventType & (int)eventType) != 0))
            {
                message = string.Format(format, args);
                // Repeats are compared on the formatted text before the timestamp is added, so the
                // same message at different times still matches.
                string log = m_Helper.GetLog(message);

                // null from the helper means a suppressed repeat; an empty string means there is
                // no summary to write first.
                if (log == null)
                {
                    return;
                }

                if (log != string.Empty)
                {
                    WriteLine(log);
                }
                // Line layout is the local timestamp, then the first letter of the level name in
                // brackets (Error gives [E], Warning gives [W]), then the message.
                WriteLine(String.Format("{0} [{1}] {2}",eventCache.DateTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                            Enum.GetName(typeof(TraceEventType), eventType)[0],
                                            message));
            }
        }

        private LogConcatHelper m_Helper = new LogConcatHelper();
    }

    class CustomConsoleListener : ConsoleTraceListener
    {
        public override void Fail(string message, string detailMessage)
        {
            // The failure goes through this listener's own TraceEvent as an Error, so the filter
            // and the repeat collapsing apply to it as to any other event.
            this.TraceEvent(new TraceEventCache(), "",
                            TraceEventType.Error, 0,
                            "!!!!!!!!!!!!!!!! FAIL !!!!!!!!!!!!!!! \n message: {0}, long message: {1}\n{2}",
                            message, detailMessage, LogConcatHelper.LogStack());
            Logger.OnFail(this);
        }

        public override void TraceEvent(TraceEventCache eventCache,
            string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            EventTypeFilter filter = null;
            string message;

            if ((filter = Filter as EventTypeFilter) == null ||
                (((int)filter.EventType & (int)eventType) != 0))
            {
                message = string.Format(format, args);
                string log = m_Helper.GetLog(message);

                if (log == null)
                {
                    return;
                }

                if (log != string.Empty)
                {
                    // Written straight to Console rather than through this listener's Writer.
                    Console.WriteLine(log);
                }
                Console.WriteLine(String.Format("{0} [{1}] {2}", eventCache.DateTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                            Enum.GetName(typeof(TraceEventType), eventType)[0],
                                            message));
            }
        }
        private LogConcatHelper m_Helper = new LogConcatHelper();
    }

    class CustomTextWriterListener : TextWriterTraceListener
    {
        /// <summary>
        /// Creates the file first when it is missing and sets its creation time, then opens it in
        /// append mode so earlier content is kept.
        /// </summary>
        public CustomTextWriterListener(string filename, string name)
        {
            Name = name;
            if (!File.Exists(filename))
            {
                using (File.Create(filename)) { };
                File.SetCreationTime(filename, DateTime.Now);
            }
            Writer = new StreamWriter(filename, true);
        }

        public override void Fail(string message, string detailMessage)
        {
            string loggedMessage = message;
            if (loggedMessage == null || loggedMessage.Length == 0)
            {
                loggedMessage = "Trace failed (Debug.Assert() dialog ignored?)";
            }
            // Both lines are written directly, bypassing the filter and m_Helper, so a failure is
            // never filtered out or collapsed.
            WriteLine(string.Format("{0} [E]  {1},  {2}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), loggedMessage, detailMessage));
            WriteLine(string.Format("!!!!!!!!!!! FAIL !!!!!!!!!!!!\n {0}, Details: {1}\n{2}",
                            message, detailMessage, LogConcatHelper.LogStack()));
            // Flushed at once so the failure is on disk before Logger.OnFail runs.
            Flush();

            // only in console mode, for service mode problem
            if (Logger.IsConsoleApp)
            {
                Logger.OnFail(this);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache,
            string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            EventTypeFilter filter = null;
            string message;

            if ((filter = Filter as EventTypeFilter) == null ||
                (((int)filter.EventType & (int)eventType) != 0))
            {
                message = string.Format(format, args);
                string log = m_Helper.GetLog(message);

                if (log == null)
                {
                    return;
                }

                if (log != string.Empty)
                {
                    WriteLine(log);
                }
                WriteLine(String.Format("{0} [{1}] {2}", eventCache.DateTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                            Enum.GetName(typeof(TraceEventType), eventType)[0],
                                            message));
            }
        }
        private LogConcatHelper m_Helper = new LogConcatHelper();
    }

    class WindowListener : TraceListener
    {
        private ILogControl ctrl;
        private LogConcatHelper m_Helper = new LogConcatHelper();

        public WindowListener(ILogControl control)
        {
            this.ctrl = control;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            EventTypeFilter filter = null;
            string message;

            if ((filter = Filter as EventTypeFilter) == null ||
                (((int)filter.EventType & (int)eventType) != 0))
            {
                message = string.Format(format, args);
                string log = m_Helper.GetLog(message);

                if (log == null)
                {
                    return;
                }

                if (log != string.Empty)
                {
                    WriteLine(log);
                }

                this.WriteLine(String.Format("{0} [{1}] {2}", eventCache.DateTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                            Enum.GetName(typeof(TraceEventType), eventType)[0],
                                            message));
            }
        }

        public override void WriteLine(string mesg)
        {
            // WriteLine adds no line break of its own; each call passes only the text to Write.
            this.Write(mesg);
        }

        public override void Write(string mesg)
        {
            // can NOT add Application.DoEvents() here
            // 'cause it will call backward HERE when calling Write() inside.....
            // because Write/WriteLine also called by Application.DoEvents() internally
            if (this.ctrl != null)
            {
                // With a null control the output is dropped without error.
                this.ctrl.LogWrite(mesg);
            }
        }

        public override void Fail(string message, string detailMessage)
        {
            // In a console process the failure is logged as an Error event with a stack listing;
            // otherwise the base TraceListener handling is used.
            if (Logger.IsConsoleApp)
            {
                TraceEvent(new TraceEventCache(), "",
                                TraceEventType.Error, 0,
                                "!!!!!!!!!!!!!!!! FAIL !!!!!!!!!!!!!!! \n message: {0}, long message: {1}\n{2}",
                                message, detailMessage, LogConcatHelper.LogStack());
                Logger.OnFail(this);
            }
            else
            {
                base.Fail(message, detailMessage);
            }
        }
    }

    /// <summary>
    /// Each listener owns its own instance, so runs of repeats are tracked separately per listener.
    /// </summary>
    public class LogConcatHelper
    {
        private const int maxEQCount = 5;       // 連續 N 筆相同的 Log 訊息,開始進入緊縮模式
        private const int maxEqSeconds = 10;    // 只有在 N sec 內才判斷為相同訊息 (process time 限定)
        private const int maxSilentSeconds = 60;   // 緊縮模式時，最長 N sec 才丟一次資訊

        /// <summary>
        /// m_EqLogCount counts repeats after the first occurrence; m_NumCollected counts lines held
        /// back since the last summary.
        /// </summary>
        private int m_EqLogCount = 0;
        private int m_NumCollected = 0;
        private bool m_ConcatMode = false;
        private string m_LastLog = string.Empty;
        private DateTime m_LastLogTime = DateTime.Now;
        private DateTime m_LastStartCollectTime = DateTime.Now;

        private string GetConcatText()
        {
            // The summary is stamped with the time of the latest repeat, not the time it is
            // written.
            return string.Format("{0} ..... {1} lines the same as above .....",m_LastLogTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                                          m_NumCollected);
        }

        /// <summary>
        /// Returns null to suppress log, an empty string to print it alone, or a summary line to
        /// print before it.
        /// </summary>
        public string GetLog(string log)
        {
            string result = string.Empty;
            TimeSpan durationTime = DateTime.Now - m_LastLogTime;

            // Matching ignores case, and the 10 second window is measured from the previous
            // repeat, not the first, because m_LastLogTime is refreshed on each match.
            if (durationTime.TotalSeconds < maxEqSeconds &&
                string.Compare(log, m_LastLog, true) == 0)
            {
                m_LastLogTime = DateTime.Now;
                m_EqLogCount++;

                // Example with one message sent six times in quick succession: call 1 resets the
                // counters, calls 2 to 5 raise m_EqLogCount to 4 and are printed, and call 6
                // reaches 5, returns null and switches on concat mode.
                if (m_EqLogCount >= maxEQCount)
                {
                    m_NumCollected++;
                    result = null;                      // flag it

                    // check if need to restart a silent time
                    if (m_ConcatMode)
                    {
                        durationTime = DateTime.Now - m_LastStartCollectTime;

                        // In concat mode a summary is released at most once per 60 seconds; the
                        // current message is printed along with it, and the count starts again
                        // from zero.
                        if (durationTime.TotalSeconds >= maxSilentSeconds)
                        {
                            // time out, restart silent timer
                            m_LastStartCollectTime = DateTime.Now;
                            result = GetConcatText();
                            m_NumCollected = 0;
                        }
                    }
                    else
                    {
                        // trigger silent mode
                        m_ConcatMode = true;
                        m_LastStartCollectTime = DateTime.Now;
                    }
                }
                return result;
            }
            else
            {
                // A different message, or a repeat more than 10 seconds later, ends the run: any
                // pending summary is returned so it prints ahead of the new message, and all
                // counters restart with this message as the new baseline.
                if (m_ConcatMode)
                {
                    result = GetConcatText();
                }
                m_ConcatMode = false;
                m_LastStartCollectTime = DateTime.Now;
                m_LastLog = log;
                m_LastLogTime = DateTime.Now;
                m_NumCollected = 0;
                m_EqLogCount = 0;
                return result;
            }
        }

        public static string LogStack()
        {
            string stackTrace = string.Empty;
            StackTrace stackThisClass = new StackTrace(true);

            foreach (StackFrame sfi in stackThisClass.GetFrames())
            {
                System.Reflection.MethodBase mi = sfi.GetMethod();
                // Frames of LogStack itself are skipped so the listing begins with its caller.
                if (!mi.Name.Equals("LogStack"))
                {
                    stackTrace += String.Format("{0}::{1}", mi.ReflectedType != null? mi.ReflectedType.Name:string.Empty, mi.Name);
                    // Line numbers appear only when the frame carries debug symbols; otherwise
                    // GetFileLineNumber returns 0 and the number is left out.
                    stackTrace += (sfi.GetFileLineNumber() > 0 ? " (" + sfi.GetFileLineNumber() + ") " : "") + "\r\n";
                }
            }
            return stackTrace;
        }
    }
}
