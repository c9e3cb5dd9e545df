/*
 * Holds a weekly trading window: a set of days plus a start time and an optional end time of day.
 * SetFromConfig parses comma-separated day names and a dash-separated time range, and IsTrading
 * tests a DateTime against the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin.Core.Base
{
    public class TradingTimes
    {
        public TimeSpan Start;
        public TimeSpan End; // 00:00 (zero) means no end
        public HashSet<DayOfWeek> Days = new HashSet<DayOfWeek>()    // trading days
        { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };

        public TradingTimes()
        {
        }

        public TradingTimes(string days, string times)
        {
            // The parse result is ignored here, so bad config leaves the Monday–Friday default
            // with zero Start and End, which IsTrading treats as trading all day.
            SetFromConfig(days, times);
        }

        public bool SetFromConfig(string sdays, string stimes)
        {
            var sds = sdays.Split(',');
            // Days go into a local set, so a failure on any later value leaves the current fields
            // untouched.
            var loc_days = new HashSet<DayOfWeek>();
            foreach (var sd in sds)
            {
                if (!Enum.TryParse<DayOfWeek>(sd, out var day))
                {
                    AceLogger.WriteError("TradingTimes - bad day of week {0}", sd);
                    return false;
                }
                loc_days.Add(day);
            }
            // The times string must match the dash pattern; the text before and after it is then
            // parsed as TimeSpans, e.g. "09:30 - 17:00".
            if (stimes != (rx)@"\s*-\s*")
            {
                AceLogger.WriteError("TradingTimes - bad times {0}", stimes);
                return false;
            }
            var pre = rx.Pre;
            var post = rx.Post;
            if (!TimeSpan.TryParse(pre, out var start) || !TimeSpan.TryParse(post, out var end))
            {
                AceLogger.WriteError("TradingTimes - bad times {0} or {1} from {2}", pre, post, stimes);
                return false;
            }

            // at this point all set successfully
            Days = loc_days;
            Start = start;
            End = end;
            return true;
        }

        /// <summary>
        /// Check if the give time is as trading time
        /// </summary>
        public bool IsTrading(DateTime dt)
        {
            // A null or empty Days set allows every day.
            if (Days != null && Days.Count > 0 && !Days.Contains(dt.DayOfWeek)) return false;
            if (dt.TimeOfDay < Start) return false;
            // Both bounds are inclusive: with Start 09:00 and End 17:00, 17:00:00 trades and
            // 17:00:01 does not.
            if (End.Ticks != 0 && dt.TimeOfDay > End) return false;
            return true;
        }

        public override string ToString()
        {
            return string.Format("Days={0} Times={1}-{2}", string.Join(",", Days.ToArray()), Start, End);
        }
    }
}
