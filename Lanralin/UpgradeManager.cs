/*
 * Detects, stages and gates a program upgrade that arrives as a zip file in a download folder.
 * Initialize must run first to set the paths and create the delay timer. HandleUpgrade asks
 * NeedUpgrade whether the upgrade file is newer than the time saved in upgconf.dat under the
 * Upgrade folder. If so, DoUpgrade copies and extracts the file there, reads info.dat through
 * UpgradeData and checks platform and version before passing control to the overridable
 * OnBeforePerformUpgrade and PerformUpgrade. The saved time keeps a processed or rejected file
 * from being picked up again, and ReadUpgradeOutputFile and UpdateAceOptions handle the run after
 * an upgrade.
 */
using FensaVio;
using Lanralin.Utils;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace Lanralin
{
  public class UpgradeManager
  {
    protected int m_DelayTimerInterval = (int)new TimeSpan(0, 0, 10, 0).TotalMilliseconds; // ten minutes
    private Timer m_DelayTimer;
    private string m_UpgConfFileName = "upgconf.dat";
    protected string InfoFileName = "info.dat";
    protected string UpgradeOutputFile = "UpgOutput.xml";

    private string m_UpgradeFolder;

    protected FileInfo m_UpgFileInfo;

    protected UpgradeData m_UpgradeData;

    protected UpgradeManager()
    {}

    public static string[] Args { get; set; }

    public string UpdradeFileName { get; protected set; }

    public string UpgradeFileNameFullPath { get; protected set; }

    public string DownFloder { get; protected set; }

    public string UpgradeFolder
    {
      get
      {
        if (string.IsNullOrEmpty(m_UpgradeFolder))
        {
          // Computed once and cached; this folder holds the staged upgrade copy, its extracted
          // files and upgconf.dat.
          m_UpgradeFolder = Path.Combine(AceFile.Instance.RunDir, "Upgrade");
        }
        return m_UpgradeFolder;
      }
    }

    public string ProgramName { get; protected set; }

    public virtual void Initialize(string progName, string downFolder, string upgFname)
    {
      ProgramName = progName;
      DownFloder = downFolder;
      UpdradeFileName = upgFname;
      // UpgradeFileNameFullPath is the file watched for new upgrades, and the staged copy in
      // UpgradeFolder is compared against it.
      UpgradeFileNameFullPath = Path.Combine(DownFloder, UpdradeFileName);
      IsOnUpgrade = false;
      NeedToDelay = false;
      m_UpgradeData = new UpgradeData();
      // The timer is created with no due time, so it does not fire until StartDelayTimerCallback
      // arms it.
      InitDelayTimer();
    }

    protected void InitDelayTimer()
    {
      m_DelayTimer = new Timer(DelayTimerCallback);
    }

    protected virtual void StartDelayTimerCallback()
    {
      // Arms a repeating ten-minute timer; DelayTimerCallback stops it before each retry, so in
      // practice it fires once.
      m_DelayTimer.Change(m_DelayTimerInterval, m_DelayTimerInterval);
    }

    protected void DelayTimerCallback(object state)
    {
      // Stopping the timer first keeps the next period from starting another DoUpgrade while this
      // one runs.
      m_DelayTimer.Change(-1, -1);
      DoUpgrade();
    }

    public void Cleanup()
    {
      if (m_DelayTimer == null)
      {
        return;
      }
      m_DelayTimer.Change(-1, -1);
      // A disposed timer cannot be used again; only Initialize creates a new one.
      m_DelayTimer.Dispose();
    }

    public void HandleUpgrade()
    {
      if (IsAfterUpgrade)
      {
        // Right after an upgrade only the result is logged. No new check runs until IsAfterUpgrade
        // is cleared, for example by UpdateAceOptions.
        Logger.WriteInfo("{0} upgrade Ok to {1} version", ProgramName, NewVersion);
        return;
      }
      CheckForNewUpgrade();
    }

    protected void CheckForNewUpgrade()
    {
      if (!NeedUpgrade())
      {
        return;
      }
      DoUpgrade();
    }

    public bool NeedUpgrade()
    {
      if (IsAfterUpgrade)
      {
        return false;
      }
      return NeedUpgrade(Path.Combine(UpgradeFolder, m_UpgConfFileName), UpgradeFileNameFullPath);
    }

    public static bool NeedUpgrade(string upgconf, string upgFullPath)
    {
      if (!File.Exists(upgFullPath))
      {
        return false;
      }

      // No saved time (upgconf.dat missing or unparsable) means any existing upgrade file is
      // processed.
      DateTime lastUpgTime = GetLastUpgTime(upgconf);
      if (lastUpgTime == DateTime.MinValue)
      {
        return true;
      }

      try
      {
        FileInfo fi = new FileInfo(upgFullPath);
        DateTime DifFileTimeStamp = fi.LastWriteTime;
        // The file must be at least one minute newer than the saved time. With a saved time of
        // 10:00:00, a file at 10:00:30 gives 0.5 and false, and a file at 10:01:00 gives true; an
        // older file gives a negative value and false.
        bool bNeedToProcess = (DifFileTimeStamp - lastUpgTime).TotalMinutes >= 1;
        Logger.WriteInfo("upgrade file {2} ({0} - need to process = {1}", DifFileTimeStamp, bNeedToProcess, upgFullPath);

        return bNeedToProcess;
      }
      catch
      {
        AceLogger.WriteError("check need upgrade for {0} faild", upgFullPath);
        return false;
      }
    }

    public static DateTime GetLastUpgTime(string upgconf)
    {
      if (!File.Exists(upgconf))
      {
        return DateTime.MinValue;
      }

      try
      {
        using (StreamReader sr = new StreamReader(upgconf))
        {
          DateTime upgt;
          // The text is parsed with the current culture, which matches the dt.ToString() that
          // SaveLastUpgTime writes.
          if (!DateTime.TryParse(sr.ReadToEnd(), out upgt))
          {
            return DateTime.MinValue;
          }
          return upgt;
        }
      }
      catch
      {
        AceLogger.WriteError("Unable to read upg conf file {0}", upgconf);
        return DateTime.MinValue;
      }
    }

    protected void SaveLastUpgTime(DateTime dt)
    {
      string lastUpgFile = Path.Combine(UpgradeFolder, m_UpgConfFileName);
      SaveLastUpgTime(dt, lastUpgFile);
    }

    public static void SaveLastUpgTime(DateTime dt, string upgconf)
    {
      try
      {
        if (File.Exists(upgconf))
        {
          // The old file is removed first, so passing DateTime.MinValue only clears the record,
          // and NeedUpgrade then treats the next file as new.
          File.Delete(upgconf);
        }
        if (dt == DateTime.MinValue)
        {
          return;
        }

        using (StreamWriter sw = new StreamWriter(upgconf))
        {
          // The time is written in the current culture without fractional seconds, and the
          // one-minute margin in NeedUpgrade covers the lost part.
          sw.Write(dt.ToString());
          Logger.WriteInfo("Save upgrade conf file {0}", upgconf);
        }
      }
      catch
      {
        AceLogger.WriteError("Unable to write upg conf file {0}", upgconf);
      }
    }

    public virtual bool IsOnUpgrade { get; protected set; }
    protected bool NeedToDelay { get; set; }

    protected virtual void DoUpgrade()
    {
      // While a delay is pending or an upgrade is running, the call only arms the retry timer.
      // NeedToDelay is cleared so the retry goes ahead, unless IsOnUpgrade is still set.
      if (NeedToDelay || IsOnUpgrade)
      {
        NeedToDelay = false;
        StartDelayTimerCallback();
        return;
      }

      // Each failure path below resets this flag; it stays set only once PerformUpgrade has been
      // called.
      IsOnUpgrade = true;

      Logger.WriteInfo("Start Uprade...");

      m_UpgFileInfo = null;
      try
      {
        // The FileInfo constructor fails on an invalid or inaccessible path, not on a missing
        // file, so this catch covers only bad paths.
        m_UpgFileInfo = new FileInfo(UpgradeFileNameFullPath);
      }
      catch
      {
        m_UpgFileInfo = null;
      }
      if (m_UpgFileInfo == null)
      {
        OnShowErrorMesg("בעיה בקריאת קובץ העידכון");
        AceLogger.WriteError("Upgrade Fail: unable to read upgrade file");
        IsOnUpgrade = false;
        return;
      }

      if (!PrepareForUpgrdae(m_UpgFileInfo))
      {
        OnShowErrorMesg("נכשל בהכנה לעידכון");
        IsOnUpgrade = false;
        return;
      }

      if (!ReadUpgradeInfoFile())
      {
        OnShowErrorMesg("נכשל בהכנה לעידכון");
        IsOnUpgrade = false;
        return;
      }

      if (!IsthisStationUpgrade())
      {
        // Recording the file's time marks it as handled, so NeedUpgrade skips it until a newer
        // file arrives.
        SaveLastUpgTime(m_UpgFileInfo.LastWriteTime);
        Logger.WriteInfo("Upgrade file {0} is ignored - not this {1} station upgrade", m_UpgFileInfo.LastWriteTime, ProgramName);
        IsOnUpgrade = false;
        return;
      }

      // A subclass can veto the upgrade. The flag is then cleared and no time is saved, so the
      // same file is tried again on the next check.
      if (OnBeforePerformUpgrade())
      {
        PerformUpgrade();
      }
      else
      {
        IsOnUpgrade = false;
      }
    }

    public virtual bool OnBeforePerformUpgrade()
    {
      return true;
    }

    public virtual void PerformUpgrade()
    {
    }

    public virtual bool VerifyUpgradeFiles(out string err)
    {
      err = null;

      // Relative name, resolved against the process's current directory, which SetCurrentDirectory
      // can change.
      string zipFile = "UpgradeFiles.zip";
      if (!File.Exists(zipFile))
      {
        err = "missing upgrade files ZIP " + zipFile;
        AceLogger.WriteError("UpgradeManager: " + err);
        return false;
      }

      if (!Lanralin.Utils.Security.VerifyZip(zipFile, "sign.txt", out err, false, null))
      {
        err = "failed to verify file " + zipFile + ". err = " + err;
        Logger.WriteError("UpgradeManager: " + err);
        return false;
      }
      return true;
    }

    protected bool PrepareForUpgrdae(FileInfo upgfi)
    {
      if (upgfi == null)
      {
        return false;
      }

      try
      {
        string lastUpgFullPath = Path.Combine(UpgradeFolder, UpdradeFileName);
        if (Directory.Exists(UpgradeFolder))
        {
          FileInfo lastUpgFile = null;
          if (File.Exists(lastUpgFullPath))
          {
            lastUpgFile = new FileInfo(lastUpgFullPath);
          }
          // A matching write time and length means this file is already staged and extracted, so
          // the folder is reused as it is.
          if (lastUpgFile != null
            && lastUpgFile.LastWriteTime == upgfi.LastWriteTime
            && lastUpgFile.Length == upgfi.Length)
          {
            return true;
          }

          // Deletes everything in the folder, including upgconf.dat, before staging the new file.
          Directory.Delete(UpgradeFolder, true);
        }

        if (!TryCreatDirectory(5, UpgradeFolder))
        {
          AceLogger.WriteError("could not create upgrade directory {0}", UpgradeFolder);
          return false;
        }
        // Copying under a temporary name and then moving it means the final name appears only for
        // a complete copy.
        string tmpupg = Path.Combine(UpgradeFolder, "talsadex.tmp");
        File.Copy(upgfi.FullName, tmpupg, true);
        File.Move(tmpupg, lastUpgFullPath);
        // Set explicitly so that the write-time comparison above matches on the next call.
        File.SetLastWriteTime(lastUpgFullPath, upgfi.LastWriteTime);

        // Extracts from the downloaded file, not the staged copy. The patterns pick out entries
        // named upgradefiles.zip or info.dat, at the root or after a slash, and any name ending in
        // .dif.
        return FensaVio.Misc.ExtractZip(UpgradeFileNameFullPath, "none", UpgradeFolder, null, new string[] { @"(^|/)upgradefiles\.zip$", @"(^|/)info\.dat$", @"\.dif$" }, true);
      }
      catch (Exception e)
      {
        AceLogger.WriteError("Fail on prepare the upgrade folder: {0}", e.Message);
        return false;
      }
    }

    public virtual bool CheckAndPrepareUpgexe(string upgexe)
    {
      string upgProg = Path.Combine(AceFile.Instance.RunDir, upgexe);
      if (!File.Exists(upgProg))
      {
        OnShowErrorMesg(string.Format("לא ניתן למצוא את {0}", upgProg));
        AceLogger.WriteError("Upgrade: could not find {0}", upgProg);
        IsOnUpgrade = false;
        return false;
      }

      // verify signature
      string err;
      if (!Security.VerifyExecutable(upgProg, out err, false))
      {
        // Saving the time keeps this same upgrade file from being retried until a newer one
        // arrives.
        SaveLastUpgTime(m_UpgFileInfo.LastWriteTime);
        OnShowErrorMesg(string.Format("קובץ השדרוג {0} לא תקין", upgProg));
        AceLogger.WriteError("Upgrade file: Invalid (unsigned) Upgrade file {0} ({1})", upgProg, err);
        IsOnUpgrade = false;
        return false;
      }


      // Overwrites a copy already left in the Upgrade folder by an earlier attempt.
      File.Copy(upgProg, Path.Combine(UpgradeFolder, upgexe), true);
      Logger.WriteInfo("Upgrade file: {0} - ok", upgProg);
      return true;
    }

    protected bool SetCurrentDirectory(string dir)
    {
      try
      {
        Directory.SetCurrentDirectory(dir);
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Makes up to tries attempts. It sleeps 20 ms only when creation returns without the folder
    /// existing; an exception goes straight to the next attempt.
    /// </summary>
    private bool TryCreatDirectory(int tries, string dir)
    {
      DirectoryInfo di = null;
      for (int i = 0; i < tries; ++i)
      {
        try
        {
          di = Directory.CreateDirectory(dir);
          if (di == null || !di.Exists)
          {
            System.Threading.Thread.Sleep(20);
            continue;
          }
          return true;
        }
        catch
        { }
      }

      return false;
    }

    protected virtual bool IsthisStationUpgrade()
    {
      if (!IsSupportedPlatform() || !IsSupportedVersion())
      {
        return false;
      }
      return true;
    }

    protected virtual bool ReadUpgradeInfoFile()
    {
      string upgradeFileInfo = Path.Combine(UpgradeFolder, InfoFileName);
      return m_UpgradeData.ReadUpgradeInfoFile(upgradeFileInfo);
    }

    protected bool IsSupportedVersion()
    {
      // Only the Major and Minor parts of the running program are compared. At version 3.5, a
      // minimum of 3.2 passes, but a maximum of 3.5 fails because the maximum is exclusive. A
      // limit such as 3.5.1 is greater than 3.5, because missing parts count as lower.
      Version v = Assembly.GetEntryAssembly().GetName().Version;
      Version aceVer = new Version(v.Major, v.Minor);

      if ((m_UpgradeData.MinVersion != null && aceVer < m_UpgradeData.MinVersion)
        || (m_UpgradeData.MaxVersion != null && aceVer >= m_UpgradeData.MaxVersion))
      {
        return false;
      }
      return true;
    }

    protected virtual bool IsSupportedPlatform()
    {
      if (m_UpgradeData.Platform == UpgradePlatform.All)
      {
        return true;
      }
      // Bit64 accepts only a 64-bit process; otherwise, as with Bit32, only a non-64-bit process
      // is accepted.
      return (m_UpgradeData.Platform == UpgradePlatform.Bit64) == Environment.Is64BitProcess;
    }

    public bool IsAfterUpgrade { get; protected set; }

    public string NewVersion { get; protected set; }

    public string OldVersion { get; protected set; }

    public void ReadUpgradeOutputFile()
    {
      // These defaults stay when the output file is absent or lacks these attributes.
      NewVersion = OldVersion = "none";
      string upgOutputFullPath = Path.Combine(UpgradeFolder, UpgradeOutputFile);

      if (!File.Exists(upgOutputFullPath))
      {
        return;
      }
      // Set as soon as the file exists, and cleared again if the file cannot be parsed.
      IsAfterUpgrade = true;
      Logger.WriteInfo("reading upgrade output file ({0})", UpgradeOutputFile);
      try
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(upgOutputFullPath);

        XmlNode group = doc.DocumentElement.SelectSingleNode("version");
        for (int i = 0; i < group.Attributes.Count; i++)
        {
          XmlAttribute can = group.Attributes[i];
          if (string.Compare(can.Name, "OldVersion", true) == 0)
          {
            OldVersion = can.Value;
          }
          if (string.Compare(can.Name, "NewVersion", true) == 0)
          {
            NewVersion = can.Value;
          }
        }
      }
      catch (Exception e)
      {
        IsAfterUpgrade = false;
        AceLogger.WriteException(e, string.Format("could not read upgrade file {0}", UpgradeOutputFile));
      }

      try
      {
        // The file is deleted whether or not it parsed, so the post-upgrade result is read only
        // once.
        File.Delete(upgOutputFullPath);
        Logger.WriteInfo("Upgrade output file({0}) is deleted", UpgradeOutputFile);
      }
      catch (Exception e)
      {
        AceLogger.WriteException(e, string.Format("could not delete upgrade file {0}", UpgradeOutputFile));
      }
    }

    public void UpdateAceOptions()
    {
      FileInfo upgFi = null;
      try
      {
        upgFi = new FileInfo(UpgradeFileNameFullPath);
        // Records the current upgrade file as handled and ends the after-upgrade state, so
        // HandleUpgrade goes back to checking for new files.
        SaveLastUpgTime(upgFi.LastWriteTime);
        IsAfterUpgrade = false;
      }
      catch
      {
      }
    }

    public virtual void OnShowErrorMesg(string errMsg)
    {
    }

    public static string ArgsToString(string[] args)
    {
      string s = "";
      for (int i = 0; i < args.Length; i++)
      {
        // Each argument is wrapped in double quotes and joined with spaces: { "a", "b c" } gives
        // "a" "b c", and an empty array gives an empty string.
        string arg = string.Format(@"""{0}""", args[i]);
        if (i == 0)
        {
          s = arg;
        }
        else
        {
          s = s + " " + arg;
        }
      }
      return s;
    }
  }
}
