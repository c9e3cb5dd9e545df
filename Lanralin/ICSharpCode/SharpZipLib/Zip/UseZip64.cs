namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
    /// Determines whether Zip64 extensions are used when creating Zip files.
    /// </summary>
    /// <remarks>
    /// Zip64 extensions add 20 bytes to each header and require WinZip 8, PKZIP 4.5 or later.
    /// Older archivers may not understand them or handle them correctly.
    /// </remarks>
    public enum UseZip64
    {
        /// <summary>
        /// Zip64 extensions are never used.
        /// </summary>
        Off,

        /// <summary>
        /// Zip64 extensions are always used.
        /// </summary>
        On,

        /// <summary>
        /// #ZipLib will use Zip64 extensions as required.
        /// </summary>
        /// <remarks>
        /// If they are not needed Zip64 extensions aren't used.
        /// This currently applies only to individual entries, if the archive requires
        /// Zip64 extensions to be used for example when its size is over 4GB this may
        /// create zip files that may not be compatible with other archivers!
        /// </remarks>
        Dynamic,
    }
}
