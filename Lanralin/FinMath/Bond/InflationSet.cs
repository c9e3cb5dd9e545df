using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FensaVio;

namespace Lanralin.FinMath.Bond {
	/// <summary>
	/// Class that represents inflation week if different values like CPI, exchange rate etc.
	/// </summary>
	public class InflationSet : ICloneable {
		public class Period : ICloneable {
			public string Name;
			public int Year;
			public int Month;
			public Period(string name, int year, int month) {
				Name = name;
				Year = year;
				Month = month;
			}
			public override bool Equals(object obj) {
				Period p = obj as Period;
				if (p == null)
					return false;
				return Name == p.Name && Month == p.Month && Year == p.Year;
			}
			public override int GetHashCode() {
				return Name.GetHashCode() ^ Month.GetHashCode() ^ Year.GetHashCode();
			}
			public object Clone() {
				return new Period(Name, Year, Month);
			}
		}
		Dictionary<Period, double> m_PeriodInflation = new Dictionary<Period, double>();
		private double[] CpiSeasonal = new double[12];

		public string Name { get; internal set; }
		public string Base;
		public string Description;
		double m_CpiYearInflation;
		DateTime m_CpiDate = DateTime.MinValue;
		double m_CpiRate = Double.MinValue;
		double m_CpiSeasonalSum;
		internal bool IsLoaded;

		public InflationSet() {
		}
		public Dictionary<Period, double> PeriodInflation {
			get { return m_PeriodInflation; }
		}

		public double CpiYearInflation {
			get { return m_CpiYearInflation; }
			internal set { m_CpiYearInflation = value; }
		}
		public double CpiSeasonalSum {
			get { return m_CpiSeasonalSum; }
			internal set { m_CpiSeasonalSum = value; }
		}
		public DateTime CpiDate {
			get { return m_CpiDate; }
			set { m_CpiDate = value; }
		}
		public double CpiRate {
			get { return m_CpiRate; }
			set { m_CpiRate = value; }
		}
		// Inflation computation data
		struct LastInflationHold {
			public DateTime StartDate;
			public DateTime EndDate;
			public double Inflation;
		}
		LastInflationHold m_LastInflationHold = new LastInflationHold();
		CpiInflationDateCache m_CpiInflationDateCache = null;
		internal void clean_cache() {
			m_CpiInflationDateCache = null;
		}
		/// <summary>
		/// IsLoaded is true only when a seasonal string is given and parses and the periods parse
		/// too; with no seasonal string the set is never marked loaded.
		/// </summary>
		public bool InitInflation(double cpi, DateTime cpiDate, string season, double yearInf, string periodInfs) {
			clean_cache();
			m_CpiRate = cpi;
			m_CpiDate = cpiDate;
			bool ok = false;
			if (!string.IsNullOrEmpty(season))
				ok = TrySetSeasonsFromString(season);
			else
				ResetCpiSeasons();
			CpiYearInflation = yearInf;
			ok = ok && TrySetPeriodsFromString(periodInfs);
			IsLoaded = ok;
			return IsLoaded;
		}
		public bool TrySetSeasonsFromString(string s) {
			if (string.IsNullOrEmpty(s)) {
				return false;
			}
			CpiSeasonalSum = 0.0;
			string[] sn = Regex.Split(s, @"\s+");
			// Needs at least 12 whitespace-separated numbers; any extra ones are ignored.
			if (sn.Length < CpiSeasonal.Length)
				return false;
			for (int i = 0; i < CpiSeasonal.Length; i++) {
				// A parse failure can leave CpiSeasonal partly overwritten and CpiSeasonalSum
				// partial.
				if (!double.TryParse(sn[i], out CpiSeasonal[i])) {
					return false;
				}
				CpiSeasonalSum += CpiSeasonal[i];
			}
			return true;
		}
		void ResetCpiSeasons() {
			for (int i = 0; i < CpiSeasonal.Length; i++)
				CpiSeasonal[i] = 1.0;
		}
		// Gets semicolon separated set of values like "yyyy/mm=val;yyyy=val;..."
		public bool TrySetPeriodsFromString(string s) {
			// Earlier period data is cleared first, even when the new string then fails to parse.
			m_PeriodInflation.Clear();
			if (string.IsNullOrEmpty(s)) {
				return true;
			}
			string[] sn = Regex.Split(s, @"\s*;\s*");
			for (int i = 0; i < sn.Length; i++) {
				if (string.IsNullOrEmpty(sn[i]))
					continue;
				// Each entry is tried as a month ("yyyy/mm" or "mm/yyyy") and then as a year; a
				// single bad entry fails the whole string.
				if (!TrySetMonthlyInf(sn[i]) && !TrySetYearlyInf(sn[i]))
					return false;
			}
			return true;
		}
		public void AddInfPeriod(Period period, double val) {
			if (period == null)
				return;
			m_PeriodInflation[period] = val;
		}
		bool TrySetYearlyInf(string inf) {
			Match m = Regex.Match(inf, @"^\s*(\d\d\d\d)\s*=\s*(-?[\d\.]+)\s*$");
			if (!m.Success) {
				return false;
			}
			int year = Convert.ToInt32(m.Groups[1].Value);
			double val;
			if (!double.TryParse(m.Groups[2].Value, out val)) {
				return false;
			}
			if (double.IsNaN(val)) {
				return false;
			}
			if (year <= 1900) {
				return false;
			}
			// Month 0 is the key for yearly inflation, so it can never clash with a monthly entry.
			Period period = new Period("cpi", year, 0);

			m_PeriodInflation[period] = val;
			return true;
		}
		bool TrySetMonthlyInf(string inf) {
			int year = 0, month = 0;
			double val = double.NaN;
			// yyyy/mm=val
			Match m = Regex.Match(inf, @"^\s*(\d\d\d\d)/(\d\d)\s*=\s*(-?[\d\.]+)\s*$");
			if (m.Success) {
				year = Convert.ToInt32(m.Groups[1].Value);
				month = Convert.ToInt32(m.Groups[2].Value);
				if (!double.TryParse(m.Groups[3].Value, out val))
					return false;
			} else {
				// mm/yyyy=val
				m = Regex.Match(inf, @"^\s*(\d\d)/(\d\d\d\d)\s*=\s*(-?[\d\.]+)\s*$");
				if (!m.Success) {
					return false;
				}
				year = Convert.ToInt32(m.Groups[2].Value);
				month = Convert.ToInt32(m.Groups[1].Value);
				if (!double.TryParse(m.Groups[3].Value, out val))
					return false;
			}
			if (double.IsNaN(val)) {
				return false;
			}
			if (month < 1 || month > 12 || year <= 1900) {
				return false;
			}
			Period period = new Period("cpi", year, month);

			m_PeriodInflation[period] = val;
			return true;
		}

