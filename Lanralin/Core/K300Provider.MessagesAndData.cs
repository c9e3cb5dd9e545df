using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Lanralin;
using Lanralin.Core;
using Lanralin.Core.K300;
using System.Xml.Serialization;
using TaltaVan.Spider;

namespace Lanralin.Core
{
	public partial class K300Provider : ExternalProvider
	{
		/// <summary>
		/// Appends one important message to the row configured under (ImportantMessage, 0), and
		/// returns silently if no such row is configured. Messages, MessagesTimes and
		/// MessageNumbers each grow by exactly one line per call, so line N of each field describes
		/// the same message. A missing or non-string field value counts as empty.
		/// </summary>
		void HandleVLMessage(VLMessage m, DateTime t)
		{
			string hebText = Hebrew.HebUnicodeTo7Bit(m.MessageText);
			var message = Hebrew.P2L(hebText, true).Trim();
			Lanralin.Logger.WriteInfo("K300: VLMessage {0}:{1}", m.MessageNumber, message);

			uint symbol;
			// The second tuple element is 0 because important messages go to a single configured
			// row, not to a row per message type.
			var key = new Tuple<MessagesType, int>(MessagesType.ImportantMessage, 0);
			if (!m_MessagesSymbols.TryGetValue(key, out symbol))
				return;

			var secRow = this.GetOrCreateSecRow(symbol);
			// Every SetValue below sits between StartUpdate and EndUpdate, so the three appended
			// fields and UpdateTime go out as one update.
			secRow.StartUpdate(symbol);
			
			var oldMessages = secRow.GetValue(TAFeedField.Messages) as string;
			if (oldMessages == null)
				oldMessages = string.Empty;
			// AppendLine adds Environment.NewLine after each entry. For example, an existing "A" +
			// newline followed by "B" gives "A", newline, "B", newline.
			var sbMessages = new StringBuilder(oldMessages);
			sbMessages.AppendLine(message);
			secRow.SetValue(TAFeedField.Messages, sbMessages.ToString());

			oldMessages = secRow.GetValue(TAFeedField.MessagesTimes) as string;
			if (oldMessages == null)
				oldMessages = string.Empty;
			sbMessages = new StringBuilder(oldMessages);
			sbMessages.AppendLine(t.ToString(MessageTimeFormat));
			secRow.SetValue(TAFeedField.MessagesTimes, sbMessages.ToString());
		
			oldMessages = secRow.GetValue(TAFeedField.MessageNumbers) as string;
			if (oldMessages == null)
				oldMessages = string.Empty;
			sbMessages = new StringBuilder(oldMessages);
			sbMessages.AppendLine(m.MessageNumber.ToString());
			secRow.SetValue(TAFeedField.MessageNumbers, sbMessages.ToString());

			secRow.SetValue(TAFeedField.UpdateTime, t);
			this.EndUpdate(secRow); // feed 
		}

		/// <summary>
		/// Copies option expiry data onto the underlying asset's row. Unlike the message handlers,
		/// it uses FindSecRow, so an unknown underlying is logged and skipped rather than created.
		/// </summary>
		void HandleFPMessage(FPMessage m, DateTime t)
		{
			HashSet<SecRow> modifiedRows = new HashSet<SecRow>();
			var symbol = this.GetSecurityIDFromAsset(m.UnderlyingAssetID, m.UnderlyingAssetType);
			// A security ID of 0 means the asset ID and type pair has no mapping.
			if (symbol == 0)
			{
				AceLogger.WriteError("K300: FP - no Underlying Asset ID found for {0}:{1}", m.UnderlyingAssetID, m.UnderlyingAssetType);
				return;
			}

			var secRow = this.FindSecRow(symbol);
			if (secRow == null)
			{
				AceLogger.WriteError("K300: FP - Underlying Asset ID {0} does not exist", symbol);
				return;
			}

			secRow.StartUpdate(symbol);
			secRow.SetValue(TAFeedField.OptionExpirationDate, m.ExpirationDate);
			secRow.SetValue(TAFeedField.OptionFinalPriceAtExpiration, m.FinalPriceAtExpiration);
			secRow.SetValue(TAFeedField.OptionMultFactor, m.MultFactor);

			EndUpdate(secRow);
		}

