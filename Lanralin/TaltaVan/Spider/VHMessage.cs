/*
 * Extends FHMessage with a percent-yield value and turns the result into a fixed 76-byte ASCII VH
 * record. PercentYield is stored through the inherited Get and Set; every other property used here
 * comes from FHMessage. The internal constructor hands its text fields to the FHMessage text
 * constructor and then parses PercentYield itself. The public constructor assigns the typed values
 * one property at a time, and Serialize writes them at fixed offsets.
 */
using System;
using System.Text;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    public class VHMessage : TaltaVan.Spider.FHMessage
    {
        /// <summary>
        /// Serialize gives this eight bytes, 31–38, right after PercentChange.
        /// </summary>
        public TASEDecimalChangePrice PercentYield
        {
            get
            {
                return (TASEDecimalChangePrice)Get("PercentYield");
            }
            set
            {
                Set("PercentYield", value, typeof(TASEDecimalChangePrice));
            }
        }

        #region Constructors
        /// <summary>
        /// The parameterless FHMessage constructor runs first, and then MarketID, Retransmission
        /// and CoordinatedTradeIndicator are set to empty values.
        /// </summary>
        public VHMessage() { MarketID = String.Empty; Retransmission = new TASERetransmissionCode(); CoordinatedTradeIndicator = string.Empty;}
        /// <summary>
        /// Passes every argument except PercentYield to the FHMessage constructor, with two empty
        /// strings as its fourteenth and fifteenth arguments. The base call takes no yield value,
        /// so PercentYield is parsed afterwards.
        /// </summary>
        internal VHMessage(String MarketID, String SecurityID, String LastTradePrice, String LastTradeTime, String PercentChange, String PercentYield, String LastTradeVolume, String TotalVolume, String TotalMonetaryVolume, String NumberOfTrades, String Retransmission, String CoordinatedTradeIndicator, String IsTotalVolumeInThousand, String IsTotalMonetaryVolumeInThousand, String LastTradePriceInBook, String LastTradeTimeInBook, String BlockTotalVolume, String BlockTotalMonetaryVolume, String BlockTotalTrades)
            : base(MarketID, SecurityID, LastTradePrice, LastTradeTime, PercentChange, LastTradeVolume, TotalVolume, TotalMonetaryVolume, NumberOfTrades, Retransmission, CoordinatedTradeIndicator, IsTotalVolumeInThousand, IsTotalMonetaryVolumeInThousand, "", "", LastTradePriceInBook, LastTradeTimeInBook, BlockTotalVolume, BlockTotalMonetaryVolume, BlockTotalTrades)
        {
            this.PercentYield = new TASEDecimalChangePrice(PercentYield);
        }

        /// <summary>
        /// No base constructor is named here, so the parameterless FHMessage constructor runs
        /// before these assignments.
        /// </summary>
        public VHMessage(String MarketID, UInt32 SecurityID, TASEDecimalPrice LastTradePrice, DateTime LastTradeTime, TASEDecimalChangePrice PercentChange, TASEDecimalChangePrice PercentYield, UInt32 LastTradeVolume, UInt32 TotalVolume, UInt32 TotalMonetaryVolume, UInt32 NumberOfTrades, String Retransmission, String CoordinatedTradeIndicator, TASEThousandIndicator IsTotalVolumeInThousand, TASEThousandIndicator IsTotalMonetaryVolumeInThousand)
        {
            this.MarketID = MarketID;
            this.SecurityID = SecurityID;
            this.LastTradePrice = LastTradePrice;
            this.LastTradeTime = LastTradeTime;
            this.PercentChange = PercentChange;
            this.PercentYield = PercentYield;
            // The unsigned counts become TASEDecimalPrice through explicit casts to match the type
            // of these inherited properties.
            this.LastTradeVolume = (TASEDecimalPrice)LastTradeVolume;
            this.TotalVolume = (TASEDecimalPrice)TotalVolume;
            this.TotalMonetaryVolume = (TASEDecimalPrice)TotalMonetaryVolume;
            this.NumberOfTrades = (TASEDecimalPrice)NumberOfTrades;
            // Retransmission is wrapped in a TASERetransmissionCode, the same type the default
            // constructor assigns.
            this.Retransmission = new TASERetransmissionCode(Retransmission);
            this.CoordinatedTradeIndicator = CoordinatedTradeIndicator;
            this.IsTotalVolumeInThousand = IsTotalVolumeInThousand;
            this.IsTotalMonetaryVolumeInThousand = IsTotalMonetaryVolumeInThousand;

        }

        #endregion //Constructors

        /// <summary>
        /// Each slot copies exactly its width from the start of the value's text; shorter text
        /// makes GetBytes throw, and longer text is cut. A LastTradeTime equal to DateTime.MinValue
        /// is written as five spaces; any other time is written as 24-hour "HH:mm" (e.g. 14:05) in
        /// bytes 18–22.
        /// </summary>
        public byte[] Serialize()
        {
            // 76 bytes = 2 type + 1 market + 8 security + 7 price + 5 time + 8 change + 8 yield +
            // three volumes of 9 + 6 trade count + four one-byte indicators.
            byte[] buffer = new byte[76];
            //Message TYPE
            Encoding.ASCII.GetBytes("VH", 0, 2, buffer, 0);
            //Market ID
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, buffer, 2);
            //Security ID
            Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, buffer, 3);
            //Last Trade Price
            Encoding.ASCII.GetBytes(LastTradePrice.ToString(), 0, 7, buffer, 11);
            //Last Trade Time
            if (LastTradeTime == DateTime.MinValue)
                Encoding.ASCII.GetBytes("".PadLeft(5), 0, 5, buffer, 18);
            else
                Encoding.ASCII.GetBytes(LastTradeTime.ToString("HH:mm"), 0, 5, buffer, 18);
            //PercentChange
            Encoding.ASCII.GetBytes(PercentChange.ToString(), 0, 8, buffer, 23);
            //PercentYield
            Encoding.ASCII.GetBytes(PercentYield.ToString(), 0, 8, buffer, 31);
            //LastTradeVolume
            Encoding.ASCII.GetBytes(LastTradeVolume.ToString(), 0, 9, buffer, 39);
            //TotalVolume
            Encoding.ASCII.GetBytes(TotalVolume.ToString(), 0, 9, buffer, 48);
            //TotalMonetaryVolume
            Encoding.ASCII.GetBytes(TotalMonetaryVolume.ToString(), 0, 9, buffer, 57);
            //NumberOfTrades
            Encoding.ASCII.GetBytes(NumberOfTrades.ToString(), 0, 6, buffer, 66);
            //Retransmission
            Encoding.ASCII.GetBytes(Retransmission.ToString(), 0, 1, buffer, 72);
            //CoordinatedTradeIndicator
            Encoding.ASCII.GetBytes(CoordinatedTradeIndicator.ToString(), 0, 1, buffer, 73);
            //IsTotalVolumeInThousand
            Encoding.ASCII.GetBytes(IsTotalVolumeInThousand.ToString(), 0, 1, buffer, 74);
            //IsTotalMonetaryVolumeInThousand
            Encoding.ASCII.GetBytes(IsTotalMonetaryVolumeInThousand.ToString(), 0, 1, buffer, 75);

            // NumberOfTrades takes six bytes, 66–71, and the four one-byte indicators fill bytes
            // 72–75.
            return buffer;
        }
    }
}
