/*
 * Holds one VG record and turns it into a fixed 44-byte ASCII record. The record carries a
 * security's price, price code, volume, percent change and yield, plus a retransmission flag.
 * Properties store and fetch values through the base class's Get and Set, keyed by property name.
 * The internal constructor parses raw text, the public one takes typed values, and Serialize
 * places each value's text at a fixed offset. In this record the retransmission byte sits between
 * the volume and the percent change, not at the end.
 */
using System;
using System.Text;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    public class VGMessage : TaltaVan.Spider.SpiderMessageBase
    {
        #region Fields

        public String MarketID
        {
            get
            {
                return (String)Get("MarketID");
            }
            set
            {
                Set("MarketID", value, typeof(String));
            }
        }
        public UInt32 SecurityID
        {
            get
            {
                return (UInt32)Get("SecurityID");
            }
            set
            {
                Set("SecurityID", value, typeof(UInt32));
            }
        }
        public TASEDecimalPrice Price
        {
            get
            {
                return (TASEDecimalPrice)Get("Price");
            }
            set
            {
                Set("Price", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEPriceCode PriceCode
        {
            get
            {
                return (TASEPriceCode)Get("PriceCode");
            }
            set
            {
                Set("PriceCode", value, typeof(TASEPriceCode));
            }
        }
        /// <summary>
        /// Volume uses the same type as Price, but Serialize gives it nine bytes instead of seven.
        /// </summary>
        public TASEDecimalPrice Volume
        {
            get
            {
                return (TASEDecimalPrice)Get("Volume");
            }
            set
            {
                Set("Volume", value, typeof(TASEDecimalPrice));
            }
        }
        public String Retransmission
        {
            get
            {
                return (String)Get("Retransmission");
            }
            set
            {
                Set("Retransmission", value, typeof(String));
            }
        }
        /// <summary>
        /// PercentChange and Yield each have their own type; for Serialize, their text must be at
        /// least 8 and 7 characters long respectively.
        /// </summary>
        public TASEDecimalChangePriceYield PercentChange
        {
            get
            {
                return (TASEDecimalChangePriceYield)Get("PercentChange");
            }
            set
            {
                Set("PercentChange", value, typeof(TASEDecimalChangePriceYield));
            }
        }
        public TASEDecimalYiled Yield
        {
            get
            {
                return (TASEDecimalYiled)Get("Yield");
            }
            set
            {
                Set("Yield", value, typeof(TASEDecimalYiled));
            }
        }

        #endregion //Fields

        #region Constructors
        /// <summary>
        /// Gives defaults only to MarketID, PriceCode and Retransmission; the numeric values stay
        /// unassigned.
        /// </summary>
        public VGMessage() { MarketID = String.Empty; PriceCode = new TASEPriceCode(); Retransmission = String.Empty; }
        /// <summary>
        /// The parameters follow the record layout: price, code, volume, retransmission, then
        /// percent change and yield. Every text field except MarketID and Retransmission is passed
        /// to its type's string constructor.
        /// </summary>
        internal VGMessage(String MarketID, String SecurityID, String Price, String PriceCode, String Volume, String Retransmission, String PercentChange, String Yield)
        {
            this.MarketID = MarketID;
            // A blank or whitespace ID becomes 0; any other text must parse as an unsigned 32-bit
            // number, or UInt32.Parse throws.
            this.SecurityID = (SecurityID.Trim().Length == 0) ? 0 : UInt32.Parse(SecurityID);
            this.Price = new TASEDecimalPrice(Price);
            this.PriceCode = new TASEPriceCode(PriceCode);
            this.Volume = new TASEDecimalPrice(Volume);
            this.Retransmission = Retransmission;
            this.PercentChange = new TASEDecimalChangePriceYield(PercentChange);
            this.Yield = new TASEDecimalYiled(Yield);
        }
        /// <summary>
        /// The price code arrives as a string and is wrapped here, as in the internal constructor;
        /// all other values are stored unchanged.
        /// </summary>
        public VGMessage(String MarketID, UInt32 SecurityID, TASEDecimalPrice Price, String PriceCode, TASEDecimalPrice Volume, String Retransmission, TASEDecimalChangePriceYield PercentChange, TASEDecimalYiled Yield)
        {
            this.MarketID = MarketID;
            this.SecurityID = SecurityID;
            this.Price = Price;

            this.PriceCode = new TASEPriceCode(PriceCode);


            this.Volume = Volume;
            this.Retransmission = Retransmission;
            this.PercentChange = PercentChange;
            this.Yield = Yield;
        }

        #endregion //Constructors

        /// <summary>
        /// Each slot copies exactly its width from the start of the value's text; text shorter than
        /// the slot makes GetBytes throw, and longer text is cut.
        /// </summary>
        public byte[] Serialize()
        {
            // 44 bytes = 2 type + 1 market + 8 security + 7 price + 1 code + 9 volume + 1
            // retransmission + 8 percent change + 7 yield.
            byte[] buffer = new byte[44];
            //Message TYPE
            Encoding.ASCII.GetBytes("VG", 0, 2, buffer, 0);
            //Market ID
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, buffer, 2);
            //Security ID
            Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, buffer, 3);
            //Price
            Encoding.ASCII.GetBytes(Price.ToString(), 0, 7, buffer, 11);
            //PriceCode
            Encoding.ASCII.GetBytes(PriceCode.ToString(), 0, 1, buffer, 18);
            //Volume
            Encoding.ASCII.GetBytes(Volume.ToString(), 0, 9, buffer, 19);
            //Retransmission
            Encoding.ASCII.GetBytes(Retransmission.ToString(), 0, 1, buffer, 28);
            //PercentChange
            Encoding.ASCII.GetBytes(PercentChange.ToString(), 0, 8, buffer, 29);
            //Yield
            Encoding.ASCII.GetBytes(Yield.ToString(), 0, 7, buffer, 37);
            // Volume fills bytes 19–27, and Yield fills the final bytes, 37–43.
            return buffer;
        }
    }
}