		/// <summary>
		/// Applies a trade-suspension status to every row whose UnderlyingAssetCode equals the
		/// message's code. Matching rows are collected first and updated afterwards, so m_SecDict
		/// is not modified while its keys are being enumerated.
		/// </summary>
		void HandleFUMessage(FUMessage m, DateTime t)
		{
			var secRowsDict = new Dictionary<int, SecRow>();
			foreach (var symbol in this.m_SecDict.Keys)
			{
				SecRow secRow;
				// A key can disappear between reading Keys and this lookup if RemoveItem runs in
				// parallel. Such a row is logged and skipped.
				if (! this.m_SecDict.TryGetValue(symbol, out secRow))
				{
					Lanralin.AceLogger.WriteError("K300 HandleFUMessage - item {0} removed?", symbol);
					continue;
				}
				var value = secRow.GetValue(TAFeedField.UnderlyingAssetCode);
				if (value != CoreResult.NotAvailable)
				{
					try
					{
						// The double cast unboxes the stored value as uint. A value boxed as any
						// other type throws, and the empty catch then skips that row.
						if ((int)(uint)value == m.UnderlyingAssetCode)
						{
							// With a positive m_Delay, a deep clone is updated instead of the
							// stored row, so the stored row itself is not changed by this update.
							if (m_Delay > 0)
							{
								secRow = secRow.DeepClone();
							}
							secRowsDict[symbol] = secRow;
						}
					}
					catch { }
				}
			}

			Logger.WriteInfo("K300 FUMessage: TradeSuspensionCode: {0} market: {1} UnderlyingAssetCode {2} Status:{3}. Found {4} assets to update",
				m.TradeSuspensionCode, m.MarketID, m.UnderlyingAssetCode, m.StatusOfUnderlyingAsset, secRowsDict.Count);
			foreach (var kvp in secRowsDict)
			{
				var symbol = kvp.Key;
				var secRow = kvp.Value;
				secRow.StartUpdate(symbol);
				secRow.SetValue(TAFeedField.MarketID, m.MarketID);
				secRow.SetValue(TAFeedField.SecStatusCode, m.StatusOfUnderlyingAsset);
				secRow.SetValue(TAFeedField.TradeSuspensionCode, m.TradeSuspensionCode);
				secRow.SetValue(TAFeedField.TradeSuspensionTime, m.TradeSuspensionTime);
				EndUpdate(secRow);

			}
		}

		/// <summary>
		/// Updates a currency row from a rate message. CodeTASE is looked up in m_CurrencyItems,
		/// and Item1 of the entry must parse as a uint symbol. Otherwise the message is logged and
		/// dropped.
		/// </summary>
		void HandleCRMessage(CRMessage m, DateTime t)
		{
			var currencyId = m.CodeTASE;
			Tuple<string, string, string> item = null;
			if (!this.m_CurrencyItems.TryGetValue(currencyId, out item))
			{
				Lanralin.AceLogger.WriteError("K300: CRMessage - currency {0} not found", currencyId);
				return;
			}

			var strSymbol = item.Item1;
			uint symbol = 0;
			if (! uint.TryParse(strSymbol, out symbol))
			{
				Lanralin.AceLogger.WriteError("K300: CRmessage - Invalid symbol {0} for {1}", strSymbol, currencyId);
				return;
			}

			var secRow = this.GetOrCreateSecRow(symbol);
			secRow.StartUpdate(symbol);
			secRow.SetValue(TAFeedField.CurrencyType, currencyId);

			string strCurrencyName = Hebrew.P2L(Hebrew.HebUnicodeTo7Bit(m.CurrencyName), true).Trim();
			// An already known name is kept. The name from the message only fills a row that has
			// none.
			if (secRow.GetValue(TAFeedField.name) == CoreResult.NotAvailable)
			{
				secRow.SetValue(TAFeedField.name, strCurrencyName);
			}
			secRow.SetValue(TAFeedField.CodeTase, m.CodeTASE);
			secRow.SetValue(TAFeedField.CodeBankIsr, m.CodeBankISR);

			// The previous Final becomes Base before the new Final is written. For example, a row
			// with Final 3.50 that receives 3.60 ends up with Base 3.50 and Final 3.60. On the
			// first message for a row, Base is left untouched.
			var oldFinal = secRow.GetValue(TAFeedField.Final);
			if (oldFinal != CoreResult.NotAvailable)
				secRow.SetValue(TAFeedField.Base, oldFinal);
		
			secRow.SetValue(TAFeedField.Final, m.Final);
			// Last is cleared so that a trade value from before this rate update is not read
			// together with the new Final.
			secRow.ClearValue(TAFeedField.Last);

			secRow.SetValue(TAFeedField.DateFinal, m.DateFinal);

			secRow.SetValue(TAFeedField.UpdateTime, t);
			this.EndUpdate(secRow); // feed 
		}

