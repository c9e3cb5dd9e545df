/*
 * Computes derived market-data fields on demand. The constructor finds every instance method here
 * that carries ServerCalculatorAttribute and stores it as a FieldValueCalculator delegate in the
 * inherited dictionary, keyed by the attribute's field code after FastToLower. Calculate looks a
 * code up, runs the delegate, and maps a missing code, a thrown exception or a null result to
 * CoreResult values. Each calculator reads raw fields through the static server via small helpers
 * that turn CoreError and unusable data into null, NaN or false. Some state lives between calls: a
 * per-symbol trade-place cache, a lazily built weight-field list and lazily fetched reference
 * items.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using Lanralin.Core;
using Lanralin.CoreTS;

namespace Lanralin.Core.FastCalc
{
    /// <summary>
    /// The dictionary itself is the registry of calculators. Its keys are the FastToLower form of
    /// each ServerCalculatorAttribute field code, and its values are delegates bound to this
    /// instance, so a calculator's instance state (caches, reference items) belongs to the object
    /// that registered it.
    /// </summary>
    public class FastCalculators : Dictionary<string, FieldValueCalculator>
    {
        /// <summary>
        /// Holds the aocdb fields whose FullSymbol starts with weight_. It stays null until
        /// InitweightField finds the aocdb provider; once set, even to an empty list, it is never
        /// rebuilt.
        /// </summary>
        private List<FieldInfo> weightFieldlist;
        /// <summary>
        /// Static, yet assigned by the instance constructor. Every instance, and every static
        /// helper such as GetDoubleValue and IsLanralinIndex, therefore uses whichever server was
        /// passed to the most recently constructed FastCalculators.
        /// </summary>
        private static ICoreServer m_Server;
        /// <summary>
        /// Filled together with the two fields below by InitRepresentativeItems. Only this field is
        /// checked there, so while it is null all three lookups are repeated on the next call.
        /// </summary>
        private ItemInfo m_RepresentativeDollarItem;
        private ItemInfo m_RepresentativeEuroItem;
        private ItemInfo m_IsraelBankInterestItem;
        /// <summary>
        /// A tolerance rather than a literal zero. GetSharpIndex and GetTrainerIndex use it to
        /// treat tiny deviations and tiny std or beta values as zero.
        /// </summary>
        private const double zero = 1e-06;
        /// <summary>
        /// A fixed benchmark item. GetSharpIndex and GetTrainerIndex read the index leg of their
        /// excess-return formula from its fields.
        /// </summary>
        private Item mkmIndexItem = new Item("9999301");

        public FastCalculators(ICoreServer server)
        {
            // Must be set before any calculator runs, because every helper below dereferences
            // m_Server without a null check.
            m_Server = server;

            // Static methods are excluded by these flags, so a ServerCalculatorAttribute on a
            // static method is never registered. Private calculators, which all the shown ones
            // are, are included because of NonPublic.
            MethodInfo[] myArrayMethodInfo = this.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (MethodInfo methodInfo in myArrayMethodInfo)
            {
                // Get the custom attributes for the method info instance
                object[] arrayObjectCustomAttributes = methodInfo.GetCustomAttributes(typeof(ServerCalculatorAttribute), true);

                // Methods without the attribute are skipped. A method carrying several attributes
                // is registered once under each of their codes.
                if (arrayObjectCustomAttributes != null && arrayObjectCustomAttributes.Length != 0)
                {
                    // For each of these available attributes, register the method under its field code.
                    foreach (object objectCustomAttribute in arrayObjectCustomAttributes)
                    {
                        ServerCalculatorAttribute attr = objectCustomAttribute as ServerCalculatorAttribute;
                        string symbol = attr.FieldCode;
                        // Binds the method to this instance. The method must match the
                        // FieldValueCalculator signature (userId, Item) returning object, or
                        // CreateDelegate throws and construction fails.
                        FieldValueCalculator calc = Delegate.CreateDelegate(typeof(FieldValueCalculator), this, methodInfo) as FieldValueCalculator;
                        // Uses the indexer rather than Add, so two methods with the same code, or
                        // codes equal after FastToLower, do not throw. The later one in reflection
                        // order silently replaces the earlier.
                        this[symbol.FastToLower()] = calc;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the raw server value untyped. An empty field id short-circuits to null without
        /// calling the server, and a CoreError also becomes null, so callers can treat null as "no
        /// data".
        /// </summary>
        static object GetValue(string userId, string itemid, string fieldid, string attr = null)
        {
            if (string.IsNullOrEmpty(fieldid))
                return null;

            object o = m_Server.GetData(userId, itemid, fieldid, null, attr);
            if (o is CoreError)
                return null;

            return o;
        }

        /// <summary>
        /// Converts whatever the server returns into a double, using NaN for "no value". It tries,
        /// in order: a boxed double as-is, then ExpNode.GetDouble, then double.TryParse of the
        /// ToString text. NaN compares false against every number, which is why many calculators
        /// below fall through their "&gt; 0" tests when data is missing.
        /// </summary>
        static double GetDoubleValue(string userId, string itemid, string fieldid, string attr = null)
        {
            object o = m_Server.GetData(userId, itemid, fieldid, null, attr);
            if (o == null || o is CoreError)
                return double.NaN;
            if (o is double)
                return (double)o;
            double? res = ExpNode.GetDouble(o);
            if (res != null)
                return (double)res;
            var s = o.ToString();
            if (string.IsNullOrEmpty(s))
                return double.NaN;
            double d;
            if (double.TryParse(s, out d))
                return d;
            return double.NaN;
        }

        /// <summary>
        /// Yields null for a missing value, for a CoreError, and also for any non-string value such
        /// as a number, because of the "as string" cast.
        /// </summary>
        static string GetStringValue(string userId, string itemId, string fieldId, string attr = null)
        {
            object o = m_Server.GetData(userId, itemId, fieldId, null, attr);
            if (o == null || o is CoreError)
                return null;
            return o as string;
        }

        /// <summary>
        /// Succeeds only for a boxed int. A long, double or numeric string returns false with res
        /// left at 0, so callers must not rely on res unless the result is true.
        /// </summary>
        static bool GetIntValue(string userId, string itemId, string fieldId, out int res, string attr = null)
        {
            res = 0;
            object o = m_Server.GetData(userId, itemId, fieldId, null, attr);
            if (o == null || o is CoreError)
                return false;
            if (o is int)
            {
                res = (int)o;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The public entry point. It distinguishes three failures by result: NotFound for an
        /// unregistered code, CalcError for an exception, and NotAvailable for a null result.
        /// </summary>
        public object Calculate(string userId, string fieldCode, Item item)
        {
            object res = null;
            FieldValueCalculator calc = null;
            // Keys were stored after FastToLower, and fieldCode is not transformed here. A lookup
            // therefore succeeds only when the caller already passes that form; for example, the
            // "PercentChange" calculator is reachable only through its lowered key.
            if (!this.TryGetValue(fieldCode, out calc))
            {
                AceLogger.WriteError("No calculator defined for the field code {0}", fieldCode);
                return CoreResult.NotFound;
            }
            try
            {
                // Any exception from a calculator, including a null item reaching item.Symbol, is
                // logged and turned into CalcError instead of propagating.
                res = calc(userId, item);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, String.Format("Exception calculating item {0} field {1}", item.Symbol, fieldCode));
                return CoreResult.CalcError;
            }

            // Only null is mapped here. A calculator that returns double.NaN, an empty string or a
            // boxed 0 passes through unchanged as a real value.
            if (res == null)
                return CoreResult.NotAvailable;

            return res;
        }

        [ServerCalculatorAttribute("fund_management_trust_fee")]
        private object f_FUND_MANAGEMENT_TRUST_FEE(string userId, Item item)
        {
            // Missing components come back as NaN, so if either fee is absent the sum is NaN
            // rather than the other fee alone.
            double res1 = GetDoubleValue(userId, item.Symbol, "fund_trust_fee");
            double res2 = GetDoubleValue(userId, item.Symbol, "fund_management_fee");
            return res1 + res2;
        }

        [ServerCalculatorAttribute("isin")]
        private object f_ISIN(string userId, Item it)
        {
            // The plain internal_isin field is preferred. The @@k300-qualified field below is
            // consulted only when this one is null or fails the rx test.
            string isin = GetStringValue(userId, it.Symbol, "internal_isin");
            if (isin != null && isin != (rx)@"^\s*$")
            {
                return isin;
            }

            isin = GetStringValue(userId, it.Symbol, "internal_isin@@k300");
            if (isin != null && isin != (rx)@"^\s*$")
            {
                return isin;
            }
            // Returns an empty string rather than null when both sources fail. Calculate therefore
            // passes it through as a value instead of NotAvailable.
            return string.Empty;
        }

        [ServerCalculatorAttribute("arbitrage_sec_code")]
        private object f_ARBITRAGE_SEC_CODE(string userId, Item item)
        {
            // The server value may be numeric or text. ToString normalises it, and "0" or empty is
            // treated as "no arbitrage code".
            object osecCode = m_Server.GetData(userId, item.Symbol, "internal_arbitrage_sec_code", null, null);
            if (osecCode == null || osecCode is CoreError)
                return null;
            string secCode = osecCode.ToString();
            if (string.IsNullOrEmpty(secCode) || secCode == "0")
                return null;

            // secCode is a foreign code - infer which market (RT or CS or D)
            if (IsForeignCode(secCode))
            {
                string s = M2kMisc.GetReutersRTSecCode(secCode);
                ItemInfo it = m_Server.GetItemInfo(s, "");
                if (it != null && it != ItemInfo.Empty)
                    return s;

                s = M2kMisc.GetComStockSecCode(secCode);
                it = m_Server.GetItemInfo(s, "");
                if (it != null && it != ItemInfo.Empty)
                    return s;

                s = M2kMisc.GetReutersDelaySecCode(secCode);
                it = m_Server.GetItemInfo(s, "");
                if (it != null && it != ItemInfo.Empty)
                    return s;
            }
            // Reached for non-foreign codes and when none of the derived forms resolved. The raw
            // code is returned only if the server knows it as an item.
            var itemInfo = m_Server.GetItemInfo(secCode, "");
            if (itemInfo == null || itemInfo == ItemInfo.Empty)
                return null;
            return secCode;
        }

        /// <summary>
        /// Only purely numeric codes qualify. For example, "70000000" gives true, "69999999" gives
        /// false, and "AB12" fails parsing and gives false.
        /// </summary>
        bool IsForeignCode(string s)
        {
            long l;
            if (!long.TryParse(s, out l))
                return false;
            return l >= 70000000;
        }

        /// <summary>
        /// Matches the prefix of the label that GetTradePlaceFromExchange and GetTradePlaceInternal
        /// return for Tel Aviv exchanges. tradePlace must not be null, or StartsWith throws.
        /// </summary>
        public static bool IsTradedInIsrael(string tradePlace)
        {
            return tradePlace.StartsWith("תל אביב");
        }

        /// <summary>
        /// A null item is reported as not an index. Missing sector data gives NaN, which fails the
        /// equality test below, so the result is also false.
        /// </summary>
        public static bool IsLanralinIndex(string userId, Item item)
        {
            if (item == null)
                return false;

            double sector = GetDoubleValue(userId, item.Symbol, "sector@@aocdb");
            double subSector = GetDoubleValue(userId, item.Symbol, "subsector@@aocdb");

            // True only for sector 10 with subsector 1, 2 or 3; for example, sector 10 with
            // subsector 4 gives false.
            return (sector == 10 && ((subSector >= 1) && (subSector <= 3)));
        }

        [ServerCalculatorAttribute("average_rate")]
        private object f_AVERAGE_RATE(string userId, Item item)
        {
            // Items that IsLanralinIndex accepts get 0.0 without reading any trade data.
            if (IsLanralinIndex(userId, item))
                return 0.0;

            double tradesCount = GetDoubleValue(userId, item.Symbol, "TradesCount");
            double openVol = GetDoubleValue(userId, item.Symbol, "open_vol");
            double closeVol = GetDoubleValue(userId, item.Symbol, "close_vol");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double averageRate;

            // With exactly one trade, the price of that trade is taken directly: open if open_vol
            // is non-zero, else close if close_vol is non-zero, else last. A missing open_vol is
            // NaN, which compares unequal to 0, so open is chosen in that case.
            if (tradesCount == 1)
            {
                if (openVol != 0)
                    averageRate = GetDoubleValue(userId, item.Symbol, "open");
                else if (closeVol != 0)
                    averageRate = GetDoubleValue(userId, item.Symbol, "close");
                else
                    averageRate = GetDoubleValue(userId, item.Symbol, "last");
            }
            else
            {
                // A volume-weighted average. For example, value 5000 over volume 2000 gives 2.5,
                // and no positive volume gives 0.
                double value = GetDoubleValue(userId, item.Symbol, "value");
                double volume = GetDoubleValue(userId, item.Symbol, "volume");
                if (volume > 0)
                    averageRate = value / volume;
                else
                    averageRate = 0;
                // For any sec_type_code other than 46 the average is scaled by 100, so the 2.5
                // above becomes 250. Code 46 keeps the raw ratio.
                if (secTypeCode != 46)
                    averageRate *= 100;
            }

            return averageRate;
        }

        [ServerCalculatorAttribute("average_rate_pcg")]
        private object f_AVERAGE_RATE_PCG(string userId, Item item)
        {
            // Reads average_rate through the server, the same field code that f_AVERAGE_RATE
            // registers. Non-positive or NaN inputs give 0.0, not null.
            double averageRate = GetDoubleValue(userId, item.Symbol, "average_rate");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && averageRate > 0)
                return averageRate / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("buy_sell_spread_pcg")]
        private object f_BUY_SELL_SPREAD_PCG(string userId, Item item)
        {
            // The spread is ask relative to bid. For example, bid 100 and ask 101 give 0.01. If
            // either side is missing, zero or negative, the result is 0.0.
            double buyrate = GetDoubleValue(userId, item.Symbol, "bid");
            double sellrate = GetDoubleValue(userId, item.Symbol, "ask");
            if (buyrate > 0 && sellrate > 0)
                return sellrate / buyrate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("bid_2ask")]
        private object f_BID_2ASK(string userId, Item item)
        {
            // The mirror of buy_sell_spread_pcg: bid 100 and ask 101 give 100/101 - 1, about
            // -0.0099.
            double buyrate = GetDoubleValue(userId, item.Symbol, "bid");
            double sellrate = GetDoubleValue(userId, item.Symbol, "ask");
            if (buyrate > 0 && sellrate > 0)
                return buyrate / sellrate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("sell_last_spread_pcg")]
        private object f_SELL_LAST_SPREAD_PCG(string userId, Item item)
        {
            // The ask relative to the last trade, as a fraction; it is 0.0 unless both values are
            // positive.
            double last = GetDoubleValue(userId, item.Symbol, "last");
            double sellrate = GetDoubleValue(userId, item.Symbol, "ask");
            if (last > 0 && sellrate > 0)
                return sellrate / last - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("buy_last_spread_pcg")]
        private object f_BUY_LAST_SPREAD_PCG(string userId, Item item)
        {
            // The bid relative to the last trade, with the same 0.0 fallback as
            // sell_last_spread_pcg.
            double last = GetDoubleValue(userId, item.Symbol, "last");
            double buyrate = GetDoubleValue(userId, item.Symbol, "bid");
            if (last > 0 && buyrate > 0)
                return buyrate / last - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("close_pcg")]
        private object f_CLOSE_PCG(string userId, Item item)
        {
            // Evaluate field close in percent from base.
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            // The result is a fraction, not a percentage. For example, close 105 on base 100 gives
            // 0.05. A missing or non-positive value on either side gives 0.0.
            double closeRate = GetDoubleValue(userId, item.Symbol, "close");
            if (baseRate > 0 && closeRate > 0)
                return closeRate / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("ask_pcg")]
        private object f_ASK_PCG(string userId, Item item)
        {
            // Evaluate field ask in percent from base.
            double ask = GetDoubleValue(userId, item.Symbol, "ask");
            // The ask, ask2–ask5 and bid, bid2–bid5 calculators share this shape and differ only
            // in the depth field they compare with base.
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && ask > 0)
                return ask / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("ask2_pcg")]
        private object f_ASK2_PCG(string userId, Item item)
        {
            // Evaluate field ask2 in percent from base.
            double ask2 = GetDoubleValue(userId, item.Symbol, "ask2");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && ask2 > 0)
                return ask2 / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("ask3_pcg")]
        private object f_ASK3_PCG(string userId, Item item)
        {
            // Evaluate field ask3 in percent from base.
            double ask3 = GetDoubleValue(userId, item.Symbol, "ask3");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && ask3 > 0)
                return ask3 / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("ask4_pcg")]
        private object f_ASK4_PCG(string userId, Item item)
        {
            // Evaluate field ask4 in percent from base.
            double ask4 = GetDoubleValue(userId, item.Symbol, "ask4");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && ask4 > 0)
                return ask4 / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("ask5_pcg")]
        private object f_ASK5_PCG(string userId, Item item)
        {
            // Evaluate field ask5 in percent from base.
            double ask5 = GetDoubleValue(userId, item.Symbol, "ask5");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && ask5 > 0)
                return ask5 / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("bid_pcg")]
        private object f_BID_PCG(string userId, Item item)
        {
            // Evaluate field bid in percent from base.
            double bid = GetDoubleValue(userId, item.Symbol, "bid");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && bid > 0)
                return bid / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("bid2_pcg")]
        private object f_BID2_PCG(string userId, Item item)
        {
            // Evaluate field bid2 in percent from base.
            double bid2 = GetDoubleValue(userId, item.Symbol, "bid2");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && bid2 > 0)
                return bid2 / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("bid3_pcg")]
        private object f_BID3_PCG(string userId, Item item)
        {
            // Evaluate field bid3 in percent from base.
            double bid3 = GetDoubleValue(userId, item.Symbol, "bid3");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && bid3 > 0)
                return bid3 / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("bid4_pcg")]
        private object f_BID4_PCG(string userId, Item item)
        {
            // Evaluate field bid4 in percent from base.
            double bid4 = GetDoubleValue(userId, item.Symbol, "bid4");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && bid4 > 0)
                return bid4 / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("bid5_pcg")]
        private object f_BID5_PCG(string userId, Item item)
        {
            // Evaluate field bid5 in percent from base.
            double bid5 = GetDoubleValue(userId, item.Symbol, "bid5");
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            if (baseRate > 0 && bid5 > 0)
                return bid5 / baseRate - 1;
            return 0.0;
        }

        [ServerCalculatorAttribute("askq_nis")]
        private object f_ASKQ_NIS(string userId, Item item)
        {
            // Evaluate field askq in nis.
            double ask = GetDoubleValue(userId, item.Symbol, "ask");
            double askq = GetDoubleValue(userId, item.Symbol, "askq");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            // The order value at a depth level is price times quantity. For example, ask 250 with
            // askq 400 gives 100000, which the step below divides by 100 to 1000 unless
            // sec_type_code is 46.
            if (ask > 0 && askq > 0)
                result = askq * ask;
            else
                result = 0;

            // The division applies to the 0 fallback too, which stays 0. A missing sec_type_code
            // is NaN, unequal to 46, so the division is applied.
            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("askq2_nis")]
        private object f_ASKQ2_NIS(string userId, Item item)
        {
            // Evaluate field askq2 in nis.
            double ask2 = GetDoubleValue(userId, item.Symbol, "ask2");
            double askq2 = GetDoubleValue(userId, item.Symbol, "askq2");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            // Same computation as askq_nis for the second ask level; the levels up to askq5 and
            // bidq–bidq5 below follow it exactly.
            if (ask2 > 0 && askq2 > 0)
                result = askq2 * ask2;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("askq3_nis")]
        private object f_ASKQ3_NIS(string userId, Item item)
        {
            // Evaluate field askq3 in nis.
            double ask3 = GetDoubleValue(userId, item.Symbol, "ask3");
            double askq3 = GetDoubleValue(userId, item.Symbol, "askq3");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            if (ask3 > 0 && askq3 > 0)
                result = askq3 * ask3;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("askq4_nis")]
        private object f_ASKQ4_NIS(string userId, Item item)
        {
            // Evaluate field askq4 in nis.
            double ask4 = GetDoubleValue(userId, item.Symbol, "ask4");
            double askq4 = GetDoubleValue(userId, item.Symbol, "askq4");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            if (ask4 > 0 && askq4 > 0)
                result = askq4 * ask4;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("askq5_nis")]
        private object f_ASKQ5_NIS(string userId, Item item)
        {
            // Evaluate field askq5 in nis.
            double ask5 = GetDoubleValue(userId, item.Symbol, "ask5");
            double askq5 = GetDoubleValue(userId, item.Symbol, "askq5");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            if (ask5 > 0 && askq5 > 0)
                result = askq5 * ask5;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("bidq_nis")]
        private object f_BIDQ_NIS(string userId, Item item)
        {
            // Evaluate field bidq in nis.
            double bid = GetDoubleValue(userId, item.Symbol, "bid");
            double bidq = GetDoubleValue(userId, item.Symbol, "bidq");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            if (bid > 0 && bidq > 0)
                result = bidq * bid;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("bidq2_nis")]
        private object f_BIDQ2_NIS(string userId, Item item)
        {
            // Evaluate field bidq2 in nis.
            double bid2 = GetDoubleValue(userId, item.Symbol, "bid2");
            double bidq2 = GetDoubleValue(userId, item.Symbol, "bidq2");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            if (bid2 > 0 && bidq2 > 0)
                result = bidq2 * bid2;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("bidq3_nis")]
        private object f_BIDQ3_NIS(string userId, Item item)
        {
            // Evaluate field bidq3 in nis.
            double bid3 = GetDoubleValue(userId, item.Symbol, "bid3");
            double bidq3 = GetDoubleValue(userId, item.Symbol, "bidq3");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            if (bid3 > 0 && bidq3 > 0)
                result = bidq3 * bid3;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("bidq4_nis")]
        private object f_BIDQ4_NIS(string userId, Item item)
        {
            // Evaluate field bidq4 in nis.
            double bid4 = GetDoubleValue(userId, item.Symbol, "bid4");
            double bidq4 = GetDoubleValue(userId, item.Symbol, "bidq4");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;

            if (bid4 > 0 && bidq4 > 0)
                result = bidq4 * bid4;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("bidq5_nis")]
        private object f_BIDQ5_NIS(string userId, Item item)
        {
            // Evaluate field bidq5 in nis.
            double bid5 = GetDoubleValue(userId, item.Symbol, "bid5");
            double bidq5 = GetDoubleValue(userId, item.Symbol, "bidq5");
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double result;
            if (bid5 > 0 && bidq5 > 0)
                result = bidq5 * bid5;
            else
                result = 0;

            if (secTypeCode != 46)  // לא אופציות
                result /= 100;

            return result;
        }

        [ServerCalculatorAttribute("trade_place")]
        private object f_TRADE_PLACE(string userId, Item item)
        {
            // The arbitrage code is fetched through the server under the arbitrage_sec_code field,
            // which f_ARBITRAGE_SEC_CODE registers. A null or empty result means only the item's
            // own place is reported.
            string ar = GetStringValue(userId, item.Symbol, "arbitrage_sec_code");

            // The item's own place may be null. In that case concatenating the arbitrage place
            // yields a string starting with a comma.
            string res = GetTradePlace(userId, item);
            
            if (!string.IsNullOrEmpty(ar))
            {
                var i = m_Server.GetItemInfo(ar, "");
                // The arbitrage item's place is appended after a comma. For example, a local item
                // with a New York arbitrage gives the two labels joined by ",".
                if (i != null)
                    res += "," + GetTradePlace(userId, i);
            }
            return res;
        }

        /// <summary>
        /// Keyed by item symbol only, not by user, so every user shares one cached trade place per
        /// symbol until OnDaily clears it.
        /// </summary>
        ConcurrentDictionary<string, string> m_TradePlaceCache = new ConcurrentDictionary<string, string>();

        string GetTradePlace(string userId, Item item)
        {
            string res;
            // A cached null is also a hit. An item whose place could not be determined keeps
            // returning null until the next OnDaily.
            if (m_TradePlaceCache.TryGetValue(item.Symbol, out res))
                return res;

            res = GetTradePlaceInternal(userId, item);

            // Without locking, two threads can both miss and compute. The indexer write simply
            // keeps the last result, which is harmless because both compute from the same inputs.
            m_TradePlaceCache[item.Symbol] = res;
            return res;
        }

        /// <summary>
        /// Tries two sources in order: an exchange code, then a classification from sec_type_code
        /// and the official symbol.
        /// </summary>
        private static string GetTradePlaceInternal(string userId, Item item)
        {
            string exchange = GetStringValue(userId, item.Symbol, "exchangecode");
            // An exchange code, when present, decides alone; sec_type_code and official_symbol are
            // then never read.
            if (!string.IsNullOrEmpty(exchange))
                return GetTradePlaceFromExchange(exchange);

            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            string official_symbol = GetStringValue(userId, item.Symbol, "official_symbol");

            // Both values are required before the type test. An item missing official_symbol gets
            // null even if its type would have defaulted to the Tel Aviv label.
            if (double.IsNaN(secTypeCode) || official_symbol == null)
                return null;
            // Only these sec_type_code values are classified as foreign. For them, tests on the
            // official symbol's ending choose among three labels, and no match gives the same
            // generic foreign label that unknown exchange codes get.
            if (secTypeCode == 23 || secTypeCode == 24 || secTypeCode == 49 || secTypeCode == 50 || secTypeCode == 51 || secTypeCode == 52 || secTypeCode == 53 || secTypeCode == 55)
            {
                if (official_symbol == (rx_i)@"\.(ob?)?$")
                    return "ניו-יורק";
                if (official_symbol == (rx_i)@"\.li$")
                    return "לונדון";
                if (official_symbol == (rx_i)@"\.de$")
                    return "גרמניה";
                return "חול";
            }
            // Every other known sec_type_code is treated as traded in Tel Aviv.
            return "תל אביב";
        }

        /// <summary>
        /// The three Tel Aviv codes share one label, so IsTradedInIsrael accepts any of them. Any
        /// unlisted or misspelled code falls to the generic foreign label rather than null.
        /// </summary>
        private static string GetTradePlaceFromExchange(string exchange)
        {
            switch (exchange)
            {
                case "TASE":
                case "TADE":
                case "TAFE":
                    return "תל אביב";
                case "NYSE":
                    return "ניו-יורק";
                case "EURO":
                    return "אירופה";
                case "TSE":
                    return "טוקיו";
                default:
                    return "חול";
            }
        }

        [ServerCalculatorAttribute("official_symbol")]
        private object f_OFFICIAL_SYMBOL(string userId, Item item)
        {
            string exchange = GetStringValue(userId, item.Symbol, "exchangecode");

            // An absent exchange code counts as Tel Aviv, matching the fallback in
            // GetTradePlaceInternal, so such items get the Hebrew official symbol.
            bool heb = string.IsNullOrEmpty(exchange) || exchange == "TASE" || exchange == "TADE" || exchange == "TAFE";
            string field = heb ? "official_symbol_heb" : "official_symbol_eng";
            return GetStringValue(userId, item.Symbol, field);
        }

        [ServerCalculatorAttribute("last_trade_suspension")]
        private object f_LAST_TRADE_SUSPENSION(string userId, Item item)
        {
            // Null or empty input is returned unchanged, so the caller sees null or an empty
            // string as given.
            string list = GetStringValue(userId, item.Symbol, "tradesuspensionlist");
            if (string.IsNullOrEmpty(list))
                return list;

            // Entries are newline-separated, and blank lines are dropped so that a trailing
            // newline does not make the last entry empty.
            string[] items = list.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 0)
                return null;

            string last = items[items.Length - 1];
            if (string.IsNullOrEmpty(last))
                return last;

            // The last entry must have exactly three tab-separated parts, and the third is
            // returned. For example, "x\ty\tz" gives "z"; an entry with two or four parts gives
            // null.
            string[] v = last.Split('\t');
            if (v.Length != 3)
                return null;

            return v[2];
        }

        /// <summary>
        /// Clears only the trade-place cache. The weight-field list and the representative items
        /// stay as first loaded.
        /// </summary>
        internal void OnDaily()
        {
            m_TradePlaceCache.Clear();
        }

        [ServerCalculatorAttribute("sec_type_eng")]
        private object f_SEC_TYPE_ENG(string userId, Item item)
        {
            // A NaN code returns null. A fractional code is rounded by Convert.ToInt32, and a code
            // matching none of the cases returns an empty string.
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");

            if (double.IsNaN(secTypeCode))
                return null;
            
            switch (Convert.ToInt32(secTypeCode))
            {
                case (int)SecType.tsStockRatz:
                case (int)SecType.tsStockIL:
                case (int)SecType.tsStockUSNisCon:
                    return "stock";
                case (int)SecType.tsStockPortfolio:
                    return "portfolio";
                case (int)SecType.tsMakamRatz:
                    return "makam";
                case (int)SecType.tsConvBondRatz:
                    return "convbond";
                case (int)SecType.tsForwardRatz:
                    return "forward";
                case (int)SecType.tsOptionNirmatzCall:
                    return "opt ct";
                case (int)SecType.tsOptionNirmatzPut:
                    // The put code is split three ways: a name that IsCall accepts becomes "opt
                    // call", a zero nominal exercise price becomes "forward", and anything else is
                    // "opt put". exercise_price_nominal is itself a calculator in this class.
                    double exercisePrice = GetDoubleValue(userId, item.Symbol, "exercise_price_nominal");
                    bool isCall = IsCall(userId, item);
                    if (isCall)
                        return "opt call";
                    if (exercisePrice == 0)
                        return "forward";
                    return "opt put";

                case (int)SecType.tsBondRatz:
                    return "bond";
                case (int)SecType.tsCurrencyRate:
                    return "currency";
                case (int)SecType.tsBankCurrencyRate:
                    return "bank currency";
                case (int)SecType.tsIntlCurrency:
                case (int)SecType.tsIntlInterest:
                    return "intl currency";
                case (int)SecType.tsStockFund:
                    return "fund";
                case (int)SecType.tsIndex:
                    return "index";
                case (int)SecType.tsStockUS:
                case (int)SecType.tsStockFrance:
                case (int)SecType.tsStockUK:
                case (int)SecType.tsStockGermany:
                    return "stock intl";
                case (int)SecType.tsOptionUS:
                    return "opt intl";
                case (int)SecType.tsIntlCommodity:
                case (int)SecType.tsCommodityForward:
                case (int)SecType.tsCommodityOption:
                    return "intl commodity";
            }
            return string.Empty;
        }

        [ServerCalculatorAttribute("face_value")]
        private object f_FACE_VALUE(string userId, Item item)
        {
            // A missing capital is NaN and stays NaN in both branches below.
            double capital = GetDoubleValue(userId, item.Symbol, "internal_capital_fortune");
            int issuerNum;
            if (GetIntValue(userId, item.Symbol, "issuer_num", out issuerNum))
            {
                // The multiplier applies only when issuer_num arrives as a boxed int equal to 891
                // or within 900–999. For example, capital 5 with issuer 950 gives 5000, while
                // issuer 1000 or a non-int value leaves 5.
                if (issuerNum == 891 || (issuerNum >= 900 && issuerNum < 1000))
                    return capital * 1000;
            }
            return capital;
        }

        [ServerCalculatorAttribute("last_2official_rate")]
        private object f_LAST_2OFFICIAL_RATE(string userId, Item it)
        {
            //calculation of last/יציג
            ItemInfo item = m_Server.GetItemInfo(it.Symbol, "");
            // Returns NaN rather than null for every rejection, so Calculate passes NaN through as
            // a value instead of NotAvailable.
            if (item == null)
                return double.NaN;

            // Both the item type it256 and the bank-currency sec type must hold before any
            // representative rate is chosen.
            if (item.ItemType != ItemType.it256)
                return double.NaN;

            //it should be item from type 26
            double secType = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            if (secType != (int)SecType.tsBankCurrencyRate)
                return double.NaN;

            //we need to divide the right יציג item

            //choose representative currency according to currency prefix
            InitRepresentativeItems();

            //currency
            ItemInfo repItem = null;
            // The representative item is chosen by the first rule that matches: a "$" name prefix,
            // then one exact symbol, then a fixed name prefix. An item matching none, or whose
            // representative lookup returned null, yields NaN.
            if (item.Name.StartsWith("$"))
                repItem = m_RepresentativeDollarItem;
            else if (item.Symbol == "70030986")
                repItem = m_RepresentativeEuroItem;
            else if (item.Name.StartsWith("ריבית"))
                repItem = m_IsraelBankInterestItem;

            if (repItem == null)
                return double.NaN;

            // The relative deviation from the representative rate. For example, 3.60 against 3.50
            // gives 3.60/3.50 - 1, about 0.0286. A zero representative rate gives NaN to avoid
            // dividing by zero.
            double exchangeRate = GetDoubleValue(userId, item.Symbol, "last_known");
            double exchangeRateForDollar = GetDoubleValue(userId, repItem.Symbol, "last_known");
            if (exchangeRateForDollar == 0)
                return double.NaN;

            double divRes = exchangeRate / exchangeRateForDollar - 1;

            return divRes;
        }

        [ServerCalculatorAttribute("chained_fund_name")]
        private object f_CHAINED_FUND_NAME(string userId, Item it)
        {
           // Uses the GetData overload that takes the Item and a Field object, rather than the
           // symbol-string helpers, and returns whatever it yields, CoreError included.
           return m_Server.GetData(userId, it, new Field("name"), null);
        }

        [ServerCalculatorAttribute("fund_max_stock_exposure")]
        private object f_FUND_MAX_STOCK_EXPOSURE(string userId, Item item)
        {
            // Maps exposure codes "1"–"6" to fixed numbers. Known codes return a boxed int, while
            // unknown or missing codes return a boxed double NaN, so callers receive two different
            // runtime types.
            string res = GetStringValue(userId, item.Symbol, "fund_stock_exposure_code");
            switch (res)
            {
                case "1": return 10;
                case "2": return 30;
                case "3": return 50;
                case "4": return 120;
                case "5": return 200;
                case "6": return 999;
                default: return double.NaN;
            }
        }

        private void InitRepresentativeItems()
        {
            // The null check on the dollar item is the only guard. The three lookups run together
            // once it is set, and again on every call while the server keeps returning null for
            // it.
            if (m_RepresentativeDollarItem == null)
            {
                m_RepresentativeDollarItem = m_Server.GetItemInfo("9999806", "");
                m_RepresentativeEuroItem = m_Server.GetItemInfo("9999889", "");
                m_IsraelBankInterestItem = m_Server.GetItemInfo("9999764", "");
            }
        }

        [ServerCalculatorAttribute("internal_symbol")]
        private object f_INTERNAL_SYMBOL(string userId, Item it)
        {
            // A missing ItemInfo becomes ItemType.None, which matches none of the flag tests
            // below, so the result is null.
            ItemInfo item = m_Server.GetItemInfo(it.Symbol, "");
            var t = item == null ? ItemType.None : item.ItemType;
            // The exact type it30 is excluded before the flag tests, even if it carries one of the
            // tested bits.
            if (t == ItemType.it30)
                return null;
            string cmField = null;
            // Flags are tested in order com2, it128, com16, and the first match picks the field.
            // An item carrying several of these bits uses the earliest.
            if ((t & ItemType.com2) != 0)
                cmField = "commodity_code";
            else if ((t & ItemType.it128) != 0)
                cmField = "commodity_code_warrant";
            else if ((t & ItemType.com16) != 0)
                cmField = "convertbasecode1";

            if (cmField == null)
                return null;

            // GetValue turns a CoreError into null, so a missing commodity code becomes
            // NotAvailable in Calculate.
            return GetValue(userId, item.Symbol, cmField);
        }

        [ServerCalculatorAttribute("convert_next_date")]
        private object f_CONVERT_NEXT_DATE(string userId, Item item)
        {
            // GetValue already maps CoreError to null, so the check here only adds a second guard
            // before parsing with DateTimeParser.
            object o = GetValue(userId, item.Symbol, "internal_convert_next_date");
            if (o == null || o is CoreError)
                return null;
            return DateTimeParser.ToDateTime(o);
        }

        [ServerCalculatorAttribute("underlying_mult")]
        private object f_UNDERLYING_MULT(string userId, Item it)
        {
            ItemInfo item = m_Server.GetItemInfo(it.Symbol, "");
            var t = item == null ? ItemType.None : item.ItemType;

            // Only the exact types it32 and it64 read the field spelled internal_underlyine_mult;
            // every other type, including a missing ItemInfo, reads internal_underlying_mult.
            if (t == ItemType.it32 || t == ItemType.it64)//Calls
                return GetDoubleValue(userId, it.Symbol, "internal_underlyine_mult");
            return GetDoubleValue(userId, it.Symbol,    "internal_underlying_mult");
        }

        [ServerCalculatorAttribute("exercise_price_nominal")]
        private object f_EXERCISE_PRICE_NOMINAL(string userId, Item item)
        {
            // For sec_type_code 46 the @@k300 exercise price is preferred, and when it is missing
            // the unqualified internal_exercise_price is used unscaled.
            double secType = GetDoubleValue(userId, item.Symbol, "sec_type_code");
            double internalExercisePriceNominal;
            if (secType == 46)  // אופציה
            {
                double internalExercisePrice = GetDoubleValue(userId, item.Symbol, "internal_exercise_price@@k300");
                if (double.IsNaN(internalExercisePrice))
                    return GetDoubleValue(userId, item.Symbol, "internal_exercise_price");
                // For underlying asset type 2 the @@k300 price is divided by 100. For example,
                // 150000 becomes 1500, while asset type 1 or a missing type keeps 150000.
                double underlyingAssetType = GetDoubleValue(userId, item.Symbol, "underlyingassettype@@k300");
                // 1: ת"א 25, 2: מדד
                if (underlyingAssetType == 2)    // מדד   
                    internalExercisePrice /= 100;
                return internalExercisePrice;
            }

            // לא אופציה
            internalExercisePriceNominal = GetDoubleValue(userId, item.Symbol, "internal_exercise_price_nominal");
            // Non-46 items, including a missing sec_type_code (NaN), read the nominal field
            // directly.
            return internalExercisePriceNominal;
        }

        [ServerCalculatorAttribute("current_ratio")]
        private object f_CURRENT_RATIO(string userId, Item item)
        {
            double currentAssets = GetDoubleValue(userId, item.Symbol, "current_assets");
            double currentliabilities = GetDoubleValue(userId, item.Symbol, "currentliabilities");
            // Zero or missing liabilities give null, and otherwise the plain ratio. For example,
            // assets 300 and liabilities 200 give 1.5.
            if (double.IsNaN(currentAssets) || double.IsNaN(currentliabilities) || currentliabilities == 0)
                return null;
            return currentAssets / currentliabilities;
        }

        [ServerCalculatorAttribute("quick_ratio")]
        private object f_QUICK_RATIO(string userId, Item item)
        {
            double currentAssets = GetDoubleValue(userId, item.Symbol, "current_assets");
            double currentliabilities = GetDoubleValue(userId, item.Symbol, "currentliabilities");
            double inventory = GetDoubleValue(userId, item.Symbol, "inventory");
            if (double.IsNaN(currentAssets) || double.IsNaN(currentliabilities) || double.IsNaN(inventory) || currentliabilities == 0)
                return null;
            // Inventory is removed from assets first. For example, (500 - 100) / 200 gives 2; a
            // missing inventory gives null rather than being treated as 0.
            return (currentAssets - inventory) / currentliabilities;
        }

        void InitweightField()
        {
            // Builds the list at most once. A missing aocdb provider leaves it null so that the
            // next call retries.
            if (weightFieldlist != null)
                return;
            var pMain = m_Server.GetProviderByName("aocdb");
            if (pMain == null)
                return;
            var fl = pMain.GetAllFields("");
            var l = new FieldInfoList();
            HashSet<string> hs = new HashSet<string>();
            // Fields are deduplicated by FullSymbol. An exception while reading one field skips
            // only that field and leaves the rest of the list intact.
            foreach (FieldInfo f in fl)
            {
                try
                {
                    string sFullSymbol = f.FullSymbol;
                    if (string.IsNullOrEmpty(sFullSymbol) || hs.Contains(sFullSymbol))
                        continue;

                    // Selection is purely by the weight_ prefix of FullSymbol. Each kept field is
                    // copied into a new FieldInfo rather than stored as the provider's instance.
                    if (sFullSymbol.StartsWith("weight_"))
                    {
                        l.Add(new FieldInfo(f));
                        hs.Add(f.FullSymbol);
                    }
                }
                catch
                {
                }
            }
            // Published only after the loop finishes, so the early-return check above never sees a
            // half-built list.
            weightFieldlist = l;
        }

        [ServerCalculatorAttribute("index_ref")]
        private object f_INDEX_REF(string userId, Item item)
        {
            // The weight-field list is shared by all items and users. This calculator only reads
            // it and never changes it.
            InitweightField();

            if (weightFieldlist == null)
                return null;

            string result = null;
            foreach (var f in weightFieldlist)
            {
                // Looks each field up by Symbol, although the list was deduplicated by FullSymbol.
                // A NaN or non-positive weight excludes that field.
                var res = GetDoubleValue(userId, item.Symbol, f.Symbol);
                if (res > 0)
                {
                    if (result != null)
                        result += ", ";
                    // A fixed phrase is removed from each field's Name, and names are joined with
                    // ", ". For example, two positive weights give "A, B". If no weight is
                    // positive, the result stays null, which becomes NotAvailable.
                    result += f.Name.Replace("משקל במדד", "");
                }
            }
            return result;
        }

        [ServerCalculatorAttribute("prev_trade_chg")]
        private object f_PREV_TRADE_CHG(string userId, Item item)
        {
            // The change between the previous trade's last rate and its base. A zero or missing
            // base, or a missing last, gives null.
            double last = GetDoubleValue(userId, item.Symbol, "prev_trade_lastrate");
            double baseRate = GetDoubleValue(userId, item.Symbol, "prev_trade_base");
            if (baseRate == 0 || double.IsNaN(baseRate) || double.IsNaN(last))
                return null;
            return last - baseRate;
        }

        [ServerCalculatorAttribute("prev_trade_pcg")]
        private object f_PREV_TRADE_PCG(string userId, Item item)
        {
            // The same inputs as prev_trade_chg, expressed as a fraction. For example, 102 over
            // 100 gives 0.02.
            double last = GetDoubleValue(userId, item.Symbol, "prev_trade_lastrate");
            double baseRate = GetDoubleValue(userId, item.Symbol, "prev_trade_base");
            if (baseRate == 0 || double.IsNaN(baseRate) || double.IsNaN(last))
                return null;
            return last / baseRate - 1;
        }

        [ServerCalculatorAttribute("yield_week")]
        private object f_YIELD_WEEK(string userId, Item item)
        {
            // Each yield_* calculator divides last_known by the rate at the start of its period.
            // For example, 110 over 100 gives 0.10. Only a zero start rate yields null; a missing
            // one is NaN and produces a NaN result.
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_week = GetDoubleValue(userId, item.Symbol, "rate_week");
            if (rate_week == 0)
                return null;
            return last_known / rate_week - 1;
        }

        [ServerCalculatorAttribute("yield_mtd")]
        private object f_YIELD_MTD(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_mtd = GetDoubleValue(userId, item.Symbol, "rate_mtd");
            if (rate_mtd == 0)
                return null;
            return last_known / rate_mtd - 1;
        }

        [ServerCalculatorAttribute("yield_30")]
        private object f_YIELD_30(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_30 = GetDoubleValue(userId, item.Symbol, "rate_30");
            if (rate_30 == 0)
                return null;
            return last_known / rate_30 - 1;
        }

        [ServerCalculatorAttribute("yield_90")]
        private object f_YIELD_90(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_90 = GetDoubleValue(userId, item.Symbol, "rate_90");
            if (rate_90 == 0)
                return null;
            return last_known / rate_90 - 1;
        }

        [ServerCalculatorAttribute("yield_ytd")]
        private object f_YIELD_YTD(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_year = GetDoubleValue(userId, item.Symbol, "rate_year");
            if (rate_year == 0)
                return null;
            return last_known / rate_year - 1;
        }

        [ServerCalculatorAttribute("yield_365")]
        private object f_YIELD_365(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_365 = GetDoubleValue(userId, item.Symbol, "rate_365");
            if (rate_365 == 0)
                return null;
            return last_known / rate_365 - 1;
        }

        [ServerCalculatorAttribute("yield_3y")]
        private object f_YIELD_3Y(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_3y = GetDoubleValue(userId, item.Symbol, "rate_3y");
            if (rate_3y == 0)
                return null;
            return last_known / rate_3y - 1;
        }

        [ServerCalculatorAttribute("yield_5y")]
        private object f_YIELD_5Y(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_5y = GetDoubleValue(userId, item.Symbol, "rate_5y");
            if (rate_5y == 0)
                return null;
            return last_known / rate_5y - 1;
        }

        [ServerCalculatorAttribute("yield_qtd")]
        private object f_YIELD_QTD(string userId, Item item)
        {
            // Quarter-to-date falls back to the stored yield_qtd_internal whenever rate_qtr is
            // missing or not positive, so the division below always has a positive divisor.
            double rate_qtr = GetDoubleValue(userId, item.Symbol, "rate_qtr");
            if (double.IsNaN(rate_qtr) || rate_qtr <= 0)
                return GetDoubleValue(userId, item.Symbol, "yield_qtd_internal");

            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            if (rate_qtr == 0)
                return null;

            return last_known / rate_qtr - 1;
        }

        [ServerCalculatorAttribute("yield_2y")]
        private object f_YIELD_2Y(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_2y = GetDoubleValue(userId, item.Symbol, "rate_2y");
            if (rate_2y == 0)
                return null;
            return last_known / rate_2y - 1;
        }

        [ServerCalculatorAttribute("yield_6m")]
        private object f_YIELD_6M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_6m = GetDoubleValue(userId, item.Symbol, "rate_6m");
            if (rate_6m == 0)
                return null;
            return last_known / rate_6m - 1;
        }

        [ServerCalculatorAttribute("yield_9m")]
        private object f_YIELD_9M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_9m = GetDoubleValue(userId, item.Symbol, "rate_9m");
            if (rate_9m == 0)
                return null;
            return last_known / rate_9m - 1;
        }

        [ServerCalculatorAttribute("yield_18m")]
        private object f_YIELD_18M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double rate_18m = GetDoubleValue(userId, item.Symbol, "rate_18m");
            if (rate_18m == 0)
                return null;
            return last_known / rate_18m - 1;
        }

        [ServerCalculatorAttribute("last_2low_week")]
        private object f_LAST_2LOW_WEEK(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_week = GetDoubleValue(userId, item.Symbol, "low_week");
            if (low_week == 0)
                return null;
            return last_known / low_week - 1;
        }

        [ServerCalculatorAttribute("last_2high_week")]
        private object f_LAST_2HIGH_WEEK(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_week = GetDoubleValue(userId, item.Symbol, "high_week");
            if (high_week == 0)
                return null;
            return last_known / high_week - 1;
        }

        [ServerCalculatorAttribute("last_2low_mtd")]
        private object f_LAST_2LOW_MTD(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_mtd = GetDoubleValue(userId, item.Symbol, "low_mtd");
            if (low_mtd == 0)
                return null;
            return last_known / low_mtd - 1;
        }

        [ServerCalculatorAttribute("last_2high_mtd")]
        private object f_LAST_2HIGH_MTD(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_mtd = GetDoubleValue(userId, item.Symbol, "high_mtd");
            if (high_mtd == 0)
                return null;
            return last_known / high_mtd - 1;
        }

        [ServerCalculatorAttribute("last_2low_30")]
        private object f_LAST_2LOW_30(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_30 = GetDoubleValue(userId, item.Symbol, "low_30");
            if (low_30 == 0)
                return null;
            return last_known / low_30 - 1;
        }

        [ServerCalculatorAttribute("last_2high_30")]
        private object f_LAST_2HIGH_30(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_30 = GetDoubleValue(userId, item.Symbol, "high_30");
            if (high_30 == 0)
                return null;
            return last_known / high_30 - 1;
        }

        [ServerCalculatorAttribute("last_2low_90")]
        private object f_LAST_2LOW_90(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_90 = GetDoubleValue(userId, item.Symbol, "low_90");
            if (low_90 == 0)
                return null;
            return last_known / low_90 - 1;
        }

        [ServerCalculatorAttribute("last_2high_90")]
        private object f_LAST_2HIGH_90(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_90 = GetDoubleValue(userId, item.Symbol, "high_90");
            if (high_90 == 0)
                return null;
            return last_known / high_90 - 1;
        }

        [ServerCalculatorAttribute("last_2low_ytd")]
        private object f_LAST_2LOW_YTD(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_ytd = GetDoubleValue(userId, item.Symbol, "low_ytd");
            if (low_ytd == 0)
                return null;
            return last_known / low_ytd - 1;
        }

        [ServerCalculatorAttribute("last_2high_ytd")]
        private object f_LAST_2HIGH_YTD(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_ytd = GetDoubleValue(userId, item.Symbol, "high_ytd");
            if (high_ytd == 0)
                return null;
            return last_known / high_ytd - 1;
        }

        [ServerCalculatorAttribute("last_2low_365")]
        private object f_LAST_2LOW_365(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_365 = GetDoubleValue(userId, item.Symbol, "low_365");
            if (low_365 == 0)
                return null;
            return last_known / low_365 - 1;
        }

        [ServerCalculatorAttribute("last_2high_365")]
        private object f_LAST_2HIGH_365(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_365 = GetDoubleValue(userId, item.Symbol, "high_365");
            if (high_365 == 0)
                return null;
            return last_known / high_365 - 1;
        }

        [ServerCalculatorAttribute("last_2low_3y")]
        private object f_LAST_2LOW_3Y(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_3y = GetDoubleValue(userId, item.Symbol, "low_3y");
            if (low_3y == 0)
                return null;
            return last_known / low_3y - 1;
        }

        [ServerCalculatorAttribute("last_2high_3y")]
        private object f_LAST_2HIGH_3Y(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_3y = GetDoubleValue(userId, item.Symbol, "high_3y");
            if (high_3y == 0)
                return null;
            return last_known / high_3y - 1;
        }

        [ServerCalculatorAttribute("last_2low_2y")]
        private object f_LAST_2LOW_2Y(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_2y = GetDoubleValue(userId, item.Symbol, "low_2y");
            if (low_2y == 0)
                return null;
            return last_known / low_2y - 1;
        }

        [ServerCalculatorAttribute("last_2high_2y")]
        private object f_LAST_2HIGH_2Y(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_2y = GetDoubleValue(userId, item.Symbol, "high_2y");
            if (high_2y == 0)
                return null;
            return last_known / high_2y - 1;
        }

        [ServerCalculatorAttribute("last_2low_6m")]
        private object f_LAST_2LOW_6M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_6m = GetDoubleValue(userId, item.Symbol, "low_6m");
            if (low_6m == 0)
                return null;
            return last_known / low_6m - 1;
        }

        [ServerCalculatorAttribute("last_2high_6m")]
        private object f_LAST_2HIGH_6M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_6m = GetDoubleValue(userId, item.Symbol, "high_6m");
            if (high_6m == 0)
                return null;
            return last_known / high_6m - 1;
        }

        [ServerCalculatorAttribute("last_2low_9m")]
        private object f_LAST_2LOW_9M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_9m = GetDoubleValue(userId, item.Symbol, "low_9m");
            if (low_9m == 0)
                return null;
            return last_known / low_9m - 1;
        }

        [ServerCalculatorAttribute("last_2high_9m")]
        private object f_LAST_2HIGH_9M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_9m = GetDoubleValue(userId, item.Symbol, "high_9m");
            if (high_9m == 0)
                return null;
            return last_known / high_9m - 1;
        }

        [ServerCalculatorAttribute("last_2low_18m")]
        private object f_LAST_2LOW_18M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double low_18m = GetDoubleValue(userId, item.Symbol, "low_18m");
            if (low_18m == 0)
                return null;
            return last_known / low_18m - 1;
        }

        [ServerCalculatorAttribute("last_2high_18m")]
        private object f_LAST_2HIGH_18M(string userId, Item item)
        {
            double last_known = GetDoubleValue(userId, item.Symbol, "last_known");
            double high_18m = GetDoubleValue(userId, item.Symbol, "high_18m");
            if (high_18m == 0)
                return null;
            return last_known / high_18m - 1;
        }

        [ServerCalculatorAttribute("yield_1year_ago")]
        private object f_YIELD_1YEAR_AGO(string userId, Item item)
        {
            // Each yield_Nyear_ago compares two consecutive period-end rates, here rate_year
            // against rate_1year_ago. A zero or missing older rate, or a missing newer one, gives
            // null.
            double rate_year = GetDoubleValue(userId, item.Symbol, "rate_year");
            double rate_1year_ago = GetDoubleValue(userId, item.Symbol, "rate_1year_ago");
            if (rate_1year_ago == 0 || double.IsNaN(rate_1year_ago) || double.IsNaN(rate_year))
                return null;
            return rate_year / rate_1year_ago - 1;
        }

        [ServerCalculatorAttribute("yield_2year_ago")]
        private object f_YIELD_2YEAR_AGO(string userId, Item item)
        {
            double rate_1year_ago = GetDoubleValue(userId, item.Symbol, "rate_1year_ago");
            double rate_2year_ago = GetDoubleValue(userId, item.Symbol, "rate_2year_ago");
            if (rate_2year_ago == 0 || double.IsNaN(rate_2year_ago) || double.IsNaN(rate_1year_ago))
                return null;
            return rate_1year_ago / rate_2year_ago - 1;
        }

        [ServerCalculatorAttribute("yield_3year_ago")]
        private object f_YIELD_3YEAR_AGO(string userId, Item item)
        {
            double rate_2year_ago = GetDoubleValue(userId, item.Symbol, "rate_2year_ago");
            double rate_3year_ago = GetDoubleValue(userId, item.Symbol, "rate_3year_ago");
            if (rate_3year_ago == 0 || double.IsNaN(rate_3year_ago) || double.IsNaN(rate_2year_ago))
                return null;
            return rate_2year_ago / rate_3year_ago - 1;
        }

        [ServerCalculatorAttribute("yield_4year_ago")]
        private object f_YIELD_4YEAR_AGO(string userId, Item item)
        {
            double rate_3year_ago = GetDoubleValue(userId, item.Symbol, "rate_3year_ago");
            double rate_4year_ago = GetDoubleValue(userId, item.Symbol, "rate_4year_ago");
            if (rate_4year_ago == 0 || double.IsNaN(rate_4year_ago) || double.IsNaN(rate_3year_ago))
                return null;
            return rate_3year_ago / rate_4year_ago - 1;
        }

        [ServerCalculatorAttribute("yield_5year_ago")]
        private object f_YIELD_5YEAR_AGO(string userId, Item item)
        {
            double rate_4year_ago = GetDoubleValue(userId, item.Symbol, "rate_4year_ago");
            double rate_5year_ago = GetDoubleValue(userId, item.Symbol, "rate_5year_ago");
            if (rate_5year_ago == 0 || double.IsNaN(rate_5year_ago) || double.IsNaN(rate_4year_ago))
                return null;
            return rate_4year_ago / rate_5year_ago - 1;
        }

        [ServerCalculatorAttribute("yield_average_5year")]
        private object f_YIELD_AVERAGE_5YEAR(string userId, Item item)
        {
            double rate_year = GetDoubleValue(userId, item.Symbol, "rate_year");
            double rate_5year_ago = GetDoubleValue(userId, item.Symbol, "rate_5year_ago");
            if (rate_5year_ago == 0 || double.IsNaN(rate_5year_ago) || double.IsNaN(rate_year))
                return null;
            // The annualised growth over five periods is taken as the fifth root. For example,
            // 161.05 over 100 gives 1.6105^0.2 = 1.10, so the result is 0.10.
            double g = rate_year / rate_5year_ago;
            return Math.Pow(g, 0.2) - 1;
        }

        [ServerCalculatorAttribute("sharp_week")]
        private object f_SHARP_WEEK(string userId, Item item)
        {
            // The sharp_* calculators pass the item's start and end NAV fields, the std field, and
            // the benchmark's start and end rate fields; for current periods the end fields are
            // fund_nav_rate and last_known.
            return GetSharpIndex(userId, item, "nav_rate_week", "fund_nav_rate", "std_week", "rate_week", "last_known");
        }

        [ServerCalculatorAttribute("sharp_30")]
        private object f_SHARP_30(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_30", "fund_nav_rate", "std_30", "rate_30", "last_known");
        }

        [ServerCalculatorAttribute("sharp_mtd")]
        private object f_SHARP_MTD(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_mtd", "fund_nav_rate", "std_mtd", "rate_mtd", "last_known");
        }

        [ServerCalculatorAttribute("sharp_90")]
        private object f_SHARP_90(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_90", "fund_nav_rate", "std_90", "rate_90", "last_known");
        }

        [ServerCalculatorAttribute("sharp_365")]
        private object f_SHARP_365(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_365", "fund_nav_rate", "std_365", "rate_365", "last_known");
        }

        [ServerCalculatorAttribute("sharp_ytd")]
        private object f_SHARP_YTD(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_year", "fund_nav_rate", "std_ytd", "rate_year", "last_known");
        }

        [ServerCalculatorAttribute("sharp_1year_ago")]
        private object f_SHARP_1YEAR_AGO(string userId, Item item)
        {
            // For past periods, the end of the window is the start of the next-later period; here
            // nav_rate_year and rate_year close the period that began at nav_rate_prev1y and
            // rate_1year_ago.
            return GetSharpIndex(userId, item, "nav_rate_prev1y", "nav_rate_year", "std_1year_ago", "rate_1year_ago", "rate_year");
        }

        [ServerCalculatorAttribute("sharp_2year_ago")]
        private object f_SHARP_2YEAR_AGO(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_prev2y", "nav_rate_prev1y", "std_2year_ago", "rate_2year_ago", "rate_1year_ago");
        }

        [ServerCalculatorAttribute("sharp_3y")]
        private object f_SHARP_3Y(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_3y", "fund_nav_rate", "std_3y", "rate_3y", "last_known");
        }

        [ServerCalculatorAttribute("sharp_3year_ago")]
        private object f_SHARP_3YEAR_AGO(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_prev3y", "nav_rate_prev2y", "std_3year_ago", "rate_3year_ago", "rate_2year_ago");
        }

        [ServerCalculatorAttribute("sharp_4year_ago")]
        private object f_SHARP_4YEAR_AGO(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_prev4y", "nav_rate_prev3y", "std_4year_ago", "rate_4year_ago", "rate_3year_ago");
        }

        [ServerCalculatorAttribute("sharp_6m")]
        private object f_SHARP_6m(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_6m", "fund_nav_rate", "std_6m", "rate_6m", "last_known");
        }

        [ServerCalculatorAttribute("sharp_9m")]
        private object f_SHARP_9m(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_9m", "fund_nav_rate", "std_9m", "rate_9m", "last_known");
        }

        [ServerCalculatorAttribute("sharp_18m")]
        private object f_SHARP_18m(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_18m", "fund_nav_rate", "std_18m", "rate_18m", "last_known");
        }

        [ServerCalculatorAttribute("sharp_2y")]
        private object f_SHARP_2Y(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_2y", "fund_nav_rate", "std_2y", "rate_2y", "last_known");
        }

        [ServerCalculatorAttribute("sharp_5y")]
        private object f_SHARP_5Y(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_5y", "fund_nav_rate", "std_5y", "rate_5y", "last_known");
        }

        [ServerCalculatorAttribute("sharp_prev_month")]
        private object f_SHARP_PREV_MONTH(string userId, Item item)
        {
            // The previous month is closed by the month-to-date start fields, nav_rate_mtd and
            // rate_mtd, in the same way as the year-ago variants.
            return GetSharpIndex(userId, item, "nav_rate_prevm", "nav_rate_mtd", "std_prev_month", "rate_prev_month", "rate_mtd");
        }

        [ServerCalculatorAttribute("sharp_qtd")]
        private object f_SHARP_QTD(string userId, Item item)
        {
            return GetSharpIndex(userId, item, "nav_rate_qtd", "fund_nav_rate", "std_qtd", "rate_qtr", "last_known");
        }

        [ServerCalculatorAttribute("trainer_week")]
        private object f_TRAINER_WEEK(string userId, Item item)
        {
            // The trainer_* calculators use the same rate field names for both the item and the
            // benchmark, and divide by the matching beta field instead of a std.
            return GetTrainerIndex(userId, item, "rate_week", "last_known", "beta_week");
        }

        [ServerCalculatorAttribute("trainer_30")]
        private object f_TRAINER_30(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_30", "last_known", "beta_30");
        }

        [ServerCalculatorAttribute("trainer_mtd")]
        private object f_TRAINER_MTD(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_mtd", "last_known", "beta_mtd");
        }

        [ServerCalculatorAttribute("trainer_90")]
        private object f_TRAINER_90(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_90", "last_known", "beta_90");
        }

        [ServerCalculatorAttribute("trainer_365")]
        private object f_TRAINER_365(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_365", "last_known", "beta_365");
        }

        [ServerCalculatorAttribute("trainer_ytd")]
        private object f_TRAINER_YTD(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_year", "last_known", "beta_ytd");
        }

        [ServerCalculatorAttribute("trainer_1year_ago")]
        private object f_TRAINER_1YEAR_AGO(string userId, Item item)
        {
            // Past-period trainers close the window with the next-later start rate, here
            // rate_year, as in the sharp year-ago variants.
            return GetTrainerIndex(userId, item, "rate_1year_ago", "rate_year", "beta_1year_ago");
        }

        [ServerCalculatorAttribute("trainer_2year_ago")]
        private object f_TRAINER_2YEAR_AGO(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_2year_ago", "rate_1year_ago", "beta_2year_ago");
        }

        [ServerCalculatorAttribute("trainer_3y")]
        private object f_TRAINER_3Y(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_3y", "last_known", "beta_3y");
        }

        [ServerCalculatorAttribute("trainer_3year_ago")]
        private object f_TRAINER_3YEAR_AGO(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_3year_ago", "rate_2year_ago", "beta_3year_ago");
        }

        [ServerCalculatorAttribute("trainer_4year_ago")]
        private object f_TRAINER_4YEAR_AGO(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_4year_ago", "rate_3year_ago", "beta_4year_ago");
        }

        [ServerCalculatorAttribute("trainer_5year_ago")]
        private object f_TRAINER_5YEAR_AGO(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_5year_ago", "rate_4year_ago", "beta_5year_ago");
        }

        [ServerCalculatorAttribute("trainer_2y")]
        private object f_TRAINER_2Y(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_2y", "last_known", "beta_2y");
        }

        [ServerCalculatorAttribute("trainer_6m")]
        private object f_TRAINER_6M(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_6m", "last_known", "beta_6m");
        }

        [ServerCalculatorAttribute("trainer_9m")]
        private object f_TRAINER_9M(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_9m", "last_known", "beta_9m");
        }

        [ServerCalculatorAttribute("trainer_18m")]
        private object f_TRAINER_18M(string userId, Item item)
        {
            return GetTrainerIndex(userId, item, "rate_18m", "last_known", "beta_18m");
        }

        /// <summary>
        /// Computes the item's period return minus the benchmark's period return, divided by the
        /// item's std. All five inputs are read before any check.
        /// </summary>
        private object GetSharpIndex(string userId, Item item, string startRateField, string endRateField, string stdPrevFiels, string startMkmField, string endMkmField)
        {
            double stdPrev = GetDoubleValue(userId, item.Symbol, stdPrevFiels);
            double endPeriodRate = GetDoubleValue(userId, item.Symbol, endRateField);
            double beginningPeriodRate = GetDoubleValue(userId, item.Symbol, startRateField);
            // The benchmark leg reads mkmIndexItem with the rate field names, while the item leg
            // uses the NAV field names.
            double endPeriodIndex = GetDoubleValue(userId, mkmIndexItem.Symbol, endMkmField);
            double beginningPeriodIndex = GetDoubleValue(userId, mkmIndexItem.Symbol, startMkmField);

            // A std below the tolerance, including zero and negatives, returns 0 rather than null.
            // A NaN std fails this test and carries through to a NaN result.
            if (stdPrev < zero)
                return 0;
            // Any non-positive or missing benchmark or item rate gives null, so the divisions
            // below never see a zero or NaN denominator.
            if (endPeriodIndex <= 0 || beginningPeriodIndex <= 0 || double.IsNaN(beginningPeriodIndex) || double.IsNaN(endPeriodIndex))
                return null;
            if (endPeriodRate <= 0 || beginningPeriodRate <= 0 || double.IsNaN(endPeriodRate) || double.IsNaN(beginningPeriodRate))
                return null;

            double rateDiv = 0.0d;
            double indexDiv = 0.0d;

            // A change smaller than the tolerance counts as zero return, avoiding tiny noise from
            // equal rates stored with rounding error.
            if (Math.Abs(endPeriodRate - beginningPeriodRate) > zero)
                rateDiv = endPeriodRate / beginningPeriodRate - 1;
            if (Math.Abs(endPeriodIndex - beginningPeriodIndex) > zero)
                indexDiv = endPeriodIndex / beginningPeriodIndex - 1;

            // For example, NAV 100 to 110 gives 0.10, the benchmark 200 to 210 gives 0.05, and std
            // 0.02 gives (0.10 - 0.05) / 0.02 = 2.5.
            return (rateDiv - indexDiv) / stdPrev;
        }

        /// <summary>
        /// Has the same structure as GetSharpIndex but reads one pair of rate fields for both the
        /// item and the benchmark, and divides by beta.
        /// </summary>
        private object GetTrainerIndex(string userId, Item item, string beginningPeriodRateFiels, string endPeriodRateField, string betaPrevField)
        {
            double beta = GetDoubleValue(userId, item.Symbol, betaPrevField);
            double endPeriodRate = GetDoubleValue(userId, item.Symbol, endPeriodRateField);
            double beginningPeriodRate = GetDoubleValue(userId, item.Symbol, beginningPeriodRateFiels);
            // The benchmark is read through the same field names as the item, so item and
            // benchmark are always compared over identical fields.
            double endPeriodIndex = GetDoubleValue(userId, mkmIndexItem.Symbol, endPeriodRateField);
            double beginningPeriodIndex = GetDoubleValue(userId, mkmIndexItem.Symbol, beginningPeriodRateFiels);

            // A beta below the tolerance, including negative beta, returns 0; a NaN beta passes
            // and yields NaN.
            if (beta < zero)
                return 0;
            if (endPeriodIndex <= 0 || beginningPeriodIndex <= 0 || double.IsNaN(beginningPeriodIndex) || double.IsNaN(endPeriodIndex))
                return null;
            if (endPeriodRate <= 0 || beginningPeriodRate <= 0 || double.IsNaN(endPeriodRate) || double.IsNaN(beginningPeriodRate))
                return null;

            double rateDiv = 0.0d;
            double indexDiv = 0.0d;

            if (Math.Abs(endPeriodRate - beginningPeriodRate) > zero)
                rateDiv = endPeriodRate / beginningPeriodRate - 1;
            if (Math.Abs(endPeriodIndex - beginningPeriodIndex) > zero)
                indexDiv = endPeriodIndex / beginningPeriodIndex - 1;

            // For example, item 100 to 120 gives 0.20, the benchmark 50 to 55 gives 0.10, and beta
            // 1.25 gives (0.20 - 0.10) / 1.25 = 0.08.
            return (rateDiv - indexDiv) / beta;
        }

        [ServerCalculatorAttribute("high_pcg")]
        private object f_HIGH_PCG(string userId, Item item)
        {
            // Unlike the ask/bid _pcg calculators above, this group returns null, not 0.0, when
            // either value is zero or missing. Negative values are not rejected.
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            double highRate = GetDoubleValue(userId, item.Symbol, "high");
            if (baseRate == 0 || highRate == 0 || double.IsNaN(baseRate) || double.IsNaN(highRate))
                return null;
            return highRate / baseRate - 1;
        }

        [ServerCalculatorAttribute("low_pcg")]
        private object f_LOW_PCG(string userId, Item item)
        {
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            double lowRate = GetDoubleValue(userId, item.Symbol, "low");
            if (baseRate == 0 || lowRate == 0 || double.IsNaN(baseRate) || double.IsNaN(lowRate))
                return null;
            return lowRate / baseRate - 1;
        }

        [ServerCalculatorAttribute("open_pcg")]
        private object f_OPEN_PCG(string userId, Item item)
        {
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            double openRate = GetDoubleValue(userId, item.Symbol, "open");
            if (baseRate == 0 || openRate == 0 || double.IsNaN(baseRate) || double.IsNaN(openRate))
                return null;
            return openRate / baseRate - 1;
        }

        [ServerCalculatorAttribute("last1_pcg")]
        private object f_LAST1_PCG(string userId, Item item)
        {
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            // last1 is the prevtrade field, so the result is the previous trade relative to base.
            double last1 = GetDoubleValue(userId, item.Symbol, "prevtrade");

            if (baseRate == 0 || last1 == 0 || double.IsNaN(baseRate) || double.IsNaN(last1))
                return null;
            return last1 / baseRate - 1;
        }

        [ServerCalculatorAttribute("last2_pcg")]
        private object f_LAST2_PCG(string userId, Item item)
        {
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            // The trade before the previous one, prevprevtrade, relative to base.
            double last2 = GetDoubleValue(userId, item.Symbol, "prevprevtrade");
            if (baseRate == 0 || last2 == 0 || double.IsNaN(baseRate) || double.IsNaN(last2))
                return null;
            return last2 / baseRate - 1;
        }

        [ServerCalculatorAttribute("last_known_pcg")]
        private object f_LAST_KNOWN_PCG(string userId, Item item)
        {
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            double lastRate = GetDoubleValue(userId, item.Symbol, "last_known");
            if (baseRate == 0 || lastRate == 0 || double.IsNaN(baseRate) || double.IsNaN(lastRate))
                return null;
            return lastRate / baseRate - 1;
        }

        [ServerCalculatorAttribute("arrow_direction_chg")]
        private object f_ARROW_DIRECTION_CHG(string userId, Item item)
        {
            // The sign shows the direction of the latest move. For example, prevtrade 100 and
            // last_known 101 give +1.
            double last1 = GetDoubleValue(userId, item.Symbol, "prevtrade");
            double lastRate = GetDoubleValue(userId, item.Symbol, "last_known");

            // Values below 0.00001 count as absent, which also rejects zero and negative rates.
            if (double.IsNaN(last1) || last1 < 0.00001 || double.IsNaN(lastRate) || lastRate < 0.00001)
                return null;
            return lastRate - last1;
        }

        [ServerCalculatorAttribute("last_known_chg")]
        private object f_LAST_KNOWN_CHG(string userId, Item item)
        {
            // An absolute difference. Zero is allowed here on both sides, unlike last_known_pcg,
            // and only NaN is rejected.
            double baseRate = GetDoubleValue(userId, item.Symbol, "base");
            double lastRate = GetDoubleValue(userId, item.Symbol, "last_known");
            if (double.IsNaN(baseRate) || double.IsNaN(lastRate))
                return null;
            return lastRate - baseRate;
        }

        [ServerCalculatorAttribute("PercentChange")]
        private object f_PERCENTCHANGE(string userId, Item item)
        {
            // A zero base or last gives null. NaN is not checked, so a missing value gives NaN.
            // For example, last 104 and base 100 give 0.04.
            double baseVal = GetDoubleValue(userId, item.Symbol, "base");
            if (baseVal == 0)
                return null;
            double last = GetDoubleValue(userId, item.Symbol, "last");
            if (last == 0)
                return null;
            return (last - baseVal) / baseVal;
        }

        [ServerCalculatorAttribute("Change")]
        private object f_CHANGE(string userId, Item item)
        {
            // Like PercentChange but returns the absolute difference, and rejects NaN as well as
            // zero.
            double baseVal = GetDoubleValue(userId, item.Symbol, "base");
            if (baseVal == 0 || double.IsNaN(baseVal))
                return null;
            double last = GetDoubleValue(userId, item.Symbol, "last");
            if (last == 0 || double.IsNaN(last))
                return null;
            return last - baseVal;
        }

        [ServerCalculatorAttribute("last_known")]
        private object f_LAST_KNOWN(string userId, Item item)
        {
            // Falls back in order through last, final_internal and base; the first that is neither
            // zero nor NaN wins. Several calculators in this class read the last_known field code
            // that this calculator registers.
            double last = GetDoubleValue(userId, item.Symbol, "last");
            if (last != 0 && !double.IsNaN(last))
                return last;
            double final = GetDoubleValue(userId, item.Symbol, "final_internal");
            if (final != 0 && !double.IsNaN(final))
                return final;
            double baseVal = GetDoubleValue(userId, item.Symbol, "base");
            if (baseVal != 0 && !double.IsNaN(baseVal))
                return baseVal;

            return null;
        }

        [ServerCalculatorAttribute("sec_type")]
        private object f_SEC_TYPE(string userId, Item item)
        {
            // Shares its case structure with sec_type_eng but returns Hebrew labels. Unlisted
            // codes give an empty string and a NaN code gives null.
            double secTypeCode = GetDoubleValue(userId, item.Symbol, "sec_type_code");

            if (double.IsNaN(secTypeCode))
                return null;

            switch (Convert.ToInt32(secTypeCode))
            {
                case (int)SecType.tsIndex:
                    return "מדד";
                case (int)SecType.tsCurrencyRate:
                    return "שער יציג";
                case (int)SecType.tsIntlCommodity:
                case (int)SecType.tsCommodityForward:
                case (int)SecType.tsCommodityOption:
                    return "מט\"ח חו\"ל";
                case (int)SecType.tsIntlCurrency:
                case (int)SecType.tsIntlInterest:
                    return "ריביות חו\"ל";
                case (int)SecType.tsBankCurrencyRate:
                    return "מט\"ח בין בנקאי";
                case (int)SecType.tsStockRatz:
                case (int)SecType.tsStockIL:
                case (int)SecType.tsStockUSNisCon:
                    // Stock types are subdivided by two @@k300 flags, and the first flag is
                    // checked first. Each flag counts only if it arrives as a boxed bool true; any
                    // other type or a CoreError counts as false.
                    object i35 = GetValue(userId, item.Symbol, "inta35@@k300");
                    object i125 = GetValue(userId, item.Symbol, "inta125@@k300");
                    if (i35 is bool && (bool)i35)
                        return "מנית ת\"א 35";
                    if (i125 is bool && (bool)i125)
                        return "מנית ת\"א 125";
                    return "מנית רצף";
                case (int)SecType.tsOptionNirmatzCall:
                    return "אופציה רצף";
                case (int)SecType.tsConvBondRatz:
                    return "אג\"ח להמרה רצף";
                case (int)SecType.tsBondRatz:
                    return "אג\"ח רצף";
                case (int)SecType.tsMakamRatz:
                    return "מק\"מ רצף";
                case (int)SecType.tsForwardRatz:
                    return "חוזה עתידי";
                case (int)SecType.tsOptionNirmatzPut:
                    // A zero nominal exercise price, read through the exercise_price_nominal
                    // calculator, sends the put code to the same label as tsForwardRatz. Unlike
                    // sec_type_eng, IsCall is not consulted here.
                    double exercisePrice = GetDoubleValue(userId, item.Symbol, "exercise_price_nominal");
                    if (exercisePrice == 0)
                        return "חוזה עתידי";
                    return "אופציה מעו\"ף רצף";
                case (int)SecType.tsStockFund:
                    return "קרן נאמנות";
                case (int)SecType.tsStockPortfolio:
                    return "תיק";
                case (int)SecType.tsOptionUS:
                    return "אופציה חו\"ל";
                case (int)SecType.tsStockUS:
                case (int)SecType.tsStockFrance:
                case (int)SecType.tsStockUK:
                case (int)SecType.tsStockGermany:
                    return "מניה )חו\"ל(";
            }
            return string.Empty;
        }

        [ServerCalculatorAttribute("Symbol")]
        private object f_SYMBOL(string userId, Item item)
        {
            // A symbol that parses as an int is returned as a boxed int, so "00123" becomes 123.
            // Anything else, including a number beyond int range, stays the original string.
            int i;
            if (int.TryParse(item.Symbol, out i))
                return i;
            return item.Symbol;
        }

        [ServerCalculatorAttribute("tase_yield_chg")]
        private object f_TASE_YIELD_CHG(string userId, Item item)
        {
            double yieldLast = GetDoubleValue(userId, item.Symbol, "tase_yield_last");
            double yieldBase = GetDoubleValue(userId, item.Symbol, "tase_yield_base");

            // A zero on either side returns 0.0 before NaN is checked; only when both are non-zero
            // does a missing value give null.
            if (yieldLast == 0 || yieldBase == 0)
                return 0.0;
            if (double.IsNaN(yieldLast) || double.IsNaN(yieldBase))
                return null;
            return yieldLast - yieldBase;
        }

        [ServerCalculatorAttribute("industry")]
        private object f_INDUSTRY(string userId, Item item)
        {
            // Prefers industry_interal. Otherwise the sector text is used with commas replaced by
            // spaces, presumably so it reads as one item in comma-separated output. With neither,
            // an empty string is returned rather than null.
            string res = GetStringValue(userId, item.Symbol, "industry_interal");
            if (!string.IsNullOrEmpty(res))
                return res;

            string sector = GetStringValue(userId, item.Symbol, "sector");
            if (!string.IsNullOrEmpty(sector))
                return sector.Replace(",", " ");

            return "";
        }

        [ServerCalculatorAttribute("expiration_date")]
        private object f_EXPIRATION_DATE(string userId, Item item)
        {
            // Four sources are tried in a fixed order: warrant, @@aocdb, @@k300 and @@m2k. A
            // source counts only if it is non-null, not a CoreError and not an empty string.
            object o = GetValue(userId, item.Symbol, "internal_expiration_date_warrant");
            if (o != null && !CoreResult.IsCoreError(o) && !(o is string && (string)o == ""))
                return DateTimeParser.ToDateTime(o);

            o = GetValue(userId, item.Symbol, "internal_expiration_date_bursa@@aocdb");
            if (o != null && !CoreResult.IsCoreError(o) && !(o is string && (string)o == ""))
                return DateTimeParser.ToDateTime(o);

            o = GetValue(userId, item.Symbol, "internal_expiration_date_bursa@@k300");
            if (o != null && !CoreResult.IsCoreError(o) && !(o is string && (string)o == ""))
            {
                // The @@k300 date returns from this branch even when no adjustment applies, and a
                // MinValue parse result is returned unadjusted.
                DateTime k300ExpDate = DateTimeParser.ToDateTime(o);
                if (k300ExpDate != DateTime.MinValue)
                {
                    // The date is shifted only for underlying asset type 1; other types return the
                    // @@k300 date as read.
                    double assetType = GetDoubleValue(userId, item.Symbol, "underlyingassettype@@k300");
                    if (assetType == 1)
                    {
                        // Steps back one day, then keeps stepping back while the day is a weekend
                        // day. The weekend set is Friday and Saturday before the cutoff year in
                        // the code, and Saturday and Sunday from that year on.
                        k300ExpDate = k300ExpDate.AddDays(-1);
                        HashSet<DayOfWeek> ds = new HashSet<DayOfWeek>() { DayOfWeek.Saturday, DayOfWeek.Sunday };
                        if (k300ExpDate.Year < 2026)
                            ds = new HashSet<DayOfWeek>() { DayOfWeek.Friday, DayOfWeek.Saturday };
                        // For example, a Sunday before the cutoff becomes Saturday, then Friday,
                        // then Thursday. From the cutoff on, a Monday becomes Sunday, then
                        // Saturday, then Friday. The year test uses the date after the first
                        // one-day shift.
                        while (ds.Contains(k300ExpDate.DayOfWeek))
                            k300ExpDate = k300ExpDate.AddDays(-1);
                    }
                }
                return k300ExpDate;
            }

            // The last fallback. When it also fails, null is returned and Calculate reports
            // NotAvailable.
            o = GetValue(userId, item.Symbol, "internal_expiration_date_bursa@@m2k");
            if (o != null && !CoreResult.IsCoreError(o) && !(o is string && (string)o == ""))
                return DateTimeParser.ToDateTime(o);
            return null;
        }

        [ServerCalculatorAttribute("last_rate_date")]
        private object f_LAST_RATE_DATE(string userId, Item item)
        {
            // Only a boxed DateTime is accepted, and its time part is dropped. A string timestamp
            // gives null.
            object o = GetValue(userId, item.Symbol, "updatetime");
            if (o is DateTime)
                return ((DateTime)o).Date;
            return null;
        }

        [ServerCalculatorAttribute("rate_vs_book")]
        private object f_RATE_VS_BOOK(string userId, Item item)
        {
            string a = GetStringValue(userId, item.Symbol, "trend_rate_vs_book");
            if (string.IsNullOrEmpty(a))
                return "";
            // Only the final character decides, and matching is case-sensitive: 'm' selects the
            // sell label but 'M' matches nothing. Any other ending gives an empty string.
            char x = a[a.Length - 1];
            switch (x)
            {
                case 'A':
                case 'a':
                case 'm':
                    return "מכירה";
                case 'B':
                case 'b':
                case 'k':
                    return "קניה";
            }
            return "";
        }

        [ServerCalculatorAttribute("yield_bruto")]
        private object f_YIELD_BRUTO(string userId, Item item)
        {
            // For items that IsLanralinIndex accepts, the value comes straight from
            // tase_yield_last and may be NaN, which is returned as is.
            if (IsLanralinIndex(userId, item))
                return GetDoubleValue(userId, item.Symbol, "tase_yield_last");

            // Other items take the value of their ETF's underlying item. GetEtfUnderlyingCode
            // returns null, a CoreError, or a non-empty code string.
            object res = GetEtfUnderlyingCode(userId, item);
            if (res == null)
                return null;
            // A result that CoreResult.IsNic accepts is returned unchanged, while other CoreErrors
            // become null.
            if (CoreResult.IsNic(res))
                return res;
            if (CoreResult.IsCoreError(res))
                return null;

            string res1 = res as string;
            if (res1 == null)
                return null;
            // Catches a code that points straight back to this item and returns CyclicError.
            // Longer chains through other items are not checked here.
            if (res1.FastToLower() == item.Symbol)
                return CoreResult.CyclicError;
            Item item1 = new Item(res1);

            // Reads the same yield_bruto field on the underlying item, and returns null if it is
            // missing.
            double dm = GetDoubleValue(userId, item1.Symbol, "yield_bruto");
            if (double.IsNaN(dm))
                return null;

            return dm;
        }

        [ServerCalculatorAttribute("duration_bruto")]
        private object f_DURATION_BRUTO(string userId, Item item)
        {
            // Follows the same pattern as yield_bruto. For index items it reads
            // quantity_difference instead of a duration field.
            if (IsLanralinIndex(userId, item))
                return GetDoubleValue(userId, item.Symbol, "quantity_difference");

            object res = GetEtfUnderlyingCode(userId, item);
            if (res == null)
                return null;
            if (CoreResult.IsNic(res))
                return res;
            if (CoreResult.IsCoreError(res))
                return null;

            string res1 = res as string;
            if (res1 == null)
                return null;
            if (res1.FastToLower() == item.Symbol)
                return CoreResult.CyclicError;
            Item item1 = new Item(res1);

            double dm = GetDoubleValue(userId, item1.Symbol, "duration_bruto");
            if (double.IsNaN(dm))
                return null;

            return dm;
        }

        /// <summary>
        /// Returns null or a CoreError exactly as the server gave them, so callers can inspect the
        /// error themselves. A value whose text is empty becomes null.
        /// </summary>
        static object GetEtfUnderlyingCode(string userId, Item item)
        {
            object o = m_Server.GetData(userId, item.Symbol, "etf_underlyin_code", null, null);
            if (o == null || o is CoreError)
                return o;
            string sec_code = o.ToString();
            if (string.IsNullOrEmpty(sec_code))
                return null;
            return sec_code;
        }

        [ServerCalculatorAttribute("quantity_difference")]
        private object f_QUANTITY_DIFFERENCE(string userId, Item item)
        {
            // Index items report NotFound directly.
            if (IsLanralinIndex(userId, item))
                return CoreResult.NotFound;

            // A usable @@m2k value, of any type, is returned as-is.
            object o = GetValue(userId, item.Symbol, "quantity_difference@@m2k");
            if (o != null && !CoreResult.IsCoreError(o))
                return o;

            // Otherwise the result is the ask volume minus the bid volume at market. A missing
            // side makes the result NaN.
            double askVol = GetDoubleValue(userId, item.Symbol, "volumeaskatmarket");
            double bidVol = GetDoubleValue(userId, item.Symbol, "volumebidatmarket");
            return askVol - bidVol;
        }

        [ServerCalculatorAttribute("internal_capital_net_profit1")]
        private object f_INTERNAL_CAPITAL_NET_PROFIT1(string userId, Item item)
        {
            // The ratio of net income to equity for the same numbered period. A zero or missing
            // value on either side gives null.
            double internalNetIncome1 = GetDoubleValue(userId, item.Symbol, "internal_net_income1");
            double internalEquity1 = GetDoubleValue(userId, item.Symbol, "internal_equity1");
            if (internalNetIncome1 == 0 || internalEquity1 == 0 || double.IsNaN(internalNetIncome1) || double.IsNaN(internalEquity1))
                return null;
            return internalNetIncome1 / internalEquity1;
        }

        [ServerCalculatorAttribute("internal_capital_net_profit2")]
        private object f_INTERNAL_CAPITAL_NET_PROFIT2(string userId, Item item)
        {
            double internalNetIncome2 = GetDoubleValue(userId, item.Symbol, "internal_net_income2");
            double internalEquity2 = GetDoubleValue(userId, item.Symbol, "internal_equity2");
            if (internalNetIncome2 == 0 || internalEquity2 == 0 || double.IsNaN(internalNetIncome2) || double.IsNaN(internalEquity2))
                return null;
            return internalNetIncome2 / internalEquity2;
        }

        [ServerCalculatorAttribute("internal_capital_net_profit3")]
        private object f_INTERNAL_CAPITAL_NET_PROFIT3(string userId, Item item)
        {
            double internalNetIncome3 = GetDoubleValue(userId, item.Symbol, "internal_net_income3");
            double internalEquity3 = GetDoubleValue(userId, item.Symbol, "internal_equity3");
            if (internalNetIncome3 == 0 || internalEquity3 == 0 || double.IsNaN(internalNetIncome3) || double.IsNaN(internalEquity3))
                return null;
            return internalNetIncome3 / internalEquity3;
        }

        [ServerCalculatorAttribute("internal_financial_leverage1")]
        private object f_INTERNAL_FINANCIAL_LEVERAGE1(string userId, Item item)
        {
            // Statement type "B" returns internal_credit_gov1 directly instead of the
            // liabilities-to-assets ratio. The _2 and _3 variants below repeat this for their
            // periods.
            string fsType = GetStringValue(userId, item.Symbol, "internal_financial_statement_type");
            if (fsType == "B")
            {
                return GetDoubleValue(userId, item.Symbol, "internal_credit_gov1");
            }

            // For example, liabilities of 600 against assets of 1000 give 0.6.
            double internalLiabilitiesNoShare1 = GetDoubleValue(userId, item.Symbol, "internal_liabilities_noshare1");
            double internalTotalAssets1 = GetDoubleValue(userId, item.Symbol, "internal_total_assets1");
            if (internalLiabilitiesNoShare1 == 0 || internalTotalAssets1 == 0 || double.IsNaN(internalLiabilitiesNoShare1) || double.IsNaN(internalTotalAssets1))
                return null;
            return internalLiabilitiesNoShare1 / internalTotalAssets1;
        }

        [ServerCalculatorAttribute("internal_financial_leverage2")]
        private object f_INTERNAL_FINANCIAL_LEVERAGE2(string userId, Item item)
        {
            string fsType = GetStringValue(userId, item.Symbol, "internal_financial_statement_type");
            if (fsType == "B")
            {
                return GetDoubleValue(userId, item.Symbol, "internal_credit_gov2");
            }

            double internalLiabilitiesNoShare2 = GetDoubleValue(userId, item.Symbol, "internal_liabilities_noshare2");
            double internalTotalAssets2 = GetDoubleValue(userId, item.Symbol, "internal_total_assets2");
            if (internalLiabilitiesNoShare2 == 0 || internalTotalAssets2 == 0 || double.IsNaN(internalLiabilitiesNoShare2) || double.IsNaN(internalTotalAssets2))
                return null;
            return internalLiabilitiesNoShare2 / internalTotalAssets2;
        }

        [ServerCalculatorAttribute("internal_financial_leverage3")]
        private object f_INTERNAL_FINANCIAL_LEVERAGE3(string userId, Item item)
        {
            string fsType = GetStringValue(userId, item.Symbol, "internal_financial_statement_type");
            if (fsType == "B")
            {
                return GetDoubleValue(userId, item.Symbol, "internal_credit_gov3");
            }

            double internalLiabilitiesNoShare3 = GetDoubleValue(userId, item.Symbol, "internal_liabilities_noshare3");
            double internalTotalAssets3 = GetDoubleValue(userId, item.Symbol, "internal_total_assets3");
            if (internalLiabilitiesNoShare3 == 0 || internalTotalAssets3 == 0 || double.IsNaN(internalLiabilitiesNoShare3) || double.IsNaN(internalTotalAssets3))
                return null;
            return internalLiabilitiesNoShare3 / internalTotalAssets3;
        }

        [ServerCalculatorAttribute("internal_current_ratio1")]
        private object f_INTERNAL_CURRENT_RAIO1(string userId, Item item)
        {
            // The source field depends on statement type: "B" and "I" each read their own field.
            // Any other value, including null, reads the precomputed @@sacalc ratio.
            string fsType = GetStringValue(userId, item.Symbol, "internal_financial_statement_type");
            switch (fsType)
            {
                case "B": // בנקים
                    return GetDoubleValue(userId, item.Symbol, "internal_credit_pub1");
                case "I": //ביטוח
                    return GetDoubleValue(userId, item.Symbol, "internal_ins_claims1");
                default:// general and others
                    return GetDoubleValue(userId, item.Symbol, "internal_current_ratio1@@sacalc");
            }
        }

        [ServerCalculatorAttribute("internal_current_ratio2")]
        private object f_INTERNAL_CURRENT_RAIO2(string userId, Item item)
        {
            string fsType = GetStringValue(userId, item.Symbol, "internal_financial_statement_type");
            switch (fsType)
            {
                case "B": // בנקים
                    return GetDoubleValue(userId, item.Symbol, "internal_credit_pub2");
                case "I": //ביטוח
                    return GetDoubleValue(userId, item.Symbol, "internal_ins_claims2");
                default:// general and others
                    return GetDoubleValue(userId, item.Symbol, "internal_current_ratio2@@sacalc");
            }
        }

        [ServerCalculatorAttribute("internal_current_ratio3")]
        private object f_INTERNAL_CURRENT_RAIO3(string userId, Item item)
        {
            string fsType = GetStringValue(userId, item.Symbol, "internal_financial_statement_type");
            switch (fsType)
            {
                case "B": // בנקים
                    return GetDoubleValue(userId, item.Symbol, "internal_credit_pub3");
                case "I": //ביטוח
                    return GetDoubleValue(userId, item.Symbol, "internal_ins_claims3");
                default:// general and others
                    return GetDoubleValue(userId, item.Symbol, "internal_current_ratio3@@sacalc");
            }
        }

        /// <summary>
        /// Public and used by sec_type_eng. It decides purely from the item's Name using rx, and
        /// gives false when the server has no ItemInfo for the symbol.
        /// </summary>
        public bool IsCall(string userId, Item it)
        {
            ItemInfo item = m_Server.GetItemInfo(it.Symbol, "");
            if (item == null)
                return false;
            return item.Name == (rx)@"^.{0,2}C[\* ]";
        }

        /// <summary>
        /// Like IsCall, it tests only the item's Name with rx and gives false for an unknown
        /// symbol.
        /// </summary>
        public bool IsFuture(string userId, Item it)
        {
            ItemInfo item = m_Server.GetItemInfo(it.Symbol, "");
            if (item == null)
                return false;
            return item.Name == (rx)@"^.?.?F";
        }
    }
}
