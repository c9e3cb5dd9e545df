using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using TaltaVan;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    /// <summary>
    /// This class represents an Aggregate Queue VE message.
    /// </summary>
    public class VEMessage : SpiderMessageBase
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
        /// Buy Price 1
        /// </summary>
        public TASEDecimalPrice BidPrice1
        {
            get { return (TASEDecimalPrice)Get( "BidPrice1" ); }
            set { Set( "BidPrice1", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Price 2
        /// </summary>
        public TASEDecimalPrice BidPrice2
        {
            get { return (TASEDecimalPrice)Get( "BidPrice2" ); }
            set { Set( "BidPrice2", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Price 3
        /// </summary>
        public TASEDecimalPrice BidPrice3
        {
            get { return (TASEDecimalPrice)Get( "BidPrice3" ); }
            set { Set( "BidPrice3", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Price 4
        /// </summary>
        public TASEDecimalPrice BidPrice4
        {
            get { return (TASEDecimalPrice)Get( "BidPrice4" ); }
            set { Set( "BidPrice4", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buye Price 5
        /// </summary>
        public TASEDecimalPrice BidPrice5
        {
            get { return (TASEDecimalPrice)Get( "BidPrice5" ); }
            set { Set( "BidPrice5", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Volume of 1st Price
        /// </summary>
        public TASEDecimalPrice BidVolume1
        {
            get { return (TASEDecimalPrice)Get( "BidVolume1" ); }
            set { Set( "BidVolume1", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Volume of 2nd Price
        /// </summary>
        public TASEDecimalPrice BidVolume2
        {
            get { return (TASEDecimalPrice)Get( "BidVolume2" ); }
            set { Set( "BidVolume2", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Volume of 3rd Price
        /// </summary>
        public TASEDecimalPrice BidVolume3
        {
            get { return (TASEDecimalPrice)Get( "BidVolume3" ); }
            set { Set( "BidVolume3", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Volume of 4th Price
        /// </summary>
        public TASEDecimalPrice BidVolume4
        {
            get { return (TASEDecimalPrice)Get( "BidVolume4" ); }
            set { Set( "BidVolume4", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Volume of 5th Price
        /// </summary>
        public TASEDecimalPrice BidVolume5
        {
            get { return (TASEDecimalPrice)Get( "BidVolume5" ); }
            set { Set( "BidVolume5", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy Volume in Market Price (Price = 0)  
        /// </summary>   
        public TASEDecimalPrice BidVolumeAtMarketPrice
        {
            get { return (TASEDecimalPrice)Get( "BidVolumeAtMarketPrice" ); }
            set { Set( "BidVolumeAtMarketPrice", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Inform if a security has market orders that Not included in the Sum Volume 
        /// </summary>        
        public string BidVolumeAtMarketPriceCode
        {
            get { return (string)Get( "BidVolumeAtMarketPriceCode" ); }
            set { Set( "BidVolumeAtMarketPriceCode", value, typeof( string ) ); }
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
        public VEMessage()
        {
            // Only the string fields and the count are given defaults. The code, prices and
            // volumes stay unset here.
            MarketID = string.Empty;
            BidVolumeAtMarketPriceCode = string.Empty;
            Retransmission = string.Empty;
            LevelsCount = 0;
        }

        /// <summary>
        /// Constructor from string
        /// </summary>
        /// <param name="MarketID">Market Code</param>
        /// <param name="SecurityID">Security Code</param>
        /// <param name="BidPrice1">Buy Price 1</param>
        /// <param name="BidPrice2">Buy Price 2</param>
        /// <param name="BidPrice3">Buy Price 3</param>
        /// <param name="BidVolume1">Buy Volume of 1st Price</param>
        /// <param name="BidVolume2">Buy Volume of 2nd Price</param>
        /// <param name="BidVolume3">Buy Volume of 3rd Price</param>
        /// <param name="BidVolumeAtMarketPrice">Buy Volume in Market Price (Price = 0)  </param>
        /// <param name="BidVolumeAtMarketPriceCode">Inform if a security has market orders that Not included in the Sum Volume </param>
        /// <param name="LevelsCount">Number of price levels contained in the message aggregate queue</param>
        /// <param name="BidPrice4">Buy Price 4</param>
        /// <param name="BidVolume4">Buy Volume of 4th Price</param>
        /// <param name="BidPrice5">Buye Price 5</param>
        /// <param name="BidVolume5">Buy Volume of 5th Price</param>
        internal VEMessage( string MarketID,
			 string SecurityID,
			 string BidPrice1,
			 string BidPrice2,
			 string BidPrice3,
			 string BidVolume1,
			 string BidVolume2,
			 string BidVolume3,
			 string BidVolumeAtMarketPrice,
			 string BidVolumeAtMarketPriceCode,
			 string Retransmission,
			 string LevelsCount,
			 string BidPrice4,
			 string BidVolume4,
			 string BidPrice5,
			 string BidVolume5 )
        {
            this.MarketID = MarketID;
            // Blank input becomes 0. Otherwise uint.Parse throws on non-numeric, negative or
            // overflowing text.
            this.SecurityID = SecurityID.Trim().Length == 0 ? 0 : uint.Parse( SecurityID );
            this.BidPrice1 = new TASEDecimalPrice( BidPrice1 );
            this.BidPrice2 = new TASEDecimalPrice( BidPrice2 );
            this.BidPrice3 = new TASEDecimalPrice( BidPrice3 );
            this.BidPrice4 = new TASEDecimalPrice( BidPrice4 );
            this.BidPrice5 = new TASEDecimalPrice( BidPrice5 );
            this.BidVolume1 = new TASEDecimalPrice( BidVolume1 );
            this.BidVolume2 = new TASEDecimalPrice( BidVolume2 );
            this.BidVolume3 = new TASEDecimalPrice( BidVolume3 );
            this.BidVolume4 = new TASEDecimalPrice( BidVolume4 );
            this.BidVolume5 = new TASEDecimalPrice( BidVolume5 );
            this.BidVolumeAtMarketPrice = new TASEDecimalPrice( BidVolumeAtMarketPrice );
            this.BidVolumeAtMarketPriceCode = BidVolumeAtMarketPriceCode;
            this.Retransmission = Retransmission;
            // Blank gives 0, and other text must parse as a uint.
            this.LevelsCount = LevelsCount.Trim().Length == 0 ? 0 : uint.Parse( LevelsCount );
        }

        /// <summary>
        /// Constructor from basic types
        /// </summary>
        /// <param name="MarketID">Market Code</param>
        /// <param name="SecurityID">Security Code</param>
        /// <param name="BidPrice1">Buy Price 1</param>
        /// <param name="BidPrice2">Buy Price 2</param>
        /// <param name="BidPrice3">Buy Price 3</param>
        /// <param name="BidVolume1">Buy Volume of 1st Price</param>
        /// <param name="BidVolume2">Buy Volume of 2nd Price</param>
        /// <param name="BidVolume3">Buy Volume of 3rd Price</param>
        /// <param name="BidVolumeAtMarketPrice">Buy Volume in Market Price (Price = 0)  </param>
        /// <param name="BidVolumeAtMarketPriceCode">Inform if a security has market orders that Not included in the Sum Volume </param>
        /// <param name="LevelsCount">Number of price levels contained in the message aggregate queue</param>
        /// <param name="BidPrice4">Buy Price 4</param>
        /// <param name="BidVolume4">Buy Volume of 4th Price</param>
        /// <param name="BidPrice5">Buye Price 5</param>
        /// <param name="BidVolume5">Buy Volume of 5th Price</param>
        public VEMessage( string MarketID,
			 uint SecurityID,
			 TASEDecimalPrice BidPrice1,
			 TASEDecimalPrice BidPrice2,
			 TASEDecimalPrice BidPrice3,
			 TASEDecimalPrice BidVolume1,
			 TASEDecimalPrice BidVolume2,
			 TASEDecimalPrice BidVolume3,
			 TASEDecimalPrice BidVolumeAtMarketPrice,
			 string BidVolumeAtMarketPriceCode,
			 string Retransmission,
			 uint LevelsCount,
			 TASEDecimalPrice BidPrice4,
			 TASEDecimalPrice BidVolume4,
			 TASEDecimalPrice BidPrice5,
			 TASEDecimalPrice BidVolume5 )
        {
            this.MarketID = MarketID;
            this.SecurityID = SecurityID;
            this.BidPrice1 = BidPrice1;
            this.BidPrice2 = BidPrice2;
            this.BidPrice3 = BidPrice3;
            this.BidPrice4 = BidPrice4;
            this.BidPrice5 = BidPrice5;
            this.BidVolume1 = BidVolume1;
            this.BidVolume2 = BidVolume2;
            this.BidVolume3 = BidVolume3;
            this.BidVolume4 = BidVolume4;
            this.BidVolume5 = BidVolume5;
            this.BidVolumeAtMarketPrice = BidVolumeAtMarketPrice;
            this.BidVolumeAtMarketPriceCode = BidVolumeAtMarketPriceCode;
            this.Retransmission = Retransmission;
            this.LevelsCount = LevelsCount;
        }

        /// <summary>
        /// Writes the 104-byte VE record. It is the FE layout with the market-price volume (9) and
        /// its code (1) inserted at 59-68. That moves retransmission, the count and levels 4-5 ten
        /// bytes later: 94 + 10 = 104. Each field's start is the previous field's start plus the
        /// previous field's width.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] bytes = new byte[ 104 ];

            Encoding.ASCII.GetBytes( "VE", 0, 2, bytes, 0 );
            // Exactly one character of MarketID goes to byte 2. A shorter string makes
            // Encoding.GetBytes throw, and a longer one is cut.
            Encoding.ASCII.GetBytes( this.MarketID.ToString(), 0, 1, bytes, 2 );
            // D8 zero-pads, e.g. 42 becomes "00000042" in bytes 3-10. Only the first eight
            // characters are copied.
            Encoding.ASCII.GetBytes( this.SecurityID.ToString( "D8" ), 0, 8, bytes, 3 );
            // Prices take seven characters each: bytes 11-17, 18-24 and 25-31.
            Encoding.ASCII.GetBytes( this.BidPrice1.ToString(), 0, 7, bytes, 11 );
            Encoding.ASCII.GetBytes( this.BidPrice2.ToString(), 0, 7, bytes, 18 );
            Encoding.ASCII.GetBytes( this.BidPrice3.ToString(), 0, 7, bytes, 25 );
            // Volumes take nine characters each: bytes 32-40, 41-49 and 50-58.
            Encoding.ASCII.GetBytes( this.BidVolume1.ToString(), 0, 9, bytes, 32 );
            Encoding.ASCII.GetBytes( this.BidVolume2.ToString(), 0, 9, bytes, 41 );
            Encoding.ASCII.GetBytes( this.BidVolume3.ToString(), 0, 9, bytes, 50 );
            // The market-price volume is nine characters in bytes 59-67, and its one-character
            // code is in byte 68.
            Encoding.ASCII.GetBytes( this.BidVolumeAtMarketPrice.ToString(), 0, 9, bytes, 59 );
            Encoding.ASCII.GetBytes( this.BidVolumeAtMarketPriceCode.ToString(), 0, 1, bytes, 68 );
            // The retransmission flag is byte 69.
            Encoding.ASCII.GetBytes( this.Retransmission.ToString(), 0, 1, bytes, 69 );
            // D2 pads the count to two digits in bytes 70-71, e.g. 3 gives "03".
            Encoding.ASCII.GetBytes( this.LevelsCount.ToString( "D2" ), 0, 2, bytes, 70 );
            // Price 4 is bytes 72-78, volume 4 is 79-87, price 5 is 88-94 and volume 5 is 95-103,
            // ending exactly at the buffer's end.
            Encoding.ASCII.GetBytes( this.BidPrice4.ToString(), 0, 7, bytes, 72 );
            Encoding.ASCII.GetBytes( this.BidVolume4.ToString(), 0, 9, bytes, 79 );
            Encoding.ASCII.GetBytes( this.BidPrice5.ToString(), 0, 7, bytes, 88 );
            Encoding.ASCII.GetBytes( this.BidVolume5.ToString(), 0, 9, bytes, 95 );

            return bytes;
        }
    }
}