		/// <summary>
		/// Gets the inflation (in percent) for the given asset on the given day
		/// </summary>
		/// <param name="infDate">the date to recieve inflation on</param>
		/// <returns>Double.NaN is returned if the set is not loaded or the inflation can't be computed</returns>
		public double GetInflation(string linkedAsset, DateTime infDate, double nextMonthInf, out string errs) {
			// Valid values are: "current", "CPI", "<currencyCode>", "<IndexName>". "nominal" == "<currencyCode>" === "ILS";
			if (!IsLoaded) {
				errs = "Inflation set is not loaded";
				return Double.NaN;
			}
			errs = null;
			// Any asset other than lower-case "cpi" has zero inflation; a null linkedAsset throws.
			if (linkedAsset.CompareTo("cpi") != 0)
				return 0.0;
			if (CpiDate == DateTime.MinValue) {
				errs = "iset: invalid cpi date";
				return double.NaN;
			}
			if (infDate == CpiDate) // no inflation between cpi date and next cpi date
				return 0.0;

			DateTime stateDate = CpiDate;
			// General shapshot. If being cached inflation for the first time, втч приращение,
			// then was changed cpi or its surrogat, then we have to caclc anew.
			if (m_CpiInflationDateCache == null
				|| !m_CpiInflationDateCache.BelongsTo(nextMonthInf, stateDate)) {
				m_CpiInflationDateCache = new CpiInflationDateCache(nextMonthInf, stateDate);
				m_LastInflationHold = new LastInflationHold();
			}
			double cpiDateInf = m_CpiInflationDateCache.TryGetDateInflation(infDate, nextMonthInf, stateDate);
			if (!Double.IsNaN(cpiDateInf)) {
				return cpiDateInf;
			}
			cpiDateInf = GetCpiMidmonthInflation(infDate, nextMonthInf, out errs);
			// A zero result together with an error message is treated as failure and returns 0
			// without caching it.
			if (BondMath.IsZero(cpiDateInf) && !string.IsNullOrEmpty(errs)) // if is cpi 1.0176537 , cpiDateInf != 0
				return 0.0;

			m_CpiInflationDateCache.SetDateInflation(infDate, cpiDateInf, nextMonthInf, stateDate);
			return cpiDateInf;
		}
		// Called only from GetInflation
		private double GetCpiMidmonthInflation(DateTime infDate, double nextMonthInf, out string errs) {
			// Make date on midmonth
			errs = null;
			int monthDay = infDate.Day;
			DateTime refDate = infDate;
			// Dates are measured to mid-month. Example: 20 March counts toward 15 April, and 10
			// March toward 15 March.
			if (monthDay > 15)
				refDate = refDate.AddMonths(1);
			// This is midmonth
			refDate = new DateTime(refDate.Year, refDate.Month, 15);

			// Go through months by month from CpiDate to inflation date calculating it accordingly to midmonth and surrogat
			DateTime cpiDateTemp = m_CpiDate;
			if (CpiDate == DateTime.MinValue) {
				errs = "iset: invalid cpi date";
				return double.NaN;
			}
			cpiDateTemp = new DateTime(cpiDateTemp.Year, cpiDateTemp.Month, 15);
			double totalInf = 1.0;
			// Cache inflation impacts with problem: new coupon summ count causes repeating
			// intermediate summ recomputation
			DateTime dtx = cpiDateTemp; dtx = dtx.AddMonths(1);
			// Reuses the compound product up to the last month reached, when the start is the same
			// and the target is later.
			if (m_LastInflationHold.StartDate == dtx && m_LastInflationHold.EndDate != DateTime.MinValue
				&& refDate > m_LastInflationHold.EndDate) {
				totalInf = m_LastInflationHold.Inflation;
				dtx = m_LastInflationHold.EndDate.AddMonths(1);
			} else {
				m_LastInflationHold.EndDate = DateTime.MinValue;
				m_LastInflationHold.StartDate = dtx;
				m_LastInflationHold.Inflation = totalInf;
			}
			while (dtx < refDate) {
				double monthInf = GetCpiMonthInflation(dtx.Year, dtx.Month, nextMonthInf, out errs);
				if (BondMath.IsZero(monthInf) && !string.IsNullOrEmpty(errs)) return 0.0;

				// Monthly percents compound. Example: 1% then 2% gives 1.01 * 1.02 = 1.0302.
				totalInf = totalInf * (1.0 + monthInf / 100.0);
				// put accumulated, partually used inflation into cache
				m_LastInflationHold.EndDate = dtx;
				m_LastInflationHold.Inflation = totalInf;
				dtx = dtx.AddMonths(1);
			}
			double inf15daysInMonth = GetCpiMonthInflation(dtx.Year, dtx.Month, nextMonthInf, out errs);
			if (BondMath.IsZero(inf15daysInMonth) && !string.IsNullOrEmpty(errs)) return 0.0;

			dtx = refDate;
			dtx = dtx.AddMonths(-1);
			int days = DateTime.DaysInMonth(dtx.Year, dtx.Month);
			// dealing with date from
			if (monthDay == 15)
				monthDay = days;
			else if (monthDay < 15)
				monthDay += days - 15;
			else
				monthDay -= 15;
			if (monthDay == 0 || days == 0) {
				errs = "GetMidmonthInflation: wrong date";
				return Double.NaN;
			}
			inf15daysInMonth *= (monthDay / (double)days);

			totalInf = totalInf * (1.0 + inf15daysInMonth / 100.0);
			return (totalInf - 1.0) * 100.0;
		}
		public double GetCpiMonthInflation(int year, int month, double nextMonthInf, out string errs) {
			errs = string.Empty;
			DateTime stateDate = new DateTime(year, month, DateTime.DaysInMonth(year, month));
			DateTime cpiDateTemp = m_CpiDate;
			if (CpiDate == DateTime.MinValue) {
				errs = "iset: invalid cpi date";
				return double.NaN;
			}
			double monthInf, yearInf;
			// A given nextMonthInf replaces the data only for the month right after CpiDate.
			if (!double.IsNaN(nextMonthInf)) {
				DateTime nextDate = new DateTime(cpiDateTemp.Year, cpiDateTemp.Month, 1);
				nextDate = nextDate.AddMonths(1);
				if (year == nextDate.Year && month == nextDate.Month) {
					return nextMonthInf;
				}
			}
			// Let's take direct data from inflation set
			if (try_get_cpi_inf4month(out monthInf, year, month, out errs)) {
				return monthInf;
			}
			if (!string.IsNullOrEmpty(errs)) return 0.0;

			// No time - go on
			if (!try_get_cpi_inf4year(out yearInf, year, out errs)) {
				if (!string.IsNullOrEmpty(errs)) return 0.0;
				yearInf = GetCpiYearInflation();
			}
			monthInf = GetCpiMonthInflationFromYear(yearInf, month, out errs);
			if (BondMath.IsZero(monthInf) && !string.IsNullOrEmpty(errs)) return 0.0;

			return monthInf;
		}

