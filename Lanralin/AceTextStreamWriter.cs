/*
 * Writes text into a uniquely named temporary file beside the target and, on Close, puts it in
 * place of the target. When MoveToOld is set, the existing target is first moved into an archive
 * folder under a timestamped name. Text goes in through Write or the exposed StreamWriter. Dispose
 * only disposes the writer and renames nothing, so the target changes only if Close is called.
 */
using System;
using System.IO;
using System.Text;

namespace Lanralin
{
    public class AceTextStreamWriter : IDisposable
    {
        StreamWriter m_StreamWriter;
        string m_Fname;
        string m_TempFname;
        bool m_MoveToOld;
        string m_OldPath;

        public AceTextStreamWriter(string fname)
            : this(fname, false, null)
        {

        }

        public AceTextStreamWriter(string fname, bool moveToOld)
            : this(fname, moveToOld, null)
        {
        }

        /// <summary>
        /// The temporary name is chosen before opening; append is false, so any file at that name
        /// would be overwritten.
        /// </summary>
        public AceTextStreamWriter(string fname, bool moveToOld, Encoding encoding)
        {
            m_Fname = fname;
            m_MoveToOld = moveToOld;
            m_TempFname = GetTempFileName(m_Fname);
            if (encoding != null)
            {
                m_StreamWriter = new StreamWriter(m_TempFname, false, encoding);
            }
            else
            {
                // Without an encoding argument StreamWriter writes UTF-8 without a byte order
                // mark.
                m_StreamWriter = new StreamWriter(m_TempFname);
            }
        }

        public StreamWriter StreamWriter { get { return m_StreamWriter; } }
        public string Fname { get { return m_Fname; } }
        public string TempFname { get { return m_TempFname; } }
        public bool MoveToOld { get { return m_MoveToOld; } }
        /// <summary>
        /// Archive folder used by Close; when null or empty, a folder named "Old" beside the target
        /// is used.
        /// </summary>
        public string OldPath { get { return m_OldPath; } set { m_OldPath = value; } }

        public void Write(string content)
        {
            m_StreamWriter.Write(content);
        }

        public void Close()
        {
            if (m_StreamWriter == null) return;
            // Closing first flushes all content to the temp file before it is moved.
            m_StreamWriter.Close();
            // Archive errors are held here so the new content still replaces the target before the
            // error is raised.
            string errMsg = "";
            if (File.Exists(Fname) && MoveToOld)
            {
                try
                {
                    string move_to_path = OldPath;
                    if (string.IsNullOrEmpty(move_to_path))
                    {
                        string dirName = Path.GetDirectoryName(Fname);
                        if (!string.IsNullOrEmpty(dirName))
                            move_to_path = Path.Combine(dirName, "Old");
                        else
                            move_to_path = "Old";
                    }
                    if (!Directory.Exists(move_to_path)) Directory.CreateDirectory(move_to_path);
                    string dest = Path.Combine(move_to_path, GetTimedFname(Fname));
                    // Two closes within the same second produce the same archive name, so the
                    // earlier archive is replaced.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(Fname, dest);
                }
                catch(Exception ex)
                {
                    errMsg = ex.Message;
                }
            }
            // Reached also when archiving failed or was not requested; the old target is then
            // deleted rather than kept.
            if (File.Exists(Fname))
                File.Delete(Fname);
            File.Move(TempFname, Fname);
            if (!string.IsNullOrEmpty(errMsg))
                throw new AceException(errMsg);
        }

        public static string GetTimedFname(string fname)
        {
            // The timestamp is inserted between name and extension with no separator, e.g.
            // "report.txt" becomes "report" + timestamp + ".txt".
            string ts = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");
            string ext = Path.GetExtension(fname);
            string dest = $"{Path.GetFileNameWithoutExtension(Path.GetFileName(fname))}{ts}{ext}";
            return dest;
        }

        public static string GetTempFileName(string fname)
        {
            string dirName = System.IO.Path.GetDirectoryName(fname);
            string ext = ".tmpnew";
            // The GUID is appended directly to the base name, e.g. "data.csv" gives
            // "data<guid>.tmpnew" in the same directory.
            string tmpDir = System.IO.Path.GetFileNameWithoutExtension(fname) + Guid.NewGuid();
            string tmpName = Path.Combine(dirName, tmpDir);
            string tmpFname = "";
            int cnt = 100;
            int i = 0;
            for (; i < cnt; i++)
            {
                // The first try has no number; later tries append 1 to 99 before ".tmpnew".
                tmpFname = $"{tmpName}{(i == 0 ? "" : i.ToString())}{ext}";
                if (!File.Exists(tmpFname))
                    break;
            }
            // Reached only when all 100 candidate names already exist.
            if (i >= cnt)
                throw new Exception("AceTextStreamWriter: could not get temp file name");
            return tmpFname;
        }

        public void Dispose()
        {
            if (m_StreamWriter != null)
                m_StreamWriter.Dispose();
        }
    }
}
