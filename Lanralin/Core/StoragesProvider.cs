/*
 * Serves field definitions and their data from XLS- and XML-backed storage files, which may also
 * be reached through .lnk shortcuts, found in a per-user folder, a system folder and a shared
 * folder. State lives in two per-user maps: one holds storages keyed by their full symbol, the
 * other maps each field's namespaced symbol to its owning storage, and the empty user id holds
 * what Initialize loads at startup. Login loads a user's files and logoff drops the user's
 * entries, while GetData, UpdateData and GetFieldInfo route through the field map to the owning
 * StorageFile. SetUserMetadata creates, edits and removes storages and fields and then
 * re-registers the changed storage, a timer polls data files for newer write times, and a
 * core-root notification rebuilds everything. Initialize must run before the other members,
 * because it stores the core server and creates the timer they use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using IWshRuntimeLibrary;
using System.Text.RegularExpressions;
using System.Xml;
using System.Diagnostics;
using System.Xml.Linq;


namespace Lanralin.Core
{
    /// <summary>
    /// 
    /// support .lnk that points to a file and .xls, .xml files
    ///     a. reads .lnk files
    ///     b. builds inventry from file data
    ///     c. provides fields help modle
    ///     d. provides fields data
    ///     e. updates, deletes and adds data for fields
    /// </summary>
    public class StoragesProvider : ILanralinDataProvider, ICoreNotify, ILanralinUserDataProvider
    {
        /// <summary>
        /// Passed to the UserDataPath created below, which supplies the user, system and shared
        /// roots used throughout.
        /// </summary>
        public const string FolderName = "userstorage";
        /// <summary>
        /// Prefix for the symbols of new fields from GetNewField; TryGetIndex finds existing
        /// symbols ending in this prefix plus digits, so the next number is one higher.
        /// </summary>
        private const string DefaultFieldSymbolPrefix = "Editable";
        /// <summary>
        /// Caption prefix for new fields; GetNewField appends a space and the same number used in
        /// the symbol.
        /// </summary>
        private const string DefaultFieldCaptionPrefix = "ערוך אותי";
        /// <summary>
        /// Polling timer created in Initialize; CheckForUpdates stops it while scanning and
        /// restarts it, ReloadStorage pauses it, and Close disposes it and sets it to null.
        /// </summary>
        private System.Timers.Timer m_CheckUpdTimer;
        /// <summary>
        /// Core server given to Initialize; used to clear the providers' cache after any change to
        /// the maps and to read the CoreRoot property.
        /// </summary>
        ICoreServer m_Core;
        /// <summary>
        /// feilds can be taken from several files(local or external) or from a database.
        /// To make it efficient, the provider reads all available fields and points them
        /// to the source (file or database) for providing getdata and updata methods.
        /// Each field is chached by its symbol(include pre) 
        /// For efficiancy Chaching occers on a per-user basis
        /// </summary>
        // per user-symbol-file
        Dictionary <string, Dictionary < string, StorageFile>> m_SessionFields2Storage = new Dictionary<string, Dictionary<string, StorageFile>>();
        //per user - file
        Dictionary < string, Dictionary<string, StorageFile>> m_SessionStorages = new Dictionary<string, Dictionary<string, StorageFile>>();

        /// <summary>
        /// Source of every folder used here: UserRootPath for the startup load, SysRootPath for
        /// common files copied to each user, GetUserIdFullRootPath for a user's own files, and
        /// RootSharedFolder, which the constructor and OnNotification may replace.
        /// </summary>
        UserDataPath m_UserDataPath = new UserDataPath(FolderName);
        /// <summary>
        /// Interval in milliseconds between CheckForUpdates runs, so data files are polled about
        /// every five seconds.
        /// </summary>
        int m_WaitBetweenChecks=5000;
        /// <summary>
        /// With a null or empty core root the shared folder keeps the value UserDataPath starts
        /// with; otherwise it becomes the absolute path of RootFolder under the core root, the same
        /// value OnNotification computes.
        /// </summary>
        public StoragesProvider(string coreRoot)
        {
            if (!string.IsNullOrEmpty(coreRoot))
            {
                // full, as the files are read: AceFile would put a relative one under the user's folder
                m_UserDataPath.RootSharedFolder= Path.GetFullPath(Path.Combine(coreRoot, m_UserDataPath.RootFolder));
            }
        }
        /// <summary>
        /// Absolute shared root currently in use; it can change after a core-root notification.
        /// </summary>
        public string SharedStoragePath
        {
            get
            {
                return m_UserDataPath.RootSharedFolder;
            }
        }
        public string RootStoragePath
        {
            get
            {
                return m_UserDataPath.UserRootPath;
            }
        }
        /// <summary>
        /// Delegates to the static helper with this provider's RootFolder; no other instance state
        /// is involved.
        /// </summary>
        public string GetUserRootFolder(string userid)
        {
            return UserDataPath.GetUserRootFolder(userid, m_UserDataPath.RootFolder);
        }
        public string GetUserFullRootStoragePath(string userId)
        { 
            return  m_UserDataPath.GetUserIdFullRootPath(userId);
        }

        /// <summary>
        /// Prefix that GetNewStorage numbers, giving default storage symbols such as Storage1 and
        /// Storage2.
        /// </summary>
        string DefaultSymbolPrefix
        {
            get
            {
                return "Storage";
            }
        }

        /// <summary>
        /// Provider name; it is also written as the provider of every field that GetNewField
        /// creates.
        /// </summary>
        public string GetName()
        {
            return "storage";
        }
        /// <summary>
        /// Stores the core, makes sure the user root exists and loads the startup storages under
        /// the empty user id. Polling starts only after that, so the first CheckForUpdates sees the
        /// loaded maps. Returns true in every case, because load failures are logged rather than
        /// thrown.
        /// </summary>
        public bool Initialize(ICoreServer server)
        {
            m_Core = server;
            Stopwatch w = new Stopwatch();
            Logger.WriteInfo("Start initialize {0}", GetName());
            w.Start();
            if(!Directory.Exists(m_UserDataPath.UserRootPath))
            {
                Directory.CreateDirectory(m_UserDataPath.UserRootPath);
            }
            // The count is of files found, including any whose load failed and was only logged.
            int nf=LoadStorage();
            // System.Timers.Timer raises Elapsed on a pool thread, so CheckForUpdates runs
            // alongside callers and relies on the locks around both maps.
            m_CheckUpdTimer = new System.Timers.Timer(m_WaitBetweenChecks);
            m_CheckUpdTimer.Elapsed += CheckForUpdates;
            m_CheckUpdTimer.Start();
         
            long elapsedTime = w.ElapsedMilliseconds;
            Logger.WriteInfo("Finish initialized {0}  in {1} msec, load {2} files", GetName(), elapsedTime, nf);
            return true;
        }
        /// <summary>
        /// Startup load for the empty user id: first every file with the storage extension under
        /// UserRootPath, searched recursively, then the shared folder including shortcuts. The
        /// result adds both counts; for example, 3 local files and 2 shared files plus 1 shortcut
        /// give 6.
        /// </summary>
        private int LoadStorage()
        {

            string ext = @"*" + m_UserDataPath.FileExtension;

            // Every storage found here is registered under the empty key, which
            // GetDefaultSessionStorage later reads.
            List<FileInfo> list=AceFile.Instance.GetUserFiles("", m_UserDataPath.UserRootPath, ext, System.IO.SearchOption.AllDirectories);
            foreach (FileInfo fi in list)
            {
                LoadStorage("", fi.FullName);
            }
            int nf = list.Count;
            try
            {
                // A missing shared folder is logged but not created here; GetStorageFolder creates
                // it when a shared storage is saved.
                if (!System.IO.Directory.Exists(m_UserDataPath.RootSharedFolder))
                {
                    AceLogger.WriteError("Missing Shared-Storage Folder: {0}", m_UserDataPath.RootSharedFolder);
                }
                else
                {
                    nf += LoadStorageFiles("", m_UserDataPath.RootSharedFolder);
                }
            }
            catch (Exception exc)
            {
                // A failure while listing the shared folder keeps the local count, so Initialize
                // still succeeds.
                AceLogger.WriteException(exc, string.Format("Failed to load shared storage files from folder {0}", m_UserDataPath.RootSharedFolder));
                return nf;
            }
            return nf;


        }
        /// <summary>
        /// will read all strorge files and send notify on changes on fields
        /// only when local folder changed. shared will be later changed.
        /// rebuild fileds to storage <json, storage file>
        /// rebuild inventory <file, list<storage file>>
        /// 
        /// </summary>
        void ReloadStorage()
        {
            // Polling is paused so CheckForUpdates does not walk storages while the maps are
            // emptied and refilled; the finally block restarts it even when loading fails.
            if (m_CheckUpdTimer != null) m_CheckUpdTimer.Stop();
            try
            {
                lock (m_SessionStorages)
                {
                    // User ids are captured before clearing because the reload needs them. The
                    // empty id is among them, but LoadUserStorage returns at once for it, since
                    // LoadStorage rebuilds those storages.
                    var users=m_SessionStorages.Keys.ToArray();
                    m_SessionStorages.Clear();
                    m_SessionFields2Storage.Clear();
                    // The startup set must be loaded first: user loads look up the empty-key
                    // storages to reuse shared files.
                    LoadStorage();
                    for (int i = 0; i < users.Length; i++)
                    {
                        LoadUserStorage(users[i]);
                    }
                    
                }
                // The core's cache is cleared once rebuilding ends, since the maps it was built
                // from have been replaced.
                m_Core.ClearProvidersCache();
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("error ReloadStorage: {0}", ex.Message);
            }
            finally
            {
                if (m_CheckUpdTimer != null) m_CheckUpdTimer.Start();
            }

        }

        /// <summary>
        /// Loads one user's view. It seeds the user's folder from common files and loads every
        /// storage file there as the user's own. It then registers the shared files for the user,
        /// reusing the instances loaded at startup when the same file name is found there. Called
        /// on login and for each user in ReloadStorage.
        /// </summary>
        public void LoadUserStorage(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            //copy the default data base file to the local (non shared) folder area
            var cfiles = AceFile.GetFiles(m_UserDataPath.SysRootPath, "*.common.ace", SearchOption.TopDirectoryOnly);
            foreach (FileInfo fileToCopy in cfiles)
            {
                string newFile = Path.Combine(m_UserDataPath.GetUserIdFullRootPath(userId), fileToCopy.Name);
                // An existing copy is left untouched, so changes to a seeded file in the user's
                // folder survive later logins.
                if (!File.Exists(newFile))
                {
                    Logger.WriteInfo("Storage - Copy common file {0} to {1}", fileToCopy.FullName, newFile);
                    if (!AceFile.Instance.TryCopyFile(userId, fileToCopy.FullName, newFile))
                    {
                        AceLogger.WriteError("Failed to copy storage file {0} to {1}", fileToCopy.FullName, newFile);
                    }
                }
            }

            string ext = @"*" + m_UserDataPath.FileExtension;

            // Own files are searched recursively, so storages kept in subfolders are loaded too.
            List<FileInfo> list = AceFile.Instance.GetUserFiles(userId, m_UserDataPath.GetUserIdFullRootPath(userId), ext, System.IO.SearchOption.AllDirectories);
            foreach (FileInfo fi in list)
            {
                LoadStorage(userId, fi.FullName);
            }
            try
            {
                if (System.IO.Directory.Exists(m_UserDataPath.RootSharedFolder))
                {
                    // Unlike the startup load, a missing shared folder is passed over here without
                    // logging.
                    LoadStorageFiles(userId, m_UserDataPath.RootSharedFolder);
                }
            }
            catch (Exception exc)
            {
                Lanralin.AceLogger.WriteException(exc, string.Format("Failed to load shared storage files for user {0} from folder {1}", userId, m_UserDataPath.RootSharedFolder));
            }
        }

        /// <summary>
        /// Drops both map entries for the user; StorageFile instances shared with the empty key
        /// stay registered there. The next login reloads from disk, because OnUserLogin checks the
        /// field map.
        /// </summary>
        public void DisconnectUser(string userId)
        {
            lock (m_SessionStorages)
            {
                if (m_SessionStorages.ContainsKey(userId))
                    m_SessionStorages.Remove(userId);
            }
            lock (m_SessionFields2Storage)
            {
                if (m_SessionFields2Storage.ContainsKey(userId))
                    m_SessionFields2Storage.Remove(userId);
            }
            m_Core.ClearProvidersCache();
        }
        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            return null;
        }

        public string GetAttribute()
        {
            return null;
        }

        /// <summary>
        /// This provider serves no parameterless queries; a derived class may override the value.
        /// </summary>
        public virtual bool SupportParmLess { get { return false; } }
        /// <summary>
        /// Looks the field up in the user's map, keyed by SymbolWithNamSpace, while each
        /// StorageFile keys its own Fields by the bare Symbol, so callers need both forms. Returns
        /// false both when the user was never loaded and when the symbol is unknown.
        /// </summary>
        private bool TryGetFieldsToStorage(string userId, string field, out StorageFile storage)
        {
            storage = null;
            lock(m_SessionFields2Storage)
            {
                Dictionary<string, StorageFile> userStorage;
                if (!m_SessionFields2Storage.TryGetValue(userId, out userStorage)) return false;
                return userStorage.TryGetValue(field, out storage);
            }
        }
        /// <summary>
        /// Uses two lookups: the user map finds the owning storage by namespaced symbol, then that
        /// storage's dictionary finds the field by bare symbol under the storage's lock. A miss in
        /// the second means the two maps disagree; this is logged before NotFound is returned.
        /// </summary>
        public object GetFieldInfo(string userId, Field field)
        {
            if (field == null)
                return CoreResult.InvalidParameters;
            StorageFile storage = null;
            if (!TryGetFieldsToStorage(userId, field.SymbolWithNamSpace, out storage))
                return CoreResult.NotFound;
            FieldInfo fi = null;
            lock (storage.m_SynchObj)
            {
                if (!storage.Fields.TryGetValue(field.Symbol, out fi))
                {
                    AceLogger.WriteError("Storage: no FieldInfo for {0}", field.Symbol);
                    return CoreResult.NotFound;
                }
            }
            return fi;
        }
        /// <summary>
        /// Copies the user's storages under the map lock, then each storage's fields under that
        /// storage's own lock, so no two locks are held together. Fields of XLS storages come first
        /// in the result, followed by fields of every other type, each group in dictionary
        /// enumeration order. A null or unknown user yields an empty list.
        /// </summary>
        public FieldInfoList GetAllFields(string userId)
        {
            FieldInfoList list = new FieldInfoList();
            if (userId == null)
                return list;
            List<StorageFile> storages = null;
            lock (m_SessionStorages)
            {
                Dictionary<string, StorageFile> userStorages;
                if (!m_SessionStorages.TryGetValue(userId, out userStorages))
                {
                    return list;
                }
                storages = userStorages.Values.ToList();
            }
            FieldInfoList accountFields = new FieldInfoList();
            FieldInfoList rootFields = new FieldInfoList();
            foreach (var storage in storages)
            {
                FieldInfoList fields = new FieldInfoList();
                UserFileType ftype=UserFileType.XlsFile;
                lock (storage.m_SynchObj)
                {
                    ftype = storage.UserFileType;
                    fields.AddRange(storage.Fields.Values);
                }
                if (ftype == UserFileType.XlsFile)
                    rootFields.AddRange(fields);
                else
                    accountFields.AddRange(fields);
            }
            list.AddRange(rootFields);
            list.AddRange(accountFields);

            return list;
        }

        /// <summary>
        /// Delegates to the owning storage and has three failure outcomes: InvalidParameters for a
        /// null item or field, NotFound when the field maps to no storage for this user, and
        /// NoItemFound when the storage returns null.
        /// </summary>
        public object GetData(string userId, Item item, Field field, Context context = null)
        {
            if (field == null || item == null) return CoreResult.InvalidParameters;
            StorageFile storage = null;
            if (!TryGetFieldsToStorage(userId, field.SymbolWithNamSpace, out storage))
                return CoreResult.NotFound;
            var data = storage.GetData(item, field, context);
            if (data == null)
            {
                return CoreResult.NoItemFound;
            }
            return data ;
        }


        /// <summary>
        /// Returns a string: a CoreResult name for bad input or an unknown field, otherwise
        /// whatever the storage's update returns.
        /// </summary>
        public string UpdateData(string userId, Item item, Field field, Context context, string value)
        {
            if (item == null || field == null)
                return CoreResult.InvalidParameters.ToString();
            StorageFile storage = null;
            if (!TryGetFieldsToStorage(userId, field.SymbolWithNamSpace, out storage))
                return CoreResult.NotFound.ToString();
            return storage.UpdatetData(item, field, context,value);
       }

        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public ChainNode GetUserChain(string userId)
        {
            return null;
        }

        public ChainNode GetDynamicChain(string userId)
        {
            return null;
        }

        public ItemInfoList GetAllItems(string userId)
        {
            return null;
        }

        /// <summary>
        /// Reacts only to the core-root notification and computes the new shared root the same way
        /// the constructor does. An unchanged root returns early, so a repeated notification does
        /// not run ReloadStorage, which rebuilds every map. An empty CoreRoot property is assigned
        /// as it is.
        /// </summary>
        public void OnNotification(string msg)
        {
            if (msg != CoreResult.coreRootDirNotify.ToString()) return;
            string coreRootDir = m_Core.GetCoreProperty("CoreRoot");
            if (!string.IsNullOrEmpty(coreRootDir))
            {
                coreRootDir = Path.GetFullPath(Path.Combine(coreRootDir, m_UserDataPath.RootFolder));
            }
            if (m_UserDataPath.RootSharedFolder == coreRootDir) return;
            m_UserDataPath.RootSharedFolder= coreRootDir;
            ReloadStorage();
        }

        /// <summary>
        /// Empties both maps, each under its own lock, then disposes the timer and sets it to null,
        /// so the null checks in ReloadStorage and CheckForUpdates skip it.
        /// </summary>
        public void Close()
        {
            lock (m_SessionStorages)
            {
                m_SessionStorages.Clear();
            }
            lock (m_SessionFields2Storage)
            {
                m_SessionFields2Storage.Clear();
            }
            if (m_CheckUpdTimer != null)
            {
                m_CheckUpdTimer.Stop();
                m_CheckUpdTimer.Dispose();
                m_CheckUpdTimer = null;
            }
        }
        /// <summary>
        /// A user whose field map already exists is skipped, so repeated logins do not load the
        /// files twice; software and version are not used.
        /// </summary>
        public void OnUserLogin(string user, string software, string version)
        {
            if (string.IsNullOrEmpty(user))
                return;
            //already loaded
            lock (m_SessionFields2Storage)
            {
                if (m_SessionFields2Storage.ContainsKey(user))
                    return;
            }
            LoadUserStorage(user);

        }

        /// <summary>
        /// Logoff needs only the user id; the token is not read.
        /// </summary>
        public void OnUserLogoff(string user, string token)
        {
            if (string.IsNullOrEmpty(user))
                return;
            DisconnectUser(user);
        }
        /// <summary>
        /// Only the categories xls and xml are recognised, and only in that exact case; null or any
        /// other value yields an empty array.
        /// </summary>
        public FieldInfo[] GetFieldsInfo(string userId, string category)
        {
            if (category == null) return new FieldInfo[0];
            UserFileType ftype;
            switch (category)
            {
                case "xls": ftype=UserFileType.XlsFile;break;
                case "xml":ftype=UserFileType.XmlFile; break;
                default :return new FieldInfo[0];
            }

            return GetFieldsInfo(userId, ftype).ToArray();
        }
        /// <summary>
        /// Builds a list for one file type. Storages without a namespace add their fields directly,
        /// while each non-empty namespace becomes one FieldChain whose Content holds the fields of
        /// all storages in that namespace. For example, two XML storages in namespace Sales with 2
        /// and 3 fields give one chain of 5. The whole walk runs under the storages lock.
        /// </summary>
        List<FieldInfo> GetFieldsInfo(string userId, UserFileType ftype)
        {
            lock (m_SessionStorages)
            {
                List<FieldInfo> list=new List<FieldInfo>();
                Dictionary<string, StorageFile> userStorage;
                if (!m_SessionStorages.TryGetValue(userId, out userStorage))
                {
                    return list;
                }
                var groups = from s in userStorage.Values
                             where s.UserFileType==ftype
                         group s by s.Info.NameSpace into g
                         select new { ns = g.Key,stroage =g };
               
                foreach (var grp in groups)
                {
                    if (string.IsNullOrEmpty(grp.ns))
                    {
                        foreach (var stg in grp.stroage)
                        {
                            list.AddRange(stg.Fields.Values.ToArray());
                        }
                        continue;
                    }
                    string ns=grp.ns;
                    FieldChain chain = new FieldChain(grp.ns, ns, "Storage");
                    foreach (var stg in grp.stroage)
                    {
                        // The first storage sets Content; each later one is concatenated onto a
                        // new array.
                        if (chain.Content == null)
                        {
                            chain.Content = stg.Fields.Values.ToArray();
                        }
                        else
                        {
                            chain.Content = chain.Content.Concat(stg.Fields.Values).ToArray();
                        }
                    }
                    list.Add(chain);
                }

                return list;
            }
        }
        /// <summary>
        /// Produces the editing XML for a storage. For CreateUserStorage, the maps are read only to
        /// number a default symbol, and one default field is supplied. For other actions, the
        /// storage is found through the field map, so fullSymbol names a field, not the storage.
        /// Errors come back as an Error element instead of an exception.
        /// </summary>
        public XElement GetUserMetadata(string userId,string fullSymbol, UserActionType actionType)
        {
            try
            {
                UserFileInfo info;
                List<FieldInfo> fields;
                if (actionType == UserActionType.CreateUserStorage)
                {
                    info = GetNewStorage(userId);
                    var uFieldInfo = GetNewField(userId, info);
                    fields = new List<FieldInfo>() { uFieldInfo};
                }
                else
                {
                    StorageFile storage;
                    if (!TryGetFieldsToStorage(userId, fullSymbol, out storage))
                        return new XElement("Error","unknown symbol " + fullSymbol);   
                    info = storage.Info;
                    fields = storage.Fields.Values.ToList();
                    //add an empty field in order to have a new row in subgrid                    
                    if (actionType == UserActionType.AddField)
                    {
                        UserFieldInfo likeField = null;
                        // The new field is patterned on the last field the dictionary enumerates,
                        // which GetNewField uses for XLS column placement; a field that is not a
                        // UserFieldInfo leaves likeField null.
                        if(fields.Count>0)likeField= fields[fields.Count - 1] as UserFieldInfo;
                        fields.Add(GetNewField(userId, info, likeField));
                    }
                }
                XmlDocument doc = new XmlDocument();
                if (!StorageMetadata.SaveMetadataToXml(doc, info, fields, true))
                    return new XElement("Error", "failed to save " + fullSymbol); ;
                XmlElement root = doc.DocumentElement;
                // Adds the storage's IsLocal flag as a root attribute next to the saved metadata.
                root.SetAttribute("IsLocal", info.IsLocal.ToString());
                return XElement.Parse(root.OuterXml);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, string.Format("Failed to get storage metadata"));
                return new XElement("Error", "failed to get storage metadata: " + ex.Message); ;
            }
        }

        /// <summary>
        /// Applies an edit and returns null on success or an error text, mostly starting with
        /// !error!. Removal actions may pass a bare field symbol. Everything else, including
        /// removals that contain XML, is parsed as storage metadata and ends in AddNewFields, which
        /// replaces the storage's fields with those in the XML.
        /// </summary>
        public string SetUserMetadata(string userId, UserActionType action, string metadata)
        {
            try
            {
                lock (m_SessionFields2Storage)
                {
                    switch (action)
                    {
                        case UserActionType.RemoveField:
                        case UserActionType.RemoveStorage:
                            // Text with no '<' on its first line is taken as a field symbol rather
                            // than XML, because '.' in the pattern does not match a line break.
                            if (!Regex.IsMatch(metadata, @"^.*<"))
                            {
                                string fSymbol = metadata;
                                if (!TryGetFieldsToStorage(userId, fSymbol, out var stg))
                                    return "!error!Cannot remove field!no such field symbol " + fSymbol;
                                // For a named user, a field whose definition file is not inside
                                // that user's folder, such as one under the shared folder, cannot
                                // be removed. An empty user id skips this check.
                                if (!string.IsNullOrEmpty(userId) && !stg.Info.FileName.ToLower().Contains(m_UserDataPath.GetUserIdFullRootPath(userId).ToLower()))
                                    return "!error!sys! unable to delete system (non user) field: " + fSymbol;
                                // RemoveStorage is called with deleteFile true, so the definition
                                // file is deleted too.
                                if (action == UserActionType.RemoveStorage)
                                    return RemoveStorage(userId, stg, true);
                                return RemoveField(userId, stg, fSymbol);
                            }
                            break;
                    }
                }               

                // The user folder is created first, because new and moved storages are saved under
                // it.
                if (!string.IsNullOrEmpty(userId))
                    AceFile.Instance.CreateUserFolder(userId, m_UserDataPath.RootFolder);
                List<FieldInfo> newFields = null;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(metadata);
                XmlElement root = doc.DocumentElement;
                var info = StorageMetadata.LoadInfoFromXml(root);
                StorageFile exitsStorage = null;
                string err;       
                string error;
                if (action == UserActionType.CreateUserStorage)
                {
                    // The duplicate check uses the metadata's FullSymbol, the key storages are
                    // stored under, although the message shows only Symbol.
                    lock (m_SessionStorages)
                    {
                        Dictionary<string, StorageFile> userStorage;
                        if (m_SessionStorages.TryGetValue(userId, out userStorage))
                        {
                            if (userStorage.ContainsKey(info.FullSymbol))
                                return "!error!Cannot create storage!storage-symbol already exist " + info.Symbol;
                        }
                    }
                    // FillFileInfo assigns the file name and namespace; CreateNewStorage then
                    // refuses if that file already exists.
                    err = FillFileInfo(userId, info);
                    if (err != null) return err;
                    exitsStorage = CreateNewStorage(info, out error);
                    if (exitsStorage == null)
                    {
                        return error;
                    }
                }
                else
                {
                    lock (m_SessionStorages)
                    {
                        Dictionary<string, StorageFile> userStorage;
                        if (!m_SessionStorages.TryGetValue(userId, out userStorage)
                            || !userStorage.TryGetValue(info.FullSymbol, out exitsStorage))
                        {
                            return "!error!Cannot update storage!storage-symbol not found " + info.Symbol;
                        }
                    }
                    // A local storage whose file lies outside this user's folder is detached from
                    // the user's maps without deleting its file. It is then recreated from the new
                    // metadata in the user's folder.
                    if (!string.IsNullOrEmpty(userId) && exitsStorage.Info.IsLocal
                        && !exitsStorage.Info.FileName.ToLower().Contains(m_UserDataPath.GetUserIdFullRootPath(userId).ToLower()))
                    {
                        //move the storage to the user local area
                        RemoveStorage(userId, exitsStorage,false);
                        err = FillFileInfo(userId, info);
                        if (err != null) return err;
                        exitsStorage = CreateNewStorage(info, out error);
                        if (exitsStorage == null)
                        {
                            return error;
                        }
                    }
                    else
                    {
                        UserFileInfo metaData = exitsStorage.Info;
                        //update file name on save-as
                        if (action == UserActionType.SaveAs)
                        {
                            // Save-as keeps the storage's definition file. Only a changed data
                            // file name is checked, to confirm it lies in the user's area, and it
                            // is stored with the root paths removed.
                            info.FileName = metaData.FileName;
                            if(!string.IsNullOrEmpty(info.DataFileName) && 
                                !info.DataFileName.Equals(metaData.DataFileName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                 err = m_UserDataPath.CheckIsUserPath(userId, info.DataFileName.ToLower());
                                if (err != null)
                                    return err;
                                info.DataFileName = m_UserDataPath.RemoveRootPaths(userId, info.DataFileName);
                            }
                        }
                    }
                }
                // The first child of the metadata root carries the field definitions.
                var xlselement = root.FirstChild as XmlElement;
                // AddFields receives false as its newStorage flag only when the storage is an
                // XmlStorage and the action is AddField, SaveAs or SaveStorage; every other
                // combination passes true.
                bool mergeWarning = exitsStorage as XmlStorage != null 
                    && (action == UserActionType.AddField || action == UserActionType.SaveAs
                     || action == UserActionType.SaveStorage) ;
                newFields=StorageMetadata.LoadFieldsFromXml(info, xlselement);
                return AddNewFields(userId, exitsStorage, newFields, !mergeWarning);
            }
            catch(Exception ex)
            {
                string er="!error!Failed to get storage metadata";
                Logger.WriteException(ex, er);
                return er + "\r\n" + ex.Message;
            }
        }

        /// <summary>
        /// Loads every storage-extension file and every .lnk shortcut under the folder and its
        /// subfolders for the given user, and returns how many paths were tried, failed loads
        /// included.
        /// </summary>
        private int LoadStorageFiles(string userId, string fullPath)
        {
            string ext = @"*" + m_UserDataPath.FileExtension;
            var  files = Directory.GetFiles(fullPath, ext, SearchOption.AllDirectories);
            var lnks = Directory.GetFiles(fullPath, "*.lnk", SearchOption.AllDirectories);
            List <string > list=new List<string>();
            if (files != null)
            {
                list = new List<string>(files);
            }
            if (lnks != null) list.AddRange(lnks);
            files = list.ToArray();
            if (files == null || files.Length == 0)
                return 0;
            foreach (string ln in files)
            {
                LoadStorage(userId, ln);                
            }
            return files.Length;
        }
        /// <summary>
        /// Matches a full file name, ignoring case, against the storages held under the empty user
        /// id; returns null when that key is absent or nothing matches.
        /// </summary>
        StorageFile GetDefaultSessionStorage(string file)
        {
            lock (m_SessionStorages)
            {
                // The entry keyed by the empty user id is created by the startup load; while that
                // load added no storage (a shared file made since), the file is read for the user.
                Dictionary<string, StorageFile> defSessionStorages;
                if (!m_SessionStorages.TryGetValue("", out defSessionStorages))
                    return null;
                foreach (var storage in defSessionStorages.Values)
                {
                    if (string.Compare(file, storage.Info.FileName, true) == 0)
                        return storage;
                }
                return null;
            }
        }
        /// <summary>
        /// Registers one storage file for a user. A shortcut is resolved through the Windows Script
        /// Host and its target is loaded by a recursive call, so a chain of shortcuts is followed.
        /// For a named user, a file outside that user's folder reuses the startup instance when one
        /// exists, so users share one StorageFile object. Failures are logged and shown in a popup
        /// rather than thrown.
        /// </summary>
        public void LoadStorage(string userId, string file)
        {
            StorageFile storage = null;
            try
            {
                if(Regex.IsMatch(file, @"\.lnk$", RegexOptions.IgnoreCase))
                {
                    Logger.WriteInfo("reading shortcut storage file {0}", file);
                    WshShellClass wshShell = new WshShellClass();
                    IWshShortcut link = (IWshShortcut)wshShell.CreateShortcut(file);
                    file = link.TargetPath;

                    Logger.WriteInfo("shortcut storage file points to {0}", file);
                    LoadStorage(userId, file);
                    return;
                }
                //load the file defenition only once for all users but the data for each user separately
                bool isLocal = IsLocal(file)!=0;
                string relFolder=m_UserDataPath.GetSubFulder(userId, file);
                if (!string.IsNullOrEmpty(userId) && !file.ToLower().Contains(m_UserDataPath.GetUserIdFullRootPath(userId).ToLower()))
                {
                    storage = GetDefaultSessionStorage(file);
                }
                if(storage==null)
                    storage = LoadFromFile(file, relFolder, isLocal);
                // The fields are checked for clashes against the user's already registered
                // storages before anything is registered; a clash aborts only this file.
                var vret=ValidateFields(userId, storage.Fields.Values.ToList(), storage.Info.FileName, out var err);
                if (!vret)
                {
                    throw new AceException("Failed to validate fields for storage file {0}: error= {1}", file, err);
                }
                //grid the per user storage and add the fields to the session-fields
                lock (m_SessionFields2Storage)
                {
                    Dictionary<string, StorageFile> userStorage;
                    if (!m_SessionFields2Storage.TryGetValue(userId, out userStorage))
                    {
                        userStorage = new Dictionary<string, StorageFile>();
                        m_SessionFields2Storage[userId] = userStorage;
                    }
                    foreach (FieldInfo fi in storage.Fields.Values)
                    {
                        if (userStorage.ContainsKey(fi.SymbolWithNamSpace))
                        {
                            AceLogger.WriteError("Storage ERROR!! field {0} duplicated in file {1}. ({2}-{3} fields)", 
                                fi.SymbolWithNamSpace, file, storage.Fields.Count, userStorage.Count);
                        }
                        userStorage.Add(fi.SymbolWithNamSpace, storage);
                    }
                }
                //keep files so I can delete fields from files
                lock (m_SessionStorages)
                {
                    Dictionary<string, StorageFile> userStorage;
                    if (!m_SessionStorages.TryGetValue(userId, out userStorage))
                    {
                        userStorage = new Dictionary<string, StorageFile>();
                        m_SessionStorages[userId] = userStorage;
                    }
                    // Storages are keyed by FullSymbol, so two files with the same full symbol
                    // cannot both load for one user; the second one throws and is reported by the
                    // catch below.
                    if (userStorage.ContainsKey(storage.Info.FullSymbol))
                    {
                        throw new AceException("A storage with the symbol already exists." + storage.Info.FullSymbol);
                    }
                 }
                   
                if (storage.Fields == null)
                {
                    throw new AceException("Bad storage file -no fields " + file);
                }
                // AddStorage loads the data, stores the storage under its FullSymbol, maps the
                // fields to it again and clears the core cache.
                AddStorage(userId, storage);

                Logger.WriteInfo("Load storage {0} ,contains {1} fields. Write permission: {2}", file, storage.Fields.Count, storage.Info.IsEditable);

            }
            catch (Exception exc)
            {
                // The symbol is empty when the load failed before a StorageFile existed.
                string symbol = storage == null ? "" : storage.Info.FullSymbol;
                AceLogger.WriteException(exc, string.Format("Failed to load  Storage. file [{0}]. symbol [{1}].", file, symbol));
                AceLogger.PopUpMessage(TraceEventType.Error, "מנהל איחסון", "טעינת האיחסון נכשלה ",
                    string.Format("{0}\n{1}",file, exc.Message));
            }
        } 
        /// <summary>
        /// Reads the metadata and field list, picks XlsStorage or XmlStorage by type and keys the
        /// fields by bare Symbol; two fields with the same Symbol make ToDictionary throw. Returns
        /// null when the metadata loader gives null for either part.
        /// </summary>
        private StorageFile LoadFromFile(string fileName,string relFolder, bool isLocal)
        {
            List<FieldInfo> fieldsInfoList;
            var metaData = StorageMetadata.LoadFromFile(fileName, relFolder, isLocal, out fieldsInfoList);
            if (metaData == null || fieldsInfoList==null) return null;
            StorageFile storage = null;
            switch (metaData.UserFileType)
            {
                case UserFileType.XlsFile:
                    storage = new XlsStorage(metaData);
                    break;
                case UserFileType.XmlFile:
                    storage = new XmlStorage(metaData);
                    break;
                default:
                    throw new AceException("Bad storage type " + metaData.UserFileType);
            }

            storage.Fields = fieldsInfoList.ToDictionary(x => x.Symbol, x => x);
            return storage;
        }         
        /// <summary>
        /// Completes the metadata of a new or moved storage and returns null or an error text. With
        /// no file name, the path is built from the target folder, a namespace subfolder unless the
        /// namespace is a user namespace, and the symbol plus extension. For example, a shared
        /// Storage2 in namespace Sales gets the shared root, then Sales, then Storage2 with the
        /// extension. The namespace is then rewritten from the file's subfolder unless it is a user
        /// namespace.
        /// </summary>
        private string FillFileInfo(string userId, UserFileInfo info)
        {
            string folderName = GetStorageFolder(userId, info.IsLocal);
            string err = null;
            string subfolder = folderName;
            //new Name for storage file
            if (!Field.IsValidNamspace(info.NameSpace))
            {
                return "Field: Invalid namespace name";
            }
            if (string.IsNullOrEmpty(info.FileName))
            {
                if (!string.IsNullOrEmpty(info.NameSpace) && !info.IsUserNS)
                {
                    subfolder = Path.Combine(subfolder, info.NameSpace);
                }
                info.FileName = Path.Combine(subfolder, info.Symbol + m_UserDataPath.FileExtension); ;
            }
            err = m_UserDataPath.ValidateFilePath(userId, info.FileName);
            if(err!=null)
                return err;
            if (string.IsNullOrEmpty(info.NameSpace) || !info.IsUserNS)
            {
                info.NameSpace = m_UserDataPath.GetSubFulder(userId, info.FileName);
            }
            // The resulting namespace may not contain spaces, dots, slashes, backslashes, commas,
            // colons or Hebrew letters.
            if (!string.IsNullOrEmpty(info.NameSpace) && (new Regex(@"[ ./\\,:א-ת]").Match(info.NameSpace).Success))
            {
                return "!error!שם קבוצה לא תקין ";
            }
            return null;
        }
        /// <summary>
        /// Scans the user's storage symbols for the Storage prefix followed by digits and takes one
        /// past the highest; for example, Storage1 and Storage4 give Storage5. No match, or a user
        /// who is not loaded, gives Storage1. The returned info is for an XML storage type.
        /// </summary>
        UserFileInfo GetNewStorage(string userId)
        {
            int index = 1;
            lock (m_SessionStorages)
            {
                Dictionary<string, StorageFile> userStorage;
                if (m_SessionStorages.TryGetValue(userId, out userStorage))
                {
                    foreach (var storage in userStorage.Values)
                    {
                        if (TryGetIndex(storage.Info.Symbol, DefaultSymbolPrefix, out var symIndex))
                        {
                            if (index <= symIndex)
                                index = symIndex + 1;
                        }
                    }
                }
            }
            string defSymbol = string.Format("{0}{1}", DefaultSymbolPrefix, index);
            return new UserFileInfo(defSymbol,null,false,null,true,false,UserFileType.XmlFile,null,null);
        }
        /// <summary>
        /// Numbers the new field the same way, but across every field of every storage the user
        /// has; for example, Editable2 and Editable7 give Editable8, with the caption prefix
        /// followed by 8. XML fields are read-only and carry no cell reference, while XLS fields
        /// are writable and get a column reference.
        /// </summary>
        UserFieldInfo GetNewField(string userId, UserFileInfo si, UserFieldInfo likeField=null)
        {
            int index = 1;
            lock (m_SessionStorages)
            {
                Dictionary<string, StorageFile> userStorage;
                if (m_SessionStorages.TryGetValue(userId, out userStorage))
                {
                    foreach (var storage in userStorage.Values)
                    {
                        foreach (var uinfo in storage.Fields.Values)
                        {
                            if(TryGetIndex(uinfo.Symbol, DefaultFieldSymbolPrefix, out var symIndex))
                            {
                                if (index <= symIndex)
                                    index = symIndex + 1;
                            }
                        }
                    }
                }
            }
            string defSymbol = string.Format("{0}{1}", DefaultFieldSymbolPrefix, index);
            string defCaption = string.Format("{0} {1}", DefaultFieldCaptionPrefix, index);
            bool isReadOnly = true;
            XlsFieldReference fRef = null;
            if(si.UserFileType==UserFileType.XlsFile)
            {
                isReadOnly = false;
                if(likeField!=null && likeField.Reference!=null)
                {
                    // Placement follows likeField: the same key reference and the next column
                    // letter, so C becomes D. Z and multi-letter columns are kept unchanged.
                    var colRef = likeField.Reference.FieldColumn.ToUpper();
                    if(Regex.IsMatch(colRef, "^[A-Y]$"))
                        colRef = $"{(char)(colRef[0] + 1)}";
                    XlsFieldReference.TryParse(likeField.Reference.KeyRef.ToString(), colRef, out fRef);
                }
                // Without a usable likeField, or when TryParse yields nothing, the default
                // reference for this index and the account flag is used.
                if(fRef==null)
                    fRef = XlsFieldReference.GetDefault(index, si.IsAccount);
            }
            UserFieldInfo info = new UserFieldInfo(defSymbol, si.NameSpace, defCaption, defCaption, GetName(), 
                isReadOnly, "99.99", fRef);
            return info;
        }
        /// <summary>
        /// Replaces a storage's field set. The old fields are cleared first, so validation cannot
        /// clash with the storage's own previous definitions. The new fields are then validated
        /// against the user's other storages and added, and the storage is re-registered through
        /// HandleStorageChanged. Returns null on success.
        /// </summary>
        string AddNewFields(string userId, StorageFile storage, List<FieldInfo> newFields, bool newStorage=true)
        {
            lock(storage.m_SynchObj)
            {
                if(storage.Fields!=null)
                {
                    storage.Fields.Clear();
                }
            }
            if(!ValidateFields(userId, newFields, storage.Info.FileName, out var err))
                return err;
            if (!storage.AddFields(newFields, newStorage))
            {
                return "!error!Cannot add fields";
            }

            HandleStorageChanged(userId, storage);
            return null;
        }
        /// <summary>
        /// Each field is checked twice: against every later field in the list, then against every
        /// field of the user's registered storages. A clash with a field from the same file,
        /// compared ignoring case, is allowed, so re-saving a file does not conflict with itself.
        /// When either file name is empty the clash counts. The first clash sets error and stops.
        /// </summary>
        bool ValidateFields(string userId, List<FieldInfo> fields, string file, out string error)
        {
            error = null;
            for (int i = 0; i < fields.Count; i++)
            {
                var newField = fields[i];
                for (int j = i + 1; j < fields.Count; j++)
                {
                    var otherField = fields[j];
                    if (newField.Conflicts(otherField))
                    {
                        error = "שדה אחר בקובץ כבר משתמש בסימבול או כותרת";
                        return false;
                    }
                }
                //check for conflicts with other symbols
                List<StorageFile> storages = new List<StorageFile>();
                lock (m_SessionStorages)
                {
                    Dictionary<string, StorageFile> userStorage;
                    if (m_SessionStorages.TryGetValue(userId, out userStorage))
                    {
                        storages = userStorage.Values.ToList();
                    }
                }
                foreach (var storage in storages)
                {
                    string associatedFile = storage.Info.FileName;
                    lock (storage.m_SynchObj)
                    {
                        foreach (var field in storage.Fields.Values)
                        {
                            if (newField.Conflicts(field))
                            {
                                if (string.IsNullOrEmpty(associatedFile) || string.IsNullOrEmpty(file) ||
                                   string.Compare(associatedFile, file, true) != 0)
                                {

                                    error = "שם מקוצר,סימבול או כותרת זהה לאיחסון\r\n";
                                    error += $"{storage.Info.FileName}-{field.Symbol}";
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Builds an in-memory XmlStorage or XlsStorage for metadata whose file does not exist yet.
        /// An existing file, or an unknown type raised as ArgumentException and caught, gives null
        /// and an error text.
        /// </summary>
        StorageFile CreateNewStorage(UserFileInfo info, out string error)
        {
            try
            {
                if (AceFile.Instance.FileExists(null, info.FileName))
                {
                    error= string.Format("!error!An invalid storage with same file name '{0}' already exists.", info.FileName);
                    return null;
                }
                error = null;
                StorageFile storage;
                if (info.UserFileType == UserFileType.XmlFile)
                {
                    storage = new XmlStorage(info);
                }
                else if (info.UserFileType == UserFileType.XlsFile)
                {
                    storage = new XlsStorage(info);
                }
                else
                {
                   throw new ArgumentException();
                }
                return storage;
            }
            catch (Exception ex)
            {
                error = string.Format("!error!Failed to create Storage '{0}': {1}", info.Symbol, ex.Message);
                AceLogger.WriteException(ex, error);
                return null;
            }
        }
        /// <summary>
        /// Parses the full symbol to get both the bare Symbol the storage keys by and the
        /// namespaced key the user map uses. After removal, HandleStorageChanged deletes the
        /// definition file if this was the storage's last field and otherwise re-registers the
        /// storage.
        /// </summary>
        string RemoveField(string userId, StorageFile storage, string fldFullSymbol)
        {
            var fld = new Field(fldFullSymbol);
            if (!storage.RemoveField(fld.Symbol))
                return $"לא ניתן למחוק' שדה '{fldFullSymbol}' ";
            lock (m_SessionFields2Storage)
            {
                Dictionary<string, StorageFile> userStorage;
                if (m_SessionFields2Storage.TryGetValue(userId, out userStorage))
                {
                    if (userStorage.ContainsKey(fld.SymbolWithNamSpace))
                        userStorage.Remove(fld.SymbolWithNamSpace);
                }
            }
            HandleStorageChanged(userId, storage);
            return null;
        }
        /// <summary>
        /// Detaches a storage from the user's maps, removing each of its fields' namespaced keys,
        /// and can also delete the definition file; returns null or the delete error. With
        /// deleteFile false the file stays on disk, as when SetUserMetadata moves a storage.
        /// </summary>
        string RemoveStorage(string userId, StorageFile storage, bool deleteFile)
        {
            lock (m_SessionStorages)
            {
                Dictionary<string, StorageFile> userStorage;
                if (m_SessionStorages.TryGetValue(userId, out userStorage))
                {
                    userStorage.Remove(storage.Info.FullSymbol);
                }
            }
            lock (m_SessionFields2Storage)
            {
                Dictionary<string, StorageFile> userStorage;
                if (m_SessionFields2Storage.TryGetValue(userId, out userStorage))
                {
                    foreach (var field in storage.Fields.Values)
                    {
                        if (userStorage.ContainsKey(field.SymbolWithNamSpace))
                            userStorage.Remove(field.SymbolWithNamSpace);
                    }
                }
            }
            if (deleteFile)
            {
                try
                {
                    File.Delete(storage.Info.FileName);
                }
                catch (Exception exc)
                {
                    string errmsg = $"Failed to delete storage definition file '{storage.Info.FileName}'.";
                    Lanralin.AceLogger.WriteException(exc, errmsg);
                    return errmsg;
                }
            }
            return null;

        }
        /// <summary>
        /// Always removes the storage first, then adds it back only if it still has fields, which
        /// reloads its data and rebuilds its field keys. A storage whose last field was removed is
        /// therefore dropped and its file deleted. The timer is started after a re-add.
        /// </summary>
        void HandleStorageChanged(string userId, StorageFile storage)
        {
            bool isEmpty = storage.Fields == null || storage.Fields.Count == 0;
            RemoveStorage(userId, storage, isEmpty);
            if (!isEmpty)
            {
                AddStorage(userId, storage);
                m_CheckUpdTimer.Start();
            }
        }
        /// <summary>
        /// Loads the storage's data, stores it under its FullSymbol, replacing any earlier entry,
        /// and maps every field's namespaced symbol to it before clearing the core cache. Fields
        /// are copied under the storage's lock so that lock is never held together with a map lock.
        /// </summary>
        private bool AddStorage(string userId, StorageFile storage)
        {
            storage.LoadData();
            if (storage == null)
                return false;

            lock (m_SessionStorages)
            {
                Dictionary<string, StorageFile> userStorage;
                if (!m_SessionStorages.TryGetValue(userId, out userStorage))
                {
                    userStorage = new Dictionary<string, StorageFile>();
                    m_SessionStorages[userId] = userStorage;
                }
                userStorage[storage.Info.FullSymbol] = storage;
            }
            List<FieldInfo> list = null;
            lock (storage.m_SynchObj)
            {
                list = storage.Fields.Values.ToList();
            }
            lock (m_SessionFields2Storage)
            {
                Dictionary<string, StorageFile> userStorage;
                if (!m_SessionFields2Storage.TryGetValue(userId, out userStorage))
                {
                    userStorage = new Dictionary<string, StorageFile>();
                    m_SessionFields2Storage.Add(userId, userStorage);
                }
                foreach (var info in list)
                {
                    userStorage[info.SymbolWithNamSpace] = storage;
                }
            }
            m_Core.ClearProvidersCache();
            return true;
        }
        /// <summary>
        /// Ignores case. The prefix must be followed by digits at the end of the symbol but may be
        /// preceded by anything: with prefix Storage, both Storage12 and MyStorage12 give 12, while
        /// Storage12a gives false.
        /// </summary>
        bool TryGetIndex(string symbol,string symbolPrefix, out int index)
        {
            index = -1;
            var re = new Regex(symbolPrefix.ToLower() + @"([\d]+)$");
            var m = re.Match(symbol.ToLower());
            if (!m.Success)
            {
                return false;
            }
            index = int.Parse(m.Groups[1].Value);
            return true;
        }
        /// <summary>
        /// Returns 1 for files under the system or user root, tested by substring and checked
        /// first; 0 for files under the shared root, tested as a prefix; and -1 otherwise or when
        /// no shared root is set.
        /// </summary>
        private int IsLocal(string fileName)
        {
            string folder = Path.GetDirectoryName(fileName).ToLower();
            if (folder.Contains(m_UserDataPath.SysRootPath.ToLower()) || folder.Contains(m_UserDataPath.UserRootPath.ToLower()))
                return 1;
            if (m_UserDataPath.RootSharedFolder == null) return -1;
            return folder.StartsWith(m_UserDataPath.RootSharedFolder, StringComparison.OrdinalIgnoreCase) ? 0 : -1;
        }
        /// <summary>
        /// Local storages go to the user's root. A missing shared root is created only when its
        /// path contains the core root and the core root exists; otherwise an exception names the
        /// folder. An IO failure while creating it is logged and returns null.
        /// </summary>
        private string GetStorageFolder(string userId, bool isLocalStorage)
        {
            if (isLocalStorage)
            {
                return m_UserDataPath.GetUserIdFullRootPath(userId);
            }

            string folder = m_UserDataPath.RootSharedFolder;
            if (string.IsNullOrEmpty(folder))
                throw new AceException("Missing shared folder name!");
            if (!Directory.Exists(folder))
            {
                string coreroot= m_Core.GetCoreProperty("CoreRoot");
                if (!folder.Contains(coreroot) || !Directory.Exists(coreroot))
                    throw new AceException("The folder '{0}' defined as the shared storages folder doesn't exist.", folder);
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (System.IO.IOException exc)
                {
                    AceLogger.WriteException(exc, "Cannot create "+folder);
                    return null;
                }
            }
            return folder;
        }

        /// <summary>
        /// Snapshots all storages of all users under the map lock, then, with the timer stopped,
        /// refreshes each one whose data file was written after its LastRead. Local XML storages,
        /// and storages without an existing data file, are skipped. A storage shared between users
        /// appears once per user in the snapshot. A failed refresh is logged and does not stop the
        /// others.
        /// </summary>
        private void CheckForUpdates(Object sender, System.Timers.ElapsedEventArgs e)
        {
            List<StorageFile> storages = new List<StorageFile>();

            lock (m_SessionStorages)
            {
                foreach (var userStorage in m_SessionStorages.Values)
                {
                    if (userStorage.Count == 0) continue;
                    StorageFile[] stoArr = new StorageFile[userStorage.Count];
                    userStorage.Values.CopyTo(stoArr, 0);
                    storages.AddRange(stoArr);
                }
            }
            // Stopping the timer here keeps a slow scan from overlapping the next Elapsed event;
            // the restart at the end is skipped when Close has set the timer to null.
            m_CheckUpdTimer.Stop();

            foreach (var storage in storages)
            {
                if (storage.Info.UserFileType == UserFileType.XmlFile && storage.Info.IsLocal)
                    continue;
                string datafile=storage.GetDataFileName();
                //Usually, datafile is null unless it is explicitly set from the storage metadata
                if (string.IsNullOrEmpty(datafile)) continue;
                if (!File.Exists(datafile)) continue;
                try
                {
                    DateTime modTime = File.GetLastWriteTime(datafile);
                    if (modTime > storage.LastRead)
                    {
                        storage.Refresh();
                    }
                }
                catch (Exception exc)
                {
                    AceLogger.WriteException(exc,string.Format("Failed to reload storage data file '{0}'.",storage.Info.FileName));
                }
            }
            if (m_CheckUpdTimer != null) m_CheckUpdTimer.Start();
        }
    }
}