		/// <summary>
		/// Gets the inflation (in percent) for the given year and month, feom the most recent data
		/// possible.
		/// </summary>
		/// <param name="year">the year of the inflation</param>
		/// <param name="month">month 1..12</param>
		public double GetMonthInflation(string linkAsset, int year, int month, double nextMonthInf, out string errs) {
			// Valid values are: "current", "CPI", "<currencyCode>", "<IndexName>". "nominal" == "<currencyCode>" === "ILS";
			errs = string.Empty;
			if (linkAsset.CompareTo("cpi") != 0) // Nominal asset is in fact ILS and has no inflation
				return 0.0;
			return GetCpiMonthInflation(year, month, nextMonthInf, out errs);
		}
		// Called only from GetCpiMonthInflation()
		private double GetCpiYearInflation() {
			return CpiYearInflation;
		}
		/// <summary>Month is 1..12</summary>
		double GetCpiMonthInflationFromYear(double yearInf, int month, out string errs) {
			errs = null;
			const string linkAsset = "cpi";
			if (month < 1 || month > 12) {
				errs = "get month inf from year inf - bad month " + month.ToString();
				return 0.0;
			}
			double seassum = GetCpiSeasonalSum(linkAsset, out errs);
			if (!string.IsNullOrEmpty(errs) || seassum < 1e-5) {
				errs = string.Format("seasonal sum - bad val [{0}] in calc of month inf fron year inf", seassum);
				return 0.0;
			}
			double monthSeasRatio = GetCpiSeasonalRatio(linkAsset, month, out errs);
			if (!string.IsNullOrEmpty(errs)) return 0.0;

			// Example: yearly 12% with equal seasonal weights of 1 gives ratio 1/12, so
			// (1.12^(1/12) - 1) * 100, about 0.949% per month.
			double ratio = monthSeasRatio / seassum;
			return (Math.Pow(1.0 + yearInf / 100.0, ratio) - 1.0) * 100.0;
		}
		double GetCpiSeasonalRatio(string linkAsset, int month, out string errs) {
			errs = null;
			string msg = string.Empty;
			if (month < 1 || month > 12)
				msg += " bad month";
			if (msg != string.Empty) {
				errs = "GetSeasonalRatio: " + msg;
				return Double.NaN;
			}
			return CpiSeasonal[month - 1];
		}
		double GetCpiSeasonalSum(string linkAsset, out string exmsg) {
			exmsg = string.Empty;
			if (BondMath.IsZero(CpiSeasonalSum))
				exmsg += "wrong season";
			return CpiSeasonalSum;
		}
		bool try_get_cpi_inf4year(out double inflation, int year, out string errs) {
			errs = null;
			inflation = 0.0;
			if (year <= 1900) {
				errs = "get inflation for a year: bad year " + year.ToString();
				return false;
			}
			const string name = "cpi";
			Period period = new Period(name, year, 0);
			bool ret = m_PeriodInflation.TryGetValue(period, out inflation);
			// A stored NaN is read as 0, while the return value still reports that the key was
			// found.
			if (Double.IsNaN(inflation))
				inflation = 0.0;
			return ret;
		}
		bool try_get_cpi_inf4month(out double inflation, int year, int month, out string errs) {
			errs = null;
			inflation = 0.0;
			const string name = "cpi";
			if (year <= 1900 || month < 1 || month > 12) {
				errs = string.Format("get inflation for a month: bad month({0}) or year({1}) ", month, year);
				return false;
			}
			Period period = new Period(name, year, month);
			bool ret = m_PeriodInflation.TryGetValue(period, out inflation);
			if (Double.IsNaN(inflation))
				inflation = 0.0;
			return ret;
		}
		/// <summary>
		/// The caches are not copied, so a clone starts with
		/// none of them.
		/// </summary>
		public object Clone() {
			InflationSet set = new InflationSet();
			set.m_CpiDate = m_CpiDate;
			set.m_CpiRate = m_CpiRate;
			foreach (KeyValuePair<Period, double> kv in m_PeriodInflation)
				set.m_PeriodInflation[(Period)kv.Key.Clone()] = kv.Value;
			set.Name = Name;
			set.Base = Base;
			set.Description = Description;
			set.CpiYearInflation = CpiYearInflation;
			set.CpiSeasonal = this.CpiSeasonal.Clone() as double[];
			set.CpiSeasonalSum = CpiSeasonalSum;
			set.IsLoaded = IsLoaded;
			return set;
		}
		public static InflationSet GetEmptyInflation() {
			InflationSet set = new InflationSet();
			set.Name = "ברירת מחדל";
			set.Base = string.Empty;
			set.Description = "סט אינפלציה ברירת מחדל";
			set.CpiYearInflation = 0.0;
			// Equal weights of 1 spread the yearly inflation evenly over the months, and with
			// CpiYearInflation at 0 every month gives 0.
			set.TrySetSeasonsFromString("1 1 1 1 1 1 1 1 1 1 1 1");

			set.IsLoaded = true;
			return set;
		}
		/// <summary>
		/// Stores monthly inflation data so not to compute from scratch every time. When next value is set,
		/// but date/sesonal/rate values are preserved, then only this nwely set month will be processed third.
		/// Have to caclulate inflation from one date to another any time, since dates by themselves make no sense.
		/// </summary>
		class CpiInflationDateCache {
			/// <summary>
			/// Caches dates of inflation according to next valid month inflation and startDate
			/// </summary>
			private Dictionary<DateTime, double> m_Iflation;
			private double m_NextMonthInf = Double.NaN;
			private DateTime m_StartDate;

