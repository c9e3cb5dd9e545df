/*
 * Defines chart formulas that each build one data series for an instrument code held in ITEM and
 * return it to the charting engine. Each class except DIVIDEND registers string parameters ITEM
 * and CAP in its constructor. Run stores the provider first, builds the series, styles it, and
 * returns a one-series FormulaPackage. Most classes look up a named internal series through ItemC
 * and write the item's caption into CAP. ItemDiff and ItemDiv instead combine the main chart's
 * close with ITEM's close, and DIVIDEND draws a shared image at bars that hold a value.
 */
namespace FML
{
    using Easychart.Finance;
    using Easychart.Finance.DataProvider;
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;

    // VALUE 
    public class Value : FormulaBase, IAceFormulaBase
    {
        /// <summary>
        /// m_Id is combined with ITEM by ItemC.GetInternalFormulaCode in Run, so changing it
        /// changes which series is evaluated.
        /// </summary>
        private string m_Id = "VALUE";
        /// <summary>
        /// m_Text starts empty, which makes Text fall back to the caption-based label; a non-empty
        /// value would be returned unchanged instead.
        /// </summary>
        private string m_Text = string.Empty;
        /// <summary>
        /// Run writes the CAP parameter through SetParam but never reads this field.
        /// </summary>
        public string CAP;
        /// <summary>
        /// ITEM is the instrument code that selects the data Run loads and the caption Text shows;
        /// it is empty until a caller sets it.
        /// </summary>
        public string ITEM = "";

        public Value()
        {
            // Registers ITEM as a named string parameter with empty strings for the other three
            // arguments, then resets the field of the same name to empty.
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            // CAP is registered second and also starts empty; every run replaces it with the
            // caption ItemC returns for ITEM.
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }

