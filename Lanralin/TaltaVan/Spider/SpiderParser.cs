/*
 * Converts between typed field values and fixed-width ASCII records that begin with a
 * two-character code. Each *Serialize method allocates a byte array of the record's exact length
 * and copies every field into it at a fixed offset with Encoding.ASCII.GetBytes. Numbers are
 * zero-padded with "D" formats, and text is length-checked and then right-aligned with PadLeft.
 * Deserialize works the other way: it picks a layout by key, decodes the buffer to a string, pads
 * it with spaces and cuts fixed-width substrings for a message constructor. For a code that has
 * both methods, the leading offsets agree, but several read layouts are longer than what the
 * matching serializer writes, so those extra fields come back as spaces.
 */
using System;
using TaltaVan.Types;

namespace TaltaVan.Spider {
    /// <summary>
    /// Every member is static and none reads or writes a field, so no call depends on an earlier
    /// one and the methods can be used in any order.
    /// </summary>
    public class SpiderParser
    {
        /// <summary>
        /// Blank text counts as zero. A string that is empty or holds only whitespace returns 0
        /// without calling Parse, so "" and "   " both give 0. A null argument throws from Trim
        /// before that test.
        /// </summary>
        public static uint ParseUInt32(string s) {
            if (s.Trim().Length == 0)
                return 0;
            // Parse gets the untrimmed string, and its default integer style accepts surrounding
            // whitespace, so " 42 " gives 42. A nonzero negative such as "-5", or anything above
            // 4294967295, throws OverflowException, and letters throw FormatException.
            return UInt32.Parse(s);
        }

