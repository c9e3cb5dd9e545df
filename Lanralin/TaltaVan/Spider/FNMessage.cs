/*
 * Holds a market ID, security ID, open interest count and open interest percentage as named
 * entries in the base Get/Set store, and writes them out as a fixed-width ASCII record tagged
 * "FN". The internal constructor builds the entries from text fields and the public one from typed
 * values. Serialize copies a fixed number of characters for each field, so MarketID must have at
 * least one character and the percentage's ToString must give at least seven.
 */
using System;
using System.Text;
using System.Net.Sockets;
using TaltaVan;
using TaltaVan.Types;
using TaltaVan.Spider;

namespace TaltaVan.Spider
{
	/// <summary>
	/// Open interest record for a derivative.
	/// </summary>
	public class FNMessage : SpiderMessageBase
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
		public UInt32 OpenInterest
		{
			get { return (UInt32) Get("OpenInterest"); }
			set { Set("OpenInterest", value, typeof(UInt32)); }
		}
		public TASEDecimalOpenInterestPercentage OpenInterestPercentage
		{
			get { return (TASEDecimalOpenInterestPercentage) Get("OpenInterestPercentage"); }
			set { Set("OpenInterestPercentage", value, typeof(TASEDecimalOpenInterestPercentage)); }
		}

		/// <summary>
		/// Only MarketID is seeded here; the other three entries must be assigned before Serialize
		/// reads them.
		/// </summary>
		public FNMessage() : base() { MarketID = string.Empty; }
		internal FNMessage (String MarketID,
							String SecurityID,
							String OpenInterest,
							String OpenInterestPercentage)
			: base()
		{
			this.MarketID               = MarketID;
			this.SecurityID             = SecurityID.Trim().Length > 0 ? UInt32.Parse(SecurityID) : 0;
			// Blank text becomes 0 for both numbers; non-numeric text throws.
			this.OpenInterest           = OpenInterest.Trim().Length > 0 ? UInt32.Parse(OpenInterest) : 0;
			// The percentage text goes straight to the TASEDecimalOpenInterestPercentage
			// constructor, with no blank check here.
			this.OpenInterestPercentage = new TASEDecimalOpenInterestPercentage (OpenInterestPercentage);
		}
		public FNMessage (	String MarketID,
							UInt32 SecurityID,
							UInt32 OpenInterest,
							TASEDecimalOpenInterestPercentage OpenInterestPercentage)
			: base()
		{
			this.MarketID               = MarketID;
			this.SecurityID             = SecurityID;
			this.OpenInterest           = OpenInterest;
			this.OpenInterestPercentage = OpenInterestPercentage;
		}
		
		/// <summary>
		/// Writes a 25-byte record: 2+1+8+7+7 = 25.
		/// </summary>
		public byte[] Serialize()
		{
			const int size = 25;
			byte[] bytes = new byte[size];

			Encoding.ASCII.GetBytes("FN", 0, 2, bytes, 0);
			Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, bytes, 2);
			// D8 pads to eight digits, e.g. 12345 becomes "00012345"; an ID above 99999999 has
			// more digits, and only the first eight are written.
			Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, bytes, 3);
			// D7 pads to seven digits, e.g. 4500 becomes "0004500".
			Encoding.ASCII.GetBytes(OpenInterest.ToString("D7"), 0, 7, bytes, 11);
			// No padding is applied here, so the first seven characters of the percentage's
			// ToString are copied as they are, at offset 18.
			Encoding.ASCII.GetBytes(OpenInterestPercentage.ToString(), 0, 7, bytes, 18);

			return bytes;
		}

	}
}
