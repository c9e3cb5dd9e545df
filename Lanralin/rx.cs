using System;
using System.Text.RegularExpressions;

namespace Lanralin
{
	/// <summary>
	/// Perl-style regular expressions on strings.
	/// <c>s == (rx)"pat"</c> (or <c>!=</c>) matches; a successful match keeps its groups in D0..D9
	/// and the text before and after it in Pre and Post, per thread, until the next successful match.
	/// <c>(rx)(rx_i)"pat"</c> ignores case. <c>s + (rx)pat / rep</c> replaces every match,
	/// <c>s - (rx)pat / rep</c> only the first; rep may use $1.., as in Regex.Replace.
	/// </summary>
	public class rx
	{
		[ThreadStatic]
		static Match last;

		readonly string pattern;
		readonly RegexOptions options;
		readonly string replacement;

		protected rx(string pattern, RegexOptions options, string replacement)
		{
			this.pattern = pattern;
			this.options = options;
			this.replacement = replacement;
		}

		public rx(string pattern) : this(pattern, RegexOptions.None, null) { }

		public static implicit operator rx(string pattern) { return new rx(pattern); }

		public static rx operator /(rx r, string replacement) { return new rx(r.pattern, r.options, replacement); }

		public static bool operator ==(string s, rx r) { return r.IsMatch(s); }
		public static bool operator !=(string s, rx r) { return !r.IsMatch(s); }

		public static string operator +(string s, rx r) { return Regex.Replace(s, r.pattern, r.replacement, r.options); }

		public static string operator -(string s, rx r)
		{
			Match m = Regex.Match(s, r.pattern, r.options);
			return m.Success ? s.Substring(0, m.Index) + m.Result(r.replacement) + s.Substring(m.Index + m.Length) : s;
		}

		/// <summary>Same as <c>s == (rx)pattern</c>.</summary>
		public static bool M(string s, string pattern) { return ((rx)pattern).IsMatch(s); }

		bool IsMatch(string s)
		{
			Match m = Regex.Match(s, pattern, options);
			if (m.Success)
				last = m;
			return m.Success;
		}

		internal static string D(int group) { return last == null ? null : last.Groups[group].Value; }

		public static string D0 { get { return D(0); } }
		public static string D1 { get { return D(1); } }
		public static string D2 { get { return D(2); } }
		public static string D3 { get { return D(3); } }
		public static string D4 { get { return D(4); } }
		public static string D5 { get { return D(5); } }
		public static string D6 { get { return D(6); } }
		public static string D7 { get { return D(7); } }
		public static string D8 { get { return D(8); } }
		public static string D9 { get { return D(9); } }
		public static string Pre { get { return last == null ? null : last.Result("$`"); } }
		public static string Post { get { return last == null ? null : last.Result("$'"); } }
	}

	/// <summary>A pattern that ignores case: <c>(rx)(rx_i)"pat"</c>.</summary>
	public class rx_i : rx
	{
		rx_i(string pattern) : base(pattern, RegexOptions.IgnoreCase, null) { }

		public static implicit operator rx_i(string pattern) { return new rx_i(pattern); }
	}

	/// <summary>The groups of the last match under another name (RE.D1 is rx.D1).</summary>
	public class RE : rx
	{
		RE() : base(null, RegexOptions.None, null) { }
	}
}
