namespace ICSharpCode.SharpZipLib.Zip.Compression
{
    /// <summary>
    /// Strategies for deflater
    /// </summary>
    public enum DeflateStrategy
    {
        /// <summary>
        /// Default is the default strategy
        /// </summary>
        Default        = 0,


        /// <summary>
        /// Filtered uses filtered data encoding
        /// </summary>
        Filtered       = 1,


        /// <summary>
        /// HuffmanOnly uses huffman encoding only
        /// </summary>
        HuffmanOnly    = 2,
    }
}
