/*
 * Holds one cash-flow row read from a database. FromDataRow maps the Code, Date, Coupon and Pidion
 * columns to properties, and ToString formats the row as text.
 */
using System;
using System.Data;

namespace Lanralin.FinMath.Bond
{
    //this code defines Structure for reading DB Complex
    public class DBBondFlowRec
    {
        #region Instance
        public DBBondFlowRec(int code)
        {
            Code = code;
        }

        public DBBondFlowRec()
        {
        }
        #endregion Instance

        #region Properties
        public int Code { get; set; }

        public string Date { get; set; }

        public double Redemption { get; set; }

        public double Coupon { get; set; }
        #endregion Properties

        #region Functions
        /// <summary>
        /// Code must be a boxed Int64, and Coupon and Pidion must be boxed doubles. Any other type
        /// or a DBNull throws inside the try and yields null, so callers must check for null.
        /// </summary>
        public static DBBondFlowRec FromDataRow(DataRow row)
        {
            try
            {
                return new DBBondFlowRec
                {
                    Code = (int)(long)row["Code"],
                    Date = row["Date"].ToString(),
                    Coupon = (double)row["Coupon"],
                    Redemption = (double)row["Pidion"]
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override string ToString()
        {
            // The escaped backslash writes a backslash followed by t between fields rather than a
            // tab; 0.#### keeps up to four decimals, so 5.123 stays 5.123 and 100.0 prints as 100.
            return string.Format("{0}\\t{1}\\t{2}", Date, Redemption.ToString("0.####"), Coupon.ToString("0.####"));
        }
        #endregion Functions
    }
}
