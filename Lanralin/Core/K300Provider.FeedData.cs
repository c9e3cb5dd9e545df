/*
 * Applies Tel Aviv exchange feed messages to per-security K300.SecRow records. FA messages carry
 * names, type and underlying asset. VB and FB messages carry trading limits. FH and VH messages
 * carry the last trade, and VE messages carry the bid side of the book. Each handler finds or
 * creates the row, writes fields between StartUpdate and EndUpdate, and, for trade-bearing
 * messages, then queues the row in m_K300Trades. Messages that arrive before any FA or VA data get
 * a placeholder row. The trend helpers keep short rolling strings of up/down symbols, one appended
 * per tick, and the Encode/Decode pairs pack those strings into a uint through static translation
 * tables.
 */
using System;
using System.Collections.Concurrent;
using TaltaVan.Types;
using Spider = TaltaVan.Spider;
using ICSharpCode.SharpZipLib.Zip;
using TaltaVan.Spider;

 namespace Lanralin.Core
{
    public partial class K300Provider : ExternalProvider
    {
        #region Feed data

        /// <summary>
        /// Builds the static description of a security. GetOrCreateSecRow guarantees a row even on
        /// first sight. Hebrew name and symbol pass through Hebrew.HebUnicodeTo7Bit and Hebrew.P2L
        /// and are then trimmed. English fields are only trimmed.
        /// </summary>
        private void HandleFAMessage(FAMessage m, DateTime t)
        {
            var so = GetOrCreateSecRow(m.SecurityID);
            so.StartUpdate(m.SecurityID);

            var uni = Hebrew.HebUnicodeTo7Bit(m.NameHebrew);
            so.SetValue(K300.TAFeedField.NameHeb, Hebrew.P2L(uni, true).Trim());

            uni = Hebrew.HebUnicodeTo7Bit(m.SymbolHebrew);
            so.SetValue(K300.TAFeedField.SymbHeb, Hebrew.P2L(uni, true).Trim());
            so.SetValue(K300.TAFeedField.NameEnglish, m.NameEnglish.Trim());
            so.SetValue(K300.TAFeedField.SymbEnglish, m.SymbolEnglish.Trim());

            // A null result from FixOptionName leaves the name field as it was. Only a non-null
            // string overwrites it.
            string fixed_name = FixOptionName(m.SecurityID, m.SymbolEnglish, m.NameEnglish);
            if (fixed_name != null)
            {
                so.SetValue(K300.TAFeedField.name, fixed_name);
            }

            so.SetValue(K300.TAFeedField.Ordinal, m.Numerator);
            so.SetValue(K300.TAFeedField.MarketID, m.MarketID);

            // Maps the feed's security type to the numeric Type codes 16 to 21. Any security type
            // not listed in the switch keeps 0.
            int t_type = 0;
            switch (m.SecurityType)
            {
                case Spider.K300SECURITY_TYPE.EQUITY:
                    t_type = 16;
                    break;
                case Spider.K300SECURITY_TYPE.BOND:
                    t_type = 17;
                    break;
                case Spider.K300SECURITY_TYPE.CALL_OPTION:
                    t_type = 18;
                    break;
                case Spider.K300SECURITY_TYPE.PUT_OPTION:
                    t_type = 19;
                    break;
                case Spider.K300SECURITY_TYPE.INDEX_FUTURE:
                    t_type = 20;
                    break;
                case Spider.K300SECURITY_TYPE.FOREIGN_INDEX_FUTURE:
                    t_type = 21;
                    break;
            }
            so.SetValue(K300.TAFeedField.Type, t_type);
            so.SetValue(K300.TAFeedField.SubType, 0);
            so.SetValue(K300.TAFeedField.Sector, m.Sector);
            so.SetValue(K300.TAFeedField.SubSector, m.SubSector);
            so.SetValue(K300.TAFeedField.DerivativeType, m.SecurityType);
            so.SetValue(K300.TAFeedField.NewOptionIndicator, m.NewBondIndicator);
            so.SetValue(K300.TAFeedField.UnderlyingAssetCode, m.UnderlyingAssetCode);
            so.SetValue(K300.TAFeedField.UnderlyingAssetType, m.UnderlyingAssetType);
            // Cleared first so that a failed lookup below leaves an empty symbol rather than one
            // from an earlier FA message.
            so.SetValue(K300.TAFeedField.UnderlyingAssetSymbol, string.Empty);

            // A zero result is treated as not found. The symbol then stays empty and an error is
            // logged, but the rest of the record is still written.
            uint i = GetSecurityIDFromAsset(m.UnderlyingAssetId, m.UnderlyingAssetType);
            if (i != 0)
            {
                so.SetValue(K300.TAFeedField.UnderlyingAssetSymbol, i.ToString());
            }
            else
            {
                AceLogger.WriteError("K300: FA - Cannot set InternalSymbol for {0}:{1}", m.UnderlyingAssetId, m.UnderlyingAssetType);
            }

            so.SetValue(K300.TAFeedField.UnderlyingAssetId, m.UnderlyingAssetId);
            so.SetValue(K300.TAFeedField.ISINCode, m.ISINCode);
            so.SetValue(K300.TAFeedField.ExchangeCode, "TADE");
            so.SetValue(K300.TAFeedField.UpdateTime, t);
            // Passes false as the second argument. The VB and FB handlers pass true.
            EndUpdate(so, false);
        }