		/// <summary>
		/// Same append pattern as HandleVLMessage, but for the BreakingNews row and with four
		/// parallel fields. MessagesCompanyNumbers and MayaReportNumbers get one line per message,
		/// aligned with Messages and MessagesTimes.
		/// </summary>
		void Handle63Message(C63Message m, DateTime t)
		{
			var message = Lanralin.Hebrew.P2L(Hebrew.HebUnicodeTo7Bit(m.MessageBody), true).Trim();
			Lanralin.Logger.WriteInfo("K300: 63 message for {0}:{1} maya:{2}", m.CompanyNumber, message, m.MayaReportNumber);

			uint symbol;
			var key = new Tuple<MessagesType, int>(MessagesType.BreakingNews, 0);
			if (!m_MessagesSymbols.TryGetValue(key, out symbol))
				return;

			var secRow = this.GetOrCreateSecRow(symbol);
			secRow.StartUpdate(symbol);
			
			var oldMessages = secRow.GetValue(TAFeedField.Messages) as string;
			if (oldMessages == null)
				oldMessages = string.Empty;
			var sbMessages = new StringBuilder(oldMessages);
			sbMessages.AppendLine(message);
			secRow.SetValue(TAFeedField.Messages, sbMessages.ToString());

			oldMessages = secRow.GetValue(TAFeedField.MessagesTimes) as string;
			if (oldMessages == null)
				oldMessages = string.Empty;
			sbMessages = new StringBuilder(oldMessages);
			sbMessages.AppendLine(t.ToString(MessageTimeFormat));
			secRow.SetValue(TAFeedField.MessagesTimes, sbMessages.ToString());
		
			oldMessages = secRow.GetValue(TAFeedField.MessagesCompanyNumbers) as string;
			if (oldMessages == null)
				oldMessages = string.Empty;
			sbMessages = new StringBuilder(oldMessages);
			sbMessages.AppendLine(m.CompanyNumber.ToString());
			secRow.SetValue(TAFeedField.MessagesCompanyNumbers, sbMessages.ToString());

			oldMessages = secRow.GetValue(TAFeedField.MayaReportNumbers) as string;
			if (oldMessages == null)
				oldMessages = string.Empty;
			sbMessages = new StringBuilder(oldMessages);
			sbMessages.AppendLine(m.MayaReportNumber.ToString());
			secRow.SetValue(TAFeedField.MayaReportNumbers, sbMessages.ToString());

			secRow.SetValue(TAFeedField.UpdateTime, t);
			this.EndUpdate(secRow);
		}

		/// <summary>
		/// Opens an announcement sequence. The expected order is this 01 message, then TLVANN
		/// records, then a 99 message. A new 01 message replaces any unfinished sequence in
		/// m_CurrentAnnounce. The array has one slot per announced record.
		/// </summary>
		void Handle01Message(C01Message m, DateTime t)
		{
			Lanralin.Logger.WriteInfo("K300: 01 message for {0} - {1} records", m.MessageType, m.NumberOFRecords);
			m_CurrentAnnounce = new TLV_Announce(m.MessageType.ToString(), m.NumberOFRecords.ToString(), string.Empty);
			m_CurrentAnnounce.MsgsArray = new string[(int)m.NumberOFRecords];
		}

		/// <summary>
		/// Stores one announcement record in the open sequence. A record with no open sequence is
		/// ignored. A type mismatch or out-of-range record number discards the whole sequence.
		/// </summary>
		void HandleTLVANNMessage(TLV_Announce m, DateTime t)
		{
			if (m_CurrentAnnounce == null)
			{
				Lanralin.AceLogger.WriteError("K300: TLVANN message is unexpected {0}:{1}", m.MessageType, m.MessageNum);
				return;
			}
			if (m_CurrentAnnounce.MessageType != m.MessageType)
			{
				Lanralin.AceLogger.WriteError("K300: TLVANN message type mismatch {0}:{1}", m_CurrentAnnounce.MessageType, m.MessageType);
				m_CurrentAnnounce = null;
				return;
			}
			// MessageNum is 1-based. For example, with 3 slots MessageNum 3 fills index 2, and
			// MessageNum 4 fails the check because 3 <= 3.
			if (m_CurrentAnnounce.MsgsArray.Length <= m.MessageNum - 1)
			{
				Lanralin.AceLogger.WriteError("K300: TLVANN message {0} is out of range {1}:{2}", m.MessageType, m.MessageNum, m_CurrentAnnounce.MsgsArray.Length);
				m_CurrentAnnounce = null;
				return;
			}
            // 2020-01-26 m.AnnounceBody gets langauges flip and results can be various encoding - we need non-Unicode hebrew, then convert
            var message = Lanralin.Hebrew.P2L(Hebrew.HebUnicodeTo7Bit(m.AnnounceBody), true).Trim();			
			// A slot whose record never arrives stays null in the array.
			m_CurrentAnnounce.MsgsArray[m.MessageNum - 1] = message;
		}

		/// <summary>
		/// Closes the sequence opened by Handle01Message. If a row is configured for (Announce,
		/// message type), the collected array is published to that row and passed to
		/// UpdateDailyIndexes.
		/// </summary>
		void Handle99Message(C99Message m, DateTime t)
		{
			Lanralin.Logger.WriteInfo("K300: 99 message for {0} - {1} records", m.MessageType, m.NumberOFRecords);
			if (m_CurrentAnnounce == null)
			{
				Lanralin.AceLogger.WriteError("K300: 99 message for {0} is unexpected", m.MessageType);
				return;
			}
			if (m_CurrentAnnounce.MessageType != m.MessageType)
			{
				Lanralin.AceLogger.WriteError("K300: 99 message type mismatch {0}:{1}", m_CurrentAnnounce.MessageType, m.MessageType);
				m_CurrentAnnounce = null;
				return;
			}

			uint symbol = 0;
			var key = new Tuple<MessagesType, int>(MessagesType.Announce, (int) m_CurrentAnnounce.MessageType);
			if (m_MessagesSymbols.TryGetValue(key, out symbol))
			{
				var secRow = this.GetOrCreateSecRow(symbol);
				secRow.StartUpdate(symbol);
				secRow.SetValue(TAFeedField.Announce, m_CurrentAnnounce.MsgsArray);
				secRow.SetValue(TAFeedField.UpdateTime, t);
				this.EndUpdate(secRow);

				UpdateDailyIndexes(symbol, m_CurrentAnnounce.MsgsArray);
			}
			// The sequence is cleared whether or not a row was configured, so announcements of an
			// unconfigured type are dropped.
			m_CurrentAnnounce = null;
		}

