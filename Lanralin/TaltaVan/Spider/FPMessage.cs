/*
 * Carries one FP record in the base class's named, typed value store: market, underlying asset
 * code, type and ID, expiration date, final price at expiration and a multiplying factor. Only the
 * internal constructor turns raw text fields into typed values, and the class has no serializer.
 */
using System;
using System.Net.Sockets;
using System.Globalization;
using TaltaVan;
using TaltaVan.Types;
using TaltaVan.Spider;

namespace TaltaVan.Spider
{
	public class FPMessage : SpiderMessageBase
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
		public UInt32 UnderlyingAssetType
		{
			get { return (UInt32) Get("UnderlyingAssetType"); }
			set { Set("UnderlyingAssetType", value, typeof(UInt32)); }
		}
		public UInt32 UnderlyingAssetID
		{
			get { return (UInt32) Get("UnderlyingAssetID"); }
			set { Set("UnderlyingAssetID", value, typeof(UInt32)); }
		}
		public DateTime ExpirationDate
		{
			get { return (DateTime) Get("ExpirationDate"); }
			set { Set("ExpirationDate", value, typeof(DateTime)); }
		}
		public TASEDecimalPrice FinalPriceAtExpiration
		{
			get { return (TASEDecimalPrice) Get("FinalPriceAtExpiration"); }
			set { Set("FinalPriceAtExpiration", value, typeof(TASEDecimalPrice)); }
		}
		public TASEDecimalPrice MultFactor
		{
			get { return (TASEDecimalPrice) Get("MultFactor"); }
			set { Set("MultFactor", value, typeof(TASEDecimalPrice)); }
		}

        /// <summary>
        /// Assigns nothing, so each property holds whatever the base class supplies until it is
        /// set.
        /// </summary>
        public FPMessage() : base() { }
        internal FPMessage(String MarketID,
                            String UnderlyingAssetCode,
                            String UnderlyingAssetType,
                            String UnderlyingAssetIDStr,
                            String ExpirationDateStr,
                            String FinalPriceAtExpiration,
                            String MultFactor) 
            : base()
        {
            this.MarketID = MarketID;
            // Blank or whitespace-only text becomes 0; anything else must parse as UInt32 or the
            // constructor throws, and the asset type below follows the same rule.
            this.UnderlyingAssetCode = UnderlyingAssetCode.Trim().Length > 0 ? UInt32.Parse(UnderlyingAssetCode) : 0;
            this.UnderlyingAssetType = UnderlyingAssetType.Trim().Length > 0 ? UInt32.Parse(UnderlyingAssetType) : 0;
            UnderlyingAssetID = SpiderParser.ParseUInt32(UnderlyingAssetIDStr);
            // Expects day, month and four-digit year separated by slashes, read in invariant
            // culture; a failed parse leaves d at DateTime.MinValue, which callers can test for.
            DateTime d = DateTime.MinValue; DateTime.TryParseExact(ExpirationDateStr, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d);
            ExpirationDate = d;
            // Price text goes unchanged to TASEDecimalPrice, which does its own parsing, and the
            // same holds for the multiplying factor.
            this.FinalPriceAtExpiration = new TASEDecimalPrice(FinalPriceAtExpiration);
            this.MultFactor = new TASEDecimalPrice(MultFactor);
        }
	}
}
