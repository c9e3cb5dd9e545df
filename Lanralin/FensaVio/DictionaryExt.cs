/*
 * Adds an extension method that compares two dictionaries by content: the counts must match, every
 * key of the first must be found in the second, and each pair of values must be equal by Equals,
 * with two nulls counting as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaVio
{
    public static class DictionaryExt
    {
        /// <summary>
        /// Determines whether this instance equals the specified <see cref="System.Collections.Generic.Dictionary"/>.
        /// </summary>
        /// <param name="dic1">The dictionary 1.</param>
        /// <param name="dic2">The dictionary 2.</param>
        /// <returns>true if the objects are equal; otherwise, false.</returns>
        public static bool EqualsTo<Tkey, Tvalue>(this Dictionary<Tkey, Tvalue> dic1, Dictionary<Tkey, Tvalue> dic2)
        {
            if (dic1 == null && dic2 == null)
            {
                return true;
            }
            if (dic1 == null || dic2 == null)
            {
                return false;
            }
            // Equal counts together with every key of dic1 being found in dic2 means both hold the
            // same keys, so keys present only in dic2 need no separate pass.
            if (dic1.Count != dic2.Count)
            {
                return false;
            }
            foreach (var key in dic1.Keys)
            {
                Tvalue value;
                if (!dic2.TryGetValue(key, out value))
                {
                    return false;
                }
                var selfValue = dic1[key];
                // A null value in dic1 matches only a null in dic2, and handling it here keeps
                // Equals from being called on null.
                if (selfValue == null)
                {
                    if (value == null)
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                if (!selfValue.Equals(value))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
