/*
 * Filters field entries with a regular expression tested against the properties that the option
 * flags select, then sorts the hits so that names beginning with the pattern come first. When
 * newSearch is false, SearchField builds one regex and walks the list once. It skips duplicate
 * symbols and, unless asked for, internal entries. It then sorts the copies it made with
 * FieldSearchComparer, which needs SearchPattern set before Sort runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanralin.Core
{
    public class FieldInfoMisc
    {
        public static FieldInfoList SearchField(string searchPattern,
                                                FieldSearchOptions fieldSearchOption /* specify search options */,
                                                FieldInfoList fieldsList,
                                          bool newSearch)
        {
            // A new search is handled entirely by SearchHelper.Search, and none of the filtering
            // or sorting below runs.
            if ( newSearch)
            {
                return SearchHelper.Search(fieldsList, searchPattern, fieldSearchOption);
            }

            Regex regex;
            // An invalid pattern throws here, outside the loop's try block, so the exception
            // reaches the caller.
            if ((fieldSearchOption & FieldSearchOptions.MatchCase) != 0 )
            {
                regex = new Regex(searchPattern, RegexOptions.Compiled);
            }
            else
            {
                regex = new Regex(searchPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            }

            // If none of the five property flags is set, no entry can match and the result is
            // empty.
            bool bName = (fieldSearchOption & FieldSearchOptions.Name) != 0;
            bool bSymbol = (fieldSearchOption & FieldSearchOptions.Symbol) != 0;
            bool bInternalName = (fieldSearchOption & FieldSearchOptions.InternalName) != 0;
            bool bNameSpace = (fieldSearchOption & FieldSearchOptions.NameSpace) != 0;
            bool bInternal = (fieldSearchOption & FieldSearchOptions.Internal) != 0;
            bool bSource = (fieldSearchOption & FieldSearchOptions.Source) != 0;

            FieldInfoList resList = new FieldInfoList();
            // Holds the FullSymbol of each entry already added, so the first match for a symbol
            // wins and later ones are skipped.
            HashSet<string> fieldSymbols = new HashSet<string>();

            foreach (FieldInfo fieldInfo in fieldsList)
            {
                // An exception while testing one entry drops only that entry, and the loop goes
                // on.
                try
                {
                    if (fieldSymbols.Contains(fieldInfo.FullSymbol))
                    {
                        continue;
                    }
                    if (!bInternal && fieldInfo.IsInternal)
                    {
                        continue;
                    }
                    // The tests short-circuit, so an entry is added once even when several
                    // properties match; InternalId, Source and NameSpace are tested only when
                    // present.
                    if ((bName && regex.Match(fieldInfo.Name).Success) ||
                        (bSymbol && regex.Match(fieldInfo.Symbol).Success) ||
                        (bInternalName && (fieldInfo.InternalId != null && regex.Match(fieldInfo.InternalId).Success)) ||
                        (bSource && (!string.IsNullOrEmpty(fieldInfo.Source) && regex.Match(fieldInfo.Source).Success)) ||
                        (bNameSpace && fieldInfo.NameSpace != null && regex.Match(fieldInfo.NameSpace).Success))
                    {
                        // The result holds new FieldInfo objects built from the matches, not the
                        // list's own entries.
                        resList.Add(new FieldInfo(fieldInfo));
                        fieldSymbols.Add(fieldInfo.FullSymbol);
                    }
                }
                catch
                {
                }
            }

            // The comparer receives the raw pattern rather than the regex, so its prefix test is
            // literal and case-sensitive even when the search ignored case.
            FieldSearchComparer comparer = new FieldSearchComparer();
            comparer.SearchPattern = searchPattern;
            resList.Sort(comparer);

            return resList;
        }

        class FieldSearchComparer : IComparer<FieldInfo>
        {
            public string SearchPattern { get; set; }

            /// <summary>
            /// Order: names starting with the pattern, or with the pattern after the "שער " prefix,
            /// come first; then shorter weighted length; then ordinal-culture string comparison.
            /// A null Name never counts as starting with the pattern.
            /// </summary>
            public int Compare(FieldInfo ib1, FieldInfo ib2)
            {
                if (ib1 == ib2)
                {
                    return 0;
                }

                bool bMatch1 = ib1.Name != null && ib1.Name.StartsWith(SearchPattern);
                if (!bMatch1 && ib1.Name != null)
                {
                    if (ib1.Name.StartsWith("שער " + SearchPattern))
                    {
                        bMatch1 = true;
                    }
                }

                bool bMatch2 = ib2.Name != null && ib2.Name.StartsWith(SearchPattern);
                if (!bMatch2 && ib2.Name != null)
                {
                    if (ib2.Name.StartsWith("שער " + SearchPattern))
                    {
                        bMatch2 = true;
                    }
                }

                if (bMatch1 && !bMatch2)
                {
                    return -1;
                }
                else if (bMatch2 && !(bMatch1))
                {
                    return 1;
                }

                int nameLen1 = GetNameLength(ib1.Name);
                int nameLen2 = GetNameLength(ib2.Name);

                // Within one prefix rank, the smaller weighted length sorts first; for example, a
                // name of weight 4 sorts before one of weight 6. If either name is null and the
                // weights are equal, the result stays 0.
                int retVal = nameLen1 - nameLen2;
                if (retVal == 0)
                {
                    if ((ib1.Name != null) && (ib2.Name != null))
                    {
                        retVal = string.Compare(ib1.Name, ib2.Name);
                    }
                }
                return retVal;
            }

            /// <summary>
            /// Characters up to 'z' count twice and all others once, so "ab" weighs 4 while a
            /// two-letter name in a script above 'z' weighs 2; a null name weighs 0.
            /// </summary>
            static private int GetNameLength(string name)
            {
                if (name == null)
                {
                    return 0;
                }

                int len = name.Length;
                foreach (char c in name)
                {
                    if (c <= 'z')
                    {
                        len += 1;
                    }
                }
                return len;
            }
        }
    }
}