		/// <summary>
		/// Returns the single row configured under (MayaReports, 0), creating it when needed.
		/// Returns null and logs when no symbol is configured. Every Maya handler goes through this
		/// method.
		/// </summary>
		SecRow GetMayaSecRow()
		{
			uint symbol = 0;
			var key = new Tuple<MessagesType, int>(MessagesType.MayaReports, 0);
			if (!m_MessagesSymbols.TryGetValue(key, out symbol))
			{
				Lanralin.AceLogger.WriteError("K300: no seccode for MAYA reports defined in K300Tables.ace");
				return null;
			}

			return this.GetOrCreateSecRow(symbol, true);
		}

		/// <summary>
		/// Finds or creates the MayaReport for a report number in the list held by the Maya row.
		/// The list itself is created lazily and stored on the row on first use. The HC, HD and HE
		/// handlers all edit the object returned here, in whatever order they arrive.
		/// </summary>
		MayaReport GetMayaReport(uint report_num)
		{
			var secRow = GetMayaSecRow();
			if (secRow == null)
				return null;

			var reportsList = secRow.GetValue(TAFeedField.MayaReportsList) as MayaReportList;
			if (reportsList == null)
			{
				reportsList = new MayaReportList();
				secRow.SetValue(TAFeedField.MayaReportsList, reportsList);
			}

			// The lock on the list instance makes the search and the add one step. Two messages
			// for the same new report number therefore cannot both add an entry. The search is
			// linear in the number of stored reports.
			lock (reportsList)
			{
				foreach (var r in reportsList)
				{
					if (r.ReportNum == report_num)
					{
						return r;
					}
				}
				// not found - add it
				var report = new MayaReport(report_num);
				reportsList.Add(report);
				return report;
			}
		}

		/// <summary>
		/// Fills the header part of a report. Only UpdateTime is touched on the row, without the
		/// StartUpdate/EndUpdate pair used by HandleHEMessage.
		/// </summary>
		void HandleHCMessage(HCMessage m, DateTime t)
		{
			Lanralin.Logger.WriteVerbose("Maya HC message {0} for {1}", m.ReportNum, m.CompanyID);
			
			var report = this.GetMayaReport(m.ReportNum);
			if (report == null)
				return;
			report.CompanyID = m.CompanyID;
			report.Library = m.Library?.Trim();
			report.IsPDF = m.IsPDF;
			report.FilesNum = m.FilesNum;

			var secRow = this.GetMayaSecRow();
			if (secRow != null)
			{
				secRow.SetValue(TAFeedField.UpdateTime, t);
			}
		}

		void HandleHDMessage(HDMessage m, DateTime t)
		{
			Lanralin.Logger.WriteVerbose("Maya HD message {0} : {1}", m.ReportNum, m.ReportCaption);
			
			var report = this.GetMayaReport(m.ReportNum);
			if (report == null)
				return;
			report.Caption = Lanralin.Hebrew.P2L(Hebrew.HebUnicodeTo7Bit(m.ReportCaption), true).Trim();
		}

		/// <summary>
		/// Fills flags and codes of a report and then pushes the Maya row through an update.
		/// </summary>
		void HandleHEMessage(HEMessage m, DateTime t)
		{
			Lanralin.Logger.WriteVerbose("Maya HE message {0} for {1}", m.ReportNum, m.CompanyID);
			
			var report = this.GetMayaReport(m.ReportNum);
			if (report == null)
				return;

			// CompanyID 0 means no earlier message has set it. A different nonzero ID rejects the
			// message, leaving the report unchanged.
			if (report.CompanyID == 0)
				report.CompanyID = m.CompanyID;
			else if (report.CompanyID != m.CompanyID)
			{
				Lanralin.AceLogger.WriteError("K300: HE message company ID mismatch {0}:{1} for recordNum {2}", report.CompanyID, m.CompanyID, m.ReportNum);
				return;
			}

			report.IsImportant = m.IsImportant;
			report.IsTradingStopped = m.IsTradingStopped;
			report.CodesList = m.CodesList?.TrimEnd();

			var secRow = this.GetMayaSecRow();
			if (secRow != null)
			{
				uint symbol = 0;
				var key = new Tuple<MessagesType, int>(MessagesType.MayaReports, 0);
				if (!m_MessagesSymbols.TryGetValue(key, out symbol))
				{
					Lanralin.AceLogger.WriteError("K300: no seccode for MAYA reports but got SecRow!?");
					symbol = 0;
				}
				// StartUpdate and EndUpdate run only with a valid symbol. Without one, only
				// UpdateTime is set.
				if (symbol != 0)
					secRow.StartUpdate(symbol);
				secRow.SetValue(TAFeedField.UpdateTime, t);

				var resultsList = secRow.GetValue(TAFeedField.MayaReportsList) as MayaReportList;
				if (resultsList != null)
				{
					// The same list object is written back, so MayaReportsList is part of this
					// update even though its contents were changed in place.
					secRow.SetValue(TAFeedField.MayaReportsList, resultsList);
				}
				if (symbol != 0)
					this.EndUpdate(secRow, true);
			}
		}

