/*
 * Fits the curve yield = a + b·ln(x) to trade points that stream in through a ClientCluster
 * created by an ICoreClient. SetCluster creates and registers the cluster, sets its columns and
 * resets the gross and net formula objects. Cluster updates and most property changes then call
 * CalculateCurv. CalculateCurv rebuilds TradePoints from the cluster items, filters them, and fits
 * them by weighted least squares in CalcCurvElements. The result goes into the formula object for
 * the current YieldKind. SuspendCalculation blocks CalculateCurv and is copied into the cluster's
 * Enabled flag. A core client must be present before any cluster can be created.
 */
using System;
using System.Collections.Generic;
using Lanralin;
using Lanralin.CoreClient;
using Solvelin.Ace;

namespace Lanralin.Core.Curve
{
    /// <summary>
    /// Calulates curve formula arrording trade points
    /// </summary>
    public class TradeCurveMath : MziObjectNoId, ICurveMath,IClusterUser
    {
        #region private flds implementation
        /// <summary>
        /// Copied into m_Cluster.Enabled (inverted) by the property setter and by SetCluster.
        /// </summary>
        private bool m_SuspendCalculation;

        /// <summary>
        /// Curv group code
        /// </summary>
        private long m_GroupCode;
        
        /// <summary>
        /// Core client to connect to. Could be set by owner externally
        /// </summary>
        private ICoreClient m_CoreClient;
        
        
        /// <summary>
        /// Kept even when no core client exists yet, so that SetCluster() can create the cluster
        /// later from it.
        /// </summary>
        private string m_ClusterString;
        /// <summary>
        /// The cluster constucting the garp period yields
        /// </summary>
        private ClientCluster m_Cluster;
        /// <summary>
        /// True only after SetClusterFields succeeded for the current cluster; SetCluster() and
        /// SetCluster(ClientCluster) use it to skip repeated setup.
        /// </summary>
        private bool m_ClusterInitOk;
        /// <summary>
        /// To account the volume for the curv calculation
        /// </summary>
        private bool UseVolume;

        /// <summary>
        /// When null, every trade point gets volume 1.
        /// </summary>
        private Field m_VolField;

        /// <summary>
        /// Stored in days; CalculateCurv divides it by 365 to compare with YearsToExpire. The two
        /// flags below decide whether it trims the displayed range, the fitted points, or both.
        /// </summary>
        private int m_MinimumExpDays;
        private bool m_UseMinExpDaysDisplay;
        private bool m_UseMinExpDaysCalc;
        /// <summary>
        /// Changing this recalculates the curve, while DisplayPointsLabels only stores its value.
        /// </summary>
        private bool m_DisplayTradePoints;
        private bool m_DisplayPointsLabels;
        /// <summary>
        /// Sum of the volumes of the accepted points divided by their count, recomputed by every
        /// UpdateTradePointsInfo. For example, volumes 100 and 300 give 200.
        /// </summary>
        private double m_VolAvg;

        /// <summary>
        /// Cleared and refilled by each UpdateTradePointsInfo, then sorted by CurveTradeItemInfo's
        /// ordering; TradePoints hands out this same list.
        /// </summary>
        private List<CurveTradeItemInfo> m_TradePoints = new List<CurveTradeItemInfo>();
        /// <summary>
        /// Calculated gross curve formula from the cluster/search
        /// </summary>
        private CurveFormulaInfo m_GrossCurveItem;
        /// <summary>
        /// Both formula objects are replaced in SetCluster. Only the one that matches YieldKind
        /// receives coefficients in CalculateCurv.
        /// </summary>
        private CurveFormulaInfo m_NetCurveItem;
        private CurveYieldKind m_YieldKind;

        #endregion

        private string m_Caption;

        #region ctors

        /// <summary>
        /// Without a cluster IsValid is false, so CalculateCurv does nothing until a cluster is
        /// set.
        /// </summary>
        public TradeCurveMath()
        {
            m_GrossCurveItem = new CurveFormulaInfo("");
            m_NetCurveItem = new CurveFormulaInfo("");
        }

