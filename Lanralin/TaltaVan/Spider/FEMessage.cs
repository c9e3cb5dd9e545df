using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using TaltaVan;
using TaltaVan.Types;

/*

FE - Sell/BUY Aggregate Queue

VE - Buy Aggregate Queue

VF - Sell Aggregate Queue

*/

namespace TaltaVan.Spider
{
    /// <summary>
    /// This class represents an Aggregate Queue FE message.
    /// </summary>
    public class FEMessage : SpiderMessageBase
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
        /// Buy / Sell 1st Price
        /// </summary>
        public TASEDecimalPrice BidPrice1
        {
            get { return (TASEDecimalPrice)Get( "BidPrice1" ); }
            set { Set( "BidPrice1", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy / Sell 2st Price
        /// </summary>
        public TASEDecimalPrice BidPrice2
        {
            get { return (TASEDecimalPrice)Get( "BidPrice2" ); }
            set { Set( "BidPrice2", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy / Sell 3rd Price
        /// </summary>
        public TASEDecimalPrice BidPrice3
        {
            get { return (TASEDecimalPrice)Get( "BidPrice3" ); }
            set { Set( "BidPrice3", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy / Sell 4th Price
        /// </summary>
        public TASEDecimalPrice BidPrice4
        {
            get { return (TASEDecimalPrice)Get( "BidPrice4" ); }
            set { Set( "BidPrice4", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buye / Sell 5th Price
        /// </summary>
        public TASEDecimalPrice BidPrice5
        {
            get { return (TASEDecimalPrice)Get( "BidPrice5" ); }
            set { Set( "BidPrice5", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy / Sell Volume of 1st Price
        /// </summary>
        public TASEDecimalPrice BidVolume1
        {
            get { return (TASEDecimalPrice)Get( "BidVolume1" ); }
            set { Set( "BidVolume1", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy / Sell Volume of 2nd Price
        /// </summary>
        public TASEDecimalPrice BidVolume2
        {
            get { return (TASEDecimalPrice)Get( "BidVolume2" ); }
            set { Set( "BidVolume2", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy / Sell Volume of 3rd Price
        /// </summary>
        public TASEDecimalPrice BidVolume3
        {
            get { return (TASEDecimalPrice)Get( "BidVolume3" ); }
            set { Set( "BidVolume3", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy / Sell Volume of 4th Price
        /// </summary>
        public TASEDecimalPrice BidVolume4
        {
            get { return (TASEDecimalPrice)Get( "BidVolume4" ); }
            set { Set( "BidVolume4", value, typeof( TASEDecimalPrice ) ); }
        }

        /// <summary>
        /// Buy / Sell Volume of 5th Price
        /// </summary>
        public TASEDecimalPrice BidVolume5
        {
            get { return (TASEDecimalPrice)Get( "BidVolume5" ); }
            set { Set( "BidVolume5", value, typeof( TASEDecimalPrice ) ); }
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
        public FEMessage()
        {
            // Only the string fields and the count get defaults. SecurityID and the price and
            // volume fields stay unset until assigned.
            MarketID = string.Empty;
            Retransmission = string.Empty;
            LevelsCount = 0;
        }

        /// <summary>
        /// Constructor from string
        /// </summary>
        /// <param name="MarketID">Market Code</param>
        /// <param name="SecurityID">Security Code</param>
        /// <param name="BidPrice1">Buy / Sell 1st Price</param>
        /// <param name="BidPrice2">Buy / Sell 2st Price</param>
        /// <param name="BidPrice3">Buy / Sell 3rd Price</param>
        /// <param name="BidVolume1">Buy / Sell Volume of 1st Price</param>
        /// <param name="BidVolume2">Buy / Sell Volume of 2nd Price</param>
        /// <param name="BidVolume3">Buy / Sell Volume of 3rd Price</param>
        /// <param name="LevelsCount">Number of price levels contained in the message aggregate queue</param>
        /// <param name="BidPrice4">Buy / Sell 4th Price</param>
        /// <param name="BidVolume4">Buy / Sell Volume of 4th Price</param>
        /// <param name="BidPrice5">Buye / Sell 5th Price</param>
        /// <param name="BidVolume5">Buy / Sell Volume of 5th Price</param>
        internal FEMessage( string MarketID,
			 string SecurityID,
			 string BidPrice1,
			 string BidPrice2,
			 string BidPrice3,
			 string BidVolume1,
			 string BidVolume2,
			 string BidVolume3,
			 string Retransmission,
			 string LevelsCount,
			 string BidPrice4,
			 string BidVolume4,
			 string BidPrice5,
			 string BidVolume5 )
        {
            this.MarketID = MarketID;
            // A blank or whitespace-only code becomes 0. Otherwise uint.Parse throws on
            // non-digits, a minus sign or values above uint.MaxValue.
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
            this.Retransmission = Retransmission;
            // Same rule as SecurityID: blank gives 0, anything else must parse as a uint.
            this.LevelsCount = LevelsCount.Trim().Length == 0 ? 0 : uint.Parse( LevelsCount );
        }

        /// <summary>
        /// Constructor from basic types
        /// </summary>
        /// <param name="MarketID">Market Code</param>
        /// <param name="SecurityID">Security Code</param>
        /// <param name="BidPrice1">Buy / Sell 1st Price</param>
        /// <param name="BidPrice2">Buy / Sell 2st Price</param>
        /// <param name="BidPrice3">Buy / Sell 3rd Price</param>
        /// <param name="BidVolume1">Buy / Sell Volume of 1st Price</param>
        /// <param name="BidVolume2">Buy / Sell Volume of 2nd Price</param>
        /// <param name="BidVolume3">Buy / Sell Volume of 3rd Price</param>
        /// <param name="LevelsCount">Number of price levels contained in the message aggregate queue</param>
        /// <param name="BidPrice4">Buy / Sell 4th Price</param>
        /// <param name="BidVolume4">Buy / Sell Volume of 4th Price</param>
        /// <param name="BidPrice5">Buye / Sell 5th Price</param>
        /// <param name="BidVolume5">Buy / Sell Volume of 5th Price</param>
        public FEMessage( string MarketID,
			 uint SecurityID,
			 TASEDecimalPrice BidPrice1,
			 TASEDecimalPrice BidPrice2,
			 TASEDecimalPrice BidPrice3,
			 TASEDecimalPrice BidVolume1,
			 TASEDecimalPrice BidVolume2,
			 TASEDecimalPrice BidVolume3,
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
            this.Retransmission = Retransmission;
            this.LevelsCount = LevelsCount;
        }
         

        /// <summary>
        /// Writes the 94-byte FE record: 2+1+8+3×7+3×9+1+2+7+9+7+9 = 94, so every byte is written
        /// when every field succeeds. Levels 4 and 5 come after the level count, not after level 3,
        /// so the order of the calls below fixes the layout. Each field is copied at a fixed start,
        /// and the next field's start is this field's start plus its width.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] bytes = new byte[ 94 ];

            // The record type is bytes 0-1.
            Encoding.ASCII.GetBytes( "FE", 0, 2, bytes, 0 );
            // Copies exactly one character of MarketID to byte 2. Encoding.GetBytes throws
            // ArgumentOutOfRangeException if the string is shorter than the count. Any characters
            // past the count are dropped.
            Encoding.ASCII.GetBytes( this.MarketID.ToString(), 0, 1, bytes, 2 );
            // D8 zero-pads to eight digits, e.g. SecurityID 1234 gives "00001234" in bytes 3-10. A
            // value of nine or more digits yields a longer string, and only its first eight
            // characters are copied.
            Encoding.ASCII.GetBytes( this.SecurityID.ToString( "D8" ), 0, 8, bytes, 3 );
            // Each price takes seven characters, so its ToString must give at least seven. Price 1
            // is bytes 11-17, price 2 is 18-24 and price 3 is 25-31.
            Encoding.ASCII.GetBytes( this.BidPrice1.ToString(), 0, 7, bytes, 11 );
            Encoding.ASCII.GetBytes( this.BidPrice2.ToString(), 0, 7, bytes, 18 );
            Encoding.ASCII.GetBytes( this.BidPrice3.ToString(), 0, 7, bytes, 25 );
            // Each volume takes nine characters. Volume 1 is bytes 32-40, volume 2 is 41-49 and
            // volume 3 is 50-58.
            Encoding.ASCII.GetBytes( this.BidVolume1.ToString(), 0, 9, bytes, 32 );
            Encoding.ASCII.GetBytes( this.BidVolume2.ToString(), 0, 9, bytes, 41 );
            Encoding.ASCII.GetBytes( this.BidVolume3.ToString(), 0, 9, bytes, 50 );
            // A single character in byte 59.
            Encoding.ASCII.GetBytes( this.Retransmission.ToString(), 0, 1, bytes, 59 );
            // D2 gives two digits, e.g. 5 becomes "05", in bytes 60-61.
            Encoding.ASCII.GetBytes( this.LevelsCount.ToString( "D2" ), 0, 2, bytes, 60 );
            // Levels 4 and 5 follow the count: price 4 is bytes 62-68, volume 4 is 69-77, price 5
            // is 78-84 and volume 5 is 85-93.
            Encoding.ASCII.GetBytes( this.BidPrice4.ToString(), 0, 7, bytes, 62 );
            Encoding.ASCII.GetBytes( this.BidVolume4.ToString(), 0, 9, bytes, 69 );
            Encoding.ASCII.GetBytes( this.BidPrice5.ToString(), 0, 7, bytes, 78 );
            Encoding.ASCII.GetBytes( this.BidVolume5.ToString(), 0, 9, bytes, 85 );

            return bytes;
        }
    }
}
