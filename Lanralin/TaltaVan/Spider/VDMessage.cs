/*
 * Holds a security trading-status record tagged "VD" and writes it as a fixed 45-byte ASCII
 * record, using the same field set and layout as FDMessage. Values are kept by name through the
 * base class Get and Set. The internal constructor parses text: blank numbers become 0, and the
 * time is read as HH:mm:ss, then HH:mm, else it becomes DateTime.MinValue. Serialize writes that
 * MinValue as five blanks.
 */
using System;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    /// <summary>
    /// VD Spider message
    /// </summary>
    public class VDMessage : SpiderMessageBase
    {
        #region VDMessage<FD> Members

        /// <summary>
        /// Each getter casts what Get returns to the property type. The value stored under the name
        /// must therefore be of that type.
        /// </summary>
        public string MarketID
        {
            get { return (string)Get("MarketID"); }
            set { Set("MarketID", value, typeof(string)); }
        }

        public uint SecurityID
        {
            get { return (uint)Get("SecurityID"); }
            set { Set("SecurityID", value, typeof(uint)); }
        }

        public string MarketStatus
        {
            get { return (string)Get("MarketStatus"); }
            set { Set("MarketStatus", value, typeof(string)); }
        }

        public string SecurityStatusCode
        {
            get { return (string)Get("SecurityStatusCode"); }
            set { Set("SecurityStatusCode", value, typeof(string)); }
        }

        public int TradeSuspensionCode
        {
            get { return (int)Get("TradeSuspensionCode"); }
            set { Set("TradeSuspensionCode", value, typeof(int)); }
        }

        public string TradeSuspension
        {
            get { return (string)Get("TradeSuspension"); }
            set { Set("TradeSuspension", value, typeof(string)); }
        }

        public DateTime TradeSuspensionTime
        {
            get { return (DateTime)Get("TradeSuspensionTime"); }
            set { Set("TradeSuspensionTime", value, typeof(DateTime)); }
        }

        #endregion
        
        #region

        /// <summary>
        /// Default constructor
        /// </summary>
        public VDMessage()
            : base()
        {
            // The three one-character fields start empty. Serialize needs one character from each,
            // so they must be set before it is called.
            MarketID = string.Empty;
            MarketStatus = string.Empty;
            SecurityStatusCode = string.Empty;
        }


        /// <summary>
        /// 'long' constructor
        /// </summary>
        /// <param name="MarketID"></param>
        /// <param name="SecurityID"></param>
        /// <param name="MarketStatus"></param>
        /// <param name="SecurityStatusCode"></param>
        /// <param name="TradeSuspensionCode"></param>
        /// <param name="TradeSuspension"></param>
        /// <param name="TradeSuspensionTime"></param>
        internal VDMessage(string MarketID,
                           string SecurityID,
                           string MarketStatus,
                           string SecurityStatusCode,
                           string TradeSuspensionCode,
                           string TradeSuspension,
                           string TradeSuspensionTime)
            : base()
        {
            this.MarketID = MarketID;
            // Whitespace-only text gives 0. Anything else must parse as an unsigned integer, or
            // uint.Parse throws. A null string throws at Trim.
            this.SecurityID = SecurityID.Trim().Length == 0 ? 0 : uint.Parse(SecurityID);
            this.MarketStatus = MarketStatus;
            this.SecurityStatusCode = SecurityStatusCode;
            // A blank code gives 0, and signed text such as "-3" parses.
            this.TradeSuspensionCode = TradeSuspensionCode.Trim().Length == 0 ? 0 : int.Parse(TradeSuspensionCode);
            this.TradeSuspension = TradeSuspension;
            DateTime tsTime;
            // "10:15:00" matches the first pattern, and "10:15" matches only the second. The ':'
            // is read as the current culture's time separator because the provider is null. The
            // result carries today's date, since the input has none.
            if(!DateTime.TryParseExact(TradeSuspensionTime, "HH:mm:ss", null,
                      System.Globalization.DateTimeStyles.None, out tsTime) &&
               !DateTime.TryParseExact(TradeSuspensionTime, "HH:mm", null,
                      System.Globalization.DateTimeStyles.None, out tsTime))
            {
                // MinValue marks a missing or unreadable time. Serialize looks for it to write
                // blanks.
                tsTime = DateTime.MinValue;
            }
            this.TradeSuspensionTime = tsTime;
        }
        
        /// <summary>
        /// 'short' constructor
        /// </summary>
        /// <param name="MarketID"></param>
        /// <param name="SecurityID"></param>
        /// <param name="MarketStatus"></param>
        /// <param name="SecurityStatusCode"></param>
        /// <param name="TradeSuspensionCode"></param>
        /// <param name="TradeSuspension"></param>
        /// <param name="TradeSuspensionTime"></param>
        public VDMessage(string MarketID,
                        uint SecurityID,
                        string MarketStatus,
                        string SecurityStatusCode,
                        int TradeSuspensionCode,
                        string TradeSuspension,
                        DateTime TradeSuspensionTime)
            :base()
        {
            this.MarketID = MarketID;
            // All values are stored unchecked. Pass DateTime.MinValue for the time to have it
            // serialized as spaces.
            this.SecurityID = SecurityID;
            this.MarketStatus = MarketStatus;
            this.SecurityStatusCode = SecurityStatusCode;
            this.TradeSuspensionCode = TradeSuspensionCode;
            this.TradeSuspension = TradeSuspension;
            this.TradeSuspensionTime = TradeSuspensionTime;
            
        }
        #endregion


        /// <summary>
        /// Serialize() serializes message fields in the form of an ASCII byte array
        /// </summary>
        /// <returns>serialized byte array</returns>
        public byte[] Serialize()
        {
            // Offsets: tag 0–1, market 2, security 3–10, market status 11, security status 12,
            // code 13–14, reason 15–39, time 40–44.
            byte[] msgBytes = new byte[45];
            Encoding.ASCII.GetBytes("VD", 0, 2, msgBytes, 0);
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, msgBytes, 2);
            Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, msgBytes, 3);
            Encoding.ASCII.GetBytes(MarketStatus.ToString(), 0, 1, msgBytes, 11);
            Encoding.ASCII.GetBytes(SecurityStatusCode.ToString(), 0, 1, msgBytes, 12);
            // The code is zero-padded to two digits, so 4 becomes "04".
            Encoding.ASCII.GetBytes(TradeSuspensionCode.ToString("D2"), 0, 2, msgBytes, 13);
            // Text longer than the 25-byte slot throws, because PadLeft below cannot shorten it.
            if (TradeSuspension.Length > 25)
            {
                throw new Exception("TradeSuspension too long: TradeSuspension.Length ");
            }
            // The reason is right-aligned with leading spaces to fill all 25 bytes.
            Encoding.ASCII.GetBytes(TradeSuspension.PadLeft(25), 0, 25, msgBytes, 15);
            // A time equal to MinValue leaves bytes 40 to 44 as spaces. Any other time is
            // formatted in the else branch.
            if (TradeSuspensionTime == DateTime.MinValue)
            {
                Encoding.ASCII.GetBytes(string.Empty.PadLeft(5), 0, 5, msgBytes, 40);
            }
            else
            {
                // "HH:mm" gives a 24-hour time such as "09:30", using the current culture's time
                // separator.
                Encoding.ASCII.GetBytes
                    (TradeSuspensionTime.ToString("HH:mm"), 0, 5,
                     msgBytes, 40);
            }
            return msgBytes;
        }

    }
}
