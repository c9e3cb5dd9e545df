/*
 * Applies K300 market feed messages to per-security rows. Each handler resolves a K300.SecRow by
 * security ID, or by a symbol looked up from a market or index table, and writes the message's
 * fields into it as TAFeedField values. All writes happen between sr.StartUpdate and EndUpdate, so
 * StartUpdate comes first and EndUpdate last. Handlers for messages with a security ID use
 * FindSecRow and fall back to OutOfOrdMsg when no row exists, while FO, VC, VJ and VK use
 * GetOrCreateSecRow. Some handlers read a field before overwriting it to keep history, such as the
 * PrevTrade and PrevPrevTrade chain or the trade suspension list. VG (for continuous trading), VT
 * and VK then pass the updated row to a trade collector after EndUpdate.
 */
using System;
using System.Linq;
using System.Text;

using Lanralin.Core.K300;
using TaltaVan;
using System.Data;
using System.IO;

namespace Lanralin.Core
{
	// Implementation of main K300 provider

	public partial class K300Provider : ExternalProvider
	{
		private void HandleFEMessage(TaltaVan.Spider.FEMessage m, DateTime t) // Bid levels
		{
			// Unknown securities are not dropped: OutOfOrdMsg supplies the row instead, and sr is
			// used below without a null check.
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			// The levels count is only checked and logged; a value outside 0 to 2 does not stop
			// the update, and all five bid levels are still written.
			if ((m.LevelsCount < 0) || (m.LevelsCount > 2))
				AceLogger.WriteError("K300: Bad Levels Count {0} in FE message for {1}", m.LevelsCount, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			// TrendBook is computed before Bid1 is overwritten, so GetTrendBook gets the new best
			// bid and the ask currently in the row while the old Bid1 is still stored.
			sr.SetValue(TAFeedField.TrendBook, GetTrendBook(sr, m.BidPrice1, sr.GetValue(TAFeedField.Ask1)), false);
			sr.SetValue(TAFeedField.Bid1, m.BidPrice1, false);
			sr.SetValue(TAFeedField.Bid2, m.BidPrice2, false);
			sr.SetValue(TAFeedField.Bid3, m.BidPrice3, false);
			sr.SetValue(TAFeedField.Bid4, m.BidPrice4, false);
			sr.SetValue(TAFeedField.Bid5, m.BidPrice5, false);
			// Volumes go through decimal and then an int cast, which drops any fraction, so a
			// volume of 150.7 is stored as 150.
			sr.SetValue(TAFeedField.Bid1Volume, (int)(decimal)m.BidVolume1, false);
			sr.SetValue(TAFeedField.Bid2Volume, (int)(decimal)m.BidVolume2, false);
			sr.SetValue(TAFeedField.Bid3Volume, (int)(decimal)m.BidVolume3, false);
			sr.SetValue(TAFeedField.Bid4Volume, (int)(decimal)m.BidVolume4, false);
			sr.SetValue(TAFeedField.Bid5Volume, (int)(decimal)m.BidVolume5, false);
			// UpdateTime takes the handler's t argument, not a time from the message.
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		/// <summary>
		/// Mirrors the FE handler for the offer side: TrendBook comes from the new best offer and
		/// the stored Bid1, then five ask levels are written.
		/// </summary>
		private void HandleVFMessage(TaltaVan.Spider.VFMessage m, DateTime t) // Offer levels
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			if ((m.LevelsCount < 0) || (m.LevelsCount > 2))
				AceLogger.WriteError("K300: Bad Levels Count {0} in VF message for {1}", m.LevelsCount, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			sr.SetValue(TAFeedField.TrendBook, GetTrendBook(sr, m.OfferPrice1, sr.GetValue(TAFeedField.Bid1)), false);
			sr.SetValue(TAFeedField.Ask1, m.OfferPrice1, false);
			sr.SetValue(TAFeedField.Ask2, m.OfferPrice2, false);
			sr.SetValue(TAFeedField.Ask3, m.OfferPrice3, false);
			sr.SetValue(TAFeedField.Ask4, m.OfferPrice4, false);
			sr.SetValue(TAFeedField.Ask5, m.OfferPrice5, false);
			sr.SetValue(TAFeedField.Ask1Volume, (int)(decimal)m.OfferVolume1, false);
			sr.SetValue(TAFeedField.Ask2Volume, (int)(decimal)m.OfferVolume2, false);
			sr.SetValue(TAFeedField.Ask3Volume, (int)(decimal)m.OfferVolume3, false);
			sr.SetValue(TAFeedField.Ask4Volume, (int)(decimal)m.OfferVolume4, false);
			sr.SetValue(TAFeedField.Ask5Volume, (int)(decimal)m.OfferVolume5, false);
			// Of the handlers here, only this one writes VolumeAskAtMarket; FF writes the same ask
			// levels without it.
			sr.SetValue(TAFeedField.VolumeAskAtMarket, (int)(decimal)m.OfferVolumeAtMarketPrice, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		/// <summary>
		/// Same steps as the VF handler, including the logged but non-blocking levels check, except
		/// that no at-market volume is written.
		/// </summary>
		private void HandleFFMessage(TaltaVan.Spider.FFMessage m, DateTime t) // Offer levels
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			if ((m.LevelsCount < 0) || (m.LevelsCount > 2))
				AceLogger.WriteError("K300: Bad Levels Count {0} in FF message for {1}", m.LevelsCount, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			sr.SetValue(TAFeedField.TrendBook, GetTrendBook(sr, m.OfferPrice1, sr.GetValue(TAFeedField.Bid1)), false);
			sr.SetValue(TAFeedField.Ask1, m.OfferPrice1, false);
			sr.SetValue(TAFeedField.Ask2, m.OfferPrice2, false);
			sr.SetValue(TAFeedField.Ask3, m.OfferPrice3, false);
			sr.SetValue(TAFeedField.Ask4, m.OfferPrice4, false);
			sr.SetValue(TAFeedField.Ask5, m.OfferPrice5, false);
			sr.SetValue(TAFeedField.Ask1Volume, (int)(decimal)m.OfferVolume1, false);
			sr.SetValue(TAFeedField.Ask2Volume, (int)(decimal)m.OfferVolume2, false);
			sr.SetValue(TAFeedField.Ask3Volume, (int)(decimal)m.OfferVolume3, false);
			sr.SetValue(TAFeedField.Ask4Volume, (int)(decimal)m.OfferVolume4, false);
			sr.SetValue(TAFeedField.Ask5Volume, (int)(decimal)m.OfferVolume5, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		private void HandleVDMessage(TaltaVan.Spider.VDMessage m, DateTime t) // Day/MarketStatus
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);

			// The old suspension code and time are read before the SetValue calls below replace
			// them, so they can be compared with the message afterwards.
			object oldTradeSuspen = sr.GetValue(TAFeedField.TradeSuspensionCode);
			object oldTradeSuspenTime = sr.GetValue(TAFeedField.TradeSuspensionTime);
			// The suspension text is converted with the Hebrew helpers and trimmed; the same
			// decoded text is stored in TradeSuspension and used in the list entry.
			string sDecoded = Hebrew.P2L(Hebrew.HebUnicodeTo7Bit(m.TradeSuspension), true).Trim();

			sr.SetValue(TAFeedField.MarketStatusCode, m.MarketStatus, false);
			sr.SetValue(TAFeedField.SecStatusCode, m.SecurityStatusCode, false);
			sr.SetValue(TAFeedField.TradeSuspensionCode, m.TradeSuspensionCode, false);
			sr.SetValue(TAFeedField.TradeSuspension, sDecoded, false);
			sr.SetValue(TAFeedField.TradeSuspensionTime, m.TradeSuspensionTime, false);

			// diff is true only when the code and the time both differ from the stored values,
			// where a stored value that is not an int or DateTime counts as different; a message
			// repeating either the old code or the old time adds no list entry.
			bool diff = (!(oldTradeSuspen is int) || ((int)oldTradeSuspen != m.TradeSuspensionCode)) &&
						(!(oldTradeSuspenTime is DateTime) || ((DateTime)oldTradeSuspenTime != m.TradeSuspensionTime));

			if (diff)
			{
				// Only security status codes S, H, P and R append to the suspension list; other
				// statuses still update the suspension fields above.
				if ((m.SecurityStatusCode == "S") ||
					(m.SecurityStatusCode == "H") ||
					(m.SecurityStatusCode == "P") ||
					(m.SecurityStatusCode == "R"))
				{
					string oldList = sr.GetValue(TAFeedField.TradeSuspensionList) as string;
					// A missing or non-string list starts as empty, so the first entry becomes the
					// whole list.
					if (oldList == null) oldList = string.Empty;

					StringBuilder sb = new StringBuilder(oldList);
					// Each entry is one line of time, code and decoded text separated by tabs,
					// appended after the existing text, so earlier entries are kept.
					sb.AppendLine(string.Format("{0}\t{1}\t{2}", m.TradeSuspensionTime.ToString(MessageTimeFormat), m.TradeSuspensionCode, sDecoded));

					sr.SetValue(TAFeedField.TradeSuspensionList, sb.ToString(), false);
				}
			}

			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		/// <summary>
		/// Same logic as the VD handler, plus storing MarketID from the message.
		/// </summary>
		private void HandleFDMessage(TaltaVan.Spider.FDMessage m, DateTime t) // Security Directory Message: Day/MarketStatus
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);

			object oldTradeSuspen = sr.GetValue(TAFeedField.TradeSuspensionCode);
			object oldTradeSuspenTime = sr.GetValue(TAFeedField.TradeSuspensionTime);
			string sDecoded = Hebrew.P2L(Hebrew.HebUnicodeTo7Bit( m.TradeSuspension), true).Trim();

			sr.SetValue(TAFeedField.MarketID, m.MarketID, false);
			sr.SetValue(TAFeedField.MarketStatusCode, m.MarketStatus, false);
			sr.SetValue(TAFeedField.SecStatusCode, m.SecurityStatusCode, false);
			sr.SetValue(TAFeedField.TradeSuspensionCode, m.TradeSuspensionCode, false);
			sr.SetValue(TAFeedField.TradeSuspension, sDecoded, false);
			sr.SetValue(TAFeedField.TradeSuspensionTime, m.TradeSuspensionTime, false);

			// Same rule as in the VD handler: both code and time must change before an entry is
			// appended.
			bool diff = (!(oldTradeSuspen is int) || ((int)oldTradeSuspen != m.TradeSuspensionCode)) &&
						(!(oldTradeSuspenTime is DateTime) || ((DateTime)oldTradeSuspenTime != m.TradeSuspensionTime));

			if (diff)
			{
				if ((m.SecurityStatusCode == "S") ||
					(m.SecurityStatusCode == "H") ||
					(m.SecurityStatusCode == "P") ||
					(m.SecurityStatusCode == "R"))
				{
					string oldList = sr.GetValue(TAFeedField.TradeSuspensionList) as string;
					if (oldList == null) oldList = string.Empty;

					StringBuilder sb = new StringBuilder(oldList);
					sb.AppendLine(string.Format("{0}\t{1}\t{2}", m.TradeSuspensionTime.ToString(MessageTimeFormat), m.TradeSuspensionCode, sDecoded));

					sr.SetValue(TAFeedField.TradeSuspensionList, sb.ToString(), false);
				}
			}

			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		private void HandleVGMessage(TaltaVan.Spider.VGMessage m, DateTime t) // Stock
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			sr.SetValue(TAFeedField.PriceCode, m.PriceCode.ToString(), false);

			// On a closing price that differs from the stored LastTradeRate, the history shifts:
			// LastTradeRate moves into PrevTrade and the old PrevTrade into PrevPrevTrade.
			if (m.PriceCode == TaltaVan.Types.PriceCode.ClosingPrice)
			{
				object oldClose = sr.GetValue(TAFeedField.LastTradeRate);
				// object.Equals compares the stored value with the price boxed as a double, so a
				// stored value of another type, or null, counts as different and triggers the
				// shift.
				if (!object.Equals(oldClose, (double)(decimal)m.Price))
				{
					object oldPrevTrade = sr.GetValue(TAFeedField.PrevTrade);
					sr.SetValue(TAFeedField.PrevTrade, oldClose, false);
					sr.SetValue(TAFeedField.PrevPrevTrade, oldPrevTrade, false);
				}
			}

			// Only opening, closing auction and theoretical prices have a case; other price codes
			// go straight to the common Last and yield writes below.
			switch ((TaltaVan.Types.PriceCode)m.PriceCode)
			{
				case TaltaVan.Types.PriceCode.OpeningPrice: // Open
				{
					object oldOpen = sr.GetValue(TAFeedField.Open);
					// The open counts as new when the row has no Open yet or holds
					// CoreResult.NotAvailable, compared by reference; any other stored Open means
					// a second opening, whose volume goes to ReopenVol and leaves Open unchanged.
					bool isNew = (oldOpen == null) || (oldOpen == CoreResult.NotAvailable);

					if (!isNew) // if not first opening message since market opening, just mark as reopen
					{
						sr.SetValue(TAFeedField.ReopenVol, m.Volume, false);
					}
					else // regular open
					{
						if (m.PriceCode != TaltaVan.Types.PriceCode.ContinuousTrading) sr.SetValue(TAFeedField.Open, m.Price, false);
						sr.SetValue(TAFeedField.OpenVolume, m.Volume, false);
					}
					break;
				}

				case TaltaVan.Types.PriceCode.ClosingAuctionPrice: // Close
				{
					if (m.PriceCode != TaltaVan.Types.PriceCode.ContinuousTrading) sr.SetValue(TAFeedField.Close, m.Price, false);
					sr.SetValue(TAFeedField.CloseVolume, m.Volume, false);
					break;
				}
				// A theoretical price is routed by the row's MarketStatusCode, which the VD, FD
				// and VC handlers here write: P sends it to the opening case, C to the closing
				// auction case, and any other status only updates Last below.
				case TaltaVan.Types.PriceCode.TheoreticalPrice:
				{
					string marketStatusCode = sr.GetValue(TAFeedField.MarketStatusCode) as string;
					bool isOpen = (marketStatusCode != null) && (marketStatusCode == "P");
					bool isClose = (marketStatusCode != null) && (marketStatusCode == "C");
					if (isOpen)
					{
						goto case TaltaVan.Types.PriceCode.OpeningPrice;
					}
					else if (isClose)
					{
						goto case TaltaVan.Types.PriceCode.ClosingAuctionPrice;
					}
					break;
				}
			}

			// Whatever the price code, Last and TaseYieldLast take the message's price and yield.
			sr.SetValue(TAFeedField.Last, m.Price, false);
			sr.SetValue(TAFeedField.TaseYieldLast, m.Yield, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);

			// The trade is recorded only for continuous trading and only after EndUpdate, so the
			// collector receives the row with the new Last in place.
			if (m.PriceCode == TaltaVan.Types.PriceCode.ContinuousTrading)
				m_K300Trades.AddTrade(m.SecurityID, sr, "VG", m.SeqNumber, m.PriceCode);
		}

		/// <summary>
		/// Overwrites the high and low trade prices with the message values, with no comparison
		/// against the stored values.
		/// </summary>
		private void HandleVIMessage(TaltaVan.Spider.VIMessage m, DateTime t) // Stock
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			sr.SetValue(TAFeedField.HighTradePrice, m.HighTradePrice, false);
			sr.SetValue(TAFeedField.LowTradePrice, m.LowTradePrice, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		/// <summary>
		/// Same field writes as the VI handler, for FI messages.
		/// </summary>
		private void HandleFIMessage(TaltaVan.Spider.FIMessage m, DateTime t) // Forwad Stock messages
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			sr.SetValue(TAFeedField.HighTradePrice, m.HighTradePrice, false);
			sr.SetValue(TAFeedField.LowTradePrice, m.LowTradePrice, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		/// <summary>
		/// The close price sets both Close and Last, and the Last held before this message is
		/// shifted into PrevTrade, with the old PrevTrade moving to PrevPrevTrade.
		/// </summary>
		private void HandleFGMessage(TaltaVan.Spider.FGMessage m, DateTime t)  // Close
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			sr.SetValue(TAFeedField.Close, m.Price, false);

			// Unlike the VG closing branch, which shifts from LastTradeRate and only on a changed
			// price, this shift uses Last and happens on every FG message, so a repeated close
			// price still shifts the history.
			object oldTrade = sr.GetValue(TAFeedField.Last);
			object oldPrevTrade = sr.GetValue(TAFeedField.PrevTrade);
			sr.SetValue(TAFeedField.PrevTrade, oldTrade, false);
			sr.SetValue(TAFeedField.PrevPrevTrade, oldPrevTrade, false);

			sr.SetValue(TAFeedField.Last, m.Price, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		private void HandleVMMessage(TaltaVan.Spider.VMMessage m, DateTime t) // Stock
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			// Copies the base yield, redemption date and compound interest into their fields as
			// given.
			sr.SetValue(TAFeedField.YieldBase, m.BaseYield, false);
			sr.SetValue(TAFeedField.ExpirationDateTASE, m.RedemptionDate, false);
			sr.SetValue(TAFeedField.CompoundInterest, m.CompoundInterest, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}
		
		private void HandleFNMessage(TaltaVan.Spider.FNMessage m, DateTime t) // Forward Stock Messages
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			// OpenInterest is stored after an int cast; the percentage is stored as received.
			sr.SetValue(TAFeedField.OpenInterest, (int)m.OpenInterest, false);
			sr.SetValue(TAFeedField.OpenInterestPercentage, m.OpenInterestPercentage, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		private void HandleFOMessage(TaltaVan.Spider.FOMessage m, DateTime t) // Market
		{
			// Uses GetOrCreateSecRow, so an FO message for an unseen security creates its row
			// rather than going through OutOfOrdMsg.
			K300.SecRow sr = GetOrCreateSecRow(m.SecurityID, false);

			sr.StartUpdate(m.SecurityID);
			sr.SetValue(TAFeedField.MarketID, m.MarketID, false);
			sr.SetValue(TAFeedField.NextDayStatus, m.NextDayStatus, false);
			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, false);
		}

		private void HandleVCMessage(TaltaVan.Spider.VCMessage m, DateTime t) // Trading Method Data
		{
			// VC carries no security ID: the market ID is mapped through m_TradingMethodItems to a
			// symbol and a name, and the symbol, parsed as uint, keys the row.
			string marketID = m.MarketID;
			Tuple<string, string> tradingMethodItem = null;
			// An unknown market ID, like a non-numeric symbol below, logs an error and returns
			// before any row is created or changed.
			if (!m_TradingMethodItems.TryGetValue(marketID, out tradingMethodItem))
			{
				AceLogger.WriteError("K300: VCMessage - item for {0} not found", marketID);
				return;
			}

			string symbol = tradingMethodItem.Item1;
			string name = tradingMethodItem.Item2;


			uint usymbol = 0;
			// uint.TryParse rejects empty, negative or non-numeric symbols, e.g. "-5" or "12a".
			if (!uint.TryParse(symbol, out usymbol))
			{
				AceLogger.WriteError("K300: VCmessage - Invalid symbol {0} for {1}", symbol, marketID);
				return;
			}

			K300.SecRow sr = GetOrCreateSecRow(usymbol, false);

			sr.StartUpdate(usymbol);
			sr.SetValue(TAFeedField.MarketStatusCode, m.MarketStatus, false);
			// The same table name fills both name and NameHeb.
			sr.SetValue(TAFeedField.name, name, false);
			sr.SetValue(TAFeedField.NameHeb, name, false);

			EndUpdate(sr, false);
		}

		/// <summary>
		/// Resolves the row the same way as the VC handler and writes market-wide trade totals and
		/// the gainer, loser and unchanged counts.
		/// </summary>
		private void HandleVJMessage(TaltaVan.Spider.VJMessage m, DateTime t) // Trading Method Calc
		{
			string marketID = m.MarketID;
			Tuple<string, string> tradingMethodItem = null;
			if (!m_TradingMethodItems.TryGetValue(marketID, out tradingMethodItem))
			{
				AceLogger.WriteError("K300: VJMessage - item for {0} not found", marketID);
				return;
			}

			string symbol = tradingMethodItem.Item1;
			string name = tradingMethodItem.Item2;

			uint usymbol = 0;
			if (!uint.TryParse(symbol, out usymbol))
			{
				AceLogger.WriteError("K300: VJmessage - Invalid symbol {0} for {1}", symbol, marketID);
				return;
			}

			K300.SecRow sr = GetOrCreateSecRow(usymbol, false);
			sr.StartUpdate(usymbol);
			sr.SetValue(TAFeedField.name, name, false);
			sr.SetValue(TAFeedField.NameHeb, name, false);
			sr.SetValue(TAFeedField.TradesNumber, m.TotalNumberOfTrades, false);
			sr.SetValue(TAFeedField.Volume, m.TotalVolume, false);
			// The cast to long comes before the multiplication by 1000, so any fraction is dropped
			// first: 12.7 becomes 12 and is stored as 12000.
			sr.SetValue(TAFeedField.MonetaryVolume, (long)m.TotalMonetaryVolume * 1000, false);
			sr.SetValue(TAFeedField.TotalVolumeMonetaryGainers, (long)m.TotalVolumeMonetaryGainers * 1000, false);
			sr.SetValue(TAFeedField.TotalVolumeMonetaryLosers, (long)m.TotalVolumeMonetaryLosers * 1000, false);
			sr.SetValue(TAFeedField.TotalVolumeMonetaryUnchanged, (long)m.TotalVolumeMonetaryUnchanged * 1000, false);
			sr.SetValue(TAFeedField.NumberOfSecuritiesGainers, m.NumberOfSecuritiesGainers, false);
			sr.SetValue(TAFeedField.NumberOfSecuritiesLosers, m.NumberOfSecuritiesLosers, false);
			sr.SetValue(TAFeedField.NumberOfSecuritiesUnchanged, m.NumberOfSecuritiesUnchanged, false);
			// SystemTime comes from the message, and UpdateTime is not set in this handler.
			sr.SetValue(TAFeedField.SystemTime, m.SystemTime, false);


			EndUpdate(sr, false);
		}

		private void HandleVTMessage(TaltaVan.Spider.VTMessage m, DateTime t) // OTC Trading Method
		{
			K300.SecRow sr = FindSecRow(m.SecurityID, false);
			if (sr == null) sr = OutOfOrdMsg(m, m.SecurityID);

			sr.StartUpdate(m.SecurityID);
			// Any retransmission code other than CancelledOrFixed is a new OTC trade: its price,
			// time, volume and coordinated-trade flag are stored and the OTC trade count rises by
			// one.
			if (m.Retransmission != TaltaVan.Types.RetransmissionCode.CancelledOrFixed)
			{
				sr.SetValue(TAFeedField.LastOTCRate, m.LastTradePrice, false);
				sr.SetValue(TAFeedField.LastOTCTime, m.LastTradeTime, false);
				sr.SetValue(TAFeedField.LastOTCVolume, m.LastTradeVolume, false);
				sr.SetValue(TAFeedField.OTCSpecialCode, m.CoordinatedTradeIndicator, false);

				try
				{
					// GetDoubleOr0 turns a missing count into 0, so the first trade stores 1; the
					// empty catch leaves the count as it was if reading or storing throws.
					double iTimes = GetDoubleOr0(sr.GetValue(TAFeedField.OTCTradesNumber));
					iTimes += 1;
					sr.SetValue(TAFeedField.OTCTradesNumber, (int)iTimes, false);
				}
				catch { };
			}
			else
			{
				// A cancelled or corrected trade resets the last OTC fields to 0,
				// DateTime.MinValue and an empty code instead of restoring the prior trade.
				sr.SetValue(TAFeedField.LastOTCRate, 0, false);
				sr.SetValue(TAFeedField.LastOTCTime, DateTime.MinValue, false);
				sr.SetValue(TAFeedField.LastOTCVolume, 0, false);
				sr.SetValue(TAFeedField.OTCSpecialCode, "", false);
				try
				{
					double iTimes = GetDoubleOr0(sr.GetValue(TAFeedField.OTCTradesNumber));
					// The count does not drop below zero: 3 becomes 2, while 0 stays 0.
					if ((int)iTimes > 0)
						iTimes -= 1;
					sr.SetValue(TAFeedField.OTCTradesNumber, (int)iTimes, false);
				}
				catch { };
			}

			EndUpdate(sr, false);

			// The OTC collector is called for both new and cancelled trades, after EndUpdate, with
			// no price code.
			m_K300OTCTrades.AddTrade(m.SecurityID, sr, "VT", m.SeqNumber, null);
		}

		private void HandleVKMessage(TaltaVan.Spider.VKMessage m, DateTime t) // TA Index
		{
			// Index messages are keyed by index code: m_IndexesTA maps it to a symbol and a name
			// used to find or create the row.
			int indexNumber = m.IndexCode;
			Tuple<string, string> indexItem = null;
			if (!m_IndexesTA.TryGetValue(indexNumber, out indexItem))
			{
				// m_AlreadyReported makes a missing index code log only once; an invalid symbol,
				// by contrast, is logged on every message.
				if (!m_AlreadyReported.Contains(indexNumber))
				{
					AceLogger.WriteError("K300: VKMessage - index TA for {0} not found", indexNumber);
					m_AlreadyReported.Add(indexNumber);
				}
				return;
			}

			string symbol = indexItem.Item1;
			string name = indexItem.Item2;


			uint usymbol = 0;
			if (!uint.TryParse(symbol, out usymbol))
			{
				AceLogger.WriteError("K300: VKmessage - Invalid symbol {0} for {1}", symbol, indexNumber);
				return;
			}

			// Type B carries the value stored in Base below; it creates the row with isInit set
			// and passes the same flag to EndUpdate.
			bool isInit = m.IndexType == "B";
			K300.SecRow sr = GetOrCreateSecRow(usymbol, isInit);

			// Prefer m.IndexName over the table name when it is given
			string s = name;
			if (!string.IsNullOrEmpty(m.IndexName))
			{
				s = Hebrew.P2L(Hebrew.HebUnicodeTo7Bit(m.IndexName), true).Trim();
			}

			// Take m.IndexValueExt unless it is missing or zero, otherwise take m.IndexValue
			TaltaVan.Types.TASEDecimalYiled tmp = m.IndexValueExt;
			// A null or zero extended value falls back to IndexValue, e.g. IndexValueExt 0 with
			// IndexValue 1850.32 stores 1850.32.
			if (tmp == null || (decimal)tmp == 0m)
			{
				tmp = m.IndexValue;
			}


			sr.StartUpdate(usymbol);
			if (m.IndexType == "B")
			{
				// A B message clears the row's data and sends a clear for the symbol before
				// setting Base, so values from before the new base do not survive.
				sr.ClearData();
				SendClearData(usymbol);

				sr.SetValue(TAFeedField.Base, tmp, false);
			}
			else if (m.IndexType == "O")
			{
				sr.SetValue(TAFeedField.Open, tmp, false);
			}
			else // last
			{
				// Types other than B and O are treated as a last value: the stored Last shifts
				// into PrevTrade and PrevTrade into PrevPrevTrade before Last and LastTradeRate
				// take the new value.
				object oldTrade = sr.GetValue(TAFeedField.Last);
				object oldPrevTrade = sr.GetValue(TAFeedField.PrevTrade);
				sr.SetValue(TAFeedField.PrevTrade, oldTrade, false);
				sr.SetValue(TAFeedField.PrevPrevTrade, oldPrevTrade, false);

				sr.SetValue(TAFeedField.Last, tmp, false);
				sr.SetValue(TAFeedField.LastTradeRate, tmp, false);
			}

			sr.SetValue(TAFeedField.name, s, false);
			sr.SetValue(TAFeedField.NameHeb, s, false);
			// Type and SubType are written as 0 for every index row.
			sr.SetValue(TAFeedField.Type, 0, false);
			sr.SetValue(TAFeedField.SubType, 0, false);
			sr.SetValue(TAFeedField.IndexCode, m.IndexCode, false);
			// IndexName is stored as received, while name and NameHeb hold the decoded or table
			// name.
			sr.SetValue(TAFeedField.IndexName, m.IndexName, false);
			sr.SetValue(TAFeedField.IndexType, m.IndexType, false);
			sr.SetValue(TAFeedField.IndexNumerator, m.Numerator, false);

			sr.SetValue(TAFeedField.IndexValue, tmp, false);

			sr.SetValue(TAFeedField.IndexCalcTime, m.TimeIndexCalculated, false);
			// Change, ChangePercentage
			try
			{
				// The unboxing cast needs Base to be a boxed double; if it is not, the cast
				// throws, the empty catch swallows it, and Change, ChangePercentage, high and low
				// are all left untouched.
				double iBase = (double)sr.GetValue(TAFeedField.Base);
				// Change is IndexValue minus Base: with Base 100 and IndexValue 103.5, Change is
				// 3.5 and ChangePercentage is 3.5 / 100 * 100 = 3.5.
				double iChange = (double)(decimal)m.IndexValue - iBase;
				sr.SetValue(TAFeedField.Change, iChange, false);
				double iChangePercentage = 0d;
				// The percentage stays 0 when there is no change or the base is not positive,
				// which avoids dividing by zero.
				if (iChange != 0d && iBase > 0)
				{
					iChangePercentage = (double)iChange / iBase * 100;
				}
				sr.SetValue(TAFeedField.ChangePercentage, iChangePercentage, false);

				// High and low tracking skips types P and B; a stored low of 0 counts as unset, so
				// the first value becomes the low.
				if (m.IndexType != "P" && m.IndexType != "B")
				{
					double iHigh = GetDoubleOr0(sr.GetValue(TAFeedField.HighTradePrice));
					if (iHigh < Convert.ToDouble((decimal)m.IndexValue))
					{
						sr.SetValue(TAFeedField.HighTradePrice, tmp, false);
					}

					double iLow = GetDoubleOr0(sr.GetValue(TAFeedField.LowTradePrice));
					if (iLow == 0d || iLow > Convert.ToDouble((decimal)m.IndexValue))
					{
						sr.SetValue(TAFeedField.LowTradePrice, tmp, false);
					}
				}
			}
			catch { };

			sr.SetValue(TAFeedField.UpdateTime, t, false);
			EndUpdate(sr, isInit);


			// Every index message that reaches this point is recorded after EndUpdate, tagged with
			// VK plus the index type.
			m_K300Trades.AddTrade(usymbol, sr, "VK" + m.IndexType, m.SeqNumber, null);
		}
	}
}
