/*
 * Holds one FF record and turns it into a fixed 94-byte ASCII record. The record carries a
 * security's market ID, security ID, five levels of offer price and offer volume, a retransmission
 * flag and a level count. Each property reads and writes its value through the base class's Get
 * and Set under a key equal to the property name, so the class keeps no fields of its own. The
 * internal constructor parses raw text fields and the public one takes typed values. Serialize
 * then lays the values out at fixed offsets: levels one to three come before the retransmission
 * and level-count fields, and levels four and five come after them.
 */
using System;
using System.Text;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    /// <summary>
    /// Get and Set come from SpiderMessageBase; for each property, the type passed to Set matches
    /// the cast used in its getter.
    /// </summary>
    public class FFMessage : TaltaVan.Spider.SpiderMessageBase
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
        /// <summary>
        /// Stored as an unsigned number; Serialize writes it as eight zero-padded digits.
        /// </summary>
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


        public TASEDecimalPrice OfferPrice1
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferPrice1");
            }
            set
            {
                Set("OfferPrice1", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEDecimalPrice OfferPrice2
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferPrice2");
            }
            set
            {
                Set("OfferPrice2", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEDecimalPrice OfferPrice3
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferPrice3");
            }
            set
            {
                Set("OfferPrice3", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEDecimalPrice OfferPrice4
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferPrice4");
            }
            set
            {
                Set("OfferPrice4", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEDecimalPrice OfferPrice5
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferPrice5");
            }
            set
            {
                Set("OfferPrice5", value, typeof(TASEDecimalPrice));
            }
        }
        /// <summary>
        /// The volumes use the same type as the offer prices and share its text form, but Serialize
        /// gives each volume nine characters where a price gets seven.
        /// </summary>
        public TASEDecimalPrice OfferVolume1
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferVolume1");
            }
            set
            {
                Set("OfferVolume1", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEDecimalPrice OfferVolume2
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferVolume2");
            }
            set
            {
                Set("OfferVolume2", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEDecimalPrice OfferVolume3
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferVolume3");
            }
            set
            {
                Set("OfferVolume3", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEDecimalPrice OfferVolume4
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferVolume4");
            }
            set
            {
                Set("OfferVolume4", value, typeof(TASEDecimalPrice));
            }
        }
        public TASEDecimalPrice OfferVolume5
        {
            get
            {
                return (TASEDecimalPrice)Get("OfferVolume5");
            }
            set
            {
                Set("OfferVolume5", value, typeof(TASEDecimalPrice));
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
        /// Serialize writes this as two zero-padded digits, so 3 becomes "03"; only values up to 99
        /// fit the two-byte slot.
        /// </summary>
        public UInt32 LevelsCount
        {
            get
            {
                return (UInt32)Get("LevelsCount");
            }
            set
            {
                Set("LevelsCount", value, typeof(UInt32));
            }
        }

        #endregion //Fields

        #region Constructors
        /// <summary>
        /// Gives plain defaults only to MarketID, Retransmission and LevelsCount; the security ID,
        /// prices and volumes are left unassigned.
        /// </summary>
        public FFMessage() { MarketID = String.Empty; Retransmission = String.Empty; LevelsCount = 0; }
        /// <summary>
        /// Builds a message from raw text fields. The parameter order follows the record layout:
        /// levels one to three, then retransmission and level count, then price and volume for
        /// level four and for level five. Each price and volume string goes unchanged to the
        /// TASEDecimalPrice string constructor.
        /// </summary>
        internal FFMessage(String MarketID, String SecurityID, String OfferPrice1, String OfferPrice2, String OfferPrice3, String OfferVolume1, String OfferVolume2, String OfferVolume3, String Retransmission, String LevelsCount, String OfferPrice4, String OfferVolume4, String OfferPrice5, String OfferVolume5)
        {
            this.MarketID = MarketID;
            // A blank or all-whitespace ID becomes 0. Other text goes to UInt32.Parse, which
            // accepts surrounding whitespace but throws on non-digits or on values above
            // 4294967295; a null string fails at Trim.
            this.SecurityID = (SecurityID.Trim().Length == 0) ? 0 : UInt32.Parse(SecurityID);
            this.OfferPrice1 = new TASEDecimalPrice(OfferPrice1);
            this.OfferPrice2 = new TASEDecimalPrice(OfferPrice2);
            this.OfferPrice3 = new TASEDecimalPrice(OfferPrice3);
            this.OfferPrice4 = new TASEDecimalPrice(OfferPrice4);
            this.OfferPrice5 = new TASEDecimalPrice(OfferPrice5);
            this.OfferVolume1 = new TASEDecimalPrice(OfferVolume1);
            this.OfferVolume2 = new TASEDecimalPrice(OfferVolume2);
            this.OfferVolume3 = new TASEDecimalPrice(OfferVolume3);
            this.OfferVolume4 = new TASEDecimalPrice(OfferVolume4);
            this.OfferVolume5 = new TASEDecimalPrice(OfferVolume5);
            this.Retransmission = Retransmission;
            // Uses the same blank-to-zero rule as SecurityID, so "  " gives 0 and " 4" gives 4.
            this.LevelsCount = (LevelsCount.Trim().Length == 0) ? 0 : UInt32.Parse(LevelsCount);

        }
        /// <summary>
        /// Typed counterpart of the internal constructor with the same parameter order; it stores
        /// the values as given, with no parsing or checks.
        /// </summary>
        public FFMessage(String MarketID, UInt32 SecurityID, TASEDecimalPrice OfferPrice1, TASEDecimalPrice OfferPrice2, TASEDecimalPrice OfferPrice3, TASEDecimalPrice OfferVolume1, TASEDecimalPrice OfferVolume2, TASEDecimalPrice OfferVolume3, String Retransmission, UInt32 LevelsCount, TASEDecimalPrice OfferPrice4, TASEDecimalPrice OfferVolume4, TASEDecimalPrice OfferPrice5, TASEDecimalPrice OfferVolume5)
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
            this.Retransmission = Retransmission;
            this.LevelsCount = LevelsCount;

        }

        #endregion //Constructors

        /// <summary>
        /// Each Encoding.ASCII.GetBytes call copies exactly the slot's width from the start of the
        /// value's text. A longer string is cut to that width, and a shorter one makes GetBytes
        /// throw ArgumentOutOfRangeException, so every ToString result must be at least as long as
        /// its slot. Characters outside ASCII are written as '?'.
        /// </summary>
        public byte[] Serialize()
        {
            // 94 bytes = 2 type + 1 market + 8 security + five prices of 7 + five volumes of 9 + 1
            // retransmission + 2 level count; the slots sit end to end with no gaps.
            byte[] buffer = new byte[94];
            //Message TYPE
            Encoding.ASCII.GetBytes("FF", 0, 2, buffer, 0);
            //Market ID
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, buffer, 2);
            //Security ID
            Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, buffer, 3);
            //Offer price 1
            Encoding.ASCII.GetBytes(OfferPrice1.ToString(), 0, 7, buffer, 11);
            //Offer price 2
            Encoding.ASCII.GetBytes(OfferPrice2.ToString(), 0, 7, buffer, 18);
            //Offer price 3
            Encoding.ASCII.GetBytes(OfferPrice3.ToString(), 0, 7, buffer, 25);
            //Offer Volume 1
            Encoding.ASCII.GetBytes(OfferVolume1.ToString(), 0, 9, buffer, 32);
            //Offer Volume 2
            Encoding.ASCII.GetBytes(OfferVolume2.ToString(), 0, 9, buffer, 41);
            //Offer Volume 3
            Encoding.ASCII.GetBytes(OfferVolume3.ToString(), 0, 9, buffer, 50);
            //Retransmission
            Encoding.ASCII.GetBytes(Retransmission.ToString(), 0, 1, buffer, 59);
            //LevelsCount
            Encoding.ASCII.GetBytes(LevelsCount.ToString("D2"), 0, 2, buffer, 60);
            //Offer price 4
            Encoding.ASCII.GetBytes(OfferPrice4.ToString(), 0, 7, buffer, 62);
            //Offer Volume 4
            Encoding.ASCII.GetBytes(OfferVolume4.ToString(), 0, 9, buffer, 69);
            //Offer price 5
            Encoding.ASCII.GetBytes(OfferPrice5.ToString(), 0, 7, buffer, 78);
            //Offer Volume 5
            Encoding.ASCII.GetBytes(OfferVolume5.ToString(), 0, 9, buffer, 85);
            // Example: SecurityID 1234 fills bytes 3–10 as "00001234", and LevelsCount 5 fills
            // bytes 60–61 as "05".
            return buffer;
        }
    }
}
