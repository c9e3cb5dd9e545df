/*
 * Parses command-line arguments against an option spec, storing found options in the static Opt
 * dictionary and leaving the rest in List. Spec entries are split on commas or semicolons, and
 * each entry's first word names the option. Later words are aliases or colon type tokens selecting
 * from the pattern table, with b, which takes no value, as the default. Parsing reads from the
 * front and stops at the first argument that is not a known option. All state is static and List
 * is appended to, not reset, so repeated calls accumulate.
 */
using System;
using System.Collections.Specialized;


namespace Lanralin
{
	public class Args
	{
		public delegate void UsageMetod(string mesg);
		public static UsageMetod ProgramUsage = null;

		public static StringDictionary Opt = new StringDictionary();
		public static StringCollection List = new StringCollection();



		/// <summary>
		/// True when the option is present and its stored value is not "-", so a boolean stored as
		/// "-" reads as off.
		/// </summary>
		public static bool bopt(string op) { return Opt.ContainsKey(op) && Opt[op] != "-"; }




		public static void ProcessOptions(string[] argv, string oplist)
		{
			ProcessOptions(argv, oplist, null);
		}

		public static void ProcessOptions(	string[] argv,
											string oplist,
											string usage)
		{
			string e = TryProcessOptions(argv, oplist);
			if (string.IsNullOrEmpty(e))
				return;
			// With a usage text, or when the result is "?", errors are not thrown and the method
			// returns normally.
			if (string.IsNullOrEmpty(usage) && e != "?")
				throw new Exception(e);
		}

		public static string TryProcessOptions(string[] argv, string oplist)
		{
			List.AddRange(argv);

			StringDictionary rex = new StringDictionary();
			rex.Add("b", @"[+-]?");
			rex.Add("s", @".+");
			rex.Add("i", @"[+-]?\d+");
			rex.Add("n", @"[+-]?\d+");
			rex.Add("v", @"[+-]?\d+(\.\d*)?");

			StringDictionary flag = new StringDictionary();
			StringDictionary type = new StringDictionary();

			char[] _cs;
			_cs = new char[] { ';', ',' };
			oplist.Split(_cs);

			string _o, _n, _t, _i;
			while (nnshiftw(out _o, ref oplist, "[,;]"))
			{
				_o = _o.Trim();
				nnshiftw(out _n, ref _o, "\\s+");
				_n = _n.Trim();
				flag.Add(_n, _n);
				type.Add(_n, rex["b"]);
				while (nnshiftw(out _i, ref _o, "\\s+"))
				{
					_i = _i.Trim();
					if (Reg.m(_i, @":\s*([bsinv])"))
						type[_n] = rex[Reg.M(1)];
					else if (Reg.m(_i, ":(.*)"))
						type[_n] = Reg.M(1).Trim();
					else
						flag.Add(_i, _n);
				}
			}

			lock (List)
			{
				while (0 < List.Count)
				{
					if (flag.ContainsKey(List[0]))
					{

						string o = flag[List[0]];
						string x = type[o];
						string s = List[0];
						List.RemoveAt(0);
						// A type that matches the empty string (the b type) takes no value. Other
						// types need the next argument to match: "-n 5" with type i stores "5",
						// while "-n x" returns an error.
						if (match2type("", x))
						{
							Opt.Add(o, "");
							continue;
						}
						if (0 < List.Count && match2type(List[0], x))
						{
							Opt.Add(o, List[0]);
							List.RemoveAt(0);
						}
						else
						{
							return string.Format("bad or missing parm for {0}", s);
						}
					}
					else if (Reg.m(List[0], @"^(-.)(.*)$"))
					{
						if (!flag.ContainsKey(Reg.M(1)))
							break;
						string o = flag[Reg.M(1)];
						string x = type[o];
						string z = Reg.M(2);
						// If the attached rest z fits the type, it is the value. Otherwise a
						// b-type option stores "" and "-" is put back before z, so bundled flags
						// are taken one by one: "-abc" leaves "-bc".
						if (match2type(z, x))
						{
							Opt.Add(o, z);
							List.RemoveAt(0);
						}
						else if (match2type("", x))
						{
							Opt.Add(o, "");
							if (!string.IsNullOrEmpty(z))
								List[0] = "-" + z;
							else
								List.RemoveAt(0);
						}
						else
							break;
					}
					else
						break;
				}
			}

			if (0 < List.Count && "-?" == List[0])
				return "?";

			// A lone "-" or "--" ends option parsing. It is dropped only when the next argument
			// starts with "-", so that argument stays in List as an operand.
			if (0 < List.Count && Reg.m(List[0], @"^--?$"))
			{
				if (1 < List.Count && Reg.m(List[1], @"^-"))
					List.RemoveAt(0);
			}
			else
				if (0 < List.Count && Reg.m(List[0], @"^-."))
				return string.Format("bad option: {0}", List[0]);

			return null;
		}

		/// <summary>
		/// Takes the next piece off src. With no separator left, the whole of src is the last
		/// piece; the method returns false only once src is empty.
		/// </summary>
		private static bool nnshiftw(out string sub, ref string src, string pattern)
		{
			if (Reg.m(src, pattern))
			{
				sub = Reg.Mbefore();
				src = Reg.Mafter();
				return true;
			}
			else if (!string.IsNullOrEmpty(src))
			{
				sub = src;
				src = "";
				return true;
			}
			else
			{
				sub = "";
				return false;
			}
		}

		private static bool match2type( string s, string type )
		{
			return System.Text.RegularExpressions.Regex.IsMatch( s, @"^" + type + @"$" );
		}



	}

}
