namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Callers must keep offset plus count within data's length. Only that slice is the tag's raw
	/// content.
	/// </summary>
	internal interface ITaggedDataFactory
	{
		/// <summary>
		/// Create tag data.
		/// </summary>
		/// <param name="tag">The tag id.</param>
		/// <param name="data">Raw tag data.</param>
		/// <param name="offset">The offset in the raw data.</param>
		/// <param name="count">The raw data count.</param>
		/// <exception cref="ZipException">
		/// The format of the tagged data is invalid.
		/// </exception>
		/// <returns>The resulting tag.</returns>
		ITaggedData Create(short tag, byte[] data, int offset, int count);
	}
}
