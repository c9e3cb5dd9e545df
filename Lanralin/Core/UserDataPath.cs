/*
 * Maps user data files between full paths and a relative key under a root folder placed in system,
 * user and optional shared locations. ValidateFilePath accepts a path only when it ends in .ace
 * and CheckIsUserPath finds it under the caller's own root or the shared root. Both return null on
 * success or an error message otherwise. ParseFullPath splits a path into a bare file name and a
 * sub-folder key. GetSubFulder builds that key by lowercasing the directory and letting
 * RemoveRootPaths strip every known root.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Lanralin.Core
{
    public class UserDataPath
    {
        public UserDataPath(String localFolder)
        {
            RootFolder = localFolder;
        }

        // RootFolder - user data folder
        public String RootFolder { get; private set; }
    
        public String FileExtension {get { return ".ace"; } }
        /// <summary>
        /// Paths keep their case, as the file system has them; the checks below lower-case them
        /// to compare them with lowercased input.
        /// </summary>
        public String SysRootPath { get { return System.IO.Path.Combine(AceFile.Instance.AceAppData, RootFolder);} }
        public String UserRootPath { get {  return System.IO.Path.Combine(AceFile.Instance.UserAppData, RootFolder);} }
        public String RootSharedFolder { get; set; }

        public static String GetUserRootFolder(String userId, String rootFolder)
        {
            return AceFile.Instance.GetUserNameRelFolder(userId, rootFolder);
        }

        /// <summary>
        /// A null or empty userId falls back to the generic user root; otherwise the user's
        /// relative folder is inserted between the user app-data folder and RootFolder.
        /// </summary>
        public String GetUserIdFullRootPath(String userId)
        {
            if (String.IsNullOrEmpty(userId))
            {
                return UserRootPath;
            }
            var userPath = System.IO.Path.Combine(AceFile.Instance.UserAppData, AceFile.Instance.GetUserNameRelFolder(userId));
            return System.IO.Path.Combine(userPath, RootFolder);
        }

        public String RemoveRootPaths(String userId, String folder)
        {
            String preparedFolder = folder;

            if (String.IsNullOrEmpty(preparedFolder))
            {
                return String.Empty;
            }

            // Each root is lowercased and removed wherever it occurs, not only as a prefix, so
            // folder must already be lowercase for the matches to hit.
            if (!String.IsNullOrEmpty(RootSharedFolder))
            {
                preparedFolder = preparedFolder.Replace(RootSharedFolder.ToLower(), "");
            }

            if (String.IsNullOrEmpty(preparedFolder))
            {
                return String.Empty;
            }

            if (!String.IsNullOrEmpty(SysRootPath))
            {
                preparedFolder = preparedFolder.Replace(SysRootPath.ToLower(), "");
            }

            if (String.IsNullOrEmpty(preparedFolder))
            {
                return String.Empty;
            }


            if (!String.IsNullOrEmpty(UserRootPath))
            {
                preparedFolder = preparedFolder.Replace(UserRootPath.ToLower(), "");
            }


            if (String.IsNullOrEmpty(preparedFolder))
            {
                return String.Empty;
            }
            if (!String.IsNullOrEmpty(userId))
            {
                String userPath = GetUserIdFullRootPath(userId);
                preparedFolder = preparedFolder.Replace(userPath.ToLower(), "");
            }

            if (!String.IsNullOrEmpty(preparedFolder))
            {
                preparedFolder = Regex.Replace(preparedFolder, @"[\\:\s]", "");
            }
            return preparedFolder;
        }

        public String ValidateFilePath(String userId, String fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return "קובץ לא קיים";
            }
            var fileNameLower = fileName.ToLower();

            // The name was lowercased first, so .ACE passes as well as .ace.
            if (!System.IO.Path.GetExtension(fileNameLower).Equals(FileExtension))
            {
                return "שם קובץ לא תקין- סיומת שגויה";
            }
            return CheckIsUserPath(userId, fileNameLower);   
        }

        /// <summary>
        /// Expects an already lowercased path, because the roots it compares against are
        /// lowercased here.
        /// </summary>
        public String CheckIsUserPath(String userId, String fileNameLower)
        {
            // Returns null when the file's directory starts with the user's own full root or, if
            // set, the shared root. Otherwise it returns error text, extended when a shared root
            // exists.
            var directoryName = System.IO.Path.GetDirectoryName(fileNameLower);
            var isShared = !String.IsNullOrEmpty(RootSharedFolder);
            if (directoryName.StartsWith(GetUserIdFullRootPath(userId).ToLower()))
            {
                return null;
            }
            if (isShared && directoryName.StartsWith(RootSharedFolder.ToLower()))
            {
                return null;
            }
            var error = " הקובץ לא נשמר בספרית משתמש  ";
            if(isShared)
            {
                error += "או משותף";
            }
            return error;
        }

        public String ParseFullPath(String userId, String filePath, out String nameSpace)
        {
            // The out nameSpace is the flattened sub-folder from GetSubFulder, null when the file
            // sits directly in a root; the return value is the file name without its extension.
            nameSpace = GetSubFulder(userId, filePath);
            return System.IO.Path.GetFileNameWithoutExtension(filePath);
        }

        public String GetSubFulder(String userId, String filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return null;
            }
            // Lowercasing here matches the lowercased roots that RemoveRootPaths strips.
            var directory = System.IO.Path.GetDirectoryName(filePath).ToLower();
            directory = RemoveRootPaths(userId, directory);
            if (String.IsNullOrEmpty(directory))
            {
                return null;
            }
            return directory;
        }        
    }
}
