/*
 * Converts strings, OLE Automation doubles and boxed DateTime values to DateTime using a fixed
 * list of exact formats and a he-IL culture that the static constructor adjusts once. ToDateTime
 * sends strings through TryParseExact and returns DateTime.MinValue for null, unparsable or
 * unsupported input.
 */
using System;
using System.Globalization;

namespace Lanralin
{
  public static class DateTimeParser
  {
    public static readonly CultureInfo ilCulture;

    /// <summary>
    /// DateTime.TryParseExact tries these formats in turn until one matches; "o" and "s" are the
    /// standard round-trip and sortable patterns.
    /// </summary>
    public static readonly string[] dateTimeFormatStrings;

    static DateTimeParser()
    {
      ilCulture = CultureInfo.CreateSpecificCulture("he-IL");
      dateTimeFormatStrings = new string[]
      {
        "HH:mm:ss",
        "HH:mm",
        "dd-MM-yyyy",
        "dd-MM-yy",
        "d-M-yyyy",
        "d-M-yy",
        "dd.MM.yy",
        "d.M.yy",
        "d.M.yyyy",
        "dd.MM.yyyy",
        "dd/MM/yy",
        "dd/MM/yyyy",
        "d/M/yyyy",
        "d/M/yy",
        "dd/MM/yyyy HH:mm:ss",
        "dd/MM/yy HH:mm:ss",
        "HH:mm dd.MM.yy",
        "dd-MM-yy HH:mm:ss",
        "dd-MM-yyyy HH:mm:ss",
        "o",
        "s",
      };

      if (ilCulture != null && ilCulture.Calendar != null)
      {
        // Two-digit years up to 69 map to 20xx and later ones map to 19xx, so "05-03-69" gives
        // 2069 and "05-03-70" gives 1970.
        ilCulture.Calendar.TwoDigitYearMax = 2069;
      }

      if (ilCulture != null && ilCulture.DateTimeFormat != null)
      {
        // In a format string "/" stands for the culture's date separator, so fixing it to "/"
        // makes patterns such as "dd/MM/yy" match a literal slash.
        ilCulture.DateTimeFormat.DateSeparator = "/";
      }
    }

    public static bool TryParseExact(string s, out DateTime dt)
    {
      return DateTime.TryParseExact(s, dateTimeFormatStrings, ilCulture, DateTimeStyles.None, out dt);
    }

    public static DateTime ToDateTime(object o)
    {
      DateTime dt;

      if (o == null)
      {
        return DateTime.MinValue;
      }

      if (o is DateTime)
      {
        return (DateTime)o;
      }

      if (o is string)
      {
        // A string that fails every format does not return here; it falls through to the else
        // branch below and yields MinValue.
        if (TryParseExact((string)o, out dt))
        {
          return dt;
        }
      }

      if (o is double)
      {
        try
        {
          // FromOADate throws for doubles outside the OLE Automation date range, and that case
          // becomes MinValue.
          dt = DateTime.FromOADate((double)o);
        }
        catch
        {
          dt = DateTime.MinValue;
        }
      }
      else
      {
        return DateTime.MinValue;
      }
      return dt;
    }
  }
}
