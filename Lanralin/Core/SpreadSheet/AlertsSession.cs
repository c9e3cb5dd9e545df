using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Lanralin;

namespace Lanralin.Core.SpreadSheet
{
    public class AlertsSession
    {
        public readonly TimeSpan DailyResetHour = new TimeSpan(4, 0, 0);	// 4:00
        private AlertsRtdListener m_AlertsRtdListener;
        private ICoreServer m_CoreServ;
        private string m_SessionId;

        private DateTime m_LastResetDate = DateTime.Now;
        private DateTime m_LastXmlSaveTime = DateTime.Now; // saved or loaded

        private Dictionary<string, AlertTemplate> m_Templates = new Dictionary<string, AlertTemplate>(); // Key=TemplateId
        private Dictionary<int, Alert> m_ActiveAlerts = new Dictionary<int, Alert>(); // Key=AlertId
        private Dictionary<string, HashSet<int>> m_ItemToAlert = new Dictionary<string, HashSet<int>>(); //Key=ItemId . Alerts from same item
        // alerts with current val, prev val, target value, target prev value, fired dt
        private Dictionary<Tuple<DateTime, int>, AlertToShow> m_AlertsOccurredLog = new Dictionary<Tuple<DateTime, int>, AlertToShow>(); // Key = Alert Id & Time
        private object m_AlertsLockObj = new Object();
        private DateTime m_LastOccurredDt = DateTime.MinValue;
        private int m_Counter = 0;

        public AlertsSession(ICoreServer coreServ, string sessionId)
        {
            m_CoreServ = coreServ;
            m_SessionId = sessionId;
            SuspendPerformer = true;
        }

        public string SessionId { get { return m_SessionId; } }

        // we need the alart session only after the user open the session (and delete it after a while !)
        public bool IsActive {
            get {
                lock (m_AlertsLockObj) { return (m_Templates.Count > 0 && m_ActiveAlerts.Count > 0); }
            }
        }

        public bool SuspendPerformer { get; set; } // suspend the AlertsRtdListener,  AlertsPerformer and WriteAlertXmlTimer while we reload ..

        public string Name { get { return "AlertSession"; } }

        // called when the session is created and loaded
        public void Load()
        {
            var stopWatch = new Stopwatch();
            Logger.WriteInfo("Start load {0} for sid {1}", Name, m_SessionId);
            stopWatch.Start();

            m_AlertsRtdListener = new AlertsRtdListener(m_CoreServ, m_SessionId);

            LoadAllFiles(false);

            var ms = stopWatch.ElapsedMilliseconds;
            Logger.WriteInfo("Finish initialized {0} for sid {1} . load {2} templates in {3} msec.",
                               Name, m_SessionId, m_Templates.Count, ms);
        }
        public void Close()
        {
            var saved = false;
            // The loop makes up to 3 save attempts and stops at the first success. The condition
            // is checked before each pass, so the save runs after each iteration.
            for (int i = 0; i < 3 && !saved; i++, saved = SaveAlertsInfoToFile()) ;
        }

        // ----------- private funcs ---------------
        private void SuspenedUpdates()
        {
            if (m_AlertsRtdListener != null)
            {
                m_AlertsRtdListener.HoldUpdates = true;
            }
            SuspendPerformer = true;
        }
        private void ResumeUpdates()
        {
            if (m_AlertsRtdListener != null)
            {
                m_AlertsRtdListener.HoldUpdates = false;
            }
            SuspendPerformer = false;
        }

