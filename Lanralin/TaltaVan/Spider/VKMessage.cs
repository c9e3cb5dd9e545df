/*
 * Keeps one VK index record in the base class's named, typed value store: code, name, type,
 * numerator, value, change from base, calculation time and an extended value. The internal
 * constructor parses raw text fields, the public one takes typed values, and Serialize writes a
 * fixed 50-byte ASCII record. A time that fails to parse is stored as DateTime.MinValue and
 * serialized as spaces, so the blank survives a round trip.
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
	public class VKMessage : SpiderMessageBase
	{
		public Int32 IndexCode
		{
			get { return (Int32) Get("IndexCode"); }
			set { Set("IndexCode", value, typeof(Int32)); }
		}
		public String IndexName
		{
			get { return (String) Get("IndexName"); }
			set { Set("IndexName", value, typeof(String)); }
		}
		public String IndexType
		{
			get { return (String) Get("IndexType"); }
			set { Set("IndexType", value, typeof(String)); }
		}
		public Int32 Numerator
		{
			get { return (Int32) Get("Numerator"); }
			set { Set("Numerator", value, typeof(Int32)); }
		}
		public TASEDecimalYiled IndexValue
		{
			get { return (TASEDecimalYiled) Get("IndexValue"); }
			set { Set("IndexValue", value, typeof(TASEDecimalYiled)); }
		}
		public TASEDecimalChangePriceYield PercentageChangeFromBase
		{
			get { return (TASEDecimalChangePriceYield) Get("PercentageChangeFromBase"); }
			set { Set("PercentageChangeFromBase", value, typeof(TASEDecimalChangePriceYield)); }
		}
		public DateTime TimeIndexCalculated
		{
			get { return (DateTime) Get("TimeIndexCalculated"); }
			set { Set("TimeIndexCalculated", value, typeof(DateTime)); }
		}
		public TASEDecimalYiled IndexValueExt
		{
			get { return (TASEDecimalYiled) Get("IndexValueExt"); }
			set { Set("IndexValueExt", value, typeof(TASEDecimalYiled)); }
		}

		public VKMessage() : base() { IndexType = string.Empty; }
		internal VKMessage (String IndexCode,   
							String IndexName,
							String IndexType,
							String Numerator,
							String IndexValue,
							String PercentageChangeFromBase,
							String TimeIndexCalculated,
							String IndexValueExt)
			: base()
		{
			// Blank or whitespace-only text gives 0; other text must parse as Int32 or this
			// throws. Numerator below follows the same rule.
			this.IndexCode              = IndexCode.Trim().Length > 0 ? Int32.Parse(IndexCode) : 0;
			this.IndexName              = IndexName;
			this.IndexType              = IndexType;
			this.Numerator              = Numerator.Trim().Length > 0 ? Int32.Parse(Numerator) : 0;
			this.IndexValue             = new TASEDecimalYiled(IndexValue);
			this.PercentageChangeFromBase = new TASEDecimalChangePriceYield(PercentageChangeFromBase);
			DateTime dt;
			// Reads only a time of day using the current culture. Because the format has no date,
			// TryParseExact supplies today's date as the date part, and a failed parse becomes
			// DateTime.MinValue.
			if (!DateTime.TryParseExact(TimeIndexCalculated, "HH:mm:ss", null, DateTimeStyles.None, out dt))
				dt = DateTime.MinValue;
			this.TimeIndexCalculated    = dt;
			this.IndexValueExt          = new TASEDecimalYiled(IndexValueExt);
		}
		public VKMessage (	Int32 IndexCode,   
							String IndexName,
							String IndexType,
							Int32 Numerator,
							TASEDecimalYiled IndexValue,
							TASEDecimalChangePriceYield PercentageChangeFromBase,
							DateTime TimeIndexCalculated,
							TASEDecimalYiled IndexValueExt)
			: base()
		{
			this.IndexCode                      = IndexCode;
			this.IndexName                      = IndexName;
			this.IndexType                      = IndexType;
			this.Numerator                      = Numerator;
			this.IndexValue                     = IndexValue;
			this.PercentageChangeFromBase       = PercentageChangeFromBase;
			this.TimeIndexCalculated            = TimeIndexCalculated;
			this.IndexValueExt                  = IndexValueExt;
		}

		public byte[] Serialize()
		{
			const int size = 50;
			byte[] bytes = new byte[size];

			Encoding.ASCII.GetBytes("VK", 0, 2, bytes, 0);
			// Three zero-padded digits at 2-4, so code 5 becomes "005".
			Encoding.ASCII.GetBytes(IndexCode.ToString("D3"), 0, 3, bytes, 2);
			const int NAME_SIZE = 7;
			if (IndexName.Length > NAME_SIZE)
				throw new Exception("IndexName too long: IndexName.Length ");
			// The name is right-aligned in 7 chars at 5-11, so "TA" becomes five spaces followed
			// by "TA"; names longer than 7 chars were already rejected by the check above.
			Encoding.ASCII.GetBytes(IndexName.PadLeft(NAME_SIZE), 0, NAME_SIZE, bytes, 5);
			// IndexType's first char goes at 12; an empty IndexType makes GetBytes throw.
			Encoding.ASCII.GetBytes(IndexType.ToString(), 0, 1, bytes, 12);
			// Four zero-padded digits at 13-16, so 12 becomes "0012".
			Encoding.ASCII.GetBytes(Numerator.ToString("D4"), 0, 4, bytes, 13);
			// These values are not padded, so their ToString results must be at least 7, 8 and 10
			// chars, or GetBytes throws; longer strings are cut to those widths.
			Encoding.ASCII.GetBytes(IndexValue.ToString(), 0, 7, bytes, 17);
			Encoding.ASCII.GetBytes(PercentageChangeFromBase.ToString(), 0, 8, bytes, 24);
			// MinValue marks an unparsed time and is written as eight spaces at 32-39 rather than
			// as a midnight time.
			if (TimeIndexCalculated == DateTime.MinValue)
                Encoding.ASCII.GetBytes(String.Empty.PadLeft(8), 0, 8, bytes, 32);
			else
                Encoding.ASCII.GetBytes(TimeIndexCalculated.ToString("HH:mm:ss"), 0, 8, bytes, 32);
			Encoding.ASCII.GetBytes(IndexValueExt.ToString(), 0, 10, bytes, 40);
		
			return bytes;
		}
	}
}