			public CpiInflationDateCache(double nextMonthInf, DateTime startDate) {
				m_StartDate = startDate;
				m_NextMonthInf = nextMonthInf;
				m_Iflation = new Dictionary<DateTime, double>();
			}
			public double NextMonthInf { get { return m_NextMonthInf; } }
			public DateTime StartDate { get { return m_StartDate; } }

			public bool BelongsTo(double nextMonthInf, DateTime startDate) {
				// nextMonthInf is compared with BondMath.EqualDouble, so whether a NaN matches a
				// NaN depends on that method.
				return startDate == m_StartDate
					&& BondMath.EqualDouble(m_NextMonthInf, nextMonthInf);
			}
			/// <param name="nextMonthInf">Inflation of next valid month</param>
			/// <param name="startDate">Date from which we count inflation</param>
			public bool SetDateInflation(DateTime dt, double inf, double nextMonthInf, DateTime startDate) {
				if (!BelongsTo(nextMonthInf, startDate))
					return false;
				if (!m_Iflation.ContainsKey(dt))
					m_Iflation.Add(dt, inf);
				else
					m_Iflation[dt] = inf;
				return true;
			}
			public double TryGetDateInflation(DateTime dt, double nextMonthInf, DateTime startDate) {
				double val;
				if (!BelongsTo(nextMonthInf, startDate) || !m_Iflation.TryGetValue(dt, out val))
					return double.NaN;
				return val;
			}
		}
	}
}
