using System;

namespace ICSharpCode.SharpZipLib.Core
{
    /// <summary>
	/// Delegate invoked during processing if a directory failure occurs
	/// </summary>
	public delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);
}
