using System;

namespace Lanralin
{
	/// <summary>
	/// Hebrew text of the DOS-era files and of the exchange feed: it is kept in visual ("physical")
	/// order, left to right as displayed, the feed's in the 7-bit code (alef '`' .. tav 'z').
	/// P2L turns it into logical order, L2P back.
	/// </summary>
	public static class Hebrew
	{
		/// <summary>The OEM (DOS) Hebrew code page those files are written in.</summary>
		public const int OemCodePage = 862;

		const char Alef = '\u05D0', Tav = '\u05EA';

		public static bool IsPhysicalHebrew(char c) { return c >= Alef && c <= Tav; }

		/// <summary>Hebrew letters to the 7-bit code; other characters stay.</summary>
		public static string HebUnicodeTo7Bit(string s) { return Shift(s, Alef, Tav, '`'); }

		/// <summary>Visual to logical order; from7Bit first reads the 7-bit code as Hebrew letters.</summary>
		public static string P2L(string s, bool from7Bit = false) { return Reorder(from7Bit ? Shift(s, '`', 'z', Alef) : s); }

		/// <summary>Logical to visual order; to7Bit then writes the letters in the 7-bit code.</summary>
		public static string L2P(string s, bool to7Bit)
		{
			s = Reorder(s);
			return to7Bit ? HebUnicodeTo7Bit(s) : s;
		}

		static string Shift(string s, char first, char last, char to)
		{
			char[] c = s.ToCharArray();
			for (int i = 0; i < c.Length; i++)
				if (c[i] >= first && c[i] <= last)
					c[i] = (char)(c[i] - first + to);
			return new string(c);
		}

		/// <summary>
		/// A right-to-left line's visual order is its logical order read backwards, except that runs
		/// of left-to-right text (Latin letters and digits, with what stands between them) keep their
		/// order, and brackets outside them turn around. So the same step goes both ways. A line
		/// without Hebrew letters stays as it is.
		/// </summary>
		static string Reorder(string s)
		{
			if (s.IndexOfAny(HebrewLetters) < 0)
				return s;
			char[] c = s.ToCharArray();
			Array.Reverse(c);
			for (int i = 0; i < c.Length; i++)
			{
				if (!IsLeftToRight(c[i]))
				{
					int m = Brackets.IndexOf(c[i]);
					if (m >= 0)
						c[i] = Brackets[m ^ 1];
					continue;
				}
				int end = i;
				for (int k = i + 1; k < c.Length && !IsPhysicalHebrew(c[k]); k++)
					if (IsLeftToRight(c[k]))
						end = k;
				Array.Reverse(c, i, end - i + 1);
				i = end;
			}
			return new string(c);
		}

		const string Brackets = "()[]{}<>";
		static readonly char[] HebrewLetters = Shift("`abcdefghijklmnopqrstuvwxyz", '`', 'z', Alef).ToCharArray();

		static bool IsLeftToRight(char c) { return char.IsLetterOrDigit(c) && !IsPhysicalHebrew(c); }
	}
}
