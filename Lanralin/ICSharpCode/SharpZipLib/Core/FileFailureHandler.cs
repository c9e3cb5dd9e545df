using System;

namespace ICSharpCode.SharpZipLib.Core
{
    /// <summary>
	/// Delegate invoked during processing if a file failure occurs
	/// </summary>
	public delegate void FileFailureHandler(object sender, ScanFailureEventArgs e);
}
