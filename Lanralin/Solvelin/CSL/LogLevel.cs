namespace Solvelin.CSL
{
    /// <summary>
    /// The log severity level
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Lower numbers are more severe, so level &lt;= Warning keeps Fatal, Error and Warning.
        /// </summary>
        Fatal   = 0,
        Error   = 1,
        Warning = 2,
        Info    = 3,
        Verbose = 4,
        Debug   = 5,
    }
}
