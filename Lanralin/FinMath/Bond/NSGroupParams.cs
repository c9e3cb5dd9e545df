using System.Linq;

namespace Lanralin.FinMath.Bond {
	/// <summary>
	/// Nelson Siegel + CPI payment bond: index (23),<para/>
	/// GSV2014 = [gsv, s1, s2, tau]<para/>
	/// GSV2015 = [gn, s1, s2, s3, tau]<para/>
	/// svensson = [b0, b2, b3, b4, l1, l2]<para/>
	/// extreme GSV2015 = [sigma, volvol, beta, skew, tau]<para/>
	/// </summary>
	public class NSGroupParams {
		private double m_P0;
		private double m_P1;
		private double m_P2;
		private double m_P3;
		public NSGroupParams() {}
		/// <summary>
		/// The first argument is tau; the betas follow it.
		/// </summary>
		public NSGroupParams(double p3, double p0, double p1, double p2) {
			tau = p3; beta0 = p0; beta1 = p1; beta2 = p2;
		}
		public double tau { get { return m_P3; } set { m_P3 = value; } }// vary from 1 to 3 usually
		public double beta0 { get { return m_P0; } set { m_P0 = value; } }
		public double beta1 { get { return m_P1; } set { m_P1 = value; } }
		public double beta2 { get { return m_P2; } set { m_P2 = value; } }

		/// <summary>
		/// These properties reuse the same four fields as tau and beta0..beta2, so setting sigma
		/// also changes beta0, and so on.
		/// </summary>
		public double skew { get { return m_P3; } set { m_P3 = value; } }// vary from 1 to 3 usually
		public double sigma { get { return m_P0; } set { m_P0 = value; } }// sigma >= |volvol|: vol of vol is uniformely distributed from +sigma to –sigma correspondingly to cos(πx/2)
		public double volvol { get { return m_P1; } set { m_P1 = value; } }
		public double beta { get { return m_P2; } set { m_P2 = value; } }
	}
}
