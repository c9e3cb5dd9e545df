using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
    /// <summary>
    /// Defines internal values and operations used by <see cref="ZipFile"/> class.
    /// </summary>
    public interface IArchiveStorage
    {
        /// <summary>
        /// Get a value indicating how updates are to be done.
        /// </summary>
        FileUpdateMode UpdateMode { get; }

        /// <summary>
        /// Get an output stream to use to write replacement entries to.
        /// </summary>
        /// <returns></returns>
        Stream GetTemporaryOutput();

        /// <summary>
        /// Convert a temporary output stream to its final form.
        /// </summary>
        /// <returns></returns>
        Stream ConvertTemporaryToFinal();

        /// <summary>
        /// Make a temporary copy of a stream.
        /// </summary>
        /// <param name="stream">The <see cref="Stream"/> to copy.</param>
        /// <returns>A temporary <see cref="Stream"/> output copy.</returns>
        Stream MakeTemporaryCopy(Stream stream);

        /// <summary>
        /// Return a <see cref="Stream"/> suitable for performing direct updates on the original source.
        /// </summary>
        /// <returns>A <see cref="Stream"/> suitable for direct updating.</returns>
        /// <remarks>If direct updating isnt possible a temporary stream is returned.</remarks>
        Stream OpenForDirectUpdate(Stream stream);

        /// <summary>
        /// Dispose of the temporary storage.
        /// </summary>
        void Dispose();
    }
}
