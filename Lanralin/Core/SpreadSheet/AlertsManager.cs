/*
 * Runs alert checking for all sessions through one process-wide instance. Initialize stores the
 * core server and loads the default session, whose id is the empty string, on a background thread.
 * It then starts two timers: one ticks every 200 ms and lets each session check its alerts, and
 * the other ticks every second and lets each session save. Sessions are kept by id in a concurrent
 * dictionary; the public calls find the session for a sid and pass the call on, returning null
 * when that sid is not loaded. A new-trade-day notification sets a flag that the next check tick
 * passes to every session.
 */
using Lanralin.SpreadSheet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;


namespace Lanralin.Core.SpreadSheet
{
    public class AlertsManager : ICoreNotify
    {
        public const string ALERTS_FILE = "Alerts.Xml";
        public const string ROOT_ELEMENT= "AlertsList";

        /// <summary>
        /// Created once by the static constructor; the constructor is private, so this is the only
        /// instance.
        /// </summary>
        public static readonly AlertsManager Instance;

        public static readonly UserDataPath UserDataPath = new UserDataPath("alerts");

        protected Timer m_ChecksTimer;

        protected Timer m_SaveToFileTimer;

        private Thread m_Thread;

        private readonly object m_TimerLock = new object();

        private bool m_Closed;

        private ICoreServer m_CoreServ;

        static AlertsManager()
        {
            Instance = new AlertsManager();
        }

        private ConcurrentDictionary<string, AlertsSession> m_AlertsSessions = new ConcurrentDictionary<string, AlertsSession>();

        private static double m_PerfCPU = 0;

        private AlertsManager() 
        {
            // Both timers are created stopped and start only when Load sets their schedule.
            m_ChecksTimer = new Timer(HandleTimerTick);
            m_SaveToFileTimer = new Timer(HandleSaveToFileTimerTick);
        }

        public bool SuspendPerformer { get; set; }

        public string Name
        {
            get { return "AlertManager"; }
        }

        
        public void Initialize(ICoreServer coreServ)
        {
            m_CoreServ = coreServ;
            // Loading runs on a background thread, so Initialize returns at once, and the thread
            // does not keep the process alive.
            m_Thread = new Thread(Load);
            m_Thread.IsBackground = true;
            m_Thread.Name = Name;
            m_Thread.Start();
        }

        public void Load()
        {
            Logger.WriteInfo("Start initialize {0}", Name);
            LoadSession("");
            // Cleared under m_TimerLock so it is ordered with Close and with the restarts in the
            // tick handlers.
            lock (m_TimerLock)
            {
                m_Closed = false;
            }
            // Both timers fire at once and then repeat at 200 ms and 1000 ms. If a Change fails an
            // AceException is thrown; because || stops early, the save timer is not started when
            // the check timer fails.
            if (!m_ChecksTimer.Change(0, 200) || !m_SaveToFileTimer.Change(0, 1000))
            {
                throw new AceException("AlertManager Could not set timer ");
            }
        }

        public void LoadSession(string sessionId)
        {
            // The check and the add run under one lock, so two calls with the same id load the
            // session only once; a repeat call for a loaded id does nothing.
            lock(m_AlertsSessions)
            {
                if (m_AlertsSessions.ContainsKey(sessionId))
                    return;
                var als = new AlertsSession(m_CoreServ, sessionId);
                als.Load();
                m_AlertsSessions.TryAdd(sessionId, als);
            }
        }


        public void UnLoadSession(string sessionId)
        {
            lock (m_AlertsSessions)
            {
                AlertsSession als;
                // An empty id returns early, so the default session loaded by Load cannot be
                // unloaded here; it is closed only through Close.
                if (string.IsNullOrEmpty(sessionId) || !m_AlertsSessions.TryGetValue(sessionId, out als))
                    return;
                als.Close();
                m_AlertsSessions.TryRemove(sessionId, out als);
            }
        }


        /// <summary>
        /// Written by OnNotification on the notifying thread and read on the timer thread, hence
        /// volatile.
        /// </summary>
        private volatile bool m_AfterNewTradeDay = false;
        
        public static double PerfCPU 
        { 
            get { return m_PerfCPU; } 
        }