        /// <summary>
        /// Uses the same blank-as-zero rule as ParseUInt32, but over Int32's range. "-7" gives -7,
        /// and "2147483648" throws OverflowException.
        /// </summary>
        public static Int32 ParseInt32(string s) {
            if (s.Trim().Length == 0)
                return 0;
            return Int32.Parse(s);
        }
        /// <summary>
        /// Builds the 24-byte "95" record with the code at 0-1, f1 at 2, the date at 3-10, f2 at 11
        /// and the time at 12-23. Deserialize case "95" reads the same four fields back from these
        /// offsets, so a change here must be matched there.
        /// </summary>
        public static byte[] N95Serialize(string f1,DateTime Date,string f2,DateTime Time)
        {
        	// The array length fixes the record size. Bytes 0 through 23 are all written below, so
        	// none of the zeros from the new array are left in the result.
        	byte[] ret = new byte[24];
        	// Every field in this class is written with this GetBytes overload: source string,
        	// first character, character count, target array, target offset. A source shorter than
        	// the count throws ArgumentOutOfRangeException, and characters past the count are
        	// dropped. Any character outside 7-bit ASCII is written as '?'.
        	System.Text.Encoding.ASCII.GetBytes("95"                         ,0, 2,ret, 0);
        		// f1 may have zero or one character. A longer value throws here, and the partly
        		// filled array is never returned to the caller.
        		if (f1.Length >    1)
        			throw new Exception("f1 too long: f1.Length ");
        	// PadLeft(1) turns an empty f1 into a single space, so the one-character copy always
        	// has a character to read. A one-character f1 passes through unchanged.
        	System.Text.Encoding.ASCII.GetBytes( f1.PadLeft(   1)            ,0, 1,ret, 2);
        	// The '/' in this pattern, like ':' in the time pattern below, is formatted with the
        	// invariant culture. The bytes written therefore do not depend on the thread culture,
        	// and the width stays 8.
        	System.Text.Encoding.ASCII.GetBytes(Date.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture)    ,0, 8,ret, 3);
        		// f2 follows the same rule as f1. It must be at most one character, and an empty
        		// value becomes a space at byte 11.
        		if (f2.Length >    1)
        			throw new Exception("f2 too long: f2.Length ");
        	System.Text.Encoding.ASCII.GetBytes( f2.PadLeft(   1)            ,0, 1,ret,11);
        	// HH is the 24-hour clock and fff the milliseconds. A time of 9:05:03 plus 7 ms
        	// becomes "09:05:03.007", exactly the 12 characters copied to bytes 12-23.
        	System.Text.Encoding.ASCII.GetBytes(Time.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),0,12,ret,12);
        	return ret;
        }
        /// <summary>
        /// Builds the 78-byte "VA" record, which carries security identity and classification. Its
        /// offsets are shared with FASerialize up to byte 73, and case "VA" of Deserialize reads
        /// them back.
        /// </summary>
        public static byte[] VASerialize(TASELastRecordIndicator LastRecordIndicator,int Numerator,string MarketID,uint SecurityID,string SymbolEnglish,string SymbolHebrew,string NameEnglish,string NameHebrew,int Sector,int SubSector,int SecurityType,int SecuritySubType,TASETAIndex In_TA100_Index,TASETAIndex In_TA25_Index)
        {
        	// The length is the sum of the widths below: 2+1+4+1+8+10+10+15+15+3+3+2+2+1+1 = 78.
        	// If a field is added or widened, this number and every later offset must move
        	// together.
        	byte[] ret = new byte[78];
        	System.Text.Encoding.ASCII.GetBytes("VA"                            ,0, 2,ret, 0);
        	// Only the first character of the indicator's string form goes to byte 2. If that
        	// string is empty, GetBytes throws.
        	System.Text.Encoding.ASCII.GetBytes(LastRecordIndicator.ToString()  ,0, 1,ret, 2);
        	// D4 zero-pads to four digits, so 7 becomes "0007". A value of 10000 or more produces
        	// five digits, and only the leading four are copied, so 12345 is written as "1234".
        	System.Text.Encoding.ASCII.GetBytes(Numerator.ToString("D4")        ,0, 4,ret, 3);
        	// ToString on a string returns the same string, so this copies MarketID's first
        	// character. An empty MarketID makes GetBytes throw, and a null one throws from
        	// ToString.
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()             ,0, 1,ret, 7);
        	// SecurityID is unsigned, so D8 never produces a sign. 1234 becomes "00001234" at
        	// bytes 8-15.
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")       ,0, 8,ret, 8);
        	// Each text field is checked against its width before it is written, so text is never
        	// cut. The throw happens before any later field is written.
        	if(SymbolEnglish.Length > 10)
        		throw new Exception("SymbolEnglish too long: SymbolEnglish.Length ");
        	// PadLeft right-aligns the symbol with leading spaces. "ABC" fills bytes 16-25 as
        	// seven spaces followed by ABC.
        	System.Text.Encoding.ASCII.GetBytes(SymbolEnglish.PadLeft(10)       ,0,10,ret,16);
        	if(SymbolHebrew.Length > 10)
        		throw new Exception("SymbolHebrew too long: SymbolHebrew.Length ");
        	System.Text.Encoding.ASCII.GetBytes(SymbolHebrew.PadLeft(10)        ,0,10,ret,26);
        	if(NameEnglish.Length > 15)
        		throw new Exception("NameEnglish too long: NameEnglish.Length ");
        	// The two names take fifteen characters each, at 36-50 and 51-65, and are
        	// right-aligned like the symbols.
        	System.Text.Encoding.ASCII.GetBytes(NameEnglish.PadLeft(15)         ,0,15,ret,36);
        	if(NameHebrew.Length > 15)
        		throw new Exception("NameHebrew too long: NameHebrew.Length ");
        	System.Text.Encoding.ASCII.GetBytes(NameHebrew.PadLeft(15)          ,0,15,ret,51);
        	// Sector and SubSector get three zero-padded digits each, at 66-68 and 69-71. The two
        	// type codes that follow get two digits each.
        	System.Text.Encoding.ASCII.GetBytes(Sector.ToString("D3")           ,0, 3,ret,66);
        	System.Text.Encoding.ASCII.GetBytes(SubSector.ToString("D3")        ,0, 3,ret,69);
        	System.Text.Encoding.ASCII.GetBytes(SecurityType.ToString("D2")     ,0, 2,ret,72);
        	System.Text.Encoding.ASCII.GetBytes(SecuritySubType.ToString("D2")  ,0, 2,ret,74);
        	// The two index flags take bytes 76 and 77, one character each from the value's string
        	// form, and end the record.
        	System.Text.Encoding.ASCII.GetBytes(In_TA100_Index.ToString()       ,0, 1,ret,76);
        	System.Text.Encoding.ASCII.GetBytes(In_TA25_Index.ToString()        ,0, 1,ret,77);
        	return ret;
        }
        /// <summary>
        /// Same layout as VASerialize for bytes 2-73, but with the code "FA". It stops after
        /// SecurityType, with no sub-type and no index flags, so the record is 74 bytes.
        /// </summary>
        public static byte[] FASerialize(TASELastRecordIndicator LastRecordIndicator,int Numerator,string MarketID,uint SecurityID,string SymbolEnglish,string SymbolHebrew,string NameEnglish,string NameHebrew,int Sector,int SubSector,int SecurityType)
        {

        	// 2+1+4+1+8+10+10+15+15+3+3+2 = 74, so this length must track the offsets below.
        	byte[] ret = new byte[74];
        	System.Text.Encoding.ASCII.GetBytes("FA"                            ,0, 2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(LastRecordIndicator.ToString()  ,0, 1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(Numerator.ToString("D4")        ,0, 4,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()             ,0, 1,ret, 7);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")       ,0, 8,ret, 8);
        	if(SymbolEnglish.Length > 10)
        		throw new Exception("SymbolEnglish too long: SymbolEnglish.Length ");
        	System.Text.Encoding.ASCII.GetBytes(SymbolEnglish.PadLeft(10)       ,0,10,ret,16);
        	if(SymbolHebrew.Length > 10)
        		throw new Exception("SymbolHebrew too long: SymbolHebrew.Length ");
        	System.Text.Encoding.ASCII.GetBytes(SymbolHebrew.PadLeft(10)        ,0,10,ret,26);
        	if(NameEnglish.Length > 15)
        		throw new Exception("NameEnglish too long: NameEnglish.Length ");
        	System.Text.Encoding.ASCII.GetBytes(NameEnglish.PadLeft(15)         ,0,15,ret,36);
        	if(NameHebrew.Length > 15)
        		throw new Exception("NameHebrew too long: NameHebrew.Length ");
        	System.Text.Encoding.ASCII.GetBytes(NameHebrew.PadLeft(15)          ,0,15,ret,51);
        	System.Text.Encoding.ASCII.GetBytes(Sector.ToString("D3")           ,0, 3,ret,66);
        	System.Text.Encoding.ASCII.GetBytes(SubSector.ToString("D3")        ,0, 3,ret,69);
        	System.Text.Encoding.ASCII.GetBytes(SecurityType.ToString("D2")     ,0, 2,ret,72);
        	return ret;
        }
        /// <summary>
        /// Builds the 78-byte "VB" record of trading limits and status flags. It has no indicator
        /// or numerator, so SecurityID starts at byte 3 rather than 8.
        /// </summary>
        public static byte[] VBSerialize
        	(
        	string MarketID,uint SecurityID,uint MinimumOrderSize,ulong ExceptionalOrderSize,TASEDecimalPrice FloorPriceOpenningStage,TASEDecimalPrice CeilingPriceOpenningStage,
        	TASEDecimalPrice FloorPriceContinuousStage,TASEDecimalPrice CeilingPriceContinuousStage,TASEDecimalPrice BasePrice,string SecurityStatusCode,int ExCode,
        	string ExDescription,
        	string InitializationCode,string DualRegisteredCode,string NewSecurityIndicator,string MarketMakerOnSecurity,
        	string MaintenanceListIndicator)
        {

        	// 2+1+8+6+9 = 26, plus five seven-character prices = 61, plus 1+2+9 = 73, plus five
        	// one-character flags = 78.
        	byte[] ret = new byte[78];
        	System.Text.Encoding.ASCII.GetBytes("VB"                                   ,0, 2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                    ,0, 1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")              ,0, 8,ret, 3);
        	// MinimumOrderSize gets six digits at 11-16. ExceptionalOrderSize is a ulong formatted
        	// with D9 at 17-25, so values of 1000000000 or more keep only their leading nine
        	// digits.
        	System.Text.Encoding.ASCII.GetBytes(MinimumOrderSize.ToString("D6")        ,0, 6,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(ExceptionalOrderSize.ToString("D9")    ,0, 9,ret,17);
        	// Each price is copied from its ToString result, exactly seven characters. A shorter
        	// string makes GetBytes throw, and a longer one keeps only its first seven characters.
        	// The five prices sit back to back at 26-60.
        	System.Text.Encoding.ASCII.GetBytes(FloorPriceOpenningStage.ToString()     ,0, 7,ret,26);
        	System.Text.Encoding.ASCII.GetBytes(CeilingPriceOpenningStage.ToString()   ,0, 7,ret,33);
        	System.Text.Encoding.ASCII.GetBytes(FloorPriceContinuousStage.ToString()   ,0, 7,ret,40);
        	System.Text.Encoding.ASCII.GetBytes(CeilingPriceContinuousStage.ToString() ,0, 7,ret,47);
        	System.Text.Encoding.ASCII.GetBytes(BasePrice.ToString()                   ,0, 7,ret,54);
        	System.Text.Encoding.ASCII.GetBytes(SecurityStatusCode.ToString()          ,0, 1,ret,61);
        	// ExCode is an int with two digits, so 5 becomes "05" at 62-63.
        	System.Text.Encoding.ASCII.GetBytes(ExCode.ToString("D2")                  ,0, 2,ret,62);
        	// ExDescription is right-aligned in nine characters at 64-72. Anything longer throws
        	// before the array is returned.
        	if(ExDescription.Length > 9)
        		throw new Exception("ExDescription too long: ExDescription.Length ");
        	System.Text.Encoding.ASCII.GetBytes( ExDescription.PadLeft(9)              ,0, 9,ret,64);
        	// The five trailing indicators take one character each and fill 73-77, the last byte
        	// of the record.
        	System.Text.Encoding.ASCII.GetBytes(InitializationCode.ToString()          ,0, 1,ret,73);
        	System.Text.Encoding.ASCII.GetBytes(DualRegisteredCode.ToString()          ,0, 1,ret,74);
        	System.Text.Encoding.ASCII.GetBytes(NewSecurityIndicator.ToString()        ,0, 1,ret,75);
        	System.Text.Encoding.ASCII.GetBytes(MarketMakerOnSecurity.ToString()       ,0, 1,ret,76);
        	System.Text.Encoding.ASCII.GetBytes(MaintenanceListIndicator.ToString()    ,0, 1,ret,77);
        	return ret;
        }
        /// <summary>
        /// Builds the 77-byte "FB" record. It starts like VBSerialize through byte 25, then carries
        /// three prices, price and status codes, an expiration date, an exercise price and a
        /// factor.
        /// </summary>
        public static byte[] FBSerialize
        	(
        	string MarketID,uint SecurityID,uint MinimumOrderSize,ulong ExceptionalOrderSize,
        	TASEDecimalPrice FloorPrice,TASEDecimalPrice CeilingPrice,TASEDecimalPrice BasePrice,
        	string BasePriceType,string SecurityStatusCode,DateTime ExpirationDate,TASEDecimalExercisePrice ExercisePrice,TASEDecimalPrice MultiplicationFactor,
        	string VolumeCalculatingCode,string InitializationCode
        	)
        {

        	// 2+1+8+6+9 = 26, plus three prices = 47, plus 1+1 = 49, plus 10 for the date, 9, 7, 1
        	// and 1 gives 77.
        	byte[] ret = new byte[77];
        	System.Text.Encoding.ASCII.GetBytes("FB"                                   ,0, 2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                    ,0, 1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")              ,0, 8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(MinimumOrderSize.ToString("D6")        ,0, 6,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(ExceptionalOrderSize.ToString("D9")    ,0, 9,ret,17);
        	System.Text.Encoding.ASCII.GetBytes(FloorPrice.ToString()                  ,0, 7,ret,26);
        	System.Text.Encoding.ASCII.GetBytes(CeilingPrice.ToString()                ,0, 7,ret,33);
        	System.Text.Encoding.ASCII.GetBytes(BasePrice.ToString()                   ,0, 7,ret,40);
        	System.Text.Encoding.ASCII.GetBytes(BasePriceType.ToString()               ,0, 1,ret,47);
        	System.Text.Encoding.ASCII.GetBytes(SecurityStatusCode.ToString()          ,0, 1,ret,48);
        	// dd/MM/yyyy with the invariant culture always yields ten characters with '/'
        	// separators, which fill 49-58.
        	System.Text.Encoding.ASCII.GetBytes(ExpirationDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)  ,0,10,ret,49);
        	// The exercise price takes nine characters at 59-67, two more than the price fields.
        	// MultiplicationFactor is a TASEDecimalPrice and so takes seven, at 68-74.
        	System.Text.Encoding.ASCII.GetBytes(ExercisePrice.ToString()               ,0, 9,ret,59);
        	System.Text.Encoding.ASCII.GetBytes(MultiplicationFactor.ToString()        ,0, 7,ret,68);
        	// The two one-character codes end the record at bytes 75 and 76.
        	System.Text.Encoding.ASCII.GetBytes(VolumeCalculatingCode.ToString()       ,0, 1,ret,75);
        	System.Text.Encoding.ASCII.GetBytes(InitializationCode.ToString()          ,0, 1,ret,76);
        	return ret;
        }
      /// <summary>
      /// Builds a four-byte status record: the code "VC", then the first character of MarketID and
      /// of MarketStatus. Either string being empty makes GetBytes throw.
      /// </summary>
      public static byte[] VCSerialize(string MarketID,string MarketStatus)                                       {

        	byte[] ret = new byte[4];
        	System.Text.Encoding.ASCII.GetBytes("VC"                   ,0,2,ret,0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()    ,0,1,ret,2);
        	System.Text.Encoding.ASCII.GetBytes(MarketStatus.ToString(),0,1,ret,3);
      	return ret;
      }
      /// <summary>
      /// Identical to VCSerialize except for the code "FC" in bytes 0-1.
      /// </summary>
      public static byte[] FCSerialize(string MarketID,string MarketStatus)                                       {

        	byte[] ret = new byte[4];
        	System.Text.Encoding.ASCII.GetBytes("FC"                   ,0,2,ret,0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()    ,0,1,ret,2);
        	System.Text.Encoding.ASCII.GetBytes(MarketStatus.ToString(),0,1,ret,3);
      	return ret;
      }
        /// <summary>
        /// Builds the 45-byte "VD" record for a security's trading status and any suspension:
        /// 2+1+8+1+1+2+25+5.
        /// </summary>
        public static byte[] VDSerialize(string MarketID,uint SecurityID,string MarketStatus,string SecurityStatusCode,int TradeSuspensionCode,string TradeSuspension,DateTime TradeSuspensionTime)
        {
        	byte[] ret = new byte[45];
        	System.Text.Encoding.ASCII.GetBytes("VD"                               ,0, 2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                ,0, 1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")          ,0, 8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(MarketStatus.ToString()            ,0, 1,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(SecurityStatusCode.ToString()      ,0, 1,ret,12);
        	// TradeSuspensionCode gets two digits, so 5 becomes "05" at 13-14.
        	System.Text.Encoding.ASCII.GetBytes(TradeSuspensionCode.ToString("D2") ,0, 2,ret,13);
        	// The suspension text is right-aligned in 25 characters at 15-39. Longer text throws.
        	if(TradeSuspension.Length > 25)
        		throw new Exception("TradeSuspension too long: TradeSuspension.Length ");
        	System.Text.Encoding.ASCII.GetBytes(TradeSuspension.PadLeft(25)        ,0,25,ret,15);
        	// DateTime.MinValue means no time and is written as five spaces. Without this branch
        	// it would be formatted like midnight and could not be told apart from a real 00:00.
        	// Otherwise a time of 9:05 gives "09:05" at 40-44.
        	if(TradeSuspensionTime == DateTime.MinValue)
          	System.Text.Encoding.ASCII.GetBytes(String.Empty.PadLeft(5)            ,0, 5,ret,40);
          else
        	System.Text.Encoding.ASCII.GetBytes(TradeSuspensionTime.ToString("HH:mm"),0, 5,ret,40);
        	return ret;
        }
        /// <summary>
        /// Same layout and rules as VDSerialize, byte for byte, with the code "FD".
        /// </summary>
        public static byte[] FDSerialize(string MarketID,uint SecurityID,string MarketStatus,string SecurityStatusCode,int TradeSuspensionCode,string TradeSuspension,DateTime TradeSuspensionTime)
        {
        	byte[] ret = new byte[45];
        	System.Text.Encoding.ASCII.GetBytes("FD"                               ,0, 2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                ,0, 1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")          ,0, 8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(MarketStatus.ToString()            ,0, 1,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(SecurityStatusCode.ToString()      ,0, 1,ret,12);
        	System.Text.Encoding.ASCII.GetBytes(TradeSuspensionCode.ToString("D2") ,0, 2,ret,13);
        	if(TradeSuspension.Length > 25)
        		throw new Exception("TradeSuspension too long: TradeSuspension.Length ");
        	System.Text.Encoding.ASCII.GetBytes(TradeSuspension.PadLeft(25)        ,0,25,ret,15);
        	// MinValue again yields five spaces at 40-44 instead of a formatted time.
        	if(TradeSuspensionTime == DateTime.MinValue)
          	System.Text.Encoding.ASCII.GetBytes(String.Empty.PadLeft(5)            ,0, 5,ret,40);
        	else
        	System.Text.Encoding.ASCII.GetBytes(TradeSuspensionTime.ToString("HH:mm"),0, 5,ret,40);
        	return ret;
        }
        /// <summary>
        /// Builds the 104-byte "VE" record of bid prices and volumes for five levels. The fourth
        /// and fifth levels follow the market-price and level-count fields rather than the first
        /// three levels.
        /// </summary>
        public static byte[] VESerialize(string MarketID,uint SecurityID,TASEDecimalPrice BidPrice1,TASEDecimalPrice BidPrice2,TASEDecimalPrice BidPrice3,uint BidVolume1,uint BidVolume2,uint BidVolume3,uint VolumeAtMarketPrice,string VolumeAtMarketPriceCode,string Retransmission,uint LevelsCount,TASEDecimalPrice BidPrice4,uint BidVolume4,TASEDecimalPrice BidPrice5,uint BidVolume5)
        {
        	// 2+1+8 = 11, three prices = 32, four volumes = 68, plus 1+1+2 = 72, then two
        	// price/volume pairs of 16 each = 104.
        	byte[] ret = new byte[104];
        	System.Text.Encoding.ASCII.GetBytes("VE"                                    ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                     ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")               ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice1.ToString()                    ,0,7,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice2.ToString()                    ,0,7,ret,18);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice3.ToString()                    ,0,7,ret,25);
        	// Volumes are uint with D9. The largest uint has ten digits, so 1234567890 is written
        	// as "123456789".
        	System.Text.Encoding.ASCII.GetBytes(BidVolume1.ToString("D9")               ,0,9,ret,32);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume2.ToString("D9")               ,0,9,ret,41);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume3.ToString("D9")               ,0,9,ret,50);
        	// VolumeAtMarketPrice sits at 59-67 and its one-character code at 68, between the
        	// first three levels and the remaining two.
        	System.Text.Encoding.ASCII.GetBytes(VolumeAtMarketPrice.ToString("D9")      ,0,9,ret,59);
        	System.Text.Encoding.ASCII.GetBytes(VolumeAtMarketPriceCode.ToString()      ,0,1,ret,68);
        	System.Text.Encoding.ASCII.GetBytes(Retransmission.ToString()               ,0,1,ret,69);
        	// LevelsCount gets two digits at 70-71. All five price/volume pairs are always
        	// written, whatever its value.
        	System.Text.Encoding.ASCII.GetBytes(LevelsCount.ToString("D2")              ,0,2,ret,70);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice4.ToString()                    ,0,7,ret,72);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume4.ToString("D9")               ,0,9,ret,79);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice5.ToString()                    ,0,7,ret,88);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume5.ToString("D9")               ,0,9,ret,95);
        	return ret;
        }


        /// <summary>
        /// Same as VESerialize but without VolumeAtMarketPrice and its code. That removes ten
        /// bytes, so Retransmission moves to 59 and the record is 94 bytes.
        /// </summary>
        public static byte[] FESerialize(string MarketID,uint SecurityID,TASEDecimalPrice BidPrice1,TASEDecimalPrice BidPrice2,TASEDecimalPrice BidPrice3,uint BidVolume1,uint BidVolume2,uint BidVolume3,string Retransmission,uint LevelsCount,TASEDecimalPrice BidPrice4,uint BidVolume4,TASEDecimalPrice BidPrice5,uint BidVolume5)
        {
        	byte[] ret = new byte[94];
        	System.Text.Encoding.ASCII.GetBytes("FE"                               ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")          ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice1.ToString()               ,0,7,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice2.ToString()               ,0,7,ret,18);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice3.ToString()               ,0,7,ret,25);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume1.ToString("D9")          ,0,9,ret,32);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume2.ToString("D9")          ,0,9,ret,41);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume3.ToString("D9")          ,0,9,ret,50);
        	System.Text.Encoding.ASCII.GetBytes(Retransmission.ToString()          ,0,1,ret,59);
        	System.Text.Encoding.ASCII.GetBytes(LevelsCount.ToString("D2")         ,0,2,ret,60);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice4.ToString()               ,0,7,ret,62);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume4.ToString("D9")          ,0,9,ret,69);
        	System.Text.Encoding.ASCII.GetBytes(BidPrice5.ToString()               ,0,7,ret,78);
        	System.Text.Encoding.ASCII.GetBytes(BidVolume5.ToString("D9")          ,0,9,ret,85);
        	return ret;
        }


        /// <summary>
        /// Builds the "VF" offer side with exactly VESerialize's offsets and 104 bytes. Only the
        /// code and the meaning of the price/volume pairs differ.
        /// </summary>
        public static byte[] VFSerialize(string MarketID,uint SecurityID,TASEDecimalPrice OfferPrice1,TASEDecimalPrice OfferPrice2,TASEDecimalPrice OfferPrice3,uint OfferVolume1,uint OfferVolume2,uint OfferVolume3,uint VolumeAtMarketPrice,string VolumeAtMarketPriceCode,string Retransmission,uint LevelsCount,TASEDecimalPrice OfferPrice4,uint OfferVolume4,TASEDecimalPrice OfferPrice5,uint OfferVolume5)
        {
        	byte[] ret = new byte[104];
        	System.Text.Encoding.ASCII.GetBytes("VF"                                        ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                         ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")                   ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice1.ToString()                      ,0,7,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice2.ToString()                      ,0,7,ret,18);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice3.ToString()                      ,0,7,ret,25);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume1.ToString("D9")                 ,0,9,ret,32);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume2.ToString("D9")                 ,0,9,ret,41);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume3.ToString("D9")                 ,0,9,ret,50);
        	System.Text.Encoding.ASCII.GetBytes(VolumeAtMarketPrice.ToString("D9")          ,0,9,ret,59);
        	System.Text.Encoding.ASCII.GetBytes(VolumeAtMarketPriceCode.ToString()          ,0,1,ret,68);
        	System.Text.Encoding.ASCII.GetBytes(Retransmission.ToString()                   ,0,1,ret,69);
        	System.Text.Encoding.ASCII.GetBytes(LevelsCount.ToString("D2")                  ,0,2,ret,70);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice4.ToString()                      ,0,7,ret,72);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume4.ToString("D9")                 ,0,9,ret,79);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice5.ToString()                      ,0,7,ret,88);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume5.ToString("D9")                 ,0,9,ret,95);
        	return ret;
        }
        /// <summary>
        /// Mirrors FESerialize for offers. It is 94 bytes, and Retransmission is at 59.
        /// </summary>
        public static byte[] FFSerialize(string MarketID,uint SecurityID,TASEDecimalPrice OfferPrice1,TASEDecimalPrice OfferPrice2,TASEDecimalPrice OfferPrice3,uint OfferVolume1,uint OfferVolume2,uint OfferVolume3,string Retransmission,uint LevelsCount,TASEDecimalPrice OfferPrice4,uint OfferVolume4,TASEDecimalPrice OfferPrice5,uint OfferVolume5)
        {
        	byte[] ret = new byte[94];
        	System.Text.Encoding.ASCII.GetBytes("FF"                               ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")          ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice1.ToString()             ,0,7,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice2.ToString()             ,0,7,ret,18);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice3.ToString()             ,0,7,ret,25);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume1.ToString("D9")        ,0,9,ret,32);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume2.ToString("D9")        ,0,9,ret,41);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume3.ToString("D9")        ,0,9,ret,50);
        	System.Text.Encoding.ASCII.GetBytes(Retransmission.ToString()          ,0,1,ret,59);
        	System.Text.Encoding.ASCII.GetBytes(LevelsCount.ToString("D2")         ,0,2,ret,60);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice4.ToString()             ,0,7,ret,62);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume4.ToString("D9")        ,0,9,ret,69);
        	System.Text.Encoding.ASCII.GetBytes(OfferPrice5.ToString()             ,0,7,ret,78);
        	System.Text.Encoding.ASCII.GetBytes(OfferVolume5.ToString("D9")        ,0,9,ret,85);
        	return ret;
        }
       /// <summary>
       /// Builds the 44-byte "VG" record: 2+1+8+7+1+9+1+8+7.
       /// </summary>
       public static byte[] VGSerialize(string MarketID,uint SecurityID,TASEDecimalPrice Price,string PriceCode,int Volume,string Retransmission,TASEDecimalChangePrice PercentChange,TASEDecimalYiled Yield)
        {
        	byte[] ret = new byte[44];
        	System.Text.Encoding.ASCII.GetBytes("VG"                               ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")          ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(Price.ToString()                   ,0,7,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(PriceCode.ToString()               ,0,1,ret,18);
        	// Volume is an int with nine digits at 19-27. Values from 0 to 999999999 fit exactly.
        	System.Text.Encoding.ASCII.GetBytes(Volume.ToString("D9")              ,0,9,ret,19);
        	System.Text.Encoding.ASCII.GetBytes(Retransmission.ToString()          ,0,1,ret,28);
        	// PercentChange takes eight characters at 29-36, one more than a price. Yield then
        	// takes seven, at 37-43.
        	System.Text.Encoding.ASCII.GetBytes(PercentChange.ToString()           ,0,8,ret,29);
        	System.Text.Encoding.ASCII.GetBytes(Yield.ToString()                   ,0,7,ret,37);
        	return ret;
        }
        /// <summary>
        /// Builds the 29-byte "FG" record. Price is at 11-17, followed by the one-character price
        /// code and type at 18 and 19, the eight-character change at 20-27 and Retransmission at
        /// 28.
        /// </summary>
        public static byte[] FGSerialize(string MarketID,uint SecurityID,TASEDecimalPrice Price,string PriceCode,string PriceType,TASEDecimalChangePrice PercentChange,string Retransmission)
        {
        	byte[] ret = new byte[29];
        	System.Text.Encoding.ASCII.GetBytes("FG"                               ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")          ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(Price.ToString()                   ,0,7,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(PriceCode.ToString()               ,0,1,ret,18);
        	System.Text.Encoding.ASCII.GetBytes(PriceType.ToString()               ,0,1,ret,19);
        	System.Text.Encoding.ASCII.GetBytes(PercentChange.ToString()           ,0,8,ret,20);
        	System.Text.Encoding.ASCII.GetBytes(Retransmission.ToString()          ,0,1,ret,28);
        	return ret;
        }
        /// <summary>
        /// Builds the 76-byte "VH" last-trade record. Its first fourteen fields are what
        /// Deserialize case "VH" reads from bytes 0-75.
        /// </summary>
        public static byte[] VHSerialize(string MarketID,uint SecurityID,TASEDecimalPrice LastTradePrice,DateTime LastTradeTime,TASEDecimalChangePriceYield PercentChange,TASEDecimalChangePriceYield PercentYield,uint LastTradeVolume,uint TotalVolume,uint TotalMonetaryVolume,uint NumberOfTrades,string Retransmission,string CoordinatedTradeIndicator,TASEThousandIndicator IsTotalVolumeInThousand,TASEThousandIndicator IsTotalMonetaryVolumeInThousand)
        {

        	// 2+1+8+7+5+8+8+9+9+9+6+1+1+1+1 = 76.
        	byte[] ret = new byte[76];
        	System.Text.Encoding.ASCII.GetBytes("VH"                               ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")          ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(LastTradePrice.ToString()          ,0,7,ret,11);
        	// A MinValue trade time becomes five spaces at 18-22, and any other time becomes
        	// HH:mm, as in the suspension records.
        	if(LastTradeTime == DateTime.MinValue)
          	System.Text.Encoding.ASCII.GetBytes(String.Empty.PadLeft(5)            ,0,5,ret,18);
          else
        	System.Text.Encoding.ASCII.GetBytes(LastTradeTime.ToString("HH:mm")    ,0,5,ret,18);
        	// PercentChange and PercentYield take eight characters each, at 23-30 and 31-38.
        	System.Text.Encoding.ASCII.GetBytes(PercentChange.ToString()           ,0,8,ret,23);
        	System.Text.Encoding.ASCII.GetBytes(PercentYield.ToString()            ,0,8,ret,31);
        	System.Text.Encoding.ASCII.GetBytes(LastTradeVolume.ToString("D9")     ,0,9,ret,39);
        	System.Text.Encoding.ASCII.GetBytes(TotalVolume.ToString("D9")         ,0,9,ret,48);
        	System.Text.Encoding.ASCII.GetBytes(TotalMonetaryVolume.ToString("D9") ,0,9,ret,57);
        	// NumberOfTrades gets six digits at 66-71, after three nine-digit volumes at 39-65.
        	System.Text.Encoding.ASCII.GetBytes(NumberOfTrades.ToString("D6")      ,0,6,ret,66);
        	System.Text.Encoding.ASCII.GetBytes(Retransmission.ToString()          ,0,1,ret,72);
        	System.Text.Encoding.ASCII.GetBytes(CoordinatedTradeIndicator.ToString(),0,1,ret,73);
        	// The two thousand indicators end the record at bytes 74 and 75, each the first
        	// character of the value's string form.
        	System.Text.Encoding.ASCII.GetBytes(IsTotalVolumeInThousand.ToString() ,0,1,ret,74);
        	System.Text.Encoding.ASCII.GetBytes(IsTotalMonetaryVolumeInThousand.ToString(),0,1,ret,75);
        	return ret;
        }

        /// <summary>
        /// Like VHSerialize but without PercentYield and the two thousand indicators. PercentChange
        /// is a TASEDecimalChangePrice here, so each field after it starts eight bytes earlier.
        /// </summary>
        public static byte[] FHSerialize(string MarketID,uint SecurityID,TASEDecimalPrice LastTradePrice,DateTime LastTradeTime,TASEDecimalChangePrice PercentChange,uint LastTradeVolume,uint TotalVolume,uint TotalMonetaryVolume,uint NumberOfTrades,string Retransmission,string CoordinatedTradeIndicator)
        {

        	// 2+1+8+7+5+8+9+9+9+6+1+1 = 66.
        	byte[] ret = new byte[66];
        	System.Text.Encoding.ASCII.GetBytes("FH"                               ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")          ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(LastTradePrice.ToString()          ,0,7,ret,11);
        	// MinValue produces five spaces at 18-22, and any other time produces HH:mm.
        	if(LastTradeTime == DateTime.MinValue)
          	System.Text.Encoding.ASCII.GetBytes(String.Empty.PadLeft(5)            ,0,5,ret,18);
          else
        	System.Text.Encoding.ASCII.GetBytes(LastTradeTime.ToString("HH:mm")    ,0,5,ret,18);
        	System.Text.Encoding.ASCII.GetBytes(PercentChange.ToString()           ,0,8,ret,23);
        	System.Text.Encoding.ASCII.GetBytes(LastTradeVolume.ToString("D9")     ,0,9,ret,31);
        	System.Text.Encoding.ASCII.GetBytes(TotalVolume.ToString("D9")         ,0,9,ret,40);
        	System.Text.Encoding.ASCII.GetBytes(TotalMonetaryVolume.ToString("D9") ,0,9,ret,49);
        	System.Text.Encoding.ASCII.GetBytes(NumberOfTrades.ToString("D6")      ,0,6,ret,58);
        	System.Text.Encoding.ASCII.GetBytes(Retransmission.ToString()          ,0,1,ret,64);
        	System.Text.Encoding.ASCII.GetBytes(CoordinatedTradeIndicator.ToString(),0,1,ret,65);
        	return ret;
        }
        /// <summary>
        /// Builds the 75-byte "VJ" market totals record. Trades, volumes and gainer/loser/unchanged
        /// counts are followed by the system time.
        /// </summary>
        public static byte[] VJSerialize(string MarketID,int TotalNumberOfTrades,long TotalVolume,int TotalMonetaryVolume,int TotalVolumeMonetaryGainers,int TotalVolumeMonetaryLosers,int TotalVolumeMonetaryUnchanged,int NumberOfSecuritiesGainers,int NumberOfSecuritiesLosers,int NumberOfSecuritiesUnchanged,DateTime SystemTime)
        {

        	byte[] ret = new byte[75];
        	System.Text.Encoding.ASCII.GetBytes("VJ"                                       ,0, 2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                        ,0, 1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(TotalNumberOfTrades.ToString("D6")         ,0, 6,ret, 3);
        	// TotalVolume is a long formatted with D10 into ten characters at 9-18. It is the only
        	// ten-digit number field among the serializers.
        	System.Text.Encoding.ASCII.GetBytes(TotalVolume.ToString("D10")                ,0,10,ret, 9);
        	System.Text.Encoding.ASCII.GetBytes(TotalMonetaryVolume.ToString("D9")         ,0, 9,ret,19);
        	System.Text.Encoding.ASCII.GetBytes(TotalVolumeMonetaryGainers.ToString("D9")  ,0, 9,ret,28);
        	System.Text.Encoding.ASCII.GetBytes(TotalVolumeMonetaryLosers.ToString("D9")   ,0, 9,ret,37);
        	System.Text.Encoding.ASCII.GetBytes(TotalVolumeMonetaryUnchanged.ToString("D9"),0, 9,ret,46);
        	// The three security counts get four digits each, at 55-58, 59-62 and 63-66.
        	System.Text.Encoding.ASCII.GetBytes(NumberOfSecuritiesGainers.ToString("D4")   ,0, 4,ret,55);
        	System.Text.Encoding.ASCII.GetBytes(NumberOfSecuritiesLosers.ToString("D4")    ,0, 4,ret,59);
        	System.Text.Encoding.ASCII.GetBytes(NumberOfSecuritiesUnchanged.ToString("D4") ,0, 4,ret,63);
        	// This time has no MinValue check, so MinValue is written as midnight. HH:mm:ss fills
        	// exactly 67-74.
        	System.Text.Encoding.ASCII.GetBytes(SystemTime.ToString("HH:mm:ss")            ,0, 8,ret,67);
        	return ret;
        }

       /// <summary>
       /// Builds the 35-byte "VM" yield record: BaseYield at 11-17, the redemption date at 18-27
       /// and CompoundInterest at 28-34.
       /// </summary>
       public static byte[] VMSerialize(string MarketID,uint SecurityID,TASEDecimalYiled BaseYield,DateTime RedemptionDate,TASEDecimalYiled CompoundInterest)
        {

        	byte[] ret = new byte[35];
        	System.Text.Encoding.ASCII.GetBytes("VM"                                 ,0, 2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                  ,0, 1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")            ,0, 8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(BaseYield.ToString()                 ,0, 7,ret,11);
        	// This date uses a four-digit year and so takes ten characters, unlike N95Serialize's
        	// two-digit year.
        	System.Text.Encoding.ASCII.GetBytes(RedemptionDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),0,10,ret,18);
        	System.Text.Encoding.ASCII.GetBytes(CompoundInterest.ToString()          ,0, 7,ret,28);
        	return ret;
        }
       /// <summary>
       /// Builds the 67-byte "VL" text message record, which has no market or security fields: a
       /// three-digit number and 62 characters of text.
       /// </summary>
       public static byte[] VLSerialize(int MessageNumber,string MessageText)
        {

        	byte[] ret = new byte[67];
        	System.Text.Encoding.ASCII.GetBytes("VL"                               ,0, 2,ret,0);
        	System.Text.Encoding.ASCII.GetBytes(MessageNumber.ToString("D3")       ,0, 3,ret,2);
        	// Text up to 62 characters is right-aligned, so a 50-character message is preceded by
        	// 12 spaces at 5-16.
        	if(MessageText.Length > 62)
        		throw new Exception("MessageText too long: MessageText.Length ");
        	System.Text.Encoding.ASCII.GetBytes(MessageText.PadLeft(62)            ,0,62,ret,5);
        	return ret;
        }
       /// <summary>
       /// Builds the 40-byte "VK" index record. It has no market or security fields, so the
       /// three-digit IndexCode starts right after the code.
       /// </summary>
       public static byte[] VKSerialize(int IndexCode,string IndexName,string IndexType,int Numerator,TASEDecimalYiled IndexValue,TASEDecimalChangePriceYield PercentageChangeFromBase,DateTime TimeIndexCalculated)
        {

        	byte[] ret = new byte[40];
        	System.Text.Encoding.ASCII.GetBytes("VK"                                    ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(IndexCode.ToString("D3")                ,0,3,ret, 2);
        	// IndexName is right-aligned in seven characters at 5-11. Longer names throw.
        	if(IndexName.Length > 7)
        		throw new Exception("IndexName too long: IndexName.Length ");
        	System.Text.Encoding.ASCII.GetBytes(IndexName.PadLeft(7)                    ,0,7,ret, 5);
        	System.Text.Encoding.ASCII.GetBytes(IndexType.ToString()                    ,0,1,ret,12);
        	System.Text.Encoding.ASCII.GetBytes(Numerator.ToString("D4")                ,0,4,ret,13);
        	System.Text.Encoding.ASCII.GetBytes(IndexValue.ToString()                   ,0,7,ret,17);
        	// IndexValue takes seven characters at 17-23, and the eight-character change from base
        	// follows at 24-31.
        	System.Text.Encoding.ASCII.GetBytes(PercentageChangeFromBase.ToString()     ,0,8,ret,24);
        	// MinValue becomes eight spaces at 32-39 to match the width of HH:mm:ss.
        	if(TimeIndexCalculated == DateTime.MinValue)
          	System.Text.Encoding.ASCII.GetBytes(String.Empty.PadLeft(8)                 ,0,8,ret,32);
          else
        	System.Text.Encoding.ASCII.GetBytes(TimeIndexCalculated.ToString("HH:mm:ss"),0,8,ret,32);
        	return ret;
        }
        /// <summary>
        /// Builds the 25-byte "FN" open-interest record. It has the same leading fields as the
        /// others, followed by a seven-digit count at 11-17 and a seven-character percentage at
        /// 18-24.
        /// </summary>
        public static byte[] FNSerialize(string MarketID,uint SecurityID,uint OpenInterest,TASEDecimalOpenInterestPercentage OpenInterestPercentage)
        {

        	byte[] ret = new byte[25];
        	System.Text.Encoding.ASCII.GetBytes("FN"                                    ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                     ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(SecurityID.ToString("D8")               ,0,8,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(OpenInterest.ToString("D7")             ,0,7,ret,11);
        	System.Text.Encoding.ASCII.GetBytes(OpenInterestPercentage.ToString()       ,0,7,ret,18);
        	return ret;
        }

        /// <summary>
        /// Builds the 15-byte "FU" record for an underlying asset. A three-digit asset code at 3-5
        /// replaces the eight-digit security id, so later fields start earlier.
        /// </summary>
        public static byte[] FUSerialize(string MarketID,uint UnderlyingAssetCode,string StatusOfUnderlyingAsset,string SecStateCode,int TradeSuspensionCode,DateTime TradeSuspensionTime)
        {

        	byte[] ret = new byte[15];
        	System.Text.Encoding.ASCII.GetBytes("FU"                                    ,0,2,ret, 0);
        	System.Text.Encoding.ASCII.GetBytes(MarketID.ToString()                     ,0,1,ret, 2);
        	System.Text.Encoding.ASCII.GetBytes(UnderlyingAssetCode.ToString("D3")      ,0,3,ret, 3);
        	System.Text.Encoding.ASCII.GetBytes(StatusOfUnderlyingAsset.ToString()      ,0,1,ret, 6);
        	System.Text.Encoding.ASCII.GetBytes(SecStateCode.ToString()                 ,0,1,ret, 7);
        	System.Text.Encoding.ASCII.GetBytes(TradeSuspensionCode.ToString("D2")      ,0,2,ret, 8);
        	// MinValue becomes five spaces at 10-14, and any other time becomes HH:mm.
        	if(TradeSuspensionTime == DateTime.MinValue)
          System.Text.Encoding.ASCII.GetBytes(String.Empty.PadLeft(5)                   ,0,5,ret,10);
        	else
        	System.Text.Encoding.ASCII.GetBytes(TradeSuspensionTime.ToString("HH:mm")   ,0,5,ret,10);
        	return ret;
        }




        /// <summary>
        /// Picks a layout by exact, case-sensitive match on key and cuts the decoded record into
        /// fixed-width substrings. The substrings are passed unparsed to that layout's message
        /// constructor. Offsets are relative to start, and every case except TLVANN skips the two
        /// code characters at start and start+1.
        /// </summary>
        public static SpiderMessageBase Deserialize(string key,byte[] buf,int start,int end)
        {
        // Each case decodes the whole buffer separately. The cases differ only in the padded
        // length, the offsets and widths, and the constructor called.
        switch(key)
        {
	// Reads the four fields that N95Serialize writes, at the same offsets, so its 24-byte array
	// round-trips field by field as text.
	case "95":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			// ASCII decoding gives one character per byte, so comparing buf.Length is the same as
			// comparing s.Length. Bytes above 0x7F become '?'. The padding uses buf.Length alone,
			// so it covers a record at offset 0. A nonzero start needs buf to hold start plus the
			// record length, or Substring throws ArgumentOutOfRangeException.
			if(buf.Length < 24)
				s = s.PadRight(24);
				return new N95Message(
                      s.Substring(start+ 2, 1)
                    ,s.Substring(start+ 3, 8)
                    ,s.Substring(start+11, 1)
                    ,s.Substring(start+12,12));
				}
	// The VA layout is 98 characters, 20 more than VASerialize writes. Its first fourteen fields
	// match that method's offsets. For a 78-byte array, the last three fields at 78-79, 80-85 and
	// 86-97 come from the padding as spaces.
	case "VA":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 98)
				s = s.PadRight(98);
				return new VAMessage(
                    s.Substring(start+ 2, 1)
                   ,s.Substring(start+ 3, 4)
                   ,s.Substring(start+ 7, 1)
                   ,s.Substring(start+ 8, 8)
                   ,s.Substring(start+16,10)
                   ,s.Substring(start+26,10)
                   ,s.Substring(start+36,15)
                   ,s.Substring(start+51,15)
                   ,s.Substring(start+66, 3)
                   ,s.Substring(start+69, 3)
                   ,s.Substring(start+72, 2)
                   ,s.Substring(start+74, 2)
                   ,s.Substring(start+76, 1)
                   ,s.Substring(start+77, 1)
                   ,s.Substring(start+78, 2)
                   ,s.Substring(start+80, 6)
                   ,s.Substring(start+86,12));
				}
	// The first eleven fields match FASerialize through SecurityType at 72-73. The six fields from
	// 74 to 124 lie past its 74 bytes and read as spaces when given that array.
	case "FA":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 125)
				s = s.PadRight(125);
				return new FAMessage(
                    s.Substring(start+  2, 1)
                   ,s.Substring(start+  3, 4)
                   ,s.Substring(start+  7, 1)
                   ,s.Substring(start+  8, 8)
                   ,s.Substring(start+ 16,10)
                   ,s.Substring(start+ 26,10)
                   ,s.Substring(start+ 36,15)
                   ,s.Substring(start+ 51,15)
                   ,s.Substring(start+ 66, 3)
                   ,s.Substring(start+ 69, 3)
                   ,s.Substring(start+ 72, 2)
                   ,s.Substring(start+ 74, 1)
                   ,s.Substring(start+ 75, 3)
                   ,s.Substring(start+ 78, 2)
                   ,s.Substring(start+ 80, 8)
                   ,s.Substring(start+ 88,12)
                   ,s.Substring(start+100,25));
				}
	// The first seventeen fields match VBSerialize through byte 77. Five more fields at 78-106
	// follow, so its 78-byte array yields spaces for them.
	case "VB":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 107)
				s = s.PadRight(107);
				return new VBMessage(
                    s.Substring(start+  2,1)
                   ,s.Substring(start+  3,8)
                   ,s.Substring(start+ 11,6)
                   ,s.Substring(start+ 17,9)
                   ,s.Substring(start+ 26,7)
                   ,s.Substring(start+ 33,7)
                   ,s.Substring(start+ 40,7)
                   ,s.Substring(start+ 47,7)
                   ,s.Substring(start+ 54,7)
                   ,s.Substring(start+ 61,1)
                   ,s.Substring(start+ 62,2)
                   ,s.Substring(start+ 64,9)
                   ,s.Substring(start+ 73,1)
                   ,s.Substring(start+ 74,1)
                   ,s.Substring(start+ 75,1)
                   ,s.Substring(start+ 76,1)
                   ,s.Substring(start+ 77,1)
                   ,s.Substring(start+ 78,6)
                   ,s.Substring(start+ 84,6)
                   ,s.Substring(start+ 90,6)
                   ,s.Substring(start+ 96,5)
                   ,s.Substring(start+101,6));
				}
	// The first fourteen fields match FBSerialize through byte 76. Nine more fields at 77-119
	// follow and come from padding when the input is 77 bytes.
	case "FB":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 120)
				s = s.PadRight(120);
				return new FBMessage(
                    s.Substring(start+  2, 1)
                   ,s.Substring(start+  3, 8)
                   ,s.Substring(start+ 11, 6)
                   ,s.Substring(start+ 17, 9)
                   ,s.Substring(start+ 26, 7)
                   ,s.Substring(start+ 33, 7)
                   ,s.Substring(start+ 40, 7)
                   ,s.Substring(start+ 47, 1)
                   ,s.Substring(start+ 48, 1)
                   ,s.Substring(start+ 49,10)
                   ,s.Substring(start+ 59, 9)
                   ,s.Substring(start+ 68, 7)
                   ,s.Substring(start+ 75, 1)
                   ,s.Substring(start+ 76, 1)
                   ,s.Substring(start+ 77, 1)
                   ,s.Substring(start+ 78,10)
                   ,s.Substring(start+ 88, 1)
                   ,s.Substring(start+ 89, 9)
                   ,s.Substring(start+ 98, 9)
                   ,s.Substring(start+107, 1)
                   ,s.Substring(start+108,10)
                   ,s.Substring(start+118, 1)
                   ,s.Substring(start+119, 1));
				}
	// This record is two one-character fields after the code, the same shape VCSerialize writes.
	case "VC":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 4)
				s = s.PadRight(4);
				return new VCMessage(
                    s.Substring(start+2,1)
                   ,s.Substring(start+3,1));
				}
	// Same layout as case "VC", with a different message type.
	case "FC":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 4)
				s = s.PadRight(4);
				return new FCMessage(
                    s.Substring(start+2,1),
                    s.Substring(start+3,1)
					);
                    }
	// The last field is read as eight characters at 40-47, while VDSerialize writes five. Padding
	// to 48 turns a 45-byte "09:05" into "09:05" followed by three spaces.
	case "VD":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 48)
				s = s.PadRight(48);
				return new VDMessage(
                    s.Substring(start+ 2, 1)
                   ,s.Substring(start+ 3, 8)
                   ,s.Substring(start+11, 1)
                   ,s.Substring(start+12, 1)
                   ,s.Substring(start+13, 2)
                   ,s.Substring(start+15,25)
                   ,s.Substring(start+40, 8));
				}
	// Same offsets as case "VD", including the eight-character read of a five-character time.
	case "FD":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 48)
				s = s.PadRight(48);
				return new FDMessage(
                    s.Substring(start+ 2, 1)
                   ,s.Substring(start+ 3, 8)
                   ,s.Substring(start+11, 1)
                   ,s.Substring(start+12, 1)
                   ,s.Substring(start+13, 2)
                   ,s.Substring(start+15,25)
                   ,s.Substring(start+40, 8));
				}
	// The offsets are exactly those of VESerialize: sixteen fields filling 104 characters.
	case "VE":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 104)
				s = s.PadRight(104);
				return new VEMessage(
                    s.Substring(start+ 2,1)
                   ,s.Substring(start+ 3,8)
                   ,s.Substring(start+11,7)
                   ,s.Substring(start+18,7)
                   ,s.Substring(start+25,7)
                   ,s.Substring(start+32,9)
                   ,s.Substring(start+41,9)
                   ,s.Substring(start+50,9)
                   ,s.Substring(start+59,9)
                   ,s.Substring(start+68,1)
                   ,s.Substring(start+69,1)
                   ,s.Substring(start+70,2)
                   ,s.Substring(start+72,7)
                   ,s.Substring(start+79,9)
                   ,s.Substring(start+88,7)
                   ,s.Substring(start+95,9));
				}
	// Matches FESerialize's 94-byte layout, with Retransmission at 59.
	case "FE":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 94)
				s = s.PadRight(94);
				return new FEMessage(
                    s.Substring(start+ 2,1)
                   ,s.Substring(start+ 3,8)
                   ,s.Substring(start+11,7)
                   ,s.Substring(start+18,7)
                   ,s.Substring(start+25,7)
                   ,s.Substring(start+32,9)
                   ,s.Substring(start+41,9)
                   ,s.Substring(start+50,9)
                   ,s.Substring(start+59,1)
                   ,s.Substring(start+60,2)
                   ,s.Substring(start+62,7)
                   ,s.Substring(start+69,9)
                   ,s.Substring(start+78,7)
                   ,s.Substring(start+85,9));
				}
	// Same offsets as case "VE", for the offer side written by VFSerialize.
	case "VF":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 104)
				s = s.PadRight(104);
				return new VFMessage(
                    s.Substring(start+ 2,1)
                   ,s.Substring(start+ 3,8)
                   ,s.Substring(start+11,7)
                   ,s.Substring(start+18,7)
                   ,s.Substring(start+25,7)
                   ,s.Substring(start+32,9)
                   ,s.Substring(start+41,9)
                   ,s.Substring(start+50,9)
                   ,s.Substring(start+59,9)
                   ,s.Substring(start+68,1)
                   ,s.Substring(start+69,1)
                   ,s.Substring(start+70,2)
                   ,s.Substring(start+72,7)
                   ,s.Substring(start+79,9)
                   ,s.Substring(start+88,7)
                   ,s.Substring(start+95,9));
				}
	// Same offsets as case "FE", matching FFSerialize.
	case "FF":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 94)
				s = s.PadRight(94);
				return new FFMessage(
                    s.Substring(start+ 2,1)
                   ,s.Substring(start+ 3,8)
                   ,s.Substring(start+11,7)
                   ,s.Substring(start+18,7)
                   ,s.Substring(start+25,7)
                   ,s.Substring(start+32,9)
                   ,s.Substring(start+41,9)
                   ,s.Substring(start+50,9)
                   ,s.Substring(start+59,1)
                   ,s.Substring(start+60,2)
                   ,s.Substring(start+62,7)
                   ,s.Substring(start+69,9)
                   ,s.Substring(start+78,7)
                   ,s.Substring(start+85,9));
				}
	// The eight fields match VGSerialize's 44-byte layout.
	case "VG":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 44)
				s = s.PadRight(44);
				return new VGMessage(
                    s.Substring(start+ 2,1)
                   ,s.Substring(start+ 3,8)
                   ,s.Substring(start+11,7)
                   ,s.Substring(start+18,1)
                   ,s.Substring(start+19,9)
                   ,s.Substring(start+28,1)
                   ,s.Substring(start+29,8)
                   ,s.Substring(start+37,7));
				}
	// The seven fields match FGSerialize's 29-byte layout.
	case "FG":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 29)
				s = s.PadRight(29);
				return new FGMessage(
                    s.Substring(start+ 2,1)
                   ,s.Substring(start+ 3,8)
                   ,s.Substring(start+11,7)
                   ,s.Substring(start+18,1)
                   ,s.Substring(start+19,1)
                   ,s.Substring(start+20,8)
                   ,s.Substring(start+28,1));
				}
	// The first fourteen fields match VHSerialize through byte 75. Five more at 76-128 follow and
	// read as spaces from its 76-byte output.
	case "VH":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 129)
				s = s.PadRight(129);
				return new VHMessage(
                    s.Substring(start+  2, 1)
                   ,s.Substring(start+  3, 8)
                   ,s.Substring(start+ 11, 7)
                   ,s.Substring(start+ 18, 5)
                   ,s.Substring(start+ 23, 8)
                   ,s.Substring(start+ 31, 8)
                   ,s.Substring(start+ 39, 9)
                   ,s.Substring(start+ 48, 9)
                   ,s.Substring(start+ 57, 9)
                   ,s.Substring(start+ 66, 6)
                   ,s.Substring(start+ 72, 1)
                   ,s.Substring(start+ 73, 1)
                   ,s.Substring(start+ 74, 1)
                   ,s.Substring(start+ 75, 1)
                   ,s.Substring(start+ 76, 7)
                   ,s.Substring(start+ 83,12)
                   ,s.Substring(start+ 95,14)
                   ,s.Substring(start+109,14)
                   ,s.Substring(start+123, 6));
				}
	// The first eleven fields match FHSerialize through byte 65. Nine more fields at 66-134 follow
	// and come from padding for its 66-byte output.
	case "FH":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 135)
				s = s.PadRight(135);
				return new FHMessage(
                    s.Substring(start+  2, 1)
                   ,s.Substring(start+  3, 8)
                   ,s.Substring(start+ 11, 7)
                   ,s.Substring(start+ 18, 5)
                   ,s.Substring(start+ 23, 8)
                   ,s.Substring(start+ 31, 9)
                   ,s.Substring(start+ 40, 9)
                   ,s.Substring(start+ 49, 9)
                   ,s.Substring(start+ 58, 6)
                   ,s.Substring(start+ 64, 1)
                   ,s.Substring(start+ 65, 1)
                   ,s.Substring(start+ 66, 1)
                   ,s.Substring(start+ 67, 1)
                   ,s.Substring(start+ 68, 7)
                   ,s.Substring(start+ 75, 7)
                   ,s.Substring(start+ 82, 7)
                   ,s.Substring(start+ 89,12)
                   ,s.Substring(start+101,14)
                   ,s.Substring(start+115,14)
                   ,s.Substring(start+129, 6));
				}
	// This record has four fields in 25 characters with the same widths as case "FN": one, eight,
	// seven and seven.
	case "FI":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 25)
				s = s.PadRight(25);
				return new FIMessage(
                    s.Substring(start+ 2,1)
                   ,s.Substring(start+ 3,8)
                   ,s.Substring(start+11,7)
                   ,s.Substring(start+18,7));
				}
	// Same layout as case "FI", with a different message type.
	case "VI":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 25)
				s = s.PadRight(25);
				return new VIMessage(
                    s.Substring(start+ 2,1)
                   ,s.Substring(start+ 3,8)
                   ,s.Substring(start+11,7)
                   ,s.Substring(start+18,7));
				}
	// The eleven fields match VJSerialize's 75-byte layout, ending with the eight-character time
	// at 67-74.
	case "VJ":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 75)
				s = s.PadRight(75);
				return new VJMessage(
                    s.Substring(start+ 2, 1)
                   ,s.Substring(start+ 3, 6)
                   ,s.Substring(start+ 9,10)
                   ,s.Substring(start+19, 9)
                   ,s.Substring(start+28, 9)
                   ,s.Substring(start+37, 9)
                   ,s.Substring(start+46, 9)
                   ,s.Substring(start+55, 4)
                   ,s.Substring(start+59, 4)
                   ,s.Substring(start+63, 4)
                   ,s.Substring(start+67, 8));
				}
	// Matches VMSerialize. The ten-character date is read at 18-27.
	case "VM":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 35)
				s = s.PadRight(35);
				return new VMMessage(
                    s.Substring(start+ 2, 1)
                   ,s.Substring(start+ 3, 8)
                   ,s.Substring(start+11, 7)
                   ,s.Substring(start+18,10)
                   ,s.Substring(start+28, 7));
				}
	// This layout has twelve fields over 107 characters and ends with two one-character fields at
	// 105 and 106.
	case "VT":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 107)
				s = s.PadRight(107);
				return new VTMessage(
                    s.Substring(start+  2, 1)
                   ,s.Substring(start+  3, 8)
                   ,s.Substring(start+ 11,16)
                   ,s.Substring(start+ 27,12)
                   ,s.Substring(start+ 39, 8)
                   ,s.Substring(start+ 47, 8)
                   ,s.Substring(start+ 55,14)
                   ,s.Substring(start+ 69,14)
                   ,s.Substring(start+ 83,14)
                   ,s.Substring(start+ 97, 8)
                   ,s.Substring(start+105, 1)
                   ,s.Substring(start+106, 1));
				}
	// There is no market field, so the three-character number starts at start+2. The 62-character
	// text still carries the leading spaces that VLSerialize's PadLeft added.
	case "VL":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 67)
				s = s.PadRight(67);
				return new VLMessage(
                     s.Substring(start+2, 3)
                    ,s.Substring(start+5,62));
				}
	// The layout is 50 characters, ten more than VKSerialize writes. For its 40-byte array, the
	// last field at 40-49 is all spaces.
	case "VK":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 50)
				s = s.PadRight(50);
				return new VKMessage(
                     s.Substring(start+ 2, 3)
                    ,s.Substring(start+ 5, 7)
                    ,s.Substring(start+12, 1)
                    ,s.Substring(start+13, 4)
                    ,s.Substring(start+17, 7)
                    ,s.Substring(start+24, 8)
                    ,s.Substring(start+32, 8)
                    ,s.Substring(start+40,10));
				}
	// The four fields match FNSerialize's 25-byte layout.
	case "FN":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 25)
				s = s.PadRight(25);
				return new FNMessage(s.Substring(start+ 2,1),
                                 s.Substring(start+ 3,8),
                                 s.Substring(start+11,7),
                                 s.Substring(start+18,7)
                                );
				}
	// This record has three fields in 12 characters: market, eight-character id, and one character
	// at 11.
	case "FO":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 12)
				s = s.PadRight(12);
				return new FOMessage(s.Substring(start+ 2,1),
                                 s.Substring(start+ 3,8),
                                 s.Substring(start+11,1)
                                 );
				}
	// This record has seven fields in 47 characters, with widths 1, 3, 2, 8, 10, 13 and 8 starting
	// at start+2.
	case "FP":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 47)
				s = s.PadRight(47);
				return new FPMessage(s.Substring(start+ 2, 1),
                                 s.Substring(start+ 3, 3),
                                 s.Substring(start+ 6, 2),
                                 s.Substring(start+ 8, 8),
                                 s.Substring(start+16,10),
                                 s.Substring(start+26,13),
                                 s.Substring(start+39, 8)
                                );
				}
	// The last field is read as eight characters at 10-17, while FUSerialize writes five. Padding
	// to 18 adds three trailing spaces.
	case "FU":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 18)
				s = s.PadRight(18);
				return new FUMessage(s.Substring(start+ 2,1),
                                 s.Substring(start+ 3,3),
                                 s.Substring(start+ 6,1),
                                 s.Substring(start+ 7,1),
                                 s.Substring(start+ 8,2),
                                 s.Substring(start+10,8)
                                );
				}
	// The first field after the code is two characters wide. The five fields end at 36, three
	// short of the 40-character padded length.
	case "CR":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 40)
				s = s.PadRight(40);
				return new CRMessage(
                     s.Substring(start+ 2, 2)
                    ,s.Substring(start+ 4, 3)
                    ,s.Substring(start+ 7, 7)
                    ,s.Substring(start+14,13)
                    ,s.Substring(start+27,10));
				}
	// The key "63" maps to C63Message. Its five fields include a 62-character text at 7-68, inside
	// an 83-character record.
	case "63":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 83)
				s = s.PadRight(83);
				return new C63Message(s.Substring(start+ 2, 4)
                                 ,s.Substring(start+ 6, 1)
                                 ,s.Substring(start+ 7,62)
                                 ,s.Substring(start+69, 6)
                                 ,s.Substring(start+75, 8)
                                );
				}
	// A two-character field and a three-character field follow the code, within seven characters.
	case "01":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 7)
				s = s.PadRight(7);
				return new C01Message(s.Substring(start+2,2)
                                 ,s.Substring(start+4,3)
                                );
				}
	// Same layout as case "01", with a different message type.
	case "99":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 7)
				s = s.PadRight(7);
				return new C99Message(s.Substring(start+2,2)
                                 ,s.Substring(start+4,3)
                                );
				}
	// This case does not skip a code. It reads two characters at start and three at start+2, then
	// takes everything from start+5 to the end of the decoded buffer as the value.
	case "TLVANN":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			// Padding to five keeps start+5 within the string for a record at offset 0, so a
			// five-byte buffer gives an empty value instead of an exception.
			if(buf.Length < 5)
				s = s.PadRight(5);
				// Because this substring runs to the end, the value's length depends on buf's
				// length.
				string value = s.Substring(start+5);
				return new TLV_Announce(
                     s.Substring(start  ,2)
                    ,s.Substring(start+2,3)
                    ,value
                    );
				}
	// The five fields cover 2-35 and 38-40. Characters 36 and 37 are never read.
	case "HC":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 41)
				s = s.PadRight(41);
				return new HCMessage(
                     s.Substring(start+ 2, 8)
                    ,s.Substring(start+10, 6)
                    ,s.Substring(start+16,20)
                    ,s.Substring(start+38, 1)
                    ,s.Substring(start+39, 2));
				}
	// This record is an eight-character field followed by a single 68-character field that runs to
	// byte 77.
	case "HD":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 78)
				s = s.PadRight(78);
				return new HDMessage(
                     s.Substring(start+ 2, 8)
                    ,s.Substring(start+10,68)
                    );
				}
	// The last field ends at byte 73, so characters 74-77 of the 78-character padded record are
	// not read.
	case "HE":
		{	string s = System.Text.Encoding.ASCII.GetString(buf);
			if(buf.Length < 78)
				s = s.PadRight(78);
				return new HEMessage(
                     s.Substring(start+ 2, 8)
                    ,s.Substring(start+10, 6)
                    ,s.Substring(start+16, 1)
                    ,s.Substring(start+17, 1)
                    ,s.Substring(start+18,56));
				}
         // A key that matches no case, including a lowercase form of a known code, returns a base
         // message built without looking at buf.
         default:
                return new SpiderMessageBase();
        }

        }

      }
}
