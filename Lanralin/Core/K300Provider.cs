/*
 * Routes each incoming feed message by its type code to a handler that updates the per-security
 * rows in m_SecDict. Book and trade updates go through HandleBookTradeMessage, which also derives
 * change, percent and previous-trade fields. VA/FA messages form a trade sequence that rebuilds
 * the security list. The first VA/FA message of a day resets the trade tables. Each code is
 * recorded per type plus market id, and on the last record rows that were not seen are removed,
 * subject to a per-type cap. The feed state, the row dictionary and the used-codes table are
 * shared by all of these methods.
 */
#define TLV_1_6_0

using System;
using System.Collections.Generic;
using System.Text;
using TaltaVan;
using TaltaVan.Spider;
using Types = TaltaVan.Types;
using Lanralin.Core.K300;
using System.Collections.Concurrent;

namespace Lanralin.Core
{
    public partial class K300Provider : ExternalProvider
    {
        /// <summary>
        /// Casts m to the class matching key and reads its SecurityID. Keys not listed give 0,
        /// which callers must treat as no security. A key that does not match the real class of m
        /// throws InvalidCastException.
        /// </summary>
        static uint GetSecurityId(string key, SpiderMessageBase m)
        {
            switch (key)
            {
                case "VH":
                    return ((VHMessage)m).SecurityID;
                case "FH":
                    return ((FHMessage)m).SecurityID;
                case "VE":
                    return ((VEMessage)m).SecurityID;
                case "FE":
                    return ((FEMessage)m).SecurityID;
                case "VF":
                    return ((VFMessage)m).SecurityID;
                case "FF":
                    return ((FFMessage)m).SecurityID;
                case "VD":
                    return ((VDMessage)m).SecurityID;
                case "FD":
                    return ((FDMessage)m).SecurityID;
                case "VG":
                    return ((VGMessage)m).SecurityID;
                case "VI":
                    return ((VIMessage)m).SecurityID;
                case "FI":
                    return ((FIMessage)m).SecurityID;
                case "FG":
                    return ((FGMessage)m).SecurityID;
                case "VM":
                    return ((VMMessage)m).SecurityID;
                case "VT":
                    return ((VTMessage)m).SecurityID;
                case "FN":
                    return ((FNMessage)m).SecurityID;
                case "FO":
                    return ((FOMessage)m).SecurityID;
                case "VA":
                    return ((VAMessage)m).SecurityID;
                case "FA":
                    return ((FAMessage)m).SecurityID;
                case "VB":
                    return ((VBMessage)m).SecurityID;
                case "FB":
                    return ((FBMessage)m).SecurityID;
            }
            return 0;
        }

        /// <summary>
        /// Works like GetSecurityId but covers a wider set of keys. It returns an empty string for
        /// keys without a MarketID, so appending it to a type leaves the type unchanged.
        /// </summary>
        private static string GetMarketId(string key, SpiderMessageBase m)
        {
            switch (key)
            {
                case "VA":
                    return ((VAMessage)m).MarketID;
                case "FA":
                    return ((FAMessage)m).MarketID;
                case "VB":
                    return ((VBMessage)m).MarketID;
                case "FB":
                    return ((FBMessage)m).MarketID;
                case "VC":
                    return ((VCMessage)m).MarketID;
                case "FC":
                    return ((FCMessage)m).MarketID;
                case "VD":
                    return ((VDMessage)m).MarketID;
                case "FD":
                    return ((FDMessage)m).MarketID;
                case "VE":
                    return ((VEMessage)m).MarketID;
                case "FE":
                    return ((FEMessage)m).MarketID;
                case "VF":
                    return ((VFMessage)m).MarketID;
                case "FF":
                    return ((FFMessage)m).MarketID;
                case "VG":
                    return ((VGMessage)m).MarketID;
                case "FG":
                    return ((FGMessage)m).MarketID;
                case "VH":
                    return ((VHMessage)m).MarketID;
                case "FH":
                    return ((FHMessage)m).MarketID;
                case "VI":
                    return ((VIMessage)m).MarketID;
                case "FI":
                    return ((FIMessage)m).MarketID;
                case "VJ":
                    return ((VJMessage)m).MarketID;
                case "VM":
                    return ((VMMessage)m).MarketID;
                case "VT":
                    return ((VTMessage)m).MarketID;
                case "FN":
                    return ((FNMessage)m).MarketID;
                case "FO":
                    return ((FOMessage)m).MarketID;
                case "FP":
                    return ((FPMessage)m).MarketID;
                case "FU":
                    return ((FUMessage)m).MarketID;
            }
            return "";
        }