        private void HandleTimerTick(object stateInfo)
        {
            ThreadPerfCPU threadPerfCPU = new ThreadPerfCPU();
            threadPerfCPU.Start();
            try
            {
                // The timer is stopped while the tick runs, so a slow tick never overlaps the next
                // one; the finally block starts it again.
                m_ChecksTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The flag is read and cleared at the start of the tick, so the sessions get
                // OnNewTradeDay in a single tick, each one right before its OnTimeTick.
                bool afterNewTradeDay = m_AfterNewTradeDay;
                m_AfterNewTradeDay = false;
                AlertsSession[] sessions = null;
                lock (m_AlertsSessions)
                {
                    // The sessions are copied under the lock, so the loop runs without holding it
                    // and sessions can be loaded or unloaded meanwhile.
                    sessions = m_AlertsSessions.Values.ToArray();
                }
                foreach (AlertsSession ser in sessions)
                {
                    if (afterNewTradeDay)
                        ser.OnNewTradeDay();
                    ser.OnTimeTick();
                }
              
            }
            catch (Exception x)
            {
                // An exception ends the loop, so sessions after the failing one skip this tick;
                // the timer is still restarted.
                AceLogger.WriteException(x, "Failed handling alerts timer");
            }
            finally
            {
                lock (m_TimerLock)
                {
                    // Holding m_TimerLock here and in Close keeps a tick that ends after Close
                    // from starting the timer again.
                    if (!m_Closed)
                        m_ChecksTimer.Change(200, 200);
                }
            }

            // The CPU used by this tick's thread is published through PerfCPU. A failed tick is
            // caught above, so the update happens for it as well.
            threadPerfCPU.Update(100);
            m_PerfCPU = threadPerfCPU.CPU;
        }


        /// <summary>
        /// Like the check timer, stopped while saving and restarted afterwards; an exception thrown
        /// by a session's save is logged.
        /// </summary>
        private void HandleSaveToFileTimerTick(object stateInfo)
        {
            try
            {
                m_SaveToFileTimer.Change(Timeout.Infinite, Timeout.Infinite);

                AlertsSession[] sessions = null;
                lock (m_AlertsSessions)
                {
                    sessions = m_AlertsSessions.Values.ToArray();
                }
                foreach (AlertsSession ser in sessions)
                {
                    // ModifyAlert and DeleteAlert hold the session too, so their own write of
                    // Alerts.Xml is not taken for a change from outside (a reload, which clears the
                    // log of the alerts that occurred).
                    lock (ser)
                        ser.OnSaveToFileTimeTick();
                }
            }
            catch (Exception x)
            {
                AceLogger.WriteException(x, "Failed handling alerts save timer");
            }
            finally
            {
                lock (m_TimerLock)
                {
                    if (!m_Closed)
                        m_SaveToFileTimer.Change(1000, 1000);
                }
            }

        }

        public void Close()
        {
            lock (m_TimerLock)
            {
                // The flag is set before the timers stop and inside the same lock as the restarts,
                // so neither timer resumes afterwards.
                m_Closed = true;
                m_ChecksTimer.Change(Timeout.Infinite, Timeout.Infinite);
                m_SaveToFileTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            // Sessions are closed but stay in the dictionary, so calls by sid still reach them
            // after Close.
            AlertsSession[] sessions = null;
            lock (m_AlertsSessions)
            {
                sessions = m_AlertsSessions.Values.ToArray();
            }
            foreach (AlertsSession ser in sessions)
            {
                ser.Close();
            }
        }

        /// <summary>
        /// Every public forwarder below uses this lookup and returns null when the sid has no
        /// loaded session.
        /// </summary>
        private bool GetAlertsSession(string sid, out AlertsSession als)
        {
            lock (m_AlertsSessions)
            {
                return m_AlertsSessions.TryGetValue(sid, out als);
            }
        }




        public string GetProperty(string sid, string prop)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            return als.GetProperty(prop);
        }
        

        public AlertTemplateInfo[] GetAvailbleTemplates(string sid, string itemId)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            return als.GetAvailbleTemplates(itemId);
        }


       

        public Alert[] GetAlertsToEdit(string sid, string itemId)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null ;
            return als.GetAlertsToEdit(itemId);
        }


        

        public Alert GetAlert(string sid, string alertId, bool refreshData)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            return als.GetAlert(alertId, refreshData);
        }

    

        public Alert[] GetAlerts(string sid, string itemId, bool refreshData)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            return als.GetAlerts(itemId, refreshData);
        }



        public Alert[] GetAllAlerts(string sid, bool refreshData = true)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            return als.GetAllAlerts(refreshData);
        }


        

        public Alert CreateAlert(string sid, string templateId, string itemId  )
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;

            return  als.CreateAlert(templateId, itemId);
        }

        


        public Alert ResetAlertData(string sid, string alertXml)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            return als.ResetAlertData(alertXml);
        }

       

        public Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            return als.RefreshAlertToEdit(alertXml, refreshParams);
        }


        

        public string DeleteAlert(string sid, int alertId)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            lock (als)
                return als.DeleteAlert(alertId);
        }


       
        public string ModifyAlert(string sid, string alertXml)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            lock (als)
                return als.ModifyAlert(alertXml);

        }


       
        public AlertsOccurred GetAlertsOccurred(string sid, DateTime lastRequest)
        {
            AlertsSession als;
            if (!GetAlertsSession(sid, out als))
                return null;
            return als.GetAlertsOccurred(lastRequest);
   
        }


        public void OnNotification(string msg)
        {
            // Only the new-trade-day message is acted on; any other notification is ignored.
            if(msg == CoreResult.newTradeDayNotify.ToString())
            {
                m_AfterNewTradeDay = true;
                Logger.WriteInfo("AlertsManager: New Trade Day, reset values");
            }
        }
    }

}