        private void LoadAllFiles(bool reload)
        {
            //** Load Templates **
            var ext = "*" + AlertsManager.UserDataPath.FileExtension;
            var lst = AceFile.Instance.GetUserFiles(m_SessionId, AlertsManager.UserDataPath.RootFolder, ext);
            // With no template files the session holds no templates and no alerts, so IsActive
            // stays false.
            if (lst == null || lst.Count == 0)
            {
                return; // no AlertTemplates -> no alerts. the client should load from comman
            }

            // The RTD listener and performer are held while the dictionaries fill. ResumeUpdates
            // at the end releases them.
            SuspenedUpdates(); // we are about to lock !

            // sort by name (we want to insure that the header is processed before the templates using its operator).
            lst.Sort((f1, f2) => f1.Name.CompareTo(f2.Name));

            for (int i = 0; i < lst.Count; i++)
            {
                // Template keys are lower-cased file names. TemplateId values in alert XML are
                // looked up in m_Templates with this exact key.
                var name = Path.GetFileNameWithoutExtension(lst[i].Name).ToLower(); // name without ext
                var filePath = lst[i].FullName;

                var template = new AlertTemplate(m_CoreServ, m_SessionId, m_AlertsRtdListener, name, filePath);
                if (template.Open())    // if error-> msg
                {
                    lock (m_AlertsLockObj)
                    {
                        // Add throws on a duplicate name. Within one directory listing, names
                        // differ only by extension or case.
                        m_Templates.Add(name, template);
                    }
                }
            }

            //** Load alerts **
            if (LoadAlerts(reload))
            {
                SetAlertsLastXmlSaveTime(); // xAlerts.xml
            }

            ResumeUpdates();
        }

        private DateTime GetAlertsXmlFileTime()
        {
            string filePath = AceFile.Instance.GetUserNameFile(m_SessionId, AlertsManager.UserDataPath.RootFolder, "Alerts.Xml");
            if (string.IsNullOrEmpty(filePath))
            {
                return DateTime.MinValue;
            }
            try
            {
                return File.GetLastWriteTime(filePath);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, string.Format("Alerts: fail to get file time for file {0}", filePath));
                return DateTime.MinValue;
            }
        }

        private void SetAlertsLastXmlSaveTime()
        {
            var lastSave = GetAlertsXmlFileTime();
            if (lastSave == DateTime.MinValue)
            {
                AceLogger.WriteError("Alerts: failed to get alerts file time for {0}", m_SessionId ?? "null");
                return; // no need to reset
            }
            m_LastXmlSaveTime = lastSave;
        }

        private void ReloadAlerts(bool reload)
        {
            SuspenedUpdates();

            // The templates are kept and only alerts, the item index and the occurrence log are
            // cleared before Alerts.Xml is read again.
            ClearAllCaches(all: false); // all is false i.e. just reload alerts
            if (LoadAlerts(reload))
            {
                SetAlertsLastXmlSaveTime();
            }

            ResumeUpdates();
        }

        /// <summary>
        /// Clearing holds updates and suspends the performer, and ResumeUpdates is not called here.
        /// The caller must resume.
        /// </summary>
        private void ClearAllCaches(bool all = true)
        {
            // we should suspend !!

            // well. we may have problems . better to stop then try to recover (manually or auto)
            m_AlertsRtdListener.HoldUpdates = true;
            SuspendPerformer = true;
            // lock everything (we are called when the alerts performer is suspended)

            lock (m_AlertsLockObj)
            {
                m_AlertsOccurredLog.Clear();
                m_ItemToAlert.Clear();
                m_ActiveAlerts.Clear();
                if (all) { m_Templates.Clear(); }
            }

        }

        // called both on load and reload (reload is used only to prevent popup message - don't hold locks
        // load all alerts (from Alerts.Xml)
        private bool LoadAlerts(bool reload)
        {
            try
            {
                // A missing file is not created on load. The result is false with no alerts, and
                // the saved file time is left unchanged.
                var doc = OpenAlertsFile("Alerts.Xml", false); // no create
                if (doc == null)
                {
                    return false;
                }

                var root = doc.SelectSingleNode("AlertsList");
                if (root == null)
                {
                    throw new AceException("Bad Xml - Missing 'AlertsList' element");
                }

                var lst = root.SelectNodes("Alert");
                foreach (XmlNode elCur in lst)
                {
                    // A non-element node passes null, which is logged and skipped, and the
                    // remaining alerts still load.
                    LoadAlertAndEval(elCur as XmlElement, reload);
                }
                return true;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Failed to load Alerts.Xml");
                return false;
            }
        }

