// Stand-in for FarPoint Spread's calc engine (FarPoint.CalcEngine.dll), which no package registry
// serves. Own code written from the project's callers: the error values, the value conversions, the
// function base class that the project's custom functions derive from, and a small set of built-in
// functions. Formula.cs parses and evaluates formulas.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FarPoint.CalcEngine
{
    /// <summary>A formula error value, shown as its text (#N/A, #VALUE!, ...).</summary>
    public sealed class CalcError
    {
        public static readonly CalcError NotAvailable = new CalcError("#N/A");
        public static readonly CalcError Value = new CalcError("#VALUE!");
        public static readonly CalcError Name = new CalcError("#NAME?");
        public static readonly CalcError Null = new CalcError("#NULL!");
        public static readonly CalcError DivideByZero = new CalcError("#DIV/0!");

        private readonly string m_Text;

        private CalcError(string text)
        {
            m_Text = text;
        }

        public override string ToString()
        {
            return m_Text;
        }
    }

    /// <summary>The values of a cell range handed to a function, by row and column.</summary>
    public sealed class CalcArray
    {
        private readonly object[,] m_Values;

        public CalcArray(object[,] values)
        {
            m_Values = values;
        }

        public int RowCount { get { return m_Values.GetLength(0); } }
        public int ColumnCount { get { return m_Values.GetLength(1); } }

        public object GetValue(int row, int column)
        {
            return m_Values[row, column];
        }

        internal IEnumerable<object> Values
        {
            get { return m_Values.Cast<object>(); }
        }
    }

    /// <summary>The zero-based cell a context-sensitive function is evaluated for.</summary>
    public sealed class CalcReference
    {
        public CalcReference(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; private set; }
        public int Column { get; private set; }
    }

    /// <summary>Conversions of cell values as formulas see them.</summary>
    public static class CalcConvert
    {
        public static bool ToBool(object value)
        {
            if (value == null)
                return false;
            if (value is bool)
                return (bool)value;
            string s = value as string;
            if (s != null)
            {
                bool b;
                if (bool.TryParse(s, out b))
                    return b;
                double d;
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return d != 0;
                throw new InvalidCastException("Not a boolean: " + s);
            }
            return ToDouble(value) != 0;
        }

        public static int ToInt(object value)
        {
            return (int)Math.Truncate(ToDouble(value));
        }

        /// <summary>null is 0, TRUE is 1; text must hold a number; anything else throws.</summary>
        public static double ToDouble(object value)
        {
            if (value == null)
                return 0;
            if (value is bool)
                return (bool)value ? 1 : 0;
            if (value is DateTime)
                return ((DateTime)value).ToOADate();
            string s = value as string;
            if (s != null)
            {
                double d;
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return d;
                throw new InvalidCastException("Not a number: " + s);
            }
            if (value is IConvertible && !(value is char))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            throw new InvalidCastException("Not a number: " + value);
        }

        public static string ToString(object value)
        {
            if (value == null)
                return "";
            if (value is bool)
                return (bool)value ? "TRUE" : "FALSE";
            if (value is double)
                return ((double)value).ToString("G15", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A function formulas can call by name. The engine checks the argument count against
    /// MinArgs/MaxArgs (#VALUE! otherwise), returns an error argument as the result unless
    /// AcceptsError allows it, and passes the calling cell as a CalcReference to a context-sensitive
    /// function.
    /// </summary>
    public abstract class FunctionInfo
    {
        public abstract string Name { get; }
        public virtual int MinArgs { get { return 0; } }
        public virtual int MaxArgs { get { return int.MaxValue; } }
        public virtual bool IsContextSensitive { get { return false; } }

        /// <summary>A volatile function is evaluated again at every recalculation.</summary>
        public virtual bool IsVolatile()
        {
            return false;
        }

        public virtual bool AcceptsError(int i)
        {
            return false;
        }

        public abstract object Evaluate(object[] args);

        public virtual object Evaluate(object[] args, object context)
        {
            return Evaluate(args);
        }
    }

    /// <summary>AVERAGE: the mean of the numbers in its arguments and ranges.</summary>
    public class AverageFunctionInfo : FunctionInfo
    {
        public override string Name { get { return "AVERAGE"; } }
        public override int MinArgs { get { return 1; } }

        public override object Evaluate(object[] args)
        {
            List<double> numbers;
            CalcError error = BuiltinFunction.Numbers(args, out numbers);
            if (error != null)
                return error;
            return numbers.Count == 0 ? CalcError.DivideByZero : numbers.Average();
        }
    }

    /// <summary>The other built-in functions, each a delegate over its arguments.</summary>
    internal sealed class BuiltinFunction : FunctionInfo
    {
        private readonly string m_Name;
        private readonly int m_MinArgs;
        private readonly int m_MaxArgs;
        private readonly int m_FirstErrorArg;
        private readonly Func<object[], object> m_Evaluate;

        /// <summary>Arguments from firstErrorArg on may be errors.</summary>
        private BuiltinFunction(string name, int minArgs, int maxArgs, Func<object[], object> evaluate, int firstErrorArg = int.MaxValue)
        {
            m_Name = name;
            m_MinArgs = minArgs;
            m_MaxArgs = maxArgs;
            m_Evaluate = evaluate;
            m_FirstErrorArg = firstErrorArg;
        }

        public override string Name { get { return m_Name; } }
        public override int MinArgs { get { return m_MinArgs; } }
        public override int MaxArgs { get { return m_MaxArgs; } }

        public override bool AcceptsError(int i)
        {
            return i >= m_FirstErrorArg;
        }

        public override object Evaluate(object[] args)
        {
            return m_Evaluate(args);
        }

        internal static readonly Dictionary<string, FunctionInfo> All = new FunctionInfo[]
        {
            new AverageFunctionInfo(),
            new BuiltinFunction("SUM", 1, 255, a => Aggregate(a, n => n.Sum())),
            new BuiltinFunction("MIN", 1, 255, a => Aggregate(a, n => n.Count == 0 ? 0 : n.Min())),
            new BuiltinFunction("MAX", 1, 255, a => Aggregate(a, n => n.Count == 0 ? 0 : n.Max())),
            new BuiltinFunction("ABS", 1, 1, a => Math.Abs(CalcConvert.ToDouble(a[0]))),
            new BuiltinFunction("ROUND", 2, 2, a => Math.Round(CalcConvert.ToDouble(a[0]), CalcConvert.ToInt(a[1]), MidpointRounding.AwayFromZero)),
            new BuiltinFunction("IF", 2, 3, a => CalcConvert.ToBool(a[0]) ? a[1] : (a.Length > 2 ? a[2] : false), firstErrorArg: 1),
            new BuiltinFunction("AND", 1, 255, a => a.All(CalcConvert.ToBool)),
            new BuiltinFunction("OR", 1, 255, a => a.Any(CalcConvert.ToBool)),
            new BuiltinFunction("NOT", 1, 1, a => !CalcConvert.ToBool(a[0])),
            new BuiltinFunction("ISERROR", 1, 1, a => a[0] is CalcError, firstErrorArg: 0),
        }.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

        private static object Aggregate(object[] args, Func<List<double>, double> aggregate)
        {
            List<double> numbers;
            CalcError error = Numbers(args, out numbers);
            return error ?? (object)aggregate(numbers);
        }

        /// <summary>
        /// The numbers of the arguments: a range gives its numbers (text, booleans and empty cells
        /// in it are skipped); a single argument must convert to a number. The first error found is
        /// returned.
        /// </summary>
        internal static CalcError Numbers(object[] args, out List<double> numbers)
        {
            numbers = new List<double>();
            foreach (object arg in args)
            {
                CalcArray array = arg as CalcArray;
                if (array == null)
                {
                    numbers.Add(CalcConvert.ToDouble(arg));
                    continue;
                }
                foreach (object v in array.Values)
                {
                    if (v is CalcError)
                        return (CalcError)v;
                    if (v != null && !(v is string) && !(v is bool))
                        numbers.Add(CalcConvert.ToDouble(v));
                }
            }
            return null;
        }
    }
}
