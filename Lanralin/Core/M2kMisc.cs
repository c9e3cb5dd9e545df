/*
 * Sorts numeric security codes into three ranges, 70000000–70099999, 70100000–70199999 and
 * 70200000–70299999, and converts a code from one range to another. Each conversion changes the
 * third character, which selects the range, then replaces the last digit with a check digit
 * computed from the first seven.
 */
namespace Lanralin.Core
{
  public class M2kMisc
  {
    public static bool IsComstock(Lanralin.Core.ItemInfo item)
    {
      int result;
      // A symbol that does not parse as an integer counts as outside the range.
      return !int.TryParse(item.Symbol, out result) ? false : M2kMisc.IsComstock(result);
    }

    public static bool IsComstock(int seccode)
    {
      return seccode >= 70000000 && seccode <= 70099999;
    }

    public static bool IsComStockOrReuters(string secCode)
    {
      int result;
      return int.TryParse(secCode, out result) && result >= 70000000 && result < 70300000;
    }

    public static bool IsReutersRT(int seccode)
    {
      return seccode >= 70200000 && seccode < 70300000;
    }

    public static bool IsReutersDelay(int seccode)
    {
      return seccode >= 70100000 && seccode < 70200000;
    }

    public static string GetComStockSecCode(string secCode)
    {
      double code;
      if (!double.TryParse(secCode, out code))
        return secCode;
      if (code < 70100000.0 || code >= 70300000.0)
        return secCode;
      char[] charArray = secCode.ToCharArray();
      // Index 2 holds the range digit, so 70112345 becomes 70012345 before its last digit is
      // replaced.
      charArray.SetValue('0', 2);
      return M2kMisc.GetSecCodeWithCheckDigit(new string(charArray));
    }

    public static string GetReutersRTSecCode(string secCode)
    {
      double code;
      if (!double.TryParse(secCode, out code))
        return secCode;
      if (code < 70000000.0 || code >= 70200000.0)
        return secCode;
      char[] charArray = secCode.ToCharArray();
      charArray.SetValue('2', 2);
      return M2kMisc.GetSecCodeWithCheckDigit(new string(charArray));
    }

    public static string GetReutersDelaySecCode(string secCode)
    {
      double code;
      if (!double.TryParse(secCode, out code))
        return secCode;
      // Codes already in the 701 range come back unchanged, as do codes outside 700–702.
      if (code < 70000000.0 || code >= 70300000.0 || code >= 70100000.0 && code < 70200000.0)
        return secCode;
      char[] charArray = secCode.ToCharArray();
      charArray.SetValue('1', 2);
      return M2kMisc.GetSecCodeWithCheckDigit(new string(charArray));
    }

    private static string GetSecCodeWithCheckDigit(string fullSecCode)
    {
      string str = fullSecCode.Substring(0, fullSecCode.Length - 1);
      return str + M2kMisc.GetCheckDigit(System.Convert.ToDouble(str)).ToString();
    }

    private static int GetCheckDigit(double secCode)
    {
      // Only prefixes from five to seven digits get a computed digit; any other value gets 0.
      if (secCode < 10000.0 || secCode > 9999999.0)
        return 0;
      int num = 0;
      int index = 1;
      while (index <= 7)
      {
        int val1 = (int) (secCode % 10.0);
        secCode /= 10.0;
        // Counting from the rightmost digit, odd positions add the digit sum of twice the digit (7
        // gives 1 + 4), and even positions add the digit itself.
        num += index % 2 != 0 ? val1 / 5 + 2 * val1 % 10 : val1;
        ++index;
      }
      // For prefix 7001234 the sum is 21, so the check digit is 9, giving 70012349.
      return (10 - num % 10) % 10;
    }
  }
}
