/*
 * Defines chart formulas whose Run each returns a package holding one data series, plus a shared
 * symbol-to-name cache used for their captions. ItemC and ItemCP read a symbol's close series
 * through FML and title it with the cached name. RATES, EXTRADATA, YIELD, IV, ORGRATE, Duration
 * and HistSpread instead fetch a series by an internal name of the form COMPARE(item.id), built
 * from ITEM and their m_Id. Captions come from the static SymbolToName map, so AddSymbolsName or
 * AddSymbolName must run before Run for a symbol to show a readable name; otherwise the symbol
 * itself is shown. CHP computes the percent change of each close against a fixed BASE.
 */
using System;
using Easychart.Finance;
using Easychart.Finance.DataProvider;
using System.Collections.Concurrent;
using Lanralin.Core;

namespace FML
{
    /// <summary>
    /// Plots the close series of the symbol in STOCKCODE; its IAceFormulaBase members report it as
    /// not depending on the main item and not editable.
    /// </summary>
    public class ItemC : FormulaBase, IAceFormulaBase
    {
        /// <summary>
        /// Symbol whose close series is read in Run; the field starts empty, while the StockCode
        /// parameter registered in the constructor carries a default symbol.
        /// </summary>
        public string STOCKCODE = "";

        /// <summary>
        /// Caption stored by the last Run; while it is still empty Text does a fresh lookup, so
        /// Text gives a result even before Run is called.
        /// </summary>
        string m_Text = string.Empty;
        public ItemC()
        {
            AddParam("StockCode", "^DJI", "0", "0", "", FormulaParamType.FPT_Symbol);
        }
        /// <summary>
        /// Stores the provider, reads the close series for STOCKCODE, then names it with the cached
        /// caption; an unregistered symbol is shown as the symbol itself.
        /// </summary>
        public override FormulaPackage Run(IDataProvider DP)
        {

            DataProvider = DP;
            FormulaData ret = FML(STOCKCODE, "C");
            ret.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            m_Text=GetItemCaption(this.STOCKCODE);
            SETNAME(m_Text);
            return new FormulaPackage(new FormulaData[] { ret }, "");
        }

        public override string LongName
        {
            get
            {
                return "Item Rates";
            }
        }

        public override string Description
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Symbol-to-display-name map shared by every formula class in this file through
        /// GetItemCaption, so one registration serves all of them.
        /// </summary>
        static private ConcurrentDictionary<string, string> SymbolToName = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Registers each item's Symbol and Name in array order, so a symbol repeated in the array
        /// ends up with the last of its names.
        /// </summary>
        public static void AddSymbolsName(ItemInfo[] items)
        {
            for (int i = 0; i < items.Length; i++)
                AddSymbolName(items[i].Symbol, items[i].Name);
        }

        public static void AddSymbolName(String symbol, string name)
        {
            // Pairs with an empty or null symbol or name are dropped silently, so a blank name
            // never replaces a caption already stored.
            if (String.IsNullOrEmpty(symbol) || String.IsNullOrEmpty(name))
                return;

            // The indexer adds or overwrites, so registering the same symbol again keeps the newer
            // name.
            SymbolToName[symbol] = name;
        }

        /// <summary>
        /// Returns empty for an empty or null symbol, the stored name when one exists, and
        /// otherwise the symbol unchanged, so a non-empty symbol always yields something printable.
        /// </summary>
        public static string GetItemCaption(String symbol)
        {
            if (String.IsNullOrEmpty(symbol))
                return String.Empty;

            string ret;
            if (!SymbolToName.TryGetValue(symbol, out ret))
                return symbol;

            return ret;
        }

        /// <summary>
        /// Joins item and id with a dot: item ABC with id YIELD gives ABC.YIELD, while an empty or
        /// null id gives just ABC.
        /// </summary>
        public static string GetInternalFormulaCode(string item,string id)
        {
            if (String.IsNullOrEmpty(id))
                return String.Format("{0}", item);
            else
            return String.Format("{0}.{1}", item,id);
        }

