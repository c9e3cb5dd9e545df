namespace Solvelin.Ace.YahooProvider
{
    /// <summary>
    /// Stand-in for the sign-in to Yahoo's paid real-time quotes, a sign-in service that is not
    /// rebuilt: no sign-in is made, so the quotes are the delayed ones.
    /// </summary>
    public static class YahooLogin
    {
        public static bool IsRealtime()
        {
            return false;
        }
    }
}
