/*
 * Holds a security's trading parameters, such as order-size limits, price bands and status codes,
 * as typed properties in the key/value store inherited from SpiderMessageBase. Serialize writes
 * them out as a fixed 78-byte ASCII record. Three constructors fill it: the parameterless one sets
 * the one-character code strings to empty, the internal one parses a record already split into
 * text fields, and the public typed one stores values as given. Serialize reads the seventeen
 * fields that the typed constructor sets. If any of those is unset or too short, it throws instead
 * of producing a partial record.
 */
using System;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    public class VBMessage : SpiderMessageBase
    {
        public string MarketID
        {
            get { return (string) Get("MarketID"); }
            set { Set("MarketID", value, typeof(string)); }
        }

        public uint SecurityID
        {
            // As with every value-type property here, reading before assignment throws
            // NullReferenceException because Get returns null.
            get { return (uint) Get("SecurityID"); }
            set { Set("SecurityID", value, typeof (uint)); }
        }

        public uint MinimumOrderSize
        {
            get { return (uint) Get("MinimumOrderSize"); }
            set { Set("MinimumOrderSize", value, typeof (uint)); }
        }

        public ulong ExceptionalOrderSize
        {
            get { return (ulong) Get("ExceptionalOrderSize"); }
            set { Set("ExceptionalOrderSize", value, typeof (ulong)); }
        }

        public TASEDecimalPrice FloorPriceOpenningStage
        {
            get { return (TASEDecimalPrice) Get("FloorPriceOpenningStage"); }
            set { Set("FloorPriceOpenningStage", value, typeof (TASEDecimalPrice)); }
        }

        public TASEDecimalPrice CeilingPriceOpenningStage
        {
            get { return (TASEDecimalPrice) Get("CeilingPriceOpenningStage"); }
            set { Set("CeilingPriceOpenningStage", value, typeof (TASEDecimalPrice)); }
        }

        public TASEDecimalPrice FloorPriceContinuousStage
        {
            get { return (TASEDecimalPrice) Get("FloorPriceContinuousStage"); }
            set { Set("FloorPriceContinuousStage", value, typeof (TASEDecimalPrice)); }
        }

        public TASEDecimalPrice CeilingPriceContinuousStage
        {
            get { return (TASEDecimalPrice) Get("CeilingPriceContinuousStage"); }
            set { Set("CeilingPriceContinuousStage", value, typeof (TASEDecimalPrice)); }
        }

        public TASEDecimalPrice BasePrice
        {
            get { return (TASEDecimalPrice) Get("BasePrice"); }
            set { Set("BasePrice", value, typeof (TASEDecimalPrice)); }
        }

        public string SecurityStatusCode
        {
            get { return (string) Get("SecurityStatusCode"); }
            set { Set("SecurityStatusCode", value, typeof (string)); }
        }

        public int ExCode
        {
            get { return (int) Get("ExCode"); }
            set { Set("ExCode", value, typeof (int)); }
        }

        public string ExDescription
        {
            get { return (string) Get("ExDescription"); }
            set { Set("ExDescription", value, typeof (string)); }
        }

        public string InitializationCode
        {
            get { return (string) Get("InitializationCode"); }
            set { Set("InitializationCode", value, typeof (string)); }
        }

        public string DualRegisteredCode
        {
            get { return (string) Get("DualRegisteredCode"); }
            set { Set("DualRegisteredCode", value, typeof (string)); }
        }

        public string NewSecurityIndicator
        {
            get { return (string) Get("NewSecurityIndicator"); }
            set { Set("NewSecurityIndicator", value, typeof (string)); }
        }

        public string MarketMakerOnSecurity
        {
            get { return (string) Get("MarketMakerOnSecurity"); }
            set { Set("MarketMakerOnSecurity", value, typeof (string)); }
        }

        public string MaintenanceListIndicator
        {
            get { return (string) Get("MaintenanceListIndicator"); }
            set { Set("MaintenanceListIndicator", value, typeof (string)); }
        }

        /// <summary>
        /// This field and the four below it are filled only by the text constructor and lie outside
        /// the Serialize layout.
        /// </summary>
        public uint MinimumOrderSizeOpeningStage
        {
            get { return (uint) Get("MinimumOrderSizeOpeningStage"); }
            set { Set("MinimumOrderSizeOpeningStage", value, typeof (uint)); }
        }
        public uint MinimumOrderSizeCloseStage
        {
            get { return (uint)Get("MinimumOrderSizeCloseStage"); }
            set { Set("MinimumOrderSizeCloseStage", value, typeof(uint)); }
        }
        public uint MinimumBlockOrderSize
        {
            get { return (uint)Get("MinimumBlockOrderSize"); }
            set { Set("MinimumBlockOrderSize", value, typeof(uint)); }
        }
        public TASEDecimalPrice BlockPriceRange
        {
            get { return (TASEDecimalPrice)Get("BlockPriceRange"); }
            set { Set("BlockPriceRange", value, typeof(TASEDecimalPrice)); }
        }
        public uint MinimumOrderSizeFinalStage
        {
            get { return (uint)Get("MinimumOrderSizeFinalStage"); }
            set { Set("MinimumOrderSizeFinalStage", value, typeof(uint)); }
        } 


        /// <summary>
        /// Each of these empty strings must be replaced by at least one character before Serialize,
        /// which copies exactly one character from each. ExDescription and the numeric and price
        /// fields stay unset.
        /// </summary>
        public VBMessage()
        {
            MarketID = string.Empty;
            SecurityStatusCode = string.Empty;
            InitializationCode = string.Empty;
            DualRegisteredCode = string.Empty;
            NewSecurityIndicator = string.Empty;
            MarketMakerOnSecurity = string.Empty;
            MaintenanceListIndicator = string.Empty;
        }

        /// <summary>
        /// Takes the record's text fields in order; whole-number fields are trimmed, so they must
        /// not be null, while code and description fields are stored untouched.
        /// </summary>
        internal VBMessage(string MarketID,
                           string SecurityID,
                           string MinimumOrderSize,
                           string ExceptionalOrderSize,
                           string FloorPriceOpenningStage,
                           string CeilingPriceOpenningStage,
                           string FloorPriceContinuousStage,
                           string CeilingPriceContinuousStage,
                           string BasePrice,
                           string SecurityStatusCode,
                           string ExCode,
                           string ExDescription,
                           string InitializationCode,
                           string DualRegisteredCode,
                           string NewSecurityIndicator,
                           string MarketMakerOnSecurity,
                           string MaintenanceListIndicator,

                           string MinimumOrderSizeOpeningStage,
                           string MinimumOrderSizeCloseStage,
                           string MinimumBlockOrderSize,
                           string BlockPriceRange,
                           string MinimumOrderSizeFinalStage)
        {
            this.MarketID = MarketID;
            // Blank or all-space text becomes 0; otherwise Parse reads it with surrounding spaces
            // allowed. So " 250" gives 250, a non-digit throws FormatException, and a negative
            // value throws OverflowException for these unsigned fields.
            this.SecurityID = SecurityID.Trim().Length == 0 ? 0 : uint.Parse(SecurityID);
            this.MinimumOrderSize = MinimumOrderSize.Trim().Length == 0 ? 0 : uint.Parse(MinimumOrderSize);
            // ExceptionalOrderSize is parsed as ulong, so it accepts values beyond the uint range
            // of the other size fields.
            this.ExceptionalOrderSize = ExceptionalOrderSize.Trim().Length == 0 ? 0 : ulong.Parse(ExceptionalOrderSize);
            // Each price string is passed as is to the TASEDecimalPrice constructor, with no blank
            // check here.
            this.FloorPriceOpenningStage = new TASEDecimalPrice(FloorPriceOpenningStage);
            this.CeilingPriceOpenningStage = new TASEDecimalPrice(CeilingPriceOpenningStage);
            this.FloorPriceContinuousStage = new TASEDecimalPrice(FloorPriceContinuousStage);
            this.CeilingPriceContinuousStage = new TASEDecimalPrice(CeilingPriceContinuousStage);
            this.BasePrice = new TASEDecimalPrice(BasePrice);
            this.SecurityStatusCode = SecurityStatusCode;
            // ExCode is a signed int, so unlike the size fields a leading minus sign parses.
            this.ExCode = ExCode.Trim().Length == 0 ? 0 : int.Parse(ExCode);
            this.ExDescription = ExDescription;
            this.InitializationCode = InitializationCode;
            this.DualRegisteredCode = DualRegisteredCode;
            this.NewSecurityIndicator = NewSecurityIndicator;
            this.MarketMakerOnSecurity = MarketMakerOnSecurity;
            this.MaintenanceListIndicator = MaintenanceListIndicator;
            this.MinimumOrderSizeOpeningStage = MinimumOrderSizeOpeningStage.Trim().Length == 0 ? 0 : uint.Parse(MinimumOrderSizeOpeningStage);
            this.MinimumOrderSizeCloseStage = MinimumOrderSizeCloseStage.Trim().Length == 0 ? 0 : uint.Parse(MinimumOrderSizeCloseStage);
            this.MinimumBlockOrderSize = MinimumBlockOrderSize.Trim().Length == 0 ? 0 : uint.Parse(MinimumBlockOrderSize);
            this.BlockPriceRange = new TASEDecimalPrice(BlockPriceRange);
            this.MinimumOrderSizeFinalStage = MinimumOrderSizeFinalStage.Trim().Length == 0 ? 0 : uint.Parse(MinimumOrderSizeFinalStage);
        }

        /// <summary>
        /// Sets the seventeen fields that Serialize writes; the opening, close, block and
        /// final-stage fields stay unset, so reading them afterwards throws.
        /// </summary>
        public VBMessage(string MarketID,
                         uint SecurityID,
                         uint MinimumOrderSize,
                         ulong ExceptionalOrderSize,
                         TASEDecimalPrice FloorPriceOpenningStage,
                         TASEDecimalPrice CeilingPriceOpenningStage,
                         TASEDecimalPrice FloorPriceContinuousStage,
                         TASEDecimalPrice CeilingPriceContinuousStage,
                         TASEDecimalPrice BasePrice,
                         string SecurityStatusCode,
                         int ExCode,
                         string ExDescription,
                         string InitializationCode,
                         string DualRegisteredCode,
                         string NewSecurityIndicator,
                         string MarketMakerOnSecurity,
                         string MaintenanceListIndicator)
        {
            this.MarketID = MarketID;
            this.SecurityID = SecurityID;
            this.MinimumOrderSize = MinimumOrderSize;
            this.ExceptionalOrderSize = ExceptionalOrderSize;
            this.FloorPriceOpenningStage = FloorPriceOpenningStage;
            this.CeilingPriceOpenningStage = CeilingPriceOpenningStage;
            this.FloorPriceContinuousStage = FloorPriceContinuousStage;
            this.CeilingPriceContinuousStage = CeilingPriceContinuousStage;
            this.BasePrice = BasePrice;
            this.SecurityStatusCode = SecurityStatusCode;
            this.ExCode = ExCode;
            this.ExDescription = ExDescription;
            this.InitializationCode = InitializationCode;
            this.DualRegisteredCode = DualRegisteredCode;
            this.NewSecurityIndicator = NewSecurityIndicator;
            this.MarketMakerOnSecurity = MarketMakerOnSecurity;
            this.MaintenanceListIndicator = MaintenanceListIndicator;
        }

        /// <summary>
        /// Builds the record field by field at fixed offsets: 0-1 hold "VB", 2 MarketID, 3-10
        /// SecurityID, 11-16 MinimumOrderSize and 17-25 ExceptionalOrderSize. Five 7-byte prices
        /// follow at 26, 33, 40, 47 and 54, then 61 SecurityStatusCode, 62-63 ExCode and 64-72
        /// ExDescription. The last five codes take one byte each at 73 to 77, which fills all 78
        /// bytes.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] serializedMessage = new byte[78];
            System.Text.Encoding.ASCII.GetBytes("VB", 0, 2, serializedMessage, 0);
            // GetBytes copies exactly the given number of characters, so a one-character field
            // keeps only its first character and an empty string throws
            // ArgumentOutOfRangeException; any non-ASCII character is written as '?'.
            System.Text.Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, serializedMessage, 2);
            // D8 left-pads with zeros, so 1234 becomes "00001234"; values up to 99999999 fit the 8
            // bytes, and only the first 8 characters of a longer result are copied.
            System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, serializedMessage, 3);
            // Same zero padding at width 6, so 500 is written as "000500"; values up to 999999
            // fit.
            System.Text.Encoding.ASCII.GetBytes(MinimumOrderSize.ToString("D6"), 0, 6, serializedMessage, 11);
            // Width 9 for the ulong size, so 1500000 becomes "001500000".
            System.Text.Encoding.ASCII.GetBytes(ExceptionalOrderSize.ToString("D9"), 0, 9, serializedMessage, 17);
            // Only the first 7 characters of the price's ToString() are copied, so that text must
            // be at least 7 characters long.
            System.Text.Encoding.ASCII.GetBytes(FloorPriceOpenningStage.ToString(), 0, 7, serializedMessage, 26);
            System.Text.Encoding.ASCII.GetBytes(CeilingPriceOpenningStage.ToString(), 0, 7, serializedMessage, 33);
            System.Text.Encoding.ASCII.GetBytes(FloorPriceContinuousStage.ToString(), 0, 7, serializedMessage, 40);
            System.Text.Encoding.ASCII.GetBytes(CeilingPriceContinuousStage.ToString(), 0, 7, serializedMessage, 47);
            System.Text.Encoding.ASCII.GetBytes(BasePrice.ToString(), 0, 7, serializedMessage, 54);
            System.Text.Encoding.ASCII.GetBytes(SecurityStatusCode.ToString(), 0, 1, serializedMessage, 61);
            // Two digits, so ExCode 5 is written as "05"; values from 0 to 99 fit.
            System.Text.Encoding.ASCII.GetBytes(ExCode.ToString("D2"), 0, 2, serializedMessage, 62);
            // Unlike the one-character codes, an over-long description is rejected rather than
            // cut.
            if (ExDescription.Length > 9)
            {
                throw new Exception("ExDescription too long: ExDescription.Length ");
            }
            // PadLeft right-justifies the text in 9 bytes with leading spaces, so "ABC" becomes
            // six spaces followed by ABC.
            System.Text.Encoding.ASCII.GetBytes(ExDescription.PadLeft(9), 0, 9, serializedMessage, 64);
            // The last five codes each take the first character of their string at offsets 73 to
            // 77; calling ToString() on a null code throws NullReferenceException.
            System.Text.Encoding.ASCII.GetBytes(InitializationCode.ToString(), 0, 1, serializedMessage, 73);
            System.Text.Encoding.ASCII.GetBytes(DualRegisteredCode.ToString(), 0, 1, serializedMessage, 74);
            System.Text.Encoding.ASCII.GetBytes(NewSecurityIndicator.ToString(), 0, 1, serializedMessage, 75);
            System.Text.Encoding.ASCII.GetBytes(MarketMakerOnSecurity.ToString(), 0, 1, serializedMessage, 76);
            System.Text.Encoding.ASCII.GetBytes(MaintenanceListIndicator.ToString(), 0, 1, serializedMessage, 77);
            return serializedMessage;
        }
    }
}
