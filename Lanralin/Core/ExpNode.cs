/*
 * Represents a filter expression as a binary tree. Field references and constants sit at the
 * leaves, and operators named by strings sit inside, with unary operators leaving the second
 * operand null. Eval walks the tree, pulling field values from an IExpNodeDataField and returning
 * CoreResult.BadEval when operand types don't fit the operator. ToString turns the tree back into
 * text. The find, set, add and remove methods edit "field op constant" conditions inside and/or
 * chains in place, so callers must keep the returned root. MergeContext pushes a context into each
 * field leaf.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Lanralin.Core
{
    public class ExpNode
    {
        /////////////////// public properties //////////////////////

        public FilterOp Kind { get; set; }
        /// <summary>
        /// Holds a Field for Field nodes, the operator text for Operator nodes and the literal for
        /// Const nodes.
        /// </summary>
        public Object Value { get; set; }
        public ExpNode Operand1 { get; set; }
        public ExpNode Operand2 { get; set; }


        /////////////////// public methods //////////////////////

        public ExpNode(Field f)
        {
            this.Kind = FilterOp.Field;
            this.Value = f;
        }
        /// <summary>
        /// Leave op2 null for the unary operators not and iserr. For in and notin, op2 is a ","
        /// operator node whose two operands are the bounds.
        /// </summary>
        public ExpNode(String Op, ExpNode op1, ExpNode op2 = null)
        {
            this.Kind = FilterOp.Operator;
            this.Value = Op;
            this.Operand1 = op1;
            this.Operand2 = op2;
        }

        public ExpNode(Double d)
        {
            this.Kind = FilterOp.Const;
            this.Value = d;
        }

        public ExpNode(String s)
        {
            this.Kind = FilterOp.Const;
            this.Value = s;
        }

        public ExpNode(DateTime s)
        {
            this.Kind = FilterOp.Const;
            this.Value = s;
        }

        /// <summary>
        /// Values whose static type is object land here, so the node is a constant whatever its
        /// runtime type.
        /// </summary>
        public ExpNode(Object o)
        {
            this.Kind = FilterOp.Const;
            this.Value = o;
        }

        /// <summary>
        /// Compares kind and value, then the operands recursively, skipping the second operand of
        /// unary operators. Any exception, such as one from a null Value or operand, gives false
        /// instead of propagating.
        /// </summary>
        public bool IsEqualSlow(ExpNode node)
        {
            if (node == null)
                return false;
            try
            {
                if (this.Kind != node.Kind || !this.Value.Equals(node.Value))
                    return false;
                if (this.Kind != FilterOp.Operator)
                    return true;
                if (!this.Operand1.IsEqualSlow(node.Operand1))
                    return false;
                if (IsUnary(this.Value.ToString()))
                    return true;

                return this.Operand2.IsEqualSlow(node.Operand2);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public override String ToString()
        {
            String s = "";
            if (this.Value != null)
            {
                // "R" with the invariant culture prints doubles so they parse back to the same
                // value, with '.' as the decimal separator.
                if (this.Value is Double)
                    s = ((Double)this.Value).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                else
                    s = Value.ToString();
            }

            if (this.Kind == FilterOp.Field)
                return s;

            if (this.Kind == FilterOp.Const)
            {
                if (this.Value is String)
                {
                    // Embedded quotes are doubled, matching the lexer's rule for double-quoted
                    // strings, so say "hi" becomes "say ""hi""".
                    s = s.Replace("\"", "\"\"");
                    return "\"" + s + "\"";
                }
                if (this.Value is DateTime)
                {
                    DateTime d = (DateTime)this.Value;
                    // A date part equal to DateTime.MinValue's marks a time-only value, printed as
                    // HH:mm:ss. A value at midnight prints as a date only.
                    if (d.Date == DateTime.MinValue.Date)
                        return d.ToString("HH:mm:ss");
                    if (d.Date == d)
                        return d.ToString("dd/MM/yy");
                    return d.ToString("dd/MM/yy HH:mm:ss");
                }
                return s;
            }

            // OPERATOR
            String sOprd1 = Operand1.ToString();
            // A child operator is wrapped in parentheses when Cluster.Op2HigherPrec returns true
            // for the child's operator against this one.
            if(Operand1.Kind == FilterOp.Operator && Cluster.Op2HigherPrec(Operand1.Value.ToString(), s))
                sOprd1 = "(" + sOprd1 + ")";
            // Unary operators print in prefix form, as in "not x".
            if (Operand2 == null)
                return s + " " + sOprd1;

            String sOprd2 = Operand2.ToString();
            if (Operand2.Kind == FilterOp.Operator && Cluster.Op2HigherPrec(Operand2.Value.ToString(), s))
                sOprd2 = "(" + sOprd2 + ")";

            return sOprd1 + " " + s + " " + sOprd2;
        }


        /// <summary>
        /// Searches an and/or chain, right operand before left, for a condition on the given field.
        /// The condition has the form field op constant, or field in/notin (c1, c2), and the field
        /// is matched by its FullSymbol. On success it returns that node, with op and the constants
        /// in the out parameters; const2 is set only for in/notin. On a null result op may still
        /// hold an operator text, so check the return value first.
        /// </summary>
        public ExpNode FindLastFieldNode(Field field, out String op, out object const1, out object const2)
        {
            op = null;
            const1 = const2 = null;
            if (this.Kind == FilterOp.Field)
                return null;
            if (this.Kind == FilterOp.Const)
                return null;
            Trace.Assert(Kind == FilterOp.Operator);
            op = Value.ToString();
            ExpNode r;
            if(op == "and" || op == "or")
            {
                if ((r = Operand2.FindLastFieldNode(field, out op, out const1, out const2)) != null)
                    return r;
                if ((r = Operand1.FindLastFieldNode(field, out op, out const1, out const2)) != null)
                    return r;
            }
            if (op == "not")
            {
                if ((r = Operand1.FindLastFieldNode(field, out op, out const1, out const2)) != null)
                    return r;
            }
            if (Operand1.Kind != FilterOp.Field)
                return null;
            // The leaf's Value is compared with FullSymbol in its string form.
            if (Operand1.Value == null || Operand1.Value.ToString() != field.FullSymbol) 
                return null;
            if (op == "in" || op == "notin")
            {
                // The range must be a "," node with two constant operands: the lower and the upper
                // bound.
                if (Operand2.Value.ToString() != "," || Operand2.Operand1.Kind != FilterOp.Const || Operand2.Operand2.Kind != FilterOp.Const)
                    return null;
                const1 = Operand2.Operand1.Value;
                const2 = Operand2.Operand2.Value;
                return this;
            }
            // Accepted operators are those made of <, > and = characters plus the listed text
            // operators. Others, such as arithmetic operators, don't count as a field condition.
            if (!Ext.Like(op, @"^([<>=]+|contains|notcontains|like|notlike|beginswith)$"))
                return null;
            if (Operand2 == null || Operand2.Kind != FilterOp.Const)
                return null;
            const1 = Operand2.Value;
            return this;
        }

        /// <summary>
        /// Rewrites this node in place into "field op const1", or for in/notin into "field op
        /// (const1, const2)". The previous operands are dropped.
        /// </summary>
        public void Set2FieldOpConstNode(Field field, String op, object const1, object const2)
        {
            Operand1 = new ExpNode(field);
            Kind = FilterOp.Operator;
            Value = op;
            if (op == "in" || op == "notin")
            {
                // set to ","
                Operand2 = new ExpNode(",", new ExpNode(const1), new ExpNode(const2));
                return;
            }
            if (!Ext.Like(op, @"^([<>=]+|contains|notcontains|like|notlike|beginswith)$"))
                throw new AceException("bad op replacement: "+op);
            Operand2 = new ExpNode(const1);
            return;
        }

        public ExpNode(Field field, String op, object const1, object const2)
        {
            Set2FieldOpConstNode(field, op, const1, const2);
        }
        /// <summary>
        /// Appends a new condition at the bottom of the right spine of an and/or chain. With this =
        /// "a and b" and isOr false, b is replaced by "b and c", giving "a and (b and c)". The
        /// first node on that spine that is not and/or gets wrapped, and the returned node is the
        /// root to keep.
        /// </summary>
        public ExpNode AddFieldOpConstNode(Boolean isOr, Field field, String op, object const1, object const2)
        {
            String x = Value.ToString();
            if (x == "and" || x == "or")
            {
                // again, matches only AND, OR
                Operand2 = Operand2.AddFieldOpConstNode(isOr, field, op, const1, const2);
                return this;
            }
            ExpNode f = new ExpNode(field, op, const1, const2);
            return new ExpNode(isOr ? "or" : "and", this, f);
        }

        /// <summary>
        /// Removes the node that is identical to r by reference, searching only through and, or,
        /// not and iserr nodes. A parent that loses its left operand is replaced by its right one,
        /// so not(r) vanishes entirely. A binary parent that loses its right operand is replaced by
        /// its left one, so removing b from "a and b" returns a. It returns null when the whole
        /// tree is removed.
        /// </summary>
        public ExpNode RemoveNode(ExpNode r)
        {
            if (this == r)
                return null;
            String x = Value.ToString();
            if (x == "and" || x == "or" || x == "not" || x == "iserr")
            {
                Operand1 = Operand1.RemoveNode(r);
                if (Operand2 != null)
                    Operand2 = Operand2.RemoveNode(r);

                if (Operand1 == null)
                    return Operand2;
                if (Operand2 == null && !IsUnary(x))
                    return Operand1;
            }
            return this;
        }

        /// <summary>
        /// Changes the Field objects themselves, so every tree that shares a Field sees the change.
        /// </summary>
        public ExpNode MergeContext(Context context, Boolean add = false)
        {
            if (Kind == FilterOp.Const)
                return this;
            if (Kind == FilterOp.Field)
            {
                Field f = Value as Field;
                if (f == null)
                    return this;
                // A field with a non-empty context gets the merged context, in which the given
                // context's pairs override its own. A field without one gets a copy of the given
                // context only when add is true.
                if (f.Context != null && !f.Context.IsEmpty)
                    f.Context = Context.MergeContexts(f.Context, context);
                else if (add)
                    f.Context = new Context(context);
                return this;
            }
            Trace.Assert(Kind == FilterOp.Operator);

            Operand1 = Operand1.MergeContext(context, add);
            if (Operand2 != null)
                Operand2 = Operand2.MergeContext(context, add);

            return this;
        }

        /// <summary>
        /// Only the listed numeric types convert. Anything else, such as Single, Decimal or a
        /// numeric string, returns null and counts as not a number.
        /// </summary>
        public static Double? GetDouble(Object o)
        {
            if (o is Double)
                return (Double)o;
            if (o is Byte)
                return (Byte)o;
            if (o is Int16)
                return (Int16)o;
            if (o is Int32)
                return (Int32)o;
            if (o is UInt32)
                return (UInt32)o;
            if (o is Int64)
                return (Int64)o;
            if (o is UInt64)
                return (UInt64)o;
            return null;
        }

        public static Boolean IsUnary(String op)
        {
            return op == "not" || op == "iserr";
        }
        // throws AceException
        public object Eval(IExpNodeDataField dataP)
        {
            if (Kind == FilterOp.Field)
                return dataP.GetData(Value as Field);
            if (Kind == FilterOp.Const)
                return Value;
            String op = Value as String;
            if (op == null)
                throw new AceException("badly formed op");

            Object first = Operand1.Eval(dataP);
            // A value for which CoreResult.IsNic is true is passed up unchanged, skipping the
            // operator and the second operand.
            if (CoreResult.IsNic(first))
                return first;
            
            String f1s = first as String;
            if(f1s == null && first != null)
            {
                // For like and notlike, a non-string left value is matched through its text, so a
                // number can be tested against a pattern.
                if (op == "like" || op == "notlike")
                    f1s = first.ToString();
            }

            // A non-Boolean value reads as false.
            Boolean f1b = first is Boolean ? (Boolean)first : false;
            Double? f1d = GetDouble(first);

            DateTime? f1t = first as DateTime?;
            // Time-only values, which the lexer stores on DateTime.MinValue's date, are moved to
            // today so they compare with full timestamps; a constant 08:30:00 becomes today at
            // 08:30. DateTime.MinValue itself is left as it is.
            if (f1t != null && f1t.HasValue && f1t.Value != DateTime.MinValue)
            {
                if (f1t.Value.Date == DateTime.MinValue.Date)
                    f1t = DateTime.Now.Date.Add(f1t.Value.TimeOfDay);
            }
            object second = null, third = null;
            if (Operand2 != null)
            {
                // For in and notin, second takes the lower bound and third the upper bound.
                if (op == "in" || op == "notin")
                {
                    if (Operand2.Kind != FilterOp.Operator || Operand2.Value as String != ",")
                        return CoreResult.BadEval;
                    second = Operand2.Operand1.Eval(dataP);
                    third = Operand2.Operand2.Eval(dataP);
                }
                else
                {
                    // The right side of and is skipped when the left is false, and the right side
                    // of or when the left is true. second then stays null and reads as false, so
                    // the result follows from the left value alone.
                    if ((op == "and" && f1b) || (op == "or" && !f1b) || (op != "and" && op != "or"))
                    second = Operand2.Eval(dataP);
                }
            }

            String s2s = second as String;
            Double? s2d = GetDouble(second);
            Boolean s2b = second is Boolean ? (Boolean)second : false;

            DateTime? s2t = second as DateTime?;
            if (s2t != null && s2t.HasValue && s2t.Value != DateTime.MinValue)
            {
                if (s2t.Value.Date == DateTime.MinValue.Date)
                    s2t = DateTime.Now.Date.Add(s2t.Value.TimeOfDay);
            }

            String s3s = third as String;
            Double? s3d = third as Double?;
            DateTime? s3t = third as DateTime?;
            // The upper bound converts to a number only from Double, Int32 and Int16, unlike
            // second, which goes through GetDouble.
            if (s3d == null && third is Int32?)
                s3d = (Int32?)third;
            if (s3d == null && third is Int16)
                s3d = (Int16)third;

            // The sign of cmp gives the order of left against right: negative, zero or positive.
            double cmp = 0;
            switch (op)
            {
                case "*":
                case "+":
                case "-":
                case "**":
                case "/":
                    // Unary minus has no second operand, so only unary "-" accepts a null s2d.
                    if (f1d == null || (s2d == null && (op != "-" || Operand2 != null)))
                        return CoreResult.BadEval;   // not applicable
                    break;

                case "and":
                case "or":
                case "not":
                    // A left operand that is not Boolean gives BadEval. A right operand skipped by
                    // short-circuiting is null and is accepted.
                    if (!(first is Boolean))
                        return CoreResult.BadEval;
                    if (op != "not" && second != null && !(second is Boolean))
                        return CoreResult.BadEval;
                    break;
                // first = f1
                // second = s2 or third = s3

                // for most next ops, the cmp evaluation is the same
                case ">":
                case "<":
                case ">=":
                case "<=":
                case "=":
                case "<>":
                case "in":
                case "notin":
                    // The cases are tried in order, and the first one that fits sets cmp.
                    if (f1d == null && f1s == null && f1t == null)
                        return CoreResult.BadEval;   // can't calculate anyway
                    // An empty string on the right acts as zero against a number and as
                    // DateTime.MinValue against a date. So 5 > "" gives cmp = 5 and true, and 0 =
                    // "" gives true. An empty string on the left mirrors this.
                    if (f1d != null && s2s == "")
                    { cmp = (Double)f1d; break; }
                    if (f1t != null && s2s == "")
                    { cmp = ((DateTime)f1t - DateTime.MinValue).TotalMilliseconds; break; }
                    if (s2d != null && f1s == "")
                    { cmp = -(Double)s2d; break; }
                    if (s2t != null && f1s == "")
                    { cmp = (DateTime.MinValue - (DateTime)s2t).TotalMilliseconds; break; }
                    if (f1d != null && s2d != null)
                    {
                        cmp = (Double)f1d - (Double)s2d;
                        // Differences below 1e-12 count as equal, so 0.1 + 0.2 = 0.3 holds
                        // although the two doubles differ by about 5.6e-17.
                        if (Math.Abs(cmp) < 1e-12)
                            cmp = 0;
                        break;
                    }
                    if (f1t != null && s2t != null)
                    {
                        cmp = ((DateTime)f1t - (DateTime)s2t).TotalMilliseconds;
                        break;
                    }
                    if (f1s != null && s2s != null)
                    {
                        // A comparer the data source supplies for the field takes priority;
                        // without one, strings compare case-insensitively.
                        IComparer comparer = null;
                        if (Operand1.Kind == FilterOp.Field && Operand1.Value != null)
                            comparer = dataP.GetComparer(Operand1.Value.ToString());
                        if(comparer != null)
                            cmp = comparer.Compare(f1s, s2s);    // strings are comparable -  do string cmp
                        else
                            cmp = String.Compare(f1s, s2s, true);    // strings are comparable -  do string cmp
                        break;
                    }
                    // Mixed kinds, such as a number against a non-empty string, cannot be ordered.
                    return CoreResult.BadEval;

                case "like":
                case "notlike":
                case "beginswith":
                case "contains":
                case "notcontains":
                    // The text operators need both operands as strings, after the like/notlike
                    // conversion above.
                    if (f1s == null || s2s == null)
                        return CoreResult.BadEval;
                    break;
            }

            switch (op)
            {
                case "-":
                    // Unary minus has no second operand.
                    if (second == null)
                        return -f1d;
                    return f1d - s2d;

                case "+":
                    return f1d + s2d;

                case "*":
                    return f1d * s2d;

                case "**":
                    return Math.Pow((double)f1d, (double)s2d);

                case "/":
                    // Division by zero gives BadEval instead of infinity.
                    if (s2d != 0)
                        return f1d / s2d;
                    return CoreResult.BadEval;

                case "and":
                    return f1b && s2b;

                case "or":
                    return f1b || s2b;

                case "not":
                    return !f1b;

                case "iserr":
                    return CoreResult.IsCoreError(first);

                case ">":
                    return cmp > 0;

                case "<":
                    return cmp < 0;

                case ">=":
                    return cmp >= 0;

                case "<=":
                    return cmp <= 0;

                case "=":
                    return cmp == 0;

                case "<>":
                    return cmp != 0;

                case "in":
                case "notin":
                    // Both bounds are inclusive, and for in a value below the lower bound fails at
                    // once. For 5 in (1, 10), cmp = 4 and cmp2 = -5, so the result is true; for 0,
                    // cmp = -1 and the result is false.
                    if (op == "in" && cmp < 0)
                        return false;
                    double cmp2 = 0;
                    // An empty upper bound leaves the range open above. Against a number cmp2
                    // becomes -1, and against a date it is measured from DateTime.MaxValue, which
                    // gives zero or less.
                    if (f1d != null && s3s == "")
                        cmp2 = -1;
                    else if (f1t != null && s3s == "")
                        cmp2 = ((DateTime)f1t - DateTime.MaxValue).TotalMilliseconds;
                    else if (s3d != null && f1s == "")
                        cmp2 = -(Double)s3d;
                    else if (s3t != null && f1s == "")
                        cmp2 = (DateTime.MinValue - (DateTime)s3t).TotalMilliseconds;
                    else if (f1d != null && s3d != null)
                        cmp2 = (Double)f1d - (Double)s3d;
                    else if (f1t != null && s3t != null)
                        cmp2 = ((DateTime)f1t - (DateTime)s3t).TotalMilliseconds;
                    else if (f1s != null && s3s != null)
                    {
                        IComparer comparer = null;
                        if (Operand1.Kind == FilterOp.Field && Operand1.Value != null)
                            comparer = dataP.GetComparer(Operand1.Value.ToString());
                        if (comparer != null)
                            cmp2 = comparer.Compare(f1s, s3s);    // strings are comparable -  do string cmp
                        else
                            cmp2 = String.Compare(f1s, s3s, true);    // strings are comparable -  do string cmp
                    }
                    else
                        return CoreResult.BadEval;
                    if (op == "in")
                        return cmp2 <= 0;
                    else if (op == "notin")
                        return cmp < 0 || cmp2 > 0;

                    return CoreResult.BadEval;
                   
                case "like":
                    return Ext.Like(f1s, s2s);

                case "notlike":
                    return !Ext.Like(f1s, s2s);

                case "contains":
                    return Ext.Contains(f1s, s2s, StringComparison.OrdinalIgnoreCase);

                case "notcontains":
                    return !Ext.Contains(f1s, s2s, StringComparison.OrdinalIgnoreCase);

                case "beginswith":
                    // beginswith ignores case, like contains.
                    return f1s.StartsWith(s2s, StringComparison.OrdinalIgnoreCase);

                default:
                    return CoreResult.BadEval;    // bad op already checked
            }
        }

    }
}
