/*
 * Holds the a and b coefficients and a value range for one yield kind and period of a curve group,
 * identified by an id built with GetId. CurveGroup creates one instance per id and fills aCurv and
 * bCurv while it parses props.
 */
using System;

namespace Lanralin.Core.Curve
{
    public class CurveFormulaInfo : ICloneable
    {
        private string m_Id;
        private string m_Name;

        private double m_aCurv;
        private double m_bCurv;
        private double m_MinValue;
        private double m_MaxValue;

        public CurveFormulaInfo(string id)
        {
            m_Id = id;
            ResetData();
        }

        public string Id { get { return m_Id; } }

        /// <summary>
        /// Falls back to Id when no name has been set.
        /// </summary>
        public string Name { get { return string.IsNullOrEmpty(m_Name) ? m_Id : m_Name; } set { m_Name = value; } }

        public double aCurv { get { return m_aCurv; } set { m_aCurv = value; } }

        public double bCurv { get { return m_bCurv; } set { m_bCurv = value; } }

        public double MinValue { get { return m_MinValue; } set { m_MinValue = value; } }

        public double MaxValue { get { return m_MaxValue; } set { m_MaxValue = value; } }

        /// <summary>
        /// For example, ("neto", "week") gives "neto_week", the key CurveGroup uses.
        /// </summary>
        public static string GetId(string yield, string period) { return yield + "_" + period; }

        public void ResetData()
        {
            m_aCurv = 0;
            m_bCurv = 0;
            m_MinValue = 0;
            m_MaxValue = 0;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
        /// <summary>
        /// Name is copied through its getter, so a clone of an unnamed instance stores the Id as
        /// its name; the visible Name is the same.
        /// </summary>
        public CurveFormulaInfo Clone()
        {
            return new CurveFormulaInfo(m_Id) { Name = this.Name, aCurv = this.aCurv, bCurv = this.bCurv, MinValue = this.MinValue, MaxValue = this.MaxValue };
        }
    }
}
