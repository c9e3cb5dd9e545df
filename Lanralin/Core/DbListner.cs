/*
 * Brings a local database up to date by applying numbered packages in strict order. Packages can
 * come from PackagesDownloader and be applied (StartSyncDbAll), only be downloaded into a folder
 * (StartSyncDbDownload), or be applied from a folder filled earlier (StartSyncDbProcess);
 * StartSyncDb picks the first or third path based on CoreServ.IsDealerProxy. To apply a package,
 * DbSync empties DownDir, copies the package there and unpacks it, loads the package's XML
 * settings into one cached SqlScriptCommand, then executes that command with this DbSync passed as
 * its ICommandLister. Progress reaches the IDbSyncListner through the shared fields m_TotalPerc
 * and m_PercPerPkg, which each of the three Start methods resets or recomputes, so overlapping
 * runs on one instance would mix their progress. DbSyncItem is an abstract listener that limits
 * how often its own DoDbUpdate runs by a millisecond interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Lanralin;
using System.IO;
using System.IO.Compression;
using System.Xml;
using FensaVio;
using Lanralin.Core;

namespace Lanralin.Core
{
        public class DbSync  : ICommandLister, IDisposable
        {

            //-------------------
            public DbSync(string db, string connectionStr, string baseDownDir, string baseProcessDir, IDbSyncListner listner, ICoreServer core)
            {
                // DownDir and Sqlite3Path are placed under the current directory's DB\<db> folder
                // whatever baseDownDir is; baseDownDir, and baseProcessDir after it, only decide
                // where PackagesDir and ProcessDir go.
                this.DbName = db;
                this.ConnectionString = connectionStr;
                this.DownDir = Path.Combine(Environment.CurrentDirectory, "DB", DbName, "pkg");
                this.Sqlite3Path = Path.Combine(Environment.CurrentDirectory, "DB", DbName, "sqlite3.exe");
                string baseDownloadDir = baseDownDir;
                if (string.IsNullOrEmpty(baseDownloadDir))
                {
                    baseDownloadDir = Path.Combine(Environment.CurrentDirectory, "CoreDown");
                }
                this.PackagesDir = Path.Combine(baseDownloadDir, "Packages", DbName);             //local dir for download (required for commin pkg download routine of PackageDownloader)
                // With both base arguments empty and db "shop", PackagesDir and ProcessDir both
                // become <cwd>\CoreDown\Packages\shop.
                if (string.IsNullOrEmpty(baseProcessDir))
                {
                    baseProcessDir = baseDownloadDir;
                }
                this.ProcessDir = Path.Combine(baseProcessDir, "Packages", DbName);                  //dir for processing dbsync, as Dealer's proxy reads and updates pkg from Dealer's ProcessDir(while the server maintains being updated in its own PackagesDir) 
                DbSyncListner = listner;
                CoreServ = core;
            }
            public IDbSyncListner DbSyncListner { get; private set; }
            public string DbName { get; private set; }
            public string DownDir { get; private set; }
            public string PackagesDir { get; private set; }

            public string ProcessDir { get { if (!string.IsNullOrEmpty(m_ProcessDir)) { return m_ProcessDir; } else { return PackagesDir; } } private set { m_ProcessDir = value; } }
            public string ConnectionString { get; private set; }
            private ICoreServer CoreServ { get; set; }

            public string Sqlite3Path { get; private set; }

            /// <summary>
            /// Creates DownDir and PackagesDir when missing; ProcessDir is not created here. Any
            /// failure is logged and reported as false, and each Start method then returns false
            /// before opening the database.
            /// </summary>
            private bool Verify()
            {
                try
                {
                    if (!Directory.Exists(this.DownDir)) Directory.CreateDirectory(this.DownDir);
                    if (!Directory.Exists(this.PackagesDir)) Directory.CreateDirectory(this.PackagesDir);
                    return true;
                }
                catch (Exception ex)
                {
                    Lanralin.AceLogger.WriteException(ex, String.Format("DbSync: db {0} failed to create package dirs:", DbName));
                    return false;
                }

            }
		
			/// <summary>
			/// Any exception from building LanralinSyncSql or reading the id is logged and turned
			/// into -100 instead of being thrown, so callers must test for that value.
			/// </summary>
			public static int GetLastPackageId(string connectionString)
			{
				try
				{
                    LanralinSyncSql db = new LanralinSyncSql(connectionString);
					return db.GetLastPackageId();
				}
				catch (Exception ex)
				{
                     Lanralin.AceLogger.WriteError("DB {0} Fail to get Last DB package: {1}", connectionString, ex.Message);
					 return -100;
				}
			}
			
            /// <summary>
            /// Fraction of the current run's packages already finished; it rises by m_PercPerPkg
            /// only after a package fully succeeds.
            /// </summary>
            private double m_TotalPerc = 0;
            /// <summary>
            /// Share of one package in the run, 1/total; with 4 packages it is 0.25.
            /// </summary>
            private double m_PercPerPkg = 0;
            private string m_ProcessDir;
                         
            /// <summary>
            /// Scales a per-package progress value into the whole run. With 4 packages, 2 done
            /// (m_TotalPerc 0.5) and perc 0.4, the listener receives 0.5 + 0.4 * 0.25 = 0.6.
            /// </summary>
            public void UpdateProgress(double perc, string info)
            {
                if(DbSyncListner != null)
                {
                    DbSyncListner.OnSyncProgressCnaged(m_TotalPerc + ( perc * m_PercPerPkg), info);
                }
            }
            /// <summary>
            /// Passes the package info to the listener's PkgFile; without a listener, for example
            /// after Dispose, the call does nothing.
            /// </summary>
            private void SetLastPackage(PackgeFileInfo pkginfo)
            {
                if (DbSyncListner != null)
                {
                    DbSyncListner.PkgFile = pkginfo;
                }
            }
           
            /// <summary>
            /// A dealer proxy only applies packages already present in ProcessDir; any other server
            /// queries and downloads from PackagesDownloader itself.
            /// </summary>
            public bool? StartSyncDb()
            {
                 if(CoreServ.IsDealerProxy)
                 {
                     return StartSyncDbProcess(ProcessDir);
                 }
                 return StartSyncDbAll();
            }

            /// <summary>
            /// Returns false when the directories cannot be created or the remote last package
            /// cannot be read for a reason other than dealer access, null when local and server ids
            /// are equal, and true after every listed package has been applied; other failures
            /// throw.
            /// </summary>
            public bool? StartSyncDbAll()
            {
                m_TotalPerc = 0;
                // Cleared first so that a failed remote query leaves the listener with no package
                // info.
                SetLastPackage(null);
                if (!Verify())
                    return false;

                LanralinSyncSql db = new LanralinSyncSql(ConnectionString);
                int last_package_id = db.GetLastPackageId();

				int remoteserr = 0;
                PackgeFileInfo remoteLastPkg = PackagesDownloader.Instance.GetLastPackage(DbName, out remoteserr);
				SetLastPackage(remoteLastPkg);

                int serverLastPkgId;
                // A non-zero error or a null result both stop the run; only dealer access errors
                // escalate to an exception, the rest return false.
                if (remoteserr != 0 || remoteLastPkg == null)
                {
                    string estr = string.Format("internal error ({0}): db={1} fail to get last package", remoteserr, DbName);
                    Lanralin.Logger.WriteError(estr);
                    if (PackagesDownloader.IsDealerAccessError(remoteserr))
                    {
                        throw new DownloaderDealerAccessException(estr, remoteserr);
                    }
                    return false;
                }
                serverLastPkgId = remoteLastPkg.PackageNum;

                Lanralin.Logger.WriteInfo("dbsync identity '{0}': server = {1}, local = {2}", DbName, serverLastPkgId, last_package_id);
                // Old packages in PackagesDir are cleaned up before new ones are downloaded into
                // it.
                PackagesDownloader.Instance.TryCleanOldPackages(PackagesDir);

                if (serverLastPkgId > last_package_id)
                {
                    //go over all packages and import them

                    int first = last_package_id + 1;
                    // Local 10 and server 14 give first = 11, total = 4 and m_PercPerPkg = 0.25.
                    int total = serverLastPkgId - last_package_id;
                    int ss;
                    List<PackgeFileInfo> packages = PackagesDownloader.Instance.GetPackages(DbName, first, out ss);
                    m_PercPerPkg = (100.0 / total) / 100.0;
                    foreach (PackgeFileInfo pkg in packages)
                    {
                        // The local id is read again on every pass, so the check depends on the
                        // previous package's execution having advanced it. A gap in the list, or a
                        // package that did not advance the id, throws DbSyncException.
                        last_package_id = db.GetLastPackageId();
                        if (pkg.PackageNum != last_package_id + 1)
                        {
                            string estr = string.Format("{0} internal error - problem with local/remote packages {1}/{2}", DbName, last_package_id, pkg.Descreption);
                            throw new DbSyncException(estr);
                        }

                        // Emptying DownDir first lets the non-overwriting File.Copy below succeed,
                        // and keeps files extracted from the previous package out of this one.
                        CleanPackageDirectory();

                        Lanralin.Logger.WriteInfo("START import daily " + pkg.PackageNum.ToString() + " for " + DbName);
                        try
                        {
                            UpdateProgress(0, "download: " + pkg.Descreption);

                            if(!PackagesDownloader.Instance.DownloadPkgFile(DbName, pkg, PackagesDir, out ss))
                            {
                                string estr = string.Format("internal error ({0}): db={1} fail to download package {2}", ss, DbName, pkg.Descreption);
                                if (PackagesDownloader.IsDealerAccessError(ss))
                                {
                                    throw new DownloaderDealerAccessException(estr, ss);
                                }
                                else
                                {
                                    throw new DbSyncException(estr);
                                }
                            }
                            // The package stays in PackagesDir; only the copy in DownDir is
                            // unpacked and later removed by CleanPackageDirectory.
                            File.Copy(Path.Combine(PackagesDir, pkg.Name), Path.Combine(DownDir, pkg.Name));
                            string unpackErr = "";
                            bool unp_ok = Unpack(pkg, out unpackErr);
                            if (!unp_ok)
                            {
                                string estr = string.Format("{0} fail to update {1}. unpack err {2}", DbName, pkg.Descreption, unpackErr);
                                Lanralin.Logger.WriteError("0", estr);
                                throw new UnpackPackageFileSecurityException(estr);
                            }

                            // The same command object is reused for every package; LoadXmlData
                            // resets its Invoker and InputKind each time, so settings do not carry
                            // over from one package to the next.
                            SqlScriptCommand scmd = SqlScriptCommand;
                            // A missing <db>_<id>.xml throws a plain Exception, which the last
                            // catch below turns into DbSyncException with code -3.
                            LoadXmlData(this.DbName, scmd, this.DownDir, pkg.PackageNum);
                            if (! scmd.Execute(this))
                            {
                                string estr = string.Format("{0} fail to update package {1}", DbName, pkg.Descreption);
                                throw new DbSyncException(estr);
                            }
                            m_TotalPerc += m_PercPerPkg;
                        }
                        catch (DownloaderDealerAccessException)
                        {
                            // Dealer access, unpack and sync exceptions pass through with their
                            // own types so callers can tell them apart; anything else, such as an
                            // IO error from File.Copy, is logged and wrapped with code -3.
                            throw;
                        }
                        catch (UnpackPackageFileSecurityException)
                        {
                            throw;
                        }
                        catch (DbSyncException)
                        {
                            throw;
                        }
                        catch(Exception ex)
                        {
                            string estr = string.Format("{0} fail update {1}", DbName, pkg == null ? "" : pkg.Descreption);
                            Lanralin.Logger.WriteError("{0}", estr);
                            Lanralin.Logger.WriteError("bad: " + ex);
                            remoteserr = -3;
                            throw new DbSyncException(estr, remoteserr);
                        }

                        string endStr = string.Format("END import daily " + pkg.Descreption + " for " + DbName ); 
                        Lanralin.Logger.WriteInfo(endStr);
                        // Resets the listener's PkgFile to the server's last package after each
                        // applied package.
                        SetLastPackage(remoteLastPkg);
                     
                    }
                }
                else if(serverLastPkgId < last_package_id)
                {
                    // A local id ahead of the server cannot be resolved by applying packages, so
                    // the run stops with code -4.
                    remoteserr = -4;
                    throw new DbSyncException(string.Format("mismatch local db packages (server:{0} local:{1})",serverLastPkgId, last_package_id), remoteserr);
                }
                else
                {
                    Lanralin.Logger.WriteInfo("{0} No packages to update", DbName);
                    // Null means "already in sync", as distinct from true (packages applied) and
                    // false (could not start).
                    return null;
                }

                return true;
            }//StartSyncDbAll()

            //Download the db pkgs from remote and put them in the 'download dir' which should be read by dealer proxy
            public bool? StartSyncDbDownload(string pkgsDownDir, int serverLastPkgId = -1)
            {
                // A serverLastPkgId below zero, the default -1, makes this method ask the server
                // for the id; a caller that already knows it skips that request. Packages go into
                // pkgsDownDir and are neither unpacked nor executed.
                m_TotalPerc = 0;
                if (!Verify())
                    return false;

                LanralinSyncSql db = new LanralinSyncSql(ConnectionString);
                int last_package_id = db.GetLastPackageId();
                int err = 0;
                if (serverLastPkgId < 0)
                {
                    serverLastPkgId = PackagesDownloader.Instance.GetLastPackageNum(DbName, out err);
                    if (err != 0)
                    {
                        string estr = string.Format("internal error ({0}): db={1} fail to get last package", err, DbName);
                        Lanralin.Logger.WriteError(estr);
                        if (PackagesDownloader.IsDealerAccessError(err))
                        {
                            throw new DownloaderDealerAccessException(estr, err);
                        }
                        return false;
                    }
                }
                Lanralin.Logger.WriteInfo("dbsync identity '{0}': server = {1}, local = {2}", DbName, serverLastPkgId, last_package_id);
                PackagesDownloader.Instance.TryCleanOldPackages(pkgsDownDir);

                // A server id equal to or below the local one returns null here; unlike
                // StartSyncDbAll, there is no mismatch exception.
                if (serverLastPkgId > last_package_id)
                {
                    int first = last_package_id + 1;
                    int total = serverLastPkgId - last_package_id;
                    
                    List<PackgeFileInfo> packages = PackagesDownloader.Instance.GetPackages(DbName, first, out err);
                    m_PercPerPkg = (100.0 / total) / 100.0;
                    foreach (PackgeFileInfo pkg in packages)
                    {
                        // A package whose file already exists in pkgsDownDir with the same size
                        // and date as the server entry is not downloaded again. A missing file, or
                        // a name GetFilePackage rejects, gives null and is downloaded.
                        PackgeFileInfo dwnpkg = GetFilePackage(pkg.Name, pkgsDownDir);
                        if (dwnpkg != null && pkg.Size == dwnpkg.Size && pkg.Date == dwnpkg.Date)
                        {
                            continue; //already downloaded
                        }
                        CleanPackageDirectory();
                        int cureddayid = pkg.PackageNum;
                        Lanralin.Logger.WriteInfo("START import daily " + cureddayid.ToString() + " for " + DbName);
                        try
                        {
                            UpdateProgress(0, "download");
                            if (!PackagesDownloader.Instance.DownloadPkgFile(DbName, pkg, pkgsDownDir, out err))
                            {
                                string estr = string.Format("internal error ({0}): db={1} fail to download package {2}", err, DbName, pkg.PackageNum);
                                if (PackagesDownloader.IsDealerAccessError(err))
                                {
                                    throw new DownloaderDealerAccessException(estr, err);
                                }
                                else
                                {
                                    throw new Exception(estr);
                                }
                            }
                            m_TotalPerc += m_PercPerPkg;
                        }
                        catch (DownloaderDealerAccessException)
                        {
                            throw;
                        }
                        catch (UnpackPackageFileSecurityException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Lanralin.Logger.WriteError("{0} fail update {1}", DbName, cureddayid);
                            Lanralin.Logger.WriteError("bad: " + ex);
                            err = -3;
                            return false;
                        }

                        Lanralin.Logger.WriteInfo("END import daily " + cureddayid.ToString() + " for " + DbName );
                    }
                }
                else
                {
                    Lanralin.Logger.WriteInfo("{0} No packages to download", DbName);
                    return null;
                }

                return true;
            }//StartSyncDbDownload()

            //processes the db pkgs from disk, which moste prob were downloaded by the above func
            public bool? StartSyncDbProcess(string pkgsProcessDir, int serverLastPkgId = -1)
            {
                // Nothing is downloaded here. The package list comes from pkgsProcessDir, already
                // limited to ids above the local one and sorted by id. A listing error returns
                // false and an empty list returns null.
                m_TotalPerc = 0;
                if (!Verify())
                    return false;

                LanralinSyncSql db = new LanralinSyncSql(ConnectionString);
                int last_package_id = db.GetLastPackageId();
                int perr = 0;
                List<PackgeFileInfo> packages = GetPakagesListFromDisk(pkgsProcessDir, DbName, out perr, last_package_id);
                Lanralin.Logger.WriteInfo("dbsync identity '{0}': pkgs = {1}, local = {2}, err{3}", DbName, packages?.Count, last_package_id, perr);
                if(perr != 0)
                {
                    Lanralin.Logger.WriteError("{0} fail update {1}", DbName, perr);
                    return false;
                }
                if (packages?.Count > 0)
                {
                    // The progress share comes from the number of files found; 3 files give 1/3
                    // each.
                    m_PercPerPkg = (100.0 / packages.Count) / 100.0;
                    foreach (PackgeFileInfo pkg in packages)
                    {
                        last_package_id = db.GetLastPackageId();
                        // Same ordering rule as the online path. The disk list is filtered to ids
                        // above the local one and sorted by id, so a missing file stops the sync
                        // here.
                        if (pkg.PackageNum != last_package_id + 1)
                        {
                            string estr = string.Format("{0} internal error - problem with local/remote packages {1}/{2}", DbName, last_package_id, pkg.Descreption);
                            throw new DbSyncException(estr);
                        }

                        CleanPackageDirectory();
                        int cureddayid = pkg.PackageNum;
                        Lanralin.Logger.WriteInfo("START import daily " + pkg.Descreption + " for " + DbName);
                        try
                        {
                            UpdateProgress(0, "process pkg " + pkg.Descreption);

                            string pkgpath = Path.Combine(pkgsProcessDir, pkg.Name);
                            // The file was listed moments earlier; if it is gone by now, the
                            // package is reported as missing rather than failing inside File.Copy.
                            if (! File.Exists(pkgpath))
                            { 
                                string estr = string.Format("internal error: db={0} pkg file is missing {1}", DbName, pkg.Descreption);
                                throw new DbSyncException(estr);
                            }
                            File.Copy(pkgpath, Path.Combine(DownDir, pkg.Name));
                            string unpackErr = "";
                            bool unp_ok = Unpack(pkg, out unpackErr);
                            if (!unp_ok)
                            {
                                string estr = string.Format("{0} fail update {1}. unpack err {2}", DbName, pkg.Descreption, unpackErr);
                                Lanralin.Logger.WriteError("0", estr);
                                throw new UnpackPackageFileSecurityException(estr);
                            }
                            // Same cached command as in the online path, so the XML settings
                            // loaded for this package replace those of the previous one.
                            SqlScriptCommand scmd = this.SqlScriptCommand;
                            LoadXmlData(this.DbName, scmd, this.DownDir, pkg.PackageNum);
							if(! scmd.Execute(this) )
                            {
                                throw new DbSyncException(string.Format("{0} fail to update package {1}", DbName, pkg.Descreption));
                            }
                            m_TotalPerc += m_PercPerPkg;
                        }
                        catch (DownloaderDealerAccessException)
                        {
                            throw;
                        }
                        catch (UnpackPackageFileSecurityException)
                        {
                            throw;
                        }
                        catch (DbSyncException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Errors not handled above, including a missing XML file from
                            // LoadXmlData, become DbSyncException with code -3.
                            string estr = string.Format("{0} fail update {1}", DbName, pkg.Descreption);
                            Lanralin.Logger.WriteError("{0}", estr);
                            Lanralin.Logger.WriteError("bad: " + ex);
                            perr = -3;
                            throw new DbSyncException(estr, perr);
                        }

                        Lanralin.Logger.WriteInfo("END import daily " + cureddayid.ToString() + " for " + DbName);
                    }
                }
                else
                {
                    Lanralin.Logger.WriteInfo("{0} No packages to update", DbName);
                    return null;
                }

                return true;
            }//StartSyncDbProcess()

            /// <summary>
            /// Lists the "&lt;dbname&gt;_&lt;num&gt;.pkg" files with ids above localLastId, sorted
            /// by id. Any exception sets err
            /// to -1005 and returns whatever was collected so far.
            /// </summary>
            public static List<PackgeFileInfo> GetPakagesListFromDisk(string dbpkgsDir, string dbname, out int err, int localLastId = -1)
            {
                err = 0;
                List<PackgeFileInfo> packages = new List<PackgeFileInfo>();
                string pkgExchange = dbpkgsDir;
                try
                {
                    // A missing directory is not an error: err stays 0 and the list is empty.
                    if (!Directory.Exists(pkgExchange))
                    {
                        return packages;
                    }
                    var curDir = new DirectoryInfo(pkgExchange);
                    FileInfo[] Files = curDir.GetFiles("*.pkg", SearchOption.TopDirectoryOnly);
                    var files = Files.OrderBy(f => f.Name.ToLower()).ToList();
                    for (int i = 0; i < Files.Length; i++)
                    {
                        // Names are trimmed and lowercased before the pattern test, so the Name
                        // stored below is lowercase as well.
                        string fname = Files[i].Name.Trim().ToLower();
                        if (fname != (Lanralin.rx_i)@"^(\w+)_(\d+).pkg")
                        {   //stands for   dbname_99.pkg
                            continue;
                        }
                        // Files for other databases in the same folder are skipped; the comparison
                        // with dbname ignores case.
                        if (string.Compare(Lanralin.rx.D1, dbname, true) != 0)
                        {
                            continue;
                        }
                        // A digit run too long for int makes int.Parse throw, which ends the scan
                        // through the catch below.
                        int id = int.Parse(Lanralin.rx.D2);
                        // With the default localLastId of -1, every matching file with a
                        // non-negative id is kept, which GetLastDownloadedPackage relies on.
                        if (id <= localLastId)
                        { //skip pkgs < local db 
                            continue;
                        }
                        PackgeFileInfo pkg = new PackgeFileInfo();
                        pkg.PackageNum = id;
                        pkg.Name = Path.GetFileName(fname);
                        pkg.Size = Files[i].Length;
                        pkg.Date = Files[i].LastWriteTime;
                        packages.Add(pkg);
                    }
                }
                catch (Exception ex)
                {
                    Lanralin.AceLogger.WriteException(ex, "<DbSync>: " + dbname + " fail to get files from " + pkgExchange);
                    err = -1005;
                }
                // Sorting is numeric, so "db_9.pkg" comes before "db_10.pkg", though name order
                // would put them the other way round.
                return packages.OrderBy(p => p.PackageNum).ToList();
            }
        
            public PackgeFileInfo GetFilePackage(string fname, string dbpkgsDir)
            {
                try
                {
                    // Builds a package entry for one file so that StartSyncDbDownload can compare
                    // its size and date with the server entry; it returns null for a missing file,
                    // a name that does not match the pattern, or any exception.
                    string pkgPath = Path.Combine(dbpkgsDir, fname);
                    if (!File.Exists(pkgPath))
                    {
                        return null;
                    }
                    var finfo = new FileInfo(pkgPath);

                    PackgeFileInfo pkg = new PackgeFileInfo();
                    // Unlike the folder listing, this does not check the database part of the
                    // name, and it keeps fname with its original case.
                    if (fname != (Lanralin.rx_i)@"^(\w+)_(\d+).pkg")
                    {
                        return null;
                    }
                    int id = int.Parse(Lanralin.rx.D2);
                    pkg.PackageNum = id;
                    pkg.Name = fname;
                    pkg.Size = finfo.Length;
                    pkg.Date = finfo.LastWriteTime;

                    return pkg;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            //returns null it none found
            public static PackgeFileInfo GetLastDownloadedPackage(string pkgsDownDir, string dbname, out int err)
            {
                err = 0;
                // No local id filter is passed, so every package file for dbname counts, and the
                // last entry of the sorted list is the highest id.
                var pkgs = GetPakagesListFromDisk(pkgsDownDir, dbname, out err);
                if (err != 0)
                {
                    return null;
                }
                return pkgs.LastOrDefault();
            }
            public static int GetLastDownloadedPackageNum(string pkgsDownDir, string dbname, out int err)
            {
                var pkg = GetLastDownloadedPackage(pkgsDownDir, dbname, out err);
                if (pkg == null)
                {
                    // -1 stands for both "no packages" and "listing failed"; err tells the two
                    // apart.
                    return -1;
                }
                return pkg.PackageNum;
            }
			
            private SqlScriptCommand m_SqlScriptCommand;

            private SqlScriptCommand SqlScriptCommand
            {
                get
                {
                    // Built on first use and then reused for the life of this DbSync, so its
                    // ConnectionString, DbName and Sqlite3Path come from the constructor values.
                    if (m_SqlScriptCommand == null)
                    {
                        // Script always points to daily.sqlite in DownDir; because DownDir is
                        // emptied and refilled for each package, that path refers to the current
                        // package's extracted file.
                        m_SqlScriptCommand = new SqliteScriptCommand(this)
                        {
                            Script = Path.Combine(DownDir, "daily.sqlite"),
                            Invoker = SqlInvokeKind.AdoTransaction,
                            Sqlite3Path = this.Sqlite3Path
                        };
                        m_SqlScriptCommand.ConnectionString = this.ConnectionString;
                        m_SqlScriptCommand.InputKind = SqlInputKind.InputFile;
                        m_SqlScriptCommand.Invoker = SqlInvokeKind.AdoTransaction;
                        m_SqlScriptCommand.DbName = DbName;
                    }
                    return m_SqlScriptCommand;
                }
            }

            /// <summary>
            /// A missing DownDir is created and left empty; an existing one is emptied, so EmptyDir
            /// is not called on a missing directory from here.
            /// </summary>
            private void CleanPackageDirectory()
            {
                string packageDir = DownDir;
                if (!Directory.Exists(packageDir))
                {
                    Directory.CreateDirectory(packageDir);
                    return;
                }
                EmptyDir(packageDir);
            }

            public static void EmptyDir(string dir)
            {
                // Null, empty or missing directories throw rather than being treated as already
                // empty.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    throw new DirectoryNotFoundException("Bad or missing directory " + dir);
                }

                // Only top-level files are deleted; subdirectories and their contents remain.
                string[] files = Directory.GetFiles(dir);
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }

            private bool Unpack(PackgeFileInfo pkg, out string err)
            {
                err = null;
                string fileName = pkg.Name;
                Lanralin.Logger.WriteInfo("unpack {0}", fileName);
                // The copy in DownDir is extracted into DownDir itself. Only the boolean result is
                // used, and failure is reported through err and a false return.
                bool ok = FensaVio.Misc.ExtractZip(Path.Combine(DownDir, fileName), "none", DownDir, null, new string[] { @"\.sqlite$", @"\.xml$" }, true);
                if (!ok)
                {
                    err = "fail to extract package file " + fileName;
                    return false;
                }
                // Each file now in DownDir is logged with its size in kilobytes, rounded to two
                // places; 2560 bytes log as 2.5 Kb.
                string[] filedir = Directory.GetFiles(DownDir);
                foreach (var f in filedir)
                {
                    var info = new System.IO.FileInfo(f);
                    Lanralin.Logger.WriteInfo("unpack {0}  {1} Kb  ooo", info.Name, Math.Round(((double)info.Length) / 1024, 2));
                }
                return ok;
            }
			
		  	private void LoadXmlData(string dbname, SqlScriptCommand sqcmd, string dir, int pkgId)
			{
			   // Database "shop" with package 7 expects "shop_7.xml" in the unpacked directory.
			   string xmlfile = string.Format(@"{0}_{1}.xml", dbname, pkgId);

                string codeDir = dir;
                string xmlpath = Path.Combine(codeDir, xmlfile);
                if (!File.Exists(xmlpath))
                {
                    throw new Exception(string.Format("fail to find xml file {0} in directory {1}", xmlpath, dir) );
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlpath);
                SqlInvokeKind invoker = SqlInvokeKind.AdoTransaction; 
                string invokerText = GetXmlTagText(doc, "Invoker");
                // Enum.TryParse writes the enum's default value to invoker when parsing fails, so
                // the fallback to AdoTransaction has to be set again explicitly; a missing Invoker
                // element gets the same fallback.
                if (invokerText == null || !Enum.TryParse<SqlInvokeKind>(invokerText, out invoker))
                {
                    invoker = SqlInvokeKind.AdoTransaction;
                }
                sqcmd.Invoker = invoker;
                
                SqlInputKind inputKind = SqlInputKind.InputFile;
                string inputKindText = GetXmlTagText(doc, "InputKind");
                // Same rule for InputKind: a missing or unparsable value falls back to InputFile.
                if (inputKindText == null || !Enum.TryParse<SqlInputKind>(inputKindText, out inputKind))
                {
                    inputKind = SqlInputKind.InputFile;
                }
                sqcmd.InputKind = inputKind;
			}
			
			private string GetXmlTagText(XmlDocument doc, string tagname)
			{
                if (doc == null || string.IsNullOrEmpty(tagname))
                    return null;

                // Only a direct child of the root element with this name is found; InnerText also
                // includes the text of any nested elements.
                XmlNode childNode = doc.DocumentElement.SelectSingleNode(tagname);

                if (childNode == null)
                    return null;

                return childNode.InnerText;
			}

            /// <summary>
            /// Only detaches the listener; later UpdateProgress or SetLastPackage calls then do
            /// nothing instead of failing.
            /// </summary>
            public void Dispose()
            {
                DbSyncListner = null;
            }
 
        }//class DbSync : ICommandLister


     
        /// <summary>
        /// Listener base class that also runs DoDbUpdate no more often than a set interval. DbSync
        /// writes PkgFile and reports progress through OnSyncProgressCnaged.
        /// </summary>
        public abstract class DbSyncItem : IDbSyncListner
        {
            public abstract void DoDbUpdate();

            /// <summary>
            /// -1 keeps Perform from running until DbSyncInit or SetDbSyncInterval sets an
            /// interval, which is then at least 0.
            /// </summary>
            protected int m_DbUpdateInterval = -1;
            private volatile bool m_InPerform;
            /// <summary>
            /// Starts at DateTime.MinValue, so the first Perform after an interval is set runs at
            /// once.
            /// </summary>
            private DateTime m_DbSyncLastAccess = DateTime.MinValue;

            public DbSyncItem() { }


			public abstract void OnSyncProgressCnaged(double ProgressPercentage, string info);
			
            protected void DbSyncInit(string name, int interval)
            {
                DbSyncName = name ?? "no name";
                SetDbSyncInterval(interval);
            }
            public string DbSyncName { get; set; }
            private bool IsValid()
            {
                return m_DbUpdateInterval >= 0;
            }

            private bool IsToPerform()
            {
                if (!IsValid())
                    return false;

                // With an interval of 60000 ms and the last run at 10:00:00, the next run happens
                // on the first Perform at or after 10:01:00; an interval of 0 runs on every call.
                return (DateTime.Now >= m_DbSyncLastAccess.AddMilliseconds(m_DbUpdateInterval));
            }
            public void Perform()
            {
                // A call that arrives while the flag is set returns at once instead of starting a
                // second update; finally clears the flag on every exit path.
                if (m_InPerform) return;
                m_InPerform = true;
                try
                {
                    if (!IsToPerform())
                        return;
                    DoDbUpdate();
                    // The time is recorded only after DoDbUpdate returns normally, so a failed
                    // update is tried again on the next Perform without waiting out the interval.
                    m_DbSyncLastAccess = DateTime.Now;
                    return;
                }
                catch (Exception ex)
                {
                    // Exceptions from DoDbUpdate are logged and not rethrown, so a failing update
                    // does not stop the caller that runs Perform.
                    Lanralin.AceLogger.WriteException(ex, string.Format("{0} db Update faild", DbSyncName));
                    return;
                }
                finally
                {
                    m_InPerform = false;
                }

            }

            public void SetDbSyncInterval(int interval)
            {
                // Negative values are clamped to 0, so once called, the item stays valid and runs
                // on every Perform.
                m_DbUpdateInterval = Math.Max(0, interval);
            }

            /// <summary>
            /// DbSync writes this through SetLastPackage.
            /// </summary>
            public PackgeFileInfo PkgFile { get; set; } //null for no package
        }
    
}//namespace Lanralin.Core
