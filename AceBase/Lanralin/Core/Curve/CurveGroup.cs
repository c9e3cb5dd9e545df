/*
 * Represents one yield-curve group built from the name/value props read from the curve file. The
 * constructor calls Process, which turns each prop id of the form yc_a or yc_b, then neto or
 * bruto, then an optional period, into a CurveFormulaInfo keyed by yield and period. It also
 * collects the distinct periods and tracks the span of those that parse as dates.
 */
using System;
using System.Collections.Generic;

namespace Lanralin.Core.Curve
{
    public class CurveGroup
    {
        private long m_Code;
        private string m_Caption;
        private Dictionary<string, CurveProp> m_CurvePropDictionary;
        private Dictionary<string, CurveFormulaInfo> m_CurveFormulaDictionary;
        private List<string> m_PeriodList;
        private List<string> m_FixedPeriodList;

        public CurveGroup(long code, string cap, Dictionary<string, CurveProp> props)
        {
            m_Code = code;
            m_Caption = cap;
            m_CurvePropDictionary = props;
            m_CurveFormulaDictionary = new Dictionary<string, CurveFormulaInfo>();
            m_PeriodList = new List<string>();
            m_FixedPeriodList = new List<string>();
            // These stay MinValue and MaxValue when no period parses as a date.
            FirstDate = DateTime.MinValue;
            LastDate = DateTime.MaxValue;
            if (m_CurvePropDictionary != null)
                Process();
        }

        public long Code { get { return m_Code; } }

        public string Caption
        {
            get { return m_Caption; }
            set { m_Caption = value; }
        }

        public DateTime FirstDate { get; private set; }

        public DateTime LastDate { get; private set; }

        public List<string> PeriodList { get { return m_PeriodList; } }
        public List<string> FixedPeriodList { get { return m_FixedPeriodList; } }

        /// <summary>
        /// Returns null for an unknown id; ids look like "neto_week".
        /// </summary>
        public CurveFormulaInfo GetFormulaInfo(string id)
        {
            if (m_CurveFormulaDictionary == null || !m_CurveFormulaDictionary.ContainsKey(id))
                return null;
            return m_CurveFormulaDictionary[id];
        }

        /// <summary>
        /// For example, props yc_a_neto_week = 1.2 and yc_b_neto_week = 0.3 give period "week" and
        /// formula "neto_week" with aCurv 1.2 and bCurv 0.3. The pattern is lower-case, matching
        /// the ids that were lower-cased when the props were parsed. Ids that do not match are
        /// ignored.
        /// </summary>
        private void Process()
        {
            m_CurveFormulaDictionary.Clear();
            m_PeriodList.Clear();
            if (m_CurvePropDictionary == null ||
                m_CurvePropDictionary.Count == 0)
                return;
            string pattern = @"^yc_(a|b)_(neto|bruto)_?(.*?)?$";
            Dictionary<string, string> periodSeen = new Dictionary<string, string>();
            foreach (CurveProp cp in m_CurvePropDictionary.Values)
            {
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(cp.Id, pattern);
                if (m.Success)
                {
                    bool isAcurve = (m.Groups[1].Value == "a");
                    string period = m.Groups[3].Value;
                    // An id with no period suffix, such as yc_a_bruto, is treated as "yesterday".
                    if (string.IsNullOrEmpty(period))
                        period = "yesterday";
                    // Each period is listed once, in the order the dictionary enumerates the
                    // props. Dated periods widen the FirstDate to LastDate range; the others go to
                    // FixedPeriodList.
                    if (!periodSeen.ContainsKey(period))
                    {
                        m_PeriodList.Add(period);
                        periodSeen.Add(period, period);
                        DateTime date;
                        if (DateTimeParser.TryParseExact(period, out date))
                        {
                            // The first date found sets both ends of the range.
                            if (FirstDate == DateTime.MinValue)
                            {
                                FirstDate = date;
                                LastDate = date;
                            }
                            if (date < FirstDate)
                                FirstDate = date;
                            if (date > LastDate)
                                LastDate = date;
                        }
                        else
                            m_FixedPeriodList.Add(period);
                    }
                    string cfid = CurveFormulaInfo.GetId(m.Groups[2].Value, period);
                    CurveFormulaInfo cfi;
                    if (m_CurveFormulaDictionary.ContainsKey(cfid))
                        cfi = m_CurveFormulaDictionary[cfid];
                    else
                    {
                        cfi = new CurveFormulaInfo(cfid);
                        // The formula takes the group caption as it is at this point; later
                        // changes to Caption do not reach it.
                        cfi.Name = this.Caption;
                        m_CurveFormulaDictionary.Add(cfid, cfi);
                    }
                    if (isAcurve)
                        cfi.aCurv = cp.Value;
                    else
                        cfi.bCurv = cp.Value;
                }
            }
        }
    }
}
