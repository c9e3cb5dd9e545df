/*
 * Holds static helpers that move text between plain and HTML form. These helpers wrap a body in a
 * full HTML document with a given direction, render lines as a monospace document with highlighted
 * header lines, escape text into HTML separated by <br> tags, and strip HTML back to trimmed text.
 * StringDistance computes the Levenshtein edit distance between two strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Lanralin.Message
{
    public class TextMisc
    {
        /// <summary>
        /// Only the caption is HTML-encoded; the body is inserted exactly as given, so callers pass
        /// HTML-ready content.
        /// </summary>
        public static string TextToHtmlDoc(string caption, string body, bool isRtl)
        {
            var sb = new StringBuilder();
            if (isRtl)
                sb.AppendLine("<html dir=\"rtl\" align=\"right\">");
            else
                sb.AppendLine("<html dir=\"ltr\" align=\"left\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
            sb.AppendLine(string.Format("<title>{0}</title>", HttpUtility.HtmlEncode(caption)));
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            if (isRtl)
                sb.AppendLine("<p dir=\"rtl\">");
            else
                sb.AppendLine("<p dir=\"ltr\">");
            sb.AppendLine(body);
            sb.AppendLine("</p>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            return sb.ToString();
        }

        public static string LinesToHtmlDoc(string caption, List<string> lines, bool isRtl, string headerSign)
        {
            // A null or empty list yields an empty string rather than an empty document.
            if (lines == null || lines.Count == 0)
                return string.Empty;

            var sb = new StringBuilder();

            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
            sb.AppendLine(string.Format("<title>{0}</title>", HttpUtility.HtmlEncode(caption)));
            sb.AppendLine("</head>");
            if (isRtl)
                sb.AppendLine("<body dir=\"rtl\">");
            else
                sb.AppendLine("<body dir=\"ltr\">");

            sb.AppendLine("<font face=\"Courier\">");
            // The paragraph width comes from the first line's length times 20, so a first line of
            // 40 characters gives "width=800".
            sb.AppendLine(string.Format("<p style=\"width={0}\">", lines[0].Length*20));
            foreach (var line in lines)
            {
                if (line.StartsWith(headerSign))
                {
                    // Every occurrence of headerSign is removed, not only the leading one, and the
                    // rest is shown as white text on a teal background.
                    var hData = line.Replace(headerSign, string.Empty);
                   
                    sb.AppendLine("<font color=\"#FFFFFF\"><span style=\"background-color: #008080\">");

                    sb.AppendLine(TextToHtml(hData, false));
                    sb.AppendLine("</span></font>");
                }
                else
                {
                    sb.AppendLine(TextToHtml(line, false));

                }
            }
            sb.AppendLine("</p>");
            sb.AppendLine("</font>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            return sb.ToString();
        }

        public static string TextToHtml(string text, bool allowHtmlTags)
        {
            var sb = new StringBuilder(text);
            // Double spaces become two &nbsp; entities so the browser does not collapse them, so
            // "a   b" with three spaces becomes "a&nbsp;&nbsp; b". A single leading or trailing
            // space is then converted the same way.
            sb.Replace("  ", "&nbsp;&nbsp;");

            if (sb.Length > 0 && sb[0] == ' ')
            {
                sb.Replace(" ", "&nbsp;", 0, 1);
            }

            if (sb.Length > 0 && sb[sb.Length - 1] == ' ')
            {
                sb.Replace(" ", "&nbsp;", sb.Length - 1, 1);
            }

            // Only <, > and double quotes are escaped; & is left alone, so the &nbsp; entities
            // added above survive.
            if (!allowHtmlTags)
            {
                sb.Replace("<", "&lt;");
                sb.Replace(">", "&gt;");
                sb.Replace("\"", "&quot;");
            }


            var sr = new StringReader(sb.ToString());

            var outStr = new StringWriter();

            // Every line, including the last one, gets "<br>" plus CRLF, and empty text returns an
            // empty string.
            while (sr.Peek() > -1)
            {
                var line = sr.ReadLine();
                outStr.Write(line + "<br>\r\n");
            }

            return outStr.GetStringBuilder().ToString();
        }

        /// <summary>
        /// Returns an empty string for null. Entities are decoded first, so encoded tags such as
        /// &amp;lt;b&amp;gt; become real tags and are stripped as well. Only &lt;br&gt; forms with
        /// optional inner whitespace become newlines; other tags, including "&lt;br/&gt;", are
        /// removed outright, even when they span several lines. For example, "a&amp;lt;br&amp;gt;b"
        /// becomes "a" and "b" on separate lines.
        /// </summary>
        public static string HtmlToText(string htmlText)
        {
            if (htmlText == null)
                return string.Empty;

            // decode any encoded html
            var decodedHtml = HttpUtility.HtmlDecode(htmlText);

            //replace <br> with \n
            var text = Regex.Replace(decodedHtml, @"<\s*br\s*>", "\n");

            // remove html
            text = Regex.Replace(text, @"<(.|\n)*?>", string.Empty);

            return text.Trim();
        }

        /// <summary>
        /// Fills a table where d[i, j] is the fewest single-character insertions, deletions or
        /// substitutions that turn the first i characters of s into the first j characters of t.
        /// For example, "kitten" and "sitting" give 3. When either string is empty, the result is
        /// the other string's length.
        /// </summary>
        public static int StringDistance(string s, string t)
        {
            var n = s.Length;
            var m = t.Length;
            var d = new int[n + 1, m + 1];

            // Step 1

            if (n == 0)
            {
                return m;
            }

            if (m == 0)
            {
                return n;
            }

            // Step 2

            for (int i = 0; i <= n; d[i, 0] = i++) ;

            for (int j = 0; j <= m; d[0, j] = j++) ;

            // Step 3

            for (int i = 1; i <= n; i++)
            {
                //Step 4

                for (int j = 1; j <= m; j++)
                {
                    // Step 5

                    var cost = (t.Substring(j - 1, 1) == s.Substring(i - 1, 1) ? 0 : 1);

                    // Step 6

                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }

            // Step 7

            return d[n, m];
        }
    }
}
