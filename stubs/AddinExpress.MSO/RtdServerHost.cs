// Stand-in for Excel's side of an RTD server (Excel, the host program, is not rebuilt): one started
// server, its topics and their last values. As in Excel, a new topic is connected with ConnectData,
// and after the server's UpdateNotify the next call takes the new values with RefreshData.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace AddinExpress.MSO
{
    internal class RtdServerHost : IRTDUpdateEvent
    {
        readonly IRtdServer m_Server;
        readonly Dictionary<string, int> m_TopicIds = new Dictionary<string, int>();
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        volatile bool m_UpdateNotified;

        RtdServerHost(IRtdServer server)
        {
            m_Server = server;
        }

        public int HeartbeatInterval { get; set; } = 15000;

        /// <summary>Creates and starts the server of progId; null when no class has it.</summary>
        public static RtdServerHost Start(string progId)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => typeof(IRtdServer).IsAssignableFrom(t) && !t.IsAbstract
                    && (t.FullName == progId || t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                        .Cast<ProgIdAttribute>().Any(a => a.Value == progId)));
            if (type == null)
                return null;
            var host = new RtdServerHost((IRtdServer)Activator.CreateInstance(type));
            host.m_Server.ServerStart(host);
            return host;
        }

        public object GetValue(string[] topics)
        {
            lock (this)
            {
                if (m_UpdateNotified)
                {
                    m_UpdateNotified = false;
                    int count = 0;
                    Array values = m_Server.RefreshData(ref count);
                    for (int i = 0; i < count; i++)
                        m_Values[Convert.ToInt32(values.GetValue(0, i))] = values.GetValue(1, i);
                }
                string key = string.Join("\u0001", topics);
                int topicId;
                if (!m_TopicIds.TryGetValue(key, out topicId))
                {
                    topicId = m_TopicIds.Count;
                    Array strings = topics;
                    bool getNewValues = true;
                    object value = m_Server.ConnectData(topicId, ref strings, ref getNewValues);
                    m_TopicIds[key] = topicId;
                    m_Values[topicId] = value;
                }
                return m_Values[topicId];
            }
        }

        public void UpdateNotify()
        {
            m_UpdateNotified = true;
        }

        /// <summary>The server stops: the cells keep their last values.</summary>
        public void Disconnect()
        {
        }

        public void Terminate()
        {
            lock (this)
                m_Server.ServerTerminate();
        }
    }
}
