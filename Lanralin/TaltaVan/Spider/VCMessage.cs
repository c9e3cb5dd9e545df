using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    /// <summary>
    /// VC Spider message
    /// </summary>
    public class VCMessage : SpiderMessageBase
    {
        #region IsSmessage<VC> Members

        /// <summary>
        /// Market id field
        /// </summary>
        public string MarketID
        {
            // The value is stored by name in the base class. Serialize writes only its first
            // character.
            get { return (string)Get("MarketID"); }
            set { Set("MarketID", value, typeof(string)); }
        }  
        /// <summary>
        /// Market status field
        /// </summary>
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
        public VCMessage()
            : base()
        {
            MarketID = string.Empty;
            MarketStatus = string.Empty;
        }

        /// <summary>
        /// base constructor
        /// </summary>
        /// <param name="MarketID"></param>
        /// <param name="MarketStatus"></param>
        public VCMessage(string MarketID, string MarketStatus)
            :base()
        {
            // Unlike FCMessage, this constructor is public. It stores the strings without checks.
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
            // This uses the same 4-byte layout as FC, with the "VC" tag: tag, MarketID, then
            // MarketStatus, one byte each. An empty MarketID or MarketStatus makes GetBytes throw.
            byte[] msgBytes = new byte[4];
            Encoding.ASCII.GetBytes("VC", 0, 2, msgBytes, 0);
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, msgBytes, 2);
            Encoding.ASCII.GetBytes(MarketStatus.ToString(), 0, 1, msgBytes, 3);
            return msgBytes;
        }
    }
}