        /// <summary>
        /// Only VA and FA messages carry an indicator. Every other key counts as AllOtherRecords,
        /// so it can never end a sequence or trigger removal of unused rows.
        /// </summary>
        static Types.LastRecordIndicator LastRecordInTradeSequence(string key, SpiderMessageBase m)
        {
            switch (key)
            {
                case "VA":
                    return (Types.LastRecordIndicator)((VAMessage)m).LastRecordIndicator;
                case "FA":
                    return (Types.LastRecordIndicator)((FAMessage)m).LastRecordIndicator;
            }
            return Types.LastRecordIndicator.AllOtherRecords;
        }

        /// <summary>
        /// Returns the Numerator of a VA/FA message, which MarkItemUsed compares with 1 to detect
        /// the start of a sequence. Every other key returns 0.
        /// </summary>
        int GetTradeSequenceOrdinal(string key, SpiderMessageBase m)
        {
            switch (key)
            {
                case "VA":
                    return ((VAMessage)m).Numerator;
                case "FA":
                    return ((FAMessage)m).Numerator;
            }
            return 0;
        }

        private void HandleSpiderMessage(SpiderMessageData md)
        {
            // A null wrapper is treated as a programming error and throws, instead of being
            // skipped like an unknown type.
            if (md == null)
            {
                throw new Exception("HandleSpiderMessage got null message");
            }

            var m = md.Message;
            switch (md.Type)
            {
                case "VH":
                    HandleLastTradeMessage((VHMessage)m, md.Time);
                    break;
                case "FH":
                    HandleLastTradeMessage((FHMessage)m, md.Time);
                    break;
                // Both VXX and FXX go to one handler, which reads the V/F prefix itself.
                case "VXX":
                case "FXX":
                    HandleBookTradeMessage(md);
                    break;
                case "VE":
                    HandleVEMessage((VEMessage)m, md.Time);
                    break;
                case "FE":
                    HandleFEMessage((FEMessage)m, md.Time);
                    break;
                case "VF":
                    HandleVFMessage((VFMessage)m, md.Time);
                    break;
                case "FF":
                    HandleFFMessage((FFMessage)m, md.Time);
                    break;
                case "VD":
                    HandleVDMessage((VDMessage)m, md.Time);
                    break;
                case "FD":
                    HandleFDMessage((FDMessage)m, md.Time);
                    break;
                case "VG":
                    HandleVGMessage((VGMessage)m, md.Time);
                    break;
                case "VI":
                    HandleVIMessage((VIMessage)m, md.Time);
                    break;
                case "FI":
                    HandleFIMessage((FIMessage)m, md.Time);
                    break;
                case "FG":
                    HandleFGMessage((FGMessage)m, md.Time);
                    break;
                case "VM":
                    HandleVMMessage((VMMessage)m, md.Time);
                    break;
                case "VT":
                    HandleVTMessage((VTMessage)m, md.Time);
                    break;
                case "FN":
                    HandleFNMessage((FNMessage)m, md.Time);
                    break;
                case "FO":
                    HandleFOMessage((FOMessage)m, md.Time);
                    break;
                case "VC":
                    HandleVCMessage((VCMessage)m, md.Time);
                    break;
                case "VK":
                    HandleVKMessage((VKMessage)m, md.Time);
                    break;
                case "VL":
                    HandleVLMessage((VLMessage)m, md.Time);
                    break;
                case "FP":
                    HandleFPMessage((FPMessage)m, md.Time);
                    break;
                case "FU":
                    HandleFUMessage((FUMessage)m, md.Time);
                    break;
                case "95":
                    HandleN95Message((N95Message)m, md.Time);
                    break;
                case "VA":
                case "FA":
                    {
                        // Market id, last-record indicator and ordinal are read before the handler
                        // runs, because the filters below need them first.
                        string mt = md.Type;
                        string marketid = GetMarketId(mt, m);
                        var lastrecord = LastRecordInTradeSequence(mt, m);
                        int seqordinal = GetTradeSequenceOrdinal(mt, m);

                        // Outside the configured time window, live messages are dropped. Replay
                        // from file skips this check, so recorded sequences are processed at any
                        // time of day.
                        if ((md.Time.TimeOfDay < m_TradeSequenceStart) || (md.Time.TimeOfDay > m_TradeSequenceEnd))
                        {
                            if (!m_InReadFromFile)
                            {
                                // Only the closing record of an out-of-window sequence is logged,
                                // so a rejected sequence writes one line and not one per security.
                                if (lastrecord != Types.LastRecordIndicator.LastRecordInTradingDay)
                                {
                                    return;
                                }
                                else
                                {
                                    Logger.WriteInfo("K300 - ignored Trade Sequence type {0} due to hours ({1} not between {2} and {3})",
                                    mt, md.Time, m_TradeSequenceStart, m_TradeSequenceEnd);
                                    return;
                                }
                            }
                        }

                        // Once a backward sequence move has been recorded for today's date, every
                        // VA/FA message for the rest of that date is dropped.
                        if (m_LastMoveBackTime.Date == md.Time.Date)
                        {
                            Logger.WriteInfo("K300 - ignored Trade Sequence type {0} due to sequence going back ({1} vs {2})",
                            mt, m_LastReceivedSeq, m.SeqNumber);
                            return;
                        }

                        // In state WaitingNewDate or Unknown, this message is the first of a new
                        // day. Both trade stores, their dumps and hub tables are cleared, and
                        // listeners are told about the new trade day before the record is applied.
                        if ((m_TAFeedState == TAFeedState.WaitingNewDate) || (m_TAFeedState == TAFeedState.Unknown))
                        {
                            m_K300Trades.ResetAllTrades();
                            m_TradesDump.ResetSave();
                            m_HubTables.ResetTable("trades");

                            m_K300OTCTrades.ResetAllTrades();
                            m_TradesOTCDump.ResetSave();
                            m_HubTables.ResetTable(OTCTradesTableName);

                            // Clears the daily message rows before the new day's data arrives.
                            ClearDailyMessages();

                            CoreServer.NotifyListeners(this, CoreResult.newTradeDayNotify.ToString());
                            Logger.WriteInfo("K300: First VA/FA message. NewTradesDay notify");
                        }

                        if (mt == "VA")
                        {
                            HandleVAMessage((VAMessage)m, md.Time);
                        }
                        else
                        {
                            HandleFAMessage((FAMessage)m, md.Time);
                        }
                        // The tracking key joins type and market, for example "VA" plus market id
                        // "X" gives "VAX". Each market is then tracked and cleaned up on its own.
                        mt += marketid;

                        // A SingleRecord is not part of a sequence, so it is not added to the used
                        // set that decides which rows survive.
                        if (lastrecord != Types.LastRecordIndicator.SingleRecord)
                        {
                            MarkItemUsed(mt, GetSecurityId(md.Type, m), seqordinal);
                        }

                        // The last record ends the sequence. Rows of this type and market that
                        // were not marked are removed, and the list is flagged as received.
                        if (lastrecord == Types.LastRecordIndicator.LastRecordInTradingDay)
                        {
                            Logger.WriteInfo("Last Trade Sequence message for {0}", mt);
                            RemoveUnusedItems(mt);
                            SetSecListReceived();
                        }
                        else
                        {
                            // Leaving WaitingNewDate/Unknown here stops the reset block above from
                            // running again for later records of the same sequence.
                            m_TAFeedState = TAFeedState.ReceivingSecList;
                        }
                    }
                    break;
                case "VB":
                case "FB":
                    if (md.Type == "VB")
                    {
                        HandleVBMessage((VBMessage)m, md.Time);
                    }
                    else
                    {
                        HandleFBMessage((FBMessage)m, md.Time);
                    }
                    break;
                case "VJ":
                    HandleVJMessage((VJMessage)m, md.Time);
                    break;
                case "CR":
                    HandleCRMessage((CRMessage)m, md.Time);
                    break;
                case "63":
                    Handle63Message((C63Message)m, md.Time);
                    break;
                case "01":
                    Handle01Message((C01Message)m, md.Time);
                    break;
                case "99":
                    Handle99Message((C99Message)m, md.Time);
                    break;
                case "TLVANN":
                    HandleTLVANNMessage((TLV_Announce)m, md.Time);
                    break;
                case "HC":
                    HandleHCMessage((HCMessage)m, md.Time);
                    break;
                case "HD":
                    HandleHDMessage((HDMessage)m, md.Time);
                    break;
                case "HE":
                    HandleHEMessage((HEMessage)m, md.Time);
                    break;
                // Types not listed keep their raw text on a dedicated row, so they stay visible
                // and are not lost.
                default:
                    HandleUnknownMessage(md.OriginalData, md.Time);
                    return;
            }
        }