        // if we get an update message before having any VA/FA data, we create a fake record
        // with a certain name to indicate this
        private K300.SecRow OutOfOrdMsg(SpiderMessageBase m, uint secId)
        {
            Lanralin.Logger.WriteWarning("Message {0} for seccode={1} received before VA/FA",
                m.GetType().Name, secId);
            K300.SecRow so = GetOrCreateSecRow(secId);
            // The placeholder name is a fixed Hebrew prefix followed by the id, e.g. id 1234 gives
            // the prefix plus "1234". A later FA message overwrites it.
            so.SetValue(K300.TAFeedField.NameHeb, "נייר לא ידוע " + secId);
            return so;
        }

        private void HandleVBMessage(VBMessage m, DateTime t)
        {
            // If no row is found, OutOfOrdMsg creates one and logs a warning, so the rest of the
            // method always has a row.
            K300.SecRow so = FindSecRow(m.SecurityID, true);
            if (so == null)
            {
                so = OutOfOrdMsg(m, m.SecurityID);
            }

            // Initialization code "I" starts the security over. The row data, the display cell and
            // queued trades are cleared, and a dummy trade is queued. This happens before
            // StartUpdate, so the values below land on an emptied row.
            if (m.InitializationCode == "I")
            {
                so.ClearData();
                SendClearData(m.SecurityID); // Clear cell
                ClearTradesForItemAndUpdate(m.SecurityID.ToString());
            }

            so.StartUpdate(m.SecurityID);

            // Order sizes are cast to int, except the exceptional order size, which is stored as
            // long.
            so.SetValue(K300.TAFeedField.MinOrderSize, (int)m.MinimumOrderSize);
            so.SetValue(K300.TAFeedField.MaxOrderSize, (long)m.ExceptionalOrderSize);
            so.SetValue(K300.TAFeedField.MinOpen, m.FloorPriceOpenningStage);
            so.SetValue(K300.TAFeedField.MaxOpen, m.CeilingPriceOpenningStage);
            so.SetValue(K300.TAFeedField.MinCont, m.FloorPriceContinuousStage);
            so.SetValue(K300.TAFeedField.MaxCont, m.CeilingPriceContinuousStage);
            so.SetValue(K300.TAFeedField.Base, m.BasePrice);
            so.SetValue(K300.TAFeedField.SecStatusCode, m.SecurityStatusCode);
            so.SetValue(K300.TAFeedField.MarketMakerType, m.MarketMakerOnSecurity);
            so.SetValue(K300.TAFeedField.DualRegisteredCode, m.DualRegisteredCode);
            so.SetValue(K300.TAFeedField.NewSecurityIndicator, m.NewSecurityIndicator);
            so.SetValue(K300.TAFeedField.MaintenanceListIndicator, m.MaintenanceListIndicator);
            so.SetValue(K300.TAFeedField.ExCode, m.ExCode);
            // The ex-description gets the same Hebrew conversion and trim as the FA names.
            var uni = Hebrew.HebUnicodeTo7Bit(m.ExDescription);
            string s = Hebrew.P2L(uni, true).Trim();
            so.SetValue(K300.TAFeedField.ExDescription, s);
            so.SetValue(K300.TAFeedField.MinOpenOrderSize, (int)m.MinimumOrderSizeOpeningStage);
            so.SetValue(K300.TAFeedField.MinCloseOrderSize, (int)m.MinimumOrderSizeCloseStage);
            so.SetValue(K300.TAFeedField.MinBlockOrderSize, (int)m.MinimumBlockOrderSize);
            so.SetValue(K300.TAFeedField.BlockPriceRange, m.BlockPriceRange);
            so.SetValue(K300.TAFeedField.MinFinalOrderSize, (int)m.MinimumOrderSizeFinalStage);
            so.SetValue(K300.TAFeedField.UpdateTime, t);
            // The update is closed before AddTrade, so the trade queue receives a row that already
            // holds these values.
            EndUpdate(so, true);

            // don't send trades here - they'll be sent by the trades queue watcher          
            m_K300Trades.AddTrade(m.SecurityID, so, "VB", m.SeqNumber, null);
        }

