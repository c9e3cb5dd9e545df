/*
 * Holds a market ID and a market status through the base class Get and Set, and writes them as a
 * 4-byte ASCII record: the tag "FC", then the first character of each field.
 */
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    /// <summary>
    /// FC Spider message
    /// </summary>
    public class FCMessage : SpiderMessageBase
    {
        #region IsSmessage<FC> Members

        public string MarketID
        {
            get { return (string)Get("MarketID"); }
            set { Set("MarketID", value, typeof(string)); }
        }

        public string MarketStatus
        {
            get { return (string)Get("MarketStatus"); }
            set { Set("MarketStatus", value, typeof(string)); }
        }

        #endregion

        #region constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public FCMessage()
            :base()
        {
            MarketID = string.Empty;
            MarketStatus = string.Empty;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal FCMessage(string MarketID, string MarketStatus)
            :base()
        {
            // The values are stored unchecked. Serialize copies one character from each, so null
            // or empty strings here make Serialize throw.
            this.MarketID = MarketID;
            this.MarketStatus = MarketStatus;
        }
        #endregion
        /// <summary>
        /// Serialize() serializes message fields in the form of an ASCII byte array
        /// </summary>
        /// <returns>serialized byte array</returns>
        public byte[] Serialize()
        {
            // The layout is the two tag bytes, the market ID at byte 2 and the status at byte 3.
            // Longer strings are cut to their first character.
            byte[] msgBytes = new byte[4];
            Encoding.ASCII.GetBytes("FC", 0, 2, msgBytes, 0);
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, msgBytes, 2);
            Encoding.ASCII.GetBytes(MarketStatus.ToString(), 0, 1, msgBytes, 3);
            return msgBytes;
        }
    }
}
