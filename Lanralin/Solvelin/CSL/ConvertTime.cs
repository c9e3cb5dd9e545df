using System;

namespace Solvelin.CSL
{
    /// <summary>
    /// Converts between local times and the time_t seconds (since 1970 UTC) of TBuf records.
    /// DeltaHours is added to a record's time when it is read; UseTimezoneDaylight follows the local
    /// summer time, otherwise the standard offset is used all year.
    /// </summary>
    public class ConvertTime
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public bool UseTimezoneDaylight { get; set; } = true;
        public int DeltaHours { get; set; }

        public int To_time_t(DateTime dt)
        {
            DateTime utc = UseTimezoneDaylight ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt - TimeZoneInfo.Local.BaseUtcOffset, DateTimeKind.Utc);
            return (int)(utc.AddHours(-DeltaHours) - Epoch).TotalSeconds;
        }

        public DateTime ToDateTime(int time_t)
        {
            DateTime utc = Epoch.AddSeconds(time_t).AddHours(DeltaHours);
            return UseTimezoneDaylight ? utc.ToLocalTime() : DateTime.SpecifyKind(utc + TimeZoneInfo.Local.BaseUtcOffset, DateTimeKind.Local);
        }
    }
}