        /// <summary>
        /// Only codes in m_MessagesSymbols that still have a row are cleared. Each cleared row is
        /// also sent out through SendClearData so clients drop the old data.
        /// </summary>
        private void ClearDailyMessages()
        {
            foreach (uint code in m_MessagesSymbols.Values)
            {
                SecRow s;
                if (m_SecDict.TryGetValue((int)code, out s))
                {
                    s.ClearData();
                    SendClearData(code);
                    Logger.WriteVerbose("Cleared Daily Messages for {0}", code);
                }
            }
        }

        /// <summary>
        /// Applies a V/F book or trade update to one security row. Trend fields are derived from
        /// the old values, every mapped field is copied, and then change, percentage and
        /// previous-trade history are derived. A trade also goes into m_K300Trades.
        /// </summary>
        private void HandleBookTradeMessage(SpiderMessageData md)
        {
            // Only VXX and FXX types are accepted. Any other type means wrong routing and throws.
            if (md.Type != (rx)"^([VF])XX")
            {
                throw new AceException("K300.HandleBookTradeMessage: bad message type {0}", md.Type);
            }

            // When f is set, the first trade of the day also seeds Open, as shown further down.
            bool f = rx.D1 == "F";

            // A zero security id is logged with the raw message and dropped, because no row can be
            // keyed by it.
            uint UniqueId = md.SecurityId;
            if (UniqueId == 0)
            {
                AceLogger.WriteError("K300: received bad security for message type {0}: message={1}", md.Type, md.OriginalData);
                return;
            }
            // A missing row is created through OutOfOrdMsg, so an update that arrives before its
            // list entry still gets recorded.
            SecRow s = FindSecRow(UniqueId);
            if (s == null)
            {
                s = OutOfOrdMsg(md.Message, UniqueId);
            }

            s.StartUpdate(UniqueId);

            var m = md.Message;
            if (m == null)
            {
                throw new AceException("K300.HandleBookTradeMessage null message");
            }

            //save old Rates values
            object oldrate = s.GetValue(TAFeedField.LastTradeRate);
            object oldprevrate = s.GetValue(TAFeedField.PrevTrade);

            // A message can be both book and trade. Each flag turns on its own block of derived
            // fields below.
            bool istrade;
            bool isbook;
            GetMessageTypes(m, out istrade, out isbook);

            if (isbook)
            {
                // The count is read as 3 plus LevelsCount, so only LevelsCount 0 to 2 passes. For
                // example, 4 gives 7 and is logged. Processing goes on either way.
                uint i = 3 + (uint)m.Get("LevelsCount");
                if ((i < 3) || (i > 5))
                {
                    AceLogger.WriteError("K300: Bad Levels Count {0} in {1} message for {2}", i, md.Type, UniqueId);
                }

                // TrendBook is set before the field loop, so GetTrendBook still sees the row's
                // earlier Bid1 and Ask1.
                s.SetValue(TAFeedField.TrendBook, GetTrendBook(s, s.GetValue(TAFeedField.Bid1), s.GetValue(TAFeedField.Ask1)));
            }

            if (istrade)
            {
                // Both trend values compare the new LastTradePrice with the row's state before the
                // loop below overwrites it.
                s.SetValue(TAFeedField.TrendRateVsBook, GetTrendRateVsBook(s, m.Get("LastTradePrice")));
                s.SetValue(TAFeedField.TrendRate, GetTrendRate(s, m.Get("LastTradePrice")));
            }

            // Every message field with a known mapping is copied to the row. Fields that map to
            // Unknown are ignored.
            foreach (string f1 in m.GetFields())
            {
                object v = m.Get(f1);

                TAFeedField tf = TAFieldFromSpiderField(f1);

                if (tf != TAFeedField.Unknown)
                {
                    s.SetValue(tf, v);
                }
            }

            if (istrade)
            {
                // The loop has already replaced LastTradeRate, so the values saved earlier shift
                // the history by one: old last becomes PrevTrade and old PrevTrade becomes
                // PrevPrevTrade.
                s.SetValue(TAFeedField.PrevTrade, oldrate);
                s.SetValue(TAFeedField.PrevPrevTrade, oldprevrate);

                s.SetValue(TAFeedField.Last, m.Get("LastTradePrice"));
                double newchange = 0.0;
                int oldtradesnum = 0;

                try
                {
                    // Change is last price minus Base. For example, Base 100 and last 105 give
                    // change 5 and percentage 5. If Base is 0 or the change is 0, the percentage
                    // stays 0, which avoids dividing by zero.
                    double oldclose = GetDoubleOr0(s.GetValue(TAFeedField.Base));
                    newchange = GetDoubleOr0(m.Get("LastTradePrice")) - oldclose;
                    s.SetValue(TAFeedField.Change, newchange);
                    double p = (0);

                    if ((newchange != 0) && (oldclose > 0))
                    {
                        p = ((newchange / oldclose) * 100);
                    }

                    s.SetValue(TAFeedField.ChangePercentage, p);
                    // The trade count is read after the loop, so PrevTradesNumber gets the count
                    // just written from this message, unless the message had no NumberOfTrades. An
                    // exception anywhere in the try leaves the later steps undone and oldtradesnum
                    // at 0.
                    object oldtradesnumobj = s.GetValue(TAFeedField.TradesNumber);

                    if (oldtradesnumobj is int)
                    {
                        oldtradesnum = (int)oldtradesnumobj;
                    }
                }
                catch
                {
                }

                s.SetValue(TAFeedField.PrevTradesNumber, oldtradesnum);

                if (f)
                {
                    object oldopen = s.GetValue(TAFeedField.Open);

                    // Open is seeded from this trade only when both the earlier last rate and Open
                    // are missing or core errors, which means the first trade seen for the row.
                    if ((oldrate == null) || CoreResult.IsCoreError(oldrate))
                    {
                        if ((oldopen == null) || CoreResult.IsCoreError(oldopen))
                        {
                            s.SetValue(TAFeedField.Open, m.Get("LastTradePrice"));
                        }
                    }
                }
            }

            // UpdateTime is stamped for every accepted update, book or trade.
            s.SetValue(TAFeedField.UpdateTime, md.Time);

            EndUpdate(s, false);

            if (istrade)
            {
                // The trade is stored under the matching last-trade type, so VXX becomes "VH" and
                // FXX becomes "FH".
                string p = md.Type[0] + "H";
                m_K300Trades.AddTrade(UniqueId, s, p, m.SeqNumber);
            }
        }

