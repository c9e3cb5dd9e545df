/*
 * Holds one historical curve formula, looked up through the CurveDataManager singleton from the
 * curve group of a group code, using a key built from the yield kind and period. Setting GroupCode
 * reloads the group and the formula. Setting Period or YieldKind selects the formula again and
 * raises DataChanged. While SuspendCalculation is true, GetCurve does nothing, which is how the
 * constructor assigns all three keys before doing one lookup. GetCurveString renders the selected
 * formula as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solvelin.Ace;


namespace Lanralin.Core.Curve
{
    public class HistCurveMath : MziObjectNoId, ICurveMath
    {
        #region private frlds implementation

        /// <summary>
        /// Set by SetCurveGroup; once that has run it is never null, because a placeholder group is
        /// created when the lookup finds nothing.
        /// </summary>
        private CurveGroup m_CurveGroup;

        /// <summary>
        /// Kept non-null by the constructors and GetCurve, so CurveFormula and GetCurveString can
        /// read it without checks.
        /// </summary>
        private CurveFormulaInfo m_CurveFormulaInfo;


        /// <summary>
        /// While true, GetCurve returns at once and leaves the current formula in place; the
        /// property setters still raise DataChanged.
        /// </summary>
        private bool m_SuspendCalculation;

        private string m_Period;
        private long m_GroupCode;
   
        /// <summary>
        /// Net maps to the key "neto" in GetCurve; every other value maps to "bruto".
        /// </summary>
        private CurveYieldKind m_YieldKind;

        
        #endregion

		private string m_Caption;

        #region ctors

        /// <summary>
        /// The group stays null until GroupCode is assigned, so any GetCurve call before then keeps
        /// this empty formula.
        /// </summary>
        public HistCurveMath()
        {
            m_CurveFormulaInfo = new CurveFormulaInfo("");
        }
        public HistCurveMath(long gcode, CurveYieldKind yield, string period)
        {
            // Suspension stops the GroupCode and Period setters from looking up a formula while
            // the keys are only partly assigned. The group and formula are then resolved once
            // below, using the final values.
            SuspendCalculation = true;
            GroupCode = gcode;
            YieldKind = yield;
            Period = period;
            SuspendCalculation = false;
            SetCurveGroup(gcode);
            GetCurve();
        }
        #endregion

        #region IMziObject members
        public bool SuspendCalculation
        {
            get { return m_SuspendCalculation; }
            set { m_SuspendCalculation = value; }
        }
        #endregion


        #region Properties
        [Saveable]
        public string Period
        {
            get { return m_Period; }
            set
            {
                // Assigning the same period again skips both the lookup and the DataChanged event.
                if (m_Period == value) return;
                m_Period = value;
                GetCurve();
                OnDataChanged();
            }
        }
        [Saveable]
        public long GroupCode
        {
            get { return m_GroupCode; }
            set
            {
                // There is no equality check and no DataChanged here, so every assignment reloads
                // the group and the formula.
                m_GroupCode = value;
                SetCurveGroup(m_GroupCode);
                GetCurve();
            }
        }

        /// <summary>
        /// Takes the caption from the group found by the manager. When none is found, it builds an
        /// empty group whose caption is the code as text, while m_Caption stays "". For example, an
        /// unknown code 42 gives a group captioned "42" and an empty Caption.
        /// </summary>
        private void SetCurveGroup(long gcode)
        {
            CurveDataManager dm = CurveDataManager.Instance;
            string caption = "";
            m_CurveGroup = dm.GetCurveGroup(gcode);

            if (m_CurveGroup != null)
                caption = m_CurveGroup.Caption;
            else
                m_CurveGroup = new CurveGroup(gcode, "" + gcode, new Dictionary<string, CurveProp>());

            m_Caption = caption;
        }

        /// <summary>
        /// Returns the group's formula for the yield/period key, renamed to the group caption
        /// followed by the period as converted by PeriodToHebrew. When there is no group or no
        /// formula, it returns an empty CurveFormulaInfo.
        /// </summary>
        private CurveFormulaInfo GetFormulaInfo(long gcode, string yield, string period)
        {
            CurveFormulaInfo curvformula = null;
            CurveDataManager dm = CurveDataManager.Instance;
            CurveGroup group = dm.GetCurveGroup(gcode);
            if (group != null)
            {
                string id = CurveFormulaInfo.GetId(yield, period);
                curvformula = group.GetFormulaInfo(id);
                if(curvformula != null)
                    curvformula.Name = string.Format("{0} {1}", group.Caption, dm.PeriodToHebrew(period));
            }
            if (curvformula == null)
                curvformula = new CurveFormulaInfo("");
            return curvformula;
        }

        /// <summary>
        /// Gets curve formula from the curve group
        /// according m_YieldKind and m_Period
        /// </summary>
        public void GetCurve()
        {
            if (SuspendCalculation) return;
            // An empty or null period falls back to "yesterday". For example, Net with no period
            // looks up GetId("neto", "yesterday").
            string period = m_Period;
            if (String.IsNullOrEmpty(m_Period))
                period = "yesterday";
            string yield = "bruto";
            if (m_YieldKind == CurveYieldKind.Net) yield = "neto";
            string id = CurveFormulaInfo.GetId(yield, period);

            if (m_CurveGroup != null)
                m_CurveFormulaInfo = m_CurveGroup.GetFormulaInfo(id);

            // The group had no formula under this key, so an empty one replaces null.
            if (m_CurveFormulaInfo == null)
                m_CurveFormulaInfo = new CurveFormulaInfo("");
        }

        #endregion

        #region Events
        private void OnDataChanged()
        {
            if (DataChanged != null)
                DataChanged(this, EventArgs.Empty);
        }
        public event EventHandler DataChanged;
        #endregion

        #region ICurveMath members

        public CurveFormulaInfo CurveFormula
        {
            get { return m_CurveFormulaInfo; }
        }

        [Saveable]
        public CurveYieldKind YieldKind
        {
            get { return m_YieldKind; }
            set
            {
                if ( m_YieldKind == value) return;
                m_YieldKind = value;
                GetCurve();
                OnDataChanged();
            }
        }
 
        /// <summary>
        /// If either coefficient is NaN, this returns the formula's Name. Otherwise it uses up to
        /// four decimals; for example, a = 1.23456 and b = 0.5 give "1.2346 + ln(x) * 0.5".
        /// </summary>
        public string GetCurveString()
        {
            if (Double.IsNaN(m_CurveFormulaInfo.bCurv) || Double.IsNaN(m_CurveFormulaInfo.aCurv))
                return m_CurveFormulaInfo.Name;
            return String.Format("{0:0.####} + ln(x) * {1:0.####}", m_CurveFormulaInfo.aCurv, m_CurveFormulaInfo.bCurv);
        }

        public CurveMathKind Kind { get {return CurveMathKind.HistoricalCurve;}}

        [Saveable]
        public string Caption
        {
            get { return m_Caption; }
            set { m_Caption = value; }
        }
        #endregion
    }
}
