using System;
using System.Text.RegularExpressions;

namespace Lanralin.FinMath.Bond {
	/// <summary>
	/// There are 4 Day options observed:
    ///     1) Equal day number 0f half a month and obey whole months flow
    ///         such as from 31/Aug/01 to 01/Apr/02 in 7 months.
    ///     2) Equal day number 0f half a month and count each month exactly
    ///         such as from 30/Apr/01 to 01/Nov/01 in 6 months.
    ///     3) Equal day number 0f day numbers divided by 180 and obey whole months flow
    ///         such as from 31/Aug/01 to 01/Apr/02 in 7 months.
    ///     4) Equal day number 0f day numbers divided by 180 and count each month exactly
    ///         such as from 30/Apr/01 to 01/Nov/01 in 6 months.
    /// There are different logic days used with IL bonds:
    /// 1) Hol - 1 - bond pays every 6 months, in the last day of month,
    /// actually, pays at the last working day before the end of month;
    /// holiday: Sat or primary holiday
    /// 2) Hol - 2 - bond pays every 6 months, counting from IssueDate, pays
    /// at the next working day after the grid date;
    /// holiday: Sat or primary holiday
    /// 3) Hol - 3 - bond pays every 6 months, counting from IssueDate, pays
    /// at the next working day after the grid date;
    /// holiday: Sat, Sun or primary holiday
    /// 4) Hol - 4 - bond pays every 6 months, counting from EndDate (previous payment date), pays
    /// at the next working day after the grid date;
    /// holiday: Sat or primary holiday
    /// 5) Hol - 5 - bond pays every 6 months, counting from EndDate (next payment date), pays
    /// at the first working day before the grid date;
    /// holiday: Sat, Sun or primary holiday
	/// </summary>
	public class CouponDate {
		DateTime m_Date;
		int m_Day;
		int m_Month;
		int m_Year;
		bool m_MoveForward;
		BizDays m_BizDays;
		public CouponDate() {
			m_Date = DateTime.MinValue;
			m_Day = m_Date.Day;
			m_Month = m_Date.Month;
			m_Year = m_Date.Year;
		}
		public CouponDate(BizDays bdays, DateTime date, bool moveForward) {
			m_BizDays = bdays;
			m_Day = date.Day;
			m_Month = date.Month;
			m_Year = date.Year;
			m_MoveForward = moveForward;
			SetToDate();
		}
		public CouponDate(CouponDate cpdate) {
			m_Date = cpdate.m_Date;
			m_Day = cpdate.m_Day;
			m_Month = cpdate.m_Month;
			m_Year = cpdate.m_Year;
			m_MoveForward = cpdate.m_MoveForward;
			m_BizDays = cpdate.m_BizDays;
		}
		/// <summary>
		/// Rebuilds m_Date from the stored day, month and year, then walks it to a business day in
		/// the direction of m_MoveForward.
		/// </summary>
		void SetToDate() {
			m_Date = DateTime.MinValue;
			// A day of 0 throws here, while negative days are raised to 1 below.
			if (m_Day == 0) {
				throw new CoupException("CpDate: Day value could't be 0");
			}
			// An invalid year or month leaves m_Date at DateTime.MinValue with no exception.
			if (!IsValid(m_Year, m_Month))
				return;
			DateTime net = DateTime.MinValue;
			// A day past the month end, such as 31 in a 30-day month, becomes day 1 of the next
			// month when moving forward, or the month's last day when moving back.
			if (m_Day > DateTime.DaysInMonth(m_Year, m_Month)) {
				if (m_MoveForward)
					net = new DateTime(m_Year, m_Month, 1).AddMonths(1);
				else
					net = new DateTime(m_Year, m_Month, DateTime.DaysInMonth(m_Year, m_Month));
			} else {
				if (m_Day < 1)
					m_Day = 1;
				net = new DateTime(m_Year, m_Month, m_Day);
			}
			if (m_BizDays == null) {
				m_Date = net;
				return;
			}
			int step = 1;
			if (!m_MoveForward)
				step = -1;
			// This loop never ends if the calendar reports no business day in the walk direction.
			while (!m_BizDays.IsBizDay(net)) {
				net = net.AddDays(step);
			}
			m_Date = net;
		}
		/// <summary>Checks Year, Month and Day</summary>
		/// <returns>true if year is 1..9999, month is 1..12 and day is within the month</returns>
		static bool IsValid(int year, int month, int day) {
			if (year < 1 || year > 9999)
				return false;
			if (month < 1 || month > 12)
				return false;
			if (day < 1 || day > DateTime.DaysInMonth(year, month))
				return false;
			return true;
		}
		static bool IsValid(int year, int month) {
			return IsValid(year, month, 1);
		}
		/// <summary>
		/// An empty string gives the MinValue date; a string that does not parse throws
		/// CoupException.
		/// </summary>
		public CouponDate(BizDays bdays, string sdate) {
			if (!TryParse(bdays, sdate))
				throw new CoupException(string.Format("CouponDate: Fail to parse date {0}", sdate));
		}
		