        public TradeCurveMath(long gcode, string clusterString, ICoreClient coreClient)
        {
            // Suspension makes the cluster created below start disabled and makes the
            // CalculateCurv calls from SetCluster and the setters return false. The curve is first
            // computed once suspension ends and a cluster update arrives or a property changes.
            SuspendCalculation = true;
            m_CoreClient = coreClient;

            m_GroupCode = gcode;
            SetCluster(clusterString);

			YieldKind = CurveYieldKind.Gross;
            // m_VolField is still null here, so this assignment stops at the setter's guard.
            VolField = null;

            SuspendCalculation = false;
        }
        #endregion

        #region Events implementation
        private void OnDataChanged()
        {
            if (DataChanged != null)
                DataChanged(this, EventArgs.Empty);
        }
        public event EventHandler DataChanged;

        #region IClusterUser contx members
        /// <summary>
        /// These IClusterUser callbacks have empty bodies.
        /// </summary>
        public void OnClusterId(string clusterId) { }
        public void OnAccountName(string context) { }
        #endregion

        public event EventHandler CaptionChanged;
        private void OnCaptionChanged()
        {
            if (CaptionChanged != null)
                CaptionChanged(this, EventArgs.Empty);
        }

        public event EventHandler TradeYieldsUpdated;
        private void OnTradeYieldsUpdated()
        {
            if (TradeYieldsUpdated != null)
                TradeYieldsUpdated(this, EventArgs.Empty);
        }
        #endregion

        #region Properties implemebntation

        public bool SuspendCalculation
        {
            get { return m_SuspendCalculation; }
            set {
                // Only records the flag and enables or disables the cluster; clearing it does not
                // recalculate by itself.
                m_SuspendCalculation = value;
                if (m_Cluster != null) m_Cluster.Enabled = !m_SuspendCalculation;
            }
        }

        #region Properties
        [Saveable]
        public long GroupCode
        {
            get { return m_GroupCode; }
            set
            {
                // Stored only; the shown code does not use it for the cluster or the curve.
                m_GroupCode = value;
            }
        }

        public ICoreClient CoreClient
        {
            get { return m_CoreClient; }
            set
            {
                // A null assignment is ignored, so an existing client is never cleared here.
                if (value == null) return;
                m_CoreClient = value;
            }
        }

        [Saveable]
        public string ClusterString
        {
            get
            {
                return m_ClusterString;
            }
            set
            {
                if (m_ClusterString == value)
                    return;
                SetCluster(value);
            }
        }

        public ClientCluster Cluster
        {
            get { return m_Cluster; }
            set
            {
                SetCluster(value);
            }
        }

        /// <summary>
        /// Retries setup from the stored string, for example after a CoreClient was supplied once
        /// the string was already set. It does nothing when the current cluster is already set up.
        /// </summary>
        public void SetCluster()
        {
            if (m_ClusterInitOk) return;
            SetCluster(m_ClusterString);
        }
        public void SetCluster(string clusterString)
        {
            // Null is stored as "".
            if (clusterString == null) clusterString = "";
            m_ClusterString = clusterString;

            // With no client only the string is kept; the existing cluster stays untouched.
            if (this.CoreClient == null) return;
            SetCluster(this.CoreClient.CreateCluster(clusterString, this));
        }

        /// <summary>
        /// Runs in this order: unregister the old cluster, check ownership, register the new one,
        /// reset the caption and formulas, set the columns while the cluster is disabled, request a
        /// new cluster id, restore Enabled, and recalculate. Passing the same cluster again repeats
        /// the setup only if it failed before.
        /// </summary>
        private void SetCluster(ClientCluster cluster)
        {
            if (m_Cluster == cluster && m_ClusterInitOk)  
                return;

            m_ClusterInitOk = false;
            if(m_Cluster != null)
                m_CoreClient.UnRegisterCluster(m_Cluster);
                
            m_Cluster = cluster;
            if (m_Cluster != null)
            {
                // CreateCluster is given this object as the user, so any other owner is rejected.
                // By this point the old cluster is already unregistered and m_Cluster already
                // replaced.
                if (m_Cluster.Owner != this)
                {
                    AceLogger.WriteError("TradeCurveMath Invalid cluster owner");
                    throw new AceException("TradeCurveMath Invalid cluster owner");
                }
                m_Cluster.Enabled = !m_SuspendCalculation;
                m_CoreClient.RegisterCluster(m_Cluster, false);
            }
            
            // The caption, id and fresh formula objects are set even when the cluster is null, so
            // earlier coefficients are dropped. The caption is written to the field directly, so
            // CaptionChanged is not raised.
            m_Caption = CurveDataManager.Instance.GetClusterCaption(m_Cluster);
            string id = CurveDataManager.Instance.GetClusterId(m_Cluster);
            m_GrossCurveItem = new CurveFormulaInfo(id);
            m_NetCurveItem = new CurveFormulaInfo(id);
            // Names only the formula object for the current YieldKind.
            CurveFormula.Name = m_Caption;
            
            if (m_Cluster != null)
            {
                m_Cluster.HeadersOption.Add("none");
                m_Cluster.HeadersOption.Add("nototal");
                // Holds the Enabled value from before setup, which is restored after the fields
                // and the new cluster id are set.
                bool suspended = m_Cluster.Enabled;
                m_Cluster.Enabled = false;
                m_ClusterInitOk = SetClusterFields();
                if (!m_ClusterInitOk)
                {
                    Lanralin.Logger.WriteInfo("CurveMath.SetCluster(): fail to set fields for {0}",m_Cluster.ToString());
                }
                m_Cluster.GetNewClusterId(true);
                m_Cluster.Enabled = suspended;
            }

            // Returns false without work while suspended or when no cluster is set.
            CalculateCurv();
        }

