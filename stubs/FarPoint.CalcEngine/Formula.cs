// Stand-in for FarPoint Spread's calc engine (FarPoint.CalcEngine.dll): the formula parser and
// evaluator. Own code written from the project's callers. A formula (an optional leading '=') holds
// numbers, "text" ("" for a quote), TRUE/FALSE, A1-style cell references ($ allowed) and ranges
// (A1:B3), parentheses, the operators ^ * / + - & = <> < > <= >= and unary minus, and function calls
// NAME(arg, ...) resolved first among the functions a sheet registered, then among the built-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FarPoint.CalcEngine
{
    /// <summary>A parsed formula, evaluated for one cell against its sheet's cells and functions.</summary>
    public sealed class Formula
    {
        private sealed class Env
        {
            public CalcReference Cell;
            public Func<int, int, object> Cells;
            public Func<string, FunctionInfo> Functions;
        }

        private static readonly Regex CellRef = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]+)$");

        private readonly string m_Text;
        private int m_Pos;
        private readonly Func<Env, object> m_Root;

        private Formula(string text)
        {
            m_Text = text;
            if (m_Text.StartsWith("="))
                m_Pos = 1;
            m_Root = ParseComparison();
            SkipSpaces();
            if (m_Pos < m_Text.Length)
                throw Error("unexpected '" + m_Text[m_Pos] + "'");
        }

        /// <summary>Throws FormatException when the text is not a formula.</summary>
        public static Formula Parse(string text)
        {
            return new Formula(text ?? "");
        }

        /// <summary>
        /// The value for the zero-based cell: cells(row, column) gives another cell's value,
        /// functions(name) a registered function or null.
        /// </summary>
        public object Evaluate(CalcReference cell, Func<int, int, object> cells, Func<string, FunctionInfo> functions)
        {
            return m_Root(new Env { Cell = cell, Cells = cells, Functions = functions });
        }

        public override string ToString()
        {
            return m_Text;
        }

        #region parser

        private FormatException Error(string what)
        {
            return new FormatException(string.Format("Bad formula '{0}' at {1}: {2}", m_Text, m_Pos, what));
        }

        private void SkipSpaces()
        {
            while (m_Pos < m_Text.Length && char.IsWhiteSpace(m_Text[m_Pos]))
                m_Pos++;
        }

        /// <summary>Consumes the first of the operators that comes next, or returns null.</summary>
        private string Next(params string[] ops)
        {
            SkipSpaces();
            foreach (string op in ops)
            {
                if (string.CompareOrdinal(m_Text, m_Pos, op, 0, op.Length) == 0)
                {
                    m_Pos += op.Length;
                    return op;
                }
            }
            return null;
        }

        private Func<Env, object> ParseComparison()
        {
            var left = ParseConcat();
            string op;
            while ((op = Next("<=", ">=", "<>", "=", "<", ">")) != null)
            {
                var l = left;
                var r = ParseConcat();
                var o = op;
                left = e => Binary(l(e), r(e), (a, b) => Compare(a, b, o));
            }
            return left;
        }

        private Func<Env, object> ParseConcat()
        {
            var left = ParseAdditive();
            while (Next("&") != null)
            {
                var l = left;
                var r = ParseAdditive();
                left = e => Binary(l(e), r(e), (a, b) => CalcConvert.ToString(a) + CalcConvert.ToString(b));
            }
            return left;
        }

        private Func<Env, object> ParseAdditive()
        {
            var left = ParseTerm();
            string op;
            while ((op = Next("+", "-")) != null)
            {
                var l = left;
                var r = ParseTerm();
                if (op == "+")
                    left = e => Arithmetic(l(e), r(e), (a, b) => a + b);
                else
                    left = e => Arithmetic(l(e), r(e), (a, b) => a - b);
            }
            return left;
        }

        private Func<Env, object> ParseTerm()
        {
            var left = ParsePower();
            string op;
            while ((op = Next("*", "/")) != null)
            {
                var l = left;
                var r = ParsePower();
                if (op == "*")
                    left = e => Arithmetic(l(e), r(e), (a, b) => a * b);
                else
                    left = e => Arithmetic(l(e), r(e), (a, b) => b == 0 ? CalcError.DivideByZero : a / b);
            }
            return left;
        }

        private Func<Env, object> ParsePower()
        {
            var left = ParseUnary();
            while (Next("^") != null)
            {
                var l = left;
                var r = ParseUnary();
                left = e => Arithmetic(l(e), r(e), (a, b) => Math.Pow(a, b));
            }
            return left;
        }

        private Func<Env, object> ParseUnary()
        {
            string op = Next("-", "+");
            if (op == null)
                return ParsePrimary();
            var operand = ParseUnary();
            if (op == "+")
                return operand;
            return e => Arithmetic(0d, operand(e), (a, b) => -b);
        }

        private Func<Env, object> ParsePrimary()
        {
            SkipSpaces();
            if (m_Pos >= m_Text.Length)
                throw Error("missing operand");
            char c = m_Text[m_Pos];
            if (c == '(')
            {
                m_Pos++;
                var inner = ParseComparison();
                if (Next(")") == null)
                    throw Error("missing ')'");
                return inner;
            }
            if (c == '"')
                return ParseString();
            if (char.IsDigit(c) || c == '.')
                return ParseNumber();
            if (char.IsLetter(c) || c == '$' || c == '_')
                return ParseName();
            throw Error("unexpected '" + c + "'");
        }

        private Func<Env, object> ParseString()
        {
            var sb = new StringBuilder();
            m_Pos++;
            while (true)
            {
                if (m_Pos >= m_Text.Length)
                    throw Error("missing '\"'");
                char c = m_Text[m_Pos++];
                if (c == '"')
                {
                    if (m_Pos < m_Text.Length && m_Text[m_Pos] == '"')
                        m_Pos++;
                    else
                        break;
                }
                sb.Append(c);
            }
            string s = sb.ToString();
            return e => s;
        }

        private Func<Env, object> ParseNumber()
        {
            var m = Regex.Match(m_Text.Substring(m_Pos), @"^[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?|^[0-9]+\.");
            if (!m.Success)
                throw Error("bad number");
            m_Pos += m.Length;
            object d = double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            return e => d;
        }

        private string ReadName()
        {
            int start = m_Pos;
            while (m_Pos < m_Text.Length && (char.IsLetterOrDigit(m_Text[m_Pos]) || "_.$".IndexOf(m_Text[m_Pos]) >= 0))
                m_Pos++;
            return m_Text.Substring(start, m_Pos - start);
        }

        private Func<Env, object> ParseName()
        {
            string name = ReadName();
            if (Next("(") != null)
                return ParseCall(name);

            int row, column;
            if (TryParseCell(name, out row, out column))
            {
                if (Next(":") == null)
                    return e => e.Cells(row, column);
                SkipSpaces();
                int row2, column2;
                if (!TryParseCell(ReadName(), out row2, out column2))
                    throw Error("bad range");
                return e => Range(e, Math.Min(row, row2), Math.Min(column, column2), Math.Max(row, row2), Math.Max(column, column2));
            }
            if (string.Equals(name, "TRUE", StringComparison.OrdinalIgnoreCase))
                return e => true;
            if (string.Equals(name, "FALSE", StringComparison.OrdinalIgnoreCase))
                return e => false;
            return e => CalcError.Name;
        }

        private Func<Env, object> ParseCall(string name)
        {
            var args = new List<Func<Env, object>>();
            if (Next(")") == null)
            {
                do
                {
                    SkipSpaces();
                    // an empty argument, as in F(a,,b), is passed as null
                    if (m_Pos < m_Text.Length && (m_Text[m_Pos] == ',' || m_Text[m_Pos] == ')'))
                        args.Add(e => null);
                    else
                        args.Add(ParseComparison());
                }
                while (Next(",") != null);
                if (Next(")") == null)
                    throw Error("missing ')'");
            }
            return e => Call(e, name, args);
        }

        private static bool TryParseCell(string name, out int row, out int column)
        {
            row = column = -1;
            var m = CellRef.Match(name);
            if (!m.Success)
                return false;
            column = 0;
            foreach (char c in m.Groups[1].Value.ToUpperInvariant())
                column = column * 26 + (c - 'A' + 1);
            column--;
            row = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1;
            return row >= 0;
        }

        #endregion

        #region evaluation

        private static object Range(Env e, int row1, int column1, int row2, int column2)
        {
            var values = new object[row2 - row1 + 1, column2 - column1 + 1];
            for (int r = row1; r <= row2; r++)
                for (int c = column1; c <= column2; c++)
                    values[r - row1, c - column1] = e.Cells(r, c);
            return new CalcArray(values);
        }

        /// <summary>An error operand is the result; a value that does not convert gives #VALUE!.</summary>
        private static object Binary(object a, object b, Func<object, object, object> op)
        {
            if (a is CalcError)
                return a;
            if (b is CalcError)
                return b;
            if (a is CalcArray || b is CalcArray)
                return CalcError.Value;
            try
            {
                return op(a, b);
            }
            catch (InvalidCastException)
            {
                return CalcError.Value;
            }
        }

        private static object Arithmetic(object a, object b, Func<double, double, object> op)
        {
            return Binary(a, b, (x, y) => op(CalcConvert.ToDouble(x), CalcConvert.ToDouble(y)));
        }

        private static bool IsNumber(object o)
        {
            return o == null || o is bool || o is DateTime || (o is IConvertible && !(o is string) && !(o is char));
        }

        /// <summary>Numbers compare as numbers, anything else as text ignoring case.</summary>
        private static object Compare(object a, object b, string op)
        {
            int c = IsNumber(a) && IsNumber(b)
                ? CalcConvert.ToDouble(a).CompareTo(CalcConvert.ToDouble(b))
                : string.Compare(CalcConvert.ToString(a), CalcConvert.ToString(b), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return c == 0;
                case "<>": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                default: return c >= 0;
            }
        }

        private static object Call(Env e, string name, List<Func<Env, object>> args)
        {
            FunctionInfo f = e.Functions == null ? null : e.Functions(name);
            if (f == null && !BuiltinFunction.All.TryGetValue(name, out f))
                return CalcError.Name;
            if (args.Count < f.MinArgs || args.Count > f.MaxArgs)
                return CalcError.Value;

            var values = new object[args.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = args[i](e);
                if (values[i] is CalcError && !f.AcceptsError(i))
                    return values[i];
            }
            object result;
            try
            {
                result = f.IsContextSensitive ? f.Evaluate(values, e.Cell) : f.Evaluate(values);
            }
            catch (Exception)
            {
                return CalcError.Value;
            }
            // numbers of other types are handed on as double, as formulas hold them
            if (result is int || result is long || result is float || result is decimal || result is short)
                return Convert.ToDouble(result, CultureInfo.InvariantCulture);
            return result;
        }

        #endregion
    }
}