		/// <summary>
		/// An invalid year or month resets the date to DateTime.MinValue, which then drives
		/// SetToDate on year 1, month 1, day 1.
		/// </summary>
		public void SetDate(int year, int month, int day) {
			if (!IsValid(year, month)) {
				SetDate(DateTime.MinValue);
				return;
			}
			m_Day = day;
			m_Month = month;
			m_Year = year;
			SetToDate();
		}
		public void SetDate(DateTime date) {
			SetDate(date.Year, date.Month, date.Day);
		}
		public int Year {
			get { return m_Year;}
			set {
				int y = value;
				if (!IsValid(y, m_Month)) {
					SetDate(DateTime.MinValue);
					return;
				}
				m_Year = y;
				SetToDate();
			}
		}
		public int Month {
			get { return m_Month; }
			set {
				int month = value;
				if (!IsValid(m_Year, month)) {
					SetDate(DateTime.MinValue);
					return;
				}
				m_Month = month;
				SetToDate();
			}
		}
		/// <summary>Get and set day part and update m_Date</summary>
		public int Day {
			get { return m_Day; }
			set {
				int day = value;
				// Day is clamped to 1..31; SetToDate then maps a day past the month end to a valid
				// date.
				if (day > 31) day = 31;
				if (day < 1) day = 1;
				m_Day = day;
				SetToDate();
			}
		}
		public bool MoveForward {
			get { return m_MoveForward; }
			set {
				m_MoveForward = value;
				SetToDate();
			}
		}
		
		public DateTime Date {
			get { return m_Date; }
		}
		
		/// <summary>
		/// The day is kept. Example: day 31 moved to April gives 1 May when moving forward, or 30
		/// April when not.
		/// </summary>
		public void AddMonths(int months) {
			m_Date = new DateTime(m_Year, m_Month, 1);
			m_Date = m_Date.AddMonths(months);
			m_Year = m_Date.Year;
			m_Month = m_Date.Month;
			SetToDate();
		}
		/// <summary>
		/// Both operators compare only m_Date.Date, so two dates shifted to the same business day
		/// compare as equal.
		/// </summary>
		public static bool operator > (CouponDate c1, CouponDate c2) {
			return c1.m_Date.Date > c2.m_Date.Date;
		}
		public static bool operator < (CouponDate c1, CouponDate c2) {
			return c1.m_Date.Date < c2.m_Date.Date;
		}
		/// <summary>
		/// Parses ddmmyy date.
		/// </summary>
		/// <param name="s">"dd/mm/yy or empty string"</param>
		public bool TryParse(string s) {
			// TryParse parses "dd/mm/yyyy" and "+dd/mm/yyyy"
			//	kind of empty (nonexisting)
			if (string.IsNullOrEmpty(s)) {
				// An empty input marks the date as unset (DateTime.MinValue) and counts as a
				// successful parse.
				m_Date = DateTime.MinValue;
				m_Year = m_Date.Year;
				m_Month = m_Date.Month;
				m_Day = m_Date.Day;
				return true;
			}
			Match m = Regex.Match(s, @"^(?<next>[-\+]?)(?<dd>\d+)[-/](?<mm>\d+)[-/](?<yy>\d+)$");
			if (!m.Success)
				return false;
			// A leading "+" moves forward to the next business day; "-" or no sign moves back.
			m_MoveForward = (m.Groups["next"].Value == "+"); //next exists if "+"
			m_Day = Convert.ToInt32(m.Groups["dd"].Value);
			m_Month = Convert.ToInt32(m.Groups["mm"].Value);
			m_Year = Convert.ToInt32(m.Groups["yy"].Value);
			// Two-digit years 00-57 mean 2000-2057 and 70-99 mean 1970-1999; 58-69 stay as they
			// are and fail the year check.
			if (m_Year >= 0 && m_Year <= 57)
				m_Year += 2000; // 2000...
			if (m_Year >= 70 && m_Year <= 99)
				m_Year += 1900; // 1970...
			if (!IsValid(m_Year, m_Month) || m_Day == 0)
				return false;
			SetToDate();
			return true;
		}

		/// <summary>
		/// Parses ddmmyy date.
		/// </summary>
		/// <param name="s">"dd/mm/yy or empty string"</param>
		public bool TryParse(BizDays bd, string s) {
			m_BizDays = bd;
			return TryParse(s);
		}
	}
}