        /// <summary>
        /// Wraps the code in COMPARE(...), so ABC and YIELD give COMPARE(ABC.YIELD); the ITEM-based
        /// classes pass this name to GetFormulaData to select their series.
        /// </summary>
        public static string GetInternalFormulaName(string item, string id)
        {
            return String.Format("COMPARE({0})", GetInternalFormulaCode(item,id));
        }

        /// <summary>
        /// ItemC, ItemCP and RATES return false here, while the ITEM-based classes that keep a CAP
        /// field return true.
        /// </summary>
        public bool IsDependOnMain
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Every IAceFormulaBase class in this file returns int.MinValue here.
        /// </summary>
        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return false;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the caption stored by Run and otherwise looks it up now from STOCKCODE.
        /// </summary>
        public string Text
        {
            get
            {
                if (String.IsNullOrEmpty(this.m_Text))
                    return GetItemCaption(this.STOCKCODE);

                return this.m_Text; 
            }
        }
    }
#region ItemCP
    /// <summary>
    /// Like ItemC, but also sets PercentView on the close series from BASERATE before naming it.
    /// </summary>
    public class ItemCP : FormulaBase, IAceFormulaBase
    {
        public string STOCKCODE = "";
        /// <summary>
        /// Value copied into the series' PercentView; its parameter is registered with default 0
        /// and a range of 0 to 9999999999.
        /// </summary>
        public double BASERATE;

        string m_Text = string.Empty;
        public ItemCP()
        {
            AddParam("StockCode", "^DJI", "0", "0", "", FormulaParamType.FPT_Symbol);
            AddParam("BaseRate", 0, 0, 9999999999);

        }
        /// <summary>
        /// Same flow as ItemC.Run, except PercentView is set from BASERATE first and the attribute
        /// list starts with PercentView instead of FirstDataOfView.
        /// </summary>
        public override FormulaPackage Run(IDataProvider DP)
        {
            DataProvider = DP;
            FormulaData ret = FML(STOCKCODE, "C");

            ret.PercentView = BASERATE;

            ret.SetAttrs("PercentView,HighQuality,MainTransform");
            // Uses ItemC's shared cache, so names registered through ItemC.AddSymbolsName apply
            // here too.
            m_Text = ItemC.GetItemCaption(this.STOCKCODE);
            SETNAME(m_Text);
            return new FormulaPackage(new FormulaData[] { ret }, "");
        }

        public override string LongName
        {
            get
            {
                return "Item ChP";
            }
        }

        public override string Description
        {
            get
            {
                return "";
            }
        }


        public bool IsDependOnMain
        {
            get
            {
                return false;
            }
        }

        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return false;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        public string Text
        {
            get
            {
                if (String.IsNullOrEmpty(this.m_Text))
                    return ItemC.GetItemCaption(this.STOCKCODE);

                return this.m_Text;
            }
        }

    }
#endregion

#region CHP
    /// <summary>
    /// Turns the provider's close series into percent change against BASE, producing one output
    /// point per close point.
    /// </summary>
    public class CHP : FormulaBase
    {
        /// <summary>
        /// Reference value for the percentage; while it is 0 every output point is NaN.
        /// </summary>
        private double BASE;
        /// <summary>
        /// Read only by ToString to show the reference point; Run does not use it.
        /// </summary>
        private string BASEDATE;

        public CHP()
            : base()
        {
            BASEDATE = "01/01/0001";

            AddParam("BASE", "0", "0", "9999999999", FormulaParamType.FPT_NUMBER);
            // Registers BASEDATE with today's date as its default and DateTime.MinValue for both
            // bounds.
            AddParam("BASEDATE", DateTime.Now.Date.ToShortDateString(), DateTime.MinValue.ToShortDateString(), DateTime.MinValue.ToShortDateString(), FormulaParamType.FPT_DATE);

            IgnoreOnAxisYScale = true;
        }


        public override string LongName
        {
            get
            {
                return ("Change In Percent");
            }
        }