        /// <summary>
        /// Picks the trade store and its dump by the trade-info type: K300TradeInfo selects the
        /// regular pair and K300OTCTradeInfo selects the OTC pair. Any other type is logged and
        /// nothing is cleared. After clearing, the dump's save state is reset.
        /// </summary>
        internal void ClearTradesForItem(string itemid, Type type)
        {
            // if it's an OTC item, clear the K300OTCTrades object, otherwise the K300Trades
            K300TradesBase trades;
            Lanralin.Core.K300.K300Dump dump;
            if (type == typeof(K300TradeInfo))
            {
                trades = m_K300Trades;
                dump = m_TradesDump;
            }
            else if (type == typeof(K300OTCTradeInfo))
            {
                trades = m_K300OTCTrades;
                dump = m_TradesOTCDump;
            }
            else
            {
                Lanralin.Logger.WriteError("K300.ClearTradesForItem - unknown trade type {0} (item {1})", type, itemid);
                return;
            }

            trades.ClearTrades(itemid);
            dump.ResetSave();
        }

        // add a dummy TradeInfo just to make sure the queue is flushed for this id
        private void ClearTradesForItemAndUpdate(string itemid)
        {
            // Only the regular, non-OTC trade store is cleared here. The dummy carries a null
            // first argument, -1 and the current time, and is passed through AddUpdate under the
            // same item id.
            ClearTradesForItem(itemid, typeof(K300TradeInfo)); 
            var ti = new K300TradeInfo(null, -1, 0, DateTime.Now, 0, 0, 0, 0, false, false, TradeStage.Open, 0, 0);
            AddUpdate(itemid, ti);
        }

        private void HandleFBMessage(FBMessage m, DateTime t)
        {
            // Same flow as HandleVBMessage, with derivative fields instead. Floor and ceiling go
            // into MinOpen and MaxOpen, and strike, expiration data and the multiplication factor
            // are added. There are no continuous-stage limits.
            K300.SecRow so = FindSecRow(m.SecurityID, true);
            if (so == null)
            {
                so = OutOfOrdMsg(m, m.SecurityID);
            }

            if (m.InitializationCode == "I")
            {
                so.ClearData();
                SendClearData(m.SecurityID); // Clear cell
                ClearTradesForItemAndUpdate(m.SecurityID.ToString());
            }

            so.StartUpdate(m.SecurityID);

            so.SetValue(K300.TAFeedField.MinOrderSize, (int)m.MinimumOrderSize);
            so.SetValue(K300.TAFeedField.MaxOrderSize, (long)m.ExceptionalOrderSize);
            so.SetValue(K300.TAFeedField.MinOpen, m.FloorPrice);
            so.SetValue(K300.TAFeedField.MaxOpen, m.CeilingPrice);
            so.SetValue(K300.TAFeedField.Base, m.BasePrice);
            so.SetValue(K300.TAFeedField.Strike, m.ExercisePrice);
            so.SetValue(K300.TAFeedField.SecStatusCode, m.SecurityStatusCode);
            so.SetValue(K300.TAFeedField.ExpirationDateTASE, m.ExpirationDate);
            so.SetValue(K300.TAFeedField.AdjustIndicator, m.AdjustIndicator);
            so.SetValue(K300.TAFeedField.ExactExpirationDateTASE, m.ExactExpirationDate);
            so.SetValue(K300.TAFeedField.VolumeMultiplicationFactor, m.MultiplicationFactor);
            so.SetValue(K300.TAFeedField.VolumeCalculatingCode, m.VolumeCalculatingCode);
            so.SetValue(K300.TAFeedField.MinBlockOrderSize, (int)m.MinimumBlockOrderSize);
            so.SetValue(K300.TAFeedField.MaxBlockOrderSize, (int)m.MaximumBlockOrderSize);
            so.SetValue(K300.TAFeedField.PriceTypeCode, m.PriceTypeCode);
            so.SetValue(K300.TAFeedField.ExpirationWeekDay, (int)m.ExpirationWeekDay);
            so.SetValue(K300.TAFeedField.IndexRecordDate, m.IndexRecordDate);
            so.SetValue(K300.TAFeedField.ExpirationTypeCode, m.ExpirationTypeCode);
            so.SetValue(K300.TAFeedField.UpdateTime, t);
            EndUpdate(so, true);            

            // don't send trades here - they'll be sent by the trades queue watcher
            m_K300Trades.AddTrade(m.SecurityID, so, "FB", m.SeqNumber, null);
        }

