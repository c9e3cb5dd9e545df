/*
 * Serves user-defined fields from spreadsheet workbooks that are loaded per user and kept in a
 * dictionary keyed by user id, which is guarded by locking the dictionary itself. Requests go
 * through GetBooks, which loads a user's files on first use. FindBook then picks the workbook that
 * defines the field, and that workbook calculates the value. Logoff, reload and cache clearing
 * take lists out of the dictionary under the lock. They dispose the removed workbooks outside the
 * lock, taking each off the calc queue first. Initialize must run before the other calls so that
 * the core server and UDFCalcManager are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Lanralin.Core.SpreadSheet
{
    /// <summary>
    /// The provider of user-defined fields: the UDFWorkbook files (*.ace) of each user's
    /// "userformula" folder (with the shared and built-in ones AceFile adds). A user's workbooks
    /// are loaded at login when caching on login, else at the user's first request; a field is
    /// found by its symbol and namespace (symbol@namespace).
    /// </summary>
    public class UDFProvider : ILanralinDataProvider, ILanralinUserDataProvider
    {
        public const string FolderName = "userformula";

        private ICoreServer m_Core;
        private bool m_UseCacheOnLogin;
        private bool m_Debug;
        /// <summary>
        /// Gives the root folder, the file extension used to find workbooks and the per-user paths.
        /// </summary>
        private UserDataPath m_UserDataPath = new UserDataPath(FolderName);
        /// <summary>
        /// Maps each user id to its loaded workbooks. A stored list is replaced as a whole, never
        /// changed in place, because callers enumerate it outside the lock.
        /// </summary>
        private Dictionary<string, List<UDFWorkbook>> m_UserBooks = new Dictionary<string, List<UDFWorkbook>>();

        public UDFProvider(bool useCacheOnLogin, bool debug)
        {
            m_UseCacheOnLogin = useCacheOnLogin;
            m_Debug = debug;
        }

        public string RootUDFPath
        {
            get { return m_UserDataPath.UserRootPath; }
        }

        public string GetUserRootFolder(string userId)
        {
            return UserDataPath.GetUserRootFolder(userId, m_UserDataPath.RootFolder);
        }

        public string GetUserFullRootUDFPath(string userId)
        {
            return m_UserDataPath.GetUserIdFullRootPath(userId);
        }

        public string GetName()
        {
            return "udf";
        }

        public bool Initialize(ICoreServer server)
        {
            m_Core = server;
            UDFCalcManager.Init(this);
            if (m_Debug)
                UDFCalcManager.SetDebugMode(true);
            // The root folder is created only when AceFile has a user application data path and
            // the folder is missing.
            if (!string.IsNullOrEmpty(AceFile.Instance.UserAppData) && !Directory.Exists(m_UserDataPath.UserRootPath))
                Directory.CreateDirectory(m_UserDataPath.UserRootPath);
            return true;
        }

        public bool SupportParmLess { get { return false; } }

        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            return null;
        }

        public string GetAttribute()
        {
            return null;
        }

        public void OnNotification(string msg)
        {
        }

        public void OnUserLogin(string user, string software, string version)
        {
            // Preloads the workbooks so that the user's first request does not pay for loading the
            // files.
            if (m_UseCacheOnLogin && !string.IsNullOrEmpty(user))
                GetBooks(user);
        }

        public void OnUserLogoff(string user, string token)
        {
            List<UDFWorkbook> books;
            lock (m_UserBooks)
            {
                // A user with nothing loaded has nothing to drop.
                if (string.IsNullOrEmpty(user) || !m_UserBooks.TryGetValue(user, out books))
                    return;
                m_UserBooks.Remove(user);
            }
            // Disposing happens outside the lock so that other users' requests are not held up by
            // it.
            Drop(books);
        }

        public object GetData(string userId, Item item, Field field, Context context = null)
        {
            if (item == null || field == null)
                return CoreResult.InvalidParameters;
            // Only the field's symbol and namespace choose the workbook; the item is passed on to
            // the workbook's calculation.
            UDFWorkbook book = FindBook(userId, field);
            if (book == null)
                return CoreResult.NotFound;
            // A context passed in overrides the one carried by the field.
            return book.GetData(context ?? field.Context, item, field);
        }

        public object GetFieldInfo(string userId, Field field)
        {
            UDFWorkbook book = field == null ? null : FindBook(userId, field);
            if (book == null)
                return CoreResult.NotFound;
            // The indexer cannot miss here, because FindBook only returns a workbook whose
            // FieldsBySymbol holds this symbol.
            return book.FieldsGroup.FieldsBySymbol[field.Symbol];
        }

        public FieldInfoList GetAllFields(string userId)
        {
            var list = new FieldInfoList();
            // A null user gets an empty list and loads nothing.
            if (userId != null)
            {
                // Fields are listed from FieldsByCell, leaving out those the group marks to
                // ignore.
                foreach (UDFWorkbook book in GetBooks(userId))
                    list.AddRange(book.FieldsGroup.FieldsByCell.Values.Where(f => !book.FieldsGroup.IgnoreFieldInfo(f.Symbol)));
            }
            return list;
        }

        public FieldInfo[] GetFieldsInfo(string userId, string category)
        {
            // The category is not used; every field of the user's workbooks is returned.
            return GetAllFields(userId).ToArray();
        }

        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public ItemInfoList GetAllItems(string userId)
        {
            return null;
        }

        public ChainNode GetUserChain(string userid)
        {
            return null;
        }

        public ChainNode GetDynamicChain(string userid)
        {
            return null;
        }

        /// <summary>
        /// The workbooks are the user's files; there is no metadata to give or set.
        /// </summary>
        public XElement GetUserMetadata(string userId, string symbol, UserActionType actionType)
        {
            return null;
        }

        public string SetUserMetadata(string userId, UserActionType actionType, string metadata)
        {
            return "!error!user formulas have no metadata";
        }

        /// <summary>
        /// Loads the named file again for the user, or for every loaded user when userId is empty.
        /// </summary>
        public void ReloadWorkbook(string userId, string onlyName)
        {
            List<string> users;
            lock (m_UserBooks)
                users = m_UserBooks.Keys.Where(u => string.IsNullOrEmpty(userId) || u == userId).ToList();
            foreach (string user in users)
            {
                List<UDFWorkbook> books;
                lock (m_UserBooks)
                {
                    if (!m_UserBooks.TryGetValue(user, out books))
                        continue;
                    // Works on a copy, so a list that a request may be enumerating is never
                    // changed.
                    books = books.ToList();
                }
                // Workbooks are matched by file name only, ignoring case; for example, "Rates.ace"
                // matches a book loaded from ".../RATES.ACE".
                List<UDFWorkbook> old = books.Where(b => string.Equals(Path.GetFileName(b.LoadedFileName), onlyName, StringComparison.OrdinalIgnoreCase)).ToList();
                books.RemoveAll(old.Contains);
                // When the file is gone or defines no fields, the old workbook is still removed
                // and nothing takes its place.
                FileInfo file = UserFiles(user).FirstOrDefault(f => string.Equals(f.Name, onlyName, StringComparison.OrdinalIgnoreCase));
                UDFWorkbook book = file == null ? null : Open(user, file.FullName);
                if (book != null)
                    books.Add(book);
                lock (m_UserBooks)
                    m_UserBooks[user] = books;
                // The old workbooks are disposed only after the new list is stored, so a request
                // never picks up a disposed workbook from the dictionary.
                Drop(old);
            }
            if (m_Core != null)
                m_Core.ClearProvidersCache();
        }

        /// <summary>
        /// Drops every loaded workbook; they load again at the next request.
        /// </summary>
        public void ClearCache()
        {
            List<UDFWorkbook> all;
            lock (m_UserBooks)
            {
                all = m_UserBooks.Values.SelectMany(b => b).ToList();
                m_UserBooks.Clear();
            }
            Drop(all);
            // The calc queue is also emptied, besides each dropped workbook having been taken off
            // it.
            UDFCalcManager.ClearQueue();
        }

        /// <summary>
        /// Drops the calculated values; the workbooks stay.
        /// </summary>
        public void ClearResultsCache()
        {
            foreach (UDFWorkbook book in AllBooks())
            {
                book.ClearResults();
                book.FieldsGroup.ClearData();
            }
        }

        public string CachedMemoryString()
        {
            List<UDFWorkbook> books = AllBooks();
            // For example, two workbooks holding 5 and 7 kept results give "UDF: 2 workbooks, 12
            // results".
            return string.Format("UDF: {0} workbooks, {1} results", books.Count, books.Sum(b => b.ResultsCount));
        }

        public void Close()
        {
            ClearCache();
        }

        private List<UDFWorkbook> AllBooks()
        {
            lock (m_UserBooks)
                return m_UserBooks.Values.SelectMany(b => b).ToList();
        }

        private UDFWorkbook FindBook(string userId, Field field)
        {
            // A null user id is looked up under the empty key. The workbook's namespace is
            // lowercased, a null namespace on either side counts as empty, and the first matching
            // workbook wins.
            return GetBooks(userId ?? "").FirstOrDefault(b =>
                b.FieldsGroup.FieldsBySymbol.ContainsKey(field.Symbol)
                && (b.FieldsGroup.NameSpace ?? "").ToLower() == (field.NameSpace ?? ""));
        }

        /// <summary>
        /// The user's workbooks, loaded at the first call.
        /// </summary>
        private List<UDFWorkbook> GetBooks(string userId)
        {
            List<UDFWorkbook> books;
            lock (m_UserBooks)
            {
                // This fast path returns the stored list itself, not a copy.
                if (m_UserBooks.TryGetValue(userId, out books))
                    return books;
            }
            // Files are opened outside the lock because loading and the first calculation can be
            // slow.
            books = new List<UDFWorkbook>();
            foreach (FileInfo file in UserFiles(userId))
            {
                UDFWorkbook book = Open(userId, file.FullName);
                if (book != null)
                    books.Add(book);
            }
            lock (m_UserBooks)
            {
                List<UDFWorkbook> loaded;
                // Another thread may have stored this user's list while this one was loading. In
                // that case the thread's own books are disposed and the stored list is returned,
                // so each user keeps a single set.
                if (m_UserBooks.TryGetValue(userId, out loaded))
                {
                    Drop(books);
                    return loaded;
                }
                m_UserBooks[userId] = books;
            }
            return books;
        }

        private List<FileInfo> UserFiles(string userId)
        {
            // The file pattern is "*" followed by the folder's extension. A null from AceFile
            // becomes an empty list, so callers can always enumerate the result.
            return AceFile.Instance.GetUserFiles(userId, m_UserDataPath.RootFolder, "*" + m_UserDataPath.FileExtension) ?? new List<FileInfo>();
        }

        private UDFWorkbook Open(string userId, string fileName)
        {
            var book = new UDFWorkbook(m_Core, userId);
            // Open returns false both when the file does not load and when it defines no field;
            // the log message is the same for both cases.
            if (book.Open(fileName))
                return book;
            AceLogger.WriteError("UDF: {0} defines no fields", fileName);
            book.Dispose();
            return null;
        }

        private static void Drop(List<UDFWorkbook> books)
        {
            foreach (UDFWorkbook book in books)
            {
                // Taking the workbook off the queue before disposing it keeps UDFCalcManager from
                // calculating a disposed workbook.
                UDFCalcManager.RemoveFromQueue(book);
                book.Dispose();
            }
        }
    }
}
