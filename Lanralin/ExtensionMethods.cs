/*
 * Small extension helpers for ints, strings and sequences: parity tests, string repetition, length
 * capping with an optional suffix, word splitting on spaces, and a ForEach over any IEnumerable.
 */
using System;
using System.Text;

namespace Lanralin
{
    public static class IntegerExtensions
    {
        public static bool IsOdd(this int num)
        {
            // Testing against non-zero keeps negatives right: -3 % 2 is -1, which counts as odd.
            return num % 2 != 0;
        }

        public static bool IsEven(this int num)
        {
            return num % 2 == 0;
        }
    }

    public static class StringExtensions
    {
        public static string Times(this string str, int times)
        {
            if (string.IsNullOrEmpty(str)) return string.Empty;
            // Zero and negative counts also return here, so "ab".Times(0) gives "ab", not an empty
            // string; "ab".Times(3) gives "ababab".
            if (times <= 1) return str;

            var builder = new StringBuilder();
            for (var i = 0; i < times; i++)
                builder.Append(str);
            return builder.ToString();
        }

        public static string Truncate(this string txt, int maxChars)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return txt;
            }
            // The length is clamped to between 0 and txt.Length: a negative maxChars gives "", and
            // a maxChars past the end gives the whole string.
            return txt.Substring(0, Math.Max(0, Math.Min(txt.Length, maxChars)));
        }

        /// <summary>
        /// Return the first maxChars characters of string, followed by suffix.
        /// A null or empty string is returned as is.
        /// </summary>
        /// <param name="txt"></param>
        /// <param name="maxChars"></param>
        /// <param name="suffix">append to string after truncate</param>
        /// <returns></returns>
        public static string TruncateWithText(this string txt, int maxChars, string suffix)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return txt;
            }
            // The suffix is appended even when txt was already no longer than maxChars.
            return Truncate(txt, maxChars) + suffix;
        }
        /// <summary>
        /// Split on spaces, dropping empty entries.
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        public static string[] SplitToWords(this string txt)
        {
            // Only the space character separates words, so tabs and newlines stay inside words; a
            // null txt throws.
            return txt.Split(
                new string[] { " " },
                StringSplitOptions.RemoveEmptyEntries
            );
        }

        public static string[] SplitToWords(this string txt, int count)
        {
            // count caps the array size, and the last element holds the unsplit rest: "a b
            // c".SplitToWords(2) gives "a" and "b c".
            return txt.Split(
                new string[] { " " },
                count,
                StringSplitOptions.RemoveEmptyEntries
            );
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this System.Collections.Generic.IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