        /// <summary>
        /// Unregisters from the core client but keeps m_Cluster set.
        /// </summary>
        public void UnRegisterCluster()
        {
            if (m_Cluster != null)
                m_CoreClient.UnRegisterCluster(m_Cluster);

        }


        [Saveable]
        public Field VolField
        {
            get { return m_VolField; }
            set
            {
                // Treats two fields with the same Symbol as equal. For example, assigning a
                // different Field object with the same symbol keeps the old one and does not
                // recalculate.
                if ((m_VolField == null && value == null) || m_VolField != null && value != null && m_VolField.Symbol == value.Symbol) return;
                m_VolField = value;
                // UseVolume is true exactly when a volume field is set.
                UseVolume = m_VolField != null;
                CalculateCurv();
            }
        }


        [Saveable]
        public int MinimumExpDays
        {
            get { return m_MinimumExpDays; }
            set
            {
                if (m_MinimumExpDays == value) return;
                m_MinimumExpDays = value;
                CalculateCurv();
            }
        }
        [Saveable]
        public bool UseMinExpDaysDisplay
        {
            get { return m_UseMinExpDaysDisplay; }
            set
            {
                if (m_UseMinExpDaysDisplay == value) return;
                m_UseMinExpDaysDisplay = value;
                CalculateCurv();
            }
        }
        [Saveable]
        public bool UseMinExpDaysCalc
        {
            get { return m_UseMinExpDaysCalc; }
            set
            {
                if (m_UseMinExpDaysCalc == value) return;
                m_UseMinExpDaysCalc = value;
                CalculateCurv();
            }
        }

        [Saveable]
        public bool DisplayTradePoints
        {
            get { return m_DisplayTradePoints; }
            set
            {
                if (m_DisplayTradePoints == value) return;
                m_DisplayTradePoints = value;
                CalculateCurv();
            }
        }
        [Saveable]
        public bool DisplayPointsLabels
        {
            get { return m_DisplayPointsLabels; }
            set
            {
                if (m_DisplayPointsLabels == value) return;
                m_DisplayPointsLabels = value;
            }
        }

        /// <summary>
        /// Duration field used as x: net duration for Net, gross duration for any other kind.
        /// </summary>
        public FieldInfo XField
        {
            get
            {
                if (YieldKind == CurveYieldKind.Net)
                    return CurveDataManager.Instance.NetDurField;
                return CurveDataManager.Instance.GrossDurField;
            }
        }

        /// <summary>
        /// Yield field used as y, chosen by the same Net/gross rule as XField.
        /// </summary>
        public FieldInfo YieldField
        {
            get
            {
                if (YieldKind == CurveYieldKind.Net)
                    return CurveDataManager.Instance.NetYieldField;
                return CurveDataManager.Instance.GrossYieldField;
            }
        }

        public List<CurveTradeItemInfo> TradePoints
        {
            get { return m_TradePoints; }
        }
        #endregion

        #endregion

        /// <summary>
        /// Only checks for a cluster; the core client and the fields are not checked.
        /// </summary>
        private bool IsValid()
        {
            return m_Cluster != null;
        }

