using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Lanralin;
using Microsoft.Office.Interop.Excel;

namespace JalnoVan
{
    /// <summary>
    /// The RTD server of the worksheet functions (XLLModule): RTD("Solvelin.AceRTDServer", "", "AceFunction",
    /// funcName, args...). Each topic is one function call that AceFunctions polls from the core; the server
    /// tells Excel when a topic's value has changed, and hands the changed values over in RefreshData.
    /// </summary>
    [ComVisible(true)]
    [ProgId("Solvelin.AceRTDServer")]
    public class AceRTDServer : IRtdServer
    {
        private AceFunctions m_AceFunctions;
        private IRTDUpdateEvent m_Callback;
        private Timer m_UpdateTimer;
        // the value Excel has of each topic
        private Dictionary<int, object> m_TopicValues = new Dictionary<int, object>();

        public int ServerStart(IRTDUpdateEvent CallbackObject)
        {
            Logger.WriteInfo("AceRTDServer start");
            m_Callback = CallbackObject;
            m_AceFunctions = new AceFunctions();
            int interval = JalnoVan.Properties.Settings.Default.DataInterval;
            m_UpdateTimer = new Timer(OnUpdateTimer, null, interval, interval);
            return 1;
        }

        /// <summary>
        /// Strings: "AceFunction", the function name and its arguments. Gives the value known now
        /// ("#NA" until the core answers).
        /// </summary>
        public object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues)
        {
            string[] topic = Strings.Cast<object>().Select(o => o == null ? "" : o.ToString()).ToArray();
            string key = TopicID.ToString();
            m_AceFunctions.AddTopic(key, topic[1], topic.Skip(2).ToArray());
            object value = m_AceFunctions.GetData(key);
            lock (m_TopicValues)
                m_TopicValues[TopicID] = value;
            GetNewValues = true;
            return value;
        }

        public Array RefreshData(ref int TopicCount)
        {
            List<KeyValuePair<int, object>> changed = GetChangedTopics(true);
            object[,] data = new object[2, changed.Count];
            for (int i = 0; i < changed.Count; i++)
            {
                data[0, i] = changed[i].Key;
                data[1, i] = changed[i].Value;
            }
            TopicCount = changed.Count;
            return data;
        }

        public void DisconnectData(int TopicID)
        {
            lock (m_TopicValues)
                m_TopicValues.Remove(TopicID);
            m_AceFunctions.RemoveTopic(TopicID.ToString());
        }

        public int Heartbeat()
        {
            return 1;
        }

        public void ServerTerminate()
        {
            Logger.WriteInfo("AceRTDServer terminate");
            if (m_UpdateTimer != null)
            {
                m_UpdateTimer.Dispose();
                m_UpdateTimer = null;
            }
            lock (m_TopicValues)
                m_TopicValues.Clear();
            if (m_AceFunctions != null)
                m_AceFunctions.Close();
        }

        private void OnUpdateTimer(object state)
        {
            if (GetChangedTopics(false).Count > 0)
                m_Callback.UpdateNotify();
        }

        /// <summary>
        /// The topics whose value differs from the one Excel has; take: Excel gets them now.
        /// </summary>
        private List<KeyValuePair<int, object>> GetChangedTopics(bool take)
        {
            var changed = new List<KeyValuePair<int, object>>();
            lock (m_TopicValues)
            {
                foreach (int topicId in m_TopicValues.Keys.ToArray())
                {
                    object value = m_AceFunctions.GetData(topicId.ToString());
                    if (object.Equals(value, m_TopicValues[topicId]))
                        continue;
                    changed.Add(new KeyValuePair<int, object>(topicId, value));
                    if (take)
                        m_TopicValues[topicId] = value;
                }
            }
            return changed;
        }
    }
}
