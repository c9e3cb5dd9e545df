using System.Collections.Generic;
using System.Threading;

namespace Lanralin.Core
{
    /// <summary>
    /// Runs the databases' periodic syncs (the main and day database updaters, the history) on
    /// one background thread: every second each item is asked to Perform, and each item itself
    /// decides by its interval whether an update is due.
    /// </summary>
    public class DbSyncManager
    {
        public static readonly DbSyncManager Instance = new DbSyncManager();

        private readonly List<DbSyncItem> m_Items = new List<DbSyncItem>();
        private Thread m_Thread;

        public void AddThreadItem(DbSyncItem item)
        {
            if (item == null)
                return;
            lock (m_Items)
            {
                if (!m_Items.Contains(item))
                    m_Items.Add(item);
            }
        }

        public void Start()
        {
            if (m_Thread != null)
                return;
            m_Thread = new Thread(SyncThread);
            m_Thread.Name = "DbSync";
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        private void SyncThread()
        {
            while (true)
            {
                DbSyncItem[] items;
                lock (m_Items)
                    items = m_Items.ToArray();
                foreach (var item in items)
                    item.Perform();
                Thread.Sleep(1000);
            }
        }
    }
}
