using System;

namespace Lanralin.Core
{
    public static class Ext
    {
        /// <summary>
        /// Converts only ASCII A–Z and copies the string only when there is a change, so the common
        /// all-lowercase case allocates nothing. Other letters keep their case. A null value
        /// throws.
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
            return source.IndexOf(toCheck, comp) >= 0;
        }

    }
}
