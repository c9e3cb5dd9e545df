/*
 * Writes text into a temporary file beside the target, and replaces the target with it only on
 * Close, so the target is unchanged while writing. The constructor picks a free temp name and
 * opens the writer, and Write appends through it. Close can first move the existing target into an
 * archive folder under a timestamped name, then renames the temp file into place. Dispose only
 * releases the writer and leaves the temp file where it is.
 */
using System;
using System.Text;
using System.IO;

namespace Solvelin.Ace
{
  public class AceTextStreamWriter : IDisposable
  {
    private StreamWriter m_StreamWriter;
    private string m_Fname;

    private string m_TempFname;
    private bool m_MoveToOld;
    private string m_OldPath;

    public AceTextStreamWriter(string fname) : this(fname, false, null)
    {
    }
    public AceTextStreamWriter(string fname, bool moveToOld) : this(fname, moveToOld, null)
    {
    }
    /// <summary>
    /// The temp file is created, or truncated because append is false, at construction, before any
    /// content is written. A null encoding uses StreamWriter's own default.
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
        m_StreamWriter = new StreamWriter(m_TempFname);
      }
    }

    public StreamWriter StreamWriter
    {
      get { return m_StreamWriter; }
    }

    public string Fname
    {
      get { return m_Fname; }
    }

    public string TempFname
    {
      get { return m_TempFname; }
    }

    public bool MoveToOld
    {
      get { return m_MoveToOld; }
    }
    /// <summary>
    /// Archive folder for the replaced file. When it is null or empty, Close uses an "Old"
    /// subfolder next to the target.
    /// </summary>
    public string OldPath
    {
      get { return m_OldPath; }
      set { m_OldPath = value; }
    }

    public void Write(string content)
    {
      m_StreamWriter.Write(content);
    }

    public void Close()
    {
      // Nulling the writer below makes a second Close return here instead of repeating the move.
      if (m_StreamWriter == null)
      {
        return;
      }

      m_StreamWriter.Close();
      m_StreamWriter = null;

      // Archiving happens only when a previous target exists and MoveToOld was set. Otherwise any
      // old target is simply deleted below.
      if (File.Exists(Fname) && MoveToOld)
      {
        string oldFolder = OldPath;

        if (string.IsNullOrEmpty(oldFolder))
        {
          string currFolder = Path.GetDirectoryName(Fname);
          // A bare file name has an empty directory, so the archive becomes a relative "Old"
          // folder in the current directory.
          if (currFolder != "")
          {
            oldFolder = Path.Combine(currFolder, "Old");
          }
          else
          {
            oldFolder = "Old";
          }
        }

        if (Directory.Exists(oldFolder) == false)
        {
          Directory.CreateDirectory(oldFolder);
        }

        string timedName = GetTimedFname(Fname);
        string newPath = Path.Combine(oldFolder, timedName);
        // Several closes within the same second give the same stamp, so a counter is added:
        // "aSTAMP.txt", then "aSTAMP-1.txt", "aSTAMP-2.txt", until a name is free.
        for (int n = 1; File.Exists(newPath); n++)
        {
          newPath = Path.Combine(oldFolder, Path.GetFileNameWithoutExtension(timedName) + "-" + n + Path.GetExtension(timedName));
        }
        File.Move(Fname, newPath);
        
      }

      if (File.Exists(Fname))
      {
        File.Delete(Fname);
      }
      // The temp file is renamed, not copied, so it no longer exists once the target is in place.
      File.Move(TempFname, Fname);
    }

    public static string GetTimedFname(string fname)
    {
      // The stamp is appended to the base name with no separator: "log.txt" becomes "log" plus the
      // stamp plus ".txt". The resolution is one second.
      string timeString = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");
      string extension = Path.GetExtension(fname);
      string timeName = Path.GetFileNameWithoutExtension(Path.GetFileName(fname));

      return string.Format("{0}{1}{2}", timeName, timeString, extension);
    }

    /// <summary>
    /// Tries "name.tmpnew", then "name1.tmpnew" up to "name99.tmpnew" in the target's folder, and
    /// throws once all 100 are taken. The target's extension is dropped, so "a.txt" and "a.csv"
    /// compete for the same temp names.
    /// </summary>
    public static string GetTempFileName(string fname)
    {
      string folder = Path.GetDirectoryName(fname);
      string tempExt = ".tmpnew";
      string name = Path.GetFileNameWithoutExtension(fname);
      string folderAndName = Path.Combine(folder, name);

      string tempFileName = "";

      const int MaxNum = 100;

      int i = 0;
      for (; i < MaxNum; i++)
      {
        tempFileName = string.Format("{0}{1}{2}",
          folderAndName,
          i == 0 ? "" : i.ToString(),
          tempExt);

        if (File.Exists(tempFileName) == false)
        {
          break;
        }
      }

      if (i >= MaxNum)
      {
        throw new System.Exception("AceTextStreamWriter: could not get temp file name");
      }

      return tempFileName;
    }

    #region IDisposable Members

    public void Dispose()
    {
      if (m_StreamWriter != null)
      {
        m_StreamWriter.Dispose();
      }
    }

    #endregion
  }
}