		/// <summary>
		/// Runs on the spider's callback and only queues the record for processing elsewhere. The
		/// record is enqueued before the size check, so it is kept even when the spider is paused.
		/// The wake event is set on every call.
		/// </summary>
		private void m_Spider_OnSpiderMessage(SpiderComm s, SpiderRecord sr)
		{
			m_MsgQ.Enqueue(sr);
			if (m_MsgQ.Count > MaxMessagesQueued)
			{
				m_Spider.Pause();
				Lanralin.AceLogger.WriteError("K300: Spider paused because of too many records in Q {0}", m_MsgQ.Count);
			}
			m_QueueWakeEvent.Set();
		}

		private void m_Spider_OnSpiderFatalError(SpiderComm s, string err_msg)
		{
			Lanralin.AceLogger.WriteError("Spider Fatal Error: {0}", err_msg);
		}

		/// <summary>
		/// Maps an Item and Field to the string-based GetData. A missing item or field yields
		/// InvalidParameters. A missing context passes a null context ID.
		/// </summary>
		public override object GetData(string userId, Item item, Field f, Context context = null)
		{
			if (item == null || f == null)
				return CoreResult.InvalidParameters;

			var contextId = context == null ? null : context.Symbol;
			return this.GetData(item.Symbol, f.Symbol, contextId);
		}

		public override bool SetData(string value, string userId, Item item, Field f, Context context = null)
		{
			if (item == null || f == null)
				return false;

			var contextId = context == null ? null : context.Symbol;
			return this.SetData(item.Symbol, f.Symbol, contextId, value);
		}

		/// <summary>
		/// A null item clears every row. Otherwise the symbol must parse as int and be present in
		/// m_SecDict for the call to return true.
		/// </summary>
		public override bool RemoveItem(Item item)
		{
			if (item == null)
			{
				this.m_SecDict.Clear();
				return true;
			}

			int seccode = 0;
			if (!int.TryParse(item.Symbol, out seccode))
				return false;

			SecRow row = null;
			if (!this.m_SecDict.TryRemove(seccode, out row))
				return false;

			return true;
		}

		/// <summary>
		/// "lasttrade" is an alias for "last". Any ID not in m_IdToEnumDict maps to Unknown, which
		/// callers treat as not found.
		/// </summary>
		internal static TAFeedField GetTAFeedField(string fieldid)
		{
			if (fieldid == "lasttrade")
				fieldid = "last";
			TAFeedField f;
			if (! m_IdToEnumDict.TryGetValue(fieldid, out f))
				return TAFeedField.Unknown;
			return f;
		}

		public override object GetTrades(string itemid)
		{
			return m_K300Trades.GetTrades(itemid);
		}

		public object GetOtcTrades(string itemid)
		{
			return m_K300OTCTrades.GetTrades(itemid);
		}
        /// <summary>
        /// "otc" selects the OTC trades store, and every other value, including null, selects the
        /// regular store. An item whose trades object is not a Trades ends up as a null entry in
        /// the returned array.
        /// </summary>
        public override Trades[] GetAllTrades(string type)
        {
            K300TradesBase K300Trades;
            if (type == "otc")
            {
                K300Trades = m_K300OTCTrades;
            }
            else
            {
                K300Trades = m_K300Trades;
            }

            var items = K300Trades.GetAllItems();
            var etas = new List<Trades>();
            foreach(var item in items)
            {
                etas.Add(K300Trades.GetTrades(item) as Trades);
            }
            return etas.ToArray();
        }

		/// <summary>
		/// Reads one field of one OTC trade. num counts back from the end of the list: with 5
		/// entries, num 1 reads index 4 and num 5 reads index 0. A num outside 1..Count, or an
		/// unknown field, yields InvalidParameters.
		/// </summary>
		private object GetOtcTradeData(string itemid, string snum, string field)
		{
			var obj = m_K300OTCTrades.GetTrades(itemid) as Trades;
			if (obj == null)
				return CoreResult.InternalError;

			int num = 0;
			if (! int.TryParse(snum, out num) || num < 1 || num > obj.Count)
				return CoreResult.InvalidParameters;

