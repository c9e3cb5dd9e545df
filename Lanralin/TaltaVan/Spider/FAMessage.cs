/*
 * Holds one securities record as typed properties, each kept under its own name in the key/value
 * store inherited from SpiderMessageBase, so GetFields lists only the names that have been
 * assigned. The internal constructor turns a record already split into text fields into these
 * values. Text fields are stored as given, whole-number fields are parsed with blanks read as
 * zero, and the three underlying-asset fields go through SpiderParser.ParseUInt32. The public
 * parameterless constructor assigns only LastRecordIndicator and MarketID, so the numeric
 * properties of such an instance must be set before they are read.
 */
using System;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    public class FAMessage : SpiderMessageBase
    {
        public TASELastRecordIndicator LastRecordIndicator
        {
            get { return (TASELastRecordIndicator)Get("LastRecordIndicator"); }
            set { Set("LastRecordIndicator", value, typeof(TASELastRecordIndicator));}
        }

        public int Numerator
        {
            // Unboxing casts like this one throw NullReferenceException when the key was never
            // set, because Get then returns null; string and class-typed properties return null
            // instead.
            get { return (int)Get("Numerator"); }
            set { Set("Numerator", value, typeof(int)); }
        }

        public string MarketID
        {
            get { return (string)Get("MarketID"); }
            set { Set("MarketID", value, typeof(string));}
        }

        public uint SecurityID
        {
            get { return (uint)Get("SecurityID"); }
            set { Set("SecurityID", value, typeof(uint));}
        }

        public string SymbolEnglish
        {
            get { return (string)Get("SymbolEnglish"); }
            set { Set("SymbolEnglish", value, typeof(string));}
        }

        public string SymbolHebrew
        {
            get { return (string)Get("SymbolHebrew"); }
            set { Set("SymbolHebrew", value, typeof(string));}
        }

        public string NameEnglish
        {
            get { return (string)Get("NameEnglish"); }
            set { Set("NameEnglish", value, typeof(string));}
        }

        public string NameHebrew
        {
            get { return (string)Get("NameHebrew"); } 
            set { Set("NameHebrew", value, typeof(string));}
        }

        public int Sector
        {
            get { return (int)Get("Sector"); }
            set { Set("Sector", value, typeof(int));}
        }

        public int SubSector
        {
            get { return (int)Get("SubSector"); }
            set { Set("SubSector", value, typeof(int));}
        }

        public int SecurityType
        {
            get { return (int)Get("SecurityType"); }
            set { Set("SecurityType", value, typeof(int));}
        }



        public string NewBondIndicator
        {
            get { return (string)Get("NewBondIndicator"); }
            set { Set("NewBondIndicator", value, typeof(string)); }
        }

        public uint UnderlyingAssetCode
        {
            get { return (uint)Get("UnderlyingAssetCode"); }
            set { Set("UnderlyingAssetCode", value, typeof(uint)); }
        }

        public uint UnderlyingAssetType
        {
            get { return (uint)Get("UnderlyingAssetType"); }
            set { Set("UnderlyingAssetType", value, typeof(uint)); }
        }

        public uint UnderlyingAssetId
        {
            get { return (uint)Get("UnderlyingAssetId"); }
            set { Set("UnderlyingAssetId", value, typeof(uint)); }
        }

        public string ISINCode
        {
            get { return (string)Get("ISINCode"); }
            set { Set("ISINCode", value, typeof(string)); }
        }

        public string NameEnglishLong
        {
            get { return (string)Get("NameEnglishLong"); }
            set { Set("NameEnglishLong", value, typeof(string)); }
        }


        /// <summary>
        /// Seeds the two fields that get non-null defaults; every other key stays absent until
        /// assigned.
        /// </summary>
        public FAMessage()
        {
          LastRecordIndicator = new TASELastRecordIndicator();
           MarketID = string.Empty;
        }

        /// <summary>
        /// The numeric arguments must not be null because they are trimmed; text arguments are
        /// stored unchanged, padding spaces included.
        /// </summary>
        internal FAMessage(string LastRecordIndicator,
                           string Numerator,
                           string MarketID,
                           string SecurityID,
                           string SymbolEnglish,
                           string SymbolHebrew,
                           string NameEnglish,
                           string NameHebrew,
                           string Sector,
                           string SubSector,
                           string SecurityType,
                           string NewBondIndicator,
                           string UnderlyingAssetCode,
                           string UnderlyingAssetType,
                           string UnderlyingAssetId,
                           string ISINcode,
                           string NameEnglishLong )
        {
            // The raw indicator text is passed as is to the TASELastRecordIndicator constructor.
            this.LastRecordIndicator = new TASELastRecordIndicator(LastRecordIndicator);
            // A field that is empty or only spaces becomes 0; otherwise int.Parse reads it and
            // accepts surrounding spaces, so "  42 " gives 42 and "4x" throws FormatException.
            this.Numerator = Numerator.Trim().Length == 0 ? 0 : int.Parse(Numerator);
            this.MarketID = MarketID;
            // uint.Parse throws OverflowException for a negative value, so "-1" throws rather than
            // wrapping around.
            this.SecurityID = SecurityID.Trim().Length == 0 ? 0 : uint.Parse(SecurityID);
            this.SymbolEnglish = SymbolEnglish;
            this.SymbolHebrew = SymbolHebrew;
            this.NameEnglish = NameEnglish;
            this.NameHebrew = NameHebrew;
            this.Sector = Sector.Trim().Length == 0 ? 0 : int.Parse(Sector);
            this.SubSector = SubSector.Trim().Length == 0 ? 0 : int.Parse(SubSector);
            this.SecurityType = SecurityType.Trim().Length == 0 ? 0 : int.Parse(SecurityType);
            this.NewBondIndicator = NewBondIndicator;
            // These three use SpiderParser.ParseUInt32 instead of the blank-to-zero pattern above,
            // so that helper decides how blank or bad text is handled.
            this.UnderlyingAssetCode = SpiderParser.ParseUInt32(UnderlyingAssetCode);
            this.UnderlyingAssetId = SpiderParser.ParseUInt32(UnderlyingAssetId);
            this.UnderlyingAssetType = SpiderParser.ParseUInt32(UnderlyingAssetType);
            this.ISINCode = ISINcode;
            this.NameEnglishLong = NameEnglishLong;    
        }
    }
}
