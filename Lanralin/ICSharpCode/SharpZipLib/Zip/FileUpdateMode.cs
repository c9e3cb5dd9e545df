namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
    /// Indicates how the next update will be performed.
    /// </summary>
    public enum FileUpdateMode
    {
        /// <summary>
        /// Perform all updates on temporary files ensuring safety in case of failure. (Linux style)
        /// </summary>
        Safe = 0,

        /// <summary>
        /// Update zip files directly, carrying the risk of data loss in case of failure. (Windows style)
        /// </summary>
        Direct = 1,
    }
}
