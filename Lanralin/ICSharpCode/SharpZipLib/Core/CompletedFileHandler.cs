using System;

namespace ICSharpCode.SharpZipLib.Core
{
    /// <summary>
	/// Delegate invoked when a file has been completely processed during a scan operation.
	/// </summary>
	/// <remarks>
	/// The file processed may of course have failed in some way.
	/// </remarks>
	public delegate void CompletedFileHandler(object sender, ScanEventArgs e);
}
