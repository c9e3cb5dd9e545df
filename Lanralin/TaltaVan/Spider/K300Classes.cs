/*
 * Typed records built from raw text fields: a currency rate (CRMessage), a company message with
 * its earlier and current report numbers (C63Message), two record-count messages of identical
 * shape (C01Message and C99Message), and an announcement (TLV_Announce). All but TLV_Announce keep
 * their values in the base class's named, typed value store, while TLV_Announce uses plain public
 * fields. Numeric text goes through SpiderParser's helpers.
 */
using System;
using System.Net.Sockets;
using TaltaVan;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
	public class CRMessage : SpiderMessageBase
	{
		public Int32  CodeTASE
		{
			get { return (Int32) Get("CodeTASE"); }
			set { Set("CodeTASE", value, typeof(Int32)); }
		}
		public Int32 CodeBankISR
		{
			get { return (Int32) Get("CodeBankISR"); }
			set { Set("CodeBankISR", value, typeof(Int32)); }
		}
		public String  CurrencyName
		{
			get { return (String) Get("CurrencyName"); }
			set { Set("CurrencyName", value, typeof(String)); }
		}
		public TASEDecimalBase Final
		{
			get { return (TASEDecimalBase) Get("Final"); }
			set { Set("Final", value, typeof(TASEDecimalBase)); }
		}
		public DateTime  DateFinal
		{
			get { return (DateTime) Get("DateFinal"); }
			set { Set("DateFinal", value, typeof(DateTime)); }
		}
		/// <summary>
		/// Both codes are signed Int32 here, unlike the unsigned identifiers in the other records,
		/// and the rate text goes to TASEDecimalBase unchanged.
		/// </summary>
		internal CRMessage (String codeTASE,
								String codeBankIsr,
								String currencyName,
								String final,
								String dateFinal)
			: base()
		{
			CodeTASE = SpiderParser.ParseInt32(codeTASE);
			CodeBankISR = SpiderParser.ParseInt32(codeBankIsr);
			CurrencyName = currencyName;
			Final = new TASEDecimalBase(final);
			// Expects day/month/four-digit year in invariant culture; text that does not match
			// yields DateTime.MinValue.
			DateTime dt = DateTime.MinValue; DateTime.TryParseExact(dateFinal, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dt);
			DateFinal = dt;
		}
	}
	public class C63Message : SpiderMessageBase
	{
		public UInt32  CompanyNumber
		{
			get { return (UInt32) Get("CompanyNumber"); }
			set { Set("CompanyNumber", value, typeof(UInt32)); }
		}
		public String  MessageBody
		{
			get { return (String) Get("MessageBody"); }
			set { Set("MessageBody", value, typeof(String)); }
		}
		public UInt32 OldMayaReportNumber
		{
			get { return (UInt32) Get("OldMayaReportNumber"); }
			set { Set("OldMayaReportNumber", value, typeof(UInt32)); }
		}
		public UInt32 MayaReportNumber
		{
			get { return (UInt32) Get("MayaReportNumber"); }
			set { Set("MayaReportNumber", value, typeof(UInt32)); }
		}
		
		internal C63Message (String companyNum,
								String nu,
								String body,
								String oldReportNum,
								String reportNum)
			: base()
		{
			CompanyNumber = SpiderParser.ParseUInt32(companyNum);
			MessageBody = body;
			OldMayaReportNumber = SpiderParser.ParseUInt32(oldReportNum);
			MayaReportNumber = SpiderParser.ParseUInt32(reportNum);
		}
	}
	/// <summary>
	/// Carries a message type and a record count; C99Message below has the same fields and the same
	/// parsing.
	/// </summary>
	public class C01Message : SpiderMessageBase
	{
		public UInt32  MessageType
		{
			get { return (UInt32) Get("MessageType"); }
			set { Set("MessageType", value, typeof(UInt32)); }
		}
		public UInt32 NumberOFRecords
		{
			get { return (UInt32) Get("NumberOFRecords"); }
			set { Set("NumberOFRecords", value, typeof(UInt32)); }
		}
		internal C01Message (String sMessageType,
							String sRecordsNum)
			: base()
		{
			// MessageType is kept as a number parsed from the text, not as the raw string.
			MessageType = SpiderParser.ParseUInt32(sMessageType);
			NumberOFRecords = SpiderParser.ParseUInt32(sRecordsNum);
		}
	}
	public class C99Message : SpiderMessageBase
	{
		public UInt32  MessageType
		{
			get { return (UInt32) Get("MessageType"); }
			set { Set("MessageType", value, typeof(UInt32)); }
		}
		public UInt32 NumberOFRecords
		{
			get { return (UInt32) Get("NumberOFRecords"); }
			set { Set("NumberOFRecords", value, typeof(UInt32)); }
		}
		internal C99Message (String sMessageType,
							String sRecordsNum)
			: base()
		{
			MessageType = SpiderParser.ParseUInt32(sMessageType);
			NumberOFRecords = SpiderParser.ParseUInt32(sRecordsNum);
		}
	}
	public class TLV_Announce : SpiderMessageBase
	{
		/// <summary>
		/// Unlike the classes above, these are plain public fields, not values routed through Get
		/// and Set.
		/// </summary>
		public UInt32 MessageType;
		public UInt32 MessageNum;
		/// <summary>
		/// The empty-string initializer runs before the constructor body, which then replaces it
		/// with the given body text.
		/// </summary>
		public String AnnounceBody = String.Empty;
		/// <summary>
		/// No constructor assigns MsgsArray, so it stays null until a caller sets it.
		/// </summary>
		public String[] MsgsArray;

		internal TLV_Announce (	String sMessageType,
								String sMsgNum,
								String body)
			: base()
		{
			MessageType = SpiderParser.ParseUInt32(sMessageType);
			MessageNum = SpiderParser.ParseUInt32(sMsgNum);
			AnnounceBody = body;
		}

	}
}
