namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
    /// The method under test has completed.
    /// </summary>
    public delegate void ZipTestResultHandler(TestStatus status, string message);
}
