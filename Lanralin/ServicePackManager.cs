using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanralin
{
  /// <summary>
  /// Service packs: files laid over a program's folder between upgrades. A pack is a zip signed
  /// like an upgrade package (sign.txt) holding the files, in their folders, and info.dat:
  /// &lt;servicepack num="N" program="Core" restart="oninit"/&gt;. A pack is applied once: the number of
  /// the last applied pack is kept in &lt;program&gt;.sp in the program's folder, and only a pack for
  /// this program with a higher number is new.
  /// </summary>
  public class ServicePackManager
  {
    public static readonly ServicePackManager Instance = new ServicePackManager();

    private const string InfoFileName = "info.dat";
    private const string SignFileName = "sign.txt";

    private string m_PackFile;
    private string m_Program;
    private int m_PendingNum;

    private ServicePackManager()
    {
      RestartInfo = "";
    }

    /// <summary>The number of the last pack applied, 0 for none.</summary>
    public int ServicePackNum { get; private set; }

    /// <summary>When the pending pack asks for a restart: "always"/"yes", "oninit", or "" (never).</summary>
    public string RestartInfo { get; private set; }

    private string NumFile { get { return Path.Combine(AceFile.Instance.RunDir, m_Program + ".sp"); } }

    public void Initialize(string packFile, string program)
    {
      m_PackFile = packFile;
      m_Program = program;
      int num;
      ServicePackNum = File.Exists(NumFile) && int.TryParse(File.ReadAllText(NumFile).Trim(), out num) ? num : 0;
      Logger.WriteInfo("ServicePackManager: {0} at service pack {1} ({2})", program, ServicePackNum, packFile);
    }

    /// <summary>
    /// True when the pack file holds a pack for this program newer than the last one applied.
    /// </summary>
    public bool Check()
    {
      if (string.IsNullOrEmpty(m_PackFile) || !File.Exists(m_PackFile))
        return false;
      try
      {
        using (var zip = new ZipFile(m_PackFile))
        {
          ZipEntry entry = zip.GetEntry(InfoFileName);
          if (entry == null)
          {
            AceLogger.WriteError("ServicePackManager: {0} has no {1}", m_PackFile, InfoFileName);
            return false;
          }
          var doc = new XmlDocument();
          using (Stream s = zip.GetInputStream(entry))
            doc.Load(s);
          XmlElement el = doc.DocumentElement;
          int num;
          if (el == null || !int.TryParse(el.GetAttribute("num"), out num))
            return false;
          if (string.Compare(el.GetAttribute("program"), m_Program, true) != 0 || num <= ServicePackNum)
            return false;
          m_PendingNum = num;
          RestartInfo = el.GetAttribute("restart");
          return true;
        }
      }
      catch (Exception e)
      {
        AceLogger.WriteException(e, "ServicePackManager: cannot read " + m_PackFile);
        return false;
      }
    }

    /// <summary>
    /// Verifies the pending pack and extracts its files into the program's folder; gives the
    /// files written, or null when the pack is not valid or cannot be extracted.
    /// </summary>
    public List<string> Extract()
    {
      string err;
      if (!Lanralin.Utils.Security.VerifyZip(m_PackFile, SignFileName, out err, false))
      {
        AceLogger.WriteError("ServicePackManager: {0} failed verification: {1}", m_PackFile, err);
        return null;
      }
      var files = new List<string>();
      try
      {
        string dir = AceFile.Instance.RunDir;
        using (var zip = new ZipFile(m_PackFile))
        {
          foreach (ZipEntry entry in zip)
          {
            if (!entry.IsFile || entry.Name == InfoFileName || entry.Name == SignFileName)
              continue;
            string target = Path.Combine(dir, entry.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (Stream input = zip.GetInputStream(entry))
            using (Stream output = File.Create(target))
              input.CopyTo(output);
            files.Add(target);
          }
        }
        ServicePackNum = m_PendingNum;
        File.WriteAllText(NumFile, ServicePackNum.ToString());
        Logger.WriteInfo("ServicePackManager: service pack {0} applied ({1} files)", ServicePackNum, files.Count);
        return files;
      }
      catch (Exception e)
      {
        AceLogger.WriteException(e, "ServicePackManager: failed to extract " + m_PackFile);
        return null;
      }
    }
  }
}
