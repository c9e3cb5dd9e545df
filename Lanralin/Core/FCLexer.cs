/*
 * Splits a query string into tokens by matching a series of regular expressions against the start
 * of the unread text, then moving past the match. A one-token slot holds either a peeked token or
 * a pushed-back one, and NextToken returns it before scanning further. Two modes change the scan:
 * the string mode used by NextStrToken and PeekStrToken reads bare or quoted strings, and
 * NextTokenAllowFormat makes the next scan accept a format pattern. Keyword and operator tokens
 * come out lowercased, so callers can compare them with fixed lowercase text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Lanralin.Core
{
    public class FCLexer
    {
        /// <summary>
        /// Shared by all instances and matched case-insensitively.
        /// </summary>
        static HashSet<String> m_Keywords;
        String m_Source;
        String m_Current;
        FCToken m_Last;
        /// <summary>
        /// Applies to the next scan only and is cleared after each successful match.
        /// </summary>
        Boolean m_supportFormat;
        static FCLexer()
        {
            m_Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_Keywords.UnionWith(new string[] {"select", "from", "where", "top", "bottom", "sortby", "headers", "groupby", "having", "context", "collect" });
        }

        public FCLexer(String s)
        {
            SetSource(s);
        }

        public void SetSource(String s)
        {
            m_Source = s;
            m_Current = m_Source;
            m_Last = null;
        }

        /// <summary>
        /// Throws when a token is already waiting, because that token was scanned without format
        /// support.
        /// </summary>
        public void NextTokenAllowFormat()
        {
            if (m_Last != null)
                throw new AceException("lexer eatRegex not supported after a pushback");
            m_supportFormat = true;
        }

        public FCToken NextToken()
        {
            return NextToken(false);
        }

        public FCToken PeekToken()
        {
            return PeekToken(false);
        }

        public FCToken NextStrToken()
        {
            return NextToken(true);
        }

        public FCToken PeekStrToken()
        {
            return PeekToken(true);
        }

        // StringToken is:  /([^:}]+)/
        FCToken NextToken(Boolean unquotedStr)
        {
            FCToken t;
            if (m_Last != null)
            {
                t = m_Last;
                m_Last = null;
            }
            else
            {
                t = NextToken0(unquotedStr);
            }
            return t;
        }

        /// <summary>
        /// Repeated peeks return the same token. After a peek the slot is full, so PushBack throws
        /// until NextToken empties it.
        /// </summary>
        FCToken PeekToken(Boolean unquotedStr)
        {
            
            if (m_Last == null)
            {
                m_Last = NextToken0(unquotedStr);
            }
            return m_Last;
        }

        FCToken NextToken0(Boolean unquotedStr)
        {
            String s = m_Current;
            FCTokenKind tk = FCTokenKind.EOF;
            object val_tok = null;

            if(Ext.Like(s, "^\\s+"))
                s = Ext.Post;

            // "sort by", with any whitespace between the words, becomes the single keyword
            // "sortby".
            if (Ext.Like(s, @"^sort\s+by"))
                s = "sortby" + Ext.Post;

            if(unquotedStr)
            {
                if (Ext.Like(s, "^\"(([^\"]|\"\")*)\""))
                {
                    /* Double quote is the quote char */
                    tk = FCTokenKind.String;
                    val_tok = Ext.D1.Replace("\"\"", "\"");
                }
                else if (Ext.Like(s, "^'(([^']|'')*)'"))
                {
                    /* single quote is the quote char */
                    tk = FCTokenKind.String;
                    val_tok = Ext.D1.Replace("''", "'");
                }
                else if (Ext.Like(s, "^([^\\s:,{}]+)"))
                {
                    tk = FCTokenKind.String;
                    val_tok = Ext.D1;
                }
                else if(!Ext.Like(s, @"^$"))
                {
                    // Text that matches nothing gives an EOF token carrying the rest of the input
                    // and does not advance, so repeated calls return the same token.
                    return new FCToken(s, FCTokenKind.EOF, null);
                }
            }

            else if (m_supportFormat && Ext.Like(s, @"^[-+(0#.,$][^\s:]*"))
            {
                tk = FCTokenKind.Format;
            }

            else if (Ext.Like(s, @"(?i)^((and|or|not|iserr|in|notin|contains|notcontains|beginswith|like|notlike)\b|>=|<=|<>|\$\+|&|\$&|\*\*|[-+*!/()<>={,}:])"))
            {
                tk = FCTokenKind.Op;
            }

            else if (Ext.Like(s, "^[a-zA-Z^][A-Za-z!._@\\d$]*"))
            {
                tk = FCTokenKind.Id;
            }

            else if (Ext.Like(s, "^\\d+\\.?[a-zA-Z][A-Za-z!._@\\d$]*"))
            {
                tk = FCTokenKind.Id;
            }

            else if (Ext.Like(s, "^#"))
            {
                tk = FCTokenKind.Id;
            }

            else if (Ext.Like(s, "^(\\d\\d?/\\d\\d?/(19|20)?\\d\\d\\s+\\d\\d:\\d\\d:\\d\\d)(\\.\\d+)?"))   // MM/dd/yy HH:mm:ss
            {
                tk = FCTokenKind.DateTime;
                DateTime d;
                if (DateTimeParser.TryParseExact(Ext.D1, out d))
                    val_tok = d;
            }

            else if (Ext.Like(s, "^\\d\\d?/\\d\\d?/(19|20)?\\d\\d"))   // dd/dd/dddd or dd/dd/dd
            {
                tk = FCTokenKind.DateTime;
                DateTime d;
                if (DateTimeParser.TryParseExact(Ext.D0, out d))
                    val_tok = d;
            }

            else if (Ext.Like(s, "^(\\d\\d:\\d\\d:\\d\\d)(\\.\\d+)?"))  // HH:mm:ss
            {
                tk = FCTokenKind.DateTime;
                DateTime d;
                if (DateTimeParser.TryParseExact(Ext.D1, out d))
                    val_tok = DateTime.MinValue.Date.Add(d.TimeOfDay);
            }

            else if (Ext.Like(s, @"^[-+]?\d*\.\d+([eE][-+]?\d+)?"))
            {
                tk = FCTokenKind.Double;
                val_tok = Double.Parse(Ext.D0, CultureInfo.InvariantCulture);
            }
            else if (Ext.Like(s, "^[-+]?\\d{10,}"))
            {
                tk = FCTokenKind.Double;
                val_tok = Double.Parse(Ext.D0);
            }
            else if (Ext.Like(s, "^[-+]?\\d+"))
            {
                tk = FCTokenKind.Int;
                val_tok = Int32.Parse(Ext.D0);
            }
            else if (Ext.Like(s, "^\"(([^\"]|\"\")*)\""))
            {
                /* Double quote is the quote char */
                tk = FCTokenKind.String;
                val_tok = Ext.D1.Replace("\"\"", "\"");
            }
            else if (Ext.Like(s, "^'(([^']|'')*)'"))
            {
                /* single quote is the quote char */
                tk = FCTokenKind.String;
                val_tok = Ext.D1.Replace("''", "'");
            }
            else if(!Ext.Like(s, @"^$"))
            {
                return new FCToken(s, FCTokenKind.EOF, null);
            }

            FCToken o = new FCToken(Ext.D0, tk, val_tok);
            m_Current = Ext.Post;
            m_supportFormat = false;
            // The keyword test is case-insensitive, so "SELECT" is a keyword and is lowercased, as
            // operators are below.
            if (m_Keywords.Contains(o.Token))
                o.TokenKind = FCTokenKind.Keyword;
            if (o.TokenKind == FCTokenKind.Keyword || o.TokenKind == FCTokenKind.Op)
                o.Token = o.Token.ToLower();
            return o;
        }

        /// <summary>
        /// The single slot holds one token, so a second PushBack, or a PushBack after a peek,
        /// throws.
        /// </summary>
        public void PushBack(FCToken tok)
        {
            if (m_Last != null)
                throw new AceException("FilteredCluster Lexer :: PushBack() - multiple pushbacks not supported");
            if(tok == null)
                throw new AceException("tok param is null");
            m_Last = tok;
        }
    }
}
