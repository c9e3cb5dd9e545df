/*
 * Keeps an underlying asset's market ID, asset code, status and state characters, suspension code
 * and suspension time as named entries in the base Get/Set store, and writes them as a fixed-width
 * ASCII record tagged "FU". The internal constructor parses text fields: blank numbers become 0
 * and unparseable times become DateTime.MinValue. The public constructor stores typed values
 * unchanged. Serialize copies a fixed character count for each field and writes MinValue as
 * blanks, so the record stays the same width.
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
	/// <summary>
	/// Trading status and suspension record for an underlying asset.
	/// </summary>
	public class FUMessage : SpiderMessageBase
	{
		public String MarketID
		{
			get { return (String) Get("MarketID"); }
			set { Set("MarketID", value, typeof(String)); }
		}
		public UInt32 UnderlyingAssetCode
		{
			get { return (UInt32) Get("UnderlyingAssetCode"); }
			set { Set("UnderlyingAssetCode", value, typeof(UInt32)); }
		}
		public String StatusOfUnderlyingAsset
		{
			get { return (String) Get("StatusOfUnderlyingAsset"); }
			set { Set("StatusOfUnderlyingAsset", value, typeof(String)); }
		}
		public String SecStateCode
		{
			get { return (String) Get("SecStateCode"); }
			set { Set("SecStateCode", value, typeof(String)); }
		}
		public Int32 TradeSuspensionCode
		{
			get { return (Int32) Get("TradeSuspensionCode"); }
			set { Set("TradeSuspensionCode", value, typeof(Int32)); }
		}
		public DateTime TradeSuspensionTime
		{
			get { return (DateTime) Get("TradeSuspensionTime"); }
			set { Set("TradeSuspensionTime", value, typeof(DateTime)); }
		}

		/// <summary>
		/// Seeds the three one-character string fields that Serialize reads.
		/// </summary>
		public FUMessage() : base() 
        {
            MarketID = string.Empty;
            StatusOfUnderlyingAsset = string.Empty;
            SecStateCode = string.Empty;
        }
		internal FUMessage (String MarketID,
							String UnderlyingAssetCode,
							String StatusOfUnderlyingAsset,
							String SecStateCode,
							String TradeSuspensionCode,
							String TradeSuspensionTime)
			: base()
		{
			this.MarketID               = MarketID;
			// Blank or all-space text gives 0 and "42" gives 42; any other non-numeric text
			// throws.
			this.UnderlyingAssetCode    = UnderlyingAssetCode.Trim().Length > 0    ? UInt32.Parse(UnderlyingAssetCode) : 0;
			// Both status strings are stored untrimmed; Serialize writes only their first
			// character and throws if either is empty.
			this.StatusOfUnderlyingAsset= StatusOfUnderlyingAsset; 
			this.SecStateCode           = SecStateCode; 
			// The code is signed, so "-1" parses; Serialize then formats it with D2 as "-01" and
			// writes only "-0".
			this.TradeSuspensionCode    = TradeSuspensionCode.Trim().Length > 0 ? Int32.Parse(TradeSuspensionCode) : 0;
			DateTime dt;
			// HH:mm:ss is tried first, then HH:mm; if both fail, including on empty text, the time
			// is DateTime.MinValue.
			if (!DateTime.TryParseExact(TradeSuspensionTime, "HH:mm:ss", null, DateTimeStyles.None, out dt) &&
                !DateTime.TryParseExact(TradeSuspensionTime, "HH:mm",    null, DateTimeStyles.None, out dt))
				dt = DateTime.MinValue;
			// A successful parse that has only time fields carries the current date. For example,
			// "14:30" gives today at 14:30:00, and Serialize keeps only the hours and minutes.
			this.TradeSuspensionTime    = dt; 
		}
		/// <summary>
		/// No length or range checks are made here, so the Serialize constraints fall on the
		/// caller.
		/// </summary>
		public FUMessage (	String MarketID,
							UInt32 UnderlyingAssetCode,
							String StatusOfUnderlyingAsset,
							String SecStateCode,
							Int32 TradeSuspensionCode,
							DateTime TradeSuspensionTime)
			: base()
		{
			this.MarketID                   = MarketID;
			this.UnderlyingAssetCode        = UnderlyingAssetCode;
			this.StatusOfUnderlyingAsset    = StatusOfUnderlyingAsset; 
			this.SecStateCode               = SecStateCode; 
			this.TradeSuspensionCode        = TradeSuspensionCode;
			this.TradeSuspensionTime        = TradeSuspensionTime; 
		}
		
		/// <summary>
		/// Writes a 15-byte record: 2+1+3+1+1+2+5 = 15; the time keeps only hours and minutes, so
		/// seconds are dropped.
		/// </summary>
		public byte[] Serialize()
		{
			const int size = 15;
			byte[] bytes = new byte[size];

			Encoding.ASCII.GetBytes("FU", 0, 2, bytes, 0);
			Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, bytes, 2);
			// D3 pads the code, so 5 becomes "005"; a code above 999 has more digits, and only the
			// first three are written, e.g. 1234 becomes "123".
			Encoding.ASCII.GetBytes(UnderlyingAssetCode.ToString("D3"), 0, 3, bytes, 3);
			Encoding.ASCII.GetBytes(StatusOfUnderlyingAsset.ToString(), 0, 1, bytes, 6);
			Encoding.ASCII.GetBytes(SecStateCode.ToString(), 0, 1, bytes, 7);
			// D2 pads the suspension code to two digits, e.g. 7 becomes "07".
			Encoding.ASCII.GetBytes(TradeSuspensionCode.ToString("D2"), 0, 2, bytes, 8);
			// MinValue marks a missing or unparsed time and is written as five spaces at offset
			// 10.
			if (TradeSuspensionTime == DateTime.MinValue)
				Encoding.ASCII.GetBytes(String.Empty.PadLeft(5), 0, 5, bytes, 10);
			else
				Encoding.ASCII.GetBytes(TradeSuspensionTime.ToString("HH:mm"), 0, 5, bytes, 10);

			return bytes;
		}

	}
}