			var entry = obj[obj.Count-num] as K300OTCTradeInfo;
			if (entry == null)
				return CoreResult.InternalError;

			switch (field)
			{
				case "time": return entry.Time;
				case "rate": return entry.Rate;
				case "volume": return entry.Volume;
				case "max": return entry.Maxed;
			}
			return CoreResult.InvalidParameters;
		}

		/// <summary>
		/// Computes statistics over all OTC trades of an item in one pass. The MinValue/MaxValue
		/// starting values stay in place only when there are no entries, and then yield NoValue. An
		/// entry that is not a K300OTCTradeInfo aborts the whole call with InternalError.
		/// </summary>
		private object GetOtcStatsData(string itemid, string field)
		{
            var obj = m_K300OTCTrades.GetTrades(itemid) as Trades;
			if (obj == null)
				return CoreResult.InternalError;

			var max_rate = double.MinValue;
			var min_rate = double.MaxValue;
			var max_volume = double.MinValue;
			var min_volume = double.MaxValue;
			var max_value = double.MinValue;
			var min_value = double.MaxValue;
			var total_vol = 0.0;
			var total_value = 0.0;

			for (int i=0; i < obj.Count; i++)
			{
				var entry = obj[i] as K300OTCTradeInfo;
				if (entry == null)
					return CoreResult.InternalError;
				// Rate is divided by 100 to get the money value. For example, volume 1000 at rate
				// 98.5 gives 985.
				var value = entry.Volume * entry.Rate/100;

				if (entry.Rate > max_rate)
					max_rate = entry.Rate;
				if (entry.Rate < min_rate)
					min_rate = entry.Rate;

				if (entry.Volume > max_volume)
					max_volume = entry.Volume;
				if (entry.Volume < min_volume)
					min_volume = entry.Volume;

				if (value > max_value)
					max_value = value;
				if (value < min_value)
					min_value = value;

				total_vol += entry.Volume;
				total_value += value;
			}

			switch (field)
			{
				case "count": return obj.Count;
				case "high": if (max_rate != double.MinValue) return max_rate; return CoreResult.NoValue;
				case "low": if (min_rate != double.MaxValue) return min_rate; return CoreResult.NoValue;
				case "maxvol": if (max_volume != double.MinValue) return max_volume; return CoreResult.NoValue;
				case "minvol": if (min_volume != double.MaxValue) return min_volume; return CoreResult.NoValue;
				case "maxvalue": if (max_value != double.MinValue) return max_value; return CoreResult.NoValue;
				case "minvalue": if (min_value != double.MaxValue) return min_value; return CoreResult.NoValue;
				case "totalvol": return total_vol;
				case "totalvalue": return total_value;
				// The average is volume-weighted. For example, 1000 at rate 100 and 3000 at 98
				// give values 1000 and 2940, so 3940 * 100 / 4000 = 98.5. Total volume under
				// 0.000001 yields NoValue, which avoids dividing by zero.
				case "average": if (total_vol < 0.000001) return CoreResult.NoValue; return (total_value * 100) / total_vol;
				case "avgvol": if (obj.Count == 0) return CoreResult.NoValue; return (total_vol / obj.Count);
				case "avgvalue": if (obj.Count == 0) return CoreResult.NoValue; return (total_value / obj.Count);
			}
			return CoreResult.InvalidParameters;
		}

		/// <summary>
		/// Resolves a field in a fixed order: special internal and trade-derived names first, then
		/// otc_ fields, message pages and sec_type_code, and only then the TAFeedField lookup on
		/// the row. A new special name must be checked before GetTAFeedField, or it returns
		/// NotFound.
		/// </summary>
		private object GetData(string itemid, string fieldid, string contextid = null)
		{
			if (fieldid !=  null && fieldid.StartsWith("_", StringComparison.Ordinal))
				fieldid = fieldid.Remove(0,1); // ignore underscores at the beginning of fieldid

			if (fieldid == "trades_internal_")	// fields starting with _ (just one underscore) are intentionally non-standard internal fields.
				return this.GetTrades(itemid);
			if (fieldid == "trades_otc_internal_")	// fields starting with _ (just one underscore) are intentionally non-standard internal fields.
				return this.GetOtcTrades(itemid);

			if (fieldid == "sumjumbovalue2sec" || fieldid == "maxvalue2sec" || fieldid == "registered_trades" || fieldid == "sumblockvalue2sec")
				return base.GetTradesData(itemid, fieldid, contextid);

			// handle otc_ fields here
			if (fieldid !=  null && fieldid.StartsWith("otc_", StringComparison.Ordinal))
			{
				if (fieldid.StartsWith("otc_stat_"))
					return GetOtcStatsData(itemid, fieldid.Substring("otc_stat_".Length));

				if (fieldid == (rx)"^otc_(\\d+)_")
					return GetOtcTradeData(itemid, rx.D1, rx.Post);
			}

