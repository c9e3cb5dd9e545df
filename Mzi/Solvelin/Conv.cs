using System;
using System.ComponentModel;
using System.Drawing;

namespace Solvelin
{
  /// <summary>
  /// Colours and fonts to and from the invariant strings their type converters write
  /// ("Red", "12, 34, 56", "Arial, 10pt, style=Bold").
  /// </summary>
  public static class Conv
  {
    /// <summary>
    /// Color.Empty for an empty or unreadable string.
    /// </summary>
    public static Color str2color(string s)
    {
      if (string.IsNullOrEmpty(s))
        return Color.Empty;
      try
      {
        return (Color)TypeDescriptor.GetConverter(typeof(Color)).ConvertFromInvariantString(s.Trim());
      }
      catch (Exception)
      {
        return Color.Empty;
      }
    }

    public static string color2str(Color c)
    {
      return TypeDescriptor.GetConverter(typeof(Color)).ConvertToInvariantString(c);
    }

    /// <summary>
    /// The system default font for an empty or unreadable string.
    /// </summary>
    public static Font str2font(string s)
    {
      if (string.IsNullOrEmpty(s))
        return SystemFonts.DefaultFont;
      try
      {
        return (Font)TypeDescriptor.GetConverter(typeof(Font)).ConvertFromInvariantString(s);
      }
      catch (Exception)
      {
        return SystemFonts.DefaultFont;
      }
    }

    public static string font2str(Font f)
    {
      return TypeDescriptor.GetConverter(typeof(Font)).ConvertToInvariantString(f);
    }
  }
}
