/*
 * String helpers: an ASCII-only lowercase conversion, a substring test that takes a
 * StringComparison, and Like with its static result properties.
 */
using System;

namespace Lanralin.Core
{
    public static class Ext
    {
        /// <summary>
        /// Only 'A' to 'Z' are changed, by adding 0x20; other characters, including non-ASCII
        /// capitals, stay as they are. The string is copied at the first capital found, and "abc"
        /// comes back as the same instance.
        /// </summary>
        public static string FastToLower(this string value)
        {
            char[] work = null;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch >= 'A' && ch <= 'Z')
                {
                    if (work == null)
                        work = value.ToCharArray();
                    work[i] = (char)(ch + 0x20);
                }
            }
            return work != null ? new string(work) : value;
        }

        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // An empty toCheck gives IndexOf 0, so it counts as contained.
            return source.IndexOf(toCheck, comp) >= 0;
        }

        /// <summary>
        /// Same as <c>s == (rx)pattern</c>: a match keeps its groups in D0..D2 and the text after it
        /// in Post.
        /// </summary>
        public static bool Like(string s, string pattern)
        {
            return s == (rx)pattern;
        }

        public static string D0 { get { return rx.D0; } }
        public static string D1 { get { return rx.D1; } }
        public static string D2 { get { return rx.D2; } }
        public static string Post { get { return rx.Post; } }

    }
}
