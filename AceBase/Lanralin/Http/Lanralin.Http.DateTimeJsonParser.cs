/*
 * Converts date text from JSON replies into DateTime values, accepting either the
 * /Date(milliseconds with optional ±hhmm offset)/ form or plain "yyyy-MM-dd HH:mm:ss" text read
 * with a fixed culture.
 */
using System;
using System.Globalization;

namespace Lanralin.Http
{
    public class DateTimeJsonParser 
    {
        /// <summary>
        /// Passed to DateTime.TryParseExact so that parsing does not depend on the running thread's
        /// culture.
        /// </summary>
        public static readonly CultureInfo ilCulture = CultureInfo.CreateSpecificCulture("he-IL");
        
        
        public static bool TryParse(string s, out DateTime dt)
        {
            dt = default(DateTime);
                // Check if the string is in JSON format: /Date(1537185288000+0300)/
                const string regPatt = @"\/Date\((\d+)(([+-]\d\d)(\d\d))?\)\/";
                if (s == (rx_i)regPatt)
                {
                    long millisecs = long.Parse(rx.D1);
                    string offset = rx.D2;
                    string offsetHoursStr = rx.D3;
                    string offsetMinsStr = rx.D4;

                    // The count is taken as Unix epoch milliseconds, which gives a UTC time that
                    // is returned unchanged when no offset follows.
                    dt = DateTimeOffset.FromUnixTimeMilliseconds(millisecs).UtcDateTime;

                    if (String.IsNullOrEmpty(offset))
                    {
                        return true;
                    }

                    int offsetHours = int.Parse(offsetHoursStr);
                    int offsetMins = int.Parse(offsetMinsStr);
                    TimeSpan offsetTS = new TimeSpan(offsetHours, offsetMins, 0);
                    // An offset such as +0300 gives hours 3 and minutes 0, which moves the value
                    // three hours ahead while its Kind stays Utc.
                    dt += offsetTS;
                    return true; 
                }

                // Text not in the /Date form, including the empty string that callers pass for
                // null, is tried against the fixed format.
                if (!TryParseExact(s, "yyyy-MM-dd HH:mm:ss", out dt))
                {
                    dt = DateTime.MinValue;
                    return false;
                }

                return true;
        }

        public static bool TryParseExact(string s, string dateTimeFormatStrings, out DateTime dt)
        {
            return DateTime.TryParseExact(s, dateTimeFormatStrings, ilCulture, DateTimeStyles.None, out dt);

        }
    }
 }
