/*
 * BondIntegrateFlowRec holds one row of a bond cash-flow table and converts it to and from one
 * tab-separated line. FromString needs 17 leading fields and reads up to five optional trailing
 * ones. ToString writes either those 17 fields or all 22, in the order FromString reads them.
 * Numbers are parsed with Double.TryParse and written with default formatting, both of which
 * follow the current culture, so a line should be read under the culture it was written with.
 */
using System;
using System.Text.RegularExpressions;

namespace Lanralin.Core
{
    public class BondIntegrateFlowRec
    {
        public BondIntegrateFlowRec()
        {

        }

        public Int32 RowNumber { get; set; }
        public DateTime CouponDate { get; set; }
        public Double Redemption { get; set; }
        public Double Coupon { get; set; }
        public Double TaxedCoupon { get; set; }
        public Double CorrectedCoupon { get; set; }
        public Double Receipt { get; set; }
        public Double NominalReceipt { get; set; }
        public Double CouponNominalReceipt { get; set; }
        public Double RedemptionNominalReceipt { get; set; }
        public Double RealReceipt { get; set; }
        public Double RedemptionNet { get; set; }
        public Double CouponNet { get; set; }
        public Double TaxedCouponNet { get; set; }
        public Double CorrectedCouponNet { get; set; }
        public Double ReceiptNet { get; set; }
        public Double NominalReceiptNet { get; set; }
        public Double CouponNominalReceiptNet { get; set; }
        public Double RedemptionNominalReceiptNet { get; set; }
        public Double RealReceiptNet { get; set; }
        public Double InflationFactor { get; set; }

        public DateTime CouponXDate { get; set; }

        /// <summary>
        /// Minimum field count for a line; shorter lines are rejected, and ToString(true) writes
        /// exactly this many fields.
        /// </summary>
        static int m_OldFieldsCount = 17;

        /// <summary>
        /// Returns false on empty input, on too few fields or when any field fails to parse.
        /// Properties are assigned one by one as their fields parse, so a false result can leave
        /// earlier properties already overwritten. Fields past index 21 are ignored.
        /// </summary>
        public Boolean FromString(string s)
        {
            if (String.IsNullOrEmpty(s))
                return false;


            // This text is the regular expression \t, which matches a single tab character.
            string sSeparator = "\\t";
            string[] fieldsAsString = Regex.Split(s, sSeparator);
            if (fieldsAsString.Length < m_OldFieldsCount)
                return false;

            Int32 intValue;
            if (!Int32.TryParse(fieldsAsString[0], out intValue))
                return false;
            RowNumber = intValue;


            DateTime dateValue;
            if (!DateTimeParser.TryParseExact(fieldsAsString[1], out dateValue))
                return false;
            CouponDate = dateValue;

            Double dblValue;
            if (!Double.TryParse(fieldsAsString[2], out dblValue))
                return false;
            Redemption = dblValue;
            if (!Double.TryParse(fieldsAsString[3], out dblValue))
                return false;
            Coupon = dblValue;
            if (!Double.TryParse(fieldsAsString[4], out dblValue))
                return false;
            TaxedCoupon = dblValue;
            if (!Double.TryParse(fieldsAsString[5], out dblValue))
                return false;
            CorrectedCoupon = dblValue;
            if (!Double.TryParse(fieldsAsString[6], out dblValue))
                return false;
            Receipt = dblValue;
            if (!Double.TryParse(fieldsAsString[7], out dblValue))
                return false;
            NominalReceipt = dblValue;
            // Index 8 holds RealReceipt; CouponNominalReceipt and RedemptionNominalReceipt come
            // only at indices 18 and 19.
            if (!Double.TryParse(fieldsAsString[8], out dblValue))
                return false;
            RealReceipt = dblValue;
            if (!Double.TryParse(fieldsAsString[9], out dblValue))
                return false;
            RedemptionNet = dblValue;
            if (!Double.TryParse(fieldsAsString[10], out dblValue))
                return false;
            CouponNet = dblValue;
            if (!Double.TryParse(fieldsAsString[11], out dblValue))
                return false;
            TaxedCouponNet = dblValue;
            if (!Double.TryParse(fieldsAsString[12], out dblValue))
                return false;
            CorrectedCouponNet = dblValue;
            if (!Double.TryParse(fieldsAsString[13], out dblValue))
                return false;
            ReceiptNet = dblValue;
            if (!Double.TryParse(fieldsAsString[14], out dblValue))
                return false;
            NominalReceiptNet = dblValue;
            if (!Double.TryParse(fieldsAsString[15], out dblValue))
                return false;
            RealReceiptNet = dblValue;
            if (!Double.TryParse(fieldsAsString[16], out dblValue))
                return false;
            InflationFactor = dblValue;

            // Each optional field is read only if the line is long enough for it. Example: a
            // 19-field line sets CouponXDate and CouponNominalReceipt, and leaves
            // RedemptionNominalReceipt and both net nominal fields at their previous values.
            if (fieldsAsString.Length > 17)
            {
                DateTime parsedCouponXDate;
                if (!DateTimeParser.TryParseExact(fieldsAsString[17], out parsedCouponXDate))
                    return false;
                CouponXDate = parsedCouponXDate;
            }
            if (fieldsAsString.Length > 18)
            {
                if (!Double.TryParse(fieldsAsString[18], out dblValue))
                    return false;
                CouponNominalReceipt = dblValue;
            }
            if (fieldsAsString.Length > 19)
            {
                if (!Double.TryParse(fieldsAsString[19], out dblValue))
                    return false;
                RedemptionNominalReceipt = dblValue;
            }
            if (fieldsAsString.Length > 20)
            {
                if (!Double.TryParse(fieldsAsString[20], out dblValue))
                    return false;
                CouponNominalReceiptNet = dblValue;
            }
            if (fieldsAsString.Length > 21)
            {
                if (!Double.TryParse(fieldsAsString[21], out dblValue))
                    return false;
                RedemptionNominalReceiptNet = dblValue;
            }
            return true;
        }

        /// <summary>
        /// oldvers selects the 17-field layout; otherwise the five extra fields follow at indices
        /// 17 to 21. Both dates use "dd-MM-yy HH:mm:ss". A record read from a 17-field line still
        /// writes CouponXDate in the longer layout, as DateTime.MinValue on a fresh object.
        /// </summary>
        String InternalToString(bool oldvers = false) 
        {
            String retStr =
                String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t{12}\t{13}\t{14}\t{15}\t{16}",
                RowNumber, CouponDate.ToString("dd-MM-yy HH:mm:ss"), Redemption, Coupon, TaxedCoupon, CorrectedCoupon,
                Receipt, NominalReceipt, RealReceipt, RedemptionNet, CouponNet, TaxedCouponNet, CorrectedCouponNet,
                ReceiptNet, NominalReceiptNet, RealReceiptNet, InflationFactor);
            if (!oldvers)
            {
                retStr = String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                    retStr, CouponXDate.ToString("dd-MM-yy HH:mm:ss"), CouponNominalReceipt, RedemptionNominalReceipt,
                    CouponNominalReceiptNet, RedemptionNominalReceiptNet);
            }
            return retStr;
        }
        /// <summary>
        /// The parameterless overload always produces the 22-field layout.
        /// </summary>
        public override String ToString()
        {
            return InternalToString();
        }

        public String ToString(bool oldver)
        {
            return InternalToString(oldver);
        }
    }
}
