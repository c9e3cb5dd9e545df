using System.Linq;

namespace ICSharpCode.SharpZipLib.Core
{
    /// <summary>
    /// Defines the contract for name transformations used when working with Zips and Tars.
    /// </summary>
    /// <remarks>
    /// Name transforms are used to convert names on entries in zip files to a safe form when
    /// extracting zips, creating zips or taking tar entry names as files.
    /// Safe in this context prevents an individual name for a zip or tar entry from being rooted,
    /// start from the <see cref="System.IO.Directory.GetCurrentDirectory">current directory</see> 
    /// or containing '..' sections.  
    /// Unless you are handling this in another layer its suggested to always use a transform.
    /// </remarks>
    public interface INameTransform
    {
        /// <summary>
        /// Given a name return a transformed value.
        /// </summary>
        /// <param name="name">The name to transform.</param>
        /// <returns>The transformed file name.</returns>
        string TransformFile(string name);

        /// <summary>
        /// Given a directory name return a transformed value.
        /// </summary>
        /// <param name="name">The name to transform.</param>
        /// <returns>The transformed directory name.</returns>
        string TransformDirectory(string name);
    }
}
