/*
 * Holds the fields of an FB message as named, typed entries kept through the base class Get and
 * Set, and turns them into a fixed 77-byte ASCII record. The internal constructor takes all
 * twenty-three fields as text. It turns blank integer text into 0 and an unparseable date into
 * DateTime.MinValue, and it passes price text straight to the TASE price types. The public
 * constructor takes the first fourteen fields already typed. Serialize writes only those fourteen
 * fields, at fixed offsets after the "FB" tag; AdjustIndicator through ContractSizeType are held
 * but not written.
 */
using System;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    /// <summary>
    /// FB Spider message
    /// </summary>
    public class FBMessage : SpiderMessageBase
    {
        #region IsSmessage<FB> Members

        /// <summary>
        /// Every property passes its own name and type to Set. Its getter casts the object returned
        /// by Get back to the property type, so the entry stored under that name must be of that
        /// type for the cast to succeed.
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

        public uint MinimumOrderSize
        {
            get { return (uint)Get("MinimumOrderSize"); }
            set { Set("MinimumOrderSize", value, typeof(uint)); }
        }

        public ulong ExceptionalOrderSize
        {
            get { return (ulong)Get("ExceptionalOrderSize"); }
            set { Set("ExceptionalOrderSize", value, typeof(ulong)); }
        }

        public TASEDecimalPrice FloorPrice
        {
            get { return (TASEDecimalPrice)Get("FloorPrice"); }
            set { Set("FloorPrice", value, typeof(TASEDecimalPrice)); }
        }

        public TASEDecimalPrice CeilingPrice
        {
            get { return (TASEDecimalPrice)Get("CeilingPrice"); }
            set { Set("CeilingPrice", value, typeof(TASEDecimalPrice)); }
        }

        public TASEDecimalPrice BasePrice
        {
            get { return (TASEDecimalPrice)Get("BasePrice"); }
            set { Set("BasePrice", value, typeof(TASEDecimalPrice)); }
        }

        public String BasePriceType
        {
            get { return (string)Get("BasePriceType"); }
            set { Set("BasePriceType", value, typeof(string)); }
        }

        public String SecurityStatusCode
        {
            get { return (string)Get("SecurityStatusCode"); }
            set { Set("SecurityStatusCode", value, typeof(string)); }
        }

        public DateTime ExpirationDate
        {
            get { return (DateTime)Get("ExpirationDate"); }
            set { Set("ExpirationDate", value, typeof(DateTime)); }
        }

        public TASEDecimalExercisePrice ExercisePrice
        {
            get { return (TASEDecimalExercisePrice)Get("ExercisePrice"); }
            set { Set("ExercisePrice", value, typeof(TASEDecimalExercisePrice)); }
        }

        public TASEDecimalPrice MultiplicationFactor
        {
            get { return (TASEDecimalPrice)Get("MultiplicationFactor"); }
            set { Set("MultiplicationFactor", value, typeof(TASEDecimalPrice)); }
        }

        public String VolumeCalculatingCode
        {
            get { return (string)Get("VolumeCalculatingCode"); }
            set { Set("VolumeCalculatingCode", value, typeof(string)); }
        }

        public string InitializationCode
        {
            get { return (string)Get("InitializationCode"); }
            set { Set("InitializationCode", value, typeof(string)); }
        }

        public String AdjustIndicator
        {
            get { return (string)Get("AdjustIndicator"); }
            set { Set("AdjustIndicator", value, typeof(string)); }
        }

        public DateTime ExactExpirationDate
        {
            get { return (DateTime)Get("ExactExpirationDate"); }
            set { Set("ExactExpirationDate", value, typeof(DateTime)); }
        }

        public String PriceTypeCode
        {
            get { return (string)Get("PriceTypeCode"); }
            set { Set("PriceTypeCode", value, typeof(string)); }
        }

        public uint MinimumBlockOrderSize
        {
            get { return (uint)Get("MinimumBlockOrderSize"); }
            set { Set("MinimumBlockOrderSize", value, typeof(uint)); }
        }

        public uint MaximumBlockOrderSize
        {
            get { return (uint)Get("MaximumBlockOrderSize"); }
            set { Set("MaximumBlockOrderSize", value, typeof(uint)); }
        }

        /// <summary>
        /// The internal constructor fills this with Byte.Parse, so text for it must be a whole
        /// number from 0 to 255.
        /// </summary>
        public Byte ExpirationWeekDay
        {
            get { return (byte)Get("ExpirationWeekDay"); }
            set { Set("ExpirationWeekDay", value, typeof(byte)); }
        }

        public DateTime IndexRecordDate
        {
            get { return (DateTime)Get("IndexRecordDate"); }
            set { Set("IndexRecordDate", value, typeof(DateTime)); }
        }

        public String ExpirationTypeCode
        {
            get { return (string)Get("ExpirationTypeCode"); }
            set { Set("ExpirationTypeCode", value, typeof(string)); }
        }

        public String ContractSizeType
        {
            get { return (string)Get("ContractSizeType"); }
            set { Set("ContractSizeType", value, typeof(string)); }
        }

        #endregion

        #region constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public FBMessage()
            :base()
        {
            // Only the five one-character text fields are set here. Serialize copies exactly one
            // character from each of them, and that copy throws on an empty string, so they must
            // be given real values before Serialize is called.
            MarketID = string.Empty;
            BasePriceType = string.Empty;
            SecurityStatusCode = string.Empty;
            VolumeCalculatingCode = string.Empty;
            InitializationCode = string.Empty;

        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal FBMessage(
            string MarketID,
            string SecurityID,
            string MinimumOrderSize,
            string ExceptionalOrderSize,
            string FloorPrice,
            string CeilingPrice,
            string BasePrice,
            string BasePriceType,
            string SecurityStatusCode,
            string ExpirationDateStr,
            string ExercisePrice,
            string MultiplicationFactor,
            string VolumeCalculatingCode,
            string InitializationCode,
            string AdjustIndic,
            string ExactExpDate,
            string PriceTypeCode,
            string MinimumBlockOrderSize,
            string MaximumBlockOrderSize,
            string ExpirationWeekDay,
            string IndexRecordDate,
            String ExpirationTypeCode,
            String ContractSizeType)
            :base()
        {
            this.MarketID = MarketID;
            // Blank or whitespace-only text becomes 0. Other text goes to uint.Parse, which
            // accepts surrounding spaces ("  42" gives 42). It throws FormatException for
            // non-digits and OverflowException for negatives or values above 4294967295. Null text
            // throws at Trim.
            this.SecurityID = SecurityID.Trim().Length == 0 ? 0 : uint.Parse(SecurityID);
            this.MinimumOrderSize = MinimumOrderSize.Trim().Length == 0 ? 0 : uint.Parse(MinimumOrderSize);
            // This uses the same blank-to-zero rule, but with ulong.Parse, so the range runs up to
            // 18446744073709551615.
            this.ExceptionalOrderSize = ExceptionalOrderSize.Trim().Length == 0 ? 0 : ulong.Parse(ExceptionalOrderSize);
            // Price text gets no blank check here. It goes as-is to the TASEDecimalPrice
            // constructor, which decides how it is read.
            this.FloorPrice = new TASEDecimalPrice(FloorPrice);
            this.CeilingPrice = new TASEDecimalPrice(CeilingPrice);
            this.BasePrice = new TASEDecimalPrice(BasePrice);
            this.BasePriceType = BasePriceType;
            this.SecurityStatusCode = SecurityStatusCode;
            DateTime expDate = DateTime.MinValue;
            // If parsing fails, TryParseExact leaves expDate as DateTime.MinValue, so a bad or
            // blank date is stored as MinValue and no exception is thrown. With the invariant
            // culture as provider, the '/' in the format matches a literal slash whatever the
            // current culture is.
            DateTime.TryParseExact(ExpirationDateStr, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                      System.Globalization.DateTimeStyles.AssumeLocal, out expDate);
            this.ExpirationDate = expDate;
            // The exercise price uses its own type. Serialize takes nine characters from it, where
            // the other prices take seven.
            this.ExercisePrice = new TASEDecimalExercisePrice(ExercisePrice);
            this.MultiplicationFactor = new TASEDecimalPrice(MultiplicationFactor);
            this.VolumeCalculatingCode = VolumeCalculatingCode;
            this.InitializationCode = InitializationCode;
            this.AdjustIndicator = AdjustIndic;
            this.PriceTypeCode = PriceTypeCode;
            // This MinValue is overwritten three lines down. TryParseExact always assigns its out
            // value and sets it to MinValue on failure, so reusing expDate after the first date
            // carries no earlier result into this one.
            this.ExactExpirationDate = DateTime.MinValue;
            DateTime.TryParseExact(ExactExpDate, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                      System.Globalization.DateTimeStyles.AssumeLocal, out expDate);
            this.ExactExpirationDate = expDate;
            // Minimum and maximum block sizes are parsed on their own with the blank-to-zero rule,
            // and their values are not compared with each other.
            this.MinimumBlockOrderSize = MinimumBlockOrderSize.Trim().Length == 0 ? 0 : uint.Parse(MinimumBlockOrderSize);
            this.MaximumBlockOrderSize = MaximumBlockOrderSize.Trim().Length == 0 ? 0 : uint.Parse(MaximumBlockOrderSize);
            // The (byte)0 cast is needed so both branches of the conditional have the type byte.
            // For example, "7" gives 7 and "300" throws OverflowException.
            this.ExpirationWeekDay = ExpirationWeekDay.Trim().Length == 0 ? (byte)0 : Byte.Parse(ExpirationWeekDay);
            this.IndexRecordDate = DateTime.MinValue;
            // This uses the same pattern as the two dates above: "31/12/2024" becomes 31 December
            // 2024 with Kind Local, and bad text becomes MinValue.
            DateTime.TryParseExact(IndexRecordDate, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                      System.Globalization.DateTimeStyles.AssumeLocal, out expDate);
            this.IndexRecordDate = expDate;
            this.ExpirationTypeCode = ExpirationTypeCode;
            this.ContractSizeType = ContractSizeType;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public FBMessage(
            string MarketID,
            uint SecurityID,
            uint MinimumOrderSize,
            ulong ExceptionalOrderSize,
            TASEDecimalPrice FloorPrice,
            TASEDecimalPrice CeilingPrice,
            TASEDecimalPrice BasePrice,
            String BasePriceType,
            String SecurityStatusCode,
            DateTime ExpirationDate,
            TASEDecimalExercisePrice ExercisePrice,
            TASEDecimalPrice MultiplicationFactor,
            String VolumeCalculatingCode,
            string InitializationCode)
            :base()
        {
            // Only the fourteen fields that Serialize writes are assigned here. Values are stored
            // as given, with no null or range checks.
            this.MarketID = MarketID;
            this.SecurityID = SecurityID;
            this.MinimumOrderSize = MinimumOrderSize;
            this.ExceptionalOrderSize = ExceptionalOrderSize;
            this.FloorPrice = FloorPrice;
            this.CeilingPrice = CeilingPrice;
            this.BasePrice = BasePrice;
            this.BasePriceType = BasePriceType;
            this.SecurityStatusCode = SecurityStatusCode;
            this.ExpirationDate = ExpirationDate;
            this.ExercisePrice = ExercisePrice;
            this.MultiplicationFactor = MultiplicationFactor;
            this.VolumeCalculatingCode = VolumeCalculatingCode;
            this.InitializationCode = InitializationCode;
        }
        #endregion

        /// <summary>
        /// Serialize() serializes message fields in the form of an ASCII byte array
        /// </summary>
        /// <returns>serialized byte array</returns>
        public byte[] Serialize()
        {
            // The 77 bytes are the sum of the slots: 2 for the tag, then
            // 1+8+6+9+7+7+7+1+1+10+9+7+1+1 for the fields.
            byte[] msgBytes = new byte[77];
            Encoding.ASCII.GetBytes("FB", 0, 2, msgBytes, 0);
            // Each GetBytes call copies exactly charCount characters from the start of the string
            // into a fixed offset. A longer string is cut to that count. A shorter one throws
            // ArgumentOutOfRangeException. Characters outside ASCII are written as '?'.
            Encoding.ASCII.GetBytes(MarketID.ToString(), 0, 1, msgBytes, 2);
            // "D8" pads with leading zeros, so 1234 is written as "00001234" in bytes 3 to 10.
            Encoding.ASCII.GetBytes(SecurityID.ToString("D8"), 0, 8, msgBytes, 3);
            // "D6" pads to six digits, so 50 is written as "000050" in bytes 11 to 16.
            Encoding.ASCII.GetBytes(MinimumOrderSize.ToString("D6"), 0, 6, msgBytes, 11);
            // "D9" pads to nine digits in bytes 17 to 25.
            Encoding.ASCII.GetBytes(ExceptionalOrderSize.ToString("D9"), 0, 9, msgBytes, 17);
            // Floor, ceiling and base prices each take the first seven characters of their
            // ToString text, in bytes 26–32, 33–39 and 40–46. That text must be at least seven
            // characters long.
            Encoding.ASCII.GetBytes(FloorPrice.ToString(), 0, 7, msgBytes, 26);
            Encoding.ASCII.GetBytes(CeilingPrice.ToString(), 0, 7, msgBytes, 33);
            Encoding.ASCII.GetBytes(BasePrice.ToString(), 0, 7, msgBytes, 40);
            Encoding.ASCII.GetBytes(BasePriceType.ToString(), 0, 1, msgBytes, 47);
            Encoding.ASCII.GetBytes(SecurityStatusCode.ToString(), 0, 1, msgBytes, 48);
            // This gives 10 characters, such as "05/03/2024" with a slash as the separator. A
            // date that was never parsed is written as 01/01/0001.
            Encoding.ASCII.GetBytes(ExpirationDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), 0, 10, msgBytes, 49);
            // The exercise price fills bytes 59 to 67 from the first nine characters of its text.
            Encoding.ASCII.GetBytes(ExercisePrice.ToString(), 0, 9, msgBytes, 59);
            // The multiplication factor uses the general price type and fills bytes 68 to 74.
            Encoding.ASCII.GetBytes(MultiplicationFactor.ToString(), 0, 7, msgBytes, 68);
            // The last two one-character codes fill bytes 75 and 76, which completes the 77-byte
            // record.
            Encoding.ASCII.GetBytes(VolumeCalculatingCode.ToString(), 0, 1, msgBytes, 75);
            Encoding.ASCII.GetBytes(InitializationCode.ToString(), 0, 1, msgBytes, 76);
            return msgBytes;
        }
    }
}
