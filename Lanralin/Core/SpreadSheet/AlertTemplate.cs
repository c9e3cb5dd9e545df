using System;
using System.Collections.Generic;
using Lanralin.SpreadSheet;

namespace Lanralin.Core.SpreadSheet
{
    /// <summary>
    /// An alert template: a sheet file whose NEWALERT cell holds the alert's condition and whose
    /// AlertParam* cells hold its parameters. Opening it calculates the sheet once to register them
    /// (SpreadFuncsExecuter4Alert). An alert is evaluated on the sheet with its item as the active
    /// item and its parameter values in the parameter cells; the items and fields the sheet reads
    /// are handed to the session's AlertsRtdListener, which reports their changes.
    /// An alert occurs when its condition turns true; in change mode, whenever it is true at a
    /// check. An alert with a checks interval is checked every that many seconds (as well as on
    /// data changes when it alerts immediately).
    /// </summary>
    public class AlertTemplate
    {
        private ICoreServer m_CoreServ;
        private string m_SessionId;
        private AlertsRtdListener m_Listener;
        private string m_Name;
        private string m_FilePath;
        private Workbook m_Workbook;
        private SpreadFuncsExecuter4Alert m_Executer;
        private List<AlertParameter> m_Params = new List<AlertParameter>();

        public AlertTemplate(ICoreServer coreServ, string sessionId, AlertsRtdListener listener, string name, string filePath)
        {
            m_CoreServ = coreServ;
            m_SessionId = sessionId;
            m_Listener = listener;
            m_Name = name;
            m_FilePath = filePath;
        }

        public AlertTemplateInfo Info { get; private set; }

        /// <summary>
        /// False (logged) when the file does not load or holds no NEWALERT.
        /// </summary>
        public bool Open()
        {
            m_Executer = new SpreadFuncsExecuter4Alert(m_CoreServ, m_SessionId);
            m_Workbook = new Workbook(m_Executer);
            m_Executer.Workbook = m_Workbook;
            if (!m_Workbook.LoadFromFile(m_FilePath))
                return false;

            m_Workbook.RecalculateSheets();
            AlertFuncsGroup group = m_Executer.AlertFuncsGroup;
            group.NeedToRegister = false;
            if (group.TemplateInfo == null)
            {
                AceLogger.WriteError("Alert template {0} has no NEWALERT cell", m_FilePath);
                return false;
            }
            group.IsCluster = !string.IsNullOrEmpty(group.ClusterCondition);
            Info = group.TemplateInfo;
            Info.Name = m_Name;
            if (group.ParamsSorted != null)
                m_Params = group.ParamsSorted;
            return true;
        }

        /// <summary>
        /// Evaluates a loaded alert; true when it is alerted.
        /// </summary>
        public bool InitAlertAndEval(Alert alert)
        {
            alert.TemplateInfo = Info;
            bool? val = Eval(alert);
            if (val == true)
                Occurred(alert);
            return val == true;
        }

        /// <summary>
        /// Checks the alert after a data change or at its check time; true when it occurred.
        /// </summary>
        public bool CheckAlert(Alert alert, bool forCurrent, bool fromTimer)
        {
            alert.NextCheckTime = alert.ChecksInterval > 0 ? DateTime.Now.AddSeconds(alert.ChecksInterval) : null;
            if (!fromTimer && !alert.AlertImmediate)
                return false;
            bool? prev = alert.CondVal;
            bool? val = Eval(alert);
            if (val != true || (prev == true && !Info.ChangeMode))
                return false;
            Occurred(alert);
            return true;
        }

        /// <summary>
        /// Evaluates the alert to refresh its data (condition, distance, item caption).
        /// </summary>
        public void RefreshAlert(Alert alert, bool forCurrent)
        {
            Eval(alert);
        }

        /// <summary>
        /// Sets the template's parameters with their default values and evaluates.
        /// </summary>
        public void ResetAlert(Alert alert)
        {
            alert.ParamsList = new List<AlertParameter>();
            foreach (AlertParameter tp in m_Params)
                alert.ParamsList.Add(CopyParam(tp, tp.Value));
            alert.PrevCellsValues = new Dictionary<string, object>();
            Eval(alert);
        }

