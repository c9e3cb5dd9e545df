/*
 * Keeps one VT trade record in the base class's named, typed value store: market, security, last
 * trade price and time, percent change and yield, volumes, trade count, a coordinated-trade flag
 * and a retransmission code. The internal constructor parses raw text fields, the public one takes
 * typed values, and Serialize writes the fixed-width ASCII record laid out in its summary. A trade
 * time that fails to parse is kept as DateTime.MinValue and written out as spaces.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Globalization;
using TaltaVan;
using TaltaVan.Types;
using TaltaVan.Spider;


namespace TaltaVan.Spider
{
	public class VTMessage : SpiderMessageBase
	{
		public String MarketID
		{
			get { return (String) Get("MarketID"); }
			set { Set("MarketID", value, typeof(String)); }
		}
		public UInt32 SecurityID
		{
			get { return (UInt32) Get("SecurityID"); }
			set { Set("SecurityID", value, typeof(UInt32)); }
		}
		public TASEDecimalPrice LastTradePrice
		{
			get { return (TASEDecimalPrice) Get("LastTradePrice"); }
			set { Set("LastTradePrice", value, typeof(TASEDecimalPrice)); }
		}
		public DateTime LastTradeTime
		{
			get { return (DateTime) Get("LastTradeTime"); }
			set { Set("LastTradeTime", value, typeof(DateTime)); }
		}
		public TASEDecimalChangePrice PercentChange
		{
			get { return (TASEDecimalChangePrice) Get("PercentChange"); }
			set { Set("PercentChange", value, typeof(TASEDecimalChangePrice)); }
		}
		public TASEDecimalChangePrice PercentYield
		{
			get { return (TASEDecimalChangePrice) Get("PercentYield"); }
			set { Set("PercentYield", value, typeof(TASEDecimalChangePrice)); }
		}
		public TASEDecimalPrice LastTradeVolume
		{
			get { return (TASEDecimalPrice) Get("LastTradeVolume"); }
			set { Set("LastTradeVolume", value, typeof(TASEDecimalPrice)); }
		}
		public TASEDecimalPrice TotalVolume
		{
			get { return (TASEDecimalPrice) Get("TotalVolume"); }
			set { Set("TotalVolume", value, typeof(TASEDecimalPrice)); }
		}
		public TASEDecimalPrice TotalMonetaryVolume
		{
			get { return (TASEDecimalPrice) Get("TotalMonetaryVolume"); }
			set { Set("TotalMonetaryVolume", value, typeof(TASEDecimalPrice)); }
		}
		public TASEDecimalPrice NumberOfTrades
		{
			get { return (TASEDecimalPrice) Get("NumberOfTrades"); }
			set { Set("NumberOfTrades", value, typeof(TASEDecimalPrice)); }
		}
		public String CoordinatedTradeIndicator
		{
			get { return (String) Get("CoordinatedTradeIndicator"); }
			set { Set("CoordinatedTradeIndicator", value, typeof(String)); }
		}
		public TASERetransmissionCode Retransmission
		{
			get { return (TASERetransmissionCode) Get("Retransmission"); }
			set { Set("Retransmission", value, typeof(TASERetransmissionCode)); }
		}

		//Constructor
		public VTMessage() : base()
		{
			// Gives the two string fields and the retransmission code non-null starting values;
			// the numeric and price properties are left to the base class.
			MarketID = string.Empty;
			Retransmission = new TASERetransmissionCode();
			CoordinatedTradeIndicator = string.Empty;
		}
		internal VTMessage(	String MarketID,
							String SecurityID,
							String LastTradePrice,
							String LastTradeTime,
							String PercentChange,
							String PercentYield,
							String LastTradeVolume,
							String TotalVolume,
							String TotalMonetaryVolume,
							String NumberOfTrades,
							String CoordinatedTradeIndicator,
							String Retransmission)
			: base()
		{
			this.MarketID                   = MarketID;
			// Blank or whitespace-only text gives 0; other text must parse as UInt32 or the
			// constructor throws.
			this.SecurityID                 = SecurityID.Trim().Length > 0 ? UInt32.Parse(SecurityID) : 0;
			this.LastTradePrice             = new TASEDecimalPrice(LastTradePrice);
			DateTime dt;
			// Expects a time of day with milliseconds, such as "09:30:15.250". Because the format
			// has no date, TryParseExact supplies today's date as the date part, and any mismatch
			// becomes DateTime.MinValue.
			if (!DateTime.TryParseExact(LastTradeTime, "HH:mm:ss.fff", null, DateTimeStyles.None, out dt))
				dt = DateTime.MinValue;
			this.LastTradeTime              = dt;
			this.PercentChange              = new TASEDecimalChangePrice(PercentChange);
			this.PercentYield               = new TASEDecimalChangePrice(PercentYield);
			this.LastTradeVolume            = new TASEDecimalPrice(LastTradeVolume);
			this.TotalVolume                = new TASEDecimalPrice(TotalVolume);
			this.TotalMonetaryVolume        = new TASEDecimalPrice(TotalMonetaryVolume);
			this.NumberOfTrades             = new TASEDecimalPrice(NumberOfTrades);
			this.CoordinatedTradeIndicator  = CoordinatedTradeIndicator;
			// The raw retransmission text goes to TASERetransmissionCode, which does its own
			// parsing.
			this.Retransmission             = new TASERetransmissionCode(Retransmission);
		}
		public VTMessage(	String MarketID,
							UInt32 SecurityID,
							TASEDecimalPrice LastTradePrice,
							DateTime LastTradeTime,
							TASEDecimalChangePrice PercentChange,
							TASEDecimalChangePrice PercentYield,
							UInt32 LastTradeVolume,
							UInt32 TotalVolume,
							UInt32 TotalMonetaryVolume,
							UInt32 NumberOfTrades,
							String CoordinatedTradeIndicator,
							String Retransmission)
			: base()
		{
			this.MarketID                   = MarketID;
			this.SecurityID                 = SecurityID;
			this.LastTradePrice             = LastTradePrice;
			this.LastTradeTime              = LastTradeTime;
			this.PercentChange              = PercentChange;
			this.PercentYield               = PercentYield;
			// UInt32 counts become prices through an explicit conversion from UInt32 that
			// TASEDecimalPrice declares.
			this.LastTradeVolume            = (TASEDecimalPrice)LastTradeVolume;
			this.TotalVolume                = (TASEDecimalPrice)TotalVolume;
			this.TotalMonetaryVolume        = (TASEDecimalPrice)TotalMonetaryVolume;
			this.NumberOfTrades             = (TASEDecimalPrice)NumberOfTrades;
			this.CoordinatedTradeIndicator  = CoordinatedTradeIndicator;
			// Retransmission arrives as text here too and is converted the same way as in the
			// internal constructor.
			this.Retransmission             = new TASERetransmissionCode(Retransmission);
		}
		
		/// <summary>
		/// Writes a fixed 107-byte ASCII record; each field has a fixed offset and width, and the
		/// offsets add up as 2+1+8+16+12+8+8+14+14+14+8+1+1 = 107.
		/// </summary>
		public byte[] Serialize()
		{
			const int size = 107;
			byte[] bytes = new byte[size];

			Encoding.ASCII.GetBytes("VT", 0, 2, bytes, 0);
			// MarketID's first char goes at 2, so it must not be empty or GetBytes throws.
			Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, bytes, 2);
			// Eight zero-padded digits at 3-10, so 1234 becomes "00001234".
			Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, bytes, 3);
			// PadLeft only lengthens a string, so a short price is right-aligned in 16 chars at
			// 11-26 and a longer one is cut to its first 16.
			Encoding.ASCII.GetBytes(LastTradePrice.ToString().PadLeft(16), 0, 16, bytes, 11);
			// MinValue stands for an unparsed time and is written as 12 spaces at 27-38; otherwise
			// the 12-char time with milliseconds fills the slot.
			if (LastTradeTime == DateTime.MinValue)
                Encoding.ASCII.GetBytes(String.Empty.PadLeft(12), 0, 12, bytes, 27);
			else
                Encoding.ASCII.GetBytes(LastTradeTime.ToString("HH:mm:ss.fff"), 0, 12, bytes, 27);
			// The two percentages are not padded, so each ToString result must be at least 8 chars
			// (39-46 and 47-54) or GetBytes throws.
			Encoding.ASCII.GetBytes(PercentChange.ToString(), 0, 8, bytes, 39);
			Encoding.ASCII.GetBytes(PercentYield.ToString(), 0, 8, bytes, 47);
			// The volume, total volume, monetary volume and trade count are right-aligned in 14,
			// 14, 14 and 8 chars, filling 55-104.
			Encoding.ASCII.GetBytes(LastTradeVolume.ToString().PadLeft(14), 0, 14, bytes, 55);
			Encoding.ASCII.GetBytes(TotalVolume.ToString().PadLeft(14), 0, 14, bytes, 69);
			Encoding.ASCII.GetBytes(TotalMonetaryVolume.ToString().PadLeft(14), 0, 14, bytes, 83);
			Encoding.ASCII.GetBytes(NumberOfTrades.ToString().PadLeft(8), 0, 8, bytes, 97);
			// Single flag chars at 105 and 106 close the record, so the last byte lands exactly at
			// size-1; an empty CoordinatedTradeIndicator makes GetBytes throw.
			Encoding.ASCII.GetBytes(CoordinatedTradeIndicator.ToString(), 0, 1, bytes, 105);
			Encoding.ASCII.GetBytes(Retransmission.ToString(), 0, 1, bytes, 106);

			return bytes;
		}

	}
}
