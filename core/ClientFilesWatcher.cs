/*
 * Keeps an in-memory list of the files in a client download folder and reports it as XML. The
 * constructor takes the folder from a configured value and creates it if missing. Initialize
 * starts a FileSystemWatcher and takes the first listing. After that, every change, create, delete
 * or rename event replaces the whole list under a lock on this instance. GetStatus copies the list
 * under the same lock and then builds one File element per entry.
 */
using Solvelin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Lanralin.Core
{
    public class ClientFilesWatcher
    {
        /// <summary>
        /// Created once by InitWatcher; a non-null value makes later InitWatcher calls return
        /// early, so handlers are not attached twice.
        /// </summary>
        private FileSystemWatcher m_Watcher;
        public String ClientDown { set; get;}
        public String Pattern { set; get; }
        /// <summary>
        /// Replaced as a whole on each reload rather than modified in place, so a copy taken under
        /// the lock stays consistent.
        /// </summary>
        private List<FileInfo> m_FilesList = new List<FileInfo>();

        public ClientFilesWatcher()
        {
            ClientDown = Solvelin.Ace.Daily.SolvelinDaily.CoreClientDown;
            Pattern = "*.*";
            // Creating the folder here lets InitWatcher's existence check pass, so the watcher can
            // start.
            if (!Directory.Exists(ClientDown))
                Directory.CreateDirectory(ClientDown);
        }

        public void Initialize()
        {
            // The watcher starts before the first listing, so changes made while that listing runs
            // still raise a reload.
            InitWatcher();
            m_FilesList = AceUpdFilesCopier.GetFiles(ClientDown, Pattern);
        }

        private bool InitWatcher()
        {
            if (m_Watcher != null)
                return false;

            if (!Directory.Exists(ClientDown))
                return false;

            m_Watcher = new FileSystemWatcher();
            m_Watcher.Path = ClientDown;
            // Only name and size changes raise events, so a write that keeps the same size and
            // name does not refresh the list.
            m_Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size;
            m_Watcher.Changed += HandleWatchFolderChanged;
            m_Watcher.Created += HandleWatchFolderChanged;
            m_Watcher.Deleted += HandleWatchFolderChanged;
            m_Watcher.Renamed += m_Watcher_Renamed;
            m_Watcher.EnableRaisingEvents = true;
            return true;
        }

        private void m_Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            ReloadFiles();
        }

        private void HandleWatchFolderChanged(object sender, FileSystemEventArgs e)
        {
            ReloadFiles();
        }

        private void ReloadFiles()
        {
            lock (this)
            {
                // Any single event rebuilds the full listing, whichever file changed.
                m_FilesList = AceUpdFilesCopier.GetFiles(ClientDown, Pattern);
            }
        }

        /// <summary>
        /// Resolve GetClientDownFolder 
        /// </summary>
        private String GetClientDownFolder()
        {
            // Only a local client with a relative path gets the path joined to the run directory;
            // otherwise the configured value is returned unchanged.
            if (SecurityManager.IsLocalClient() && !Path.IsPathRooted(ClientDown))
            {
                return Path.Combine(AceFile.Instance.RunDir, ClientDown);
            }
            return ClientDown;
        }

        public System.Xml.XmlElement GetStatus(String userId, System.Xml.XmlDocument doc)
        {
            var fi = new List<FileInfo>();
            lock (this)
            {
                // With no files the result is null rather than an empty FilesInfo element, so
                // callers must check for null.
                if (m_FilesList == null || m_FilesList.Count == 0)
                    return null;
                // Copying under the lock lets the XML be built without holding it while a reload
                // swaps the list.
                fi.AddRange(m_FilesList.ToArray());
            }

            System.Xml.XmlElement elem = doc.CreateElement("FilesInfo");
            elem.SetAttribute("Dir", GetClientDownFolder());

            for (int i = 0; i < fi.Count; i++)
            {
                System.Xml.XmlElement f = doc.CreateElement("File");
                FileInfo info = fi[i];
                f.SetAttribute("Name", info.Name);
                f.SetAttribute("Length", info.Length.ToString());
                // The time is written as two-digit day, month and year, then a 24-hour time.
                f.SetAttribute("Time", info.LastWriteTime.ToString("dd-MM-yy HH:mm:ss"));
                elem.AppendChild(f);
            }
            return elem;
        }
    }
}
