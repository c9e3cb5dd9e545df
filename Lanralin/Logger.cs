/*
 * Provides static logging helpers and a file writer that replaces its target only when closed.
 * AceLogger adds an error counter to the base Logger, plus forwards to an optional external
 * messenger. AceTextStreamWriter writes into a uniquely named temporary file beside the target. On
 * Close, it can archive the existing target into an Old folder before moving the temporary file
 * into place.
 */
using System;
using System.Diagnostics;
using System.Text;
using FensaVio;

namespace Lanralin
{
    using System.IO;

    public sealed class AceLogger : Logger, IDisposable
    {
        /// <summary>
        /// Settable only from outside. While it is null, the message box, pop-up and tray icon
        /// methods do nothing.
        /// </summary>
        public static IExtMessenger ExtMessenger { private get; set; }

        public static void MessageBox(TraceEventType severeLevel, string header, string mesg, params object[] parms)
        {
            if (ExtMessenger != null)
                ExtMessenger.MessageBox(severeLevel, header, mesg, parms);
        }

        public static void PopUpMessage(TraceEventType severeLevel, string sender, string subject, string text, params object[] parms)
        {
            if (ExtMessenger != null)
                ExtMessenger.PopUpErrorMessage(severeLevel, sender, subject, text, parms);
        }

        public static void TrayIconSet(string id, System.Drawing.Image image, string toolTip)
        {
            if (ExtMessenger != null)
                ExtMessenger.TrayIconSet(id, image, toolTip);
        }

        public static void TrayIconRemove(string id)
        {
            if (ExtMessenger != null)
                ExtMessenger.TrayIconRemove(id);
        }


        /// <summary>
        /// Logs the message as critical and then always throws, so code after the call does not
        /// run. The two-argument overload only logs.
        /// </summary>
        public static void WriteCriticalError(string s)
        {
            Logger.WriteCritical(s);
            throw new AceException("CriticalError: " + s);
        }
        public static void WriteCriticalError(string s, bool closeFile)
        {
            Logger.WriteCritical(s);
        }
        /// <summary>
        /// Every error or exception written through these methods increments Errors, which the
        /// static constructor sets to zero.
        /// </summary>
        public static void WriteError(string fmt, params object[] args)
        {
            Errors++;
            Logger.WriteError(fmt, args);
            return;
        }

        public static string WriteException(Exception ex)
        {
            Errors++;
            return Logger.WriteException(ex);
        }

        public static string WriteException(Exception ex, string s)
        {
            Errors++;
            return Logger.WriteException(ex, s);
        }

        static string m_LogsDirPath;
        static string m_LogFileExtension;
        public static int Errors;

        static AceLogger()
        {
            // LogFileName comes from the base Logger; its directory and extension are captured
            // once, when the type is first used.
            m_LogsDirPath = Path.GetDirectoryName(LogFileName);
            m_LogFileExtension = Path.GetExtension(LogFileName);
            Errors = 0;
        }

        public void Dispose()
        {
            Logger.Flush();
        }
    }

    public class AceTextStreamWriter : IDisposable
    {
        public AceTextStreamWriter(string fname) :
            this(fname, false, null)
        {
        }

        public AceTextStreamWriter(string fname, bool moveToOld) :
            this(fname, moveToOld, null)
        {
        }

        /// <summary>
        /// The temporary file is created and overwritten at once; the target file is not touched
        /// until Close.
        /// </summary>
        public AceTextStreamWriter(string fname, bool moveToOld, Encoding encoding)
        {
            m_Fname = fname;
            m_MoveToOld = moveToOld;
            m_TempFname = GetTempFileName(m_Fname);
            if (encoding != null)
                m_StreamWriter = new StreamWriter(m_TempFname, false, encoding);
            else
                m_StreamWriter = new StreamWriter(m_TempFname);
        }

        public StreamWriter StreamWriter { get { return m_StreamWriter; } }
        public string Fname { get { return m_Fname; } }
        public string TempFname { get { return m_TempFname; } }
        public bool MoveToOld { get { return m_MoveToOld; } }
        public string OldPath
        {
            get { return m_OldPath; }
            set { m_OldPath = value; }
        }

        public void Write(string content)
        {
            m_StreamWriter.Write(content);
        }

        /// <summary>
        /// The order of steps matters. The writer is closed first so the temporary file is
        /// complete, then the old target is archived if requested, then any remaining target is
        /// deleted and the temporary file renamed into place. An archive failure is held back until
        /// the new file is in place and only then rethrown as AceException.
        /// </summary>
        public void Close()
        {
            if (m_StreamWriter == null)
                return;
            m_StreamWriter.Close();
            string moveOldException = string.Empty;
            if (File.Exists(Fname) && MoveToOld)
            {
                try
                {
                    string oldFolder = this.OldPath;
                    if (string.IsNullOrEmpty(oldFolder))
                    {
                        string dir = Path.GetDirectoryName(Fname);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            oldFolder = Path.Combine(dir, "Old");
                        }
                        else
                        {
                            oldFolder = "Old";
                        }
                    }
                    if (!Directory.Exists(oldFolder))
                    {
                        Directory.CreateDirectory(oldFolder);
                    }
                    string oldFile = Path.Combine(oldFolder, GetTimedFname(Fname));
                    // Timed names resolve only to the second, so two archives made in the same
                    // second share a name; the earlier one is deleted and replaced.
                    if (File.Exists(oldFile))
                        File.Delete(oldFile);
                    File.Move(Fname, oldFile);
                }
                catch (Exception ex)
                {
                    moveOldException = ex.Message;
                }
            }
            if (File.Exists(Fname))
                File.Delete(Fname);
            File.Move(TempFname, Fname);
            if (!string.IsNullOrEmpty(moveOldException))
                throw new AceException(moveOldException);
        }

        /// <summary>
        /// Builds the bare file name, then the time in yyyy.MM.dd-HH.mm.ss form, then the
        /// extension, with no separator; the directory part is dropped.
        /// </summary>
        public static string GetTimedFname(string fname)
        {
            string dt = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");
            string ext = Path.GetExtension(fname);
            return string.Format("{0}{1}{2}", Path.GetFileNameWithoutExtension(Path.GetFileName(fname)), dt, ext);
        }

        /// <summary>
        /// The loop tries the plain GUID-based name, then suffixes 1 to 99, each followed by
        /// .tmpnew. It throws if all 100 candidates already exist.
        /// </summary>
        public static string GetTempFileName(string fname)
        {
            string dir = Path.GetDirectoryName(fname);
            string ext = ".tmpnew";
            string nam = Path.GetFileNameWithoutExtension(fname) + Guid.NewGuid().ToString();
            string pre = Path.Combine(dir, nam);
            string ret = string.Empty;
            const int max = 100;
            int i = 0;
            for (; i < max; ++i)
            {
                ret = string.Format("{0}{1}{2}", pre, i == 0 ? "" : i.ToString(), ext);
                if (!File.Exists(ret))
                    break;
            }
            if (i >= max)
                throw new Exception("AceTextStreamWriter: could not get temp file name");
            return ret;
        }

        private StreamWriter m_StreamWriter;
        private string m_Fname;
        private string m_TempFname;
        private bool m_MoveToOld;
        private string m_OldPath;

        /// <summary>
        /// Only releases the stream. Without Close, the temporary file stays on disk and the target
        /// keeps its old content.
        /// </summary>
        public void Dispose()
        {
            if (m_StreamWriter != null)
                m_StreamWriter.Dispose();
        }
    }
}
