/*
 * Holds the spreadsheet-side custom functions and the helpers around them. ButtonInfo turns an
 * argument array into the state of an in-cell control: caption, kind, arguments and value. Each
 * concrete AceCustomFunction subclass only fixes a function name and an argument range. Evaluation
 * builds an R/C label for the calling cell, can swap a first argument of zero for the executer's
 * active item, and hands the name, label and arguments to an ISpreadFuncsExecuter.
 * SpreadFuncsFactory finds the subclasses by reflection in the executing assembly, caches their
 * constructors, creates them and registers them on a sheet data model. SpreadTypeConvert collects
 * the value conversions these functions use.
 */
using Lanralin.Core;
using FarPoint.Win;
using FarPoint.Win.Spread;
using FarPoint.CalcEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// Set fills the control's state from an argument array laid out as caption, kind name, then
    /// the kind's own arguments.
    /// </summary>
    public class ButtonInfo
    {
        /// <summary>
        /// Declared volatile, so a read on another thread sees the latest write; Set turns it on.
        /// </summary>
        public volatile bool Enable;

        /// <summary>
        /// Set turns this on every time it runs, and Equals includes it.
        /// </summary>
        public bool NeedRedraw{ get; set; }
        public string Caption { get; set;}
        public ButtonInfoKind Kind { get; private set; }
        public string[] Args {get; private set;}
        public string ArgsString { get; private set;}
        private object m_Value;
        /// <summary>
        /// When nothing is stored, each kind gets its own default: "" for combo and date, false for
        /// checkbox, and for any other kind the ToString text "Caption Kind ArgsString".
        /// </summary>
        public object Value
        {
            get
            {
                if (m_Value == null)
                {
                    if (Kind == ButtonInfoKind.ComboBox)
                        return "";
                    if (Kind == ButtonInfoKind.Checkbox)
                        return false;
                    if (Kind == ButtonInfoKind.Date)
                        return string.Empty;
                    
                    return ToString();
                }
                else 
                    return m_Value;
            }
            set
            {
                // The check compares references, so a newly boxed value is stored even when it
                // equals the old one. A combo box copies any non-null value into Caption.
                if (m_Value == value)
                    return;
                 
                m_Value = value;
                if (m_Value != null && Kind == ButtonInfoKind.ComboBox)
                {
                    Caption = m_Value.ToString();
                }
            }
        }

        /// <summary>
        /// Sets the specified props.
        /// </summary>
        /// <param name="props">The props.</param>
        /// <returns>true means button type is valid.</returns>
        public bool Set(object[] props)
        {
            // props[0] is the caption, props[1] the kind name and props[2] onward the arguments.
            // Fewer than three entries return false after only NeedRedraw and Enable have been
            // reset.
            NeedRedraw = true;
            Enable     = true;

            if (props.Length < 3)
                return false;

            ButtonInfoKind btnKind;
            // An unknown or empty kind name falls back to Exe instead of failing.
            if (!TryParseButtonInfoKind((props[1] ?? "").ToString(), out btnKind))
                btnKind = ButtonInfoKind.Exe;

            Caption  = (props[0] ?? "").ToString();

            // Combo and date captions stay empty here so they can be filled below from the
            // selected item or the formatted date.
            if (string.IsNullOrEmpty(Caption) && btnKind != ButtonInfoKind.ComboBox && btnKind != ButtonInfoKind.Date)
                Caption = "לחץ";

            Kind = btnKind;
            // An Exe button without a first argument is rejected, although Caption and Kind have
            // already been set.
            if (Kind == ButtonInfoKind.Exe && string.IsNullOrEmpty((props[2] ?? "").ToString()))
                return false;

            // Args keeps every argument, empty ones included, with the same order as props minus
            // the first two entries. ArgsString joins only the non-empty ones and stays null when
            // all are empty. A space follows each entry that is not last, so the arguments "a",""
            // give "a ".
            Args = new string[props.Length - 2];
            ArgsString = null;
            for (int i = 2; i < props.Length; i++)
            {
                object o = props[i];
                string s = "";
                if (o != null)
                    s = o.ToString();

                Args[i - 2] = s;

                if (s != "")
                {
                    ArgsString += s;
                    if (i < props.Length - 1)
                        ArgsString += " ";
                }
            }

            if (Kind == ButtonInfoKind.Checkbox)
            {
                Value = false;
                bool b = false;
                // The initial state is taken from props[2] only when it is an actual bool; the
                // string "true" leaves it false.
                if (props[2] is bool)
                    b = (bool)props[2];
                Value = b;
            }
            else if (Kind == ButtonInfoKind.ComboBox)
            {
                // The field is written directly so that the Value setter does not copy the value
                // into Caption. With an empty caption, the value becomes the selected item's key:
                // for the single argument "A,1|B,2,true" it is "B".
                m_Value = "";
                List<KeyValuePair<string, string>> list;
                int selIndex =0 ;
                string mtext = "";
                if (TryParseComboItems(Args, out list, out selIndex) && list.Count > 0)
                {
                    mtext = list[selIndex].Key;
                }
                m_Value = !string.IsNullOrEmpty(Caption) ? Caption : mtext;
            }
            else if (Kind == ButtonInfoKind.Copy)
            {
                // Copy arguments come in pairs. An odd count stores an error text as Value, and
                // Set still returns true.
                if (Args.Length % 2 != 0)
                    Value = "Error Params Number";
            }
            else if (Kind == ButtonInfoKind.Date)
            {
                DateTime dt = DateTime.Today;
                // props[3] may be a spreadsheet date serial or a date string; an empty one keeps
                // today. When parsing fails, the error text set here is overwritten by the
                // assignment of dt below.
                if (props.Length > 3 && Args[1] != "")
                {
                    object o = props[3];
                    string s = o.ToString();
                    int d = 0;
                    // Integer text is read as a day serial through NumberToDateTime; any other
                    // text goes through DateTimeParser.TryParseExact.
                    if (int.TryParse(s, out d))
                        dt = NumberToDateTime(d);
                    else
                    if (!DateTimeParser.TryParseExact(s, out dt))
                        Value = "Error date value";
                }
                Value = dt;
                string format = "dd-MM-yyyy";
                // props[4] optionally supplies the caption's date format; an empty one keeps the
                // default.
                if (props.Length > 4 && Args[2] != "")
                    format = props[4].ToString();
                // The date is used as the caption only when no caption was given, so an explicit
                // caption wins.
                if (string.IsNullOrEmpty(Caption))
                    Caption = dt.ToString(format);
            }

            return true;
        }

        /// <summary>
        /// Counts the serial as days after 31 Dec 1899. Serials above 59 move down by one to skip
        /// the 29 Feb 1900 that spreadsheet serials count. So 1 gives 1 Jan 1900, 59 gives 28 Feb
        /// 1900, 61 gives 1 Mar 1900, and 60 also lands on 28 Feb 1900.
        /// </summary>
        public static DateTime NumberToDateTime(int serial)
        {
            if (serial > 59)
                serial--;

            return new DateTime(1899, 12, 31).AddDays(serial);
        }

        /// <summary>
        /// Matching ignores case, and "combo" and "combobox" both map to ComboBox. On false the
        /// output is None.
        /// </summary>
        public static bool TryParseButtonInfoKind(string s, out ButtonInfoKind bik)
        {
            bik = ButtonInfoKind.None;

            if (string.IsNullOrEmpty(s))
                return false;

            switch (s.ToLower())
            {
                case ("exe"):
                    bik = ButtonInfoKind.Exe;
                    return true;
                case ("message"):
                    bik = ButtonInfoKind.Message;
                    return true;
                case ("checkbox"):
                    bik = ButtonInfoKind.Checkbox;
                    return true;
                case ("combobox"):
                case ("combo"):
                    bik = ButtonInfoKind.ComboBox;
                    return true;

                case ("copy"):
                    bik = ButtonInfoKind.Copy;
                    return true;
                case ("func"):
                    bik = ButtonInfoKind.Func;
                    return true;
                case ("date"):
                    bik = ButtonInfoKind.Date;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads items either from one argument holding "|"-separated entries or from one entry per
        /// argument. Each entry is "key[,value[,selected]]", and the value defaults to the key.
        /// selIndex is the last entry whose third part parses as true, else 0, and -1 when args are
        /// null or empty. For example, "A,1|B" gives (A,1) and (B,B) with selIndex 0.
        /// </summary>
        public static bool TryParseComboItems(string[] args, out List<KeyValuePair<string, string>> list, out int selIndex)
        {
            list = new List<KeyValuePair<string, string>>();
            selIndex = -1;

            if (args == null || args.Length == 0)
                return false;

            List<string> itemList = new List<string>();
            if (args.Length == 1)
            {
                string[] items = args[0].Split('|');
                itemList.AddRange(items);
            }
            else
                itemList.AddRange(args);

            selIndex = 0;
            // Multiple arguments are taken as whole entries and are not split on "|".
            for (int i = 0; i < itemList.Count; i++)
            {
                string[] kv = itemList[i].Split(',');
                string key = kv[0].Trim();
                string val = key;
                if (kv.Length > 1)
                    val = kv[1].Trim();
                bool b;
                // When several entries are marked true, the later one wins.
                if (kv.Length > 2 && bool.TryParse(kv[2], out b) && b == true)
                    selIndex = i;

                list.Add(new KeyValuePair<string, string>(key, val));
            }
            return list.Count > 0;

        }

        /// <summary>
        /// Rewrites the first argument of the first lowercase "acebutton(" call as the quoted
        /// selection. With =acebutton("A","combo",x) and selval B, the result is
        /// =acebutton("B","combo",x). The replaced argument ends at the first comma, and everything
        /// after it is kept in Post. A formula without a match comes back unchanged.
        /// </summary>
        public static string FixComboboxFormulaSelItem(string basef, object selval)
        {
            if (string.IsNullOrEmpty(basef))
                return basef;

            var sf = @"^(?<Pre>.*?)acebutton\(([^,]+)(?<Post>.*)$";
            var m = Regex.Match(basef, sf, RegexOptions.Singleline);
            if (m.Success)
            {
                // A null selval yields an empty quoted argument.
                return m.Groups["Pre"].Value + "acebutton(\"" + (selval != null ? selval.ToString() : null) + "\"" + m.Groups["Post"].Value;
            }

            return basef;
        }


        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Caption, Kind, ArgsString);
        }

        /// <summary>
        /// Only NeedRedraw, Caption, Kind and ArgsString are compared, so Enable, Args and Value
        /// are ignored. A null or non-ButtonInfo argument falls back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return base.Equals(obj);

            ButtonInfo o = obj as ButtonInfo;
            if (o == null)
                return base.Equals(obj);

            return (NeedRedraw == o.NeedRedraw &&
                    Caption == o.Caption &&
                    Kind == o.Kind &&
                    ArgsString == o.ArgsString);
        }

        /// <summary>
        /// Built from the same fields as Equals; ArgsString is left out when it is null.
        /// </summary>
        public override int GetHashCode()
        {
            int s = NeedRedraw.GetHashCode() ^ Caption.GetHashCode() ^ Kind.GetHashCode();
            if (ArgsString != null)
                s ^= ArgsString.GetHashCode();
            return s;
        }
    }

    /// <summary>
    /// Stores what the calc engine's FunctionInfo asks for (name, argument range, context
    /// sensitivity and volatility), all fixed at construction.
    /// </summary>
    public abstract class AceCustomFuncBase : FunctionInfo
    {
        private string m_Name;
        private int m_MinArgs;
        private int m_MaxArgs;
        private bool m_IsVolatile;
        private bool m_IsContextSensitive;

        public AceCustomFuncBase(string name, int min, int max, bool isContextSensitive, bool isVolatile)
        {
            m_Name = name;
            m_MinArgs = min;
            m_MaxArgs = max;
            m_IsContextSensitive = isContextSensitive;
            m_IsVolatile = isVolatile;
        }

        public override string Name
        {
            get
            {
                Trace.Assert(!string.IsNullOrEmpty(m_Name), "Name is not supposed to be empty");

                return m_Name;
            }
        }

        public sealed override bool IsContextSensitive
        {
            get { return m_IsContextSensitive; }
        }

        public override int MinArgs
        {
            get { return m_MinArgs; }
        }

        public override int MaxArgs
        {
            get { return m_MaxArgs; }
        }

        public override bool IsVolatile()
        {
            return m_IsVolatile;
        }
    }

    /// <summary>
    /// Base of every function whose result comes from the ISpreadFuncsExecuter. Subclasses mostly
    /// pass only a name and an argument range, and itemAtFirst decides whether a first argument of
    /// zero is replaced by the active item.
    /// </summary>
    public abstract class AceCustomFunction : AceCustomFuncBase
    {
        public ISpreadFuncsExecuter FuncsExecuter { get; protected set; }
        /// <summary>
        /// DoEvaluate reads this flag. EvaluateP1WithItem rewrites it on each call, so the flag
        /// keeps whatever the most recent such call set.
        /// </summary>
        protected bool m_FirstArgIsItemZero;
        /// <summary>
        /// Two-slot buffer that EvaluateP1WithItem reuses on every one-argument call for the active
        /// item and the single argument.
        /// </summary>
        private object[] m_MaxArgs = new object[2];

        /// <summary>  If "ItemAtFirst" is true, an expression should be "0" or Item as first Argument. 
        /// "Item" Argument can be null. </summary>
        public AceCustomFunction(ISpreadFuncsExecuter funcsExecuter, string name, int minArgs, int maxArgs,
                                  bool isContextSensitive = true, bool itemAtFirst = false, bool isVolatile = true)
            : base(name, minArgs, maxArgs, isContextSensitive, isVolatile)
        {
            m_FirstArgIsItemZero = itemAtFirst;
            FuncsExecuter = funcsExecuter;
            Trace.Assert(FuncsExecuter != null);
        }


        /// <summary>
        /// Accepts either (value) or (item, value). A single argument gets the active item put in
        /// front: ACE(x) is sent as (ActiveItem, x) with no zero check. Two or more arguments are
        /// sent as given, with a first argument of zero replaced by the active item.
        /// </summary>
        protected object EvaluateP1WithItem(object[] args, object context)
        {
            if (args.Length == 1)
            {
                m_FirstArgIsItemZero = false;

                m_MaxArgs[0] = FuncsExecuter.ActiveItem;
                m_MaxArgs[1] = args[0];
                return DoEvaluate(m_MaxArgs, context);
            }
            else
            {
                m_FirstArgIsItemZero = true;
                return DoEvaluate(args, context);
            }
        }
        /// <summary>
        /// Calls without a cell context send a null cell label to the executer.
        /// </summary>
        public override object Evaluate(object[] args)
        {
            return Evaluate(args, null);
        }

        public override object Evaluate(object[] args, object context)
        {
           return DoEvaluate(args, context);
        }

        /// <summary>
        /// Sends the name, the calling cell's one-based label and args to GetFuncData. The label is
        /// built only when the context is a CalcReference, so row 0, column 0 gives "R1C1". Any
        /// exception is logged and returned as the not-available error value.
        /// </summary>
        protected object DoEvaluate(object[] args, object context)
        {
            try
            {
                Trace.Assert(FuncsExecuter != null);
                string cellContext = null;
                CalcReference cr = context as CalcReference;
                if (cr != null)
                {
                    StringBuilder sb = new StringBuilder();

                    CellLocation cl = new CellLocation(cr.Row, cr.Column);

                    sb.Append(cl.GetLabel());

                    cellContext = sb.ToString();
                }

                // args[0] is overwritten in place, so the executer sees the substituted item.
                if (m_FirstArgIsItemZero)
                    args[0] = SetItemOrActive(args[0]);

                return FuncsExecuter.GetFuncData(Name, cellContext, args);

            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                return CalcError.NotAvailable; 
            }
        }

        /// <summary>
        /// Zero as an int or double, or any value whose text is "0", means the active item. Null
        /// stays null, and any other value passes through. An array argument makes the text
        /// conversion throw InvalidCastException, which DoEvaluate catches.
        /// </summary>
        public object SetItemOrActive(object obj)
        {
            if (obj == null)
                return null;
            if (obj is double && (double)obj == 0 || obj is int && (int)obj == 0)
                return FuncsExecuter.ActiveItem;
            string s = SpreadTypeConvert.ToString(obj);
            if (!string.IsNullOrEmpty(s) && s == "0")
                return FuncsExecuter.ActiveItem;
            return obj;
        }
    }


    /// <summary>
    /// Answers every function call with null and keeps ActiveItem and ActiveContext as plain
    /// properties. Its virtual members let a subclass answer only the calls it needs.
    /// </summary>
    public class EmptySpreadFuncExecuter : ISpreadFuncsExecuter
    {
        public Item ActiveItem { get; set; }
        public Context ActiveContext { get; set; }
        public virtual void BeforeRecalc() { }
        public virtual object GetFuncData(string func, string cellContext, object[] args)
        {
            return null;
        }
        public virtual void ClearData()
        {
        }
        public int NANum { get; set; }

        public bool SupportNaNo { get; set; }
        public string UserPseudoKind { get; set; }
    }

    /// <summary>
    /// Flags a function class with UseInExcel. SpreadFuncsFactory in this file does not read it, so
    /// unmarked subclasses are loaded too.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AceSpreadCustomFunctionAttribute : Attribute
    {
        public bool UseInExcel { get { return m_UseInExcel; } }
        private bool m_UseInExcel = true;// default;

        public AceSpreadCustomFunctionAttribute(bool useInExcel)
        {
            m_UseInExcel = useInExcel;
        }
    }

    /// <summary> Class to create functions inherited from AceCustomFunction </summary>
    public class SpreadFuncsFactory
    {
        /// <summary>
        /// Constructors grouped by parameter type name, with "" for parameterless ones. The map is
        /// built on first use and never cleared here.
        /// </summary>
        private static Dictionary<string, List<ConstructorInfo>> m_ConstructorInfo;
        /// <summary>
        /// Registers every function from both constructor groups on the given sheet model, passing
        /// param to the ones that take an executer.
        /// </summary>
        public static void LoadCustomFunctions(FarPoint.Win.Spread.Model.DefaultSheetDataModel sheetDataModel, ISpreadFuncsExecuter param)
        {
            var funcs = GetCustomFunctions(param, false);

            foreach(var f in funcs)
                sheetDataModel.AddCustomFunction(f);
        }

        /// <summary>
        /// The first call fetches the parameterless group under the empty key. The second uses the
        /// executer key only when param is not null.
        /// </summary>
        public static List<AceCustomFunction> GetCustomFunctions(ISpreadFuncsExecuter param, bool forExcel)
        {
            var cfList = new List<AceCustomFunction>();
            GetCustomFuncsForType(null, forExcel, cfList);
            GetCustomFuncsForType(param, forExcel, cfList);

            return cfList;
        }

        /// <summary>
        /// Invokes each cached constructor with no arguments or with param alone, depending on its
        /// parameter count. Any failure is rethrown as AceException naming the function type.
        /// </summary>
        private static void GetCustomFuncsForType(ISpreadFuncsExecuter param, bool forExcel, List<AceCustomFunction> cfList)
        {
            var constructor = GetConstructorForArgType(param, forExcel);

            if (constructor == null)
                return;

            foreach(var ci in constructor)
            { 
            try
            {
                var pList = ci.GetParameters();

                object[] parameter = null;
                if (pList == null || pList.Length == 0)
                    parameter = new object[0];
                else
                    parameter = new object[] { param };
                AceCustomFunction func = ci.Invoke(parameter) as AceCustomFunction;
                cfList.Add(func);
            }
            catch (Exception ex)
            {
                throw new AceException(string.Format("Failed to invoke {0}", ci.DeclaringType.FullName, ex));
            }
          }
        }

        /// <summary>
        /// forExcel matters only on the first call, when the cache is built. Returns null when no
        /// group exists for the key.
        /// </summary>
        private static List<ConstructorInfo> GetConstructorForArgType(ISpreadFuncsExecuter param, bool forExcel)
        {
            if (m_ConstructorInfo == null)
                m_ConstructorInfo = GetCustomFunctionConstructors(forExcel);

            if (m_ConstructorInfo == null)
                throw new AceException("No vaild Spread custom functions???");

            List<ConstructorInfo> ci;
            string key = string.Empty;
            if (param != null)
                key = typeof(ISpreadFuncsExecuter).Name;

            if (m_ConstructorInfo.TryGetValue(key, out ci))
                return ci;

            return null;
        }

        /// <summary>
        /// Scans the executing assembly for concrete subclasses of AceCustomFunction. Each must
        /// have exactly one public constructor with zero or one parameter, or AceException is
        /// thrown. Accepted constructors are grouped by parameter type name, and a type-load
        /// failure is wrapped with the assembly name.
        /// </summary>
        private static Dictionary<string, List<ConstructorInfo>> GetCustomFunctionConstructors(bool forExcel)
        {
            Dictionary<string, List<ConstructorInfo>> map = new Dictionary<string, List<ConstructorInfo>>();

            Assembly assembly = Assembly.GetExecutingAssembly();
            Type[] types = null;
            try
            {
                types = assembly.GetTypes();
            }
            catch (Exception ex)
            {
                throw new AceException(string.Format("Failed to load types from {0}. {1}", assembly.FullName, ex.Message), ex);
            }

            foreach (Type t in types)
            {
                if (t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(AceCustomFunction)))
                {
                    ConstructorInfo[] infos = t.GetConstructors(BindingFlags.Public | BindingFlags.Instance);

                    ConstructorInfo ctor = null;
                    foreach (var ci in infos)
                    {
                        ParameterInfo[] paraInfos = ci.GetParameters();
                        // Constructors with two or more parameters are skipped and do not count
                        // toward the one-constructor rule.
                        if (paraInfos == null || paraInfos.Length <= 1)
                        { 
                        string argTypeName = string.Empty;
                        if (paraInfos!=null && paraInfos.Length == 1)
                            argTypeName = paraInfos[0].ParameterType.Name;

                        if (ctor != null)
                            throw new AceException(argTypeName + " has more then one vaild constructor");
                        ctor = ci;

                        if (!map.ContainsKey(argTypeName))
                            map.Add(argTypeName, new List<ConstructorInfo>());

                        map[argTypeName].Add(ctor);
                        }
                    }
                    
                        if (ctor == null)
                            throw new AceException(string.Format("{0} has no valid constructor ( void or {1}) ", t.FullName, typeof(ISpreadFuncsExecuter).ToString()));
                }
            }

            return map;
        }
    }

    public class SpreadTypeConvert
    {
        public static bool IsErrorr(object o)
        {
            if (o is CalcError)
                return true;

            return false;
        }
        /// <summary>
        /// Null, unsupported types and unparsable strings give NaN instead of throwing. Strings are
        /// parsed with the current culture.
        /// </summary>
        public static double ToDouble(object o)
        {
            if (o == null)
                return double.NaN;
            if (o is double)
                return (double)o;
            if (o is decimal)
                return (double)(decimal)o;
            if (o is int)
                return (int)o;
            double d;
            if ((o is string) && double.TryParse(o as string, out d))
                return d;
            return double.NaN;
        }

        public static bool ToBool(object o)
        {
            return CalcConvert.ToBool(o);
        }

        /// <summary>
        /// Strings must be whole integers, so "1.5" or "" give 0. Other values go to
        /// CalcConvert.ToInt.
        /// </summary>
        public static int ToInt(object o)
        {
            if (o is string)
            {
                int s;
                if (int.TryParse((string)o, out s))
                    return s;
                return 0;
            }
            return CalcConvert.ToInt(o);

        }
        /// <summary>
        /// Booleans give "TRUE" or "FALSE", and numbers use the current culture, so 1.5 can become
        /// "1,5". Arrays and every conversion failure surface as InvalidCastException.
        /// </summary>
        public static string ToString(object value)
        {
            try
            {
                if (value == null)
                    return "";
                if (value is bool)
                    return ((bool)value) ? "TRUE" : "FALSE";
                if (value is string)
                {
                    return (string)value;
                }
                else if (value is CalcArray)
                    throw new InvalidCastException();
                else
                    return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            catch
            {
                throw new InvalidCastException();
            }
        }

    }
}


namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// Ace function ACE
    /// </summary>
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceValueFunction : AceCustomFunction
    {
        /// <summary>
        /// ACE takes one or two arguments and does not enable zero replacement at construction; its
        /// Evaluate picks the route itself.
        /// </summary>
        public AceValueFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACE", 1, 2, true, false, true)
        {
        }

        public override object Evaluate(object[] args, object context)
        {
            // A first argument equal to "context" in any letter case reads the active context
            // instead of calling the executer, as in ACE("CONTEXT") or ACE("context","x").
            if (args.Length != 0 && args[0] != null && string.Compare(args[0].ToString(), "context", true) == 0)
                return GetContext(args);
            else
                return EvaluateP1WithItem(args, context);
        }

        /// <summary>
        /// Returns the value error when there is no active context or symbol. ACE("context")
        /// returns the symbol, and a second argument returns the context entry named by its text.
        /// </summary>
        private object GetContext(object[] args)
        {
            if (FuncsExecuter.ActiveContext == null || FuncsExecuter.ActiveContext.Symbol == null)
                return CalcError.Value;
            if (args.Length < 2 || args[1] == null)
                return FuncsExecuter.ActiveContext.Symbol;

            string s = args[1].ToString();
            return FuncsExecuter.ActiveContext[s];
        }
    }

    /// <summary>
    /// Ace function ACEX
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceExValueFunction : AceCustomFunction
    {
        /// <summary>
        /// ACEX needs exactly three arguments and has itemAtFirst on, so DoEvaluate swaps a first
        /// argument of zero for the active item.
        /// </summary>
        public AceExValueFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEX", 3, 3, true,true,true)
        {
        }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class AceCaptionFunction : AceCustomFunction
    {
        /// <summary>
        /// Uses the default flags: context sensitive, no item replacement, volatile.
        /// </summary>
        public AceCaptionFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACECAPTION", 1, 1)
        { }

    }

    /// <summary>
    /// Ace function ACEFIELDINFO
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceFieldInfoFunctionInfo : AceCustomFunction
    {
        public AceFieldInfoFunctionInfo(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEFIELDINFO", 2, 2)
        {
        }
    }

    /// <summary>
    /// Ace function ACELIST
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceListFunction : AceCustomFunction
    {
        public AceListFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACELIST", 2, 4, true, false, true)
        {
        }
    }

    /// <summary>
    /// Ace function ACECONTEXT
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceContextFunction : AceCustomFunction
    {
        public AceContextFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACECONTEXT", 1, 2, true, false, true)
        {
        }
    }

    /// <summary>
    /// Ace function ACEFIN
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceFinFunction : AceCustomFunction
    {
        /// <summary>
        /// ACEFIN takes two to four arguments with zero replacement on, unlike ACELIST and ACESTAT,
        /// which take the same count with it off.
        /// </summary>
        public AceFinFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEFIN", 2, 4, true, true, true )
        {
        }
    }

    /// <summary>
    /// 2. Method Param
    /// </summary>
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceParamFunction : AceCustomFunction
    {
        public AceParamFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEPARAM", 1, 2, true, false, true)
        {
        }
        /// <summary>
        /// Follows the same item-or-value route as ACE, without ACE's context branch.
        /// </summary>
        public override object Evaluate(object[] args, object context)
        {
            return EvaluateP1WithItem(args, context);
        }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class ACorePropFunction : AceCustomFunction
    {
        public ACorePropFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACoreProp", 1, 1, true, false, true)
        { }
    }

    /// <summary>
    /// Ace function ACESTAT
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceAggregateFunctionInfo : AceCustomFunction
    {
        public AceAggregateFunctionInfo(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACESTAT", 2, 4, true, false, true)
        {
        }
    }
    /// <summary>
    /// Ace function ACENAS
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceNasFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Accepts zero to twenty arguments; with none, DoEvaluate passes an empty array on without
        /// touching a first slot.
        /// </summary>
        public AceNasFunctionInfo(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACENAS", 0, 20, true, false, true)
        {
        }
    }

    /// <summary>
    /// Ace function ACELOOKUP
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceLookupFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// ACELOOKUP requires exactly five arguments.
        /// </summary>
        public AceLookupFunctionInfo(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACELOOKUP", 5, 5, true, false, true)
        {
        }
    }

    /// <summary>
    /// Ace function ACECLUSTER
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AceClusterFunction : AceCustomFunction
    {
        public AceClusterFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACECLUSTER", 1, 2, true, false, true)
        {
        }
    }

    /// <summary>
    /// ACalcDiff
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class ACalcDiffFunction : AceCustomFunction
    {
        public ACalcDiffFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACALCDIFF", 2, 3, true, false, true)
        {
        }
    }


    [AceSpreadCustomFunctionAttribute(true)]
    public class AceTradeFunction : AceCustomFunction
    {
        /// <summary>
        /// ACETRADE and ACETRADESTAT both enable zero replacement of the first argument.
        /// </summary>
        public AceTradeFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACETRADE", 1, 4, true, true, true) {}

    }

    /// <summary>
    /// TradeStatis Function
    /// </summary>
	[AceSpreadCustomFunctionAttribute(true)]
    public class AceTradeStatFunction : AceCustomFunction
    {
        public AceTradeStatFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACETRADESTAT", 1, 5, true, true, true) { }
    }

    /// <summary>
    /// 2. Method AcalcBS
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AcalcBSFunction : AceCustomFunction
    {
        /// <summary>
        /// The three ACALCBS functions take the largest fixed argument ranges here (six or seven up
        /// to eight or nine) with zero replacement off.
        /// </summary>
        public AcalcBSFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACALCBS", 7, 9, true, false, true)
        {
        }
    }

    /// <summary>
    /// 2. Method ACalcBSImpliedVolt
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class ACalcBSImpliedVolatilityFunction : AceCustomFunction
    {
        public ACalcBSImpliedVolatilityFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACALCBSIMPV", 6, 8, true, false, true)
        {
        }
    }

    /// <summary>
    /// 2. Method AClacBSImpliedSpot
    /// </summary>
    /// 
    [AceSpreadCustomFunctionAttribute(true)]
    public class AClacBSImpliedSpotFunction : AceCustomFunction
    {
        public AClacBSImpliedSpotFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACALCBSIMPS", 6, 8, true, false, true)
        {
        }
    }

    /// <summary>
    /// Ace function ACEATM
    /// </summary>
    /// 

    [AceSpreadCustomFunctionAttribute(true)]
	
    public class AceAtmFunction : AceCustomFunction
    {
        public AceAtmFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEATM", 1, 3, true, false, true)
        {
        }
    }

    /// <summary>
    /// Ace function AceBsFind
    /// </summary>
    /// 

    [AceSpreadCustomFunctionAttribute(true)]
	
    public class AceBsFindFunction : AceCustomFunction
    {
        public AceBsFindFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "AceBsFind", 1, 3, true, false, true)
        {
        }
    }

    #region FIS Spot AceBond
    /// <summary> AceBond </summary>

    public class AceBondFunction : AceCustomFunction
    {
        /// <summary>
        /// This class has no AceSpreadCustomFunctionAttribute, yet the factory's scan still loads
        /// it because it only checks the base class.
        /// </summary>
        public AceBondFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEBOND", 2, 13, true, true, true)
        {
        }
    }
    #endregion

    #region  FIS News AceFlowCellFunction

    /// <summary>
    /// AceFlowCellFunction
    /// </summary>
    public class AceFlowCellFunction : AceCustomFunction
    {
        public AceFlowCellFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEFLOWCELL", 3, 14, true, true, true)
        {
        }
    }

    /// <summary>
    /// AceFlow YieldFunction
    /// </summary>
    public class AceYieldFunction : AceCustomFunction
    {
        public AceYieldFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEYIELD", 1, 4, true, true, true)
        {
        }
    }

    /// <summary>
    /// Ace function for Nelson Siegel Fitting YieldCurve
    /// </summary>
    public class AceNelsonSeigelFunction : AceCustomFunction
    {
        /// <summary>
        /// ACENS accepts five to sixteen arguments with zero replacement on.
        /// </summary>
        public AceNelsonSeigelFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACENS", 5, 16, true, true, true)
        {
        }
    }

    /// <summary>
    /// Ace function for Nelson Siegel Discount Curve calculation
    /// </summary>
    public class AceNelsonSeigelDiscFunction : AceCustomFunction
    {
        /// <summary>
        /// ANSDISC takes exactly five arguments and, unlike ACENS, leaves a zero first argument
        /// unchanged.
        /// </summary>
        public AceNelsonSeigelDiscFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ANSDISC", 5, 5, true, false, true)
        {
        }
    }
    #endregion

    public class ACalcInfFunction : AceCustomFunction
    {
        public ACalcInfFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACALCINF", 1, 2, true, false, true)
        {
        }
    }

    public class AceFlowFieldInfo : AceCustomFunction
    {
        public AceFlowFieldInfo(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEFLOWF", 3, 5, true, true, true)
        {
        }
    }

    public class AInfSetNames : AceCustomFunction
    {
        /// <summary>
        /// Takes no arguments at all, since both limits are zero.
        /// </summary>
        public AInfSetNames(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "AInfSetNames", 0, 0, true, false, true) { }

    }

    [AceSpreadCustomFunctionAttribute(true)]
	
    public class AceHisFunction : AceCustomFunction
    {
        /// <summary>
        /// ACEHIST, ACEHISTRATE, AceHistDays, AceHistDate and ACEHISTSTAT all enable zero
        /// replacement of the first argument.
        /// </summary>
        public AceHisFunction(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEHIST", 1, 4, true, true, true)
        {
        }
    }

    [AceSpreadCustomFunctionAttribute(true)]
	
    public class AceHistRate : AceCustomFunction
    {
        public AceHistRate(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEHISTRATE", 1, 2, true, true, true)
        {
        }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class AceHistDays : AceCustomFunction
    {
        public AceHistDays(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "AceHistDays", 1, 4, true, true, true)
        {
        }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class AceHistDate : AceCustomFunction
    {
        public AceHistDate(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "AceHistDate", 1, 4, true, true, true)
        {
        }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class AceHistStat : AceCustomFunction
    {
        public AceHistStat(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEHISTSTAT", 4, 6, true, true, true)
        {
        }
    }

    [AceSpreadCustomFunctionAttribute(true)]
	
    public class AceHistStudy : AceCustomFunction
    {
        /// <summary>
        /// Unlike the other history functions above, ACEHISTSTUDY has itemAtFirst off.
        /// </summary>
        public AceHistStudy(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "ACEHISTSTUDY", 2, 3, true, false, true)
        {
        }
    }



    [AceSpreadCustomFunctionAttribute(true)]
    public class WMACD : AceCustomFunction
    {
        /// <summary>
        /// The W functions come in pairs: each X variant accepts one more argument than its
        /// partner, and every one enables zero replacement of the first argument.
        /// </summary>
        public WMACD(ISpreadFuncsExecuter funcsExecuter)
         : base(funcsExecuter, "WMACD", 4, 5, true, true, true) { }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class WXMACD : AceCustomFunction
    {
        public WXMACD(ISpreadFuncsExecuter funcsExecuter)
         : base(funcsExecuter, "WXMACD", 5, 6, true, true, true) { }
    }
    [AceSpreadCustomFunctionAttribute(true)]
    public class WMA : AceCustomFunction
    {
        public WMA(ISpreadFuncsExecuter funcsExecuter)
         : base(funcsExecuter, "WMA", 2, 3, true, true, true) { }
    }
    [AceSpreadCustomFunctionAttribute(true)]
    public class WXMA : AceCustomFunction
    {
        public WXMA(ISpreadFuncsExecuter funcsExecuter)
         : base(funcsExecuter, "WXMA", 3, 4, true, true, true) { }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class WRSI : AceCustomFunction
    {
        public WRSI(ISpreadFuncsExecuter funcsExecuter)
         : base(funcsExecuter, "WRSI", 2, 3, true, true, true) { }
    }
    [AceSpreadCustomFunctionAttribute(true)]
    public class WXRSI : AceCustomFunction
    {
        public WXRSI(ISpreadFuncsExecuter funcsExecuter)
         : base(funcsExecuter, "WXRSI", 3, 4, true, true, true) { }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class WEMA : AceCustomFunction
    {
        public WEMA(ISpreadFuncsExecuter funcsExecuter)
         : base(funcsExecuter, "WEMA", 2, 3, true, true, true) { }
    }
    [AceSpreadCustomFunctionAttribute(true)]
    public class WXEMA : AceCustomFunction
    {
        public WXEMA(ISpreadFuncsExecuter funcsExecuter)
         : base(funcsExecuter, "WXEMA", 3, 4, true, true, true) { }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class WOBV : AceCustomFunction
    {
        public WOBV(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "WOBV", 2, 3, true, true, true) { }
    }

    [AceSpreadCustomFunctionAttribute(true)]
    public class WXOBV : AceCustomFunction
    {
        /// <summary>
        /// Same shape as WOBV, with one extra argument at each limit.
        /// </summary>
        public WXOBV(ISpreadFuncsExecuter funcsExecuter)
            : base(funcsExecuter, "WXOBV", 3, 4, true, true, true) { }
    }

}
