/*
 * Pretty-prints a JSON string by walking it one character at a time. Outside string literals, it
 * adds a newline and indentation after each opening bracket and comma, a newline before each
 * closing bracket, and a space after each colon. Every character, including existing whitespace,
 * is copied through unchanged.
 */
using System;
using System.Linq;
using System.Text;

using Lanralin;

namespace Lanralin.Core
{
    class JsonHelper
    {
        private const string INDENT_STRING = "    ";

        public static string FormatJson(string str)
        {
            var indent = 0;
            var quoted = false;
            var sb = new StringBuilder();
            for (var i = 0; i < str.Length; i++)
            {
                var ch = str[i];
                switch (ch)
                {
                    case '{':
                    case '[':
                        sb.Append(ch);
                        if (!quoted)
                        {
                            sb.AppendLine();
                            // The indent is raised before it is written, so {"a":1} puts "a": 1
                            // four spaces deep on its own line, with the closing brace back at
                            // column zero.
                            Enumerable.Range(0, ++indent).ForEach(item => sb.Append(INDENT_STRING)); 
                        }
                        break;
                    case '}':
                    case ']':
                        if (!quoted)
                        {
                            sb.AppendLine();
                            Enumerable.Range(0, --indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        sb.Append(ch);
                        break;
                    case '"':
                        sb.Append(ch);
                        // Counts the backslashes directly before the quote. With one, as in \",
                        // the quote is escaped and quoted is left unchanged. With two, as in \\",
                        // the quote toggles quoted.
                        bool escaped = false;
                        var index = i;
                        while (index > 0 && str[--index] == '\\')
                            escaped = !escaped;
                        if (!escaped)
                            quoted = !quoted;
                        break;
                    case ',':
                        sb.Append(ch);
                        if (!quoted)
                        {
                            sb.AppendLine();
                            Enumerable.Range(0, indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        break;
                    case ':':
                        sb.Append(ch);
                        if (!quoted)
                            sb.Append(" ");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

    }
}