        /// <summary>
        /// Sets the two flags from the field names alone. A field that maps into Bid1..Bid5 or
        /// Ask1..Ask5 marks a book update, and LastTradePrice marks a trade.
        /// </summary>
        private void GetMessageTypes(SpiderMessageBase m, out bool istrade, out bool isbook)
        {
            istrade = isbook = false;

            foreach (string f in m.GetFields())
            {
                var tf = TAFieldFromSpiderField(f);
                // The range test uses the enum order, so any TAFeedField value declared between
                // Bid1 and Bid5 or between Ask1 and Ask5 also counts as a book field.
                if (((tf >= TAFeedField.Bid1) && (tf <= TAFeedField.Bid5)) || ((tf >= TAFeedField.Ask1) && (tf <= TAFeedField.Ask5)))
                {
                    isbook = true;
                }
                else if (tf == TAFeedField.LastTradeRate)
                {
                    istrade = true;
                }
            }
        }

        /// <summary>
        /// Maps a message field name to its row field. Names not listed return Unknown and are
        /// skipped by callers.
        /// </summary>
        private TAFeedField TAFieldFromSpiderField(string f)
        {
            switch (f)
            {
                case "LastTradePrice":
                    return TAFeedField.LastTradeRate;
                case "LastTradeTime":
                    return TAFeedField.LastTradeTime;
                case "PercentChange":
                    return TAFeedField.ChangePercentageTase;
                case "LastTradeVolume":
                    return TAFeedField.LastVolume;
                case "NumberOfTrades":
                    return TAFeedField.TradesNumber;
                case "CoordinatedTradeIndicator":
                    return TAFeedField.JumboCode;
                case "PercentYield":
                    return TAFeedField.TaseYieldLast;
                case "TotalVolume":
                    return TAFeedField.Volume;
                case "TotalMonetaryVolume":
                    return TAFeedField.MonetaryVolume;
                case "BidPrice1":
                    return TAFeedField.Bid1;
                case "BidPrice2":
                    return TAFeedField.Bid2;
                case "BidPrice3":
                    return TAFeedField.Bid3;
                case "BidPrice4":
                    return TAFeedField.Bid4;
                case "BidPrice5":
                    return TAFeedField.Bid5;
                case "BidVolume1":
                    return TAFeedField.Bid1Volume;
                case "BidVolume2":
                    return TAFeedField.Bid2Volume;
                case "BidVolume3":
                    return TAFeedField.Bid3Volume;
                case "BidVolume4":
                    return TAFeedField.Bid4Volume;
                case "BidVolume5":
                    return TAFeedField.Bid5Volume;
                case "BidVolumeAtMarketPrice":
                    return TAFeedField.VolumeBidAtMarket;
                case "OfferPrice1":
                    return TAFeedField.Ask1;
                case "OfferPrice2":
                    return TAFeedField.Ask2;
                case "OfferPrice3":
                    return TAFeedField.Ask3;
                case "OfferPrice4":
                    return TAFeedField.Ask4;
                case "OfferPrice5":
                    return TAFeedField.Ask5;
                case "OfferVolume1":
                    return TAFeedField.Ask1Volume;
                case "OfferVolume2":
                    return TAFeedField.Ask2Volume;
                case "OfferVolume3":
                    return TAFeedField.Ask3Volume;
                case "OfferVolume4":
                    return TAFeedField.Ask4Volume;
                case "OfferVolume5":
                    return TAFeedField.Ask5Volume;
                case "OfferVolumeAtMarketPrice":
                    return TAFeedField.VolumeAskAtMarket;
                case "LastTradePriceInBook":
                    return TAFeedField.LastTradePriceInBook;
                case "LastTradeTimeInBook":
                    return TAFeedField.LastTradeTimeInBook;
                case "BlockTotalVolume":
                    return TAFeedField.BlockTotalVolume;
                case "BlockTotalMonetaryVolume":
                    return TAFeedField.BlockTotalMonetaryVolume;
                case "BlockTotalTrades":
                    return TAFeedField.BlockTotalTrades;
            }
            return TAFeedField.Unknown;
        }