        /// <summary>
        /// Builds an output the same length as CLOSE and fills it point by point: with BASE 100, a
        /// close of 110 gives (110 / 100 - 1) * 100 = 10 and a close of 90 gives -10.
        /// </summary>
        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;

            FormulaData res = new FormulaData(CLOSE.Data.Length);
            res.SetAttrs(("Normal,HighQuality"));
            res.Name = ("chp");

            for (int i = 0; i < CLOSE.Data.Length; i++)
            {
                double ret = double.NaN;
                // Guards the division, so with BASE at 0 each point stays NaN instead of being
                // divided by zero.
                if (BASE != 0)
                {
                    ret = (CLOSE[i] / BASE - 1) * 100;
                }
                res[i] = ret;
            }

            return new FormulaPackage(new FormulaData[] { res });
        }

        /// <summary>
        /// Shows BASE and BASEDATE inside the fixed label used for this formula.
        /// </summary>
        public override string ToString()
        {
            return String.Format (("({0}:{1})נקודת ייחוס %"), BASE, BASEDATE);
        }
    }
#endregion

#region EXTRADATA
    /// <summary>
    /// Fetches the COMPARE(ITEM.EXTRADATA) series under a fixed series name and keeps the item's
    /// caption in the CAP parameter for Text.
    /// </summary>
    public class EXTRADATA : FormulaBase, IAceFormulaBase
    {
        public string ITEM = "";
        string m_Id = "EXTRADATA";
        public string CAP;


        public EXTRADATA() : base()
        {
            // ITEM and CAP are registered as parameters with empty defaults, and each field is
            // reset to empty right after its registration.
            AddParam("ITEM", "", "", "", FormulaParamType.FPT_DATE);
            ITEM = "";
            AddParam("CAP", "", "", "", FormulaParamType.FPT_DATE);
            CAP = "";
        }


        public override string LongName
        {
            get
            {
                return String.Format("Extra Data IRR/IV({0})", ITEM);
            }

        }


        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;

            // The series name here is COMPARE(ITEM.EXTRADATA); with ITEM still empty it becomes
            // COMPARE(.EXTRADATA).
            FormulaData res = GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            res.SetAttrs("Normal,HighQuality,MainTransform");
            res.Name = ("תשואה/סת");

            // Puts the caption into the CAP parameter so Text can show a readable name, then sets
            // the formula name to empty.
            SetParam("CAP", ItemC.GetItemCaption(ITEM));
            this.SETNAME(string.Empty);

            return new FormulaPackage(new FormulaData[] { res });
        }

        public bool IsDependOnMain
        {
            get
            {
                return true;
            }
        }

        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return false;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Uses CAP when Run has filled it and the raw ITEM otherwise, after the same fixed prefix
        /// that Run gives the series.
        /// </summary>
        public string Text
        {
            get
            {
                string cap = this.CAP;
                if (string.IsNullOrEmpty(cap))
                    cap = this.ITEM;

                return string.Format("{0}: {1}", "תשואה/סת", cap);
            }
        }


    }
#endregion

#region RATES
    /// <summary>
    /// Fetches COMPARE(ITEM.RATES) and titles it with ITEM's caption, like ItemC but by internal
    /// series name instead of FML; unlike ItemC it reports itself as editable.
    /// </summary>
    public class RATES : FormulaBase, IAceFormulaBase
    {
        public string ITEM = "";
        string m_Id = "RATES";
        public RATES()
        {
            AddParam("ITEM", "", "", "", FormulaParamType.FPT_DATE);
            ITEM = "";
        }

        /// <summary>
        /// Caption stored by Run; while it is null or empty Text looks the caption up again.
        /// </summary>
        public string m_Text;


        public override string LongName
        {
            get
            {
                return String.Format ("Stock Rates");
            }

        }


        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;
            FormulaData res = GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            res.SetAttrs("FirstDataOfView,HighQuality,MainTransform");

            m_Text = ItemC.GetItemCaption(ITEM); 
            SETNAME(m_Text);

            return new FormulaPackage(new FormulaData[] { res });
        }


        public bool IsDependOnMain
        {
            get
            {
                return false;
            }
        }

        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return true;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        public string Text
        {
            get
            {
                if (String.IsNullOrEmpty(this.m_Text))
                    return ItemC.GetItemCaption(this.ITEM);

                return this.m_Text;
            }
        }
    }