        /// <summary>
        /// Handles FH messages, and VH messages through the same path when m is a VHMessage. A
        /// normal trade shifts price history, updates trend strings, change, volumes and counts. A
        /// cancelled-or-fixed retransmission zeroes the trade fields instead. Coordinated trades
        /// (indicator "B") update volumes and counts but leave prices and trends untouched, and are
        /// routed to AddBlockTrade.
        /// </summary>
        private void HandleLastTradeMessage(FHMessage m, DateTime t)
        {
            K300.SecRow so = FindSecRow(m.SecurityID, false);
            if (so == null)
            {
                so = OutOfOrdMsg(m, m.SecurityID);
            }

            so.StartUpdate(m.SecurityID);

            bool isCOBT = false;
            VHMessage vhm = m as VHMessage;

            if ((RetransmissionCode)m.Retransmission != RetransmissionCode.CancelledOrFixed)
            {
                // calc trend rate
                object otrendvalue = so.GetValue(K300.TAFeedField.LastTradeRate);
                // Both previous values are read before anything is overwritten, so history shifts
                // by one. With LastTradeRate 11, PrevTrade 10 and a new trade at 12, the result is
                // PrevTrade 11, PrevPrevTrade 10 and Last 12.
                object ooprice = so.GetValue(K300.TAFeedField.PrevTrade);

                isCOBT = (m.CoordinatedTradeIndicator == "B");
                if (!isCOBT)
                {
                    // The trend strings must be computed while Last still holds the previous
                    // price, because both helpers read Last as the old rate. If Last were written
                    // first, every tick would compare the price with itself.
                    so.SetValue(K300.TAFeedField.TrendRateVsBook, GetTrendRateVsBook(so, m.LastTradePrice));
                    so.SetValue(K300.TAFeedField.TrendRate, GetTrendRate(so, m.LastTradePrice));

                    so.SetValue(K300.TAFeedField.PrevTrade, otrendvalue);
                    so.SetValue(K300.TAFeedField.PrevPrevTrade, ooprice);
                    so.SetValue(K300.TAFeedField.Last, m.LastTradePrice);
                    so.SetValue(K300.TAFeedField.LastTradeRate, m.LastTradePrice);
                    so.SetValue(K300.TAFeedField.LastTradeTime, m.LastTradeTime);
                    so.SetValue(K300.TAFeedField.ChangePercentageTase, m.PercentChange);


                    double chg = 0;
                    try
                    {
                        // Change is measured against the stored Base price. Base 200 and a trade
                        // at 210 give a change of 10 and a percentage of 10 / 200 * 100 = 5. A
                        // zero change or a non-positive base leaves the percentage at 0. A
                        // conversion exception silently skips the remaining writes in this block.
                        double m_lastTradePrice = GetDoubleOr0(m.LastTradePrice);
                        double basePrice = GetDoubleOr0(so.GetValue(K300.TAFeedField.Base));
                        chg = m_lastTradePrice - basePrice;
                        so.SetValue(K300.TAFeedField.Change, chg);

                        double chgp = 0;
                        if ((chg != 0) && (basePrice > 0))
                        {
                            chgp = chg / basePrice * 100;
                        }
                        so.SetValue(K300.TAFeedField.ChangePercentage, chgp);
                    }
                    catch
                    {
                    }
                }
                // The old TradesNumber becomes PrevTradesNumber. A value that is not a boxed int,
                // such as a core error, counts as 0.
                int m_tradesNumber = 0;
                try
                {
                    var o = so.GetValue(K300.TAFeedField.TradesNumber);
                    if (o is int)
                    {
                        m_tradesNumber = (int)o;
                    }
                }
                catch
                {
                }
                so.SetValue(K300.TAFeedField.LastVolume, (int)(decimal)m.LastTradeVolume);
                so.SetValue(K300.TAFeedField.PrevTradesNumber, m_tradesNumber);

                so.SetValue(K300.TAFeedField.TradesNumber, (int)(decimal)m.NumberOfTrades);
                if (!isCOBT)
                {
                    so.SetValue(K300.TAFeedField.JumboCode, m.CoordinatedTradeIndicator);
                }

                bool isVol1000 = (bool)m.IsTotalVolumeInThousand;
                bool isTot1000 = (bool)m.IsTotalMonetaryVolumeInThousand;

                if (!isCOBT)
                {
                    // VH messages carry a yield. For FH messages, Open is set from this trade only
                    // when both the previous LastTradeRate and Open are null or core errors, which
                    // means this is the first trade seen for the row.
                    if (vhm != null)
                    {
                        so.SetValue(K300.TAFeedField.TaseYieldLast, vhm.PercentYield);
                    }
                    else
                    {
                        var o = so.GetValue(K300.TAFeedField.Open);
                        if (((otrendvalue == null) || CoreResult.IsCoreError(otrendvalue)) && ((o == null) || CoreResult.IsCoreError(o)))
                        {
                            so.SetValue(K300.TAFeedField.Open, m.LastTradePrice);
                        }
                    }
                }

                // Totals and block totals are written for coordinated trades as well, since they
                // sit outside the isCOBT checks.
                so.SetValue(K300.TAFeedField.Volume, (long)(decimal)m.TotalVolume);
                so.SetValue(K300.TAFeedField.MonetaryVolume, (long)(decimal)m.TotalMonetaryVolume);

                so.SetValue(K300.TAFeedField.LastTradePriceInBook, m.LastTradePriceInBook);
                so.SetValue(K300.TAFeedField.LastTradeTimeInBook, m.LastTradeTimeInBook);
                so.SetValue(K300.TAFeedField.BlockTotalVolume, (long)(decimal)m.BlockTotalVolume);
                so.SetValue(K300.TAFeedField.BlockTotalMonetaryVolume, (long)(decimal)m.BlockTotalMonetaryVolume);
                so.SetValue(K300.TAFeedField.BlockTotalTrades, (int)(decimal)m.BlockTotalTrades);
            }
            else
            {
                // A cancelled or fixed trade resets the trade fields to zero and LastTradeTime to
                // DateTime.MaxValue. Trend strings, PrevTrade, PrevPrevTrade and Open are left as
                // they were. isCOBT stays false, so AddTrade is used below.
                so.SetValue(K300.TAFeedField.Last, 0);
                so.SetValue(K300.TAFeedField.LastTradeRate, 0);
                so.SetValue(K300.TAFeedField.LastTradeTime, DateTime.MaxValue);
                so.SetValue(K300.TAFeedField.Change, 0);
                so.SetValue(K300.TAFeedField.ChangePercentage, 0);
                so.SetValue(K300.TAFeedField.ChangePercentageTase, 0);

                so.SetValue(K300.TAFeedField.LastVolume, 0);
                so.SetValue(K300.TAFeedField.PrevTradesNumber, 0);
                so.SetValue(K300.TAFeedField.TradesNumber, 0);
                so.SetValue(K300.TAFeedField.Volume, 0);
                so.SetValue(K300.TAFeedField.MonetaryVolume, 0);
                so.SetValue(K300.TAFeedField.BlockTotalVolume, 0);
                so.SetValue(K300.TAFeedField.BlockTotalMonetaryVolume, 0);
                so.SetValue(K300.TAFeedField.BlockTotalTrades, 0);
                if (vhm != null)
                {
                    so.SetValue(K300.TAFeedField.TaseYieldLast, 0);
                }
            }
            so.SetValue(K300.TAFeedField.UpdateTime, t);
            EndUpdate(so, false);

            // The trade-type tag follows from whether the message cast to VHMessage succeeded.
            string tradeType = (vhm == null) ? "FH" : "VH";
            if (!isCOBT)
            {
                m_K300Trades.AddTrade(m.SecurityID, so, tradeType, m.SeqNumber, null);
            }
            else
            {
                // Block trades also pass the trade price to the queue.
                m_K300Trades.AddBlockTrade(m.SecurityID, so, tradeType, m.SeqNumber, m.LastTradePrice);
            }
        }

