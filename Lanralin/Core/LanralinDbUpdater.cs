/*
 * Keeps one named history database current by one of three routes: downloading a whole zipped
 * database, copying a newer file from a network path, or applying incremental packages through
 * DbSync. Initialize must run first. It reads configuration, derives the network and local file
 * paths, and registers the connection string that LanralinDbQueryExecuter keys by DBId. DoDbUpdate
 * waits for the core to be ready and asks NeedToUpdateDBFile whether work is due. It then updates
 * according to the connection type and reschedules itself through SetDbSyncInterval. Download
 * completion and zip processing extract .db files into a temp folder, copy them beside LocalDbFile
 * and notify listeners. Each step is reported through a LanralinServiceStatus.
 */
using System;
using System.IO;
using Lanralin.Core.HistRate;
using System.Xml;
using FensaVio;
using System.Diagnostics;
using System.Net;
using System.ComponentModel;
using Lanralin;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace Lanralin.Core
{

    /// <summary>
    /// Per-database updater driven by the DbSyncItem base; one instance per Name/DBId pair,
    /// configured by Initialize.
    /// </summary>
    public class LanralinDbUpdater : DbSyncItem
    {
        /// <summary>
        /// Replaced in Initialize by a status carrying the database name, and only that one is
        /// registered with LanralinSystemStatus.
        /// </summary>
        LanralinServiceStatus m_DbStatus;

        protected LanralinHistConnectionType ConnectionType;
        string m_DBFolder;
        /// <summary>
        /// Volatile because download event handlers clear it while the update path reads it; true
        /// from StartDownloadDbs until the completion handler runs.
        /// </summary>
        volatile bool m_OnDBDownload = false;
        /// <summary>
        /// Reentrancy guard for StartDbSyncCommand, set and cleared only there.
        /// </summary>
        volatile bool m_IsInDbUpdate = false;
        string m_NetConnectionString;
        string m_LocalConnectionString;
        ICoreServer m_CoreServ;
        DownloadClient m_CurrentDbDownload;
        /// <summary>
        /// Normal rescheduling interval: 5 minutes, i.e. 300000 ms.
        /// </summary>
        int m_DBUpdateTicks = (int)new TimeSpan(0, 5, 0).TotalMilliseconds;
        /// <summary>
        /// Short retry interval of 5000 ms, used while the core is not ready, the local file is
        /// missing or the dealer cannot be reached.
        /// </summary>
        int m_DBNotReadyTicks = (int)new TimeSpan(0, 0, 5).TotalMilliseconds;
        /// <summary>
        /// Default package limit; the MaxPackagesToUpdate setter keeps it at 5 or more.
        /// </summary>
        int m_MaxPackages = 15;
        /// <summary>
        /// Remembers that the previous cycle already hit a dealer access error, so only the first
        /// such error is shown as Ok and repeats are shown as Maintain.
        /// </summary>
        bool m_FailedToAccessDealer = false;

        public LanralinDbUpdater()
        {
            m_DbStatus = new LanralinServiceStatus("db", "", LanralinServiceStatusType.Class);
        }

        /// <summary>
        /// Lazily built as RunDir/db/Name, so Name must be set first; Initialize may preset the
        /// folder to the directory of a relative database path.
        /// </summary>
        public string LocalDBFolder
        {
            get
            {
                if (string.IsNullOrEmpty(m_DBFolder))
                {
                    m_DBFolder = Path.Combine(AceFile.Instance.RunDir, "db", Name);
                }
                return m_DBFolder;
            }
        }

        public int DBUpdateTicks
        {
            get
            {
                return m_DBUpdateTicks;
            }
            set
            {
                m_DBUpdateTicks = value;
            }
        }

        public string Name { get; protected set; }
        protected string DBId { get; private set; }
        public string NetDBFile { get; private set; }
        public string LocalDbFile { get; private set; }
        public DateTime LastUpdateTime { get; private set; }

        public int LastPackage
        {
            get;
            private set;
        }

        public bool OnDBDownload {
            get {
                return m_OnDBDownload;
            }
            private set {
                m_OnDBDownload = value;
            }
        }

        public bool IsInDbUpdate {
            get {
                return m_IsInDbUpdate;
            }
            private set {
                m_IsInDbUpdate = value;
            }
        }

        /// <summary>
        /// Clamped from below: setting 3 stores 5, setting 20 stores 20.
        /// </summary>
        public int MaxPackagesToUpdate {
            get {
                return m_MaxPackages;
            }
            set {
                m_MaxPackages = Math.Max(5, value);
            }
        }

        /// <summary>
        /// No-op until Initialize has stored the core server.
        /// </summary>
        private void IncErrorsStatus()
        {
            if (m_CoreServ == null)
            {
                return;
            }
            m_CoreServ.IncErrorsStatus("db");
        }

        /// <summary>
        /// Must run before any other member that uses DBId, paths or the core server.
        /// </summary>
        public void Initialize(string name, string dbId, string connectionString, ICoreServer srv)
        {
            Name = name;
            // Lowercased because DBId is the key for every connection-string lookup and for
            // download checks on the core server.
            DBId = dbId.ToLower();
            MaxPackagesToUpdate = GetConfigMaxDaysBack();
            LastPackage = 0;
            m_CoreServ = srv;
            ConnectionType = GetConfConnectionType();
            // Registers the raw string first, so a non-SQLite source stays queryable even though
            // the method returns before any file paths are set.
            LanralinDbQueryExecuter.SetConnectionString(DBId, connectionString);
            m_DbStatus = new LanralinServiceStatus("db", name, LanralinServiceStatusType.Class);
            LanralinSystemStatus.AddServiceStatus(m_DbStatus);
            if (!LanralinHist.IsSqLiteConnectionString(connectionString))
            {
                return;
            }
            NetDBFile = connectionString;
            // Uses the pattern and the $1 replacement so that only the Data Source value stays.
            // For example "Data Source=db\hist.db;Version=3" leaves db\hist.db.
            NetDBFile -= (rx_i)"^Data\\s+Source\\s*=\\s*([^;]+).*$" / "$1";
            string local_fname = Path.GetFileName(NetDBFile);
            // For Internet and LocalNoCopy a relative path is resolved under RunDir and the folder
            // follows the file, e.g. db\hist.db becomes RunDir\db\hist.db with folder RunDir\db; a
            // rooted path keeps only its file name under LocalDBFolder.
            if (ConnectionType == LanralinHistConnectionType.Internet || ConnectionType == LanralinHistConnectionType.LocalNoCopy)
            {
                if (!Path.IsPathRooted(NetDBFile))
                {
                    LocalDbFile = Path.Combine(AceFile.Instance.RunDir, NetDBFile);
                    m_DBFolder = Path.GetDirectoryName(LocalDbFile);
                }
                else
                {
                    LocalDbFile = Path.Combine(LocalDBFolder, local_fname);
                }
            }
            else
            {
                LocalDbFile = Path.Combine(LocalDBFolder, local_fname);
            }
            m_NetConnectionString = connectionString;
            m_LocalConnectionString = "Data Source=" + LocalDbFile;
            // Network queries the source file directly; every other type queries the local copy.
            if (ConnectionType == LanralinHistConnectionType.Network)
            {
                LanralinDbQueryExecuter.SetConnectionString(DBId, m_NetConnectionString);
            }
            else
            {
                LanralinDbQueryExecuter.SetConnectionString(DBId, m_LocalConnectionString);
                //copy conn file to local folder to help hub get local DBs
                CreateConnectionsFile();
            }
            DbSyncInit(name, 0);
        }

        /// <summary>
        /// check if hist db file exist and not old
        /// </summary>
        /// <returns></returns>
        public bool NeedDownloadDb()
        {
            // Returns true (download needed) when the file is missing, empty or unreadable, or
            // older than the configured days.
            string local_fname = LocalDbFile;
            try
            {
                if (string.IsNullOrEmpty(local_fname) || !File.Exists(local_fname))
                {
                    return true;
                }
                var fileinfo = new FileInfo(local_fname);
                if (fileinfo.Length <= 0)
                {
                    return true;
                }

                int daysBack = GetConfigMaxDaysBack();
                // Compares calendar dates only. With the default 7, a file last written 8 dates
                // ago returns true and one written 7 dates ago returns false.
                return (DateTime.Now.Date - fileinfo.LastWriteTime.Date).TotalDays > daysBack;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Shared temp subfolder used both for whole-database downloads and for extracting zips.
        /// </summary>
        static string GetTempDir()
        {
            // Get the temporary folder path
            string tempPath = Path.GetTempPath();
            string appName = "m2020z";
            // Combine them to create a unique folder
            return Path.Combine(tempPath, appName);
        }

        /// <summary>
        /// Starts an asynchronous download and returns at once; results are handled in
        /// Client_DownloadFileCompleted, which also invokes afterDownDetegate.
        /// </summary>
        public void StartDownloadDbs(DownloadClient.AfterDownloadFinishedDelegate afterDownDetegate = null, bool forceDownload = false)
        {
            string local_fname = LocalDbFile;

            // Only one download per instance: the flag stays set until the completion handler
            // clears it.
            if (m_OnDBDownload)
            {
                Logger.WriteVerbose("ignore downloading DB file {0} - downloading in process",
                    local_fname);
                return;
            }
            m_OnDBDownload = true;

            // The main archive is chosen when the local path matches the aocmain pattern;
            // otherwise the history archive.
            string down_url = GetDownloadUrl(local_fname != null &&
                (local_fname == (rx_i)"aocmain"));

            //local temp
            string tmpdir = GetTempDir();
            try
            {
                if (!Directory.Exists(tmpdir))
                {
                    Directory.CreateDirectory(tmpdir);
                }
            }
            catch (Exception err)
            {
                AceLogger.WriteException(err, "Downloading DB: fail to create tmp directory "+ tmpdir);
                return;
            }

            // The local zip takes the URL's last segment, e.g. histdb.zip, inside the temp folder.
            string down_file = Path.Combine(tmpdir, Path.GetFileName(down_url));

            Uri downloadUri = new Uri(down_url);
            Logger.WriteInfo("Downloading DB file {0} to {1}", down_url, down_file);
            DownloadClient client = new DownloadClient(downloadUri, down_file);
            // The callback and force flag ride on the client, which is also passed as the user
            // token, so the event handlers can recover them from e.UserState.
            client.AfterDownloadClientCallback = afterDownDetegate;
            client.ForceDownload = forceDownload;

            client.DownloadProgressChanged += Client_DownloadProgressChanged;
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            client.DownloadFileAsync(downloadUri, down_file, client);
            // Kept so GetStatus can report the active download's file and percent.
            m_CurrentDbDownload = client;
        }

        /// <summary>
        /// Builds &lt;service&gt;/downloads/db/&lt;archive&gt;, adding a slash only if the service
        /// URL lacks a trailing one, and falls back to a built-in base when the service URL is
        /// blank.
        /// </summary>
        private string GetDownloadUrl(bool ismain)
        {
            string down_fname = DownloadServUrl;
            if (string.IsNullOrEmpty((down_fname ?? "").Trim()))
            {
                down_fname = "http://downloads.example/inst/";
            }
            if (down_fname != (rx)"/$")
            {
                down_fname += "/";
            }
            down_fname += "downloads/db/";
            string dbfname = ismain ? "aocmain.zip" : "histdb.zip";

            down_fname += dbfname;
            return down_fname;
        }

        /// <summary>
        /// e.ProgressPercentage is 0 to 100, so it is divided by 100 for the P2 format; 42 shows as
        /// 42.00 %.
        /// </summary>
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadClient client = e.UserState as DownloadClient;
            if (client == null)
            {
                AceLogger.WriteError("LanralinDbUpdater.Client_DownloadProgressChanged: Bad DownloadClient");
                return;
            }
            client.ProgressPercentage = e.ProgressPercentage;
            m_DbStatus.SetStatus(
                "Maintain",
                $"{e.ProgressPercentage}% מוריד נתונים",
                $"Downloading DB - {e.ProgressPercentage / 100d:P2}");
        }

        /// <summary>
        /// Cancelled and failed downloads reset the flag, run the caller's callback and count an
        /// error; success extracts, copies, restores and notifies.
        /// </summary>
        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadClient client = e.UserState as DownloadClient;
            if (client == null)
            {
                AceLogger.WriteError("LanralinDbUpdater.Client_DownloadFileCompleted: Bad DownloadClient");
                m_OnDBDownload = false;
                return;
            }
            string filename = client.LocalFileName;
            if (e.Cancelled)
            {
                AceLogger.WriteError("LanralinDbUpdater.Client_DownloadFileCompleted: File Download Canceled? {0}",
                    filename);
                m_OnDBDownload = false;
                if (client.AfterDownloadClientCallback != null)
                {
                    client.AfterDownloadClientCallback(client.ForceDownload);
                }
                m_DbStatus.SetStatus(
                    "Ok", 
                    "בוטלה הורדת הנתונים",
                    "Download DB canceled");
                IncErrorsStatus();
                return;
            }
            if (e.Error != null)
            {
                AceLogger.WriteException(e.Error, "LanralinDbUpdater.Client_DownloadFileCompleted: Failed to download file " +
                    filename);
                m_OnDBDownload = false;
                if (client.AfterDownloadClientCallback != null)
                {
                    client.AfterDownloadClientCallback(client.ForceDownload);
                }
                m_DbStatus.SetStatus(
                    "Maintain",
                    "הורדת ב.נתונים",
                    $"Download DB error {e.Error}");
                IncErrorsStatus();
                return;
            }
            Lanralin.Logger.WriteInfo("Finished downloading {0}", filename);
            m_DbStatus.SetStatus("Ok", "הנתונים הורדו", "Download DB done");

            Logger.WriteVerbose("Setting connection string of {0} to null", DBId);
            // The DBId connection is cleared while files are extracted and copied; it is restored
            // further down for every type except Network.
            LanralinDbQueryExecuter.SetConnectionString(DBId, null);
            var parentDir = Path.GetDirectoryName(filename);
            // Only entries matching \.db$ are extracted, into the temp folder that holds the zip.
            CoreBase.ExtractZip(filename, parentDir, Enumerable.Repeat(@"\.db$", 1));
            Lanralin.Logger.WriteInfo("Finished extracting files from {0} to {1}", filename, parentDir);
            // Copies the extracted file that has LocalDbFile's name into LocalDBFolder,
            // overwriting the existing copy.
            TryCopyFile(Path.Combine(parentDir, Path.GetFileName(LocalDbFile)), LocalDBFolder);
            // The aocday archive also carries aochist.db, which goes to the sibling folder, e.g.
            // RunDir/db/aocday becomes RunDir/db/aochist.
            if (Name == "aocday")
            {
                string hist_dbname = @"aochist.db";
                string hist_folder =
                    Path.GetFullPath(Path.Combine(LocalDBFolder, @"..", "aochist"));
                TryCopyFile(Path.Combine(parentDir, hist_dbname), hist_folder);
            }

            if (ConnectionType != LanralinHistConnectionType.Network)
            {
                Lanralin.Logger.WriteVerbose("Restoring connection string of {0} to {1}",
                    DBId, m_LocalConnectionString);
                LanralinDbQueryExecuter.SetConnectionString(DBId, m_LocalConnectionString);
            }
            // The download reference and flag are cleared before notifying and before the
            // callback, so the callback can start another download.
            m_CurrentDbDownload = null;
            m_OnDBDownload = false;
            m_CoreServ.NotifyListeners(null, NotifyMsg(DBId));

            if (Name == "aocday")
            {
                // aocday also refreshes the history database, so listeners of "hist" are told as
                // well.
                m_CoreServ.NotifyListeners(null, NotifyMsg("hist"));
            }
            if (client.AfterDownloadClientCallback != null)
            {
                client.AfterDownloadClientCallback(client.ForceDownload);
            }
        }

        /// <summary>
        /// Same extract-and-copy flow as a finished download, but it reads a zip already placed in
        /// BaseDownloadDir/core/db; aocday maps to histdb.zip.
        /// </summary>
        public void ProcessDbFromDownlodedZip()
        {
            string dbname = Name;
            if (dbname == "aocday")
            {
                dbname = "histdb";
            }

            Logger.WriteInfo("start copy DB file {0} from db\\.zip", dbname);
            m_DbStatus.SetStatus("Maintain", "מעתיק " + dbname, $"copy db {dbname} from downloaded zip file");
            try
            {
                string folder = Path.Combine(m_CoreServ.BaseDownloadDir, "core", "db");
                string zipfname = Path.Combine(folder, dbname + ".zip");

                // A missing zip is reported as Maintain and is not treated as an exception.
                if (!File.Exists(zipfname))
                {
                    m_DbStatus.SetStatus(
                        "Maintain",
                        dbname + " לא נמצא", 
                         dbname + "  zip file missing");
                    Logger.WriteInfo(zipfname + " not exist");
                    return;
                }
                string tmpdir = GetTempDir();
                if (!Directory.Exists(tmpdir))
                {
                    Directory.CreateDirectory(tmpdir);
                }

                TryCopyFile(zipfname, tmpdir);

                var parentDir = tmpdir;
                // Extraction reads the zip at its download location and writes into the temp
                // folder.
                CoreBase.ExtractZip(zipfname, parentDir, Enumerable.Repeat(@"\.db$", 1));
                Logger.WriteInfo("Finished extracting files from {0} to {1}", zipfname, parentDir);
                TryCopyFile(Path.Combine(parentDir, Path.GetFileName(LocalDbFile)), LocalDBFolder);
                if (Name == "aocday")
                {
                    string hist_dbname = @"aochist.db";
                    string hist_folder =
                        Path.GetFullPath(Path.Combine(LocalDBFolder, @"..", "aochist"));
                    TryCopyFile(Path.Combine(parentDir, hist_dbname), hist_folder);
                }
                m_CoreServ.NotifyListeners(null, NotifyMsg(DBId));
                if (Name == "aocday")
                {
                    m_CoreServ.NotifyListeners(null, NotifyMsg("hist"));
                }
                m_DbStatus.SetStatus("Ok", dbname + " הועתק", $"copy db {dbname} from downloaded zip file fineshed");
            }
            catch (Exception err)
            {
                // Any failure in the flow, including copy-time exceptions before the retry loop,
                // ends here as an Error status.
                m_DbStatus.SetStatus("Error", dbname + " נכשל", $"copy db {dbname} from downloaded zip file fail");
                AceLogger.WriteException(err,
                    $"fail to copy {dbname} db from downloaded zip file" );
            }
        }

        /// <summary>
        /// Up to five attempts with a 1 s pause after each failure, overwriting the target; after
        /// the fifth failure it returns without throwing, so callers continue.
        /// </summary>
        private void TryCopyFile(string file, string dir)
        {
            for (int trycount = 0; trycount < 5; trycount++)
            {
                try
                {
                    File.Copy(file,
                              Path.Combine(dir, Path.GetFileName(file)),
                              true);
                    Logger.WriteVerbose("Successfully copied {0} to {1}",
                        file, dir);
                }
                catch (Exception err)
                {
                    AceLogger.WriteException(
                        err,
                        string.Format("Failed copy file {0} to {1} (try #{2})",
                             file, dir, trycount + 1)
                        );
                    Thread.Sleep(1000);
                    continue;
                }
                // Reached only after a successful copy, ending the retries.
                break;
            }
        }

        public static string UserHistRatesConfigSectionName
        {
            get
            {
                return LanralinHistSyncHelper.UserHistRatesConfigSectionName;
            }
        }

        /// <summary>
        /// A missing or unparsable setting yields Local; parsing ignores case, so "internet" gives
        /// Internet.
        /// </summary>
        public static LanralinHistConnectionType GetConfConnectionType()
        {
            string conntype = FensaVio.Misc.GetAppConfigString(LanralinDbUpdater.UserHistRatesConfigSectionName,
              "LanralinDbConnectionType", "");
            LanralinHistConnectionType connType = LanralinHistConnectionType.Local;
            if (string.IsNullOrEmpty(conntype) ||
                    !Enum.TryParse<LanralinHistConnectionType>(conntype, true, out connType))
            {
                return LanralinHistConnectionType.Local;
            }
            return connType;
        }

        /// <summary>
        /// Default of 7 is used both as the download age limit and as the package limit in
        /// Initialize.
        /// </summary>
        public static int GetConfigMaxDaysBack()
        {
            return FensaVio.Misc.GetAppConfigInt(LanralinDbUpdater.UserHistRatesConfigSectionName,
              "LanralinDbMaxDaysBack", 7);
        }

        public string DownloadServUrl
        {
            get
            {
                return m_CoreServ.GetDownloadsServiceUrl();
            }
        }

        /// <summary>
        /// Only the Internet type depends on the downloads URL; every other type is always ready.
        /// </summary>
        public bool IsInternetAndReadyToUpdate {
            get
            {
                if (ConnectionType != LanralinHistConnectionType.Internet)
                {
                    return true;
                }
                return !string.IsNullOrEmpty(DownloadServUrl);
            }
        }

        /// <summary>
        /// Any single true condition postpones the update, and DoDbUpdate then retries after the
        /// short interval.
        /// </summary>
        private bool WaitBeforeStartUpdate()
        {
            bool waitToInit =
                m_CoreServ.CoreStatus() != LanralinCoreStatus.Ready ||  // LanralinHistory is not initialized
                !CoreBase.IsProviderLoaded("aocdb") ||                  // LanralinDb provider still not loaded (LanralinHistory initialize is not called yet)
                m_CoreServ.IsDbOnDownload(DBId) ||                      // the db in on Downloading
                CoreBase.IsLanralinDbProviderInPrefetch ||                   // wait to finish loading the prefetch
                !IsInternetAndReadyToUpdate;                  // wait to finish loading the connection string if needed
            return waitToInit;
        }

        /// <summary>
        /// err is nonzero only on failure; a true result with a negative err means the package id
        /// could not be read.
        /// </summary>
        public bool NeedToUpdateDBFile(out int err)
        {
            err = 0;
            if (ConnectionType == LanralinHistConnectionType.Network)
            {
                // Network: first pass (LastUpdateTime unset) or the source file written after the
                // last recorded update.
                return LastUpdateTime == DateTime.MinValue || LanralinHistSyncHelper.GetFileLastWriteTime(NetDBFile) > LastUpdateTime;
            }
            else if (!File.Exists(LocalDbFile))
            {
                // An Internet database cannot be patched without a base file, so it reports -5000
                // and no update; other types copy a fresh file instead.
                if (ConnectionType == LanralinHistConnectionType.Internet)
                {
                    AceLogger.WriteError("LanralinDbHelper {0}: {1} conn, No local db file to update",
                        DBId, ConnectionType);
                    err = -5000;
                    return false;
                }
                return true;
            }
            else if (ConnectionType == LanralinHistConnectionType.Local)
            {
                // Local: first pass, or the network file is newer than the local copy.
                return LastUpdateTime == DateTime.MinValue || LanralinHistSyncHelper.GetFileLastWriteTime(NetDBFile) > LanralinHistSyncHelper.GetFileLastWriteTime(LocalDbFile);
            }
            else if (ConnectionType == LanralinHistConnectionType.LocalNoCopy)
            {
                // LocalNoCopy uses the file in place and never updates it.
                return false;
            }
            //if this db is on dowloading, don't check if we need to update it - it will endup in an error!
            if (m_CoreServ.IsDbOnDownload(DBId))
            {
                return false;
            }

            // From here on only Internet and Packages remain: the last package id stored in the
            // database is compared with the last available package.
            int curPacg = GetMaxPackage();
            // A negative id, such as -200 for a missing connection, forces an update attempt while
            // passing the code back.
            if (curPacg < 0)
            {
                err = curPacg;
                return true;
            }

            PackgeFileInfo pkg_file;
            if (m_CoreServ.IsDealerProxy)
            {
                // A dealer proxy reads packages already downloaded to
                // BaseDownloadDir/Packages/Name instead of asking the downloader.
                string local_dir = Path.Combine(m_CoreServ.BaseDownloadDir, "Packages", Name);
                pkg_file = DbSync.GetLastDownloadedPackage(local_dir, Name, out err);
            }
            else
            {
                pkg_file = PackagesDownloader.Instance.GetLastPackage(Name, out err);
            }
            if (err != 0 || pkg_file == null)
            {
                AceLogger.WriteError("LanralinHistSync: check 'Need To Update DB'. fail to get last package (err: {0})",
                    err);
                return false;
            }
            PkgFile = pkg_file;
            // Any difference means work: a database at package 120 with 123 available returns
            // true.
            return curPacg != pkg_file.PackageNum;

        }

        public override void DoDbUpdate()
        {
            // The finally block always applies newTicks, so every exit path reschedules; branches
            // lower it to the short interval when a quick retry is wanted.
            int newTicks = DBUpdateTicks;
            try
            {
                // Snapshot used at the end to notify listeners only when LastUpdateTime changed.
                DateTime updtime = LastUpdateTime;
                if (WaitBeforeStartUpdate())
                {
                    newTicks = m_DBNotReadyTicks;

                    Logger.WriteInfo("LanralinDbHelper: {0} db not ready to update, retry update after {1} ms - {2}",
                        DBId, newTicks, Name);
                    m_DbStatus.SetStatus("Unknown", "מחכה לעדכון", string.Format("{0} waiting to finish initialize to start update", Name));
                    return;
                }
                int err = 0;
                if (!NeedToUpdateDBFile(out err))
                {
                    if (err != 0)
                    {
                        string status = "Maintain";
                        // The first dealer error shows Ok and retries in 5 s; a repeat shows
                        // Maintain. Other errors clear the dealer flag.
                        if (PackagesDownloader.IsDealerAccessError(err))
                        {
                            newTicks = m_DBNotReadyTicks;
                            if (!m_FailedToAccessDealer)
                            {
                                status = "Ok";
                            }
                            m_FailedToAccessDealer = true;
                        }
                        else
                        {
                            m_FailedToAccessDealer = false;
                        }
                        if (status == "Ok")
                        {
                            m_DbStatus.SetStatus(status, "בודק עדכונים", $"checks for db updates ({err})");
                        }
                        else
                        {
                            m_DbStatus.SetStatus(status, "בדיקת עדכון", $"Fail to check if db needs to be updated ({err})");
                        }
                    }
                    else
                    {
                        string extra = (PkgFile != null) ? ": " + PkgFile.Descreption : "";
                        m_DbStatus.SetStatus("Ok", "נתונים מעודכנים", $"Database is up to date {extra}");
                    }
                    return;
                }
                m_FailedToAccessDealer = false;
                // Network only records the source time; queries already read the source directly.
                if (ConnectionType == LanralinHistConnectionType.Network)
                {
                    LastUpdateTime = LanralinHistSyncHelper.GetFileLastWriteTime(NetDBFile) ;
                    m_DbStatus.SetStatus("Ok", "נתונים מעודכנים", "Database Updated");
                }
                else if (ConnectionType == LanralinHistConnectionType.Internet ||
                    ConnectionType == LanralinHistConnectionType.Packages)
                {
                    // A missing or empty copy cannot take packages, so it retries in 5 s with a
                    // warning; GetFileSize returns -1 for a missing file.
                    if (!File.Exists(LocalDbFile) || GetFileSize(LocalDbFile) <= 0)
                    {
                        newTicks = m_DBNotReadyTicks;
                        AceLogger.WriteError("LanralinDbHelper: {0} db file not exist, retry update after {1} ms - {2}",
                            DBId, newTicks, Name);
                        m_DbStatus.SetStatus("Warning", "נתונים חסרים", "Error in Db Updater: no local DB file " + Name);
                        IncErrorsStatus();
                        return;
                    }
                    m_DbStatus.SetStatus("Maintain", "מעדכן חבילות", $"{Name} download and update DB packages");
                    Logger.WriteInfo("LanralinDbHelper: Start update {0} DB - connection {1}",
                        Name, ConnectionType);

                    // Switches LanralinDayExecuter to the network string for the sync and back
                    // afterwards; this only has effect for Local and Packages.
                    SetConnectionString(true); //start command with internet connection
                    bool? isNewDownload = StartDbSyncCommand();
                    SetConnectionString(false); //restore the connection to local
                    string extra = (PkgFile != null) ? ": " + PkgFile.Descreption : "";
                    // null means nothing new or a sync already running, false a failed sync, and
                    // true an applied update.
                    if (isNewDownload == null)
                    {
                        m_DbStatus.SetStatus("Ok", "נתונים מעודכנים", $"Database is up to date {extra}");
                        return;//no new downloads
                    }
                    else if (isNewDownload == false)
                    {
                        newTicks = m_DBUpdateTicks;
                        AceLogger.WriteError("LanralinDbHelper: Fail to update {0} file, try after {1} milliseconds", 
                            DBId, m_DBUpdateTicks);
                        m_DbStatus.SetStatus("Error", "שגיאה בעדכון נתונים", "Error in Db Updater");
                        IncErrorsStatus();
                        return;
                    }
                    LastUpdateTime = LanralinHistSyncHelper.GetFileLastWriteTime(LocalDbFile);
                    m_DbStatus.SetStatus("Ok", "נתונים מעודכנים", "Database Updated " + extra);
                }
                else if (ConnectionType == LanralinHistConnectionType.Local)
                {
                    DateTime netWriteTime = LanralinHistSyncHelper.GetFileLastWriteTime(NetDBFile);
                    DateTime localWriteTime = LanralinHistSyncHelper.GetFileLastWriteTime(LocalDbFile);
                    // Copies when the network file is newer or the local copy is under a third of
                    // its size: 100 MB local against 400 MB network gives 300 < 400, so it copies.
                    if (netWriteTime > localWriteTime || GetFileSize(LocalDbFile) * 3 < GetFileSize(NetDBFile))
                    {
                        SetConnectionString(true); //start command with internet connection
                        Logger.WriteInfo("LanralinDbHelper: Start copy DB from {0} to {1} (Time {2} vs {3}  Size {4} vs {5})",
                            NetDBFile, LocalDbFile, netWriteTime, localWriteTime,
                            GetFileSize(NetDBFile), GetFileSize(LocalDbFile));
                        if (CopyDbFileFromNet())
                        {
                            LastUpdateTime = LanralinHistSyncHelper.GetFileLastWriteTime(LocalDbFile);
                            Logger.WriteVerbose("LanralinDbHelper: after copy DB from {0} to {1} Time {2}",
                                NetDBFile, LocalDbFile, LastUpdateTime);
                            m_DbStatus.SetStatus("Ok", "נתונים מעודכנים", "Database Updated");
                        }
                        else
                        {
                            AceLogger.WriteError("LanralinDbHelper: failed to copy DB from {0} to {1} - will try again",
                                NetDBFile, LocalDbFile);
                            m_DbStatus.SetStatus("Maintain", "עדכון נתונים", "Fail to copy db from Net");
                            IncErrorsStatus();
                        }
                        SetConnectionString(false); //restore the connection to local
                    }
                    else
                    {
                        // No copy needed, but the first pass still records the local time so later
                        // passes compare against it.
                        LastUpdateTime = localWriteTime; // the first pass over an up-to-date copy
                        m_DbStatus.SetStatus("Ok", "נתונים מעודכנים", "Database is up to date");
                    }
                }
                if (updtime != LastUpdateTime)
                {
                    m_CoreServ.NotifyListeners(null, NotifyMsg(DBId));
                }
            }
            catch (DownloaderDealerAccessException err)
            {
                // The first dealer access failure retries in 5 s with an Ok status; later ones
                // keep the normal interval and show Maintain.
                if (!m_FailedToAccessDealer)
                {
                    newTicks = m_DBNotReadyTicks;
                    AceLogger.WriteException(err,
                        string.Format("LanralinDbHelper: fail to update DB {0} - dealer access error {1} {2}",
                        Name, err.Error, err.Message));
                    m_DbStatus.SetStatus("Ok", "עדכון חבילה גישה לדילר", "no dealer access to update DB " + Name + ": " + err.Message);
                    m_FailedToAccessDealer = true;
                }
                else
                {
                    AceLogger.WriteException(err,
                        string.Format("LanralinDbHelper: fail to download update for DB {0} - dealer access error {1} {2}",
                        Name, err.Error, err.Message));
                    m_DbStatus.SetStatus("Maintain", "עדכון נתונים", "Error: fail to download update for DB " + Name + ": " + err.Message);
                }
                return;
            }
            catch (UnpackPackageFileSecurityException err)
            {
                AceLogger.WriteException(err, string.Format("LanralinDbHelper: fail to update DB {0}: {1} {2}",
                        Name, err.Error, err.Message));
                m_DbStatus.SetStatus("Error", "שגיאה בעדכון נתונים", "Error: fail to update DB " + Name + ": " + err.Message);
                IncErrorsStatus();
                return;
            }
            catch (DbSyncException err)
            {
                AceLogger.WriteException(err, string.Format("HistoricalDataManager: fail to update DB {0}: {1} {2}",
                    Name, err.Error, err.Message));
                m_DbStatus.SetStatus("Error", "שגיאה בעדכון נתונים", "Error: fail to update DB " + Name + ": " + err.Message);
                IncErrorsStatus();
                return;
            }
            catch (Exception err)
            {
                AceLogger.WriteException(err, "LanralinDbHelper: fail to update DB " + Name);
                m_DbStatus.SetStatus("Error", "שגיאה בעדכון נתונים", "Error: fail to update DB " + Name);
                IncErrorsStatus();
                return;
            }            
            finally
            {
                SetDbSyncInterval(newTicks);
            }
        }
        
        /// <summary>
        /// ProgressPercentage is a fraction: 0.25 shows as 25% and 25.00 %.
        /// </summary>
        public override void OnSyncProgressCnaged(double ProgressPercentage, string info)
        {
            string progr = string.Format("{0:0}%", ProgressPercentage * 100);

            m_DbStatus.SetStatus(
                "Maintain",
                $"{progr} מעדכן {DBId}",
                $"{Name} download and update DB packages {ProgressPercentage:P2} ({info ?? "upd"})");

        }

        /// <summary>
        /// Virtual so subclasses can change the message that listeners receive for a database id.
        /// </summary>
        protected virtual string NotifyMsg(string dbid)
        {
             return CoreResult.lanralinDbNotify.ToString(dbid);
        }

        /// <summary>
        /// Returns -1 for an empty or missing name and -2 on any error, so size comparisons treat
        /// such files as smaller than any real file.
        /// </summary>
        public static long GetFileSize(string fname)
        {
            try
            {
                if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
                {
                    return -1;
                }
                var fileinfo = new FileInfo(fname);
                return fileinfo.Length;
            }
            catch
            {
                return -2;
            }

        }

        /// <summary>
        /// Only the Local type copies, keeping the source's write time through TryCopyFileWithTime;
        /// every other type returns false.
        /// </summary>
        private bool CopyDbFileFromNet()
        {
            if (ConnectionType != LanralinHistConnectionType.Local)
            {// if hist db is an hist server could not update local file
                // hist server always update all dbs 
                return false;
            }
            if (!LanralinHistSyncHelper.TryCopyFileWithTime(NetDBFile, LocalDbFile))
            {
                AceLogger.WriteError("LanralinDbHelper: failed to copy file from {0} to {1}",
                    NetDBFile, LocalDbFile);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Affects LanralinDayExecuter, which is separate from the DBId connection in
        /// LanralinDbQueryExecuter, and only for Local and Packages.
        /// </summary>
        public void SetConnectionString(bool net=true)
        {
            if (ConnectionType != LanralinHistConnectionType.Local &&
                ConnectionType != LanralinHistConnectionType.Packages)
            {
                return;
            }
            if (net)
            {
                LanralinDayExecuter.ConnectionString = m_NetConnectionString;
            }
            else
            {
                LanralinDayExecuter.ConnectionString= m_LocalConnectionString;
            }
            Logger.WriteVerbose("LanralinDay set connection to {0} = {1}",
                (net?"net": "local"), LanralinDayExecuter.ConnectionString);
        }

        public void CreateConnectionsFile()
        {
            if (ConnectionType == LanralinHistConnectionType.Network)
            {
                return;
            }
            string conn;
            if (!LanralinDbQueryExecuter.TryGetConnectionString(DBId, out conn))
            {
                return;
            }
            // Writes a single "Name = connection" line into LocalDBFolder/connections.
            string fname = Path.Combine(LocalDBFolder, "connections");
            FensaVio.Misc.WriteTextFile(fname, Name + " = " + conn);
        }

        /// <summary>
        /// Returns -200 when no connection is registered for DBId; otherwise the id stored in the
        /// database by DbSync.
        /// </summary>
        public int GetMaxPackage()
        {
            string dbid = DBId;
            string conn;
            if (!LanralinDbQueryExecuter.TryGetConnectionString(dbid, out conn))
            {
                return -200;
            }
            return DbSync.GetLastPackageId(conn);
        }

        /// <summary>
        /// Returns null when a sync is already running or throws, true when there is nothing to
        /// sync, and otherwise DbSync's result.
        /// </summary>
        public bool? StartDbSyncCommand()
        {
            if (IsInDbUpdate)
            {
                return null;
            }
            try
            {
                IsInDbUpdate = true;
                // Types that do not use packages report success at once; the finally block still
                // clears the guard.
                if (ConnectionType != LanralinHistConnectionType.Internet &&
                    ConnectionType != LanralinHistConnectionType.Packages)
                {
                    return true;
                }
                string conn;
                if (!LanralinDbQueryExecuter.TryGetConnectionString(DBId, out conn))
                {
                    return true;
                }

                Logger.WriteInfo("Start update {0} DB file from {1}", Name, conn);
                bool? ret = null;
                string folder = m_CoreServ.BaseDownloadDir;
                // In hub bleach mode packages come from the bleach folder, while BaseDownloadDir
                // is still passed as the second folder.
                if (m_CoreServ.IsHubBleachMode)
                {
                    folder = m_CoreServ.HubBleachFolder;
                }

                Stopwatch spw = new Stopwatch();
                spw.Start();
                using (DbSync dbSync = new DbSync(Name, conn,  folder, m_CoreServ.BaseDownloadDir, this, m_CoreServ))
                {
                    ret = dbSync.StartSyncDb();
                }
                spw.Stop();
                Logger.WriteInfo("End update {0} DB file ({1}), took {2} msec", DBId, ret.GetValueOrDefault(), spw.ElapsedMilliseconds);

                return ret;
            }
            catch (Exception err)
            {
                AceLogger.WriteException(err, "LanralinDbUpdater.StartDbSyncCommand: fail to start db sync command for " + Name);
                IncErrorsStatus();
                return null;
            }
            finally
            {
                IsInDbUpdate = false;
            }
        }

        /// <summary>
        /// Builds an element named after the database; the Download child is added only while a
        /// download reference is held.
        /// </summary>
        public XmlElement GetStatus(XmlDocument doc)
        {
            string conn;
            if (!LanralinDbQueryExecuter.TryGetConnectionString(DBId, out conn))
            {
                conn = "Not found";
            }
            XmlElement el_db = doc.CreateElement(Name);
            el_db.SetAttribute("Connectiontype", ConnectionType.ToString());
            el_db.SetAttribute("ConnectionString", conn);
            // The "s" format gives a sortable date-time, such as 2000-01-31T13:45:00.
            el_db.SetAttribute("UpdateTime", LastUpdateTime.ToString("s"));
            el_db.SetAttribute("LastPackage", LastPackage.ToString());
            XmlElement el_down = doc.CreateElement("Download");
            el_down.SetAttribute("File", m_CurrentDbDownload?.LocalFileName);
            el_down.SetAttribute("Percent", m_CurrentDbDownload?.ProgressPercentage.ToString());
            if (m_CurrentDbDownload != null)
            {
                el_db.AppendChild(el_down);
            }
            return el_db;
        }
        /// <summary>
        /// WebClient subclass that carries the target path, progress, force flag and completion
        /// callback; it is passed as its own user token.
        /// </summary>
        public class DownloadClient : WebClient
        {
            System.Uri m_RemoteUri;
            string m_LocalFile;
            /// <summary>
            /// Receives the ForceDownload flag after a download completes, whether it succeeded,
            /// failed or was cancelled.
            /// </summary>
            public delegate void AfterDownloadFinishedDelegate(bool force);

            public AfterDownloadFinishedDelegate AfterDownloadClientCallback;

            public DownloadClient(Uri uri, string file)
            {
                m_RemoteUri = uri;
                m_LocalFile = file;
            }

            public System.Uri RemoteUri
            {
                get
                {
                    return m_RemoteUri;
                }
            }

            public String LocalFileName
            {
                get
                {
                    return m_LocalFile;
                }
            }

            public int ProgressPercentage { get; set; }

            public bool ForceDownload { get; set; }
        }
    }
}