        // Alerts.xml is in the user  root folder
        // create the root node in case of  error (if no file found)
        private XmlDocument OpenAlertsFile(string fileName, bool create)
        {
            var filePath = AceFile.Instance.GetUserNameFile(m_SessionId, AlertsManager.UserDataPath.RootFolder, fileName);
            var doc = new XmlDocument();
            if (string.IsNullOrEmpty(filePath))
            {
                if (!create)
                {
                    return null;
                }
                // there is no previews file . we need to create one with the 'root' element . then the client-side will load this up.
                doc.AppendChild(doc.CreateElement("AlertsList"));
                if (!AceFile.Instance.TryWriteUserXmlFile(m_SessionId, doc, AlertsManager.UserDataPath.RootFolder, fileName))
                {
                    throw new AceException("Cannot create/write to " + fileName);
                }
            }
            else if (!AceFile.Instance.TryReadUserXmlFile(m_SessionId, doc, filePath))
            {
                throw new AceException("Cannot read " + filePath);
            }

            return doc;
        }



        // create the alert from xml. the alert is kept in the alert cache. eval the alert (check to see if it is alerted)
        private bool LoadAlertAndEval(XmlElement el, bool reload)
        {
            lock (m_AlertsLockObj)
            {
                var alert = CreateAlertFromXml(el);
                if (alert == null)
                {
                    return false;
                }

                // The indexer is safe here because CreateAlertFromXml returns null when the
                // template is not in m_Templates.
                var template = m_Templates[alert.TemplateId];
                var alerted = template.InitAlertAndEval(alert);

                // The indexer overwrites rather than adds, so a duplicate Id in the file keeps the
                // later alert.
                m_ActiveAlerts[alert.Id] = alert; // memory

                var item = alert.ItemId;
                if (!string.IsNullOrEmpty(item)) // we need it for the alert table
                {
                    if (!m_ItemToAlert.ContainsKey(item))
                    {
                        m_ItemToAlert.Add(item, new HashSet<int>());
                    }
                    m_ItemToAlert[item].Add(alert.Id);
                }
                Logger.WriteInfo("Load alert {0}. template ={1}. item ={2}", alert.Id, alert.TemplateId, alert.ItemId);

                // On reload an alert already in the alerted state is not logged as a new
                // occurrence again. On first load or modify it is.
                if (alerted && !reload) { OnAlertOccured(alert); }

                return true;
            }
        }
        internal void OnSaveToFileTimeTick()
        {
            // check time
            var now = DateTime.Now;

            // The reset runs at most once per calendar day, and only at or after DailyResetHour. A
            // tick at 03:59 on a new day waits, and the first tick at or after 04:00 resets. The
            // return skips the file-time check on that tick.
            if (now.Date > m_LastResetDate.Date && now.TimeOfDay >= DailyResetHour)
            {
                m_LastResetDate = now;
                OnDailyReset();
                return;
            }

            // check if alert xml is modified externaly (outside xCore)
            var lastAlertSave = GetAlertsXmlFileTime();
            // Every save, load and delete records the file's write time in m_LastXmlSaveTime. Any
            // other write time means Alerts.Xml changed elsewhere, so the cache is rebuilt from
            // the file.
            if (lastAlertSave != m_LastXmlSaveTime)
            {
                ReloadAlerts(true);
                return;
            }
        }

        internal void OnTimeTick()
        {
            // change in any cell alert
            var changedAldIds = m_AlertsRtdListener.GetAlertsDataChanged(); // change in any cell alert

            lock (m_AlertsLockObj)
            {
                foreach (var pair in m_ActiveAlerts)
                {
                    var id = pair.Key;
                    var alert = pair.Value;
                    // check if data updated OR next check time time passed
                    if (changedAldIds != null && changedAldIds.Contains(id))
                    {
                        EvalAlert(alert, fromTimer: false);
                    }
                    else if (alert.NextCheckTime != null && alert.NextCheckTime <= DateTime.Now)
                    {
                        EvalAlert(alert, fromTimer: true);
                    }
                }
            }
        }

        private void EvalAlert(Alert alert, bool fromTimer)
        {
            lock (m_AlertsLockObj)
            {
                var template = m_Templates[alert.TemplateId];
                if (template.CheckAlert(alert, forCurrent: false, fromTimer: fromTimer))
                {
                    OnAlertOccured(alert);
                }
            }
        }