        /// <summary>
        /// Gives the most rows that one cleanup may delete for a type key, where a negative value
        /// means no limit. A configured value comes first. Without one, keys starting with F have
        /// no limit and others default to 100, so "FAX" is unlimited while "VAX" is capped at 100.
        /// </summary>
        private int GetMaxItemsToRemove(string type)
        {
            if (type == null)
            {
                return -1;
            }

            int oi;
            if (m_MaxItemsToRemove.TryGetValue(type, out oi))
            {
                return oi;
            }

            if (type.StartsWith("F"))
            {
                return -1;
            }
            return 100;
        }

        /// <summary>
        /// Parses entries such as "VA=50;FA=10", separated by ',' or ';'. Any bad entry returns
        /// false, but entries stored before it stay in effect.
        /// </summary>
        private bool SetMaxItemsToRemove(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return false;
            }

            var ss = s.Split(new char[] { ',', ';' });
            if (ss.Length == 0)
            {
                return false;
            }

            foreach (var o in ss)
            {
                // Each entry must be letters, '=', then digits, with spaces allowed. An empty
                // piece, as from a trailing separator, fails this check.
                if (o != (rx)@"^\s*([A-Za-z]+)\s*=\s*(\d+)\s*$")
                {
                    return false;
                }

                string type = rx.D1;
                string num = rx.D2;
                int maxitem = 0;
                // Digits that overflow int, such as "99999999999", pass the pattern but fail here
                // and are logged.
                if (!int.TryParse(num, out maxitem))
                {
                    AceLogger.WriteError("K300.SetMaxItemsToRemove - bad max count {0} for {1}", num, type);
                    return false;
                }

                // A repeated type overwrites its earlier value, so the last one wins.
                m_MaxItemsToRemove[type] = maxitem;

                Logger.WriteVerbose("k300 - Max Items to delete in Trade Sequence for type {0} is {1}", type, maxitem);
            }
            return true;
        }

