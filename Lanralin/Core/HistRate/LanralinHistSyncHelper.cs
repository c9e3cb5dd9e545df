/*
 * Keeps a local copy of the LanralinHist historical-rates database in step with a network source.
 * The constructor uses the connection type to choose between the network connection string and a
 * local SQLite file. It writes the choice into the shared LanralinHist connection strings, along
 * with an optional private database. Callers then run Initialize, ask NeedToUpdateDBFile and call
 * UpdateLocalLanralinHistDB, which either copies the network file with its timestamp or runs a
 * DbSync through StartDbSyncCommand. IsInDbUpdate prevents overlapping syncs, and
 * DoVacuumLocalDbFile compacts the local file while keeping its write time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;

using FensaVio;

namespace Lanralin.Core.HistRate
{
    public class LanralinHistSyncHelper
    {
        public delegate void DBUpdatedCallback(bool ret);

        private volatile bool m_IsInDbUpdate;
        private LanralinHistConnectionType m_ConnectionType;
        private int m_MaxPackages = 5;
        private string m_DBFolder;
        private string m_NetConnectionString;
        private string m_LocalConnectionString;
        private DBUpdatedCallback UpdateDBEndCallBack;

        public LanralinHistSyncHelper( ICoreServer serv, LanralinHistConnectionType connType, string netConnectionString, int maxPackagesToUpd )
        {
            CoreServ = serv ;
            m_ConnectionType = connType;
            NetDBFile = netConnectionString;
            IsSqLiteDB = LanralinHist.IsSqLiteConnectionString(netConnectionString);
            
            // Non-SQLite connection strings serve as both the net and the local string, and the
            // constructor returns before any file paths are worked out.
            if ( !IsSqLiteDB )
            {
              m_NetConnectionString = netConnectionString;
              m_LocalConnectionString = netConnectionString;
              return;
            }
            // Later code uses NetDBFile as a file path (a rooted check, write times, copying), so
            // it is reduced here with the Data Source pattern and $1 as the replacement.
            NetDBFile -= (rx_i)@"^Data\s+Source\s*=\s*([^;]+).*$" / "$1";

            // For Internet and LocalNoCopy, a relative path is resolved against RunDir and its
            // directory becomes LocalDBFolder; for example, db\x.db under RunDir gives
            // RunDir\db\x.db in folder RunDir\db. A rooted path falls back to the default folder.
            if (ConnectionType == LanralinHistConnectionType.Internet || ConnectionType == LanralinHistConnectionType.LocalNoCopy)
            {
                if (!Path.IsPathRooted(NetDBFile) )
                {
                    LocalDbFile = Path.Combine(AceFile.Instance.RunDir, NetDBFile);
                    m_DBFolder = Path.GetDirectoryName( LocalDbFile );
                }
                else
                {
                    LocalDbFile = Path.Combine( LocalDBFolder, DbName + ".db");
                }
            }
            else
            {
              LocalDbFile = Path.Combine( LocalDBFolder, DbName + ".db");
            }
            // This baseline time is what NeedToUpdateDBFile compares the network file against for
            // Internet connections; UpdateLocalLanralinHistDB refreshes it.
            LastNetDBFileTime = GetNetDbFileTime();
            
            
            m_NetConnectionString = netConnectionString;
            m_LocalConnectionString = "Data Source=" + LocalDbFile;
            UseNetConnectionString = false;
            // Internet reads the network database directly, and every other type reads the local
            // copy; the assignment goes to the shared LanralinHist setting.
            if (connType == LanralinHistConnectionType.Internet)
            {
                ConnectionString = m_NetConnectionString;
                UseNetConnectionString = true;
            }
            else
            {
                ConnectionString = m_LocalConnectionString;
            }
            MaxPackagesToUpdate = maxPackagesToUpd;
            
            String basestr = HistoricalDataManager.GetSuperHistName();
            string superName = null;
            string _pw = null;
            // GetSuperName succeeds only when the odd-index characters of basestr match the
            // machine name. Otherwise the private database name falls back to a fixed default and
            // the password stays null.
            if ( !GetSuperName(basestr, out superName, out _pw) )
            {
                superName = "myaochist";
            }

            superName = Path.Combine( LocalDBFolder, superName + ".db" );
            // MyConnectionString is assigned only when that file already exists; otherwise the
            // shared value is left untouched.
            if ( File.Exists( superName) )
            {
               Lanralin.Logger.WriteInfo("LanralinHist: connect to private db file {0}", superName);
               MyConnectionString = string.Format("Data Source={0}", superName);
               if ( !string.IsNullOrEmpty(_pw) )
               {
                   MyConnectionString += ";Password="+_pw;
               }
            }
        }

        public ICoreServer CoreServ { get; private set; }

        /// <summary>
        /// The volatile backing field lets a check from another thread see the latest value;
        /// StartDbSyncCommand sets the flag for the length of a sync.
        /// </summary>
        public bool IsInDbUpdate { get { return m_IsInDbUpdate; } private set { m_IsInDbUpdate = value; } }
        public static string UserHistRatesConfigSectionName { get { return "userSettings/Lanralin.Core.Properties.AceHistRates"; } }

        /// <summary>
        /// For opt -hist in any case, it appends .db and takes the first six characters with the
        /// third and fourth swapped, so "abcdefg" becomes "abcdefg.db" and then "abdcef". Without
        /// at least three input characters the result is "none". Any other opt interleaves s with
        /// the machine name, padded with random characters when the name is shorter, so s "ab" on
        /// machine "PC1" gives "apbc". The result is lowercased.
        /// </summary>
        public static string GetSuperValue( string s, string opt )
        {
            string _password = "none";
            if (opt.ToLower() == "-hist")
            {
                s = s + ".db";
                if ( s.Length > 5 ) 
                { 
                    _password = string.Format("{0}{1}{2}{3}{4}{5}", s[0], s[1], s[3], s[2], s[4], s[5]).ToLower();
                }
            } 
            else 
            {
                string machineName = Environment.MachineName;
                _password = "";
                while( machineName.Length < s.Length )
                {
                    machineName += getRandomChar();
                }
                for (int i = 0; i < s.Length && i < machineName.Length; ++i)
                {
                    _password += string.Format("{0}{1}", s[i], machineName[i]);
                }
            }
            _password = _password.ToLower();
            return _password;
        }

        /// <summary>
        /// Builds a new Random on each call and returns one character of the fixed set as a string.
        /// </summary>
        private static string getRandomChar()
        {
            string ch = "abcdefghijklmnopqrstuvwxyz_0123456789";
            Random r = new Random();
            int n = r.Next(0, ch.Length - 1);
            return string.Format("{0}", ch[n]);
        }
         
        /// <summary>
        /// Splits basestr into even-index characters, which form the name, and odd-index
        /// characters, which form a check. The check and the machine name are both cut to the
        /// shorter length and compared ignoring case. For example, "aXbY" gives the name "ab" and
        /// the check "XY", which matches machine "xyz" after it is cut to "xy". The password is
        /// built from the name plus ".db", as in GetSuperValue's -hist branch, and is cleared when
        /// the check fails.
        /// </summary>
        private bool GetSuperName(string basestr, out string superName, out string pw )
        {
            superName = null;
            pw = null;
            if (string.IsNullOrEmpty(basestr))
            {
                return false;
            }
            string n = "";
            string x = "";

            for (int i = 0; i < basestr.Length; ++i)
            {
                string ch = "" + basestr[i];

                if (i % 2 == 0)
                {
                    n += ch;
                }
                else 
                {
                    x += ch;
                }
            }
            superName = n;
            n += ".db";
            if ( n.Length > 5 )
            {
                pw = string.Format("{0}{1}{2}{3}{4}{5}", n[0], n[1], n[3], n[2], n[4], n[5]).ToLower();
            }
            string machineName = Environment.MachineName;

            if ( x.Length > machineName.Length )
            {
                x = x.Remove(machineName.Length, x.Length - machineName.Length);
            }
            else if ( machineName.Length > x.Length )
            {
                machineName = machineName.Remove(x.Length, machineName.Length - x.Length );
            }

            bool eq = string.Compare(x, machineName, true) == 0;
            if (!eq)
            {
                pw = null;
            }

            return eq;
        }

        public bool IsSqLiteDB { get; private set; }
        public string DbName { get { return "aochist"; } }
        public string NetDBFile { get; private set; }
        public string LocalDbFile { get; private set; }
        public DateTime LastNetDBFileTime { get; private set; }
        public bool UseNetConnectionString{ get; private set; }
        /// <summary>
        /// The setter enforces a minimum of 5, so 2 stores 5 and 8 stores 8.
        /// </summary>
        public int MaxPackagesToUpdate
        {
            get { return m_MaxPackages; }
            set
            {
                m_MaxPackages = Math.Max(5, value);
            }
        }
        public string DownloadServUrl { get { return CoreServ.GetDownloadsServiceUrl(); } }

        /// <summary>
        /// Always true for non-Internet types; an Internet connection is ready only when the core
        /// server reports a download service URL.
        /// </summary>
        public bool IsInternetAndReadyToUpdate
        {
            get 
            {
                if (ConnectionType != LanralinHistConnectionType.Internet)
                {
                    return true;
                }
                return !string.IsNullOrEmpty( DownloadServUrl );
            }
        }
        public LanralinHistConnectionType ConnectionType { get { return m_ConnectionType; } }
        /// <summary>
        /// Falls back lazily to RunDir\db\aochist unless the constructor already set a folder from
        /// a relative network path.
        /// </summary>
        public string LocalDBFolder
        {
            get
            {
                if ( string.IsNullOrEmpty(m_DBFolder))
                { 
                    m_DBFolder = Path.Combine(AceFile.Instance.RunDir, "db", DbName);
                }
                 return m_DBFolder;
            }
        }

        public string ConnectionString
        {
            get
            {
                // Backed by the shared LanralinHist setting, so setting it here changes the
                // connection used by all LanralinHist users.
                return LanralinHist.ConnectionString;
            }
            private set { LanralinHist.ConnectionString = value; }
        }
        /// <summary>
        /// Also shared through LanralinHist; the constructor sets it only when the private database
        /// file exists.
        /// </summary>
        public string MyConnectionString
        {
            get
            {
                return LanralinHist.MyConnectionString;
            }
            private set { LanralinHist.MyConnectionString = value; }
        }

        /// <summary>
        /// Only SQLite setups store the callback. Internet stops there, while the other types make
        /// sure the local folder exists and write the connections file. A failure to create the
        /// folder is rethrown as an AceException naming the path.
        /// </summary>
        public void Initialize(DBUpdatedCallback callback)
        {
            if ( !IsSqLiteDB )
                return;

            UpdateDBEndCallBack = callback;
            if (ConnectionType == LanralinHistConnectionType.Internet)
                return;
            
            if (!Directory.Exists(LocalDBFolder))
            {
                try
                {
                    Directory.CreateDirectory(LocalDBFolder);
                }
                catch (Exception e)
                {
                    throw new AceException("Could not creat {0} folder - {1}", LocalDBFolder, e.Message);
                }
            }
            CreateConnectionsFile();
        }

        /// <summary>
        /// Empty names, missing files and any exception all map to DateTime.MinValue, which callers
        /// treat as having no time.
        /// </summary>
        public static DateTime GetFileLastWriteTime(string fname)
        {
            try
            {
                if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
                {
                    return DateTime.MinValue;
                }
                FileInfo fi = new FileInfo(fname);
                return fi.LastWriteTime;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
        private DateTime GetNetDbFileTime()
        {
            return GetFileLastWriteTime(NetDBFile);
        }

        /// <summary>
        /// Internet needs an update when no baseline was recorded or the network file is newer. A
        /// missing or empty local file needs one, and so does a Local copy older than the network
        /// file, while LocalNoCopy never does. Other types compare the highest package in the
        /// database with the last downloaded one and need an update when they differ. A download
        /// already in progress, or a failed lookup, gives false, with err set by the lookup.
        /// </summary>
        public bool NeedToUpdateDBFile( out int err )
        {
            err = 0;
            if ( ConnectionType == LanralinHistConnectionType.Internet )
            {
                return (LastNetDBFileTime == DateTime.MinValue) || (GetNetDbFileTime() > LastNetDBFileTime );
            }
            
            if ( !File.Exists( LocalDbFile ) || LanralinDbUpdater.GetFileSize(LocalDbFile) <= 0 )
            {
                if ( ConnectionType == LanralinHistConnectionType.Internet )
                {
                    AceLogger.WriteError( "LanralinHistSync: {0} conn, No local db file to update", ConnectionType);
                    err = -5000;
                    return false;
                }
                else
                {
                    return true;
                }
            }

            if (ConnectionType == LanralinHistConnectionType.Local)
            {
                return GetNetDbFileTime() > GetFileLastWriteTime(LocalDbFile);
            }
            else if (ConnectionType == LanralinHistConnectionType.LocalNoCopy)
            {
                return false;
            }

            if (CoreServ.IsDbOnDownload("hist"))
                return false;

            // A non-positive maximum package number is treated as needing a sync without checking
            // downloads.
            int amax = LanralinHist.GetMaxPackage();
            if (amax <= 0)
            {
                return true;
            }

            PackgeFileInfo pfi;
            // In dealer proxy mode the last package is read from the Packages\aochist folder under
            // the download directory instead of through PackagesDownloader.
            if (CoreServ.IsDealerProxy)
            {
                string packagesfolder = Path.Combine(CoreServ.BaseDownloadDir, "Packages", DbName);
                pfi = DbSync.GetLastDownloadedPackage(packagesfolder, DbName, out err);
            }
            else
            {
                pfi = PackagesDownloader.Instance.GetLastPackage(DbName, out err);
            }

            if (err != 0)
            {
                AceLogger.WriteError("LanralinHistSync: check 'Need To Update DB'. fail to get last package (err: {0})", err);
                return false;
            }

            // The last package is published to HistoricalDataManager before the comparison, so it
            // is set even when no update follows.
            HistoricalDataManager.Instance.PkgFile = pfi;
            
            return !(amax == pfi.PackageNum);
        }

        /// <summary>
        /// Only the Local and Packages types switch; Internet and LocalNoCopy keep the string
        /// chosen by the constructor. The method writes the shared LanralinHist setting and records
        /// which string is in use.
        /// </summary>
        public void SetConnectionString(bool net = true)
        {
            if (ConnectionType != LanralinHistConnectionType.Local && ConnectionType != LanralinHistConnectionType.Packages)
            {
                return;
            }
            if (net )
            {
                LanralinHist.ConnectionString = m_NetConnectionString;
                UseNetConnectionString = true;
            }
            else
            {
                LanralinHist.ConnectionString = m_LocalConnectionString;
                UseNetConnectionString = false;
            }
        }
       
        /// <summary>
        /// Runs only for a Local SQLite copy when configuration enables vacuuming.
        /// </summary>
        public void DoVacuumLocalDbFile()
        {
            if ( ConnectionType != LanralinHistConnectionType.Local || !IsSqLiteDB || !HistoricalDataManager.GetConfigDoVacuum())
               return;

            // The write time is captured and restored after the vacuum. Otherwise the fresh
            // timestamp would hide a newer network file from the Local check in
            // NeedToUpdateDBFile.
            DateTime fileTime = GetFileLastWriteTime(LocalDbFile);

            Lanralin.Logger.WriteInfo("Start vacuum LanralinHist DB file {0}", LocalDbFile);
            Stopwatch sw = new Stopwatch();
            sw.Start();
            LanralinHist.DoVacuum(m_LocalConnectionString);
            sw.Stop();
            Lanralin.Logger.WriteInfo("End vacuum LanralinHist DB file {0}", LocalDbFile);
            if (fileTime != DateTime.MinValue)
            {
                try
                {
                    File.SetLastWriteTime(LocalDbFile, fileTime);
                }
                catch (Exception e)
                {
                    AceLogger.WriteException(e, "fail to set local LanralinHist db file time after vacuum");
                }
            }
        }

        /// <summary>
        /// Returns null when StartDbSyncCommand finds a sync already running or catches an
        /// exception. Internet only refreshes the baseline time. Local always copies the file, and
        /// Packages copies only when no local file exists yet. Every other case, including
        /// LocalNoCopy, runs a DbSync.
        /// </summary>
        public bool? UpdateLocalLanralinHistDB() 
        {
            Lanralin.Logger.WriteLine("Update LanralinHist DB File...");
            if (ConnectionType == LanralinHistConnectionType.Internet)
            {
                LastNetDBFileTime = GetNetDbFileTime();
                return true;
            }


            bool? ret = false;
            bool bTryToCopy = File.Exists(LocalDbFile);
            if (ConnectionType == LanralinHistConnectionType.Local || !bTryToCopy && ConnectionType == LanralinHistConnectionType.Packages )
            {
                Lanralin.Logger.WriteInfo("Start copy LanralinHist DB file from {0}", NetDBFile);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                ret = TryCopyFileWithTime(NetDBFile, LocalDbFile);
                sw.Stop();
                Lanralin.Logger.WriteInfo("End copy LanralinHist DB file, took {0} msec", sw.ElapsedMilliseconds);
            }
            else 
            {
                ret = StartDbSyncCommand();
            }
           
            return ret;
        }

        /// <summary>
        /// Returns empty for non-Packages types and null when the Packages\aochist folder next to
        /// the network file is missing, so the caller adds -pkgsdir only for a real folder.
        /// </summary>
        string GetPackagesDir()
        {
            if (ConnectionType != LanralinHistConnectionType.Packages)
            {
                return String.Empty;
            }
            string dir = Path.GetDirectoryName(NetDBFile);
            string packagesDir = Path.Combine(dir, "Packages", DbName);
            if (!Directory.Exists(packagesDir))
                return null;
            return packagesDir;
        }

        public bool? StartDbSyncCommand()
        {
            // A second call during a running sync returns null at once; the finally block clears
            // the flag even when the sync throws.
            if (IsInDbUpdate)
            {
                return null;
            }

            try
            {
                IsInDbUpdate = true;
                string fname = NetDBFile;
                if (NetDBFile == (Lanralin.rx)"^([^;]+);")
                   fname = Lanralin.rx.D1;
                string param = String.Empty;
                if (ConnectionType == LanralinHistConnectionType.Internet)
                {
                    param = string.Format("-url \"{0}://{1}\"", "node", DownloadServUrl);
                }
                else
                {
                    param = string.Format("-url \"net://{0}\" -maxpkgs {1}", fname, m_MaxPackages);
                    string pkgs = GetPackagesDir();
                    if (!string.IsNullOrEmpty(pkgs))
                    {
                        param += string.Format(" -pkgsdir {0}", pkgs);
                    }
                }

                Lanralin.Logger.WriteInfo("Start update LanralinHistDB file from {0}", NetDBFile);
                bool? ret = null;

                string downloadFolder = CoreServ.BaseDownloadDir;
                // Hub bleach mode downloads into its own folder, while BaseDownloadDir is still
                // passed as the second folder.
                if (CoreServ.IsHubBleachMode)
                {
                    downloadFolder = CoreServ.HubBleachFolder;
                }

                Stopwatch sw = new Stopwatch();
                sw.Start();
                // DbSync is given the current shared LanralinHist connection string, so the target
                // is whichever one the constructor or SetConnectionString chose last.
                using (var hds = new DbSync(DbName,
                            LanralinHist.ConnectionString,
                            downloadFolder,
                            CoreServ.BaseDownloadDir,
                            HistoricalDataManager.Instance,
                            CoreServ))
                {
                    ret = hds.StartSyncDb();
                }

                sw.Stop();

                Lanralin.Logger.WriteInfo("End update LanralinHist DB file ({0}), took {1} msec", ret, sw.ElapsedMilliseconds);
                return ret;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Failed to update LanralinHist DB file");
                return null;
            }
            finally
            {
                IsInDbUpdate = false;
            }
        }

        /// <summary>
        /// Copies first to conn.tmp in the destination folder and then moves it into place with the
        /// source's write time. The destination is therefore not touched until the full copy
        /// exists, and it keeps the network timestamp that the Local check compares against. Any
        /// exception is logged and gives false.
        /// </summary>
        public static bool TryCopyFileWithTime( string source, string dest )
        {
            string dir = Path.GetDirectoryName(dest);
            string tmpfile = Path.Combine(dir, "conn.tmp");
            try
            {
                if ( !Directory.Exists(dir) )
                {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(source, tmpfile, true);
                DateTime tim = File.GetLastWriteTime(source);
                return AceFile.MoveFileWithTime(tmpfile, dest, tim);
            }
            catch (Exception ec)
            {
                AceLogger.WriteException(ec, "Failed to copy lanralin db file");
                return false;
            }
        }

        /// <summary>
        /// Writes the line "aochist = " followed by the current shared connection string to a file
        /// named connections in LocalDBFolder; Internet setups skip this.
        /// </summary>
        public void CreateConnectionsFile()
        {
            if (ConnectionType == LanralinHistConnectionType.Internet)
                return;

            string fname = Path.Combine(LocalDBFolder, "connections");
            string connStr = "aochist = " + ConnectionString;

            FensaVio.Misc.WriteTextFile(fname, connStr);
        }
    }
}
