namespace Solvelin.Ace.UI
{
	public static class CsvExtensions
	{
		/// <summary>
		/// The text as one CSV value: in quotes, with its quotes doubled, when it holds a comma, a
		/// quote or a line break; null gives an empty value.
		/// </summary>
		public static string ToCsvValue(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return string.Empty;
			if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
				return s;
			return "\"" + s.Replace("\"", "\"\"") + "\"";
		}
	}
}
