/*
 * Defines a package-file record that copies name, size and date from a DealerFileInfo and adds a
 * package number and a display string. It also defines three exception types, for dealer access,
 * package-unpacking security and database-sync failures. Each exception carries an integer error
 * code that defaults to -1.
 */
using System;
using System.Security.Cryptography;

using static Lanralin.Web.LanralinDealerHelper;
using FensaVio;

namespace Lanralin.Core
{
    public class PackgeFileInfo : DealerFileInfo
    {
        public PackgeFileInfo()
        {
        }
        /// <summary>
        /// A null source leaves Name, Size and Date at their defaults instead of throwing.
        /// </summary>
        public PackgeFileInfo( DealerFileInfo fi ) 
        { 
            if (fi == null )
            {
                return;
            }
            Name = fi.Name;
            Size = fi.Size;
            Date = fi.Date;
        }
        public int PackageNum { get; set; }
        public string Descreption 
        {
            get 
            {
                // Gives the package number followed by the date in day-month-year form in
                // parentheses.
                return string.Format("{1} ({2})", Name, PackageNum, Date.ToString("dd-MM-yyyy"));
            }
        }
    }

    public class DownloaderDealerAccessException : Exception
    {
        public DownloaderDealerAccessException(string message) : base(message) { Error = -1; }
        /// <summary>
        /// Chains to the message-only constructor, which sets Error to -1, and then overwrites it
        /// with err.
        /// </summary>
        public DownloaderDealerAccessException(string message, int err) : this(message) { Error = err; }

        public int Error { get; private set; }
    }

    public class UnpackPackageFileSecurityException : Exception
    {
        public UnpackPackageFileSecurityException(string message) : base(message) { Error = -1; }
        public UnpackPackageFileSecurityException(string message, int err) : this(message) { Error = err; }
        public int Error { get; private set; }
    }

    public class DbSyncException : Exception
    {
        public DbSyncException(string message) : base(message) { Error = -1; }
        public DbSyncException(string message, int err) : this(message) { Error = err; }
        public int Error { get; private set; }
    }

}
