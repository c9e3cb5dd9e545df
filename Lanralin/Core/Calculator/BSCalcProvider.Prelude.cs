/*
 * Prepares per-item inputs that the other field groups read. These are the base asset symbol and
 * type, the delta and scenario multipliers, the call/put flag, the option type name, the opposite
 * option of the same series (the parity pair) with its price, and the adjusted exercise price.
 * Commodity types and their chains are loaded into the static m_KnownCommodityTypes from
 * BsCommodInfoHelper. MakeOptionsCache flattens each chain into an ordered symbol list, and
 * SearchParityOptItem scans that list for the option whose name swaps C and P. Found pairs are
 * stored in both directions in m_KnownCallPutPairs, and warrants take a separate path that sets
 * fixed values and indexes the strike by a linked asset.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;

using Lanralin.Core;
using Lanralin.Core.Calculator;
using Lanralin.FinMath;

namespace Lanralin.Core.Calculator
{
    public partial class BSCalcProvider //prelude fields
    {
        /// <summary>
        /// Fields of the prelude group are computed by CalcPreludeValues.
        /// </summary>
        private FieldInfo DefinePreludeField(string symbol, string caption, Type dataType, Formatter formatter, bool isInternal)
        {
            return DefineField(symbol, caption, dataType, formatter, isInternal, "prelude");
        }

        private void InitPreludeFields()
        {
            Formatter F0 = Formatter.GetDefault(typeof(double));
            DefinePreludeField("original_commodity", "נכס בסיס", typeof(string), null, true);
            DefinePreludeField("commodity_type", "סוג נכס בסיס", typeof(string), null, true);
            DefinePreludeField("DeltaBaseMult", "יחידות דלתא", typeof(double), F0, false);
            DefinePreludeField("IsCall", "is call", typeof(bool), null, false);
            DefinePreludeField("Option_type", "סוג אופציה", typeof(string), null, false);
            DefinePreludeField("Scenario43Mult", "מכפיל תרחיש 43", typeof(double), F0, true);
            DefinePreludeField("Scenario44Mult", "מכפיל תרחיש 44", typeof(double), F0, true);
            DefinePreludeField("ParityOptPrice", "ParityOptPrice", typeof(double), F0, true);
            DefinePreludeField("ParityOption", "ParityOption", typeof(string), null, true);
            DefinePreludeField("exercise_price_adjusted", "מחיר מימוש מתואם", typeof(double), F0, false);
        }

        private void CalcPreludeValues(string userId, Item item, string Symbol, Context context, ParamsValues pvalues)
        {
            ItemType itemType = GetItemType(item);
            double nominalStrike = GetFieldDouble(userId, item, "exercise_price_nominal");//nominal
            string basesym = GetFieldString(userId, item, "internal_symbol");
            // Without an internal symbol nothing is output, including the multipliers and flags
            // that the bs and margins groups read later.
            if (string.IsNullOrEmpty(basesym))
            {
                return;
            }
            var basecommod = new Item(basesym);
            SetOutput(context, item, pvalues, "original_commodity", basecommod);
            // Unknown symbols report the symbol itself as the type; the ?? only covers a null
            // result.
            string commodtype = GetCommodityType(basecommod) ?? "";
            SetOutput(context, item, pvalues, "commodity_type", commodtype);

            if (itemType == ItemType.warrant)//no options nor params
            {
                CalcWarrant(userId, item, context, pvalues, nominalStrike);
                return;
            }

            // Defaults are delta multiplier 1 and both scenario multipliers at m_Def43_44Mult
            // (0.35); the special pairs below apply only when the nominal exercise price is
            // exactly 1.
            double DeltaBaseMult = 1;
            double Sc43Mult = m_Def43_44Mult;
            double Sc44Mult = m_Def43_44Mult;
            switch (basecommod.Symbol)
            {
                // Example: a dollar base with nominal strike 1 gives delta multiplier 0.01,
                // Scenario43Mult 0.90 and Scenario44Mult 1.00; with any other strike the 0.35
                // defaults stay.
                case m_AverageDollarCode:
                    DeltaBaseMult = m_OtherDeltaBaseMult;
                    if (nominalStrike == 1)
                    {
                        Sc43Mult = m_NisUsd43Mult;
                        Sc44Mult = m_NisUsd44Mult;
                    }
                    break;
                case m_AverageEuroCode:
                    DeltaBaseMult = m_OtherDeltaBaseMult;
                    if (nominalStrike == 1)
                    {
                        Sc43Mult = m_NisEU43Mult;
                        Sc44Mult = m_NisEU44Mult;
                    }
                    break;
                default:
                    DeltaBaseMult = 1;
                    if (nominalStrike == 1)
                    {
                        Sc43Mult = m_Banks43Mult;
                        Sc44Mult = m_Banks44Mult;
                    }
                    break;
            }

            SetOutput(context, item, pvalues, "DeltaBaseMult", DeltaBaseMult);
            SetOutput(context, item, pvalues, "Scenario43Mult", Sc43Mult);
            SetOutput(context, item, pvalues, "Scenario44Mult", Sc44Mult);

            bool isCall = IsCall(itemType, item);
            SetOutput(context, item, pvalues, "IsCall", isCall);
            string optionType = GetOptionTypeName(itemType, isCall);
            SetOutput(context, item, pvalues, "Option_type", optionType ?? "");
            Item parityOption = GetParityOptItem(item, isCall);
            string paritySymbol = null;
            if (parityOption != null)
            {
                paritySymbol = parityOption.Symbol;
            }
            SetOutput(context, item, pvalues, "ParityOption", paritySymbol ?? "");
            // A future's parity price is always NaN, even when a pair is found.
            if (itemType != ItemType.future && parityOption != null)
            {
                SetOutput(context, item, pvalues, "ParityOptPrice", GetFieldDouble(userId, parityOption, m_LastKnown));
            }
            else
            {
                SetOutput(context, item, pvalues, "ParityOptPrice", double.NaN);
            }

            // Futures get no adjusted exercise price here; the margin calculation uses strike0 for
            // them instead.
            if (itemType == ItemType.option)
            {
                SetOutput(context, item, pvalues, "exercise_price_adjusted", nominalStrike);
            }
        }

        private static void LoadCommodsInfo()
        {
            // The dictionary is its own lock; GetCommodityType and GetCommodityChain call this
            // method while already holding it, which works because C# locks are re-entrant on the
            // same thread.
            lock (m_KnownCommodityTypes)
            {
                m_KnownCommodityTypes.Clear();
                var list = BsCommodInfoHelper.Instance.CommoditiesInfo;
                string CalculatorProviderName = "calculator";
                foreach (var one in list.Values)
                {
                    List<BsChainInfo> chainInfos;
                    // Only commodities with a "calculator" chain entry are kept; a symbol seen
                    // twice keeps its first entry, and only the first chain of its list is stored.
                    if (!m_KnownCommodityTypes.ContainsKey(one.Symbol) && one.ChainInfoDic.TryGetValue(CalculatorProviderName, out chainInfos))
                    {
                        if (chainInfos.Count < 1)
                        {
                            continue;
                        }
                        m_KnownCommodityTypes[one.Symbol] = Tuple.Create(one.TypeName, chainInfos[0].Chain);
                    }
                }
            }
        }

        private static string GetCommodityType(Item commodity)
        {
            if (commodity == null)
                return null;
            lock (m_KnownCommodityTypes)
            {
                // An empty map triggers a load, so a load that finds nothing is retried on every
                // call.
                if (m_KnownCommodityTypes.Count == 0)
                    LoadCommodsInfo();
                Tuple<string, string> tup;
                if (m_KnownCommodityTypes.TryGetValue(commodity.Symbol, out tup))
                {
                    return tup.Item1;
                }

            }
            // Falls back to the symbol itself when the commodity is unknown.
            return commodity.Symbol;
        }

        private static string GetCommodityChain(Item commodity)
        {
            if (commodity == null)
                return null;
            lock (m_KnownCommodityTypes)
            {
                if (m_KnownCommodityTypes.Count == 0)
                    LoadCommodsInfo();
                Tuple<string, string> tup;
                if (m_KnownCommodityTypes.TryGetValue(commodity.Symbol, out tup))
                {
                    return tup.Item2;
                }
            }
            return null;
        }

        private void CalcWarrant(string userId, Item item, Context context, ParamsValues pvalues, double nominalStrike)
        {
            // IsCall is written as false and the scenario multipliers as NaN; CalcWarant prices
            // warrants as calls regardless of this flag.
            SetOutput(context, item, pvalues, "DeltaBaseMult", 1.0);
            SetOutput(context, item, pvalues, "Option_type", GetOptionTypeName(ItemType.warrant, false));
            SetOutput(context, item, pvalues, "IsCall", false);
            SetOutput(context, item, pvalues, "Scenario43Mult", double.NaN);
            SetOutput(context, item, pvalues, "Scenario44Mult", double.NaN);
            SetOutput(context, item, pvalues, "ParityOptPrice", double.NaN);
            double indexedStrike = CalcIndexedStrike(userId, item, nominalStrike);
            SetOutput(context, item, pvalues, "exercise_price_adjusted", indexedStrike);
        }

        private double CalcIndexedStrike(string userId, Item item, double nominalStrike)
        {
            string linkageType = GetFieldString(userId, item, "internal_linked_asset");
            // GetIndexByLinkage calls Contains on this text, so it must not be null.
            string linkItemSym = GetIndexByLinkage(linkageType);
            double factor = 1;
            if (linkItemSym != null)
            {
                var linkItem = new Item(linkItemSym);
                double linkPrice = GetFieldDouble(userId, linkItem, m_LastKnown);

                double basePrice = GetFieldDouble(userId, item, "internal_asset_base_value");
                // Example: nominal strike 50, linked index 105 and base value 100 give factor 1.05
                // and a strike of 52.5; a NaN price or a zero or NaN base keeps the nominal
                // strike.
                if (!double.IsNaN(linkPrice) && !double.IsNaN(basePrice) && basePrice != 0)
                {
                    factor = linkPrice / basePrice;
                }
            }
            return nominalStrike * factor;
        }

        private string GetIndexByLinkage(string linkageType)
        {
            // Checks run in order and the first label found wins, so this null-returning label
            // takes precedence over any other label in the same text.
            if (linkageType.Contains(@"כלום"))
            {
                return null;
            }
            if (linkageType.Contains(@"מדד"))
            {
                return m_CPIId;
            }
            // The second and third labels map to the same index symbol.
            if (linkageType.Contains(@"בנקים"))
            {
                return m_CPIId;
            }
            if (linkageType.Contains(@"דולר"))
            {
                return m_NisUsdCodeId;
            }
            if (linkageType.Contains(@"יורו"))
            {
                return m_NisEUCodeId;
            }
            return null;
        }

        private string GetOptionTypeName(ItemType itemType, bool isCall)
        {
            if (itemType == ItemType.option)
            {
                if (isCall) return "CALL";
                else return "PUT";
            }
            // Other item types get their enum name only when their numeric value has any of bits
            // 4–7 set; otherwise the result is null, which the caller writes as empty.
            if (((int)itemType & 0xF0) != 0)
            {
                return itemType.ToString();
            }
            return null;
        }

        private bool IsCall(ItemType itemType, Item item)
        {
            if (item == null)
            {
                return false;
            }

            if (itemType == ItemType.option)
            {
                // Prefers the core's derivative type code; codes outside 1–9, or results that are
                // not integers, fall through to the name test.
                var o = CoreServ.GetData("", item.Symbol, "derivativetype");
                if (o != null && !CoreResult.IsCoreError(o) && o is int || o is short)
                {
                    int type = Convert.ToInt32(o);
                    if (type > 0 && type < 10)
                    {
                        return type == (int)OptionType.Call || type == (int)OptionType.Call28;
                    }
                }

                string name = GetItemName(item);
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }
                // Name test: a C within the first three characters followed by an asterisk or a
                // space, so "C 1200" or "ABC*1" reads as a call.
                return name.ToString().SafeMatch(@"^.{0,2}C[\* ]").Success;
            }

            return false;
        }

        private Item GetParityOptItem(Item item, bool isCall)
        {
            Item peair;
            // A lookup from either side of a pair hits, since both directions are stored.
            if (m_KnownCallPutPairs.TryGetValue(item, out peair))
            {
                return peair;
            }

            peair = SearchParityOptItem(item, isCall);
            // Failed searches are not cached, so they repeat on every calculation.
            if (peair == null)
            {
                return null;
            }
            m_KnownCallPutPairs[item] = peair;
            m_KnownCallPutPairs[peair] = item;

            return peair;
        }

        private string GetOptionsStats()
        {
            string res = "";
            // The types count is omitted until the parity cache is first built, and again after it
            // is reset.
            if (m_BaseAssetTypes != null)
            {
                res = res + "types=" + m_BaseAssetTypes.Count.ToString();
            }
            int cnt = 0;
            lock (m_Options)
            {
                foreach (var one in m_Options.Values)
                {
                    cnt += one.Count;
                }
            }
            res = res + " options=" + cnt.ToString();
            res = res + " indexes=" + m_OptionIndex.Count.ToString();
            return res;
        }

        private Item SearchParityOptItem(Item item, bool iscall)
        {
            if (item == null)
            {
                return null;
            }
            List<String> optionsList = null;
            int myIndex = -1;
            lock (m_Options)
            {
                // Null after construction or after a branch or hierarchy notification, so the
                // cache is built here on first use.
                if (m_BaseAssetTypes == null)
                {
                    MakeOptionsCache();
                }
                string baseAssetType;
                if (!m_BaseAssetTypes.TryGetValue(item.Symbol, out baseAssetType))
                {
                    return null;
                }
                if (!m_Options.TryGetValue(baseAssetType, out optionsList))
                {
                    return null;
                }
                if (optionsList.Count == 0)
                {
                    return null;
                }
                if (!m_OptionIndex.TryGetValue(item.Symbol, out myIndex))
                {
                    return null;
                }
                // Copied under the lock so that the scan below runs without holding it.
                optionsList = new List<string>(optionsList);
            }

            if (optionsList == null)
            {
                return null;
            }

            if (myIndex >= optionsList.Count || myIndex < 0)
            {
                return null;
            }

            string iname = GetItemName(item);
            if (string.IsNullOrEmpty(iname))
            {
                return null;
            }

            // Names containing Hebrew letters swap the C or P that ends their leading run of
            // letters and hyphens; other names swap one within the first three characters that is
            // followed by an asterisk, a space or a digit.
            bool has_gImr_bond_numeric_name = iname.SafeMatch(@"[א-ת]").Success;
            string searchedName;
            if (iscall)
            {
                if (has_gImr_bond_numeric_name)
                {
                    searchedName = iname.SafeReplaceRx(@"^([-א-ת]+)C", "$1P");
                }
                else
                {
                    // Example: "C 1200" becomes "P 1200".
                    searchedName = iname.SafeReplaceRx(@"^(.{0,2})C([\* \d])", "$1P$2");
                }
            }
            else
            {
                if (has_gImr_bond_numeric_name)
                {
                    searchedName = iname.SafeReplaceRx(@"^([-א-ת]+)P", "$1C");
                }
                else
                {
                    searchedName = iname.SafeReplaceRx(@"^(.{0,2})P([\* \d])", "$1C$2");
                }
            }

            // If nothing was replaced, the name lacks the expected marker and no pair is searched.
            if (iname == searchedName)
            {
                return null;
            }

            // Calls scan forward and puts scan backward, wrapping around: in a list of 5, a call
            // at index 3 checks 4, 0, 1, 2, and a put at index 1 checks 0, 4, 3, 2.
            int cntr = iscall ? myIndex + 1 : myIndex - 1;
            while (cntr != myIndex)
            {
                if (cntr < 0)
                {
                    cntr = optionsList.Count - 1;
                }
                if (cntr >= optionsList.Count)
                {
                    cntr = 0;
                }

                // Stops after one full circle; this check also catches a wrap-around that lands on
                // the start index.
                if (cntr == myIndex)
                {
                    break;
                }

                string sym = optionsList[cntr];
                var name = GetItemName(sym);
                if (name == searchedName)
                {
                    return new Item(sym);
                }

                if (iscall)
                {
                    cntr++;
                }
                else
                {
                    cntr--;
                }
            }

            return null;
        }

        private void MakeOptionsCache()
        {
            // The type map is replaced on each build, while entries in m_Options and m_OptionIndex
            // are overwritten per key rather than cleared.
            m_BaseAssetTypes = new Dictionary<string, string>();
            Logger.WriteVerbose("Building options list cache for parity search");
            foreach (var one in m_KnownCommodityTypes.Values)
            {
                string commodType = one.Item1;
                string chain = one.Item2;
                var chainNode = CoreServ.GetCoreChain(chain);
                if (chainNode == null)
                {
                    continue;
                }
                var options = GetDescendants(chainNode);
                if (options == null)
                {
                    continue;
                }
                var sl = new List<string>();
                foreach (var one2 in options)
                {
                    sl.Add(one2.Symbol);
                }
                // Index positions follow chain order, which the circular scan relies on; a symbol
                // found in two chains keeps the type and index of the last one processed.
                m_Options[commodType] = sl;
                for (int i = 0; i < sl.Count; i++)
                {
                    string optSym = sl[i];
                    m_BaseAssetTypes[optSym] = commodType;
                    m_OptionIndex[optSym] = i;
                }
            }
            Logger.WriteVerbose("options list cache for parity search done: {0} base asset types", m_BaseAssetTypes.Count);
        }

        /// <summary>
        /// One path set per thread, so concurrent expansions on different threads do not see each
        /// other's chains.
        /// </summary>
        [ThreadStatic]
        private static HashSet<string> m_ChainPath;

        private List<ItemInfo> GetDescendants(ChainNode cnode)
        {
            if (m_ChainPath == null)
            {
                m_ChainPath = new HashSet<string>();
            }
            List<ItemInfo> ll = new List<ItemInfo>();
            var content = cnode.Content;
            // The watchdog counts nested chain expansions at this level only. It stops after more
            // than 1000, or when a chain is already being expanded, to bound self-referencing chains.
            int watchdog = 0;
            for (int i = 0; i < content.Length; i++)
            {
                if (!content[i].IsChain)
                {
                    ll.Add(content[i]);
                    continue;
                }
                var subcn = CoreServ.GetCoreChain(content[i].Symbol);
                if (subcn == null)
                {
                    Logger.WriteWarning("BSCalc GetDescendants() - chain {0} does not exist?!", content[i].Symbol);
                    continue;
                }
                if (watchdog++ > 1000 || !m_ChainPath.Add(content[i].Symbol))
                {
                    AceLogger.WriteError("BSCalc GetDescendants() - watchdog called! (chain symbol recursion?)");
                    // Breaking ends this level, so entries after the offending chain are not
                    // collected.
                    break;
                }
                try
                {
                    ll.AddRange(GetDescendants(subcn));
                }
                finally
                {
                    // Removing the chain on exit lets sibling branches expand it again, so a chain
                    // reachable twice contributes its items twice.
                    m_ChainPath.Remove(content[i].Symbol);
                }
            }
            return ll;
        }

    }
}
