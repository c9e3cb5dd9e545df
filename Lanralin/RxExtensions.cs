using System.Text.RegularExpressions;
using Lanralin;
using Lanralin.RegExp2;

/// <summary>
/// The rx helpers as string methods. In the global namespace, as their callers (in Lanralin.*,
/// LorroRix, ...) import none for them. M, Match, RxMatch and RxIsMatch set rx.D0..D9, Pre and Post
/// (also read as RE.D1..); SafeMatch returns its own RxMatch instead.
/// </summary>
public static class RxExtensions
{
	public static bool M(this string s, string pattern) { return rx.M(s, pattern); }
	public static bool Match(this string s, string pattern) { return rx.M(s, pattern); }
	public static bool RxMatch(this string s, string pattern) { return rx.M(s, pattern); }
	public static bool RxIsMatch(this string s, string pattern) { return rx.M(s, pattern); }

	public static RxMatch SafeMatch(this string s, string pattern) { return new RxMatch(Regex.Match(s, pattern)); }

	public static string RxReplace(this string s, string pattern, string replacement) { return Regex.Replace(s, pattern, replacement); }
	public static string ReplaceRx(this string s, string pattern, string replacement) { return Regex.Replace(s, pattern, replacement); }
	public static string SafeReplaceRx(this string s, string pattern, string replacement) { return Regex.Replace(s, pattern, replacement); }

	/// <summary>Ignores case in the next test: <c>file.I().IsMatch(@"\.zip$")</c>.</summary>
	public static IgnoreCase I(this string s) { return new IgnoreCase(s); }

	public class IgnoreCase
	{
		readonly string s;

		internal IgnoreCase(string s) { this.s = s; }

		public bool IsMatch(string pattern) { return Regex.IsMatch(s, pattern, RegexOptions.IgnoreCase); }
	}
}