        /// <summary>
        /// Deletes rows of the given type and market that did not appear in the finished trade
        /// sequence. The key has the form built in HandleSpiderMessage, the message type plus
        /// market id.
        /// </summary>
        private void RemoveUnusedItems(string type)
        {
            TradeSequenceType tst;
            if (!m_TradeSequenceSeccodes.TryGetValue(type, out tst))
            {
                AceLogger.WriteError("K300.RemoveUnusedItems({0}) - no used items found for this type", type);
                return;
            }

            // Without the ordinal 1 record, the used set may hold only part of the sequence, so
            // nothing is removed.
            if (!tst.HasFirst)
            {
                AceLogger.WriteError("K300.RemoveUnusedItems({0}) - no first item was received for this type - not removing", type);
                return;
            }

            var t = tst.Codes;

            if (type != (rx)"^([FV])A")
            {
                AceLogger.WriteError("K300.RemoveUnusedItems - bad type {0}", type);
                return;
            }

            bool f = rx.D1 == "F";
            // The text after the type prefix, taken through rx.Post, is compared with each row's
            // MarketID.
            string marketidfortrades = rx.Post;
            HashSet<uint> tor = new HashSet<uint>();
            int r = 0;

            // A key listed here may be removed by another thread before it is read. That case is
            // logged and skipped.
            foreach (var k in m_SecDict.Keys)
            {
                SecRow z;
                if (!m_SecDict.TryGetValue(k, out z))
                {
                    Logger.WriteWarning("K300.RemoveUnusedItems({0}) item {1} removed while looping", type, k);
                    continue;
                }

                var it = GetItemType(z, k);
                // Together the two tests come to "exactly one of f and non-index/non-currency". V
                // types look only at ordinary rows, F types only at index or currency rows, and in
                // both cases only rows of the same market.
                if ((((it & ItemType.Index) | (it & ItemType.CurrencyStr)) == 0) || (f))
                {
                    if ((!((((it & ItemType.Index) | (it & ItemType.CurrencyStr)) == 0) && (f))) && ((z.GetValue(TAFeedField.MarketID) as string) == marketidfortrades))
                    {
                        uint c = (uint)k;
                        if (!t.Contains(c)) // not found in master list
                        {
                            tor.Add(c);
                        }
                    }
                }
            }

            // If there are too many candidates, the whole cleanup is abandoned and the used set is
            // kept.
            int maxitem = GetMaxItemsToRemove(type);
            if ((maxitem >= 0) && (tor.Count > maxitem))
            {
                AceLogger.WriteError("K300.RemoveUnusedItems - too many items to remove for type {0} ({1} but MAX is {2})", type, tor.Count, maxitem);
                return;
            }

            foreach (var c in tor)
            {
                SecRow z;
                if (!m_SecDict.TryRemove((int)c, out z))
                {
                    AceLogger.WriteError("K300.RemoveUnusedItems({0}) failed to remove {1}", type, c);
                }
                r++;
            }

            // Dropping the used set means the next sequence for this key starts from an empty set.
            m_TradeSequenceSeccodes.Remove(type);

            // Provider caches are cleared only when rows were actually processed for removal.
            if (r > 0)
            {
                CoreServer.ClearProvidersCache();
            }

            Logger.WriteInfo("K300Provider: {0} items removed from SecList for type {1}", r, type);
        }

