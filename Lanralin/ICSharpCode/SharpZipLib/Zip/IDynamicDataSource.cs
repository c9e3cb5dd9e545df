using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
    /// <summary>
    /// Provides a dynamic source of data streams.
    /// </summary>
    public interface IDynamicDataSource
    {
        /// <summary>
        /// Get a data source.
        /// </summary>
        /// <param name="entry">The entry to get a source for.</param>
        /// <param name="name">The name for the data.</param>
        Stream GetSource(ZipEntry entry, string name);
    }
}
