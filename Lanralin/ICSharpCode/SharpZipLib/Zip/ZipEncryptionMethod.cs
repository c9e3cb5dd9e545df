namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
    /// Defines the encryption method to use when adding an entry to a zip archive
    /// </summary>
    public enum ZipEncryptionMethod
    {
        /// <summary>
        /// No encryption
        /// </summary>
        None,

        /// <summary>
        /// Traditional ZipCrypto encryption.  Weak but widely supported
        /// </summary>
        ZipCrypto,

        /// <summary>
        /// Advanced Encryption Standard : 128 bit
        /// </summary>
        AES128,

        /// <summary>
        /// Advanced Encryption Standard : 256 bit
        /// </summary>
        AES256,
    }
}