        /// <summary>
        /// Fails when there is no cluster or client, or when the manager has no redemption date
        /// field. Otherwise it replaces all columns with ten fields in a fixed order and clears the
        /// query. Returns whether the columns were set.
        /// </summary>
        private bool SetClusterFields()
        {
            if (m_Cluster == null || m_CoreClient == null) return false;
            if (CurveDataManager.Instance.RedemptionDateField == null)
                return false;
            m_Cluster.Columns.Clear();
            m_Cluster.AddField(CurveDataManager.Instance.RedemptionDateField);
            m_Cluster.AddField(CurveDataManager.Instance.RateDateField);
            m_Cluster.AddField(CurveDataManager.Instance.GrossYieldField);
            m_Cluster.AddField(CurveDataManager.Instance.NetYieldField);
            m_Cluster.AddField(CurveDataManager.Instance.GrossDurField);
            m_Cluster.AddField(CurveDataManager.Instance.NetDurField);
            m_Cluster.AddField(CurveDataManager.Instance.VolumeTodayField);
            m_Cluster.AddField(CurveDataManager.Instance.VolumeYesterdayField);
            m_Cluster.AddField(CurveDataManager.Instance.VolumeWeekField);
            m_Cluster.AddField(CurveDataManager.Instance.VolumeMonthField);
            m_Cluster.Query = null;
            return true;
        }

        /// <summary>
        /// Years from the rate date to redemption, using 365-day years. Today is used when there is
        /// no rate date field or its value cannot be parsed. For example, a redemption 730 days
        /// after the rate date gives 2.0. An unparsable redemption date becomes DateTime.MinValue,
        /// which gives a large negative value.
        /// </summary>
        private double yearsToExpire(Item item)
        {
            DateTime exp = GetDateTimeValue(item, CurveDataManager.Instance.RedemptionDateField);
            DateTime srcdate = DateTime.Today;
            if (CurveDataManager.Instance.RateDateField != null)
            {
                srcdate = GetDateTimeValue(item, CurveDataManager.Instance.RateDateField);
            }
            if (srcdate == DateTime.MinValue) srcdate = DateTime.Today;
            return (exp - srcdate).TotalDays / 365;
        }

