/*
 * Holds one securities record as typed properties in the key/value store inherited from
 * SpiderMessageBase, covering identity, classification, index membership, currency and company
 * fields. The internal constructor takes the record already split into text fields. Text fields
 * are stored unchanged, and whole-number fields become 0 when blank and are parsed otherwise. The
 * two index flags and the last-record indicator are built by their own types from the raw text.
 * The public parameterless constructor assigns only LastRecordIndicator and MarketID, so the other
 * value-type properties must be set before being read.
 */
using System;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    public class VAMessage : SpiderMessageBase
    {
        public TASELastRecordIndicator LastRecordIndicator
        {
            get { return (TASELastRecordIndicator)Get("LastRecordIndicator"); }
            set { Set("LastRecordIndicator", value, typeof(TASELastRecordIndicator));}
        }

        public int Numerator
        {
            // Reading an int property whose key was never set throws NullReferenceException, since
            // Get returns null and null cannot be unboxed.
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

        public int SecuritySubType
        {
            get { return (int)Get("SecuritySubType"); }
            set { Set("SecuritySubType", value, typeof(int));}
        }

        /// <summary>
        /// Index membership is kept as a TASETAIndex object, so an unset value reads as null rather
        /// than throwing.
        /// </summary>
        public TASETAIndex In_TA125_Index
        {
            get { return (TASETAIndex)Get("In_TA125_Index"); }
            set { Set("In_TA125_Index", value, typeof(TASETAIndex)); }
        }

        public TASETAIndex In_TA35_Index
        {
            get { return (TASETAIndex)Get("In_TA35_Index"); }
            set { Set("In_TA35_Index", value, typeof(TASETAIndex)); }
        }

        public int CurrencyType
        {
            get { return (int)Get("CurrencyType"); }
            set { Set("CurrencyType", value, typeof(int));}
        }

        public string CompanyNum
        {
            get { return (string)Get("CompanyNum"); }
            set { Set("CompanyNum", value, typeof(string)); }
        }

        public string ISINCode
        {
            get { return (string)Get("ISINCode"); }
            set { Set("ISINCode", value, typeof(string)); }
        }

        /// <summary>
        /// Only these two keys get defaults; everything else is absent until set.
        /// </summary>
        public VAMessage()
        {
            LastRecordIndicator = new TASELastRecordIndicator();
            MarketID = string.Empty;
        }

        /// <summary>
        /// Parameters arrive in record order as raw text; the numeric ones are trimmed, so they
        /// must not be null.
        /// </summary>
        internal VAMessage(string LastRecordIndicator,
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
                           string SecuritySubType,
                           string In_TA100_Index,
                           string In_TA25_Index,
                           string CurrencyType,
                           string CompanyNum,
                           string ISINCode                   
                             )
        {
            this.LastRecordIndicator = new TASELastRecordIndicator(LastRecordIndicator);
            // Blank or all-space text gives 0; otherwise int.Parse reads it and allows surrounding
            // spaces, so " 7" gives 7 and a non-digit throws FormatException.
            this.Numerator =  Numerator.Trim().Length == 0 ? 0 : int.Parse(Numerator) ;
            this.MarketID = MarketID;
            // A value with a minus sign makes uint.Parse throw OverflowException, as does one
            // above 4294967295.
            this.SecurityID = SecurityID.Trim().Length == 0 ? 0 :  uint.Parse(SecurityID);
            this.SymbolEnglish = SymbolEnglish;
            this.SymbolHebrew = SymbolHebrew;
            this.NameEnglish = NameEnglish;
            this.NameHebrew = NameHebrew;
            this.Sector = Sector.Trim().Length == 0 ? 0 :   int.Parse(Sector) ;
            this.SubSector =  SubSector.Trim().Length == 0 ? 0 : int.Parse(SubSector)  ;
            this.SecurityType =  SecurityType.Trim().Length == 0 ? 0 : int.Parse(SecurityType)  ;
            this.SecuritySubType = SecuritySubType.Trim().Length == 0 ? 0 : int.Parse(SecuritySubType) ;
            // The arguments fill the properties by position: In_TA100_Index goes into
            // In_TA125_Index, and In_TA25_Index goes into In_TA35_Index.
            In_TA125_Index = new TASETAIndex(In_TA100_Index);
            In_TA35_Index = new TASETAIndex(In_TA25_Index);
            // CurrencyType follows the same blank-to-zero rule as the other int fields.
            this.CurrencyType = CurrencyType.Trim().Length == 0 ? 0 : int.Parse(CurrencyType);
            this.CompanyNum = CompanyNum;
            this.ISINCode = ISINCode;
        }
    }
}