        /// <summary>
        /// Resets the data table, tells listeners the item list changed, then raises
        /// SecListReceived if anyone subscribed.
        /// </summary>
        private void OnSecListReceived()
        {
            m_HubTables.ResetTable("data");
            CoreServer.NotifyListeners(this, CoreResult.itemlistChangedNotify.ToString());
            Logger.WriteInfo("K300: SecList Received Done. Total {0} items", m_SecDict.Count);

            if (SecListReceived != null)
            {
                SecListReceived(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns null when the code is unknown. With a non-zero m_Delay it returns z.DeepClone()
        /// instead of the stored row, unless rtOnly asks for the stored row.
        /// </summary>
        SecRow FindSecRow(uint sec_code, bool rtOnly = false)
        {
            SecRow z = null;

            if (m_SecDict.TryGetValue((int)sec_code, out z))
            {
                if ((m_Delay == 0) || rtOnly)
                {
                    return z;
                }
                else
                {
                    return z.DeepClone();
                }
            }

            return null;
        }

        /// <summary>
        /// Creates and stores a row seeded with its SecCode when none exists. A new row clears
        /// provider caches. The delay and rtOnly rules are the same as in FindSecRow.
        /// </summary>
        SecRow GetOrCreateSecRow(uint sec_code, bool rtOnly = false)
        {
            SecRow z = null;
            bool q = false;

            if (!m_SecDict.TryGetValue((int)sec_code, out z))
            {
                z = new SecRow();
                z.SetValue(TAFeedField.SecCode, sec_code);
                m_SecDict.TryAdd((int)sec_code, z);
                q = true;
            }

            if (q)
            {
                CoreServer.ClearProvidersCache();
            }

            if ((m_Delay > 0) && !rtOnly)
            {
                return z.DeepClone();
            }

            return z;
        }

        /// <summary>
        /// Returns false both when the code is missing and when TryRemove fails.
        /// </summary>
        bool RemoveSecRow(uint sec_code)
        {
            int z = (int)sec_code;
            if (!m_SecDict.ContainsKey(z))
            {
                return false;
            }

            SecRow zi;
            return m_SecDict.TryRemove(z, out zi);
        }

        private void HandleN95Message(N95Message m, DateTime t)
        {
        }

        /// <summary>
        /// Raw text is appended line by line onto the m_cUnknownMessagesItem row, which is created
        /// on first use.
        /// </summary>
        private void HandleUnknownMessage(string msg, DateTime t)
        {
            Logger.WriteWarning("K300: HandleUnknownMessage {0}", msg);
            SecRow r = GetOrCreateSecRow(m_cUnknownMessagesItem);
            string oldmsg = r.GetValue(TAFeedField.UnknownMessages) as string;
            if (oldmsg == null)
            {
                oldmsg = String.Empty;
            }

            // A missing or non-string value counts as empty, so the first message starts the text.
            StringBuilder sb = new StringBuilder(oldmsg);
            sb.AppendLine(msg);

            r.SetValue(TAFeedField.UnknownMessages, sb.ToString());
            r.SetValue(TAFeedField.UpdateTime, t);
        }

        /// <summary>
        /// Fills a row's descriptive fields from a trade-sequence record inside one
        /// StartUpdate/EndUpdate pair. DerivativeType is always 0 and ExchangeCode is always
        /// "TASE".
        /// </summary>
        private void HandleVAMessage(VAMessage m, DateTime t)
        {
            SecRow s = GetOrCreateSecRow(m.SecurityID);
            s.StartUpdate(m.SecurityID);
            // Hebrew name and symbol are converted with HebUnicodeTo7Bit and P2L and then trimmed
            // before storing.
            s.SetValue(TAFeedField.NameHeb, Lanralin.Hebrew.P2L(Lanralin.Hebrew.HebUnicodeTo7Bit(m.NameHebrew), true).Trim());
            s.SetValue(TAFeedField.SymbHeb, Lanralin.Hebrew.P2L(Lanralin.Hebrew.HebUnicodeTo7Bit(m.SymbolHebrew), true).Trim());
            s.SetValue(TAFeedField.NameEnglish, m.NameEnglish.Trim());
            s.SetValue(TAFeedField.SymbEnglish, m.SymbolEnglish.Trim());
            s.SetValue(TAFeedField.Ordinal, m.Numerator);
            s.SetValue(TAFeedField.MarketID, m.MarketID);
            s.SetValue(TAFeedField.Type, m.SecurityType);
            s.SetValue(TAFeedField.SubType, m.SecuritySubType);
            s.SetValue(TAFeedField.Sector, m.Sector);
            s.SetValue(TAFeedField.SubSector, m.SubSector);
            s.SetValue(TAFeedField.DerivativeType, 0);
            s.SetValue(TAFeedField.UpdateTime, t);
            s.SetValue(TAFeedField.InTA125, (bool)m.In_TA125_Index);
            s.SetValue(TAFeedField.InTA35, (bool)m.In_TA35_Index);
            s.SetValue(TAFeedField.CurrencyType, m.CurrencyType);
            s.SetValue(TAFeedField.CompanyNumber, m.CompanyNum);
            s.SetValue(TAFeedField.ISINCode, m.ISINCode);
            s.SetValue(TAFeedField.ExchangeCode, "TASE");

            EndUpdate(s, false);
        }

        /// <summary>
        /// Adds the code to the used set for the type key, creating the set on first use. Ordinal 1
        /// marks that the sequence start was seen, which RemoveUnusedItems requires.
        /// </summary>
        private void MarkItemUsed(string type, uint code, int ordinal)
        {
            TradeSequenceType tst;
            if (!m_TradeSequenceSeccodes.TryGetValue(type, out tst))
            {
                tst = new TradeSequenceType(type);
                m_TradeSequenceSeccodes[type] = tst;
            }

            if (ordinal == 1)
            {
                tst.HasFirst = true;
            }

            var h = tst.Codes;
            h.Add(code);
        }

        //if asset is id code 1, get the security id from assetid

        private UInt32 GetSecurityIDFromAsset(uint assetID, uint assetType)
        {
            // Maps an asset to a security id, with 0 meaning unresolved. An index resolves through
            // Item1 of its m_IndexesTA entry and a currency through Item2 of its m_CurrencyItems
            // entry. A missing entry or text that does not parse gives 0.
            uint secID = assetID;

            if (assetType == (uint)Types.AssetType.TASEIndex)
            {
                Tuple<string, string> ii = null;
                if (!m_IndexesTA.TryGetValue((int)assetID, out ii))
                {
                    AceLogger.WriteError("K300: GetSecurityIDFromAsset - no index found for {0}", assetID);
                    return 0;
                }
                if (uint.TryParse(ii.Item1, out secID))
                {
                    return secID;
                }
                return 0;
            }
            else if (assetType == (uint)Types.AssetType.Currency)
            {
                Tuple<string, string, string> cc = null;
                if (!m_CurrencyItems.TryGetValue((int)assetID, out cc))
                {
                    AceLogger.WriteError("K300: GetSecurityIDFromAsset - no currency found for {0}", assetID);
                    return 0;
                }
                if (uint.TryParse(cc.Item2, out secID))
                {
                    return secID;
                }
                return 0;
            }
            else if ((assetType == (uint)Types.AssetType2.InterbankFXpair) || (assetType == (uint)Types.AssetType2.FXcash))
            {
                // FX pair and FX cash assets use their asset id directly as the security id.
                return assetID;
            }
            else
            {
                // Every other asset type is unresolved.
                return 0;
            }
        }
    }
}
