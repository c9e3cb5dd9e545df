/*
 * Holds the state of one alert: its parameters keyed by worksheet cell, its last condition result
 * and distance, and the previous value seen for each cell context. Parameters are added through
 * RegisterNewParameter. RegisterNewAlert then records the template and result and takes a snapshot
 * of the parameters sorted by Id, so parameters added later do not appear in ParamsSorted until
 * RegisterNewAlert runs again. SetPrevValue stores a new value for a context and returns the one
 * it replaces.
 */
using System;
using System.Collections.Generic;

namespace Lanralin.Core.SpreadSheet
{
    public class AlertFuncsGroup
    {
        private Dictionary<Lanralin.SpreadSheet.CellLocation, AlertParameter> m_ParamsByCell;
        private List<AlertParameter> m_ParamsSorted;
        protected Dictionary<string, object> m_PrevCellsValues = new Dictionary<string, object>();


        public AlertFuncsGroup()
        {
            m_ParamsByCell = new Dictionary<Lanralin.SpreadSheet.CellLocation, AlertParameter>();
            // NeedToRegister starts true for a new group; nothing in this class sets it back to
            // false.
            NeedToRegister = true;
            ClusterCondition = null;
        }

        internal bool NeedToRegister { get; set; }

        public bool IsActive 
        {
            get
            {
                // An alert counts as active once it has at least one parameter or a non-empty
                // cluster condition, so a newly built group is inactive.
                return (m_ParamsByCell.Count > 0 || !string.IsNullOrEmpty(ClusterCondition));
            }
        }

        public AlertTemplateInfo TemplateInfo { get; private set; }

        public Dictionary<string, object> PrevCellsValues
        {
            get { return m_PrevCellsValues; }
            internal set { m_PrevCellsValues = value; }
        }

        public bool? Value { get; internal set; }

        public double ValDistance { get; internal set; }

        public string ClusterCondition { get; internal set; }

        public bool IsCluster
        {
            get { return TemplateInfo != null && TemplateInfo.IsCluster; }
            // Until RegisterNewAlert has set TemplateInfo, setting IsCluster does nothing and
            // reading it gives false.
            internal set
            {
                if (TemplateInfo != null)
                    TemplateInfo.IsCluster = value;
            }
        }

        internal List<AlertParameter> ParamsSorted
        {
            // Null until RegisterNewAlert has run.
            get { return m_ParamsSorted; }
        }

        internal void RegisterNewAlert(Lanralin.SpreadSheet.CellLocation cell, bool? conditionValue, double valDistance, AlertTemplateInfo templateInfo)
        {
            TemplateInfo = templateInfo;
            Value = conditionValue;
            ValDistance = valDistance;
            // The dictionary values are copied into a new list, so later changes to m_ParamsByCell
            // do not alter this snapshot; lists of two or more are ordered by Id.
            m_ParamsSorted = new List<AlertParameter>(m_ParamsByCell.Values);
            if (m_ParamsSorted.Count > 1)
            {
                m_ParamsSorted.Sort(delegate(AlertParameter t1, AlertParameter t2) { return t1.Id.CompareTo(t2.Id); });
            }
        }

        internal void RegisterNewParameter(Lanralin.SpreadSheet.CellLocation cell, AlertParameter parm)
        {
            AlertParameter parmExisting;
            // A parameter equal to the one already stored for the cell is left in place; otherwise
            // the new one replaces it, so each cell holds at most one parameter.
            if (m_ParamsByCell.TryGetValue(cell, out parmExisting) && parmExisting != null && parmExisting.Equals(parm))
            {
                //existing parm is the same as the new one - nothing to do
                return;
            }

            
            m_ParamsByCell[cell] = parm;
        }

        public void SetParamsFormula(Lanralin.SpreadSheet.Workbook m_Workbook)
        {
           foreach (KeyValuePair<Lanralin.SpreadSheet.CellLocation, AlertParameter> paramAndCell in m_ParamsByCell)
            {
                // Formulas are read from the workbook's active sheet, so the right sheet must be
                // active when this is called.
                paramAndCell.Value.Formula = m_Workbook.ActiveSheetData.GetCellFormula(paramAndCell.Key);
            }
        }

        internal AlertParameter GetParameterById(string paramId)
        {
            Lanralin.SpreadSheet.CellLocation cell;
            // A parameter Id is a cell label and is parsed into the cell key used by
            // m_ParamsByCell; an Id that is not a valid label throws.
            if(!Lanralin.SpreadSheet.CellLocation.TryParse(paramId, out cell))
            {
                throw new AceException(string.Format("Bad parametr -id is not invalid cell label.{0}", paramId));
            }

            AlertParameter parm;
            if (!m_ParamsByCell.TryGetValue(cell, out parm) && parm == null)
            {
                throw new AceException (string.Format("Parameter Id {0} not exists in temaplate",paramId));
            }
            return parm;
        }

        public void SetValue(bool? boolVal, double valDistance)
        {
            Value = boolVal;
            ValDistance = valDistance;
        }

        public object SetPrevValue(string cellContext, object value)
        {
            if (string.IsNullOrEmpty(cellContext))
                return null;
            if (m_PrevCellsValues == null)
            {
                m_PrevCellsValues =  new Dictionary<string, object>();
            }
            object prevVal;
            if (!m_PrevCellsValues.TryGetValue(cellContext, out prevVal))
            {
                // A context seen for the first time reports an empty string as its previous value.
                // For example, SetPrevValue("c", 5) returns "" and a following SetPrevValue("c",
                // 7) returns 5.
                prevVal = string.Empty;
            }
            m_PrevCellsValues[cellContext] = value;

            return prevVal;
        }

        public bool AnyPrevValue
        {
            get
            {
                return (m_PrevCellsValues != null && m_PrevCellsValues.Count > 0);
            }
        }
    }
}