			if (fieldid == "messages_internal_")	// fields starting with _ (just one underscore) are intentionally non-standard internal fields.
			{
				return this.GetInfoPage(itemid);
			}

			if (fieldid == "msggroup_internal_")	// fields starting with _ (just one underscore) are intentionally non-standard internal fields.
				return this.GetMsgGroup(itemid);

			if (fieldid == "sec_type_code")			// LANRALIN fields handling that are not in K300 Tase manual
				return GetItemM2kTypeCode(itemid);

			if (fieldid == "lasttrade")
				fieldid = "last";

			var taf = GetTAFeedField(fieldid);
			if (taf == TAFeedField.Unknown)
				return CoreResult.NotFound;

			int sec_code = 0;
			if (! int.TryParse(itemid, out sec_code))
				return CoreResult.NotFound;

			if (taf == TAFeedField.name || taf == TAFeedField.names_full)
			{
				// For name fields, names from m_ItemNames take precedence over the row. An empty
				// result falls through to the row value.
				var names = taf == TAFeedField.name ? m_ItemNames.GetName(itemid) : m_ItemNames.GetAllNames(itemid);
				if (! String.IsNullOrEmpty(names))
					return names;
			}

			SecRow secRow = null;
			if (!m_SecDict.TryGetValue(sec_code, out secRow))
				return CoreResult.NotFound;

			var v = secRow.GetValue(taf);
			// When the row has no name, the name@@aocdb value is tried first. For names_full,
			// short_name@@aocdb is appended after a comma. NameHeb is the last fallback.
			if (v == CoreResult.NotAvailable)
			{
				if (taf == TAFeedField.name || taf == TAFeedField.names_full)
				{
					// name in TA is usually English, but also there is omission on other LANRALIN consumers such as splash
					// so let's try a few
					var name = CoreServer.GetData("", itemid, "name@@aocdb") as string;
					if (! String.IsNullOrEmpty(name))
						v = name;
					else
						v = secRow.GetValue(TAFeedField.name);

					if (taf == TAFeedField.names_full)
					{
						var short_name = CoreServer.GetData("", itemid, "short_name@@aocdb") as string;
						if (! String.IsNullOrEmpty(short_name))
						{
							v = (string)v + "," + short_name;
						}
					}
                    if (v == CoreResult.NotAvailable)
                    {
                        v = secRow.GetValue(TAFeedField.NameHeb);
                    }

				}
			}

			// Doubles are scaled by the field's Multiplier on read, and SetData divides by the
			// same factor. For example, with Multiplier 0.01, a stored 12345 reads as 123.45.
			if (v is double)
			{
				var k300f = m_FieldsManager.GetField(taf);
				if (k300f != null && k300f.Multiplier != 1)
				{
					v = k300f.Multiplier * (double) v;
				}
			}

			return v;
		}

		/// <summary>
		/// Writes a string value into an existing row, converted to the field's declared type. An
		/// unknown field, non-numeric item ID, missing row or missing field definition returns
		/// false, and nothing is written.
		/// </summary>
		private bool SetData(string itemid, string fieldid, string contextid, string value)
		{
			TAFeedField taf = GetTAFeedField(fieldid);
			if (taf == TAFeedField.Unknown)
				return false;

			int sec_code = 0;
			if (!int.TryParse(itemid, out sec_code))
				return false;

			SecRow secRow = null;
			if (!m_SecDict.TryGetValue(sec_code, out secRow))
				return false;

			var k300f = this.m_FieldsManager.GetField(taf);
			if (k300f == null)
				return false;

			object newValue = base.ConvertToType(value, k300f.DataType);
			
			// there are cases where messages are reset in the Spider. Without this hack, other peers get misleading messages for the symbols and such per default behaviour elsewhere
			if (value != null && CoreResult.IsCoreError(value) && value == (rx_i)"^!error!nof!")
				newValue = CoreResult.NotFound;

			// This is the inverse of the scaling in GetData, so a value read and written back is
			// stored unchanged. The check on the multiplier's size keeps the division away from
			// zero.
			if (newValue is Double && k300f != null && k300f.Multiplier != 1 && Math.Abs(k300f.Multiplier) > 0.000001)
			{
				newValue = (Double) newValue/k300f.Multiplier;
			}

			secRow.StartUpdate(sec_code);
			secRow.SetValue(taf, newValue, false);
			EndUpdate(secRow, false);

			return true;
		}

