namespace Lanralin.Core.Calculator
{
    /// <summary>
    /// The "derivativetype" codes of options (1 to 9): Call starts at 1, as in the client's options
    /// view; the 28 kinds follow.
    /// </summary>
    public enum OptionType
    {
        Call = 1,
        Put,
        Future,
        Call28,
        Put28,
    }
}
