using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin {
	/// <summary>
	/// LanralinFormat formats numbers and datetimes.
	/// Most likely you wish to use the static methods of LanralinFormxat to format rather than constructing an instance of LanralinFormat.
	/// Note: as opposed to the .NET standard format such as: ToString("## ### ##0.#") or ToString("yyyy-mm-dd")
	/// a scaled down version of Excel number format is used such as: "+0.##%|#,0;off"
	/// Sections are ; separated (positive, negative, zero), each section holds | separated sub-formats
	/// - 0 means zero mandatory digit
	/// - # means optional digit
	/// - . placement of decimal
	/// - , is either a thousand separator or a scale divider that is excel compatible and number value is divided by 1000 for each present
	/// - % is a valid character to insert a percent sign at its place. percent adds a scale factor ( *100 ) as excel does
	/// - the sub-formats are tried from the left until one fits the width, the last one is then reduced (decimals removed, K, M and G suffixes added) until it fits
	/// - you may write a condition prefix before a section, the condition is enclosed in square brackets: [<0]
	/// - use "\\" at an end of a sub-value for a space suffix
    /// </summary>
	public class LanralinFormat
    {
		string m_fmt;
		List<Tuple<string, string[]>> fmt_sections = new List<Tuple<string, string[]>>();

		/// <summary>
		/// Construct a default LanralinFormat instance
		/// </summary>
		public LanralinFormat() {
			Format = "";
		}

		/// <summary>
		/// Construct an LanralinFormat instance from a given format string
		/// </summary>
		/// <param name="fmt">format string</param>
		public LanralinFormat(string fmt) {
			Format = fmt;
		}

		/// <summary>
		/// Set or retrive the Lanralin format 
		/// </summary>
		string Format {
			/// <summary>
			/// Get the set format string
			/// </summary>
			get {
				return m_fmt; } 

			/// <summary>
			/// Set the format string
			/// </summary>
			set {
				Set(value);
			}
		}

		/// <summary>
		/// Read the format string
		/// </summary>
		/// <param name="fmt0"></param>
		void Set(string fmt0) {
			m_fmt = fmt0; // save for reference
			// Every ;-separated part becomes a section even when it is empty, so "0;" yields two
			// sections.
			foreach (var s in fmt0.Split(';')) { // read each has format and optionally a constraint
				string cond = null;
				var fmt = s.Trim();
				if (fmt == (rx)@"^\[(.*?)\]") {
					cond = rx.D1.Trim();
					fmt = rx.Post.Trim();
				}
				var fmts = fmt.Split('|'); // possible sub-format for each value else simply the value 
				for (int i=0; i<fmts.Length; i++) {
					var f = fmts[i].Trim();
					// In .NET custom formats a backslash escapes the next character, so appending
					// a space makes the trailing backslash emit a literal space.
					if (f.EndsWith("\\")) {
						f += " ";
					}
					fmts[i] = f;
				}
				fmt_sections.Add(Tuple.Create(cond, fmts));
			}

			// special case const format as positive it is also valid for negative and zero sections
			if (fmt_sections.Count == 1) {
				var fmt = fmt_sections[0].Item2[0]; // take the first sub section of the first section
				if (fmt.StartsWith("+")) {
					var neg_fmts = fmt_sections[0].Item2;
					var neg_en_fmts = new string[neg_fmts.Length];
					var en_fmts = new string[neg_fmts.Length];
					for (int i=0; i<neg_fmts.Length; i++) {
						neg_en_fmts[i] = neg_fmts[i].Replace("+", "-");
					}
					for (int i = 0; i < neg_fmts.Length; i++) {
						en_fmts[i] = neg_fmts[i].Replace("+", "");
					}
					fmt_sections.Add(Tuple.Create((string) null, neg_en_fmts));
					fmt_sections.Add(Tuple.Create((string)null, en_fmts));
				}
				// Clear also drops any sections the "+" branch just added, so only a positive and
				// a negative section remain.
				if (fmt.EndsWith("-")) { // handle suffix -
					var fmts = fmt_sections[0].Item2;
					var new_fmts = new string[fmts.Length];
					for (int i = 0; i < fmts.Length; i++) {
						new_fmts[i] = fmts[i].Replace("-", "");
					}
					fmt_sections.Clear();
					fmt_sections.Add(Tuple.Create((string)null, new_fmts));
					fmt_sections.Add(Tuple.Create((string)null, fmts));
				}
				if (fmt.StartsWith("(") && fmt.EndsWith(")")) { // handle ( )
					var fmts = fmt_sections[0].Item2;
					var new_fmts = new string[fmts.Length];
					for (int i = 0; i < fmts.Length; i++) {
						new_fmts[i] = fmts[i].Replace("(", "").Replace(")", "");
					}
					fmt_sections.Clear();
					fmt_sections.Add(Tuple.Create((string)null, new_fmts));
					fmt_sections.Add(Tuple.Create((string)null, fmts));
				}
			}
		}


		/// <summary>
		/// Apply the format a sub-section | separated
		/// </summary>
		/// <param name="width">The formatted result should fit in this width</param>
		/// <param name="v">The real value</param>
		/// <param name="fmt">The string format</param>
		/// <returns></returns>
		string BasicFmt(int width, double v, string fmt) {
			try {
				// Formatting follows the current culture, and an invalid format string throws here
				// and is caught, so it counts as not fitting and the next sub-format is tried.
				var str = v.ToString(fmt);
				if (str.Length <= width) {
					return str;
				}
			} catch {
			}
			return null;
		}

		// apply format from the left it will either fit or reduce the format one digit until it fits
		// the right-most sub section format is repeatedly reduced, if it may not fit, an error will be returned
		string SubFmt(int width, double v, string[] fmt) {
			if (fmt.Length == 0) {
				return "*?*";
			}
			for (int i=0; i<fmt.Length; i++) {
				var s = BasicFmt(width, v, fmt[i]);
				if (s != null) {
					return s;
				}
			}
			var lastfmt = fmt[fmt.Length - 1];


			lastfmt += ((rx) @"(^|[^\\])9" / "$1#"); // as excel 9 is reserved
			// Each pass shortens the last sub-format by one step and retries, for at most ten
			// passes. Decimals are dropped first, then ,K is added, then it becomes ,,M and then
			// ,,,G. For example "0.00" goes to "0.0", "0", "0,K", "0,,M" and "0,,,G".
			for (int i=0; i<10; i++) {
				if (lastfmt == (rx) @"(\.[#0]*)[#0]([GMK]?%?\)?-?)$") {
					lastfmt = rx.Pre + ((rx.D1 != ".") ? rx.D1 : "" ) + rx.D2;
				} else if (lastfmt == (rx) @"([0#,])(%?\)?-?)$") {
					lastfmt = rx.Pre + rx.D1 + ",K" + rx.D2;
				} else if (lastfmt == (rx) @"([0#,]),K(%?\)?-?)$") {
					lastfmt = rx.Pre + rx.D1 + ",,M" + rx.D2;
				} else if (lastfmt == (rx) @"([0#,]),,M(%?\)?-?)$") {
					lastfmt = rx.Pre + rx.D1 + ",,,G" + rx.D2;
				} else {
					break; // hard to cut further
				}
				var s = BasicFmt(width, v, lastfmt);
				if (s != null) {
					return s;
				}
			}
			// Also reached when the reduction cannot go further, so callers get "*?*" rather than
			// an over-wide string.
			return "*?*";
		}


		/// <summary>
		///  Format the real value
		/// </summary>
		/// <param name="width">The formatted result should fit in this width</param>
		/// <param name="v">The actual value</param>
		public string ApplyTo(int width, double v) { 
			var num_sections = fmt_sections.Count;
			var value = v;
			// With several sections the negative section carries its own sign or parentheses, so
			// it gets the absolute value. With a single section the sign is left to the format.
			if (num_sections != 1 && v < 0) {
				value = -v;
			}
			for (int i = 0; i < num_sections; i++) {
				var cond = fmt_sections[i].Item1;
				var fmt = fmt_sections[i].Item2;
				if (cond == null) {
					// Without a condition, section 0 takes positives and section 1 negatives,
					// section 2 zero, and the last section takes whatever is left. With two
					// sections, zero goes to the first. For "0;(0)" and -5, section 1 is last, so
					// the result is "(5)".
					if (i == num_sections - 1 || 
						(num_sections == 2 && v == 0 && i == 0)	||
						(v > 0 && i == 0) ||
						(v < 0 && i == 1) ||
						(v == 0 && i == 2)	) {
						return SubFmt(width, value, fmt);
					}
				} else { 
					if (TestCond(cond, v)) {
						return SubFmt(width, value, fmt);
					}
				}
			}
			return "*<?>*"; // should not happen
 		}

		/// <summary>
		///  Format the date time value
		/// </summary>
		/// <param name="width">The formatted result should fit in this width</param>
		/// <param name="dt">The date-time value</param>
		string BasicFmt(int width, DateTime dt, string fmt) {
			try {
				var str = dt.ToString(fmt);
				if (str.Length <= width) {
					return str;
				}
			} catch {
			}
			return null;
		}

		// apply format from the left until one fits
		// if none fits the right-most sub section format is used regardless of the width, if it fails an error will be returned
		string SubFmt(int width, DateTime dt, string[] fmt) {
			if (fmt.Length == 0) {
				return "*?*";
			}
			for (int i = 0; i < fmt.Length; i++) {
				var s = BasicFmt(width, dt, fmt[i]);
				if (s != null) {
					return s;
				}
			}
			// Width 99 lets the last sub-format win whenever no sub-format fits the requested
			// width.
			var str = BasicFmt(99, dt, fmt[fmt.Length - 1]);
			if (str != null) {
				return str;
			}
			return "*?*";
		}

		/// <summary>
		///  Format the date time value
		/// </summary>
		/// <param name="width">The formatted result should fit in this width</param>
		/// <param name="dt">The date-time value</param>
		public string ApplyTo(int width, DateTime dt) {
			// MinValue and MaxValue are treated as unset and print as empty.
			if (dt == DateTime.MinValue || dt == DateTime.MaxValue) { // return empty when the value is undefined
				return "";
			}
			var num_sections = fmt_sections.Count;
			// With two sections, the first is used for dates falling on today and the second for
			// any other day. Sections with a condition are never chosen for dates.
			var now = DateTime.Now;
			for (int i = 0; i < num_sections; i++) {
				var cond = fmt_sections[i].Item1;
				var fmt = fmt_sections[i].Item2;
				if (cond == null) {
					if (num_sections == 1 || 
						(i == 0 && dt.Date == now.Date) || 
						(i == 1 && dt.Date != now.Date)) {
						return SubFmt(width, dt, fmt);
					}
				} 
			}
			return "*<?>*"; // should not happen
		}


		/// <summary>
		///  Format any type of value
		/// </summary>
		/// <param name="width">The formatted result should fit in this width</param>
		/// <param name="v">The actual value</param>
		public string ApplyTo(int width, object v) {
			if (v is double) { return ApplyTo(width, (double) v); }
			// These integer types bind to the double overload through implicit numeric conversion.
			// Decimal has no implicit conversion to double, so it needs the cast.
			if (v is int) { return ApplyTo(width, (int) v); }
			if (v is long) { return ApplyTo(width, (long) v); }
			if (v is UInt32) { return ApplyTo(width, (UInt32)v); }
			if (v is Int16) { return ApplyTo(width, (Int16)v); }
			if (v is float) { return ApplyTo(width, (double) (float)v); }
			if (v is decimal) { return ApplyTo(width, (double) (decimal)v); }
			if (v is byte) { return ApplyTo(width, (byte)v); }
			if (v is UInt64) { return ApplyTo(width, (UInt64)v); }

			if (v is DateTime) { return ApplyTo(width, (DateTime) v); }
 
			// Other types fall back to composite formatting with the whole raw format string.
			return string.Format("{0:" + m_fmt + "}", v);
		}

		bool TestCond(string cond, double v) {
			// A condition with no leading operator, an unparsable number or an unknown operator
			// such as "=<" is false, so that section is skipped.
			if (cond == (rx)@"^[<>=]+") {
				double f;
				if (!double.TryParse(rx.Post, out f)) {
					return false;
				}
				switch (rx.D0) {
				case ">":	return v  > f;
				case ">=":	return v >= f;
				case "<":	return v  < f;
				case "<=":	return v <= f;
				case "=":	return v == f;
				case "<>":	return v != f;
				default:	return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Given a string value parse it to a double number, undoing the scale of the format (thousands suffix or percent)
		/// </summary>
		/// <param name="sval">The string format value</param>
		/// <param name="f">The value as parsed to be returned when the function returns true</param>
		public bool TryParse(string sval, out double f) {
			f = double.NaN;
			if (string.IsNullOrEmpty(sval)) {
				return false;
			}
			// Parentheses mark a negative value, and the sign is applied after the number parses.
			bool paren = sval.StartsWith("(") && sval.EndsWith(")");
			if (sval == (rx)@"[GMK]?%?\)?$") { // strip a scale, percent or closing parenthesis suffix
				sval = rx.Pre;
			}
			if (paren) { // strip the opening parenthesis of a negative value
				sval = sval.Substring(1);
			}
			if (!double.TryParse(sval, out f)) {
				return false;
			}
			if (paren) {
				f = -f;
			}
			if (fmt_sections.Count < 1) {
				return true;
			}
			var fmt = fmt_sections[0].Item2;
			if (fmt.Length == 0) {
				return true;
			}
			var first_fmt = fmt[0];
			if (string.IsNullOrEmpty(first_fmt)) { // the "" empty string format
				return true;
			}
			// Scaling is taken only from the first sub-format of the first section, not from the
			// suffix stripped above. For "0,K", "12K" parses to 12 * 1000 = 12000.
			if (first_fmt == (rx)@"(,+)[GMK]?%?\)?-?$") { // if the value uses thousand or M suffix then it should be first multiplied by a power of 1000
				double mult = Math.Pow(1000, rx.D1.Length);
				f = f * mult;
			}
			// For a percent format, "12%" parses to 0.12.
			if (first_fmt == (rx)@"%\)?-?$") { // if the value is a percent number it should be first divided by 100
				f = f / 100.0;
			}
			return true;
		}

		/// <summary>
		/// Return the format string passed from the constructor
		/// </summary>
		public override string ToString() {
			return Format;
		}

		string GetSubSection(int index) {
			// Callers treat null as no format and return their defaults.
			if (string.IsNullOrEmpty(Format)) {
				return null;
			}
			if (index < 0 || fmt_sections.Count <= index) {
				return null;
			}
			var pos_sec_fmt = fmt_sections[index].Item2;
			if (pos_sec_fmt.Length == 0) {
				return null;
			}
			return pos_sec_fmt[0];
		}

		string GetPositiveSubSection() {
			return GetSubSection(0);
		}

		string GetNegativeSubSection() {
			return GetSubSection(1);
		}

		/// <summary>
		/// Gets the number of decimal places to the right of the decimal symbol.
		/// </summary>
		/// <value>The number of decimal places.</value>
		public int DecimalPlaces {
			get {
				string fmt = GetPositiveSubSection();
				if (string.IsNullOrEmpty(fmt)) {
					return 0;
				}
				// For "0.0#" this gives 2, and a format with no decimal point gives 0.
				if (fmt != (rx)@"\.([0#]+)") {
					return 0;
				}
				return rx.D1.Length;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the number format inserts the group separator between each group of three digits to the left of the decimal symbol.
		/// </summary>
		/// <value><c>true</c> if the format inserts a group separator; otherwise, <c>false</c>.</value>
		public bool GroupThousands {
			get {
				string fmt = GetPositiveSubSection();
				if (string.IsNullOrEmpty(fmt)) {
					return false;
				}
				return fmt.Contains(',');
			}
		} 

		/// <summary>
		/// Gets a value indicating whether the format contains a plus char.
		/// </summary>
		/// <value><c>true</c> if it contains a plus; otherwise, <c>false</c>.</value>
		public bool ShowPlus {
			get {
				string fmt = GetPositiveSubSection();
				if (string.IsNullOrEmpty(fmt)) {
					return false;
				}
				return fmt == (rx)@"^[^#0]*\+";
			}
		} 

		/// <summary>
		/// Uses the parethesis for negative.
		/// </summary>
		/// <value><c>true</c> if the format uses parenthesis for negative values; otherwise, <c>false</c>.</value>
		public bool UseParenthesisForNegative {
			get {
				string fmt = GetNegativeSubSection();
				if (string.IsNullOrEmpty(fmt)) {
					return false;
				}
				return fmt == (rx)@"^\(";
			}
		}

		/// <summary>
		/// Gets a value indicating whether the format truncates extra zeroes when there are more decimal places than zeroes.
		/// </summary>
		/// <value><c>true</c> if the format truncates zeroes; otherwise, <c>false</c>.</value>
		public bool TruncateZeroes {
			get {
				string fmt = GetPositiveSubSection();
				if (string.IsNullOrEmpty(fmt)) {
					return false;
				}
				return fmt == (rx)@"\.0*#";
			}
		}

		/// <summary>
		/// Gets a value indicating whether the format is a percent format.
		/// </summary>
		/// <value><c>true</c> if the format is a percent format; otherwise, <c>false</c>.</value>
		public bool IsPercent {
			get {
				string fmt = GetPositiveSubSection();
				if (string.IsNullOrEmpty(fmt)) {
					return false;
				}
				return fmt.Contains('%');
			}
		}

		/// <summary>
		/// Returns the factor by which a number is divided in this format (1000 for each scaling comma up to three, 1 for other formats)
		/// </summary>
		/// <value></value>
		public int DivideBy {
			get {
				string fmt = GetPositiveSubSection();
				if (string.IsNullOrEmpty(fmt)) {
					return 1;
				}
				// Only commas before the decimal point or at the end count. For "0,," the result
				// is 1000000, and more than three commas gives 1, because 1000^4 does not fit in
				// an int.
				if (fmt != (rx)@"(,+)(\.|$)") {
					return 1;
				}
				if (rx.D1.Length > 3) {
					return 1;
				}
				return Convert.ToInt32(Math.Pow(1000, rx.D1.Length));
			}
		}
	}
}