		/// <summary>
		/// Builds a display name for an option from its exchange symbol and English name. Returns
		/// null when the symbol does not match the expected pattern. When only the English name
		/// fails to match, the name is built from the symbol alone, with "W" and the symbol's
		/// second part taken as strike and year.
		/// </summary>
		private string FixOptionName(uint seccode, string taseSymbol, string taseName)
		{
			// get assets from Tase symbol
			if (taseSymbol != (rx)@"^\s*(\w\w)([\d*])([A-Z])([\d.]*)\s*$")
			{
				Lanralin.Logger.WriteWarning("k300 SetOptionName failed for Tase symbol {0}", taseSymbol);
				return null;
			}
			var assetRights = rx.D1;
			var _quotedMonthOrTerm = rx.D2; // for Term detection
			var quotedMonth = rx.D3;
			var quotedStrike = rx.D4;

			string strike;
			string year;

			// set strike and maturity from Tase english name
			if (taseName != (rx)@"^\s*([\w*]\w\w)-([CPF])([\d.]*)([MWVABCDEF])(\d)(\d\d)\s*$")
			{
				Lanralin.Logger.WriteWarning("k300 SetOptionName failed for Tase eng name {0}  -- using only symbol", taseName);
				strike = "W";
				year = _quotedMonthOrTerm;
			}
			else
			{
				strike = rx.D4;
				year = rx.D5;
				if (strike != "M")
				{
						var assetDic = new Dictionary<string, string>{ { "T", "TA" }, { "D", "DL" } };

						// A letter-digit asset code has its letter expanded: T becomes TA and D
						// becomes DL. Other letters are left as they are.
						assetRights = Regex.Replace(assetRights,
							$@"^(\w)\d$",
							match => {
								return match.Groups.Count > 0 && assetDic.ContainsKey(match.Groups[1].Value) ? assetDic[match.Groups[1].Value] : match.Value;
							});
				}
			}

			// LANRALIN string replacements (set long financial asset and index strings)
			var contract = assetRights
				.Replace("TA", "")
				.Replace("DL", "$")
				.Replace("MC", "7")
				.Replace("BK", "b")
				.Replace("EU", "e")
				.ToLower();

			// strike type
			string oldStrike;
			// Y and Z mark term contracts. Z gives a put and Y a call, and the month part is
			// replaced by strike and year joined with "-".
			if (quotedMonth == (rx)"^[YZ]$")
			{
				if (quotedMonth == "Z")
					oldStrike = "P";
				else
					oldStrike = "C";
				quotedMonth = strike + "-" + year; // europe term format
			}
			else
			{
				oldStrike = "C";
				// Letters A to L are call months and M to X are put months, both counted from
				// January. For example, 'C' gives index 2, so the month is "MAR" (call), and 'O'
				// gives 'O' - 'M' = 2, so the month is "MAR" (put).
				var monthIndex = quotedMonth[0] - 65;
				if (quotedMonth == (rx)"^[M-X]$")
				{
						oldStrike = "P";
						monthIndex = quotedMonth[0] - 77;
				}
				quotedMonth = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(monthIndex + 1).ToUpper();
			}

			// A call with no quoted strike is marked F instead of C.
			if (oldStrike == "C" && string.IsNullOrEmpty(quotedStrike))
				oldStrike = "F";


			if (!string.IsNullOrEmpty(quotedStrike))
				quotedStrike = quotedStrike + " ";

			quotedStrike = quotedStrike - (rx)"^0+(\\d)" / "$1"; 

			// The parts are joined into one string. For example, contract "$", type "P", strike
			// "1500 " and month "MAR" give "$P 1500 MAR".
			var optionName = $@"{contract}{oldStrike} {quotedStrike}{quotedMonth}";

			return optionName;
		}

		/// <summary>
		/// Maps the item's ItemType to an M2KGroupTypeCode. Equity, Future and CDS share
		/// StockGroup. An unknown item or an unmapped type yields 0.
		/// </summary>
		private int GetItemM2kTypeCode(string itemid)
		{
			// derive LANRALIN standard m2k type code from k300 grouptype
			var itemInfo = GetItemInfo("", itemid);
			if (itemInfo == null)
				return 0;
			
			switch (itemInfo.ItemType)
			{
				case ItemType.Index: return (int) M2KGroupTypeCode.IndexGroup;
				case ItemType.Option: return (int) M2KGroupTypeCode.OptionsGroup;
				case ItemType.IndustryGroup: return (int) M2KGroupTypeCode.IndustryGroup;
				case ItemType.Currency: return (int) M2KGroupTypeCode.CurrencyGroup;

				case ItemType.Bond: return (int) M2KGroupTypeCode.BondGroup;
				case ItemType.Equity:
				case ItemType.Future:
				case ItemType.CDS: return (int) M2KGroupTypeCode.StockGroup;

				case ItemType.OtherIndex: return (int) M2KGroupTypeCode.OtherIndex;

				case ItemType.ETF: return (int) M2KGroupTypeCode.ETFGroup;
				case ItemType.MiscList: return (int) M2KGroupTypeCode.MiscList;
			}

			return 0;
		}
		
		/// <summary>
		/// Any result of GetMsgGroup that is not a MsgGroup, such as an error code, is returned
		/// unchanged. Only a real group is converted to an info page.
		/// </summary>
		private object GetInfoPage(string itemid)
		{
			// keyword: MsgGroup
			var o = GetMsgGroup(itemid);
			var msgGroup = o as MsgGroup;
			if (msgGroup == null)
				return o;
			return msgGroup.ToInfoPage();
		}

	}
}
