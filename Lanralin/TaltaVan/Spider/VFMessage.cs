using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using TaltaVan;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    /// <summary>
    /// This class represents an Aggregate Queue VF message.
    /// </summary>
    public class VFMessage : SpiderMessageBase
    {
        /// <summary>
        /// Market Code
        /// </summary>
        public string MarketID
        {
            get { return (string)Get( "MarketID" ); }
            set { Set( "MarketID", value, typeof( string ) ); }
        }

        /// <summary>
        /// Security Code
        /// </summary>
        public uint SecurityID
        {
            get { return (uint)Get( "SecurityID" ); }
            set { Set( "SecurityID", value, typeof( uint ) ); }
        }

        /// <summary>
        /// Sell 1st Price
        /// </summary>
        public TASEDecimalPrice OfferPrice1
        {
            get { return (TASEDecimalPrice)Get( "OfferPrice1" ); }
            set { Set( "OfferPrice1", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell 2st Price
        /// </summary>
        public TASEDecimalPrice OfferPrice2
        {
            get { return (TASEDecimalPrice)Get( "OfferPrice2" ); }
            set { Set( "OfferPrice2", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell 3rd Price
        /// </summary>
        public TASEDecimalPrice OfferPrice3
        {
            get { return (TASEDecimalPrice)Get( "OfferPrice3" ); }
            set { Set( "OfferPrice3", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell 4th Price
        /// </summary>
        public TASEDecimalPrice OfferPrice4
        {
            get { return (TASEDecimalPrice)Get( "OfferPrice4" ); }
            set { Set( "OfferPrice4", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell 5th Price
        /// </summary>
        public TASEDecimalPrice OfferPrice5
        {
            get { return (TASEDecimalPrice)Get( "OfferPrice5" ); }
            set { Set( "OfferPrice5", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell Volume of 1st Price
        /// </summary>
        public TASEDecimalPrice OfferVolume1
        {
            get { return (TASEDecimalPrice)Get( "OfferVolume1" ); }
            set { Set( "OfferVolume1", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell Volume of 2nd Price
        /// </summary>
        public TASEDecimalPrice OfferVolume2
        {
            get { return (TASEDecimalPrice)Get( "OfferVolume2" ); }
            set { Set( "OfferVolume2", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell Volume of 3rd Price
        /// </summary>
        public TASEDecimalPrice OfferVolume3
        {
            get { return (TASEDecimalPrice)Get( "OfferVolume3" ); }
            set { Set( "OfferVolume3", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell Volume of 4th Price
        /// </summary>
        public TASEDecimalPrice OfferVolume4
        {
            get { return (TASEDecimalPrice)Get( "OfferVolume4" ); }
            set { Set( "OfferVolume4", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell Volume of 5th Price
        /// </summary>
        public TASEDecimalPrice OfferVolume5
        {
            get { return (TASEDecimalPrice)Get( "OfferVolume5" ); }
            set { Set( "OfferVolume5", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Sell Volume in Market Price (Price = 0)
        /// </summary>
        public TASEDecimalPrice OfferVolumeAtMarketPrice
        {
            get { return (TASEDecimalPrice)Get( "OfferVolumeAtMarketPrice" ); }
            set { Set( "OfferVolumeAtMarketPrice", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Inform if a security has market orders that Not included in the Sum Volume
        /// </summary>       
        public string OfferVolumeAtMarketPriceCode
        {
            get { return (string)Get( "OfferVolumeAtMarketPriceCode" ); }
            set { Set( "OfferVolumeAtMarketPriceCode", value, typeof( string ) ); }
        }

        public string Retransmission
        {
            get { return (string)Get( "Retransmission" ); }
            set { Set( "Retransmission", value, typeof( string ) ); }
        }

        /// <summary>
        /// Number of price levels contained in the message aggregate queue
        /// </summary>        
        public uint LevelsCount
        {
            get { return (uint)Get( "LevelsCount" ); }
            set { Set( "LevelsCount", value, typeof( uint ) ); }
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public VFMessage()
        {
            // SecurityID and the offer prices and volumes are left unset. Only the strings and the
            // count start with values.
            MarketID = string.Empty;
            OfferVolumeAtMarketPriceCode = string.Empty;
            Retransmission = string.Empty;
            LevelsCount = 0;
        }

        /// <summary>
        /// Constructor from string
        /// </summary>
        /// <param name="MarketID">Market Code</param>
        /// <param name="SecurityID">Security Code</param>
        /// <param name="OfferPrice1">Sell 1st Price</param>
        /// <param name="OfferPrice2">Sell 2st Price</param>
        /// <param name="OfferPrice3">Sell 3rd Price</param>
        /// <param name="OfferVolume1">Sell Volume of 1st Price</param>
        /// <param name="OfferVolume2">Sell Volume of 2nd Price</param>
        /// <param name="OfferVolume3">Sell Volume of 3rd Price</param>
        /// <param name="OfferVolumeAtMarketPrice">Sell Volume in Market Price (Price = 0)  </param>
        /// <param name="OfferVolumeAtMarketPriceCode">Inform if a security has market orders that Not included in the Sum Volume </param>
        /// <param name="LevelsCount">Number of price levels contained in the message aggregate queue</param>
        /// <param name="OfferPrice4">Sell 4th Price</param>
        /// <param name="OfferVolume4">Sell Volume of 4th Price</param>
        /// <param name="OfferPrice5">Sell 5th Price</param>
        /// <param name="OfferVolume5">Sell Volume of 5th Price</param>
        internal VFMessage( string MarketID,
			 string SecurityID,
			 string OfferPrice1,
			 string OfferPrice2,
			 string OfferPrice3,
			 string OfferVolume1,
			 string OfferVolume2,
			 string OfferVolume3,
			 string OfferVolumeAtMarketPrice,
			 string OfferVolumeAtMarketPriceCode,
			 string Retransmission,
			 string LevelsCount,
			 string OfferPrice4,
			 string OfferVolume4,
			 string OfferPrice5,
			 string OfferVolume5 )
        {
            this.MarketID = MarketID;
            // Whitespace-only text yields 0. Other text goes to uint.Parse, which throws on
            // non-digits or values past uint.MaxValue.
            this.SecurityID = SecurityID.Trim().Length == 0 ? 0 : uint.Parse( SecurityID );
            this.OfferPrice1 = new TASEDecimalPrice( OfferPrice1 );
            this.OfferPrice2 = new TASEDecimalPrice( OfferPrice2 );
            this.OfferPrice3 = new TASEDecimalPrice( OfferPrice3 );
            this.OfferPrice4 = new TASEDecimalPrice( OfferPrice4 );
            this.OfferPrice5 = new TASEDecimalPrice( OfferPrice5 );
            this.OfferVolume1 = new TASEDecimalPrice( OfferVolume1 );
            this.OfferVolume2 = new TASEDecimalPrice( OfferVolume2 );
            this.OfferVolume3 = new TASEDecimalPrice( OfferVolume3 );
            this.OfferVolume4 = new TASEDecimalPrice( OfferVolume4 );
            this.OfferVolume5 = new TASEDecimalPrice( OfferVolume5 );
            this.OfferVolumeAtMarketPrice = new TASEDecimalPrice( OfferVolumeAtMarketPrice );
            this.OfferVolumeAtMarketPriceCode = OfferVolumeAtMarketPriceCode;
            this.Retransmission = Retransmission;
            // Same blank-to-0 rule as SecurityID.
            this.LevelsCount = LevelsCount.Trim().Length == 0 ? 0 : uint.Parse( LevelsCount );
        }

        /// <summary>
        /// Constructor from basic types
        /// </summary>
        /// <param name="MarketID">Market Code</param>
        /// <param name="SecurityID">Security Code</param>
        /// <param name="OfferPrice1">Sell 1st Price</param>
        /// <param name="OfferPrice2">Sell 2st Price</param>
        /// <param name="OfferPrice3">Sell 3rd Price</param>
        /// <param name="OfferVolume1">Sell Volume of 1st Price</param>
        /// <param name="OfferVolume2">Sell Volume of 2nd Price</param>
        /// <param name="OfferVolume3">Sell Volume of 3rd Price</param>
        /// <param name="OfferVolumeAtMarketPrice">Sell Volume in Market Price (Price = 0)  </param>
        /// <param name="OfferVolumeAtMarketPriceCode">Inform if a security has market orders that Not included in the Sum Volume </param>
        /// <param name="LevelsCount">Number of price levels contained in the message aggregate queue</param>
        /// <param name="OfferPrice4">Sell 4th Price</param>
        /// <param name="OfferVolume4">Sell Volume of 4th Price</param>
        /// <param name="OfferPrice5">Sell 5th Price</param>
        /// <param name="OfferVolume5">Sell Volume of 5th Price</param>
        public VFMessage( string MarketID,
			 uint SecurityID,
			 TASEDecimalPrice OfferPrice1,
			 TASEDecimalPrice OfferPrice2,
			 TASEDecimalPrice OfferPrice3,
			 TASEDecimalPrice OfferVolume1,
			 TASEDecimalPrice OfferVolume2,
			 TASEDecimalPrice OfferVolume3,
			 TASEDecimalPrice OfferVolumeAtMarketPrice,
			 string OfferVolumeAtMarketPriceCode,
			 string Retransmission,
			 uint LevelsCount,
			 TASEDecimalPrice OfferPrice4,
			 TASEDecimalPrice OfferVolume4,
			 TASEDecimalPrice OfferPrice5,
			 TASEDecimalPrice OfferVolume5 )
        {
            this.MarketID = MarketID;
            this.SecurityID = SecurityID;
            this.OfferPrice1 = OfferPrice1;
            this.OfferPrice2 = OfferPrice2;
            this.OfferPrice3 = OfferPrice3;
            this.OfferPrice4 = OfferPrice4;
            this.OfferPrice5 = OfferPrice5;
            this.OfferVolume1 = OfferVolume1;
            this.OfferVolume2 = OfferVolume2;
            this.OfferVolume3 = OfferVolume3;
            this.OfferVolume4 = OfferVolume4;
            this.OfferVolume5 = OfferVolume5;
            this.OfferVolumeAtMarketPrice = OfferVolumeAtMarketPrice;
            this.OfferVolumeAtMarketPriceCode = OfferVolumeAtMarketPriceCode;
            this.Retransmission = Retransmission;
            this.LevelsCount = LevelsCount;
        }

        /// <summary>
        /// Writes the 104-byte VF record. The byte layout is identical to VE, with the offer fields
        /// in the bid positions. Levels 4 and 5 follow the level count, so reordering these calls
        /// changes the wire format.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] bytes = new byte[ 104 ];

            Encoding.ASCII.GetBytes( "VF", 0, 2, bytes, 0 );
            // One character of MarketID goes to byte 2. Encoding.GetBytes throws if the string has
            // fewer characters than the requested count.
            Encoding.ASCII.GetBytes( this.MarketID.ToString(), 0, 1, bytes, 2 );
            // D8 zero-pads to eight digits, e.g. 1234 gives "00001234" in bytes 3-10. Longer digit
            // strings are cut to their first eight characters.
            Encoding.ASCII.GetBytes( this.SecurityID.ToString( "D8" ), 0, 8, bytes, 3 );
            // Offer prices are seven characters each: bytes 11-17, 18-24 and 25-31.
            Encoding.ASCII.GetBytes( this.OfferPrice1.ToString(), 0, 7, bytes, 11 );
            Encoding.ASCII.GetBytes( this.OfferPrice2.ToString(), 0, 7, bytes, 18 );
            Encoding.ASCII.GetBytes( this.OfferPrice3.ToString(), 0, 7, bytes, 25 );
            // Offer volumes are nine characters each: bytes 32-40, 41-49 and 50-58.
            Encoding.ASCII.GetBytes( this.OfferVolume1.ToString(), 0, 9, bytes, 32 );
            Encoding.ASCII.GetBytes( this.OfferVolume2.ToString(), 0, 9, bytes, 41 );
            Encoding.ASCII.GetBytes( this.OfferVolume3.ToString(), 0, 9, bytes, 50 );
            // The market-price volume fills bytes 59-67, and the code character is byte 68.
            Encoding.ASCII.GetBytes( this.OfferVolumeAtMarketPrice.ToString(), 0, 9, bytes, 59 );
            Encoding.ASCII.GetBytes( this.OfferVolumeAtMarketPriceCode.ToString(), 0, 1, bytes, 68 );
            // The retransmission flag is byte 69, and the two-digit count is 70-71, e.g. 5 gives
            // "05".
            Encoding.ASCII.GetBytes( this.Retransmission.ToString(), 0, 1, bytes, 69 );
            Encoding.ASCII.GetBytes( this.LevelsCount.ToString( "D2" ), 0, 2, bytes, 70 );
            // Price 4 is bytes 72-78, volume 4 is 79-87, price 5 is 88-94 and volume 5 is 95-103,
            // for a total of 104.
            Encoding.ASCII.GetBytes( this.OfferPrice4.ToString(), 0, 7, bytes, 72 );
            Encoding.ASCII.GetBytes( this.OfferVolume4.ToString(), 0, 9, bytes, 79 );
            Encoding.ASCII.GetBytes( this.OfferPrice5.ToString(), 0, 7, bytes, 88 );
            Encoding.ASCII.GetBytes( this.OfferVolume5.ToString(), 0, 9, bytes, 95 );

            return bytes;
        }
    }
}
