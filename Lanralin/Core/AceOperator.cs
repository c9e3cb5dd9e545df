/*
 * Defines a fixed set of comparison operators: six simple comparisons in List and two range tests
 * in ListEx. Each operator carries its enum kind, a Hebrew display name and a sign. The static
 * constructor indexes both arrays into three lookup tables, so Parse and TryParse accept any of
 * the three spellings and return the shared instance.
 */
using System;
using System.Collections.Generic;

namespace Lanralin.Core
{
    public class AceOperator
    {
        public static AceOperator[] List =
        {
            new AceOperator(AceOperatorKind.Bigger, "גדול מ", ">"),
            new AceOperator(AceOperatorKind.Less, "קטן מ", "<"),
            new AceOperator(AceOperatorKind.Equal, "שווה ל", "="),
            new AceOperator(AceOperatorKind.NotEqual, "שונה מ", "<>"),
            new AceOperator(AceOperatorKind.BiggerOrEqual, "גדול שווה ל", ">="),
            new AceOperator(AceOperatorKind.LessOrEqual, "קטן שווה ל", "<="),
        };
        public static AceOperator[] ListEx =
        {
            new AceOperator(AceOperatorKind.Range, "בתחום של", "[]"),
            new AceOperator(AceOperatorKind.NotInRange, "מחוץ לתחום של", "]["),
        };
        /// <summary>
        /// Keyed by enum name, by sign and by Hebrew name. They use the default comparer, so
        /// lookups are case-sensitive and need the exact text.
        /// </summary>
        static Dictionary<String, AceOperator> FromEnumDic;
        static Dictionary<String, AceOperator> FromSignDic;
        static Dictionary<String, AceOperator> FromHebDic;
        static AceOperator()
        {
            FromEnumDic = new Dictionary<string, AceOperator>();
            FromSignDic = new Dictionary<string, AceOperator>();
            FromHebDic = new Dictionary<string, AceOperator>();
            
            // The same dictionaries index both arrays. If any enum name, sign or Hebrew name
            // repeats across List and ListEx, Add throws and type initialization fails.
            SetCache(List);
            SetCache(ListEx);
        }
        static void SetCache(AceOperator[] list)
        {
            foreach (AceOperator op in list)
            {
                FromEnumDic.Add(op.Val.ToString(), op);
                FromSignDic.Add(op.Sign, op);
                FromHebDic.Add(op.HebName, op);
            }
        }
        /// <summary>
        /// Tries the enum name first, then the sign, then the Hebrew name. For example, "&gt;="
        /// misses the enum table and is found in the sign table as BiggerOrEqual. A null s makes
        /// TryGetValue throw ArgumentNullException.
        /// </summary>
        public static bool TryParse(String s, out AceOperator op)
        {
            return
                FromEnumDic.TryGetValue(s, out op)||
                FromSignDic.TryGetValue(s, out op)||
                FromHebDic.TryGetValue(s, out op);
        }
        public static AceOperator Parse(String s)
        {
            AceOperator op;
            if (!TryParse(s, out op)) throw new AceException("Bad AceOperator value: " + s);
            return op;
        }
        
        /// <summary>
        /// Only the static arrays call this, so each kind has exactly one instance and parsing the
        /// same text twice yields the same object.
        /// </summary>
        private AceOperator(AceOperatorKind opVal, String opHebName, String sign)
        {
            Val = opVal;
            HebName = opHebName;
            Sign = sign;
        }
        public AceOperatorKind Val { get; private set; }
        public String HebName { get; private set; }
        public String Sign { get; private set; }
        
        /// <summary>
        /// Returns the enum name, which TryParse checks first, so the output parses back to the
        /// same instance.
        /// </summary>
        public override String ToString()
        {
            return Val.ToString();
        }
    }
}
