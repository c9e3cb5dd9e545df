namespace Solvelin.Ace.Util
{
  /// <summary>
  /// The texts shown to the user, looked up by the text the code is written with. The program
  /// ships in that one language, so a text is its own translation.
  /// </summary>
  public static class Locale
  {
    public static string GetString(string text)
    {
      return text;
    }
  }
}
