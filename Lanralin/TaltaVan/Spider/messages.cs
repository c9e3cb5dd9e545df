/*
 * Defines typed messages for several two-letter record kinds. Each keeps its fields in the
 * SpiderMessageBase property store through Get and Set, by field name and declared type. An
 * internal constructor turns raw text fields into typed values: blank numbers become zero, and
 * unparseable times or dates become DateTime.MinValue. Most kinds also have a public constructor
 * that takes already-typed values. FHMessage, VJMessage and VMMessage write themselves back out as
 * fixed-width ASCII records that start with their two-letter tag, with each field copied at a
 * fixed offset and width.
 */
using System;
using System.Globalization;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
	/// <summary>
	/// A trade summary for one security, built either from raw text fields or from typed values.
	/// Only part of its fields go into the record that Serialize writes.
	/// </summary>
	public class FHMessage : SpiderMessageBase
	{
		/// <summary>
		/// Each property reads and writes the base-class store under its own name, and the getter
		/// casts what it gets back. The key string and type in the getter and setter must therefore
		/// stay the same.
		/// </summary>
		public string MarketID
		{
			get { return (string)Get("MarketID");}
			set{ Set("MarketID", value, typeof(string));}
		}

		public uint SecurityID
		{
			get { return (uint)Get("SecurityID");}
			set{ Set("SecurityID", value, typeof(uint));}
		}

		public TaltaVan.Types.TASEDecimalPrice LastTradePrice
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("LastTradePrice");}
			set{ Set("LastTradePrice", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public System.DateTime LastTradeTime
		{
			get { return (System.DateTime)Get("LastTradeTime");}
			set{ Set("LastTradeTime", value, typeof(System.DateTime));}
		}

		public TaltaVan.Types.TASEDecimalChangePrice PercentChange
		{
			get { return (TaltaVan.Types.TASEDecimalChangePrice)Get("PercentChange");}
			set{ Set("PercentChange", value, typeof(TaltaVan.Types.TASEDecimalChangePrice));}
		}

		public TaltaVan.Types.TASEDecimalPrice LastTradeVolume
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("LastTradeVolume");}
			set{ Set("LastTradeVolume", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public TaltaVan.Types.TASEDecimalPrice TotalVolume
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("TotalVolume");}
			set{ Set("TotalVolume", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public TaltaVan.Types.TASEDecimalPrice TotalMonetaryVolume
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("TotalMonetaryVolume");}
			set{ Set("TotalMonetaryVolume", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public TaltaVan.Types.TASEDecimalPrice NumberOfTrades
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("NumberOfTrades");}
			set{ Set("NumberOfTrades", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public TaltaVan.Types.TASERetransmissionCode Retransmission
		{
			get { return (TaltaVan.Types.TASERetransmissionCode)Get("Retransmission");}
			set{ Set("Retransmission", value, typeof(TaltaVan.Types.TASERetransmissionCode));}
		}

		public String CoordinatedTradeIndicator
		{
			get { return (string)Get("CoordinatedTradeIndicator");}
			set{ Set("CoordinatedTradeIndicator", value, typeof(string));}
		}

		/// <summary>
		/// The internal constructor reads this flag to decide whether TotalVolume is multiplied by
		/// 1000. The flag stays stored next to the already-scaled value.
		/// </summary>
		public TaltaVan.Types.TASEThousandIndicator IsTotalVolumeInThousand
		{
			get { return (TaltaVan.Types.TASEThousandIndicator)Get("IsTotalVolumeInThousand");}
			set{ Set("IsTotalVolumeInThousand", value, typeof(TaltaVan.Types.TASEThousandIndicator));}
		}

		public TaltaVan.Types.TASEThousandIndicator IsTotalMonetaryVolumeInThousand
		{
			get { return (TaltaVan.Types.TASEThousandIndicator)Get("IsTotalMonetaryVolumeInThousand");}
			set{ Set("IsTotalMonetaryVolumeInThousand", value, typeof(TaltaVan.Types.TASEThousandIndicator));}
		}

		public TaltaVan.Types.TASEDecimalPrice LastTradePriceInBook
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("LastTradePriceInBook");}
			set{ Set("LastTradePriceInBook", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public System.DateTime LastTradeTimeInBook
		{
			get { return (System.DateTime)Get("LastTradeTimeInBook");}
			set{ Set("LastTradeTimeInBook", value, typeof(System.DateTime));}
		}

		public TaltaVan.Types.TASEDecimalPrice BlockTotalVolume
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("BlockTotalVolume");}
			set{ Set("BlockTotalVolume", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public TaltaVan.Types.TASEDecimalPrice BlockTotalMonetaryVolume
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("BlockTotalMonetaryVolume");}
			set{ Set("BlockTotalMonetaryVolume", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public TaltaVan.Types.TASEDecimalPrice BlockTotalTrades
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("BlockTotalTrades");}
			set{ Set("BlockTotalTrades", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		/// <summary>
		/// Sets the string and retransmission fields that Serialize calls ToString on. MarketID and
		/// CoordinatedTradeIndicator still need at least one character before Serialize, because it
		/// copies one character from each.
		/// </summary>
		public FHMessage()
		{
			MarketID = string.Empty;
			Retransmission = new TaltaVan.Types.TASERetransmissionCode();
			CoordinatedTradeIndicator = string.Empty;
		}

		/// <summary>
		/// Builds the message from raw text fields in record order. Price, count and indicator
		/// texts go to the TASE type constructors. A null SecurityID throws at Trim.
		/// </summary>
		internal FHMessage(String MarketID, String SecurityID, String LastTradePrice, String LastTradeTime, String PercentChange, String LastTradeVolume, String TotalVolume, String TotalMonetaryVolume, String NumberOfTrades, String Retransmission, String CoordinatedTradeIndicator, String IsTotalVolumeInThousand, String IsTotalMonetaryVolumeInThousand, String HighPrice, String LowPrice, String LastTradePriceInBook, String LastTradeTimeInBook, String BlockTotalVolume, String BlockTotalMonetaryVolume, String BlockTotalTrades)
		{
			this.MarketID = MarketID;
			// Blank or all-space text gives 0. Otherwise uint.Parse is used with its default
			// style, which allows surrounding white space, so " 00001234" gives 1234 and
			// non-numeric text throws.
			this.SecurityID = (SecurityID.Trim().Length > 0)? uint.Parse(SecurityID): 0;
			this.LastTradePrice = new TaltaVan.Types.TASEDecimalPrice(LastTradePrice);
			DateTime tmpDateTime;
			// A null provider means the current culture. A time-only format fills in today's date,
			// so "09:45" becomes today at 09:45. Any failure leaves MinValue, which Serialize
			// writes back as five spaces.
			if (!DateTime.TryParseExact(LastTradeTime, "HH:mm", null, DateTimeStyles.None, out tmpDateTime))
			{
				tmpDateTime = DateTime.MinValue;
			}
			this.LastTradeTime = tmpDateTime;
			this.PercentChange = new TaltaVan.Types.TASEDecimalChangePrice(PercentChange);
			this.LastTradeVolume = new TaltaVan.Types.TASEDecimalPrice(LastTradeVolume);
			this.TotalVolume = new TaltaVan.Types.TASEDecimalPrice(TotalVolume);
			this.TotalMonetaryVolume = new TaltaVan.Types.TASEDecimalPrice(TotalMonetaryVolume);
			this.NumberOfTrades = new TaltaVan.Types.TASEDecimalPrice(NumberOfTrades);
			this.Retransmission = new TaltaVan.Types.TASERetransmissionCode(Retransmission);
			this.CoordinatedTradeIndicator = CoordinatedTradeIndicator;
			this.IsTotalVolumeInThousand = new TaltaVan.Types.TASEThousandIndicator(IsTotalVolumeInThousand);
			this.IsTotalMonetaryVolumeInThousand = new TaltaVan.Types.TASEThousandIndicator(IsTotalMonetaryVolumeInThousand);
			// This scaling has to run after both indicators and both totals are assigned. For
			// example, if the total volume text was "1234" and its indicator converts to true,
			// TotalVolume becomes 1234000 through the decimal conversions.
			if ((bool)this.IsTotalVolumeInThousand)
			{
				this.TotalVolume = (TaltaVan.Types.TASEDecimalPrice)((decimal)this.TotalVolume * 1000);
			}
			if ((bool)this.IsTotalMonetaryVolumeInThousand)
			{
				this.TotalMonetaryVolume = (TaltaVan.Types.TASEDecimalPrice)((decimal)this.TotalMonetaryVolume * 1000);
			}
			this.LastTradePriceInBook = new TaltaVan.Types.TASEDecimalPrice(LastTradePriceInBook);
			//TIME_HH_MM_SS_mmm
			if (!DateTime.TryParseExact(LastTradeTimeInBook, "HH:mm:ss.fff", null, DateTimeStyles.None, out tmpDateTime))
			{
				tmpDateTime = DateTime.MinValue;
			}
			// The in-book time carries milliseconds, for example "09:45:12.345". As with
			// LastTradeTime, a failed parse stores MinValue.
			this.LastTradeTimeInBook = tmpDateTime;
			this.BlockTotalVolume = new TaltaVan.Types.TASEDecimalPrice(BlockTotalVolume);
			this.BlockTotalMonetaryVolume = new TaltaVan.Types.TASEDecimalPrice(BlockTotalMonetaryVolume);
			this.BlockTotalTrades = new TaltaVan.Types.TASEDecimalPrice(BlockTotalTrades);
		}

		/// <summary>
		/// Takes typed values for the fields that Serialize writes. The uint volumes and counts are
		/// converted to TASEDecimalPrice by explicit casts, and only Retransmission is built from
		/// text.
		/// </summary>
		public FHMessage(String MarketID, uint SecurityID, TaltaVan.Types.TASEDecimalPrice LastTradePrice, System.DateTime LastTradeTime, TaltaVan.Types.TASEDecimalChangePrice PercentChange, uint LastTradeVolume, uint TotalVolume, uint TotalMonetaryVolume, uint NumberOfTrades, String Retransmission, String CoordinatedTradeIndicator)
		{
			this.MarketID = MarketID;
			this.SecurityID = SecurityID;
			this.LastTradePrice = LastTradePrice;
			this.LastTradeTime = LastTradeTime;
			this.PercentChange = PercentChange;
			this.LastTradeVolume = (TaltaVan.Types.TASEDecimalPrice)LastTradeVolume;
			this.TotalVolume = (TaltaVan.Types.TASEDecimalPrice)TotalVolume;
			this.TotalMonetaryVolume = (TaltaVan.Types.TASEDecimalPrice)TotalMonetaryVolume;
			this.NumberOfTrades = (TaltaVan.Types.TASEDecimalPrice)NumberOfTrades;
			this.Retransmission = new TaltaVan.Types.TASERetransmissionCode(Retransmission);
			this.CoordinatedTradeIndicator = CoordinatedTradeIndicator;
		}

		/// <summary>
		/// Writes a 66-byte ASCII record. The tag is at 0 and MarketID at 2. SecurityID is at 3 (8
		/// chars) and LastTradePrice at 11 (7). LastTradeTime is at 18 (5) and PercentChange at 23
		/// (8). LastTradeVolume, TotalVolume and TotalMonetaryVolume are at 31, 40 and 49 (9 each),
		/// and NumberOfTrades is at 58 (6). The last two bytes, 64 and 65, hold one character each.
		/// Every GetBytes call copies exactly that many leading characters, so a shorter string
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public byte[] Serialize()
		{
			byte[] retVal;
			retVal = new byte[66];
			System.Text.Encoding.ASCII.GetBytes("FH" , 0, 2, retVal, 0);
			System.Text.Encoding.ASCII.GetBytes(this.MarketID.ToString() , 0, 1, retVal, 2);
			// D8 zero-pads, so SecurityID 1234 is written as "00001234".
			System.Text.Encoding.ASCII.GetBytes(this.SecurityID.ToString("D8") , 0, 8, retVal, 3);
			// The TASE type's ToString must give at least seven characters here. Its formatting
			// decides what those characters are.
			System.Text.Encoding.ASCII.GetBytes(this.LastTradePrice.ToString() , 0, 7, retVal, 11);
			// MinValue marks a time that could not be parsed, and it is written as five spaces
			// instead of "00:00".
			if (this.LastTradeTime == DateTime.MinValue)
			{
				System.Text.Encoding.ASCII.GetBytes(string.Empty.PadLeft(5) , 0, 5, retVal, 18);
			}
			else
			{
				// HH:mm uses the current culture's time separator, matching the parse with a null
				// provider.
				System.Text.Encoding.ASCII.GetBytes(this.LastTradeTime.ToString("HH:mm") , 0, 5, retVal, 18);
			}
			System.Text.Encoding.ASCII.GetBytes(this.PercentChange.ToString() , 0, 8, retVal, 23);
			System.Text.Encoding.ASCII.GetBytes(this.LastTradeVolume.ToString() , 0, 9, retVal, 31);
			// TotalVolume here is the value after any thousand scaling done in the internal
			// constructor, so 1234000 must fit the nine characters.
			System.Text.Encoding.ASCII.GetBytes(this.TotalVolume.ToString() , 0, 9, retVal, 40);
			System.Text.Encoding.ASCII.GetBytes(this.TotalMonetaryVolume.ToString() , 0, 9, retVal, 49);
			System.Text.Encoding.ASCII.GetBytes(this.NumberOfTrades.ToString() , 0, 6, retVal, 58);
			// Only the first character of Retransmission and of CoordinatedTradeIndicator goes
			// into the record.
			System.Text.Encoding.ASCII.GetBytes(this.Retransmission.ToString() , 0, 1, retVal, 64);
			System.Text.Encoding.ASCII.GetBytes(this.CoordinatedTradeIndicator.ToString() , 0, 1, retVal, 65);
			return retVal;
		}		
	}

	/// <summary>
	/// Holds a security's high and low trade prices parsed from text. It has no Serialize, and its
	/// fields and parsing match FIMessage one for one.
	/// </summary>
	public class VIMessage : SpiderMessageBase
	{
		public string MarketID
		{
			get { return (string)Get("MarketID");}
			set{ Set("MarketID", value, typeof(string));}
		}

		public uint SecurityID
		{
			get { return (uint)Get("SecurityID");}
			set{ Set("SecurityID", value, typeof(uint));}
		}

		public TaltaVan.Types.TASEDecimalPrice HighTradePrice
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("HighTradePrice");}
			set{ Set("HighTradePrice", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public TaltaVan.Types.TASEDecimalPrice LowTradePrice
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("LowTradePrice");}
			set{ Set("LowTradePrice", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public VIMessage()
		{
			MarketID = string.Empty;
		}

		internal VIMessage(String MarketID, String SecurityID, String HighTradePrice, String LowTradePrice)
		{
			this.MarketID = MarketID;
			// Blank text gives 0, as in FHMessage, and non-numeric text throws from uint.Parse.
			this.SecurityID = (SecurityID.Trim().Length > 0)? uint.Parse(SecurityID): 0;
			this.HighTradePrice = new TaltaVan.Types.TASEDecimalPrice(HighTradePrice);
			this.LowTradePrice = new TaltaVan.Types.TASEDecimalPrice(LowTradePrice);
		}
	}

	/// <summary>
	/// Has the same fields and parsing as VIMessage under a different message type. A change to one
	/// class does not carry over to the other.
	/// </summary>
	public class FIMessage : SpiderMessageBase
	{
		public string MarketID
		{
			get { return (string)Get("MarketID");}
			set{ Set("MarketID", value, typeof(string));}
		}
		public uint SecurityID
		{
			get { return (uint)Get("SecurityID");}
			set{ Set("SecurityID", value, typeof(uint));}
		}
		public TaltaVan.Types.TASEDecimalPrice HighTradePrice
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("HighTradePrice");}
			set{ Set("HighTradePrice", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}
		public TaltaVan.Types.TASEDecimalPrice LowTradePrice
		{
			get { return (TaltaVan.Types.TASEDecimalPrice)Get("LowTradePrice");}
			set{ Set("LowTradePrice", value, typeof(TaltaVan.Types.TASEDecimalPrice));}
		}

		public FIMessage()
		{
			MarketID = string.Empty;
		}

		internal FIMessage(String MarketID, String SecurityID, String HighTradePrice, String LowTradePrice)
		{
			this.MarketID = MarketID;
			this.SecurityID = (SecurityID.Trim().Length > 0)? uint.Parse(SecurityID): 0;
			this.HighTradePrice = new TaltaVan.Types.TASEDecimalPrice(HighTradePrice);
			this.LowTradePrice = new TaltaVan.Types.TASEDecimalPrice(LowTradePrice);
		}
	}


	/// <summary>
	/// Holds market-wide totals: the trade count, volume and monetary volume, monetary volume split
	/// into gainers, losers and unchanged, the security count for each direction, and a system
	/// time. These are kept as plain int, long and DateTime, not TASE types.
	/// </summary>
	public class VJMessage : SpiderMessageBase
	{
		public string MarketID
		{
			get { return (string)Get("MarketID");}
			set{ Set("MarketID", value, typeof(string));}
		}
		public int TotalNumberOfTrades
		{
			get { return (int)Get("TotalNumberOfTrades");}
			set{ Set("TotalNumberOfTrades", value, typeof(int));}
		}
		public long TotalVolume
		{
			get { return (long)Get("TotalVolume");}
			set{ Set("TotalVolume", value, typeof(long));}
		}
		public int TotalMonetaryVolume
		{
			get { return (int)Get("TotalMonetaryVolume");}
			set{ Set("TotalMonetaryVolume", value, typeof(int));}
		}
		public int TotalVolumeMonetaryGainers
		{
			get { return (int)Get("TotalVolumeMonetaryGainers");}
			set{ Set("TotalVolumeMonetaryGainers", value, typeof(int));}
		}
		public int TotalVolumeMonetaryLosers
		{
			get { return (int)Get("TotalVolumeMonetaryLosers");}
			set{ Set("TotalVolumeMonetaryLosers", value, typeof(int));}
		}
		public int TotalVolumeMonetaryUnchanged
		{
			get { return (int)Get("TotalVolumeMonetaryUnchanged");}
			set{ Set("TotalVolumeMonetaryUnchanged", value, typeof(int));}
		}
		public int NumberOfSecuritiesGainers
		{
			get { return (int)Get("NumberOfSecuritiesGainers");}
			set{ Set("NumberOfSecuritiesGainers", value, typeof(int));}
		}
		public int NumberOfSecuritiesLosers
		{
			get { return (int)Get("NumberOfSecuritiesLosers");}
			set{ Set("NumberOfSecuritiesLosers", value, typeof(int));}
		}
		public int NumberOfSecuritiesUnchanged
		{
			get { return (int)Get("NumberOfSecuritiesUnchanged");}
			set{ Set("NumberOfSecuritiesUnchanged", value, typeof(int));}
		}
		public DateTime SystemTime
		{
			get { return (DateTime)Get("SystemTime");}
			set{ Set("SystemTime", value, typeof(DateTime));}
		}
		public VJMessage()
		{
			MarketID = string.Empty;
		}
		/// <summary>
		/// Blank fields give 0. Other text goes to int.Parse or long.Parse and throws on
		/// non-numeric or out-of-range input, for example a TotalMonetaryVolume above
		/// 2,147,483,647.
		/// </summary>
		internal VJMessage(String MarketID, String TotalNumberOfTrades, String TotalVolume, String TotalMonetaryVolume, String TotalVolumeMonetaryGainers, String TotalVolumeMonetaryLosers, String TotalVolumeMonetaryUnchanged, String NumberOfSecuritiesGainers, String NumberOfSecuritiesLosers, String NumberOfSecuritiesUnchanged, String systemTime)
		{
			this.MarketID = MarketID;
			this.TotalNumberOfTrades = (TotalNumberOfTrades.Trim().Length > 0)? int.Parse(TotalNumberOfTrades): 0;
			this.TotalVolume = (TotalVolume.Trim().Length > 0)? long.Parse(TotalVolume): 0;
			this.TotalMonetaryVolume = (TotalMonetaryVolume.Trim().Length > 0)? int.Parse(TotalMonetaryVolume): 0;
			this.TotalVolumeMonetaryGainers = (TotalVolumeMonetaryGainers.Trim().Length > 0)? int.Parse(TotalVolumeMonetaryGainers): 0;
			this.TotalVolumeMonetaryLosers = (TotalVolumeMonetaryLosers.Trim().Length > 0)? int.Parse(TotalVolumeMonetaryLosers): 0;
			this.TotalVolumeMonetaryUnchanged = (TotalVolumeMonetaryUnchanged.Trim().Length > 0)? int.Parse(TotalVolumeMonetaryUnchanged): 0;
			this.NumberOfSecuritiesGainers = (NumberOfSecuritiesGainers.Trim().Length > 0)? int.Parse(NumberOfSecuritiesGainers): 0;
			this.NumberOfSecuritiesLosers = (NumberOfSecuritiesLosers.Trim().Length > 0)? int.Parse(NumberOfSecuritiesLosers): 0;
			this.NumberOfSecuritiesUnchanged = (NumberOfSecuritiesUnchanged.Trim().Length > 0)? int.Parse(NumberOfSecuritiesUnchanged): 0;
			DateTime tmpTime = DateTime.MinValue;
			// TryParseExact sets its out value to MinValue on failure, so an unparsed system time
			// is written as "00:00:00". A successful parse carries today's date.
			DateTime.TryParseExact(systemTime, "HH:mm:ss", null, DateTimeStyles.AssumeLocal, out tmpTime);
			this.SystemTime = tmpTime;
		}

		public VJMessage(String MarketID, int TotalNumberOfTrades, long TotalVolume, int TotalMonetaryVolume, int TotalVolumeMonetaryGainers, int TotalVolumeMonetaryLosers, int TotalVolumeMonetaryUnchanged, int NumberOfSecuritiesGainers, int NumberOfSecuritiesLosers, int NumberOfSecuritiesUnchanged, DateTime SystemTime)
		{
			this.MarketID = MarketID;
			this.TotalNumberOfTrades = TotalNumberOfTrades;
			this.TotalVolume = TotalVolume;
			this.TotalMonetaryVolume = TotalMonetaryVolume;
			this.TotalVolumeMonetaryGainers = TotalVolumeMonetaryGainers;
			this.TotalVolumeMonetaryLosers = TotalVolumeMonetaryLosers;
			this.TotalVolumeMonetaryUnchanged = TotalVolumeMonetaryUnchanged;
			this.NumberOfSecuritiesGainers = NumberOfSecuritiesGainers;
			this.NumberOfSecuritiesLosers = NumberOfSecuritiesLosers;
			this.NumberOfSecuritiesUnchanged = NumberOfSecuritiesUnchanged;
			this.SystemTime = SystemTime;
		}

		/// <summary>
		/// Writes a 75-byte ASCII record. The tag is at 0, MarketID at 2, trades at 3 (6 digits)
		/// and TotalVolume at 9 (10). TotalMonetaryVolume and the gainer, loser and unchanged
		/// monetary totals are at 19, 28, 37 and 46 (9 each). The three security counts are at 55,
		/// 59 and 63 (4 each), and SystemTime is at 67 (8).
		/// </summary>
		public byte[] Serialize()
		{
			byte[] retVal;
			retVal = new byte[75];
			System.Text.Encoding.ASCII.GetBytes("VJ" , 0, 2, retVal, 0);
			System.Text.Encoding.ASCII.GetBytes(this.MarketID.ToString() , 0, 1, retVal, 2);
			// D formats zero-pad to the field width, so 42 trades is written as "000042". A value
			// with more digits than the width is cut to its leading digits, so 1234567 becomes
			// "123456".
			System.Text.Encoding.ASCII.GetBytes(this.TotalNumberOfTrades.ToString("D6") , 0, 6, retVal, 3);
			System.Text.Encoding.ASCII.GetBytes(this.TotalVolume.ToString("D10") , 0, 10, retVal, 9);
			System.Text.Encoding.ASCII.GetBytes(this.TotalMonetaryVolume.ToString("D9") , 0, 9, retVal, 19);
			System.Text.Encoding.ASCII.GetBytes(this.TotalVolumeMonetaryGainers.ToString("D9") , 0, 9, retVal, 28);
			System.Text.Encoding.ASCII.GetBytes(this.TotalVolumeMonetaryLosers.ToString("D9") , 0, 9, retVal, 37);
			System.Text.Encoding.ASCII.GetBytes(this.TotalVolumeMonetaryUnchanged.ToString("D9") , 0, 9, retVal, 46);
			System.Text.Encoding.ASCII.GetBytes(this.NumberOfSecuritiesGainers.ToString("D4") , 0, 4, retVal, 55);
			System.Text.Encoding.ASCII.GetBytes(this.NumberOfSecuritiesLosers.ToString("D4") , 0, 4, retVal, 59);
			System.Text.Encoding.ASCII.GetBytes(this.NumberOfSecuritiesUnchanged.ToString("D4") , 0, 4, retVal, 63);
			// The time alone is written, so the date part of SystemTime does not appear in the
			// record.
			System.Text.Encoding.ASCII.GetBytes(this.SystemTime.ToString("HH:mm:ss") , 0, 8, retVal, 67);
			return retVal;
		}	
	}

	/// <summary>
	/// Carries a security's base yield, redemption date and compound interest, with both yields
	/// held as TASEDecimalYiled.
	/// </summary>
	public class VMMessage : SpiderMessageBase
	{
		public string MarketID
		{
			get { return (string)Get("MarketID");}
			set{ Set("MarketID", value, typeof(string));}
		}
		public uint SecurityID
		{
			get { return (uint)Get("SecurityID");}
			set{ Set("SecurityID", value, typeof(uint));}
		}
		public TaltaVan.Types.TASEDecimalYiled BaseYield
		{
			get { return (TaltaVan.Types.TASEDecimalYiled)Get("BaseYield");}
			set{ Set("BaseYield", value, typeof(TaltaVan.Types.TASEDecimalYiled));}
		}
		public System.DateTime RedemptionDate
		{
			get { return (System.DateTime)Get("RedemptionDate");}
			set{ Set("RedemptionDate", value, typeof(System.DateTime));}
		}
		public TaltaVan.Types.TASEDecimalYiled CompoundInterest
		{
			get { return (TaltaVan.Types.TASEDecimalYiled)Get("CompoundInterest");}
			set{ Set("CompoundInterest", value, typeof(TaltaVan.Types.TASEDecimalYiled));}
		}

		public VMMessage()
		{
			MarketID = string.Empty;
		}
		internal VMMessage(String MarketID, String SecurityID, String BaseYield, String redemptionDate, String CompoundInterest)
		{
			this.MarketID = MarketID;
			this.SecurityID = (SecurityID.Trim().Length > 0)? uint.Parse(SecurityID): 0;
			this.BaseYield = new TaltaVan.Types.TASEDecimalYiled(BaseYield);
			DateTime tmpDate = DateTime.MinValue;
			// Invariant culture keeps the '/' in the format literal; under another culture it
			// would stand for that culture's date separator. For example, "31/12/2030" gives 31
			// December 2030, and a failed parse gives MinValue.
			DateTime.TryParseExact(redemptionDate, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out tmpDate);
			this.RedemptionDate = tmpDate;
			this.CompoundInterest = new TaltaVan.Types.TASEDecimalYiled(CompoundInterest);
		}

		/// <summary>
		/// Stores the typed values as given, with no parsing or range checks.
		/// </summary>
		public VMMessage(String MarketID, uint SecurityID, TaltaVan.Types.TASEDecimalYiled BaseYield, System.DateTime RedemptionDate, TaltaVan.Types.TASEDecimalYiled CompoundInterest)
		{
			this.MarketID = MarketID;
			this.SecurityID = SecurityID;
			this.BaseYield = BaseYield;
			this.RedemptionDate = RedemptionDate;
			this.CompoundInterest = CompoundInterest;
		}

		/// <summary>
		/// Writes a 35-byte record. The tag is at 0 and MarketID at 2. SecurityID is at 3 (8
		/// digits), BaseYield at 11 (7), RedemptionDate at 18 (10) and CompoundInterest at 28 (7).
		/// </summary>
		public byte[] Serialize()
		{
			byte[] retVal;
			retVal = new byte[35];
			System.Text.Encoding.ASCII.GetBytes("VM" , 0, 2, retVal, 0);
			System.Text.Encoding.ASCII.GetBytes(this.MarketID.ToString() , 0, 1, retVal, 2);
			System.Text.Encoding.ASCII.GetBytes(this.SecurityID.ToString("D8") , 0, 8, retVal, 3);
			System.Text.Encoding.ASCII.GetBytes(this.BaseYield.ToString() , 0, 7, retVal, 11);
			// Uses the same invariant dd/MM/yyyy format as the parse, so a date survives a round
			// trip. A MinValue date is written as "01/01/0001".
			System.Text.Encoding.ASCII.GetBytes(this.RedemptionDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) , 0, 10, retVal, 18);
			System.Text.Encoding.ASCII.GetBytes(this.CompoundInterest.ToString() , 0, 7, retVal, 28);
			return retVal;
		}		
	}
}
