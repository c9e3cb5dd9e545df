/*
 * Stores four Nelson-Siegel curve parameters in one inner NSGroupParams object and computes a
 * zero-coupon yield at a given time from them. A second method raises e to that yield, read as a
 * percentage, times the time.
 */
using System;

namespace Lanralin.FinMath.Bond
{
    /// <summary>
    /// Nelson-Siegel 
    /// </summary>
    public class NSParms
    {

        /// <summary>
        /// All four properties read and write this one object, so it holds the only copy of the
        /// parameters.
        /// </summary>
        private NSGroupParams
            m_NsGroupParams = new NSGroupParams();

        public double tau { get { return m_NsGroupParams.tau; } set { m_NsGroupParams.tau = value; } }
        public double beta0 { get { return m_NsGroupParams.beta0; } set { m_NsGroupParams.beta0 = value; } }
        public double beta1 { get { return m_NsGroupParams.beta1; } set { m_NsGroupParams.beta1 = value; } }
        public double beta2 { get { return m_NsGroupParams.beta2; } set { m_NsGroupParams.beta2 = value; } }

        public NSParms(double v_tau, double v_beta0, double v_beta1, double v_beta2)
        {
            tau = v_tau;
            beta0 = v_beta0;
            beta1 = v_beta1;
            beta2 = v_beta2;
        }
        public double zcYield(double time)
        {
            if (time <= 0.0)
                return 1.0;
            double x = time;
            // When tau is zero or negative, the division is skipped and x stays equal to time. For
            // example, time 2 and tau 4 give x = 0.5.
            if (tau > 0)
                x /= tau;

            double emx = Math.Exp(-x);
            // With x = 0.5, emx ≈ 0.6065 and (1 − emx)/x ≈ 0.787, so the yield is beta0 +
            // 0.787·beta1 + 0.180·beta2.
            return beta0 + beta1 * (1 - emx) / x + beta2 * ((1 - emx) / x - emx);
        }

        public double zcDiscount(double time)
        {
            return Math.Exp(zcYield(time) / 100.0 * time);
        }

    }
}
