/*
 * Holds one dated row of a bond cash-flow schedule: redemption, coupon variants and receipt
 * amounts, plus a Date and an XDate. Clone makes an independent copy. It builds new CouponDate
 * objects from both dates and copies every number, so changes to the copy's dates do not reach the
 * original. The coupon and redemption split properties can be set only from within the assembly.
 */
using System;

namespace Lanralin.FinMath.Bond
{
    public class BondFlowRec : ICloneable
    {
        #region Data Members
        private double m_Redemption;
        private double m_Coupon;
        private double m_TaxedCoupon;
        private double m_CorrectedCoupon;
        private double m_Receipt;
        private double m_NominalReceipt;
        private double m_RealReceipt;
        #endregion Data Members

        #region Properties
        public CouponDate Date { get => m_Date; set => m_Date = value; }

        public double Redemption { get => m_Redemption; set => m_Redemption = value; }

        public double Coupon { get => m_Coupon; set => m_Coupon = value; }

        public double TaxedCoupon { get => m_TaxedCoupon; set => m_TaxedCoupon = value; }

        public double CorrectedCoupon { get => m_CorrectedCoupon; set => m_CorrectedCoupon = value; }

        public double Receipt { get => m_Receipt; set => m_Receipt = value; }

        public double CouponReceipt { get; internal set; }

        public double RedemptionReceipt { get; internal set; }

        public double NominalReceipt { get => m_NominalReceipt; set => m_NominalReceipt = value; }

        public double CouponNominalReceipt { get; internal set; }

        public double RedemptionNominalReceipt { get; internal set; }

        public double RealReceipt { get => m_RealReceipt; set => m_RealReceipt = value; }

        public CouponDate XDate { get => m_XDate; set => m_XDate = value; }
        #endregion Properties

        #region ICloneable Members

        /// <summary>
        /// The explicit interface form returns the typed Clone, so subclass overrides of the
        /// virtual method also serve ICloneable callers.
        /// </summary>
        object System.ICloneable.Clone()
        {
            return Clone();
        }

        public virtual BondFlowRec Clone()
        {
            return new BondFlowRec
            {
                Date = new CouponDate(Date),
                Redemption = Redemption,
                Coupon = Coupon,
                TaxedCoupon = TaxedCoupon,
                CorrectedCoupon = CorrectedCoupon,
                Receipt = Receipt,
                CouponReceipt = CouponReceipt,
                RedemptionReceipt = RedemptionReceipt,
                NominalReceipt = NominalReceipt,
                RedemptionNominalReceipt = RedemptionNominalReceipt,
                CouponNominalReceipt = CouponNominalReceipt,
                RealReceipt = RealReceipt,
                XDate = new CouponDate(XDate)
            };
        }

        #endregion

        /// <summary>
        /// Both dates start as new CouponDate objects, so a fresh record has non-null dates for
        /// Clone to copy.
        /// </summary>
        private CouponDate m_Date = new CouponDate();
        private CouponDate m_XDate = new CouponDate();
    }
}
