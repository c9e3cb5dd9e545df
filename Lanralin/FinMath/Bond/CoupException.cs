/*
 * Exception thrown by the bond and coupon-date code; both constructors begin its message with
 * "CoupException:".
 */
using System;

namespace Lanralin.FinMath.Bond {
	/// <summary>
	/// Calculation exception class
	/// </summary>
	public class CoupException : System.Exception {
		public CoupException() : base("CoupException: no details") {}
		/// <summary>
		/// For example, "unknown type" becomes "CoupException: unknown type".
		/// </summary>
		public CoupException(string message) : base(string.Format("CoupException: {0}", message)) {}
	}
}
