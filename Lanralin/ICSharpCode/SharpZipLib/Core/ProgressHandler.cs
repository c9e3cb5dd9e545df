using System;

namespace ICSharpCode.SharpZipLib.Core
{
    /// <summary>
	/// Delegate invoked when a directory is processed.
	/// </summary>
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);
}
