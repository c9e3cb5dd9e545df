namespace Lanralin
{
	/// <summary>
	/// The last-match helper Args uses: m matches (as rx does, sharing its groups), M(n) is group n,
	/// Mbefore and Mafter the text before and after the match.
	/// </summary>
	public static class Reg
	{
		public static bool m(string s, string pattern) { return rx.M(s, pattern); }

		public static string M(int group) { return rx.D(group); }

		public static string Mbefore() { return rx.Pre; }

		public static string Mafter() { return rx.Post; }
	}
}
