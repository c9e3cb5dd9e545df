using System.Text.RegularExpressions;

namespace Lanralin.RegExp2
{
	/// <summary>A match the caller keeps (string.SafeMatch), so threads share no groups.</summary>
	public class RxMatch
	{
		readonly Match m;

		internal RxMatch(Match m) { this.m = m; }

		public bool Success { get { return m.Success; } }
		public string D1 { get { return m.Groups[1].Value; } }
		public string D2 { get { return m.Groups[2].Value; } }
		public string D3 { get { return m.Groups[3].Value; } }
	}
}
