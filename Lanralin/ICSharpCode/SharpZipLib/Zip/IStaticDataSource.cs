using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
    /// <summary>
    /// Represents a source of data that can be evaluated multiple times.
    /// </summary>
    public interface IStaticDataSource
    {
        /// <summary>
        /// Get the source returning a new instance of a stream each time it is called.
        /// </summary>
        /// <returns>A new instance of a stream representing this source.</returns>
        Stream GetSource();
    }
}