        /// <summary>
        /// LongName is a fixed identifier, separate from the series Name set in Run and from the
        /// label Text builds.
        /// </summary>
        public override string LongName
        {
            get
            {
                return "Value";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            // The provider is assigned before any series is built, so the inherited accessors used
            // below work on this call's data.
            base.DataProvider = dp;
            // Value is the only class that asks ItemC for a formula code rather than a name and
            // evaluates it through FML with "VOL", instead of loading a series through
            // GetFormulaData.
            FormulaData calc = base.FML(ItemC.GetInternalFormulaCode(ITEM, m_Id), "VOL");
            // VOLSTICK is used only here; the other classes use attribute strings starting with
            // Normal or FirstDataOfView.
            calc.SetAttrs("VOLSTICK");
            calc.Name = "תמורה";
            // The .NET custom format "#,###" groups thousands and drops decimals: 1234567.8 shows
            // as "1,234,568", and zero shows as an empty string because no digit is forced.
            calc.Format = "#,###";
            // The caption comes from the same ITEM code as the data, so CAP names the instrument
            // whose series was just loaded.
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        /// <summary>
        /// True here and int.MinValue for DependOnItemAtIndex is the pair every single-item class
        /// returns; ItemDiff and ItemDiv return false and 1, and their Run reads both the main
        /// close and ITEM's close.
        /// </summary>
        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    // If ItemC returns "ABC" for ITEM, the label is the fixed prefix followed by
                    // "ABC"; the lookup runs on every read of Text, so it follows later changes to
                    // ITEM.
                    return string.Format("תמורה: {0}", ItemC.GetItemCaption(this.ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // ITEMDIFF
    public class ItemDiff : FormulaBase, IAceFormulaBase
    {
        private string m_Text = string.Empty;
        public string CAP;
        public string ITEM = "";

        /// <summary>
        /// ItemDiff has no m_Id: Run passes ITEM straight to FML, and CAP is registered but Run
        /// does not set it.
        /// </summary>
        public ItemDiff()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }

        public override string LongName
        {
            get { return "Difference of the main"; }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Subtracts ITEM's close from the main chart's close bar by bar: a main close of 105
            // against an ITEM close of 100 gives 5, and a main close below ITEM's gives a negative
            // value.
            FormulaData result = (base.C - base.FML(ITEM, "C"));
            result.Name = "הפרש";
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { result });
        }

        /// <summary>
        /// Returns false here and 1 for DependOnItemAtIndex, the same pair as ItemDiv, while every
        /// other IAceFormulaBase class in the file returns true and int.MinValue.
        /// </summary>
        public bool IsDependOnMain { get { return false; } }
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                // Same fallback as in Value: with m_Text empty, the label is built from ITEM's
                // caption each time Text is read.
                if (string.IsNullOrEmpty(m_Text))
                {
                    return string.Format("הפרש : {0}", ItemC.GetItemCaption(ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return 1; } }
    }
    
    // ITEMDIV
    public class ItemDiv : FormulaBase, IAceFormulaBase
    {
        private string m_Text = string.Empty;
        public string CAP;
        public string ITEM = "";

        /// <summary>
        /// Same parameter setup as ItemDiff; only the operator in Run, the series name and the Text
        /// prefix differ between the two classes.
        /// </summary>
        public ItemDiv()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }

        public override string LongName
        {
            get { return "Main divide given Stock"; }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Divides the main close by ITEM's close bar by bar, so 105 over 100 gives 1.05; a
            // ratio that rises over time means the main close grew faster than ITEM's over that
            // span.
            FormulaData result = (base.C / base.FML(ITEM, "C"));
            result.Name = "יחס";
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { result });
        }

        public bool IsDependOnMain { get { return false; } }
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        /// <summary>
        /// Text is independent of the series name: Run names the series with one fixed string,
        /// while this label is built from ITEM's caption.
        /// </summary>
        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    return string.Format("השוואת תשואות: {0}", ItemC.GetItemCaption(ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return 1; } }
    }
    // שווי שוק
    public class MarketValue : FormulaBase, IAceFormulaBase
    {
        /// <summary>
        /// MarketValue, PERatio, PBVRatio, Nav, RedempRate, the SMARTMONEY classes and SHORTNIS
        /// differ mainly in this id, the series name, the format and the attribute string, so each
        /// id must stay distinct to load a distinct series.
        /// </summary>
        private string m_Id = "MARKETVALUE";
        private string m_Text = string.Empty;
        public string CAP;
        public string ITEM = "";

        public MarketValue()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }



        public override string LongName
        {
            get
            {
                return "MarketValue";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // GetInternalFormulaName maps ITEM plus m_Id to a name, and GetFormulaData loads that
            // series from dp; every later class uses this two-step lookup, with DIVIDEND passing
            // LongName as the id.
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            // This attribute string is shared with PERatio, PBVRatio, Nav and RedempRate.
            calc.SetAttrs("Normal,HighQuality,MainTransform");
            calc.Name = "שווי שוק נייר";
            // A market value of 2500000.4 shows as "2,500,000" under this format.
            calc.Format = "#,###";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    return string.Format("שווי שוק נייר: {0}", ItemC.GetItemCaption(this.ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // מכפיל רווח
    public class PERatio : FormulaBase, IAceFormulaBase
    {
        /// <summary>
        /// m_Id selects the price-to-earnings series; only this id and the series name separate
        /// PERatio's data from PBVRatio's.
        /// </summary>
        private string m_Id = "PERATIO";
        private string m_Text = string.Empty;
        public string CAP;
        public string ITEM = "";

        public PERatio()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }

        public override string LongName
        {
            get
            {
                return "PERatio";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("Normal,HighQuality,MainTransform");
            // "0.00" always shows two decimals: 15.678 shows as "15.68" and 7 as "7.00", whereas
            // "#,###" would round both to whole numbers.
            calc.Format = "0.00";
            calc.Name = "מכפיל רווח";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    return string.Format("מכפיל רווח: {0}", ItemC.GetItemCaption(this.ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // מכפיל הון
    public class PBVRatio : FormulaBase, IAceFormulaBase
    {
         private string m_Id = "PBVRATIO";
        private string m_Text = string.Empty;
        public string CAP;
        public string ITEM = "";

        public PBVRatio()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }

        public override string LongName
        {
            get
            {
                return "PBVRatio";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Same lookup and styling as PERatio, including the "0.00" format; only m_Id and the
            // series name differ.
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("Normal,HighQuality,MainTransform");
            calc.Format = "0.00";
            calc.Name = "מכפיל הון";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    return string.Format("מכפיל הון: {0}", ItemC.GetItemCaption(this.ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }

    }
    // שער יחידה NAV
    public class Nav : FormulaBase, IAceFormulaBase
    {
        private string m_Id = "NAV";
        private string m_Text = string.Empty;
        public string CAP;
        public string ITEM = "";

        public Nav()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }

        public override string LongName
        {
            get
            {
                return "NAV";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Loaded like the other named series, but formatted with "#,###", so a unit price of
            // 101.6 shows as "102".
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("Normal,HighQuality,MainTransform");
            calc.Name = "שער יחידה NAV";
            calc.Format = "#,###";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    return string.Format("שער יחידה NAV: {0}", ItemC.GetItemCaption(this.ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // REDEMPRATE
    public class RedempRate : FormulaBase, IAceFormulaBase
    {
        /// <summary>
        /// m_Id for the redemption-rate series; LongName returns the same text, but only m_Id feeds
        /// the lookup.
        /// </summary>
        private string m_Id = "REDEMPRATE";
        private string m_Text = string.Empty;
        public string CAP;
        public string ITEM = "";

        public RedempRate()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }

        public override string LongName
        {
            get { return "REDEMPRATE" ; }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("Normal,HighQuality,MainTransform");
            calc.Name = "שער פדיון";
            // Same grouping format as Nav, so fractional rates are rounded to whole numbers in the
            // display.
            calc.Format = "#,###";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    return string.Format("שער פדיון: {0}", ItemC.GetItemCaption(this.ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // SmartMoney Transactions
    public class SMARTMONEYT : FormulaBase, IAceFormulaBase
    {
        /// <summary>
        /// The SMARTMONEY classes keep no m_Text; their Text is built from m_Id and from CAP or
        /// ITEM.
        /// </summary>
        private string m_Id = "SMARTMONEYT";
        public string CAP;
        public string ITEM = "";

        public SMARTMONEYT()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }
        public override string LongName
        {
            get
            {
                return "SmartMoney Funds And Institution";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            // This attribute string is shared by the six SMARTMONEY classes and SHORTNIS; no
            // Format is set here, so values keep the series' default formatting.
            calc.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            calc.Name = "SMT";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        /// <summary>
        /// IsEditable is false for each of the six SMARTMONEY classes and true for the other
        /// IAceFormulaBase classes in the file.
        /// </summary>
        public bool IsEditable { get { return false; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                // Prefers the CAP field and falls back to ITEM when CAP is null or empty: with CAP
                // empty and ITEM "ABC" the text is "SMARTMONEYT(ABC)". Unlike the other classes,
                // no caption is looked up through ItemC here.
                string name = this.CAP;
                if (string.IsNullOrEmpty(name))
                {
                    name = this.ITEM;
                }
                return string.Format("{0}({1})", m_Id, name);
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // SmartMoney:  Funds
    public class SMARTMONEYM : FormulaBase, IAceFormulaBase
    {
        private string m_Id = "SMARTMONEYM";
        public string CAP;
        public string ITEM = "";

        public SMARTMONEYM()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }
        public override string LongName
        {
            get
            {
                return "SmartMoney Funds";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Only m_Id and the short series name separate this class from SMARTMONEYT, so each id
            // yields its own series.
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            calc.Name = "SMM";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return false; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                string name = this.CAP;
                if (string.IsNullOrEmpty(name))
                {
                    name = this.ITEM;
                }
                // Uses the same CAP-then-ITEM fallback, so the label reads "SMARTMONEYM(...)" with
                // the caption or the raw code.
                return string.Format("{0}({1})", m_Id, name);
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // SmartMoney:  Institution Investector
    public class SMARTMONEYF : FormulaBase, IAceFormulaBase
    {
        private string m_Id = "SMARTMONEYF";
        public string CAP;
        public string ITEM = "";

        public SMARTMONEYF()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }

        public override string LongName
        {
            get
            {
                return "SmartMoney Institution";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Loads the series for this class's id with the same attribute set as the other
            // SMARTMONEY classes.
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            calc.Name = "SMF";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return false; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                string name = this.CAP;
                if (string.IsNullOrEmpty(name))
                {
                    name = this.ITEM;
                }
                return string.Format("{0}({1})", m_Id, name);
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // SmartMoney:  Portfolio
    public class SMARTMONEYP : FormulaBase, IAceFormulaBase
    {
        private string m_Id = "SMARTMONEYP";
        public string CAP;
        public string ITEM = "";

        public SMARTMONEYP()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }
        public override string LongName
        {
            get
            {
                return "SmartMoney Portfolio";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Same lookup as the other SMARTMONEY classes, keyed by "SMARTMONEYP".
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            calc.Name = "SMP";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return false; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                string name = this.CAP;
                if (string.IsNullOrEmpty(name))
                {
                    name = this.ITEM;
                }
                return string.Format("{0}({1})", m_Id, name);
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // SmartMoney:  ETF
    public class SMARTMONEYE : FormulaBase, IAceFormulaBase
    {

        private string m_Id = "SMARTMONEYE";
        public string CAP;
        public string ITEM = "";

        public SMARTMONEYE()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }
        public override string LongName
        {
            get
            {
                return "SmartMoney ETF";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Same lookup as the other SMARTMONEY classes, keyed by "SMARTMONEYE".
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            calc.Name = "SME";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return false; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                string name = this.CAP;
                if (string.IsNullOrEmpty(name))
                {
                    name = this.ITEM;
                }
                return string.Format("{0}({1})", m_Id, name);
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // SmartMoney:  Nostro
    public class SMARTMONEYN : FormulaBase, IAceFormulaBase
    {
        private string m_Id = "SMARTMONEYN";
        public string CAP;
        public string ITEM = "";

        public SMARTMONEYN()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }
        public override string LongName
        {
            get
            {
                return "SmartMoney Nostro";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // Same lookup as the other SMARTMONEY classes, keyed by "SMARTMONEYN".
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            calc.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            calc.Name = "SMN";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        public bool IsEditable { get { return false; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                string name = this.CAP;
                if (string.IsNullOrEmpty(name))
                {
                    name = this.ITEM;
                }
                return string.Format("{0}({1})", m_Id, name);
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    // NisK Shorters Value
    public class SHORTNIS : FormulaBase, IAceFormulaBase
    {
        private string m_Id = "SHORTNIS";
        /// <summary>
        /// SHORTNIS keeps m_Text like the single-item classes above, so its Text uses the
        /// caption-based fallback rather than the m_Id(name) form.
        /// </summary>
        private string m_Text = string.Empty;
        public string CAP;
        public string ITEM = "";

        public SHORTNIS()
        {
            base.AddParam("ITEM", "", "", "", FormulaParamType.String);
            this.ITEM = "";
            base.AddParam("CAP", "", "", "", FormulaParamType.String);
            this.CAP = "";
        }
        public override string LongName
        {
            get
            {
                return "Short values NisK";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            FormulaData calc = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            // Uses the FirstDataOfView attribute set like the SMARTMONEY classes, but unlike them
            // sets a "#,###" format, so 12345.6 shows as "12,346".
            calc.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            calc.Name = "שורט א.שח";
            calc.Format = "#,###";
            base.SetParam("CAP", ItemC.GetItemCaption(ITEM));
            base.SETNAME(string.Empty);
            return new FormulaPackage(new FormulaData[] { calc });
        }

        public bool IsDependOnMain { get { return true; } }
        /// <summary>
        /// Unlike the SMARTMONEY classes, SHORTNIS reports itself as editable.
        /// </summary>
        public bool IsEditable { get { return true; } }
        public bool IsInternal { get { return false; } }

        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    return string.Format("ערכי שורט באלפי שקלים: {0}", ItemC.GetItemCaption(this.ITEM));
                }
                return m_Text;
            }
        }
        public int DependOnItemAtIndex { get { return int.MinValue; } }
    }
    /// <summary>
    /// DIVIDEND derives only from FormulaBase, so it has no Text or flag members and registers only
    /// ITEM; it returns an image series instead of the raw values.
    /// </summary>
    public class DIVIDEND : FormulaBase
    {
        public string ITEM = "629014";

        public DIVIDEND()
        {
            base.AddParam("ITEM", "629014", "", "", FormulaParamType.String);
            // The field initializer runs before the constructor body, so after construction ITEM
            // is empty even though AddParam was given the same default string.
            this.ITEM = "";
        }

        public override string LongName
        {
            get
            {
                return "DIVIDEND";
            }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            base.DataProvider = dp;
            // The id passed to ItemC is LongName, so renaming LongName changes which series is
            // loaded.
            FormulaData targetVal = base.GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, LongName));
            targetVal.Name = "Dividend";
            // The alignment is set on targetVal, which DRAWIMAGE receives as its second argument.
            targetVal.Align = FormulaAlign.Center;
            targetVal.VAlign = VerticalAlign.Bottom;
            // targetVal minus itself is 0 for every finite value and NaN where the value is NaN,
            // so the condition is true only at bars holding a number; DRAWIMAGE gets that
            // condition, the series and the shared Image, and only its result is returned, not
            // targetVal.
            return new FormulaPackage(new FormulaData[] { DRAWIMAGE(IF(targetVal - targetVal == 0, true, false), targetVal, Image) });
        }

        public override string ToString()
        {
            // Any caller that turns this formula into text through ToString gets an empty string.
            return "";
        }

        /// <summary>
        /// Image is static, so one assignment applies to every DIVIDEND instance, and Run reads it
        /// on each call, so a new image affects later runs of all instances.
        /// </summary>
        public static System.Drawing.Image Image { get; set; }

    }
}
