using System.Collections.Generic;
using System.Threading;

namespace Lanralin.Core
{
    /// <summary>
    /// Watches the files the core receives (the daily file, the service pack): every 10 seconds
    /// each one is checked, and a new or changed file is announced to the core's listeners with
    /// the file's notification message.
    /// </summary>
    public class CoreDailyManager
    {
        public static readonly CoreDailyManager Instance = new CoreDailyManager();

        private const int CheckInterval = 10000;
        private readonly List<CoreFileInfo> m_Files = new List<CoreFileInfo>();
        private Timer m_Timer;

        public void AddCoreFileInfo(CoreFileInfo info)
        {
            lock (m_Files)
                m_Files.Add(info);
        }

        public void Start()
        {
            if (m_Timer == null)
            {
                m_Timer = new Timer(CheckFiles, null, Timeout.Infinite, Timeout.Infinite);
                m_Timer.Change(0, Timeout.Infinite);
            }
        }

        private void CheckFiles(object state)
        {
            CoreFileInfo[] files;
            lock (m_Files)
                files = m_Files.ToArray();
            foreach (var info in files)
            {
                if (info.CheckForNewFile())
                {
                    Logger.WriteInfo("CoreDailyManager: new file {0}", info.FileName);
                    NorvaNoServer.Instance.NotifyListeners(null, info.NotificationMsg);
                }
            }
            m_Timer.Change(CheckInterval, Timeout.Infinite);
        }
    }
}
