/*
 * Ranks items and fields against a search string and returns them best match first. The search
 * string is lowercased unless ExactMatch is set, split into words, and each word is stored three
 * ways: raw, with punctuation removed, and with Hebrew final letters turned into their regular
 * forms. GetScore compares each candidate's name, and its symbol when asked, against the whole
 * string first and then word by word. Candidates that score zero are dropped. The rest are sorted
 * by score, with shorter names first on ties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanralin.Core
{
	public static class SearchHelper
	{
		/// <summary>
		/// Shared static server used only by the item search to fetch an official symbol. While it
		/// is null, that fallback is skipped.
		/// </summary>
		public static ICoreServer CoreServ = null;

		public static ItemSearchList Search(
			ItemInfoList items,
			string s,
			ItemSearchOptions itemSearchOptions)
		{
			// An empty or null query returns an empty list without looking at the items.
			if (string.IsNullOrEmpty(s))
			{
				return new ItemSearchList();
			}

			var itemsd = GetSearchItems(items, s, itemSearchOptions);
			var results = GetSortedResults(itemsd);

			return results;
		}

		private static Dictionary<ItemInfo, double> GetSearchItems(ItemInfoList items, string s, ItemSearchOptions itemSearchOptions)
		{
			// When ExactMatch is clear, both the query and each name are lowercased, so matching
			// ignores case. When it is set, case is kept.
			bool ignoreCase = ((itemSearchOptions & ItemSearchOptions.ExactMatch) != ItemSearchOptions.None);
			if (!ignoreCase)
			{
				s = s.FastToLower();
			}

			Dictionary<ItemInfo, double> d = new Dictionary<ItemInfo, double>();
			string[] swords = SplitWords(s);
			// Normalized forms of each query word are built once here so GetWordScore does not
			// rebuild them for every candidate word.
			string[] swords0 = new string[swords.Length];
			string[] swordsNF = new string[swords.Length];
			for (int i = 0; i < swords.Length; i++)
			{
				string sw = swords[i];
				if (string.IsNullOrEmpty(sw))
					continue;
				string sw0 = RemoveSpecialChars(sw);
				string swNF = NoFinals(sw0);
				swords0[i] = sw0;
				swordsNF[i] = swNF;
			}

			foreach (ItemInfo item in items)
			{
				// Chain items are considered only when IncludeChains is set.
				if (((itemSearchOptions & ItemSearchOptions.IncludeChains) != ItemSearchOptions.None) || !item.IsChain)
				{
					bool searchSymbol = ((itemSearchOptions & ItemSearchOptions.SearchSymbol) != ItemSearchOptions.None);

					string name = item.Name;
					if (string.IsNullOrEmpty(name))
					{
						AceLogger.WriteError("no name for item symbol {0}", item.Symbol);
						continue;
					}

					if (!ignoreCase)
					{
						name = name.FastToLower();
					}

					double score = GetScore(name, (searchSymbol) ? item.Symbol : null, s, swords, swords0, swordsNF);
					// When neither the name nor the symbol matches, the item gets a second try
					// against its official_symbol field. That field is always lowercased, whatever
					// ExactMatch says.
					if (score == 0)
					{
						string officalSymbol = null;

						if (CoreServ != null)
							officalSymbol = CoreServ.GetData("", item, new Field("official_symbol"), null) as string;

						if (!String.IsNullOrEmpty(officalSymbol))
							score = GetScore(officalSymbol.FastToLower(), null, s, swords, swords0, swordsNF);

						if (score == 0)
							continue;
					}

					// chains, maybe get a bigger punishment (by name)
					if (item.IsChain)
						score /= 10;

					d.Add(item, score);
				}
			}
			return d;
		}

		public static FieldInfoList Search(FieldInfoList fields, string search, FieldSearchOptions options)
		{
			if (string.IsNullOrEmpty(search))
			{
				return new FieldInfoList();
			}

			Dictionary<FieldInfo, double> scores = GetSearchFields(fields, search, options);
			FieldInfoList results = GetSortedResults(scores);

			return results;
		}

		private static Dictionary<FieldInfo, double> GetSearchFields(FieldInfoList fields,
			string s, FieldSearchOptions options)
		{
			bool wantInternal = ((options & FieldSearchOptions.IncludeInternal) != FieldSearchOptions.None);
			bool searchSymbol = ((options & FieldSearchOptions.SearchSymbol) != FieldSearchOptions.None);
			bool ignoreCase = ((options & FieldSearchOptions.ExactMatch) != FieldSearchOptions.None);

			if (!ignoreCase)
			{
				s = s.FastToLower();
			}

			Dictionary<FieldInfo, double> scores = new Dictionary<FieldInfo, double>();
			string[] swords = SplitWords(s);
			string[] swords0 = new string[swords.Length];
			string[] swordsNF = new string[swords.Length];
			for (int i = 0; i < swords.Length; i++)
			{
				string sw = swords[i];
				if (string.IsNullOrEmpty(sw))
					continue;
				string sw0 = RemoveSpecialChars(sw);
				string swNF = NoFinals(sw0);
				swords0[i] = sw0;
				swordsNF[i] = swNF;
			}

			// Holds the FullSymbol of every field already scored. Only the first field with a
			// given FullSymbol that scores above zero is kept, and a zero-scoring duplicate does
			// not block a later one.
			HashSet<string> dedupe = new HashSet<string>();
			foreach (FieldInfo fi in fields)
			{
				if (dedupe.Contains(fi.FullSymbol))
					continue;

				if (wantInternal || !fi.IsInternal)
				{
					string symbol = fi.Symbol, name = fi.Name;

					if (!ignoreCase)
					{
						name = name.FastToLower();
					}

					double score = GetScore(name,
						searchSymbol ? symbol : null, s, swords, swords0, swordsNF);
					if (score != 0)
					{
						scores.Add(fi, score);
						dedupe.Add(fi.FullSymbol);
					}
				}
			}
			return scores;
		}

		private static double GetScore(string name, string symbol,
			string search, string[] swords, string[] swords0, string[] swordsNF)
		{
			/* Score:
			 * 
			 * 1000: symbol == search || name == search
			 * 900: name without final letters == search
			 * 800: symbol or name starts with search
			 * 700: name without final letters starts with search
			 * <=94: words of name/symbol match words of search
			 */

			double score = 0;
			string nameNF = NoFinals(name);
			// Tiers keep whole-string matches above any word match. A symbol counts only when the
			// caller passes one.
			if ((symbol != null && search == symbol) || (search == name))
			{
				score = 1000;
			}
			else if (search == nameNF)
			{
				score = 900;
			}
			else if ((symbol != null && symbol.StartsWith(search)) || (name.StartsWith(search)))
			{
				// Math.Min caps the inner value at 100, so Math.Max always yields 800. For a
				// 3-letter query, min(100, 60) is 60 and max(800, 60) is 800.
				score = Math.Max(800, Math.Min(100 /*not 800 or higher*/, 20*search.Length));
			}
			else if (nameNF.StartsWith(search))
			{
				// Likewise this is always 700. For length 4, min(75, 60) is 60 and max(700, 60) is
				// 700.
				score = Math.Max(700, Math.Min(75 /* not higher*/, 15 * search.Length));
			}
			else
			{
				string[] words = SplitWords(name);
				score = GetWordScore(swords, swords0, swordsNF, words);
				if (symbol != null)
				{
					words = SplitWords(symbol);
					score += GetWordScore(swords, swords0, swordsNF, words);
				}
				// Name and symbol word scores are added together, then capped at 94 so any word
				// match stays below the prefix tiers.
				if (score > 94) // yep less than 100 !
					score = 94;
			}

			return score;
		}

		private static double GetWordScore(string[] swords, string[] swords0, string[] swordsNF, string[] words)
		{
			double score = 0;
			// Each query word adds points for only the first candidate word it matches, then moves
			// on. For the query "leumi bank" against the name "bank leumi", both words match
			// exactly, giving 20 + 20 = 40.
			for (int i = 0; i < swords.Length; i++)
			{
				string sw = swords[i];
				if (string.IsNullOrEmpty(sw))
					continue;
				string sw0 = swords0[i];
				string swNF = swordsNF[i];


				foreach (string w in words)
				{
					if (w == "")
						continue;
					string w0 = RemoveSpecialChars(w);
					string wNF = NoFinals(w0);

					double add = 0;
					// Checks run from strongest to weakest: exact, without special characters,
					// without final letters, then the same three as substrings.
					if (w == sw)
					{
						add = 20;
					}
					else if (sw0 != "" && w0 == sw0)
					{
						add = 15;
					}
					else if (swNF != "" && wNF == swNF)
					{
						add = 12.5;
					}
					else if (w.Contains(sw))
					{
						add = 10;
					}
					else if (sw0 != "" && w0.Contains(sw0))
					{
						add = 5;
					}
					else if (swNF != "" && wNF.Contains(swNF))
					{
						add = 2.5;
					}

					if (add != 0)
					{
						score += add;
						break;
					}
				}
			}
			return score;
		}

		private static string[] SplitWords(string s)
		{
			if (String.IsNullOrEmpty(s))
				return new string[0];

			// split to words (at ' ', '-', '_', '|')
			string[] words = new string[0];
			int iw = 0;
			int i = 0, start = 0;
			// Any run of separators is skipped without producing empty words, so "a--b " gives
			// ["a", "b"]. The array grows by one slot per word found.
			for (; i < s.Length; i++)
			{
				char ch = s[i];
				if (ch == ' ' || ch == '-' || ch == '_' || ch == '|')
				{
					if (start < i)
					{
						if (iw >= words.Length)
							Array.Resize(ref words, iw + 1);
						words[iw++] = s.Substring(start, i - start);
					}
					start = i + 1;
				}
			}
			if (start < i)
			{
				if (iw >= words.Length)
					Array.Resize(ref words, iw + 1);
				words[iw++] = s.Substring(start, i - start);
			}
			return words;
		}

		/// <summary>
		/// Maps each Hebrew final letter form to its regular form.
		/// </summary>
		static Dictionary<char, char> finalsMap = new Dictionary<char, char>()
		{
			{'ם', 'מ'},
			{'ן', 'נ'},
			{'ף', 'פ'},
			{'ך', 'כ'},
			{'ץ', 'צ'},
		};

		/// <summary>
		/// Characters removed by RemoveSpecialChars before comparing.
		/// </summary>
		static HashSet<char> specialChars = new HashSet<char>
		{
			'^',
			'.', '"', '\'', '(', ')', '[', ']'
		};

		/// <summary>
		/// normalize Hebrew final letters
		/// </summary>
		private static string NoFinals(string s)
		{
			// I don't think we need non-final for 'final-letters'
			char[] re = null;
			for (int i = 0; i < s.Length; i++)
			{
				char ch = s[i];
				char fin;
				if (finalsMap.TryGetValue(ch, out fin))
				{
					// The string is copied only when the first final letter is found. Otherwise
					// the same instance is returned.
					if (re == null)
						re = s.ToCharArray();
					re[i] = fin;
				}
			}
			return (re == null) ? s : new string(re);
		}

		/// <summary>
		/// Remove English and Hebrew special chars - Geresh, Exclusivity sign...
		/// </summary>
		private static string RemoveSpecialChars(string s)
		{
			StringBuilder sb = null;
			int length = 0;
			for (int i = 0; i < s.Length; i++)
			{
				char ch = s[i];
				if (specialChars.Contains(ch))
				{
					if (sb == null)
					{
						// Until the first special character is found, every character has been
						// kept, so length equals i. The builder starts with that prefix and then
						// takes only the non-special characters. For example, "a.b" gives "a" and
						// then appends "b", producing "ab".
						sb = new StringBuilder(s, 0, length, s.Length);
					}
					continue;
				}

				if (sb != null)
				{
					sb.Append(ch);
				}
				length++;
			}
			return (sb == null) ? s : sb.ToString();
		}

		private static ItemSearchList GetSortedResults(Dictionary<ItemInfo, double> r)
		{
			var results = new ItemSearchList();

			// Sorted by score descending, with shorter names first when scores are equal.
			results.AddRange(r.OrderByDescending((x) => x.Value)
								.ThenBy((x) => x.Key.Name.Length)
								.Select(y => new ItemSearchInfo(y.Key)));
			return results;
		}

		private static FieldInfoList GetSortedResults(Dictionary<FieldInfo, double> r)
		{
			var results = new FieldInfoList();

			results.AddRange(r.OrderByDescending((x) => x.Value)
								.ThenBy((x) => x.Key.Name.Length)
								.Select(y => new FieldInfo(y.Key)));
			return results;
		}
	}
}
