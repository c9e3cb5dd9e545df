// Stand-in for Easychart.Finance's bar cycles, trading hours and holidays: a cycle is a base
// (tick, minute, ..., year) and a repeat count, written as "MINUTE5", "DAY", "WEEK2"; bars of a
// cycle start at the cycle's boundaries.
using System;
using System.Collections.Generic;

namespace Easychart.Finance
{
    public enum DataCycleBase { TICK, MINUTE, HOUR, DAY, WEEK, MONTH, QUARTER, YEAR }

    public class DataCycle
    {
        public DataCycle()
            : this(DataCycleBase.DAY, 1)
        {
        }

        public DataCycle(DataCycleBase cycleBase, int repeat)
        {
            CycleBase = cycleBase;
            Repeat = repeat < 1 ? 1 : repeat;
        }

        public DataCycleBase CycleBase { get; set; }
        public int Repeat { get; set; }

        public static DataCycle Parse(string s)
        {
            DataCycle cycle;
            if (!TryParse(s, out cycle))
                throw new FormatException("Bad data cycle: " + s);
            return cycle;
        }

        /// <summary>A base name followed by an optional repeat: "MINUTE15", "MINUTES15", "DAY".</summary>
        public static bool TryParse(string s, out DataCycle cycle)
        {
            cycle = null;
            if (string.IsNullOrEmpty(s))
                return false;
            s = s.Trim().ToUpperInvariant();
            int i = s.Length;
            while (i > 0 && char.IsDigit(s[i - 1]))
                i--;
            string name = s.Substring(0, i);
            int repeat = i < s.Length ? int.Parse(s.Substring(i)) : 1;
            DataCycleBase b;
            if (!Enum.TryParse(name, out b) && !(name.EndsWith("S") && Enum.TryParse(name.Substring(0, name.Length - 1), out b)))
                return false;
            cycle = new DataCycle(b, repeat);
            return true;
        }

        /// <summary>The start of the bar that holds the time.</summary>
        public DateTime BarStart(DateTime t)
        {
            switch (CycleBase)
            {
                case DataCycleBase.TICK: return t;
                case DataCycleBase.MINUTE: return t.Date.AddMinutes(Math.Floor(t.TimeOfDay.TotalMinutes / Repeat) * Repeat);
                case DataCycleBase.HOUR: return t.Date.AddHours(Math.Floor(t.TimeOfDay.TotalHours / Repeat) * Repeat);
                case DataCycleBase.DAY: return t.Date;
                case DataCycleBase.WEEK:
                    DateTime sunday = t.Date.AddDays(-(int)t.DayOfWeek);
                    return sunday.AddDays(-7 * (((int)(sunday - DateTime.MinValue).TotalDays / 7) % Repeat));
                case DataCycleBase.MONTH: return new DateTime(t.Year, 1 + (t.Month - 1) / Repeat * Repeat, 1);
                case DataCycleBase.QUARTER: return new DateTime(t.Year, 1 + (t.Month - 1) / (3 * Repeat) * 3 * Repeat, 1);
                default: return new DateTime(t.Year - (t.Year - 1) % Repeat, 1, 1);
            }
        }

        /// <summary>The time a number of bars after the time.</summary>
        public DateTime Add(DateTime t, int bars)
        {
            int n = bars * Repeat;
            switch (CycleBase)
            {
                case DataCycleBase.TICK:
                case DataCycleBase.MINUTE: return t.AddMinutes(n);
                case DataCycleBase.HOUR: return t.AddHours(n);
                case DataCycleBase.DAY: return t.AddDays(n);
                case DataCycleBase.WEEK: return t.AddDays(7 * n);
                case DataCycleBase.MONTH: return t.AddMonths(n);
                case DataCycleBase.QUARTER: return t.AddMonths(3 * n);
                default: return t.AddYears(n);
            }
        }

        public override string ToString()
        {
            return Repeat > 1 ? CycleBase.ToString() + Repeat : CycleBase.ToString();
        }
    }

    /// <summary>A trading session: its start and end times as OLE Automation dates (time of day).</summary>
    public class TimePeriod
    {
        public TimePeriod(double time1, double time2)
        {
            Time1 = time1;
            Time2 = time2;
        }

        public double Time1 { get; set; }
        public double Time2 { get; set; }
    }

    public interface IExchangeHoliday
    {
        bool IsHoliday(DateTime date);
    }

    /// <summary>Saturdays and Sundays are holidays.</summary>
    public class ExchangeHoliday : IExchangeHoliday
    {
        protected DayOfWeek[] WeekendDays = { DayOfWeek.Saturday, DayOfWeek.Sunday };

        public virtual bool IsHoliday(DateTime date)
        {
            return Array.IndexOf(WeekendDays, date.DayOfWeek) >= 0;
        }
    }

    /// <summary>A local exchange's weekend: Fridays and Saturdays.</summary>
    public class LocalExchangeHoliday : ExchangeHoliday
    {
        public LocalExchangeHoliday()
        {
            WeekendDays = new[] { DayOfWeek.Friday, DayOfWeek.Saturday };
        }
    }

    /// <summary>An exchange's trading sessions in a day, its time zone and holidays.</summary>
    public class ExchangeIntraday
    {
        readonly List<TimePeriod> m_Periods = new List<TimePeriod>();

        public static ExchangeIntraday UK
        {
            get
            {
                var uk = new ExchangeIntraday();
                uk.Add(new TimePeriod(new DateTime(1899, 12, 30, 8, 0, 0).ToOADate(), new DateTime(1899, 12, 30, 16, 30, 0).ToOADate()));
                uk.TimeZone = 0;
                return uk;
            }
        }

        public double TimeZone { get; set; }
        public bool ShowFirstXLabel { get; set; }
        public bool NativeCycle { get; set; }
        public IExchangeHoliday ExchangeHoliday { get; set; }

        public TimePeriod[] TimePeriods
        {
            get { return m_Periods.ToArray(); }
            set
            {
                m_Periods.Clear();
                if (value != null)
                    m_Periods.AddRange(value);
            }
        }

        public void Add(TimePeriod period)
        {
            m_Periods.Add(period);
        }

        public int Count
        {
            get { return m_Periods.Count; }
        }

        public TimePeriod this[int index]
        {
            get { return m_Periods[index]; }
        }
    }
}