        /// <summary>
        /// Gives the alert's parameters the template's formulas, captions and properties, open for
        /// editing.
        /// </summary>
        public void MakeAlertAsEditable(Alert alert)
        {
            var list = new List<AlertParameter>();
            foreach (AlertParameter tp in m_Params)
            {
                AlertParameter ap = alert.ParamsList == null ? null : alert.ParamsList.Find(p => p.Id == tp.Id);
                AlertParameter ep = CopyParam(tp, ap != null ? ap.Value : tp.Value);
                ep.ValueReadOnly = false;
                list.Add(ep);
            }
            alert.ParamsList = list;
        }

        /// <summary>
        /// For an alert the client edits: its parameter values resolved again when asked, then
        /// evaluated and opened for editing.
        /// </summary>
        public void RefreshAlert4Edit(Alert alert, bool refreshParams)
        {
            if (refreshParams && alert.ParamsList != null)
            {
                foreach (AlertParameter ap in alert.ParamsList)
                {
                    AlertParameter tp = m_Params.Find(p => p.Id == ap.Id);
                    if (tp != null)
                        ap.Properties = tp.Properties;
                    if (ap.Value != null)
                        m_Executer.SetParamWithRtData(ap);
                }
            }
            Eval(alert);
            MakeAlertAsEditable(alert);
        }

        private AlertParameter CopyParam(AlertParameter tp, object value)
        {
            var p = new AlertParameter(tp.Id, tp.ParameterKind, value, tp.Caption, tp.Formula, tp.Properties);
            p.Formatter = tp.Formatter;
            return p;
        }

        private void Occurred(Alert alert)
        {
            alert.OccurTime = DateTime.Now;
            alert.Message = string.IsNullOrEmpty(alert.ItemCaption) ? alert.BaseCaption : alert.ItemCaption + ": " + alert.BaseCaption;
        }

        /// <summary>
        /// Calculates the sheet for the alert and keeps the result on it.
        /// </summary>
        private bool? Eval(Alert alert)
        {
            AlertFuncsGroup group = m_Executer.AlertFuncsGroup;
            lock (m_Workbook)
            {
                m_Executer.ActiveItem = string.IsNullOrEmpty(alert.ItemId) ? Item.Empty : new Item(alert.ItemId);
                m_Executer.SetPrevValuesCollection(alert.PrevCellsValues);
                IWorksheet sheet = m_Workbook.ActiveSheetData;
                // the alert's parameter values stand in the parameter cells while it is calculated
                foreach (AlertParameter tp in m_Params)
                {
                    AlertParameter ap = alert.ParamsList == null ? null : alert.ParamsList.Find(p => p.Id == tp.Id);
                    sheet.SetCellValue(m_Executer.ParseCellContext(tp.Id), ap != null && ap.Value != null ? ap.Value4Sheet : tp.Value4Sheet);
                }
                m_Executer.CacheItemsToListen();
                try
                {
                    group.SetValue(null, 0);
                    m_Workbook.RecalculateSheets();
                }
                finally
                {
                    List<Tuple<Item, Field>> items = m_Executer.GetItemsToListen();
                    foreach (AlertParameter tp in m_Params)
                        sheet.SetCellFormula(m_Executer.ParseCellContext(tp.Id), tp.Formula);
                    m_Listener.SetListen(alert.Id, items);
                }

                if (!string.IsNullOrEmpty(group.ClusterCondition))
                {
                    alert.ClusterCondition = group.ClusterCondition;
                    m_Listener.SetListen(alert.Id, alert.ClusterCondition);
                }
                alert.CondVal = group.Value;
                alert.ValueDistance = group.ValDistance;
                alert.LastRefreshTime = DateTime.Now;
                alert.BaseCaption = Info.AlertMessage;
                ItemInfo ii = string.IsNullOrEmpty(alert.ItemId) ? null : m_CoreServ.GetItemInfo(alert.ItemId, m_SessionId);
                alert.ItemCaption = alert.IsClusterAlert ? m_Listener.GetAlertItemCaption(alert) : ii != null ? ii.Name : alert.ItemId;
                return group.Value;
            }
        }
    }
}
