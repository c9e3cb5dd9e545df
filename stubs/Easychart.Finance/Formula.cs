// Stand-in for Easychart.Finance's formulas: a formula (FormulaBase subclass, found by its
// name, "NAME(arg1,arg2)") reads the bars of a data provider and returns lines of values
// (FormulaData) in a FormulaPackage. Parameters are strings bound to the public field of the same
// name (upper case). Built in: MAIN (the bars), VOL (the volume) and COMPARE(code) (the close of
// another symbol); any other formula is a class of a registered assembly (PluginManager).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Easychart.Finance.DataProvider;

namespace Easychart.Finance
{
    public enum FormulaParamType { DOUBLE, Int, String, FPT_NUMBER, FPT_DATE, FPT_Symbol }
    public enum FormulaAlign { Left, Center, Right }
    public enum VerticalAlign { Top, VCenter, Bottom }

    /// <summary>How a line is drawn.</summary>
    public enum FormulaRenderType { Line, Stock, Stick, Image }

    public class FormulaParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        public string Description { get; set; }
        public FormulaParamType ParamType { get; set; }
    }

    public class ParamCollection : List<FormulaParam>
    {
        public FormulaParam this[string name]
        {
            get { return this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    /// <summary>A line of values, one per bar.</summary>
    public class FormulaData
    {
        readonly HashSet<string> m_Attrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public FormulaData(int length)
            : this(Enumerable.Repeat(double.NaN, length).ToArray())
        {
        }

        public FormulaData(double[] data)
        {
            Data = data ?? new double[0];
        }

        public double[] Data { get; set; }
        public string Name { get; set; }
        public string Format { get; set; }
        public FormulaBase ParentFormula { get; set; }
        public double PercentView { get; set; }
        public FormulaAlign Align { get; set; }
        public VerticalAlign VAlign { get; set; }
        public FormulaRenderType RenderType { get; set; }
        public Image Image { get; set; }

        /// <summary>The bars' open, high, low and close when the line draws bars (MAIN).</summary>
        public double[][] OHLC { get; set; }

        public int Length
        {
            get { return Data.Length; }
        }

        public double this[int index]
        {
            get { return Data[index]; }
            set { Data[index] = value; }
        }

        /// <summary>Comma-separated attributes: VOLSTICK draws sticks, others are kept.</summary>
        public void SetAttrs(string attrs)
        {
            foreach (string a in attrs.Split(','))
                if (a.Trim() != "")
                    m_Attrs.Add(a.Trim());
            if (m_Attrs.Contains("VOLSTICK"))
                RenderType = FormulaRenderType.Stick;
        }

        public bool HasAttr(string attr)
        {
            return m_Attrs.Contains(attr);
        }

        public static implicit operator FormulaData(double[] data)
        {
            return new FormulaData(data);
        }

        static FormulaData Map(FormulaData a, Func<double, double> f)
        {
            return new FormulaData(a.Data.Select(f).ToArray());
        }

        static FormulaData Map(FormulaData a, FormulaData b, Func<double, double, double> f)
        {
            int n = Math.Min(a.Length, b.Length);
            var r = new double[n];
            for (int i = 0; i < n; i++)
                r[i] = f(a[i], b[i]);
            return new FormulaData(r);
        }

        public static FormulaData operator +(FormulaData a, FormulaData b) { return Map(a, b, (x, y) => x + y); }
        public static FormulaData operator -(FormulaData a, FormulaData b) { return Map(a, b, (x, y) => x - y); }
        public static FormulaData operator *(FormulaData a, FormulaData b) { return Map(a, b, (x, y) => x * y); }
        public static FormulaData operator /(FormulaData a, FormulaData b) { return Map(a, b, (x, y) => x / y); }
        public static FormulaData operator +(FormulaData a, double b) { return Map(a, x => x + b); }
        public static FormulaData operator -(FormulaData a, double b) { return Map(a, x => x - b); }
        public static FormulaData operator *(FormulaData a, double b) { return Map(a, x => x * b); }
        public static FormulaData operator /(FormulaData a, double b) { return Map(a, x => x / b); }
        public static FormulaData operator ==(FormulaData a, double b) { return Map(a, x => x == b ? 1 : 0); }
        public static FormulaData operator !=(FormulaData a, double b) { return Map(a, x => x != b ? 1 : 0); }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class FormulaPackage
    {
        readonly List<FormulaData> m_Data;

        public FormulaPackage(FormulaData[] data)
            : this(data, "")
        {
        }

        public FormulaPackage(FormulaData[] data, string name)
        {
            m_Data = new List<FormulaData>(data);
            Name = name;
        }

        public string Name { get; set; }

        public int Count
        {
            get { return m_Data.Count; }
        }

        public FormulaData this[int index]
        {
            get { return m_Data[index]; }
        }
    }

    /// <summary>The assemblies formulas are taken from.</summary>
    public static class PluginManager
    {
        static readonly List<Assembly> m_Assemblies = new List<Assembly> { typeof(PluginManager).Assembly };

        internal static IEnumerable<Assembly> Assemblies
        {
            get { lock (m_Assemblies) return m_Assemblies.ToArray(); }
        }

        public static void Register(Assembly assembly)
        {
            lock (m_Assemblies)
                if (!m_Assemblies.Contains(assembly))
                    m_Assemblies.Add(assembly);
        }

        /// <summary>Registers the assembly that calls it.</summary>
        public static void RegExecutingAssembly()
        {
            Register(Assembly.GetCallingAssembly());
        }

        /// <summary>Registers the formula assemblies (*.dll) of a folder.</summary>
        public static void Load(string dir)
        {
            if (!Directory.Exists(dir))
                return;
            foreach (string dll in Directory.GetFiles(dir, "*.dll"))
                Register(Assembly.LoadFrom(dll));
        }
    }

    /// <summary>Folders the skins and images of formulas are read from.</summary>
    public static class FormulaHelper
    {
        public static string SkinRoot { get; set; }
        public static string ImageRoot { get; set; }
    }

    public class FormulaBase
    {
        readonly ParamCollection m_Params = new ParamCollection();
        string m_Name;

        public ParamCollection Params
        {
            get { return m_Params; }
        }

        public IDataProvider DataProvider { get; set; }

        /// <summary>Not taken into the Y axis' range.</summary>
        public bool IgnoreOnAxisYScale { get; set; }

        public virtual string TypeName
        {
            get { return GetType().Name; }
        }

        /// <summary>The name shown for the formula; SETNAME changes it.</summary>
        public string Name
        {
            get { return m_Name ?? TypeName; }
            set { m_Name = value; }
        }

        /// <summary>The name with its parameters' values: "ITEMC(1234)".</summary>
        public string FormulaName
        {
            get
            {
                string name = TypeName.ToUpper();
                if (m_Params.Count > 0)
                    name += "(" + string.Join(",", m_Params.Select(p => p.Value)) + ")";
                return name;
            }
        }

        public virtual string LongName
        {
            get { return TypeName; }
        }

        public virtual string Description
        {
            get { return ""; }
        }

        public string CombineName
        {
            get { return LongName == TypeName ? TypeName : TypeName + " - " + LongName; }
        }

        public virtual FormulaPackage Run(IDataProvider dp)
        {
            return new FormulaPackage(new FormulaData[0]);
        }

        public override string ToString()
        {
            return FormulaName;
        }

        #region Parameters

        public void AddParam(string name, string defaultValue, string minValue, string maxValue, string description, FormulaParamType type)
        {
            m_Params.Add(new FormulaParam
            {
                Name = name, Value = defaultValue, DefaultValue = defaultValue, MinValue = minValue,
                MaxValue = maxValue, Description = description, ParamType = type
            });
            SetField(name, defaultValue);
        }

        public void AddParam(string name, string defaultValue, string minValue, string maxValue, FormulaParamType type)
        {
            AddParam(name, defaultValue, minValue, maxValue, "", type);
        }

        public void AddParam(string name, double defaultValue, double minValue, double maxValue)
        {
            AddParam(name, Str(defaultValue), Str(minValue), Str(maxValue), "", FormulaParamType.DOUBLE);
        }

        static string Str(double d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }

        public void SetParam(string name, string value)
        {
            FormulaParam p = m_Params[name];
            if (p == null)
                return;
            p.Value = value;
            SetField(name, value);
        }

        public string GetParam(string name)
        {
            FormulaParam p = m_Params[name];
            return p == null ? null : p.Value;
        }

        void SetField(string name, string value)
        {
            FieldInfo field = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                return;
            try
            {
                field.SetValue(this, field.FieldType == typeof(string) ? value
                    : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
            }
        }

        #endregion

        #region Finding formulas

        static IEnumerable<Type> FormulaTypes()
        {
            return PluginManager.Assemblies.SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            }).Where(t => t.IsSubclassOf(typeof(FormulaBase)) && !t.IsAbstract && t.IsPublic
                && t.GetConstructor(Type.EmptyTypes) != null && t != typeof(ErrorFormula));
        }

        /// <summary>
        /// The formula of a name "NAME" or "NAMESPACE.NAME", with the values of its parameters in
        /// brackets; an unknown name gives a formula whose TypeName is "ERROR".
        /// </summary>
        public static FormulaBase GetFormulaByName(string name)
        {
            string text = (name ?? "").Trim();
            string args = null;
            int open = text.IndexOf('(');
            if (open >= 0 && text.EndsWith(")"))
            {
                args = text.Substring(open + 1, text.Length - open - 2);
                text = text.Substring(0, open);
            }
            string ns = null;
            int dot = text.LastIndexOf('.');
            if (dot >= 0)
            {
                ns = text.Substring(0, dot);
                text = text.Substring(dot + 1);
            }
            Type type = FormulaTypes().FirstOrDefault(t => string.Equals(t.Name, text, StringComparison.OrdinalIgnoreCase)
                && (ns == null || string.Equals(t.Namespace, ns, StringComparison.OrdinalIgnoreCase)
                    || (t.Namespace ?? "").EndsWith("." + ns, StringComparison.OrdinalIgnoreCase)));
            if (type == null)
                return new ErrorFormula(name);
            var formula = (FormulaBase)Activator.CreateInstance(type);
            if (!string.IsNullOrEmpty(args))
            {
                string[] values = args.Split(',');
                for (int i = 0; i < values.Length && i < formula.Params.Count; i++)
                    formula.SetParam(formula.Params[i].Name, values[i].Trim());
            }
            return formula;
        }

        public static List<FormulaBase> GetAllFormulas()
        {
            return FormulaTypes().Select(t => (FormulaBase)Activator.CreateInstance(t)).ToList();
        }

        /// <summary>The first line of a formula, found by its name, over the data.</summary>
        public FormulaData GetFormulaData(IDataProvider dp, string formulaName)
        {
            FormulaBase formula = GetFormulaByName(formulaName);
            FormulaPackage package = formula.Run(dp);
            if (package.Count == 0)
                return new FormulaData(dp.Count);
            package[0].ParentFormula = formula;
            return package[0];
        }

        /// <summary>
        /// The bar of the date (an OLE Automation date) in the ascending DATE column: the exact
        /// one, or with nearest the last bar before it; notFound when there is none.
        /// </summary>
        public static int DateToBar(IDataProvider dp, double date, int notFound, bool nearest, string cycle)
        {
            double[] dates = dp["DATE"];
            int i = Array.BinarySearch(dates, date);
            if (i >= 0)
                return i;
            i = ~i - 1;
            return nearest && i >= 0 ? i : notFound;
        }

        #endregion

        #region Functions of formulas

        public FormulaData OPEN { get { return DataProvider["OPEN"]; } }
        public FormulaData HIGH { get { return DataProvider["HIGH"]; } }
        public FormulaData LOW { get { return DataProvider["LOW"]; } }
        public FormulaData CLOSE { get { return DataProvider["CLOSE"]; } }
        public FormulaData VOLUME { get { return DataProvider["VOLUME"]; } }
        public FormulaData DATE { get { return DataProvider["DATE"]; } }
        public FormulaData O { get { return OPEN; } }
        public FormulaData H { get { return HIGH; } }
        public FormulaData L { get { return LOW; } }
        public FormulaData C { get { return CLOSE; } }
        public FormulaData V { get { return VOLUME; } }

        static string Column(string expression)
        {
            switch (expression.Trim().ToUpper())
            {
                case "O": case "OPEN": return "OPEN";
                case "H": case "HIGH": return "HIGH";
                case "L": case "LOW": return "LOW";
                case "V": case "VOL": case "VOLUME": return "VOLUME";
                default: return "CLOSE";
            }
        }

        /// <summary>
        /// A column (C, O, H, L, V) of another symbol's bars, from this data's manager, put on this
        /// data's bars by date (NaN where the symbol has no bar).
        /// </summary>
        public FormulaData FML(string code, string expression)
        {
            double[] dates = DataProvider["DATE"];
            var result = new FormulaData(dates.Length);
            DataManagerBase manager = DataProvider.DataManager;
            IDataProvider other = manager == null ? null : manager.GetData(code, int.MaxValue);
            if (other == null)
                return result;
            var bars = DataProvider as CommonDataProvider;
            if (bars != null && bars.Cycle != null)
                other = CommonDataProvider.ToCycle(other, bars.Cycle);
            double[] otherDates = other["DATE"], values = other[Column(expression)];
            var byDate = new Dictionary<double, double>();
            for (int i = 0; i < otherDates.Length && i < values.Length; i++)
                byDate[otherDates[i]] = values[i];
            for (int i = 0; i < dates.Length; i++)
            {
                double v;
                if (byDate.TryGetValue(dates[i], out v))
                    result[i] = v;
            }
            return result;
        }

        /// <summary>Names the formula's lines.</summary>
        public void SETNAME(string name)
        {
            Name = name;
        }

        public FormulaData IF(FormulaData condition, double whenTrue, double whenFalse)
        {
            return new FormulaData(condition.Data.Select(c => c != 0 && !double.IsNaN(c) ? whenTrue : whenFalse).ToArray());
        }

        public FormulaData IF(FormulaData condition, bool whenTrue, bool whenFalse)
        {
            return IF(condition, whenTrue ? 1 : 0, whenFalse ? 1 : 0);
        }

        /// <summary>The image drawn at the values of the bars where the condition holds.</summary>
        public FormulaData DRAWIMAGE(FormulaData condition, FormulaData values, Image image)
        {
            var result = new FormulaData(values.Length);
            for (int i = 0; i < values.Length && i < condition.Length; i++)
                if (condition[i] != 0)
                    result[i] = values[i];
            result.Name = values.Name;
            result.Align = values.Align;
            result.VAlign = values.VAlign;
            result.Image = image;
            result.RenderType = FormulaRenderType.Image;
            return result;
        }

        #endregion
    }

    /// <summary>The formula of a name no formula has.</summary>
    public class ErrorFormula : FormulaBase
    {
        readonly string m_Text;

        public ErrorFormula(string text)
        {
            m_Text = text;
        }

        public override string TypeName
        {
            get { return "ERROR"; }
        }

        public override string Description
        {
            get { return "Unknown formula " + m_Text; }
        }
    }

    /// <summary>The bars of the symbol.</summary>
    public class MAIN : FormulaBase
    {
        public override string LongName
        {
            get { return "Main"; }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;
            FormulaData bars = CLOSE;
            bars.OHLC = new[] { dp["OPEN"], dp["HIGH"], dp["LOW"], dp["CLOSE"] };
            bars.RenderType = FormulaRenderType.Stock;
            bars.Name = dp.GetStringData("Code");
            return new FormulaPackage(new[] { bars });
        }
    }

    /// <summary>The volume of the bars.</summary>
    public class VOL : FormulaBase
    {
        public override string LongName
        {
            get { return "Volume"; }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;
            FormulaData volume = VOLUME;
            volume.SetAttrs("VOLSTICK");
            volume.Name = "VOL";
            return new FormulaPackage(new[] { volume });
        }
    }

    /// <summary>The close of another symbol, on the bars of the chart.</summary>
    public class COMPARE : FormulaBase
    {
        public string N = "";

        public COMPARE()
        {
            AddParam("N", "", "", "", FormulaParamType.FPT_Symbol);
        }

        public override string LongName
        {
            get { return "Compare"; }
        }

        public override FormulaPackage Run(IDataProvider dp)
        {
            DataProvider = dp;
            FormulaData close = FML(N, "C");
            close.Name = N;
            return new FormulaPackage(new[] { close });
        }
    }
}