        /// <summary>
        /// Rebuilds TradePoints from the cluster's current items and sums the volumes of the points
        /// that CurveTradeItemInfo.IsValid accepts. It then averages them, sorts the list and
        /// raises TradeYieldsUpdated. With no redemption date field it returns early with an empty
        /// list and no event.
        /// </summary>
        public void UpdateTradePointsInfo()
        {
            m_VolAvg = 0;
            m_TradePoints.Clear();
            //get all y durs
            if (CurveDataManager.Instance.RedemptionDateField == null)
                return;

            // Callers must ensure a cluster exists; CalculateCurv checks IsValid before calling
            // this.
            ItemList items = m_Cluster.GetItems();
            for (int nItem = 0; nItem < items.Count; nItem++)
            {
                CurveTradeItemInfo tradeitem = new CurveTradeItemInfo();
                Item item = items[nItem];
                tradeitem.Item = item;

                tradeitem.Name = this.CoreClient.GetItemName(item.Symbol);

                tradeitem.XValue = GetDoubleValue(item, XField);

                tradeitem.Yield = GetDoubleValue(item, YieldField);

                tradeitem.YearsToExpire = yearsToExpire(item);

                if (m_VolField != null)
                    tradeitem.Volume = GetDoubleValue(item, m_VolField);
                else
                    tradeitem.Volume = 1;

                if (tradeitem.IsValid())
                {
                    m_VolAvg += tradeitem.Volume;
                    m_TradePoints.Add(tradeitem);
                }
            }

            m_VolAvg /= m_TradePoints.Count;
            m_TradePoints.Sort();

            OnTradeYieldsUpdated();
        }

        
        /// <summary>
        /// Returns false when there is no cluster or calculation is suspended. Otherwise it refits
        /// and returns true unless a coefficient is NaN. A degenerate fit stores 0 and 0 and still
        /// returns true.
        /// </summary>
        public bool CalculateCurv()
        {
            if (!IsValid())
            {
                return false;
            }
            if (SuspendCalculation)
                return false;

            UpdateTradePointsInfo();
            
            bool first = false;
            double minExpDays = 0;
            double minExpDaysC = 0;
            // Minimum expiry converted to years. For example, 365 days gives 1.0; it stays 0 when
            // the flag is off.
            if (UseMinExpDaysDisplay)
                minExpDays = MinimumExpDays/365d;
            if (UseMinExpDaysCalc)
                minExpDaysC = MinimumExpDays/365d;

            List<double> XVals = new List<double>();
            List<double> YVals = new List<double>();
            List<double> Vvals = new List<double>();

            CurveFormulaInfo curveinfo = CurveFormula;
            for (int n = 0; n < m_TradePoints.Count; n++)
            {
                // The x range restarts at this point's XValue for the first point and for every
                // point that expires sooner than the display minimum. Later points then only widen
                // it.
                if (!first || m_TradePoints[n].YearsToExpire < minExpDays)
                {
                    curveinfo.MinValue = m_TradePoints[n].XValue;
                    curveinfo.MaxValue = m_TradePoints[n].XValue;
                    first = true;
                }
                else
                {
                    if (m_TradePoints[n].XValue < curveinfo.MinValue)
                        curveinfo.MinValue = m_TradePoints[n].XValue;
                    if (m_TradePoints[n].XValue > curveinfo.MaxValue)
                        curveinfo.MaxValue = m_TradePoints[n].XValue;
                }

                //top other limitation to calc
                if (m_TradePoints[n].YearsToExpire < minExpDaysC) continue;
                //to low volume
                if (m_TradePoints[n].Volume < 1) continue;
                //can't ln of zero
                if (m_TradePoints[n].XValue <= 0) continue;

                // x enters as ln(x), so a straight-line fit gives yield = a + b·ln(x).
                XVals.Add(Math.Log(m_TradePoints[n].XValue));
                YVals.Add(m_TradePoints[n].Yield);
                // CalcCurvElements weights a point by 1/V². With V = avg/volume, a point with
                // twice the average volume (V = 0.5) weighs 4; without a volume field all weights
                // are 1.
                if (UseVolume)
                    Vvals.Add(m_VolAvg / m_TradePoints[n].Volume);
                else
                    Vvals.Add(1);
            }

            // Raises the lower range bound to at least minExpDays, which is 0 unless the display
            // flag is on.
            if (curveinfo.MinValue < minExpDays)
                curveinfo.MinValue = minExpDays;

            double a;
            double b;
            CalcCurvElements(out a, out b, XVals, YVals, Vvals);

            // Coefficients go into the formula object for the current YieldKind, and DataChanged
            // is raised even when the fit returned 0 and 0.
            curveinfo.aCurv = a;
            curveinfo.bCurv = b;
            OnDataChanged();
            return !Double.IsNaN(curveinfo.bCurv) && !Double.IsNaN(curveinfo.aCurv);

        }


        /// <summary>
        /// Weighted least squares for y = a + b·x with weights w = 1/V². It uses the weighted mean
        /// x̄ = Σwx/Σw, b = Σw(x−x̄)y / Σw(x−x̄)², and a = (Σwy − b·Σwx)/Σw. Fewer than two points,
        /// zero total weight or identical x values give a = b = 0. For example, x = [0, 1] and y =
        /// [2, 4] with no weights give x̄ = 0.5, sxx = 0.5, b = 1/0.5 = 2 and a = (6 − 2)/2 = 2.
        /// </summary>
        public static void CalcCurvElements(out double a, out double b, List<double> XPoints, List<double> YPoints, List<double> VPoints)
        {
            a = b = 0;
            if (XPoints.Count < 2) return;
            int vnum = XPoints.Count;
            int n;
            double d, sx = 0, sy = 0, sw = 0, swx = 0, x0;
            double sxx = 0;
            if (VPoints != null)
            {
                swx = 0;
                for (n = 0; n < vnum; n++)
                {
                    d = 1 / (VPoints[n] * VPoints[n]);
                    swx += d;
                    sx += XPoints[n] * d;
                    sy += YPoints[n] * d;
                }
            }
            else
            {
                for (n = 0; n < vnum; n++)
                {
                    sx += XPoints[n];
                    sy += YPoints[n];
                }
                swx = vnum;
            }
            sw = sx / swx;

            if (VPoints != null)
            {
                for (n = 0; n < vnum; n++)
                {
                    // Dividing by V makes x0² equal w·(x−x̄)², and x0·y/V equal w·(x−x̄)·y.
                    x0 = (XPoints[n] - sw) / VPoints[n];
                    sxx += (x0) * (x0);
                    b += x0 * YPoints[n] / VPoints[n];
                }
            }
            else
            {
                for (n = 0; n < vnum; n++)
                {
                    x0 = XPoints[n] - sw;
                    sxx += x0 * x0;
                    b += x0 * YPoints[n];
                }
            }
            if (CurveDataManager.IsZero(swx) || CurveDataManager.IsZero(sxx))
            {
                b = 0;
                a = 0;
                return;
            }
            b = b / sxx;
            a = (sy - sx * b) / swx;
        }
        #region ICurveMath members
        /// <summary>
        /// Active curve formula calculated by trade list accordingly
        /// the yeild type
        /// </summary>
        public CurveFormulaInfo CurveFormula
        {
            get
            {
                if (YieldKind == CurveYieldKind.Net)
                    return m_NetCurveItem;
                return m_GrossCurveItem;
            }
        }