        // once a day (the daily reset hour) we do some stuff ...
        private void OnDailyReset()
        {
            Logger.WriteInfo("AlertManager daily reset . clear occurrences log");

            // This save happens before the log is cleared and outside the lock, since
            // SaveAlertsInfoToFile takes the lock itself.
            SaveAlertsInfoToFile(); // if mainly for TimeOut occurrences

            lock (m_AlertsLockObj)
            {
                m_AlertsOccurredLog.Clear();

                foreach (var alert in m_ActiveAlerts.Values)
                {
                    // Clearing NextCheckTime removes every alert from the timer-driven checks
                    // until something sets it again.
                    alert.NextCheckTime = null; // reset so we will eval alert at 
                }
            }
            // note - alert occurrences will stay in client !. but we are removing them from the occurrence table
        }

        // ========================== client API ==========================

        // client api - GetProperty
        public string GetProperty(string prop)
        {
            var p = prop.ToLower();
            switch (p)
            {
                case "dailyresethour": return DailyResetHour.ToString();
                case "activealerts": lock (m_AlertsLockObj) return m_ActiveAlerts.Count.ToString();
                default: return "!error!Unknown property name";
            }
        }

        // for client api
        public AlertTemplateInfo[] GetAvailbleTemplates(string itemId) // for market id - we don't have any real use
        {
            lock (m_AlertsLockObj)
            {
                var lst = new List<AlertTemplateInfo>();
                foreach (var kv in m_Templates)
                {
                    var info = kv.Value.Info;
                    // Name is overwritten with the dictionary key, which is the lower-cased file
                    // name.
                    info.Name = kv.Key;
                    lst.Add(info);
                }
                return lst.ToArray();
            }
        }

        // for client api - NorvaNo.ReqToCoreServer
        public Alert[] GetAlertsToEdit(string itemId)
        {
            lock (m_AlertsLockObj)
            {
                var lst = new List<Alert>();

                HashSet<int> alertIds; // from same item
                // An unknown item, or one whose alerts were all removed, gives an empty array, not
                // null.
                if (!m_ItemToAlert.TryGetValue(itemId, out alertIds) || alertIds == null || alertIds.Count == 0)
                {
                    return lst.ToArray();
                }

                foreach (var id in alertIds)
                {
                    var alert = m_ActiveAlerts[id];
                    var template = m_Templates[alert.TemplateId];

                    // A copy is handed out so that MakeAlertAsEditable and the client do not
                    // change the cached alert.
                    var viewAlert = new Alert(alert);

                    template.MakeAlertAsEditable(viewAlert); // remove some data, update allows conditions etc.

                    lst.Add(viewAlert);
                }

                return lst.ToArray();
            }
        }


        // for client api
        public Alert GetAlert(string alertId, bool refreshData)
        {
            if (string.IsNullOrEmpty(alertId))
            {
                return null;
            }
            int id;
            if (!int.TryParse(alertId, out id))
            {
                return null;
            }

            lock (m_AlertsLockObj)
            {
                Alert alert;
                if (!m_ActiveAlerts.TryGetValue(id, out alert))
                {
                    return null;
                }
                var retAlert = new Alert(alert);
                // Cluster alerts are returned as cached, without a refresh from the template.
                if (refreshData && !retAlert.IsClusterAlert)
                {
                    m_Templates[retAlert.TemplateId].RefreshAlert(retAlert, forCurrent: false);
                }
                return retAlert;
            }
        }

