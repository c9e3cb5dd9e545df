/*
 * Resolves, reads, writes and lists application files across three layered roots: a per-user
 * folder (Users\<name>) under the configured user data root, the shared user data root itself, and
 * the ApplicationData folder under the run directory. Reads search these layers in that order and
 * return the first hit. Writes and folder creation go only into the user data root, and rooted
 * paths that fall under ApplicationData are refused with an AceException. The single static
 * Instance is built at type load with no user data root, so user-area writes yield null or false
 * until Init is called with an existing folder. Every user name passes through StripUser before a
 * path is built, and listings merge the layers by file name so the earlier layer wins.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;

namespace Lanralin {
    public class AceFile {
        /// <summary>
        /// Shared instance set up by the static constructor; callers reach it directly and may call
        /// Init again to add a user data root.
        /// </summary>
        public static readonly AceFile Instance = null;
        private string m_RunDir = null;
        /// <summary>
        /// Always RunDir combined with "ApplicationData"; reads fall back to it, and
        /// IsRootedSysPath uses it as the prefix for paths that must not be written.
        /// </summary>
        private string m_AceAppData = null;
        private string m_UserAppData = null;
        /// <summary>
        /// Lazily built character-class pattern cached by GetInvalidFileNameRegex.
        /// </summary>
        private static string m_InvalidFileNameRegex = null;

        /// <summary>
        /// Normalizes a user name before it becomes a folder name: null or empty gives an empty
        /// string, a name of three word-character runs joined by '!' is replaced through that
        /// pattern match, and any other name is returned unchanged.
        /// </summary>
        private static string StripUser(string username) {
            if (string.IsNullOrEmpty(username)) {
                return string.Empty;
            }
            if (username == (rx)@"^(\w*)!(\w*)!(\w*)$") {
                return rx.D2;
            }
            return username;
        }
        /// <summary>
        /// Runs Init(null), so RunDir is the application base directory, AceAppData is its
        /// ApplicationData subfolder and UserAppData is null.
        /// </summary>
        static AceFile() {
            Instance = new AceFile();
            Instance.Init(null);
        }
        public void Init(string userAppData) {
            this.Init(userAppData, null);
        }
        /// <summary>
        /// A given runDir must already exist or an AceException is thrown; otherwise the
        /// application base directory is used. A non-empty userAppData must also exist. Both checks
        /// happen after the fields are assigned.
        /// </summary>
        public void Init(string userAppData, string runDir) {
            this.m_UserAppData = userAppData;
            if (!string.IsNullOrEmpty(runDir)) {
                this.m_RunDir = runDir;
                if (!Directory.Exists(this.m_RunDir)) {
                    throw new AceException(string.Format("AceFile.Init: RunDir is not exist {0}", this.m_RunDir));
                }
            } else {
                this.m_RunDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            }
            this.m_AceAppData = Path.Combine(this.RunDir, "ApplicationData");
            if (!string.IsNullOrEmpty(this.m_UserAppData) && !Directory.Exists(this.m_UserAppData)) {
                throw new AceException(string.Format("AceFile: UseAppDir is not exist {0}", this.m_UserAppData));
            }
            if (!string.IsNullOrEmpty(userAppData)) {
                Logger.WriteInfo("AceFile init User ApplicationData on '{0}'", userAppData);
            }
        }

        /// <summary>
        /// Tests write access by creating and deleting a uniquely named .tmp probe file; a missing
        /// folder or any exception during the probe gives false.
        /// </summary>
        public static bool IsWritableFolder(string dir) {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                return false;
            }
            try {
                // A new GUID per call keeps the probe from colliding with an existing file.
                string path = Path.Combine(dir, Guid.NewGuid().ToString() + ".tmp");
                using (FileStream stream = File.Open(path, FileMode.Create, FileAccess.Write)) {
                }
                File.Delete(path);
                return true;
            } catch {
                return false;
            }
        }
        /// <summary>
        /// Asserts in trace builds that Init has set the folder; the static constructor always sets
        /// it.
        /// </summary>
        public string RunDir {
            get {
                Trace.Assert(!string.IsNullOrEmpty(this.m_RunDir));
                return this.m_RunDir;
            }
        }
        public string AceAppData {
            get {
                Trace.Assert(!string.IsNullOrEmpty(this.m_AceAppData));
                return this.m_AceAppData;
            }
        }
        public string UserAppData {
            get {
                return this.m_UserAppData;
            }
        }
        /// <summary>
        /// Removes files named tmp*.tmp from the system temp folder only.
        /// </summary>
        public void ClearTempFolders(string userName) {
            userName = StripUser(userName);
            this.ClearTempFolder(Path.GetTempPath(), "tmp", "tmp");
        }
        private void ClearTempFolder(string folder, string prefix, string extension) {
            if (!Directory.Exists(folder)) {
                return;
            }
            // The pattern is prefix + "*." + extension, so ("tmp", "tmp") matches names such as
            // tmp12.tmp; a file that cannot be deleted is logged and skipped.
            string[] files = Directory.GetFiles(folder, prefix + "*." + extension);
            foreach (string file in files) {
                try {
                    File.Delete(file);
                } catch {
                    Logger.WriteInfo("Failed to delete temp file '{0}'", file);
                }
            }
        }

        // ------------------------------------------------------
        // methods that support user specific paths

        public string GetUserNameRelFolder(string userName) {
            userName = StripUser(userName);
            return Path.Combine("Users", userName);
        }
        /// <summary>
        /// With an empty name the folder is returned unchanged, so callers get a shared path
        /// instead of one under Users.
        /// </summary>
        public string GetUserNameRelFolder(string userName, string folder) {
            userName = StripUser(userName);
            if (string.IsNullOrEmpty(userName)) {
                return folder;
            }
            return Path.Combine(Path.Combine("Users", userName), folder);
        }
        /// <summary>
        /// Returns UserAppData itself (possibly null) when there is no name or no user data root;
        /// otherwise &lt;UserAppData&gt;\Users\&lt;name&gt;.
        /// </summary>
        public string GetUserNameAppDataFolder(string userName) {
            userName = StripUser(userName);
            if (string.IsNullOrEmpty(userName) || !this.IsValidUserAppData()) {
                return this.UserAppData;
            }
            return Path.Combine(this.UserAppData, Instance.GetUserNameRelFolder(userName));
        }
        public string GetTempExcelFolderName(string userName) {
            return GetTempExcelFolderName(userName, false);
        }
        public string GetTempExcelFolderName(string userName, bool create) {
            return GetUserFolder(userName, "Excel", create);
        }
        /// <summary>
        /// Defaults to creating the folder, so the result is null if the folder cannot be created
        /// or there is no user data root.
        /// </summary>
        public string GetTempUserFolder(string userName, bool create = true) {
            return GetUserFolder(userName, "Temp", create);
        }
        /// <summary>
        /// Builds a name inside the user's Temp folder from AceTextStreamWriter.GetTempFileName;
        /// null when that folder is unavailable.
        /// </summary>
        public string GetTempFileName(string userName, string fileName) {
            string tempUserFolder = this.GetTempUserFolder(userName, true);
            if (tempUserFolder == null) {
                return null;
            }
            string addin = AceTextStreamWriter.GetTempFileName(fileName);
            return Path.Combine(tempUserFolder, addin);
        }

        /// <summary>
        /// Stamps the source's last-write time before moving, so the moved file carries that time.
        /// An existing destination is deleted first so the move replaces it; a missing source gives
        /// false, and any exception is logged and gives false.
        /// </summary>
        public static bool MoveFileWithTime(string target, string dest, DateTime time) {
            try {
                if (!File.Exists(target)) {
                    return false;
                }
                File.SetLastWriteTime(target, time);
                if (File.Exists(dest)) {
                    File.Delete(dest);
                }
                File.Move(target, dest);
                return true;

            } catch (Exception ex) {
                AceLogger.WriteException(ex, string.Format("Fail to copy file {0} to {1}", target, dest));
                return false;
            }
        }
        /// <summary>
        /// Builds &lt;UserAppData&gt;[\Users\&lt;name&gt;]\&lt;tmpFolderName&gt;. Without create
        /// the path is returned whether or not it exists; with create it goes through
        /// CreateUserFolder and becomes null if creation fails.
        /// </summary>
        private string GetUserFolder(string userName, string tmpFolderName, bool create)
        {
            if (!this.IsValidUserAppData())
            {
                return null;
            }
            userName = StripUser(userName);
            string userAppData = this.UserAppData;
            if (!string.IsNullOrEmpty(userName))
            {
                userAppData = Path.Combine(this.UserAppData, GetUserNameRelFolder(userName));
            }
            string path = Path.Combine(userAppData, tmpFolderName);
            if (create)
            {
                path = CreateUserFolder(userName, path);
            }
            return path;
        }

        /// <summary>
        /// Escapes every invalid file-name character with a backslash so each is taken literally
        /// inside the brackets; the result is computed once and then reused.
        /// </summary>
        public static string GetInvalidFileNameRegex() {
            if (string.IsNullOrEmpty(AceFile.m_InvalidFileNameRegex)) {
                string str = new string(Path.GetInvalidFileNameChars());
                str = Regex.Replace(str, ".", @"\$0");
                AceFile.m_InvalidFileNameRegex = "[" + str + "]";
            }
            return AceFile.m_InvalidFileNameRegex;
        }
        /// <summary>
        /// True when fname contains none of the invalid characters.
        /// </summary>
        public static bool IsValidFileName(string fname) {
            string geturl = AceFile.GetInvalidFileNameRegex();
            return !Regex.Match(fname, geturl).Success;
        }
        /// <summary>
        /// Strips invalid characters, e.g. on Windows "a:b?.txt" becomes "ab.txt".
        /// </summary>
        public static string GetValidFileName(string fname) {
            string geturl = AceFile.GetInvalidFileNameRegex();
            return Regex.Replace(fname, geturl, "");
        }

        /// <summary>
        /// Joins dir and fname, then searches the layers as the two-argument overload does.
        /// </summary>
        public string GetFile(string userName, string dir, string fname) {
            if (string.IsNullOrEmpty(fname)) {
                return null;
            }
            if (!string.IsNullOrEmpty(dir)) {
                fname = Path.Combine(dir, fname);
            }
            return this.GetFile(userName, fname);
        }
        /// <summary>
        /// Same as GetFile with a directory, but only the user data root is searched, never
        /// ApplicationData.
        /// </summary>
        public string GetUserNameFile(string userName, string dir, string fname) {
            if (string.IsNullOrEmpty(fname)) {
                return null;
            }
            if (!string.IsNullOrEmpty(dir)) {
                fname = Path.Combine(dir, fname);
            }
            return this.GetFile(userName, fname, true);
        }
        public string GetFile(string userName, string fname, bool userFolderOnly = false) {
            if (string.IsNullOrEmpty(fname)) {
                return null;
            }
            userName = StripUser(userName);
            // Rooted names skip the layering and are returned only if the file exists.
            if (Path.IsPathRooted(fname)) {
                if (File.Exists(fname)) {
                    return fname;
                }
                return null;
            }
            string path;
            // Without a user data root, userFolderOnly returns null at once; otherwise lookup
            // drops straight to ApplicationData.
            if (this.IsValidUserAppData()) {
                if (!string.IsNullOrEmpty(userName)) {
                    path = Path.Combine(Path.Combine(this.UserAppData, this.GetUserNameRelFolder(userName)), fname);
                    if (File.Exists(path)) {
                        return path;
                    }
                    if (userFolderOnly) {
                        return null;
                    }
                }
                path = Path.Combine(this.UserAppData, fname);
                if (File.Exists(path)) {
                    return path;
                }
                if (userFolderOnly) {
                    return null;
                }
            } else if (userFolderOnly) {
                return null;
            }
            path = Path.Combine(this.AceAppData, fname);
            if (File.Exists(path)) {
                return path;
            }
            return null;
        }
        /// <summary>
        /// Existence is judged by whether the layered lookup finds a path.
        /// </summary>
        public bool FileExists(string userName, string dir, string fname) {
            return !string.IsNullOrEmpty(this.GetFile(userName, dir, fname));
        }
        public bool FileExists(string userName, string fname) {
            return !string.IsNullOrEmpty(this.GetFile(userName, fname));
        }

        public string GetFilePathForWrite(string userName, string path, string fname) {
            if (!string.IsNullOrEmpty(path)) {
                fname = Path.Combine(path, fname);
            }
            return this.GetFilePathForWrite(userName, fname);
        }
        /// <summary>
        /// Returns null when there is no user data root. A rooted path is returned as is unless it
        /// lies under ApplicationData, which throws. A relative path is placed under the user's
        /// folder, or under the shared root when the name is empty. The file itself is never
        /// created here.
        /// </summary>
        public string GetFilePathForWrite(string userName, string fname) {
            if (!this.IsValidUserAppData()) {
                return null;
            }
            userName = StripUser(userName);
            string path;
            if (Path.IsPathRooted(fname)) {
                path = fname;
                if (this.IsRootedSysPath(path)) {
                    throw new AceException(string.Format("Write {0} to AceAppFolder is not allowed.", path));
                }
            } else {
                string userAppData = this.UserAppData;
                if (!string.IsNullOrEmpty(userName)) {
                    userAppData = Path.Combine(this.UserAppData, GetUserNameRelFolder(userName));
                }
                path = Path.Combine(userAppData, fname);
            }
            return path;
        }
        /// <summary>
        /// The user data root counts as configured whenever it is non-empty; Init has already
        /// checked that it exists.
        /// </summary>
        private bool IsValidUserAppData()
        {
            return !string.IsNullOrEmpty(this.UserAppData);
        }

        /// <summary>
        /// Case-insensitive prefix test against AceAppData, e.g. "c:\app\applicationdata\x.xml"
        /// matches an AceAppData of "C:\App\ApplicationData".
        /// </summary>
        private bool IsRootedSysPath(string fname)
        {
            if (string.IsNullOrEmpty(fname)) {
                return false;
            }
            string testString = this.AceAppData.ToLower();
            return fname.ToLower().StartsWith(testString);
        }
        /// <summary>
        /// Relative names are resolved against the process current directory before the prefix
        /// test; a failure to combine gives false.
        /// </summary>
        public bool IsSysPath(string fname) {
            if (string.IsNullOrEmpty(fname)) {
                return false;
            }
            if (!Path.IsPathRooted(fname)) {
                try {
                    fname = Path.Combine(Environment.CurrentDirectory, fname);
                } catch {
                    return false;
                }
            }
            return this.IsRootedSysPath(fname);
        }
        /// <summary>
        /// Checks without leaving changes behind: an existing file is opened for writing, a file in
        /// an existing folder is created and deleted, and a path in a missing folder passes only if
        /// its folder chain can be created. Empty names and ApplicationData paths give "bad path";
        /// an exception gives its type name as the reason.
        /// </summary>
        public bool AllowWriteUserFile(string fname, out string reason) {
            reason = string.Empty;
            if (string.IsNullOrEmpty(fname) || this.IsSysPath(fname)) {
                reason = "bad path";
                return false;
            }
            try {
                // Opening with FileAccess.Write fails for read-only or locked files, which ends in
                // the catch.
                if (File.Exists(fname)) {
                    using (File.Open(fname, FileMode.Open, FileAccess.Write)) {
                        return true;
                    }
                }
                string directoryName = Path.GetDirectoryName(fname);
                if (Directory.Exists(directoryName)) {
                    using (File.Open(fname, FileMode.Create, FileAccess.Write)) {
                    }
                    File.Delete(fname);
                    return true;
                }
                // The folder is not left created; AllowToCreateDirectory removes what it makes.
                if (!this.AllowToCreateDirectory(directoryName)) {
                    reason = "Cannot create directory " + directoryName;
                    return false;
                }
                return true;
            } catch (Exception ex) {
                reason = ex.GetType().Name;
                return false;
            }
        }
        /// <summary>
        /// Walks up to the first existing ancestor and tries to create and delete only the topmost
        /// missing folder. With C:\a existing and C:\a\b\c asked, it recurses to C:\a\b, creates
        /// and deletes it, and returns true. A null path gives false.
        /// </summary>
        private bool AllowToCreateDirectory(string path) {
            if (path == null) {
                return false;
            }
            if (Directory.Exists(path)) {
                return true;
            }
            // A null or empty parent means path is a root, so creation is tried on it directly.
            string directoryName = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(directoryName) || Directory.Exists(directoryName)) {
                bool flag;
                try {
                    Directory.CreateDirectory(path);
                    Directory.Delete(path);
                    flag = true;
                } catch {
                    flag = false;
                }
                return flag;
            }
            return AllowToCreateDirectory(directoryName);
        }

        public StreamReader OpenFile(string userName, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir)) {
                fname = Path.Combine(dir, fname);
            }
            return this.OpenFile(userName, fname);
        }
        /// <summary>
        /// Returns an open reader on the layered lookup result, or null when nothing is found or
        /// opening fails; the caller must close the reader.
        /// </summary>
        public StreamReader OpenFile(string userName, string fname)
        {
            // 讀取檔案
            var filePath = this.GetFile(userName, fname);
            Logger.WriteVerbose("AceFile.OpenFile({0}) - reading file '{1}'", fname, filePath);
            if (string.IsNullOrEmpty(filePath)) {
                return null;
            }
            if (!File.Exists(filePath)) {
                return null;
            }
            try {
                return new StreamReader(filePath);
            } catch {
                return null;
            }
        }
        public AceTextStreamWriter WriteUserFile(string userName, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir))
            {
                fname = Path.Combine(dir, fname);
            }
            return this.WriteUserFile(userName, fname);
        }
        public AceTextStreamWriter WriteUserFile(string userName, string fname) {
            return this.WriteUserFile(userName, fname, false);
        }
        public AceTextStreamWriter WriteUserFile(string userName, string fname, Encoding encoding) {
            return this.WriteUserFile(userName, fname, false, encoding);
        }
        public bool TryWriteUserFile(string userName, string dir, string fname, string content) {
            if (!string.IsNullOrEmpty(dir)) {
                fname = Path.Combine(dir, fname);
            }
            return this.TryWriteUserFile(userName, fname, content);
        }
        public bool TryWriteUserFile(string userName, string fname, string content) {
            Encoding encoding = null;
            return this.TryWriteUserFile(userName, fname, content, encoding);
        }
        /// <summary>
        /// A null content writes an empty file. The writer is closed even when Write fails, and a
        /// failure in either step makes the result false.
        /// </summary>
        public bool TryWriteUserFile(string userName, string fname, string content, Encoding encoding) {
            AceTextStreamWriter writer = this.WriteUserFile(userName, fname, false, encoding);
            if (writer == null) {
                return false;
            }
            if (content == null) {
                content = string.Empty;
            }
            // write data to Instream
            bool ok = true;
            try
            {
                writer.Write(content);
            }
            catch { ok = false; }

            // close
            try
            {
                // Closing runs in its own try so a failed write still releases the file.
                writer.Close();
            }
            catch { ok = false; }

            return ok;
        }

        public AceTextStreamWriter WriteUserFileWithOld(string userName, string fname) {
            return this.WriteUserFile(userName, fname, true);
        }
        public AceTextStreamWriter WriteUserFileWithOld(string userName, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir))
            {
                fname = Path.Combine(dir, fname);
            }
            return this.WriteUserFileWithOld(userName, fname);
        }
        public AceTextStreamWriter WriteUserFile(string userName, string fname, bool withOld) {
            return this.WriteUserFile(userName, fname, withOld, null);
        }
        /// <summary>
        /// Resolves the write path first, so an AceException for an ApplicationData path propagates
        /// because that call is outside the try. The containing folder is created, then the writer
        /// is opened with the withOld flag and given the user's Old folder as OldPath. Any later
        /// exception returns null.
        /// </summary>
        public AceTextStreamWriter WriteUserFile(string userName, string fname, bool withOld, Encoding encoding) {
            string filePathForWrite = this.GetFilePathForWrite(userName, fname);
            if (string.IsNullOrEmpty(filePathForWrite)) {
                return null;
            }
            userName = StripUser(userName);
            try {
                string directoryName = Path.GetDirectoryName(filePathForWrite);
                // The file path is already rooted here, so CreateUserFolder uses it as is; if
                // creation fails, the writer constructor is left to raise.
                CreateUserFolder(userName, directoryName);
                AceTextStreamWriter writer = new AceTextStreamWriter(filePathForWrite, withOld, encoding);
                string userAppData = this.UserAppData;
                if (!string.IsNullOrEmpty(userName)) {
                    userAppData = Path.Combine(this.UserAppData, GetUserNameRelFolder(userName));
                }
                writer.OldPath = Path.Combine(userAppData, "Old");
                return writer;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Rooted ApplicationData paths give false here rather than the exception
        /// GetFilePathForWrite would throw. With no user data root or no such file, there is
        /// nothing to delete and the result is true.
        /// </summary>
        public bool TryDelUserFile(string userName, string fname) {
            if (Path.IsPathRooted(fname) && this.IsRootedSysPath(fname)) {
                return false;
            }
            string filePathForWrite = this.GetFilePathForWrite(userName, fname);
            if (string.IsNullOrEmpty(filePathForWrite)) {
                return true;
            }
            if (!File.Exists(filePathForWrite)) {
                return true;
            }
            try {
                File.Delete(filePathForWrite);
                return true;
            } catch {
                return false;
            }
        }
        public bool TryDelUserFile(string userName, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir))
            {
                fname = Path.Combine(dir, fname);
            }
            return TryDelUserFile(userName, fname);
        }

        public bool TryReadUserXmlFile(string userName, XmlDocument doc, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(fname))
            {
                fname = Path.Combine(dir, fname);
            }
            return this.TryReadUserXmlFile(userName, doc, fname);
        }
        /// <summary>
        /// Loads doc from the layered lookup; an open failure or a load or close exception gives
        /// false, and exceptions are logged.
        /// </summary>
        public bool TryReadUserXmlFile(string userName, XmlDocument doc, string fname) {
            Logger.WriteVerbose("TryReadUserXmlFile {0} - start", fname);
            StreamReader reader = this.OpenFile(userName, fname);
            if (reader == null) {
                Logger.WriteVerbose("TryReadUserXmlFile {0} - failed to open stream", fname);
                return false;
            }
            bool flag = false;
            try {
                doc.Load(reader);
                reader.Close();
                flag = true;
            } catch (Exception ex) {
                AceLogger.WriteException(ex, string.Format("TryReadUserXmlFile {0} load/close failed", fname));
            }
            if (flag) {
                Logger.WriteVerbose("TryReadUserXmlFile - end ok");
            }
            return flag;
        }
        public bool TryWriteUserXmlFile(string userName, XmlDocument doc, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(fname))
            {
                fname = Path.Combine(dir, fname);
            }
            return this.TryWriteUserXmlFile(userName, doc, fname);
        }
        public bool TryWriteUserXmlFile(string userName, XmlDocument doc, string fname) {
            return this.TryWriteUserXmlFile(userName, doc, fname, false);
        }
        public bool TryWriteUserXmlFileWithOld(string userName, XmlDocument doc, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(fname))
            {
                fname = Path.Combine(dir, fname);
            }
            return this.TryWriteUserXmlFileWithOld(userName, doc, fname);
        }
        public bool TryWriteUserXmlFileWithOld(string userName, XmlDocument doc, string fname) {
            return this.TryWriteUserXmlFile(userName, doc, fname, true);
        }
        /// <summary>
        /// Opens the writer before serializing, then writes indented XML. If the indented text is
        /// null or has no '&lt;', the element paths are logged and OuterXml is used instead; if
        /// that also has no '&lt;', an AceException is thrown. Write and close errors are logged
        /// and give false.
        /// </summary>
        public bool TryWriteUserXmlFile(string userName, XmlDocument doc, string fname, bool withOld) {
            Logger.WriteVerbose("TryWriteUserXmlFile {0} - start", fname);
            AceTextStreamWriter writer = this.WriteUserFile(userName, fname, withOld);
            if (writer == null) {
                AceLogger.WriteError("TryWriteUserXmlFile {0}- failed to get stream", fname);
                return false;
            }
            string content = IndentDoc(doc);

            // content test
            if (content == null || !content.Contains("<")) {
                AceLogger.WriteError("AceFile.TryWriteUserXmlFile - failed to get indeneted string of {0}", fname);
                LogBadXmlDoc(doc);
                content = doc.OuterXml;
                if (content == null || !content.Contains("<")) {
                    throw new AceException("AceFile.TryWriteUserXmlFile() - Failed saving file {0} because xmldocument has a BAD outer xml", fname);
                }
            }
            bool ok = false;

            // write content
            try
            {
                writer.StreamWriter.Write(content);
                writer.Close();
                ok = true;
            }
            catch (Exception ex) {
                AceLogger.WriteException(ex, string.Format("TryWriteUserXmlFile {0} write/close failed", fname));
            }
            // Dispose runs on both the success and failure paths.
            writer.Dispose();

            // log and return
            if (ok)
            {
                Logger.WriteVerbose("TryWriteUserXmlFile - end ok");
            }
            return ok;
        }

        /// <summary>
        /// Saves through an indented XmlTextWriter over a string writer built with UTF8 and returns
        /// the collected text.
        /// </summary>
        private static string IndentDoc(XmlDocument doc) {
            StringWriterWithEncoding sw = new StringWriterWithEncoding(new StringBuilder(), Encoding.UTF8);

            XmlTextWriter xw = new XmlTextWriter(sw);
            xw.Formatting = Formatting.Indented;
            doc.Save(xw);
            return sw.ToString();
        }
        /// <summary>
        /// Only logs; a document without a root element gets one error line.
        /// </summary>
        private static void LogBadXmlDoc(XmlDocument doc) {
            XmlElement el = doc.DocumentElement;
            if (el == null) {
                AceLogger.WriteError("LogBadXmlDoc - null root element");
                return;
            }
            LogBadXmlElement(el, "/");
        }
        /// <summary>
        /// Walks child elements depth first, extending the path with each element name. The root's
        /// name is not added, so a root's child "a" with child "b" gives "/a/b/". Logging happens
        /// only when a null child is met, which stops the scan of that element.
        /// </summary>
        private static void LogBadXmlElement(XmlElement el, string path) {
            foreach (object o in el.ChildNodes) {
                if (o == null) {
                    AceLogger.WriteError("LogBadXmlElement - null child node of {0}", path);
                    return;
                }
                XmlElement childEl = o as XmlElement;
                if (childEl != null) {
                    LogBadXmlElement(childEl, path + childEl.Name + "/");
                }
            }
        }

        public bool TryWriteUserImage(string userName, Image img, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir))
            {
                fname = Path.Combine(dir, fname);
            }
            return this.TryWriteUserImage(userName, img, fname);
        }
        /// <summary>
        /// Saves to the resolved write path in the format the Image chooses; the folder must
        /// already exist, since none is created here, and any save error gives false.
        /// </summary>
        public bool TryWriteUserImage(string userName, Image img, string fname) {
            string filePathForWrite = this.GetFilePathForWrite(userName, fname);
            if (string.IsNullOrEmpty(filePathForWrite)) {
                return false;
            }
            try {
                img.Save(filePathForWrite);
                return true;
            } catch {
                return false;
            }
        }
        public bool TryWriteUserImage(string userName, Image img, ImageFormat format, string dir, string fname) {
            if (!string.IsNullOrEmpty(dir))
            {
                fname = Path.Combine(dir, fname);
            }
            return TryWriteUserImage(userName, img, format, fname);
        }
        /// <summary>
        /// As the overload without format, but the given ImageFormat is used for the encoding.
        /// </summary>
        public bool TryWriteUserImage(string userName, Image img, ImageFormat format, string fname) {
            string filePathForWrite = this.GetFilePathForWrite(userName, fname);
            if (string.IsNullOrEmpty(filePathForWrite)) {
                return false;
            }
            try {
                img.Save(filePathForWrite, format);
                return true;
            } catch {
                return false;
            }
        }
        /// <summary>
        /// Reads the whole source through the layered lookup, which may find it in ApplicationData,
        /// and writes it as text to dest in the user area. It needs a user data root and gives
        /// false if the read, open, write or close fails.
        /// </summary>
        public bool TryCopyFile(string userName, string fname, string dest) {
            if (!this.IsValidUserAppData())
            {
                return false;
            }

            // read file
            string content = string.Empty;
            try
            {
                StreamReader stream = this.OpenFile(userName, fname);
                if (stream == null)
                {
                    return false;
                }
                content = stream.ReadToEnd();
                stream.Close();
            }
            catch {
                return false;
            }

            // write file
            AceTextStreamWriter writer = this.WriteUserFile(userName, dest);
            if (writer == null) {
                return false;
            }
            bool ok = true;
            try
            {
                writer.Write(content);
            }
            catch { ok = false; }
            try
            {
                writer.Close();
            }
            catch { ok = false; }

            return ok;
        }

        public void PrivCleanup() {
        }

        /// <summary>
        /// A rooted dir is created as is unless it lies under ApplicationData, which throws. A
        /// relative dir is placed under the user's folder or the shared root. Returns the full
        /// path, or null for an empty dir, no user data root or a failed creation.
        /// </summary>
        public string CreateUserFolder(string userName, string dir) {
            if (string.IsNullOrEmpty(dir) || !this.IsValidUserAppData()) {
                return null;
            }
            userName = StripUser(userName);
            string path = dir;
            if (Path.IsPathRooted(path)) {
                if (this.IsRootedSysPath(path)) {
                    throw new AceException(string.Format("Create folder {0} is not allowed.", path));
                }
            } else {
                string userAppData = this.UserAppData;
                if (!string.IsNullOrEmpty(userName)) {
                    userAppData = Path.Combine(this.UserAppData, GetUserNameRelFolder(userName));
                }
                path = Path.Combine(userAppData, dir);
            }
            if (!this.TryCreateDirectory(path)) {
                return null;
            }
            return path;
        }
        /// <summary>
        /// An existing folder counts as success; Directory.CreateDirectory also creates missing
        /// parents.
        /// </summary>
        private bool TryCreateDirectory(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return false;
            }
            if (Directory.Exists(dir))
            {
                return true;
            }
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds an unused copy name in the user area. With "cfg\a.xml" and no postfix, the base is
        /// "cfg\a-Copy" placed under the user's folder; it then tries a-Copy.xml, a-Copy1.xml up to
        /// a-Copy99.xml, and throws when all 100 exist. Returns null with no user data root or when
        /// the name maps into ApplicationData.
        /// </summary>
        public string GetNewFileName(string userName, string fileName, string postfix) {
            if (!this.IsValidUserAppData()) {
                return null;
            }
            string suffix = "-Copy";
            if (!string.IsNullOrEmpty(postfix)) {
                suffix = postfix;
            }
            // Path.GetDirectoryName gives "" for a bare name, and combining with "" leaves the
            // base unchanged.
            string baseName = Path.GetFileNameWithoutExtension(fileName) + suffix;
            baseName = Path.Combine(Path.GetDirectoryName(fileName), baseName);
            baseName = this.RenameAppToUser(userName, baseName);
            if (baseName == null) {
                return null;
            }
            string extension = Path.GetExtension(fileName);
            string newFileName = null;
            int i;
            for (i = 0; i < 100; i++) {
                newFileName = string.Format("{0}{1}{2}", baseName, (i == 0) ? "" : i.ToString(), extension);
                if (!File.Exists(newFileName)) {
                    break;
                }
            }
            if (i >= 100) {
                throw new Exception(string.Format("Too many copies of {0}. delete old files", fileName));
            }
            return newFileName;
        }
        /// <summary>
        /// Maps fileName into the user area as RenameAppToUser does; null without a user data root.
        /// </summary>
        public string GetFileNameInUser(string userName, string fileName) {
            if (!this.IsValidUserAppData()) {
                return null;
            }
            return this.RenameAppToUser(userName, fileName);
        }
        private string RenameAppToUser(string userName, string fileName) {
            userName = StripUser(userName);
            string userAppData = this.UserAppData;
            if (!string.IsNullOrEmpty(userName)) {
                userAppData = Path.Combine(this.UserAppData, this.GetUserNameRelFolder(userName));
            }
            if (!Path.IsPathRooted(fileName)) {
                return Path.Combine(userAppData, fileName);
            }
            // Only the replaced segment keeps its case; the rest of the returned path is
            // lowercase.
            string userPath = fileName.ToLower().Replace(this.AceAppData.ToLower(), userAppData);
            if (this.IsRootedSysPath(userPath)) {
                return null;
            }
            return userPath;
        }

        public List<System.IO.FileInfo> GetUserFiles(string userName, string dir) {
            return this.GetUserFiles(userName, false, dir);
        }
        public List<System.IO.FileInfo> GetUserFiles(string userName, string dir, string searchPattern) {
            return GetUserFiles(userName, false, dir, searchPattern);
        }
        public List<System.IO.FileInfo> GetUserFiles(string userName, string dir, string searchPattern, System.IO.SearchOption searchOption) {
            return GetUserFiles(userName, false, dir, searchPattern, searchOption);
        }
        public List<System.IO.FileInfo> GetUserFiles(string userName, bool write, string dir) {
            return this.GetUserFiles(userName, write, dir, "");
        }
        public List<System.IO.FileInfo> GetUserFiles(string userName, bool write, string dir, string searchPattern) {
            return this.GetUserFiles(userName, write, dir, searchPattern, System.IO.SearchOption.TopDirectoryOnly);
        }
        /// <summary>
        /// A rooted dir is listed directly. Otherwise layers are merged by name in order: user
        /// folder, shared root, then ApplicationData. With write set, ApplicationData is left out,
        /// and the result is empty when there is no user data root.
        /// </summary>
        public List<System.IO.FileInfo> GetUserFiles(string userName, bool write, string dir, string searchPattern, System.IO.SearchOption searchOption) {
            if (System.IO.Path.IsPathRooted(dir)) {
                return GetFiles(dir, searchPattern, searchOption);
            }
            userName = StripUser(userName);
            bool isValidUserAppData = this.IsValidUserAppData();
            // A user name counts only when a user data root exists, so no Users path is built
            // without one.
            bool hasUserName = isValidUserAppData && !string.IsNullOrEmpty(userName);
            if (write && !isValidUserAppData) {
                return new System.Collections.Generic.List<System.IO.FileInfo>();
            }
            string userFolder = null;
            if (hasUserName) {
                userFolder = Path.Combine(this.UserAppData, this.GetUserNameRelFolder(userName));
            }

            // get combined list of user files
            List<FileInfo> list = null;
            List<FileInfo> userFiles = null, appFiles = null;

            string userDir = this.UserAppData;
            string appDir = this.AceAppData;
            if (!string.IsNullOrEmpty(dir)) {
                if (isValidUserAppData) {
                    // 査詢user資料夾內的檔案
                    if (hasUserName) {
                        userFolder = Path.Combine(userFolder, dir);
                    }
                    userDir = Path.Combine(this.UserAppData, dir);
                }

                // 查詢Ace ApplicationData內的資料夾
                appDir = Path.Combine(this.AceAppData, dir);
            }
            // User-folder files come first in the merge, so a name found there hides the same name
            // in the shared root.
            if (isValidUserAppData) {
                // 查詢user資料夾內的檔案
                userFiles = GetFiles(userDir, searchPattern, searchOption);
                if (hasUserName) {
                    //UserAppData/Users/name/dir combines the earlmy
                    userFiles = GetCombinedFiles(GetFiles(userFolder, searchPattern, searchOption), userFiles);
                }
            }
            if (!write) {
                // 查詢Ace ApplicationData內的資料夾
                appFiles = GetFiles(appDir, searchPattern, searchOption);
            }

            // Write with no user data root returned earlier, so the final branch only handles a
            // configured root with write off.
            if (isValidUserAppData && write) {
                //正常的定義下，應該不要查閱Ace ApplicationData資料夾
                list = userFiles;
            } else if (!isValidUserAppData && !write) {
                //正常的定義下，不能查閱user資料夾
                list = appFiles;
            } else {
                //正常的定義下，user會合併user資料夾和Ace ApplicationData資料夾
                list = GetCombinedFiles(userFiles, appFiles);
            }

            return list;
        }

        /// <summary>
        /// A missing folder or an enumeration error gives an empty list. An empty pattern lists
        /// only the top level, whatever searchOption says. Results are sorted oldest first by
        /// creation time.
        /// </summary>
        public static List<FileInfo> GetFiles(string dir, string searchPattern, SearchOption searchOption) {
            List<FileInfo> list = new List<FileInfo>();
            if (!Directory.Exists(dir)) {
                return list;
            }
            FileInfo[] fileList = null;
            try {
                DirectoryInfo di = new DirectoryInfo(dir);
                if (!string.IsNullOrEmpty(searchPattern)) {
                    fileList = di.GetFiles(searchPattern, searchOption);
                } else {
                    fileList = di.GetFiles();
                }
            } catch { return list; }
            list.AddRange(fileList);
            list.Sort(new FileTimeComparer());
            return list;
        }

        /// <summary>
        /// Keeps every entry of files1 in its order and appends the entries of files2 whose Name is
        /// not in files1. Matching is by file name only, so under a recursive search two files with
        /// the same name in different subfolders count as one.
        /// </summary>
        private static List<FileInfo> GetCombinedFiles(List<FileInfo> files1, List<FileInfo> files2) {
            List<FileInfo> files = files1.GetRange(0, files1.Count);
            System.Collections.Generic.HashSet<string> set = new System.Collections.Generic.HashSet<string>();

            for (int i = 0; i < files1.Count; i++) {
                var p1 = files[i].Name;
                if (!set.Contains(p1)) {
                    set.Add(p1);
                }
            }
            for (int i = 0; i < files2.Count; i++) {
                if (!set.Contains(files2[i].Name)) {
                    files.Add(files2[i]);
                }
            }
            return files;
        }

        /// <summary>
        /// Orders by creation time, oldest first.
        /// </summary>
        public class FileTimeComparer : IComparer<FileInfo> {
            public int Compare(FileInfo x, FileInfo y) {
                return x.CreationTime.CompareTo(y.CreationTime);
            }
        }

        /// <summary>
        /// Searches the user layers first; only if nothing is found there is ApplicationData (plus
        /// dir) searched, top level then subfolders.
        /// </summary>
        public string FindFile(string userName, string fname, string dir) {
            string path = this.FindUserFile(userName, fname, dir);
            if (string.IsNullOrEmpty(path)) {
                string baseDirectory = AceAppData;
                if (!string.IsNullOrEmpty(dir)) {
                    baseDirectory = Path.Combine(baseDirectory, dir);
                }
                path = FindFileInDir(fname, baseDirectory);
            }
            return path;
        }
        public string FindFile(string userName, string fname) {
            return this.FindFile(userName, fname, null);
        }

        /// <summary>
        /// With a name, the user's folder (Users\&lt;name&gt;\dir) is searched first by a recursive
        /// call with no name. Then the shared user data root (plus dir) is searched. Each search
        /// covers the top level, then all subfolders.
        /// </summary>
        public string FindUserFile(string userName, string fname, string dir) {
            userName = StripUser(userName);
            if (!string.IsNullOrEmpty(userName)) {
                string str = this.FindUserFile(null, fname, Path.Combine(this.GetUserNameRelFolder(userName), dir ?? string.Empty));
                if (!string.IsNullOrEmpty(str)) {
                    return str;
                }
            }
            string baseDirectory = this.UserAppData ?? string.Empty;
            if (!string.IsNullOrEmpty(dir)) {
                baseDirectory = Path.Combine(baseDirectory, dir);
            }
            return FindFileInDir(fname, baseDirectory);
        }
        public string FindUserFile(string userName, string fname) {
            return this.FindUserFile(userName, fname, "");
        }

        /// <summary>
        /// Returns the union of subfolder names under dir in the user folder, the shared root and
        /// ApplicationData. Null for an empty or rooted dir. Array order follows the HashSet and is
        /// not defined.
        /// </summary>
        public string[] GetSubDirectories(string userName, string dir) {
            if (string.IsNullOrEmpty(dir) || Path.IsPathRooted(dir)) {
                return null;
            }
            userName = StripUser(userName);
            HashSet<string> dirsSet = new HashSet<string>();
            if (this.IsValidUserAppData()) {
                if (!string.IsNullOrEmpty(userName)) {
                    string userAppData = Path.Combine(this.UserAppData, GetUserNameRelFolder(userName));
                    this.SetReletiveSubDirs(dirsSet, Path.Combine(userAppData, dir));
                }
                this.SetReletiveSubDirs(dirsSet, Path.Combine(this.UserAppData, dir));
            }
            this.SetReletiveSubDirs(dirsSet, Path.Combine(this.AceAppData, dir));

            string[] array = new string[dirsSet.Count];
            dirsSet.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Turns each child folder into a bare lowercase name by removing the lowercased parent
        /// path and backslashes, e.g. D:\U\Cfg\Themes under D:\U\Cfg becomes "themes", so the same
        /// folder in different layers is counted once.
        /// </summary>
        private void SetReletiveSubDirs(HashSet<string> dirsSet, string fullPath) {
            if (!Directory.Exists(fullPath)) {
                return;
            }
            string[] dirList = Directory.GetDirectories(fullPath);

            string testString = fullPath.ToLower();
            for (int i = 0; i < dirList.Length; i++) {
                string name = dirList[i].ToLower().Replace(testString, "");
                name = name.Replace("\\", "");
                if (dirsSet.Contains(name)) {
                    continue;
                }
                dirsSet.Add(name);
            }
        }

        /// <summary>
        /// fileName is used as a search pattern, so wildcards are accepted. The top level is
        /// checked before the whole tree, so a shallow match wins. Among several matches, the first
        /// one the file system lists is returned, and any enumeration error gives null.
        /// </summary>
        public static string FindFileInDir(string fileName, string baseDirectory) {
            if (!Directory.Exists(baseDirectory)) {
                return null;
            }
            DirectoryInfo di = new DirectoryInfo(baseDirectory);
            try {
                FileInfo[] files = di.GetFiles(fileName, SearchOption.TopDirectoryOnly);

                // if not found in dir
                // go recursive down the directory tree
                if (files.Length > 0) {
                    return files[0].FullName;// filepath;
                }
                files = di.GetFiles(fileName, SearchOption.AllDirectories);
                if (files.Length > 0) {
                    return files[0].FullName;// filepath;
                }
            }
            catch { }
            return null;
        }
    }
}
