/*
 * Keeps one FO record's market, security and next-day status in the base class's named, typed
 * value store, and Serialize writes it out as a fixed 25-byte ASCII record.
 */
using System;
using System.Text;
using System.Net.Sockets;
using TaltaVan;
using TaltaVan.Types;
using TaltaVan.Spider;

namespace TaltaVan.Spider
{
	public class FOMessage : SpiderMessageBase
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
		public String NextDayStatus
		{
			get { return (String) Get("NextDayStatus"); }
			set { Set("NextDayStatus", value, typeof(String)); }
		}

		public FOMessage() : base() { MarketID = string.Empty; }
		internal FOMessage (String MarketID,
							String SecurityID,
							String NextDayStatus)
			: base()
		{
			this.MarketID               = MarketID;
			// Blank or whitespace-only text gives 0; any other text goes to UInt32.Parse, which
			// throws on non-digits.
			this.SecurityID             = SecurityID.Trim().Length > 0 ? UInt32.Parse(SecurityID) : 0;
			this.NextDayStatus          = NextDayStatus; 
		}
		public FOMessage (	String MarketID,
							UInt32 SecurityID,
							String NextDayStatus)
			: base()
		{
			this.MarketID               = MarketID;
			this.SecurityID             = SecurityID;
			this.NextDayStatus          = NextDayStatus; 
		}
		
		public byte[] Serialize()
		{
			const int size = 25;
			byte[] bytes = new byte[size];

			// Layout: type code at 0-1, MarketID's first char at 2, SecurityID as eight
			// zero-padded digits at 3-10 (1234 gives "00001234"), NextDayStatus's first char at
			// 11; bytes 12-24 stay zero. MarketID and NextDayStatus must each hold at least one
			// char or GetBytes throws.
			Encoding.ASCII.GetBytes("FO", 0, 2, bytes, 0);
			Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, bytes, 2);
			Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, bytes, 3);
			Encoding.ASCII.GetBytes(NextDayStatus, 0, 1, bytes, 11);

			return bytes;
		}

	}
}
