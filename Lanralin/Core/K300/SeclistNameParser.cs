/*
 * Expands a security list name pattern into every name variant it describes. Parse first splits
 * the input on curly-brace alternatives into one or two character arrays, then ParseInternal
 * tokenizes each array. Plain text becomes tokens, and each square-bracket group becomes an
 * optional extension chained off the preceding token. EndParse combines the tokens into one name
 * per option depth and passes each name through Hebrew.P2L. Parse errors are logged and yield an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanralin.Core.K300
{
	internal class SeclistNameParser
	{
		#region Variables
		List<string> ResultNames = new List<string>();
		string m_Input = string.Empty;
		char[] charArray;
		char[] charArray1;
		char[] charArray2;
		SecToken currentToken;
		Stack<SecToken> tokenStack;
		List<SecToken> tokenList;
		#endregion

		#region Parse
		internal List<string> Parse(string input)
		{
			m_Input = input;
			ResultNames.Clear();
			if (string.IsNullOrEmpty(input)) return new List<string>();
			// The second variant is parsed only when a '|' appeared, and its names are appended
			// after the first variant's names.
			bool aggregateParsing = ProcessCurlyBrackets(input);
			ResultNames = ParseInternal(charArray1);
			if (aggregateParsing)
			{
				charArray = charArray2;
				List<string> names = ParseInternal(charArray2);
				ResultNames.AddRange(names);
			}
			return ResultNames;
		}
		#endregion

		private bool ProcessCurlyBrackets(string input)
		{
			StringBuilder builder1 = new StringBuilder();
			StringBuilder builder2 = new StringBuilder();
			// Text outside braces goes to both variants, text between '{' and '|' only to the
			// first, and text between '|' and '}' only to the second; e.g. "A{B|C}D" gives "ABD"
			// and "ACD".
			int state = 0; // 0 - normal | 1 - left-bracket | 2 - after separator
			bool hasAggregate = false;
			for (int k = 0; k < input.Length; k++)
			{
				char c = input[k];
				if (c == '{')           //left-bracket
					state = 1;
				else if (c == '|')   //separator
				{
					state = 2;
					hasAggregate = true;
				}
				else if (c == '}')      //right-bracket
					state = 0;
				else if (state == 1)
					builder1.Append(c);
				else if (state == 2)
					builder2.Append(c);
				else// state == 0
				{
					builder1.Append(c);
					builder2.Append(c);
				}
			}
			charArray1 = builder1.ToString().ToCharArray();
			charArray2 = builder2.ToString().ToCharArray();
			return hasAggregate;
		}

		private List<string> ParseInternal(char[] inparr)
		{
			tokenStack = new Stack<SecToken>();
			tokenList = new List<SecToken>();
			currentToken = null;
			try
			{
				for (int idx = 0; idx < inparr.Length; idx++)
				{
					char c = inparr[idx];
					if (c == '[')
					{
						startSQB();
					}
					else if (c == ']')
					{
						closeSQB();
					}
					else
					{
						// Plain characters extend the current token, or start a new top-level
						// token when a closing bracket has reset it.
						if (currentToken == null)
						{
							currentToken = new SecToken();
							tokenList.Add(currentToken);
						}
						currentToken.Add(c);
					}
				}
				return EndParse();
			}
			catch (Exception e)
			{
				AceLogger.WriteError("SeclistNameParser error: {0} on {1}", e.Message, m_Input);
			}
			return new List<string>();
		}
		#region startSQB
		private void startSQB()
		{
			// The bracket's content builds up in a new token that is not added to tokenList; it is
			// attached when the matching ']' arrives.
			currentToken = new SecToken();
			tokenStack.Push(currentToken);
		}
		#endregion
		#region closeSQB
		private void closeSQB()
		{
			//If tokenstack is empty - TA header = TA ] AND TA bonds.
			if (tokenStack.Count == 0)
			{
				AceLogger.WriteError("SeclistNameParser: mismatch closing bracket in {0}", m_Input);
				return;
			}
			// An outermost group is attached at the end of the last top-level token's option
			// chain, so successive groups become deeper options. A group opened before any text
			// gets an empty base token. A nested group becomes its parent's option, and the parent
			// goes on receiving characters.
			SecToken popToken = tokenStack.Pop();
			if (tokenStack.Count == 0)
			{
				currentToken = null;
				if (tokenList.Count == 0)
				{
					SecToken newToken = new SecToken();
					tokenList.Add(newToken);
					newToken.Option1 = popToken;
				}
				else
				{
					SecToken token = tokenList[tokenList.Count - 1];
					while (token.Option1 != null) token = token.Option1;
					token.Option1 = popToken;
				}
			}
			else
			{
				currentToken = tokenStack.Peek();
				currentToken.Option1 = popToken;
			}
		}
		#endregion
		#region EndParse
		private List<string> EndParse()
		{
			List<string> retParts = new List<string>();
			Dictionary<SecToken, List<string>> dictNames = new Dictionary<SecToken, List<string>>();
			int maxOptionsLength = 0;
			//Get All names from the tokens and assign with the tokens for later usage (for calculating the 'Max' options)
			foreach (SecToken token in tokenList)
			{
				// Each token yields cumulative names: its base text, then the base plus each
				// further option in turn.
				List<string> names = token.GetAllNames();
				dictNames.Add(token, names);
				if (names.Count > maxOptionsLength)
					maxOptionsLength = names.Count;
			}
			//Create list of strings for each option available
			for (int idx = 0; idx < maxOptionsLength; idx++)
			{
				StringBuilder sb = new StringBuilder();
				foreach (SecToken token in tokenList)
				{
					List<string> names = dictNames[token];
					if (names.Count == 0) continue;
					// Tokens with fewer variants repeat their longest one; e.g. "AB[C]D" gives
					// tokens named {AB, ABC} and {D}, so the results are ABD and ABCD.
					if (names.Count > idx)
						sb.Append(names[idx]);
					else
						sb.Append(names[names.Count - 1]);
				}
				var n1 = sb.ToString();
				n1 = Hebrew.P2L(n1);
				retParts.Add(n1);
			}
			return retParts;
		}
		#endregion


		#region "Internal class SecToken"
		class SecToken
		{
			internal StringBuilder Builder = new StringBuilder();
			internal SecToken Option1 = null;

			internal void Add(char ch)
			{
				Builder.Append(ch);
			}

			/// <summary>
			/// Returns at least one entry, the token's own text, plus one more for each chained
			/// option.
			/// </summary>
			internal List<string> GetAllNames()
			{
				List<string> ret = new List<string>();
				StringBuilder sb = new StringBuilder();
				sb.Append(Builder.ToString());
				ret.Add(sb.ToString());
				SecToken tok = Option1;
				while (tok != null)
				{
					sb.Append(tok.Builder.ToString());
					ret.Add(sb.ToString());
					tok = tok.Option1;
				}
				return ret;
			}

			public override string ToString()
			{
				return Builder.ToString();
			}
		}
		#endregion
	}
}
