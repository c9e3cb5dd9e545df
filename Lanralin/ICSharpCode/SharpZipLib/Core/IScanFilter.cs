namespace ICSharpCode.SharpZipLib.Core
{
    /// <summary>
    /// Scanning filters support
    /// </summary>
    public interface IScanFilter
    {
        /// <summary>
        /// Test a name to see if it "matches" the filter.
        /// </summary>
        /// <param name="name">The name to test.</param>
        /// <returns><c>True</c> if the name matches, <c>False</c> otherwise.</returns>
        bool IsMatch(string name);
    }
}