        // for client api - NorvaNo.ReqToCoreServer
        public Alert[] GetAlerts(string itemId, bool refreshData) // itemId can be null or white space
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return GetAllAlerts(refreshData);
            }

            lock (m_AlertsLockObj)
            {
                // clone (we do not want to give the clinet objects on cache since they try to run over the objects we sent to them)
                var lst = new List<Alert>();

                HashSet<int> alertIds; // from same item
                if (!m_ItemToAlert.TryGetValue(itemId, out alertIds) || alertIds == null || alertIds.Count == 0)
                {
                    return lst.ToArray();
                }

                foreach (var id in alertIds)
                {
                    var retAlert = new Alert(m_ActiveAlerts[id]);
                    if (refreshData && !retAlert.IsClusterAlert)
                    {
                        m_Templates[retAlert.TemplateId].RefreshAlert(retAlert, forCurrent: false);
                    }
                    lst.Add(retAlert);
                }
                return lst.ToArray();
            }
        }

        // called internally or by the api
        public Alert[] GetAllAlerts(bool refreshData = true)
        {
            lock (m_AlertsLockObj)
            {
                // clone (we do not want to give the client objects on cache since they try to run over the objects we sent to them)
                var list = new List<Alert>();
                foreach (var alert in m_ActiveAlerts.Values)
                {
                    var retAlert = new Alert(alert);
                    if (refreshData && !retAlert.IsClusterAlert)
                    {
                        m_Templates[retAlert.TemplateId].RefreshAlert(retAlert, forCurrent: false);
                    }
                    list.Add(retAlert);
                }
                return list.ToArray();
            }
        }

        // for client api - NorvaNo.ReqToCoreServer
        public Alert CreateAlert(string templateId, string itemId) // no alert exist
        {
            lock (m_AlertsLockObj)
            {
                AlertTemplate template;
                if (!m_Templates.TryGetValue(templateId, out template) || template == null)
                {
                    return null;
                }
                // The new id is the largest cached id plus 1, or 1 when the cache is empty. For
                // ids {2,5} it is 6. The alert is not cached or saved here. ModifyAlert with the
                // New status stores it.
                var id = 1;
                if (m_ActiveAlerts.Count > 0)
                {
                    id = m_ActiveAlerts.Keys.Max() + 1;
                }
                var alert = new Alert(template.Info, id, itemId);
                template.ResetAlert(alert); // calculate refresh data ...

                return alert;
            }
        }

        // for client api - NorvaNo.ReqToCoreServer
        public Alert ResetAlertData(string alertXml)
        {
            // we get alert xml from the client with parameters and commentm, but with no data ..
            var alert = CreateAlertFromStr(alertXml);
            if (alert == null)
            {
                return null;
            }
            lock (m_AlertsLockObj)
            {
                var template = m_Templates[alert.TemplateId];
                template.ResetAlert(alert);
            }
            return alert;
        }

        // for client api - NorvaNo.ReqToCoreServer
        public Alert RefreshAlertToEdit(string alertXml, bool refreshParams)
        {
            // we get alert xml from the client with parameters and commentm, but with no data .. we merge the alert data from cache and return it.
            var alert = CreateAlertFromStr(alertXml);
            if (alert == null)
            {
                return null;
            }

            lock (m_AlertsLockObj)
            {
                var template = m_Templates[alert.TemplateId];
                template.RefreshAlert4Edit(alert, refreshParams);
            }

            return alert;
        }

        // alert id - greater than 0
        // for client api - NorvaNo.ReqToCoreServer
        public string DeleteAlert(int alertId)
        {
            try
            {
                // Trace.Assert only reports the failure. It does not stop the deletion from
                // running.
                Trace.Assert(alertId > 0);

                lock (m_AlertsLockObj)
                {
                    RemoveFromCache(alertId);
                }

                // Outside the lock, so file IO does not block the evaluation ticks. An alert
                // missing from the file is only logged.
                SaveDelToFile(alertId); //error message internally?

                Logger.WriteInfo("Alert was deleted - {0}", alertId);
                return null;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Failed to delete alert " + alertId);
                return "!error!failed to delete alert\r\n" + ex.Message;
            }
        }
        // for client api - NorvaNo.ReqToCoreServer
        public string ModifyAlert(string alertXml)
        {
            var alert = CreateAlertFromStr(alertXml);
            if (alert == null)
            {
                return "!error!Bad alert xml";
            }
            try
            {
                if (alert == null || alert.Id <= 0) { return "!error!Bad or missing alert id!"; }
                var updStat = alert.UpdStatus;
                if (updStat == UpdStatus.unknown) { return "!error!Alert update status cannot be null"; }
                // Delete requests go through DeleteAlert and return its message.
                if (updStat == UpdStatus.delete) { return DeleteAlert(alert.Id); }


                lock (m_AlertsLockObj)
                {
                    // The old version is dropped from memory before the file is written. If the
                    // write throws, the alert stays out of memory until the next reload.
                    RemoveFromCache(alert.Id); // remove alerted from cache
                }

                var el = SaveUpdToFile(alert, updStat); // throws

                Logger.WriteInfo("Alert was {0} - {1} {2}", updStat, alert, alert.BaseCaption);

                // The element written to the file is loaded back, so memory matches the file. When
                // SaveUpdToFile returns null for identical data, the null element is logged and
                // skipped in CreateAlertFromXml.
                LoadAlertAndEval(el, false); // bad el???. reload every time ... Isn't there a better method?

                return null;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Failed to modify alert " + alert.Id);
                return "!error!Failed to modify alert\r\n" + ex.Message;
            }
        }


        // the alert data (alert xml) and templates
        private Alert CreateAlertFromStr(string alertXml)
        {
            try
            {
                var doc = new XmlDocument();
                // A null resolver stops the client's XML from pulling in external entities or
                // DTDs.
                doc.XmlResolver = null;
                doc.LoadXml(alertXml);
                return CreateAlertFromXml(doc.DocumentElement);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Bad alert xml");
                return null;
            }
        }

        private Alert CreateAlertFromXml(XmlElement el)
        {
            try
            {
                if (el == null)
                {
                    // A null el makes el.Name throw a NullReferenceException here. It is caught
                    // below, and null is returned either way.
                    throw new AceException("Bad element type - " + el.Name);
                }
                var alert = new Alert();
                alert.LoadXml(el);

                AlertTemplate template = null;
                if (string.IsNullOrEmpty(alert.TemplateId))
                {
                    throw new AceException("Failed to load alert {0}- {1}-- bad xml - missing  template name", alert.Id, alert.BaseCaption);
                }
                lock (m_AlertsLockObj)
                {
                    // An alert whose template was not loaded is rejected. Every cached alert
                    // therefore has its template in m_Templates.
                    if (!m_Templates.TryGetValue(alert.TemplateId, out template))
                    {
                        throw new AceException("Failed to load alert {0}- {1}-- bad xml - bad or missing template {2}", alert.Id, alert.BaseCaption, alert.TemplateId);
                    }
                    alert.TemplateInfo = template.Info;
                    return alert;
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Cannot load Alert");
                return null;
            }
        }

        private bool RemoveFromCache(int alertId)
        {
            lock (m_AlertsLockObj)
            {
                // remove occurrences
                var lst = new List<Tuple<DateTime, int>>();
                foreach (var kv in m_AlertsOccurredLog)
                {
                    if (kv.Value.Id == alertId)
                    {
                        lst.Add(kv.Key);
                    }
                }
                foreach (var k in lst)
                {
                    m_AlertsOccurredLog.Remove(k);
                }
                // The listener stops tracking the alert, so no further data changes are reported
                // for it.
                m_AlertsRtdListener.RemoveAlert(alertId);
            }

            lock (m_AlertsLockObj)
            {
                // remove from memory
                Alert alert;
                if (m_ActiveAlerts.TryGetValue(alertId, out alert))
                {
                    var item = alert.ItemId;
                    HashSet<int> alerts;
                    if (!string.IsNullOrEmpty(item) && m_ItemToAlert.TryGetValue(item, out alerts))
                    {
                        // An item's set may become empty but stays in the map. Lookups treat an
                        // empty set as no alerts.
                        alerts.Remove(alert.Id);
                    }
                    m_ActiveAlerts.Remove(alert.Id);
                }
            }

            return true;
        }


        // Adds the alert (or update an exiting alert) .. in the cache and to Alerts.xml with new id or repacle id
        private XmlElement SaveUpdToFile(Alert alert, UpdStatus updStat)
        {
            var doc = OpenAlertsFile("Alerts.Xml", true);
            var root = doc.SelectSingleNode("AlertsList"); // root --> alerts
            if (root == null)
            {
                throw new AceException("Bad Xml - Missing 'AlertList' element");
            }

            // Created is set before serialising, so the written element and the reloaded alert
            // carry the new time.
            alert.Created = DateTime.Now; // we want to know when the alert was created !! . prev alert don't have it. do it first
            var el = alert.GetAsXmlElement(doc);

            // The alert is matched by its Id attribute. A missing match appends, and a status
            // mismatch is only logged.
            var oldEl = root.SelectSingleNode(string.Format("Alert[@Id={0}]", alert.Id));
            if (oldEl == null)
            {
                root.AppendChild(el);
                if (updStat != UpdStatus.New)
                {
                    // no not found and not new , it is a problem
                    AceLogger.WriteError("Alert upd to file , but alert not found??? [{0}]", alert.Id);
                }
            }
            else
            {
                // Equals on XmlNode compares references, so a newly built element never equals
                // oldEl.
                if (el.Equals(oldEl))
                {
                    AceLogger.WriteError("Alert upd to file, but data is same - no changes? [{0}]", alert.Id);
                    return null;
                }
                if (updStat == UpdStatus.New)
                {
                    // found but new , it is a problem
                    AceLogger.WriteError("Alert save new alert ,but alert alery exist???  [{0}]", alert.Id);
                }
                root.ReplaceChild(el, oldEl);
            }

            if (!AceFile.Instance.TryWriteUserXmlFile(m_SessionId, doc, AlertsManager.UserDataPath.RootFolder, "Alerts.Xml"))
            {
                throw new AceException("Bad Alert.xml file  - cannot save file Alerts.Xml");
            }

            // The new write time is recorded so the save timer does not treat this write as an
            // outside change.
            SetAlertsLastXmlSaveTime();
            Logger.WriteInfo("Alert was {0} - {1} {2}", updStat, alert, alert.BaseCaption);
            return el;
        }

        private void SaveDelToFile(int alertId)
        {
            var doc = OpenAlertsFile("Alerts.Xml", true);
            var root = doc.SelectSingleNode("AlertsList"); // root --> alerts

            if (root == null)
            {
                throw new AceException("Bad Xml - Missing 'AlertList' element");
            }
            var oldEl = root.SelectSingleNode(string.Format("Alert[@Id={0}]", alertId));

            if (oldEl == null)
            {
                AceLogger.WriteError("Alert delete - [{0}]-alert not found???", alertId);
                return;
            }
            root.RemoveChild(oldEl);
            if (!AceFile.Instance.TryWriteUserXmlFile(m_SessionId, doc, AlertsManager.UserDataPath.RootFolder, "Alerts.Xml"))
            {
                throw new AceException("Bad Alert.xml file  - cannot save file Alerts.Xml");
            }
            SetAlertsLastXmlSaveTime();
        }
        // for save before close
        private bool SaveAlertsInfoToFile()
        {
            string rpTmp = null;

            try
            {
                SuspenedUpdates();
                var doc = new XmlDocument();
                doc.AppendChild(doc.CreateElement("AlertsList"));

                // The document is written to a temp file first and then copied over Alerts.Xml, so
                // a failed write does not replace the file.
                var tmpName = AceTextStreamWriter.GetTempFileName("Alerts.Xml");
                rpTmp = AceFile.Instance.GetFilePathForWrite(m_SessionId, AlertsManager.UserDataPath.RootFolder, tmpName);

                // Any leftover temp file from an earlier attempt is removed first.
                DeleteFileSafe(rpTmp);

                var root = doc.SelectSingleNode("AlertsList"); // alert root
                if (root == null)
                {
                    throw new AceException("Bad Xml - Missing 'AlertList' element");
                }

                lock (m_AlertsLockObj)
                {
                    foreach (var alert in m_ActiveAlerts.Values)
                    {
                        var alElem = alert.GetAsXmlElement(doc);
                        root.AppendChild(alElem);
                    }
                }

                if (!AceFile.Instance.TryWriteUserXmlFile(m_SessionId, doc, rpTmp))
                {
                    AceLogger.WriteError("Failed to save {0} -  cannot save {1}", "Alerts.Xml", tmpName);
                    return false;
                }

                var rpAlerts = AceFile.Instance.GetFilePathForWrite(m_SessionId, AlertsManager.UserDataPath.RootFolder, "Alerts.Xml");
                Logger.WriteVerbose("Alerts save - copying temp file {0} to {1}", rpTmp, rpAlerts);
                // The third argument overwrites Alerts.Xml if it exists.
                File.Copy(rpTmp, rpAlerts, true); // overrides exist file

                SetAlertsLastXmlSaveTime();

                DeleteFileSafe(rpTmp);
                return true;
            }
            catch (Exception ex)
            {

                AceLogger.WriteException(ex, "Failed to save Alerts.Xml");
                DeleteFileSafe(rpTmp);
                return false;
            }
            finally
            {
                // Updates resume even when the save fails or returns false.
                ResumeUpdates();
            }
        }
        private bool DeleteFileSafe(string fname)
        {
            if (string.IsNullOrEmpty(fname)) { return false; }
            try
            {
                // A missing file counts as success. Any IO error gives false and is not logged.
                if (!File.Exists(fname)) { return true; }
                File.Delete(fname);
                return true;
            }
            catch { return false; }
        }


        private void OnAlertOccured(Alert alert)
        {
            lock (m_AlertsLockObj)
            {
                var dt = DateTime.Now;

                var alertInfo = new AlertToShow(alert, dt);

                // Several alerts can fire with the same DateTime.Now value. The counter tells them
                // apart in the key so no occurrence overwrites another. For example, two firings
                // at the same tick get keys (t,0) and (t,1), and a new tick restarts at 0.
                if (m_LastOccurredDt != dt)
                {
                    m_Counter = 0;
                    m_LastOccurredDt = dt;
                }
                else
                {
                    m_Counter++;
                }
                var key = new Tuple<DateTime, int>(dt, m_Counter);
                m_AlertsOccurredLog[key] = alertInfo;
            }
        }

        public AlertsOccurred GetAlertsOccurred(DateTime lastRequest)
        {
            // returns alerts that occurred new alerts since the last request (TakeUpTo1kRecs)

            if (SuspendPerformer) { return null; } // let him call again

            lock (m_AlertsLockObj)
            {
                var alertsOccurred = new AlertsOccurred();

                if (m_AlertsOccurredLog.Count == 0) { return alertsOccurred; } // no new alerts (;

                alertsOccurred.MaxOccurredTime = lastRequest; // if no new items
                var now = DateTime.Now; // we need only occurrences times before that very moment so we won't' get alert occurred AHEAD of the time ... (that way the loading window will be smaller ...

                // Only occurrences strictly after lastRequest and strictly before now are
                // returned, so one logged in this same clock tick is held for the next call rather
                // than skipped when the client sends back MaxOccurredTime.
                var alertsKeysTest = m_AlertsOccurredLog.Keys.Where(o => o.Item1 > lastRequest && o.Item1 < now); // we need only occurrences times before that very mement so we won't' get alert occurred AHEAD of the time ... (that way the loading window will be smaller ...
                var alertsFromKeysToNotify = alertsKeysTest.Select(o => m_AlertsOccurredLog[o]); // take only the alerts.data

                // At most 1000 occurrences per call, oldest first. MaxOccurredTime becomes the
                // last one's DisplayTime, so the client pages through a backlog on later calls.
                var alertsToNotify = alertsFromKeysToNotify.OrderBy(x => x.DisplayTime).Take(1000); // max 1000, take oldest

                if (alertsToNotify == null)
                {
                    return alertsOccurred; // just wait ...
                }

                alertsOccurred.Alerts = alertsToNotify.ToArray();
                if (alertsOccurred.Alerts.Length != 0)
                {
                    // The array is ordered by DisplayTime, so the last element holds the latest
                    // time returned. The client passes it back as lastRequest.
                    alertsOccurred.MaxOccurredTime = alertsOccurred.Alerts[alertsOccurred.Alerts.Length - 1].DisplayTime; // take last occurred time
                }

                return alertsOccurred;
            }
        }

        // we need to clear cluster contribution sum: cluster alert: sum/average or average_with_weights
        public void OnNewTradeDay()
        {
            m_AlertsRtdListener.ResetClusterAlertsUpdateCount();
            lock (m_AlertsLockObj)
            {
                foreach (var cAl in m_ActiveAlerts.Values)
                {
                    if (cAl.IsClusterAlert)
                    {
                        // Only cluster alerts lose their previous cell values at the start of a
                        // new trade day. Other alerts keep theirs.
                        cAl.PrevCellsValues = new Dictionary<string, object>();
                    }
                }
            }
        }
    }
}