        /// <summary>
        /// Extends the stored TrendRateVsBook string with the new trade price o. A core error
        /// starts an empty string. Any other non-string value resets the result to "". A null price
        /// returns the string unchanged. Conversion failures fall back to the unchanged string.
        /// </summary>
        string GetTrendRateVsBook(K300.SecRow s, object o)
        {
            object t = s.GetValue(K300.TAFeedField.TrendRateVsBook);
            string trv;
            if (CoreResult.IsCoreError(t))
            {
                trv = "";
            }
            else if (t is string)
            {
                trv = (string)t;
            }
            else
            {
                return "";
            }

            if (o == null)
            {
                return trv;
            }

            try
            {
                double orate = GetDoubleOr0(o);
                double rate = GetDoubleOr0(s.GetValue(K300.TAFeedField.Last));
                double bid1v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Bid1));
                double bid2v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Bid2));
                double bid3v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Bid3));
                double bid4v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Bid4));
                double bid5v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Bid5));
                double ask1v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Ask1));
                double ask2v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Ask2));
                double ask3v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Ask3));
                double ask4v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Ask4));
                double ask5v = GetDoubleOr0(s.GetValue(K300.TAFeedField.Ask5));
                // Argument order matters here: the inner method's orate parameter receives the old
                // Last and its rate parameter receives the new trade price, compared against the
                // current five bid and ask levels.
                return GetTrendRateVsBook(trv, rate, orate,
                                  bid1v, ask1v, bid2v, ask2v, bid3v, ask3v, bid4v, ask4v, bid5v, ask5v);
            }
            catch
            {
                return trv;
            }
        }

        internal static double GetDoubleOr0(object o)
        {
            if (o is TASEDecimalBase)
            {
                return Convert.ToDouble((decimal)(TASEDecimalBase)o);
            }
            else if (CoreResult.IsCoreError(o))
            {
                return 0;
            }
            else
            {
                return Convert.ToDouble(o);
            }
        }

        /// <summary>
        /// Packs up to eight symbols, 4 bits each, with the first character in the lowest nibble.
        /// Each character is looked up in m_TrendRateVsBookTrans, and unknown characters leave
        /// their nibble 0. Symbols past the eighth shift beyond 32 bits.
        /// </summary>
        internal static uint EncodeTrendRateVsBook(string s)
        {
            uint result = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                byte b;
                if (m_TrendRateVsBookTrans.TryGetValue(c, out b))
                {
                    result |= (UInt32)(b << i * 4);
                }
            }
            return result;
        }

        internal static string DecodeTrendRateVsBook(uint coded)
        {
            // The reverse table is filled lazily on the first decode and reused afterwards.
            if (m_ReverseTrendVsBookTrans.Count == 0)
            {
                foreach (var kvp in m_TrendRateVsBookTrans)
                {
                    m_ReverseTrendVsBookTrans[kvp.Value] = kvp.Key;
                }
            }

            string s = "";
            // For i = 7, shifting left by 28 and right by 28 isolates the lowest nibble, so
            // characters come out in the order they were encoded. A zero nibble ends the string.
            // Nonzero codes missing from the table become a space.
            for (int i = 7; i >= 0; i--)
            {
                var b = (byte)(coded << i * 4 >> (4 * 7));
                if (b == 0) break;

                char c;
                if (m_ReverseTrendVsBookTrans.TryGetValue(b, out c))
                {
                    s += c.ToString();
                }
                else
                {
                    s += " ";
                }
            }
            return s;
        }

        /// <summary>
        /// Appends one symbol for a trade at rate after orate. Upper case means the price rose and
        /// lower case means it fell. 'k', 'm' and 'N' mean unchanged. Bid matches are checked
        /// before ask matches, and equality is exact on doubles. A non-positive rate appends
        /// nothing.
        /// </summary>
        string GetTrendRateVsBook(string t, double orate, double rate, double obid1, double oask1, double obid2, double oask2, double obid3, double oask3, double obid4, double oask4, double obid5, double oask5)
        {
            if (t == null)
            {
                t = "";
            }
            if (rate <= 0)
            {
                return t;
            }

            // Example: old Last 100 and new trade 99 equal to Bid2 makes atbid true and drate -1,
            // so "b" is appended.
            bool atbid = ((rate == obid1) || (rate == obid2) || (rate == obid3) || (rate == obid4) || (rate == obid5));
            bool atask = ((rate == oask1) || (rate == oask2) || (rate == oask3) || (rate == oask4) || (rate == oask5));

            double drate = rate - orate;

            if (atbid)
            {
                if (drate > 0)
                {
                    t += "B"; // up, bid
                }
                else if (drate < 0)
                {
                    t += "b"; // down, bid
                }
                else
                {
                    t += "k"; // same, bid
                }
            }
            else if (atask)
            {
                if (drate > 0)
                {
                    t += "A"; // up, ask
                }
                else if (drate < 0)
                {
                    t += "a"; // down, ask
                }
                else
                {
                    t += "m"; // same, ask
                }
            }
            else
            {
                if (drate > 0)
                {
                    t += "U"; // up
                }
                else if (drate < 0)
                {
                    t += "D"; // down
                }
                else
                {
                    t += "N"; // same
                }
            }

            // Only one character is dropped, so the string stays at most 8 long provided it was at
            // most 8 before. That matches the eight nibbles EncodeTrendRateVsBook can hold.
            if (t.Length > 8)
            {
                t = t.Substring(1);
            }

            return t;
        }

        /// <summary>
        /// Extends the stored TrendRate string. Error, null and exception handling match the
        /// by-book variant. The call passes the old Last into the inner orate parameter and the new
        /// price into rate.
        /// </summary>
        string GetTrendRate(K300.SecRow s, object o)
        {
            object t = s.GetValue(K300.TAFeedField.TrendRate);
            string trv;
            if (CoreResult.IsCoreError(t))
            {
                trv = "";
            }
            else if (t is string)
            {
                trv = (string)t;
            }
            else
            {
                return "";
            }

            if (o == null)
            {
                return trv;
            }

            try
            {
                double orate = GetDoubleOr0(o);
                double rate = GetDoubleOr0(s.GetValue(K300.TAFeedField.Last));
                return GetTrendRate(trv, rate, orate);
            }
            catch
            {
                return trv;
            }
        }

        /// <summary>
        /// Packs up to sixteen symbols at 2 bits each, first character lowest. Characters not found
        /// in m_TrendRateTrans contribute 0.
        /// </summary>
        internal static uint EncodeTrendRate(string s)
        {
            uint result = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                byte b;
                if (m_TrendRateTrans.TryGetValue(c, out b))
                {
                    result |= (UInt32)(b << i * 2);
                }
            }
            return result;
        }

        internal static string DecodeTrendRate(uint coded)
        {
            if (m_ReverseTrendRateTrans.Count == 0)
            {
                foreach (var kvp in m_TrendRateTrans)
                {
                    m_ReverseTrendRateTrans[kvp.Value] = kvp.Key;
                }
            }

            string s = "";
            // Always yields ten characters. Character i is bits 2i and 2i+1, isolated by shifting
            // left 30 - 2i and right 30. Code 0 is not a terminator: it maps through the table
            // like any other code, or becomes a space if unmapped.
            for (int i = 0; i < 10; i++)
            {
                var b = (byte)(coded << (30 - (i * 2)) >> 30);

                char c;
                if (m_ReverseTrendRateTrans.TryGetValue(b, out c))
                {
                    s += c.ToString();
                }
                else
                {
                    s += " ";
                }
            }
            return s;
        }

        /// <summary>
        /// Appends '^' when the new rate is above the old one, 'v' when below and '-' when equal.
        /// Old Last 100 and a trade at 101 append '^'. Either price non-positive appends nothing.
        /// The window keeps the last 10 symbols.
        /// </summary>
        string GetTrendRate(string t, double orate, double rate)
        {
            if (t == null)
            {
                t = "";
            }
            if ((rate <= 0) || (orate <= 0))
            {
                return t;
            }

            if (rate > orate)
            {
                t += "^";
            }
            else if (rate < orate)
            {
                t += "v";
            }
            else
            {
                t += "-";
            }

            if (t.Length > 10)
            {
                t = t.Substring(1);
            }

            return t;
        }

        /// <summary>
        /// Extends the stored TrendBook string from a book change. b is the incoming best bid and a
        /// the incoming best ask. The stored Bid1 and Ask1 serve as the previous side of the
        /// comparison, so this must run before they are overwritten.
        /// </summary>
        string GetTrendBook(K300.SecRow s, object b, object a)
        {
            object t = s.GetValue(K300.TAFeedField.TrendBook);
            string trv;
            if (CoreResult.IsCoreError(t))
            {
                trv = "";
            }
            else if (t is string)
            {
                trv = (string)t;
            }
            else
            {
                return "";
            }
            if ((b == null) || (a == null))
            {
                return trv;
            }

            try
            {
                double obid = GetDoubleOr0(b);
                double oask = GetDoubleOr0(a);
                double bid = GetDoubleOr0(s.GetValue(K300.TAFeedField.Bid1));
                double ask = GetDoubleOr0(s.GetValue(K300.TAFeedField.Ask1));
                // The inner method takes the stored Bid1 and Ask1 as its old prices and b and a as
                // its new ones. From HandleVEMessage, a is the stored Ask1 itself, so dask is zero
                // there and only 'B', 'b' or nothing is appended.
                return GetTrendBook(trv, bid, ask, obid, oask);
            }
            catch
            {
                return trv;
            }
        }

        /// <summary>
        /// Packs symbols at 3 bits each, first character lowest. Ten symbols fill 30 bits, matching
        /// the 10-character window of GetTrendBook.
        /// </summary>
        internal static uint EncodeTrendBook(string s)
        {
            uint result = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                byte b;
                if (m_TrendBookTrans.TryGetValue(c, out b))
                {
                    result |= (UInt32)(b << i * 3);
                }
            }
            return result;
        }

        internal static string DecodeTrendBook(uint coded)
        {
            if (m_ReverseTrendBookTrans.Count == 0)
            {
                foreach (var kvp in m_TrendBookTrans)
                {
                    m_ReverseTrendBookTrans[kvp.Value] = kvp.Key;
                }
            }

            string s = "";
            // Always yields ten characters. Character i is bits 3i to 3i+2, isolated by shifting
            // left 29 - 3i and right 29. Unmapped codes become spaces.
            for (int i = 0; i < 10; i++)
            {
                var b = (byte)(coded << (29 - (i * 3)) >> 29);

                char c;
                if (m_ReverseTrendBookTrans.TryGetValue(b, out c))
                {
                    s += c.ToString();
                }
                else
                {
                    s += " ";
                }
            }
            return s;
        }

        /// <summary>
        /// All four prices must be positive. Both sides moving together gives 'D' or 'U'. Bid up
        /// with ask down, a narrowing spread, gives 'C', and the opposite gives 'E'. A single side
        /// moving gives 'B'/'b' for the bid or 'A'/'a' for the ask. No movement appends nothing,
        /// and the window keeps 10 symbols.
        /// </summary>
        string GetTrendBook(string t, double obid, double oask, double bid, double ask)
        {
            if (t == null)
            {
                t = "";
            }
            if ((bid <= 0) || (obid <= 0) || (ask <= 0) || (oask <= 0))
            {
                return t;
            }

            double dbid = bid - obid;
            double dask = ask - oask;

            if ((dbid < 0) && (dask < 0))
            {
                t += "D";
            }
            else if ((dbid > 0) && (dask > 0))
            {
                t += "U";
            }
            else if ((dbid > 0) && (dask < 0))
            {
                t += "C";
            }
            else if ((dbid < 0) && (dask > 0))
            {
                t += "E";
            }
            else if (dbid > 0)
            {
                t += "B";
            }
            else if (dbid < 0)
            {
                t += "b";
            }
            else if (dask > 0)
            {
                t += "A";
            }
            else if (dask < 0)
            {
                t += "a";
            }

            if (t.Length > 10)
            {
                t = t.Substring(1);
            }

            return t;
        }

        /// <summary>
        /// Applies the five-level bid side of the book. A levels count outside 0 to 2 is only
        /// logged, and all five levels are still written.
        /// </summary>
        private void HandleVEMessage(VEMessage m, DateTime t)
        {
            var so = FindSecRow(m.SecurityID, false);
            if (so == null)
            {
                so = OutOfOrdMsg(m, m.SecurityID);
            }

            if ((m.LevelsCount < 0) || (m.LevelsCount > 2))
            {
                AceLogger.WriteError("K300: Bad Levels Count {0} in VE message for {1}", m.LevelsCount, m.SecurityID);
            }

            so.StartUpdate((int)m.SecurityID);
            // TrendBook is computed before Bid1 is overwritten, since GetTrendBook reads the
            // stored Bid1 as the previous bid.
            so.SetValue(K300.TAFeedField.TrendBook, GetTrendBook(so, m.BidPrice1, so.GetValue(K300.TAFeedField.Ask1)));
            so.SetValue(K300.TAFeedField.Bid1, m.BidPrice1);
            so.SetValue(K300.TAFeedField.Bid2, m.BidPrice2);
            so.SetValue(K300.TAFeedField.Bid3, m.BidPrice3);
            so.SetValue(K300.TAFeedField.Bid4, m.BidPrice4);
            so.SetValue(K300.TAFeedField.Bid5, m.BidPrice5);
            // Volumes arrive as feed values and are cast through decimal to int. The bid volume at
            // market price is stored the same way.
            so.SetValue(K300.TAFeedField.Bid1Volume, (int)(decimal)m.BidVolume1);
            so.SetValue(K300.TAFeedField.Bid2Volume, (int)(decimal)m.BidVolume2);
            so.SetValue(K300.TAFeedField.Bid3Volume, (int)(decimal)m.BidVolume3);
            so.SetValue(K300.TAFeedField.Bid4Volume, (int)(decimal)m.BidVolume4);
            so.SetValue(K300.TAFeedField.Bid5Volume, (int)(decimal)m.BidVolume5);
            so.SetValue(K300.TAFeedField.VolumeBidAtMarket, (int)(decimal)m.BidVolumeAtMarketPrice);
            so.SetValue(K300.TAFeedField.UpdateTime, t);
            EndUpdate(so, false);
        }
        #endregion
    }
}
