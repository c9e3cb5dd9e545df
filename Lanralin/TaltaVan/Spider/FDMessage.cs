/*
 * Holds a security trading-status record and writes it as a fixed 45-byte ASCII record tagged
 * "FD". Its fields are market ID, security ID, market and security status, suspension code, reason
 * text and suspension time, kept by name through the base class Get and Set. The internal
 * constructor parses text, turning blank numbers into 0. It reads the time as HH:mm:ss or else
 * HH:mm, and stores DateTime.MinValue when neither fits. Serialize treats MinValue as "no time"
 * and writes five spaces in its place, so a missing time comes out blank.
 */
using System;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    /// <summary>
    /// FD Spider message
    /// </summary>
    public class FDMessage : SpiderMessageBase
    {
        #region IsSmessage<FD> Members

          /// <summary>
        /// Market ID field
        /// </summary>
        public string MarketID
        {
            get { return (string)Get("MarketID"); }
            set { Set("MarketID", value, typeof(string)); }
        }
        /// <summary>
        /// Security ID field
        /// </summary>
        public uint SecurityID
        {
            get { return (uint)Get("SecurityID"); }
            set { Set("SecurityID", value, typeof(uint)); }
        }
        /// <summary>
        /// Market status field
        /// </summary>
        public string MarketStatus
        {
            get { return (string)Get("MarketStatus"); }
            set { Set("MarketStatus", value, typeof(string)); }
        }
        /// <summary>
        /// Security status field
        /// </summary>
        public string SecurityStatusCode
        {
            get { return (string)Get("SecurityStatusCode"); }
            set { Set("SecurityStatusCode", value, typeof(string)); }
        }
        /// <summary>
        /// Trade suspension code field
        /// </summary>
        public int TradeSuspensionCode
        {
            get { return (int)Get("TradeSuspensionCode"); }
            set { Set("TradeSuspensionCode", value, typeof(int)); }
        }
        /// <summary>
        /// Trade suspension reason
        /// </summary>
        public string TradeSuspension
        {
            get { return (string)Get("TradeSuspension"); }
            set { Set("TradeSuspension", value, typeof(string)); }
        }
        /// <summary>
        /// Trade suspension time
        /// </summary>
        public DateTime TradeSuspensionTime
        {
            get { return (DateTime)Get("TradeSuspensionTime"); }
            set { Set("TradeSuspensionTime", value, typeof(DateTime)); }
        }

        #endregion

        #region constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public FDMessage()
            : base()
        {
            // Only the three one-character fields start as empty strings. Serialize copies one
            // character from each and would throw on empty, so they must be assigned before
            // serializing.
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
        internal FDMessage(string MarketID,
                           string SecurityID,
                           string MarketStatus,
                           string SecurityStatusCode,
                           string TradeSuspensionCode,
                           string TradeSuspension,
                           string TradeSuspensionTime)
            : base()
        {
            this.MarketID = MarketID;
            // Blank or whitespace-only text gives 0. Otherwise uint.Parse runs; it allows
            // surrounding spaces and throws on non-digits, negatives or overflow.
            this.SecurityID = SecurityID.Trim().Length==0 ? 0 : uint.Parse(SecurityID);
            this.MarketStatus = MarketStatus;
            this.SecurityStatusCode = SecurityStatusCode;
            // int.Parse accepts a sign here, so "-3" parses, while blank text gives 0.
            this.TradeSuspensionCode = TradeSuspensionCode.Trim().Length == 0 ? 0 : int.Parse(TradeSuspensionCode);
            this.TradeSuspension = TradeSuspension;
            DateTime tsTime;
            // The formats are tried in order: "09:30:15" matches the first, and "09:30" fails it
            // but matches the second. The null provider means the current culture, whose time
            // separator the ':' stands for. Because the text has no date part, the parsed value
            // carries today's date.
            if (!DateTime.TryParseExact(TradeSuspensionTime, "HH:mm:ss", null,
                      System.Globalization.DateTimeStyles.None, out tsTime) &&
                !DateTime.TryParseExact(TradeSuspensionTime, "HH:mm", null,
                      System.Globalization.DateTimeStyles.None, out tsTime))
            {
                // This repeats what a failed TryParseExact already leaves in tsTime. It is the
                // MinValue sentinel that Serialize checks.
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
         public FDMessage(string MarketID,
                         uint SecurityID,
                         string MarketStatus,
                         string SecurityStatusCode,
                         int TradeSuspensionCode,
                         string TradeSuspension,
                         DateTime TradeSuspensionTime)
            :base()
        {
            this.MarketID = MarketID;
            // Typed values are stored as given. A TradeSuspensionTime of DateTime.MinValue will be
            // written as blanks.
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
            // The 45 bytes are the tag 2, market 1, security 8, two status bytes, code 2, reason
            // 25 and time 5.
            byte[] msgBytes = new byte[45];
            Encoding.ASCII.GetBytes("FD", 0, 2, msgBytes, 0);
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, msgBytes, 2);
            Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, msgBytes, 3);
            Encoding.ASCII.GetBytes(MarketStatus.ToString(), 0, 1, msgBytes, 11);
            Encoding.ASCII.GetBytes(SecurityStatusCode.ToString(), 0, 1, msgBytes, 12);
            // "D2" pads to two digits, so 7 becomes "07" in bytes 13 and 14.
            Encoding.ASCII.GetBytes(TradeSuspensionCode.ToString("D2"), 0, 2, msgBytes, 13);
            // The length check comes before PadLeft because PadLeft never shortens a string. Text
            // over 25 characters throws here instead of being cut.
            if (TradeSuspension.Length > 25)
            {
                throw new Exception("TradeSuspension too long: TradeSuspension.Length ");
            }
            // PadLeft right-aligns the reason in bytes 15 to 39, so "Halt" becomes 21 spaces
            // followed by "Halt".
            Encoding.ASCII.GetBytes(TradeSuspension.PadLeft(25), 0, 25, msgBytes, 15);
            // MinValue is the sentinel the parsing constructor sets for an unreadable time. It is
            // written as five spaces in bytes 40 to 44.
            if (TradeSuspensionTime == DateTime.MinValue)
            {
                Encoding.ASCII.GetBytes(string.Empty.PadLeft(5), 0, 5, msgBytes, 40);
            }
            else
            {
                // The time is written in 24-hour form, such as "14:05". The separator comes from
                // the current culture, because no provider is given.
                Encoding.ASCII.GetBytes
                    (TradeSuspensionTime.ToString("HH:mm"), 0, 5,
                     msgBytes, 40);
            }
            return msgBytes;
        }
    }
}