#endregion

#region YIELD
    /// <summary>
    /// Fetches COMPARE(ITEM.YIELD), keeps ITEM's caption in CAP and sets the formula name to empty;
    /// Text reads as YIELD(caption).
    /// </summary>
    public class YIELD : FormulaBase, IAceFormulaBase
    {
        public string ITEM = "";
        string m_Id = "YIELD";
        public string CAP;


        public YIELD()
            : base()
        {
            AddParam("ITEM", "", "", "", FormulaParamType.FPT_DATE);
            ITEM = "";
            AddParam("CAP", "", "", "", FormulaParamType.FPT_DATE);
            CAP = "";
        }


        public override string LongName
        {
            get
            {
                return String.Format("Yield");
            }

        }


        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;

            FormulaData res = GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            res.SetAttrs("Normal,HighQuality,MainTransform");
            res.Name = ("תשואה");
            this.SETNAME(String.Empty);
            SetParam("CAP", ItemC.GetItemCaption(ITEM));

            return new FormulaPackage(new FormulaData[] { res });
        }


        public bool IsDependOnMain
        {
            get
            {
                return true;
            }
        }

        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return true;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        public string Text
        {
            get
            {
                string cap = this.CAP;
                if (string.IsNullOrEmpty(cap))
                    cap = this.ITEM;

                // With ITEM ABC and CAP still empty this gives YIELD(ABC); once Run has stored a
                // caption in CAP, that caption replaces ABC.
                return string.Format("{0}({1})", m_Id, cap);
            }
        }

    }
#endregion

#region IV
    /// <summary>
    /// Same pattern as YIELD with m_Id IV, so the series is COMPARE(ITEM.IV) and Text reads
    /// IV(caption).
    /// </summary>
    public class IV : FormulaBase, IAceFormulaBase
    {
        public string ITEM = "";
        string m_Id = "IV";
        public string CAP;


        public IV() : base()
        {
            AddParam("ITEM", "", "", "", FormulaParamType.FPT_DATE);
            ITEM = "";
            AddParam("CAP", "", "", "", FormulaParamType.FPT_DATE);
            CAP = "";
        }


        public override string LongName
        {
            get
            {
                return ("Implied Volatility");
            }

        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;
            FormulaData res = GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            res.SetAttrs("Normal,HighQuality,MainTransform");
            res.Name = ("IV");
            SetParam("CAP", ItemC.GetItemCaption(ITEM));
            SETNAME(String.Empty);

            return new FormulaPackage(new FormulaData[] { res });
        }


        public bool IsDependOnMain
        {
            get
            {
                return true;
            }
        }

        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return true;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        public string Text
        {
            get
            {
                string cap = this.CAP;
                if (string.IsNullOrEmpty(cap))
                    cap = this.ITEM;

                return string.Format("{0}({1})", m_Id, cap);
            }
        }
    }
#endregion

#region ORGRATE
    /// <summary>
    /// Same pattern as YIELD with m_Id ORGRATE, but it uses the FirstDataOfView attribute like
    /// RATES and ItemC and reports itself as not editable.
    /// </summary>
    public class ORGRATE : FormulaBase, IAceFormulaBase
    {
        public string ITEM = "";
        string m_Id = "ORGRATE";
        public string CAP;

        public ORGRATE()
            : base()
        {
            AddParam("ITEM", "", "", "", FormulaParamType.FPT_DATE);
            ITEM = "";
            AddParam("CAP", "", "", "", FormulaParamType.FPT_DATE);
            CAP = "";
        }


        public override string LongName
        {
            get
            {
                return String.Format("Stock Original Rates");
            }

        }


        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;
            FormulaData res = GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            res.SetAttrs("FirstDataOfView,HighQuality,MainTransform");
            res.Name = string.Format ("שער מקור"); 
            SetParam("CAP", ItemC.GetItemCaption(ITEM));

            SETNAME(String.Empty);
            return new FormulaPackage(new FormulaData[] { res });
        }

        public bool IsDependOnMain
        {
            get
            {
                return true;
            }
        }

        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return false;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        public string Text
        {
            get
            {
                string cap = this.CAP;
                if (string.IsNullOrEmpty(cap))
                    cap = this.ITEM;

                return string.Format("{0}({1})", m_Id, cap);
            }
        }
    }
