/*
 * Loads search aliases and replacement texts from an XML file, then answers item searches from
 * them. Search first rewrites the query through the replacement tables. It then puts the items
 * configured for that query first, followed by backend matches that are not already listed.
 * Initialize stores the core server and fills the four dictionaries on this shared instance, and
 * every later search reads them. Until Initialize succeeds, the tables are empty, so queries pass
 * through unchanged and no configured items are added. A nested comparer ranks results by item
 * kind and by where the query appears in names and symbols.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;
using System.Linq;
using Lanralin;

namespace Lanralin.Core
{
    class ItemSearchHelper
    {
        /// <summary>
        /// The constructor is private, so every caller shares this instance and the tables
        /// Initialize fills.
        /// </summary>
        public static readonly ItemSearchHelper Instance = new ItemSearchHelper();

        const string m_ItemSearchHelperFile = "itemsearchhelper.ace";
        private ICoreServer m_CoreServer;                
        /// <summary>
        /// Keys are lowercased, trimmed texts; values are sets of lowercased item ids. A query
        /// matches a key only after it is lowercased and trimmed the same way.
        /// </summary>
        Dictionary<string, HashSet<string>> m_ExactLookup = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Keys are regex patterns tried in dictionary enumeration order, and the first pattern
        /// that matches the query decides the result.
        /// </summary>
        Dictionary<string, HashSet<string>> m_RegexLookup = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Exact replacement keys are stored lowercased; regex replacement keys are stored as
        /// written. For both tables, the first entry loaded for a key is the one kept.
        /// </summary>
        Dictionary<string, string> m_ReplaceExactLookup = new Dictionary<string, string>();
        Dictionary<string, string> m_ReplaceRegexLookup = new Dictionary<string, string>();                
        
        /// <summary>
        /// A query that equals one of these lists' entries exactly makes SortSearchResults rank by
        /// the Makam or Maof precedence.
        /// </summary>
        static List<string> m_MaofSearchStrings = new List<string> { "מעו", "מעוף", "מעו\"", "מעו\"ף" };
        static List<string> m_MakamSearchStrings = new List<string> { "מק", "מקמ", "מקם", "מק\"מ", "מק\"ם" };
        
        

      
        ItemSearchHelper()
        {
           
        }           

        /// <summary>
        /// These are bit flags that can be combined; the comparer applies them in a fixed order of
        /// precedence rather than flag order.
        /// </summary>
        [Flags]
        private enum SearchResultSortOptions : int
        {
            None = 0,
            SubstringMatchIndex = 1 << 0,
            MakamsFirst = 1 << 1,
            MaofIndexFirst = 1 << 2,
            OptionsFirst = 1 << 3
        }

        /// <summary>
        /// If the file is missing or its root element is wrong, this logs and returns with empty
        /// tables. m_CoreServer is set before those checks either way.
        /// </summary>
        public void Initialize(ICoreServer core)
        {           
            m_CoreServer = core;
            XmlDocument doc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, m_ItemSearchHelperFile))
            {
                AceLogger.WriteError("ItemSearchHelper: Cannot load {0}", m_ItemSearchHelperFile);
                return;
            }

            XmlNode root = doc.DocumentElement;
            if (root == null || root.Name != "ItemSearchHelper")
            {
                AceLogger.WriteError("{0} Xml file is in wrong format", m_ItemSearchHelperFile);
                return;
            }
            InitializeDictionaries(root as XmlElement);
                
        }

        /// <summary>
        /// Returns an empty string for a null or non-element node and for an absent attribute, so
        /// callers only ever test for empty.
        /// </summary>
        private string GetAttribute(XmlNode n, string attr)
        {
            XmlElement e = n as XmlElement;
            if (e == null)
                return string.Empty;
            string v = e.GetAttribute(attr);
            if (v == null)
                return string.Empty;
            return v;
        }

        /// <summary>
        /// The search table is built before the replace table. An exception logged here can
        /// therefore leave the search entries loaded but the replace entries empty or partial.
        /// </summary>
        private void InitializeDictionaries(XmlElement root)
        {
            try
            {
                MakeSearchDictionary(root);
                MakeReplaceDictionary(root);               
                Logger.WriteInfo("Item Search Helper initialization done. {0} exact, {1} regex, {2} replace, {3} replace-regex", m_ExactLookup.Count, m_RegexLookup.Count, m_ReplaceExactLookup.Count, m_ReplaceRegexLookup.Count);
            }
            catch (Exception genEx)
            {
                AceLogger.WriteError("Failed to initialize ItemSearchHelper {0}", genEx.Message);
            }
        }    

        private void MakeReplaceDictionary(XmlElement root)
        {
            XmlElement replaceList = root.SelectSingleNode("ReplaceList") as XmlElement;
            if (replaceList == null)
                return;

            // GetElementsByTagName finds Pair elements at any depth under ReplaceList. Each Pair
            // needs a Use element with a Value and a Text element with a Value, otherwise it is
            // skipped.
            XmlNodeList l = replaceList.GetElementsByTagName("Pair");
            if (l == null || l.Count == 0)
                return;

            Dictionary<string, string> dictToUse = m_ReplaceExactLookup;
           
            foreach (XmlNode node in l)
            {
                var pairNode = node as XmlElement;
                if (pairNode == null)
                    continue;
                var useNode = pairNode.SelectSingleNode("Use") as XmlElement;
                if (useNode == null)
                    continue;
                string replaceValue = GetAttribute(useNode, "Value");

                if (string.IsNullOrEmpty(replaceValue))
                    continue;                                

                var textNode = pairNode.SelectSingleNode("Text");
                string textValue = GetAttribute(textNode, "Value");
                if (string.IsNullOrEmpty(textValue))
                    continue;
                string match = GetAttribute(textNode, "Match");
                // A missing Match attribute means exact. Any other value except the exact spelling
                // "exact" (compared case-sensitively here) sends the pair to the regex table.
                if (string.IsNullOrEmpty(match))
                    match = "exact";


                if (match == "exact")
                {
                    // Lowercased so that GetReplaceString, which lowercases its input, can find
                    // the key.
                    textValue = textValue.ToLower();
                    dictToUse = m_ReplaceExactLookup;

                }
                else
                {
                    dictToUse = m_ReplaceRegexLookup;
                }

                // The first definition of a key wins; later duplicates are logged and dropped.
                if (dictToUse.ContainsKey(textValue))
                {
                    Logger.WriteWarning("{0} already contains {1}", "ReplaceLookup",  textValue);
                    continue;
                }
                dictToUse.Add(textValue, replaceValue);

            }
        }

        /// <summary>
        /// Each child element of SearchList is one group: its ItemList children supply item ids,
        /// and each Text child becomes a key for that group. All keys of a group share the same
        /// HashSet instance.
        /// </summary>
        private void MakeSearchDictionary(XmlElement root)
        {
            XmlElement searchList = root.SelectSingleNode("SearchList") as XmlElement;
            if (searchList == null)
                return;

            foreach (var child in searchList.ChildNodes)
            {
                var keysListHolder = child as XmlElement;
                if (keysListHolder == null)
                    continue;

                var keysNode = keysListHolder.SelectSingleNode("ItemList") as XmlElement;
                if (keysNode == null)
                    continue;

                HashSet<string> itemsHash = new HashSet<string>();
                
                // Every child node adds an entry, so a child without an Id adds an empty string;
                // Search skips empty symbols.
                foreach (XmlNode c in keysNode.ChildNodes)
                {                 
                    string itemId = GetAttribute(c, "Id");
                    itemsHash.Add(itemId.ToLower());
                }

                XmlNodeList textNodeList = keysListHolder.SelectNodes("Text");
                if (textNodeList == null)
                    continue;
                foreach (XmlNode textNode in textNodeList)
                {
                    var te = textNode as XmlElement;
                    if (te == null)
                        continue;
                    string match = GetAttribute(te, "Match");
                    match = match.ToLower();
                    if (string.IsNullOrEmpty(match))
                        match = "exact";

                    string textValue = GetAttribute(te, "Value");
                    if (string.IsNullOrEmpty(textValue))
                        continue;
                    textValue = textValue.Trim();
                    if (string.IsNullOrEmpty(textValue))
                        continue;

                    // Only "regex" (any case) selects the regex table. "exact", a missing value
                    // and any other value all store into the exact table.
                    if (match.Equals("exact", StringComparison.OrdinalIgnoreCase))
                        textValue = textValue.ToLower();

                    Dictionary<string, HashSet<string>> dictToUse = m_ExactLookup;
                    if (match.Equals("regex", StringComparison.OrdinalIgnoreCase))
                        dictToUse = m_RegexLookup;

                    // Unlike the replace table, a later group with the same key replaces the
                    // earlier group's set.
                    if (dictToUse.ContainsKey(textValue))
                    {
                        dictToUse[textValue] = itemsHash;
                        continue;
                    }
                    dictToUse.Add(textValue, itemsHash);
                }
            }
        }       

        /// <summary>
        /// Checks the exact table first, then each regex key in turn. Returns null when the input
        /// is empty or nothing matches. The returned set is the stored one, shared with the
        /// dictionary.
        /// </summary>
        public HashSet<string> GetSpecialSearchResults(string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;
            string toLook = input.ToLower();
            toLook = toLook.Trim();

            if (m_ExactLookup.ContainsKey(toLook))
                return m_ExactLookup[toLook];

            foreach (var key in m_RegexLookup.Keys)
            {
                Match m = Regex.Match(toLook, key, RegexOptions.IgnoreCase);
                if (m.Success)
                    return m_RegexLookup[key];
            }
            return null;

        }

        public string GetReplaceString(string input)
        {
            // The exact lookup lowercases the input to match exact keys, which were lowercased when
            // loaded. Null input throws here.
            string lowered = input.ToLower();
            if (m_ReplaceExactLookup.ContainsKey(lowered))
            {
                input = m_ReplaceExactLookup[lowered];
                return input;
            }

            // Regex keys run against the original-case input with IgnoreCase. The first matching
            // key's value replaces the whole query, not just the matched part. For example, key
            // "^abc" with value "XYZ" turns "abcdef" into "XYZ".
            foreach (var key in m_ReplaceRegexLookup.Keys)
            {
                Match m = Regex.Match(input, key, RegexOptions.IgnoreCase);
                if (m.Success)
                    return m_ReplaceRegexLookup[key];
            }

            return input;
        }

    

        /// <summary>
        /// Results keep configured items first, in set enumeration order, followed by the backend's
        /// matches. Every item is tagged with the view type NorvaNoServer reports for it.
        /// </summary>
        public ItemSearchList Search(string userId, ItemInfoList items, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch)
        {
            ItemSearchList multiSearchResults = new ItemSearchList();
            searchPattern = GetReplaceString(searchPattern);            

            HashSet<string> specialResults = GetSpecialSearchResults(searchPattern);
            if (specialResults != null && specialResults.Count > 0)
            {                
                foreach (var symbol in specialResults)
                {
                    if (string.IsNullOrEmpty(symbol))
                        continue;
                    // Symbols the core server does not know are skipped silently.
                    var b = m_CoreServer.GetItemInfo(symbol, "");
                    if (b != null)
                    {                        
                        var item = new ItemSearchInfo(b);
                        
                        var detailsType = NorvaNoServer.Instance.GetDetailsTypeForItem(item);
                        // An empty details type leaves the item's default ViewType in place.
                        if (detailsType != "")
                            item.ViewType = detailsType;

                        if ((b != null) && (!multiSearchResults.Contains(item)))
                            multiSearchResults.Add(item);
                    }
                }
            }
            // With no items or a one-character pattern (for example "a" after replacement), only
            // the configured results are returned.
            if (items == null || items.Count == 0 || searchPattern.Length <= 1)
                return multiSearchResults;

            var backendResults = SearchHelper.Search(items, searchPattern, itemSearchOptions);
            // Backend duplicates of configured items are removed so that the configured copies
            // keep their leading position; this relies on ItemSearchList's Contains equality.
            foreach (var s in multiSearchResults)
            {
                if (backendResults.Contains(s))
                    backendResults.Remove(s);
            }

            foreach (var s in backendResults)
            {
                // Backend results get the details type even when it is empty, unlike the
                // configured results above.
                s.ViewType = NorvaNoServer.Instance.GetDetailsTypeForItem(s);
            }

            multiSearchResults.AddRange(backendResults.ToArray());
            return multiSearchResults;

        }

        /// <summary>
        /// Without the Indices flag, chain items are dropped; without the Options flag, non-chain
        /// items are dropped. The survivors are matched by name and/or symbol. The pattern is
        /// always treated as a regex, and it ignores case only when the Regex flag is absent.
        /// </summary>
        private ItemSearchList SearchWithOptions(string userId, ItemInfoList items, string searchPattern, ItemSearchOptions itemSearchOptions)
        {
            Regex searchRegex;

            if ((itemSearchOptions & ItemSearchOptions.Regex) != 0)
            {
                searchRegex = new Regex(searchPattern, RegexOptions.Compiled);
            }
            else
            {
                searchRegex = new Regex(searchPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }

            bool indicesOn = (itemSearchOptions & ItemSearchOptions.Indices) != 0;
            bool optionsOn = (itemSearchOptions & ItemSearchOptions.Options) != 0;
            bool byNameOn = (itemSearchOptions & ItemSearchOptions.SearchByName) != 0;
            bool bySymbolOn = (itemSearchOptions & ItemSearchOptions.SearchBySymbol) != 0;

            ItemSearchList toReturn = new ItemSearchList();

            foreach (ItemInfo item in items)
            {
                if (!indicesOn && item.IsChain)
                    continue;
                if (!optionsOn && !item.IsChain)
                    continue;                
                if ((byNameOn && searchRegex.Match(item.Name).Success) || (bySymbolOn && searchRegex.Match(item.Symbol).Success))
                {
                    var i = new ItemSearchInfo(item);                    
                    var detailsType = NorvaNoServer.Instance.GetDetailsTypeForItem(i);
                    if (detailsType != "")
                        i.ViewType = detailsType;
                    toReturn.Add(i);
                }
            }
            return toReturn;
        }

        

        /// <summary>
        /// Match-index ordering is always on. An exact Makam string adds Makam precedence;
        /// otherwise a Maof string adds Maof precedence; otherwise a query like "1200" or "c 1500"
        /// adds Options precedence. Such queries are two or three digits then 0, or a letter from
        /// [c|p] then 1–4 digits, with no digits after. "1234" fails the pattern because its last
        /// digit is not 0.
        /// </summary>
        private void SortSearchResults(ItemSearchList list, string input)
        {
            SearchResultSortOptions sortOptions = SearchResultSortOptions.SubstringMatchIndex;
            if (m_MakamSearchStrings.Contains(input))
            {
                sortOptions |= SearchResultSortOptions.MakamsFirst;
            }
            else if (m_MaofSearchStrings.Contains(input))
            {
                sortOptions |= SearchResultSortOptions.MaofIndexFirst;
            }
            else if (Regex.Match(input, @"^ ?\d{2,3}0 ?[^\d]*$|^[c|p] ?\d{1,4} ?[^\d]*$", RegexOptions.IgnoreCase).Success)
            {
                sortOptions |= SearchResultSortOptions.OptionsFirst;
            }

            ItemSearchComparer comparer = new ItemSearchComparer();
            comparer.SearchPattern = input;
            comparer.SearchResultSortOptions = sortOptions;            
            list.Sort(comparer);
        }

        /// <summary>
        /// Precedence is: non-chain before chain when both items exist, then the Makam, Maof and
        /// Options rules if enabled, then match position, then a culture-sensitive name comparison.
        /// </summary>
        private class ItemSearchComparer : IComparer<ItemInfo>
        {
            public string SearchPattern { get; set; }
            public SearchResultSortOptions SearchResultSortOptions { get; set; }

            public int Compare(ItemInfo ib1, ItemInfo ib2)
            {
                if (ib1 == ib2)
                    return 0;

                if (ib1 != null && ib2 != null)
                {
                    if (ib1.IsChain == false && ib2.IsChain == true)
                        return -1;
                    if (ib1.IsChain == true && ib2.IsChain == false)
                        return 1;
                }

                int compareValue = 0;

                if ((this.SearchResultSortOptions & SearchResultSortOptions.MakamsFirst) == SearchResultSortOptions.MakamsFirst)
                    compareValue = MakamFirstCompare(ib1, ib2);

                if (compareValue == 0 && (this.SearchResultSortOptions & SearchResultSortOptions.MaofIndexFirst) == SearchResultSortOptions.MaofIndexFirst)
                    compareValue = MaofIndexFirstCompare(ib1, ib2);

                if (compareValue == 0 && (this.SearchResultSortOptions & SearchResultSortOptions.OptionsFirst) == SearchResultSortOptions.OptionsFirst)
                    compareValue = OptionsFirst(ib1, ib2);

                if (compareValue == 0 && (this.SearchResultSortOptions & SearchResultSortOptions.SubstringMatchIndex) == SearchResultSortOptions.SubstringMatchIndex)
                    compareValue = MatchIndexCompare(ib1, ib2);

                //by alphabet
                if (compareValue == 0 && ib1 != null && ib2 != null)
                    compareValue = string.Compare(ib1.Name, ib2.Name);
                
                return compareValue;
            }
            

            /// <summary>
            /// Null items sort last. Names are compared first, and symbols only break ties.
            /// </summary>
            private int MatchIndexCompare(ItemInfo ib1, ItemInfo ib2)
            {
                if (ib1 == null || ib2 == null)
                {
                    if (ib1 == null && ib2 != null)
                        return 1;
                    if (ib2 == null && ib1 != null)
                        return -1;
                    return 0;
                }

                if (ib1 == ib2)
                    return 0;

                int nameCompare = MatchIndexCompare(ib1.Name, ib2.Name, SearchPattern);
                if (nameCompare == 0)
                    nameCompare = MatchIndexCompare(ib1.Symbol, ib2.Symbol, SearchPattern);

                return nameCompare;
            }

            /// <summary>
            /// A string containing the pattern beats one without it, and a trimmed exact match wins
            /// next. After that, whole-word hits beat substring hits, and earlier positions win.
            /// Example with pattern "alpha": "Bank Alpha" has i1=5 and "Alphabet" has i2=0. Only
            /// "Bank Alpha" has a \b word match, so it sorts first even though its substring index
            /// is later.
            /// </summary>
            private int MatchIndexCompare(string s1, string s2, string searchPattern)
            {
                if (s1 == s2)
                    return 0;

                int i1 = s1.IndexOf(searchPattern, StringComparison.CurrentCultureIgnoreCase);
                int i2 = s2.IndexOf(searchPattern, StringComparison.CurrentCultureIgnoreCase);

                if (i1 < 0 && i2 < 0)
                    return 0;
                if (i2 < 0)
                    return -1;
                if (i1 < 0)
                    return 1;

                if (string.Compare(s1.Trim(), searchPattern, true) == 0)
                    return -1;
                if (string.Compare(s2.Trim(), searchPattern, true) == 0)
                    return 1;

                int m1 = -1;
                Match m1Match = Regex.Match(s1, string.Format(@"\b{0}\b", searchPattern), RegexOptions.IgnoreCase);
                if (m1Match.Success)
                    m1 = m1Match.Index;

                int m2 = -1;
                Match m2Match = Regex.Match(s2, string.Format(@"\b{0}\b", searchPattern), RegexOptions.IgnoreCase);
                if (m2Match.Success)
                    m2 = m2Match.Index;

                if (m1 < 0 && m2 < 0)
                    return i1 - i2;
                if (m2 < 0)
                    return -1;
                if (m1 < 0)
                    return 1;

                return m1 - m2;
            }

            /// <summary>
            /// Items of type IndexMaof go ahead of all others, and a null item counts as not
            /// IndexMaof.
            /// </summary>
            private int MakamFirstCompare(ItemInfo ib1, ItemInfo ib2)
            {
                ItemInfo item1 = ib1;
                ItemInfo item2 = ib2;
                if (item1 != null && item1.ItemType == ItemType.IndexMaof) //makam
                {
                    if (item2 == null || item2.ItemType != ItemType.IndexMaof)
                        return -1;
                }
                if (item2 != null && item2.ItemType == ItemType.IndexMaof)
                {
                    if (item1 == null || item1.ItemType != ItemType.IndexMaof)
                        return 1;
                }

                return 0;
            }

            /// <summary>
            /// An item whose Symbol equals the first literal precedes all others, then one matching
            /// the second literal. Otherwise this leaves the order to later rules.
            /// </summary>
            private int MaofIndexFirstCompare(ItemInfo ib1, ItemInfo ib2)
            {
                if (ib1.Symbol == "9998220")
                    return -1;
                if (ib2.Symbol == "9998220")
                    return 1;
                if (ib1.Symbol == "9999020")
                    return -1;
                if (ib2.Symbol == "9999020")
                    return 1;
                return 0;
            }

            /// <summary>
            /// Items of type Option go ahead of all others, and a null item counts as not Option.
            /// </summary>
            private int OptionsFirst(ItemInfo ib1, ItemInfo ib2)
            {
                ItemInfo item1 = ib1;
                ItemInfo item2 = ib2;
                if (item1 != null && item1.ItemType == ItemType.Option) //option
                {
                    if (item2 == null || item2.ItemType != ItemType.Option)
                        return -1;
                }

                if (item2 != null && item2.ItemType == ItemType.Option)
                {
                    if (item1 == null || item1.ItemType != ItemType.Option)
                        return 1;
                }

                return 0;
            }
        }    
    }

}