        public CurveFormulaInfo GrossCurveItem { get { return m_GrossCurveItem; } }
        public CurveFormulaInfo NetCurveItem { get { return m_NetCurveItem; } }
        
        public CurveYieldKind YieldKind
        {
            get { return m_YieldKind; }
            // The setter raises no event itself; DataChanged comes only from CalculateCurv, and
            // only if it runs.
            set
            {
                if ( m_YieldKind == value) return;
                m_YieldKind = value;
                CalculateCurv();
            }
        }
        /// <summary>
        /// Falls back to the Name when there is no cluster or a coefficient is NaN; the format
        /// matches HistCurveMath.
        /// </summary>
        public string GetCurveString()
        {
            if (!IsValid() || Double.IsNaN(CurveFormula.bCurv) || Double.IsNaN(CurveFormula.aCurv))
                return CurveFormula.Name;
            return String.Format("{0:0.####} + ln(x) * {1:0.####}", CurveFormula.aCurv, CurveFormula.bCurv);
        }

        public CurveMathKind Kind { get { return CurveMathKind.TradeCurve; } }


        [Saveable]
        public override string Caption
        {
            get { return m_Caption; }
            // Unlike SetCluster, which writes m_Caption directly, assigning here raises
            // CaptionChanged.
            set
            {
                if (m_Caption == value) return;
                m_Caption = value;
                OnCaptionChanged();
            }
        }


        #endregion

        #region IClusterUser implementation
        /// <summary>
        /// Clustr udpated event handler
        /// </summary>
        /// <param name="updates"></param>
        public void OnClusterUpdate(ClusterUpdates updates)
        {
            // Any non-empty update recomputes the whole curve from all items, not only the changed
            // cells.
            if (updates.RowsCount == 0 || updates.Cells.Count == 0)
                return;

            CalculateCurv();             
        }


        public void OnClusterItemsChanged()
        {
        }

        public void OnClusterError(string err)
        {
        }

        public void OnHierarchyChanged()
        {
        }
       
        /// <summary>
        /// Reads the cluster's last value as text, strips "%" and parses it with the current
        /// culture. For example, "3.5%" gives 3.5; a missing or unparsable value gives NaN.
        /// </summary>
        private double GetDoubleValue(Item item, Field field)
        {
            if (m_Cluster == null) return double.NaN;
            string valueString = m_Cluster.GetLastUpdatedValue(item, field);

            if (valueString == null) return double.NaN;
            valueString = valueString.Replace("%", "");
            double result;
            if(Double.TryParse(valueString, out result))
                return result; 
            return double.NaN;
        }

        /// <summary>
        /// Missing or unparsable values become DateTime.MinValue, which yearsToExpire treats as
        /// having no rate date.
        /// </summary>
        private DateTime GetDateTimeValue(Item item, Field field)
        {
            if (m_Cluster == null) return DateTime.MinValue;
            string valueString = m_Cluster.GetLastUpdatedValue(item, field);

            if (valueString == null) return DateTime.MinValue;
            DateTime result;
            if (DateTime.TryParse(valueString, out result))
                return result;
            return DateTime.MinValue;
        }
        
        #endregion


    }
}