#endregion

#region Duration
    /// <summary>
    /// Same pattern as YIELD with m_Id DURATION, except that Text puts a fixed label before ITEM's
    /// looked-up caption instead of using CAP.
    /// </summary>
    public class Duration : FormulaBase, IAceFormulaBase
    {
        public string ITEM = "";
        string m_Id = "DURATION";
        public string CAP;

        /// <summary>
        /// While this stays empty, Text formats the fixed label with ITEM's current caption.
        /// </summary>
        private string m_Text=String.Empty;
        public Duration()
            : base()
        {
            AddParam("ITEM", "", "", "", FormulaParamType.FPT_DATE);
            ITEM = "";
            AddParam("CAP", "", "", "", FormulaParamType.FPT_DATE);
            CAP = "";
        }


        public override string LongName
        {
            get
            {
                return String.Format ("Duration");
            }

        }


        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;
            FormulaData res = GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            res.SetAttrs("Normal,HighQuality,MainTransform");
            res.Name = ("מחמ");
            SetParam("CAP", ItemC.GetItemCaption(ITEM));
           SETNAME(String.Empty);


            return new FormulaPackage(new FormulaData[] { res });
        }


        public bool IsDependOnMain
        {
            get
            {
                return true;
            }
        }

        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return true;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        public string Text
        {
            get
            {
                if (String.IsNullOrEmpty(this.m_Text))
                    return String.Format("מחמ: {0}", ItemC.GetItemCaption(this.ITEM));

                return this.m_Text;
            }
        }
    }
#endregion
    #region HistSpread
    /// <summary>
    /// Same pattern as Duration with m_Id HISTSPREAD: fetches COMPARE(ITEM.HISTSPREAD), stores the
    /// caption in CAP, and builds Text from a fixed label and ITEM's caption.
    /// </summary>
    public class HistSpread : FormulaBase, IAceFormulaBase
    {
        public string ITEM = "";
        string m_Id = "HISTSPREAD";
        public string CAP;

        private string m_Text = String.Empty;
        public HistSpread()
            : base()
        {
            AddParam("ITEM", "", "", "", FormulaParamType.FPT_DATE);
            ITEM = "";
            AddParam("CAP", "", "", "", FormulaParamType.FPT_DATE);
            CAP = "";
        }


        public override string LongName
        {
            get
            {
                return String.Format("HistSpread");
            }

        }


        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;
            FormulaData res = GetFormulaData(dp, ItemC.GetInternalFormulaName(ITEM, m_Id));
            res.SetAttrs("Normal,HighQuality,MainTransform");
            res.Name = ("מרווח");
            SetParam("CAP", ItemC.GetItemCaption(ITEM));
            SETNAME(String.Empty);


            return new FormulaPackage(new FormulaData[] { res });
        }


        public bool IsDependOnMain
        {
            get
            {
                return true;
            }
        }

        public int DependOnItemAtIndex
        {
            get
            {
                return int.MinValue;
            }
        }

        public bool IsEditable
        {
            get
            {
                return true;
            }
        }

        public bool IsInternal
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the cache on each call while m_Text is empty, so a name registered after Run still
        /// appears here.
        /// </summary>
        public string Text
        {
            get
            {
                if (String.IsNullOrEmpty(this.m_Text))
                    return String.Format("מרווח היסטורי: {0}", ItemC.GetItemCaption(this.ITEM));

                return this.m_Text;
            }
        }
    }
    #endregion

}
