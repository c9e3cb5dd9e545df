using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanralin.Web;

namespace Lanralin.Core
{
    /// <summary>
    /// Lists and downloads the update packages of a database ("&lt;db&gt;_&lt;num&gt;.pkg") from the
    /// dealer's downloads service, under packages/&lt;db&gt;, the folder the core's dealer helper
    /// mirrors for a dealer proxy.
    /// </summary>
    public class PackagesDownloader
    {
        public static readonly PackagesDownloader Instance = new PackagesDownloader();

        /// <summary>No downloads service is known: the dealer cannot be reached.</summary>
        public const int NoDealerUrl = -1001;
        /// <summary>The dealer did not give the list of packages.</summary>
        public const int DealerListFailed = -1002;
        /// <summary>A package file failed to download.</summary>
        public const int DownloadFailed = -1003;

        ICoreServer m_CoreServ;
        LanralinDealerHelper m_Helper = new LanralinDealerHelper();

        public void Initialize(ICoreServer serv)
        {
            m_CoreServ = serv;
        }

        public static bool IsDealerAccessError(int err)
        {
            return err == NoDealerUrl || err == DealerListFailed;
        }

        string GetPackagesUrl(string db, out int err)
        {
            err = 0;
            string url = m_CoreServ == null ? null : m_CoreServ.GetDownloadsServiceUrl();
            if (string.IsNullOrEmpty(url))
            {
                err = NoDealerUrl;
                return null;
            }
            return url.TrimEnd('/') + "/packages/" + db;
        }

        /// <summary>
        /// The dealer's packages of the database from number first on, in order of number; empty
        /// with err set when they cannot be listed.
        /// </summary>
        public List<PackgeFileInfo> GetPackages(string db, int first, out int err)
        {
            var ret = new List<PackgeFileInfo>();
            string url = GetPackagesUrl(db, out err);
            if (url == null)
                return ret;
            var files = m_Helper.GetAvailableFiles(url, false);
            if (files == null)
            {
                err = DealerListFailed;
                return ret;
            }
            foreach (var fi in files)
            {
                string name = Path.GetFileName(fi.Name);
                if (name != (rx_i)@"^(\w+)_(\d+)\.pkg$" || string.Compare(rx.D1, db, true) != 0)
                    continue;
                var pkg = new PackgeFileInfo(fi) { Name = name, PackageNum = int.Parse(rx.D2) };
                if (pkg.PackageNum >= first)
                    ret.Add(pkg);
            }
            return ret.OrderBy(p => p.PackageNum).ToList();
        }

        public PackgeFileInfo GetLastPackage(string db, out int err)
        {
            return GetPackages(db, 0, out err).LastOrDefault();
        }

        /// <summary>-1 when the dealer has no package of the database or err is set.</summary>
        public int GetLastPackageNum(string db, out int err)
        {
            var pkg = GetLastPackage(db, out err);
            return pkg == null ? -1 : pkg.PackageNum;
        }

        public bool DownloadPkgFile(string db, PackgeFileInfo pkg, string dir, out int err)
        {
            string url = GetPackagesUrl(db, out err);
            if (url == null)
                return false;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            if (m_Helper.DownLoadFile(url, pkg, dir))
                return true;
            err = DownloadFailed;
            return false;
        }

        /// <summary>
        /// Deletes the package files of the folder older than the days the databases are kept
        /// back (LanralinDbMaxDaysBack); a file in use stays.
        /// </summary>
        public void TryCleanOldPackages(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return;
            DateTime limit = DateTime.Now.AddDays(-LanralinDbUpdater.GetConfigMaxDaysBack());
            foreach (var f in new DirectoryInfo(dir).GetFiles("*.pkg"))
            {
                try
                {
                    if (f.LastWriteTime < limit)
                        f.Delete();
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, "PackagesDownloader: fail to delete old package " + f.FullName);
                }
            }
        }
    }
}
