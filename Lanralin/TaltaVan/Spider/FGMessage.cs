/*
 * Holds one FG record and turns it into a fixed 29-byte ASCII record. The record carries a
 * security's single price with its price code, price type, percent change and retransmission flag.
 * Properties are stored through the base class's Get and Set under their own names. The internal
 * constructor parses text fields, the public one takes typed values, and Serialize writes them end
 * to end at fixed offsets.
 */
using System;
using System.Text;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    public class FGMessage : TaltaVan.Spider.SpiderMessageBase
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
        /// <summary>
        /// Serialize gives the price seven bytes, 11–17.
        /// </summary>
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
        public String PriceType
        {
            get
            {
                return (String)Get("PriceType");
            }
            set
            {
                Set("PriceType", value, typeof(String));
            }
        }
        public TASEDecimalChangePrice PercentChange
        {
            get
            {
                return (TASEDecimalChangePrice)Get("PercentChange");
            }
            set
            {
                Set("PercentChange", value, typeof(TASEDecimalChangePrice));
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

        #endregion //Fields

        #region Constructors
        /// <summary>
        /// PriceCode starts as a default TASEPriceCode, while SecurityID, Price and PercentChange
        /// are left unassigned.
        /// </summary>
        public FGMessage() { MarketID = String.Empty; PriceCode = new TASEPriceCode(); PriceType = String.Empty; Retransmission = String.Empty; }
        /// <summary>
        /// Each text field is either kept as a string or handed to its type's string constructor;
        /// only SecurityID gets a blank check.
        /// </summary>
        internal FGMessage(String MarketID, String SecurityID, String Price, String PriceCode, String PriceType, String PercentChange, String Retransmission)
        {
            this.MarketID = MarketID;
            // Blank or whitespace gives 0. Other text goes to UInt32.Parse, which throws on
            // non-digits or on values outside the UInt32 range.
            this.SecurityID = (SecurityID.Trim().Length == 0) ? 0 : UInt32.Parse(SecurityID);
            this.Price = new TASEDecimalPrice(Price);
            this.PriceCode = new TASEPriceCode(PriceCode);
            this.PriceType = PriceType;
            this.PercentChange = new TASEDecimalChangePrice(PercentChange);
            this.Retransmission = Retransmission;

        }
        /// <summary>
        /// Unlike the other typed values, the price code arrives as a string and is wrapped in a
        /// TASEPriceCode, so both constructors build it the same way.
        /// </summary>
        public FGMessage(String MarketID, UInt32 SecurityID, TASEDecimalPrice Price, String PriceCode, String PriceType, TASEDecimalChangePrice PercentChange, String Retransmission)
        {
            this.MarketID = MarketID;
            this.SecurityID = SecurityID;
            this.Price = Price;

            this.PriceCode = new TASEPriceCode(PriceCode);


            this.PriceType = PriceType;
            this.PercentChange = PercentChange;
            this.Retransmission = Retransmission;

        }

        #endregion //Constructors

        /// <summary>
        /// Each slot copies exactly its width from the start of the value's text, so text shorter
        /// than the slot makes GetBytes throw and longer text is cut. MarketID, PriceType and
        /// Retransmission must each hold at least one character.
        /// </summary>
        public byte[] Serialize()
        {
            // 29 bytes = 2 type + 1 market + 8 security + 7 price + 1 price code + 1 price type +
            // 8 percent change + 1 retransmission.
            byte[] buffer = new byte[29];
            //Message TYPE
            Encoding.ASCII.GetBytes("FG", 0, 2, buffer, 0);
            //Market ID
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, buffer, 2);
            //Security ID
            Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, buffer, 3);
            //Price
            Encoding.ASCII.GetBytes(Price.ToString(), 0, 7, buffer, 11);
            //PriceCode
            Encoding.ASCII.GetBytes(PriceCode.ToString(), 0, 1, buffer, 18);
            //PriceType
            Encoding.ASCII.GetBytes(PriceType.ToString(), 0, 1, buffer, 19);
            //PercentChange
            Encoding.ASCII.GetBytes(PercentChange.ToString(), 0, 8, buffer, 20);
            //Retransmission
            Encoding.ASCII.GetBytes(Retransmission.ToString(), 0, 1, buffer, 28);
            // PercentChange fills bytes 20–27, and Retransmission takes the last byte, 28.
            return buffer;
        }
    }
}
