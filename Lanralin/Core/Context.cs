/*
 * Keeps a set of key:value pairs in two forms held in step: a symbol string such as "{a:1,b:2}"
 * and a case-insensitive dictionary. Constructing parses the symbol into the dictionary, and each
 * indexer write rebuilds the symbol from the dictionary. MergeContexts lays one context's pairs
 * over another's, and Equals and GetHashCode compare by pairs, not by text.
 * ExpNodeClasterDataField is the source that expression evaluation asks for field values, and it
 * chooses which context goes to the core for each field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    public class ExpNodeClasterDataField : IExpNodeDataField
    {
        ICoreBase m_Core;
        Item m_Item;
        String m_UserId;
        Context m_Context;

        public ExpNodeClasterDataField(ICoreBase core, String userId, Item item, Context context)
        {
            m_Core = core;
            m_UserId = userId;
            m_Item = item;
            m_Context = context;
        }
        public ExpNodeClasterDataField(ICoreBase core, String userId, Item item)
            : this(core, userId, item, null)
        {
        }

        /// <summary>
        /// The context is picked by priority: the field's own context, else the item's, else the
        /// one given to the constructor, which may be null.
        /// </summary>
        public object GetData(Field field)
        {
            Context context = m_Context;
            if (field != null && field.Context != null)
                context = field.Context;
            else if (m_Item != null && m_Item.Context != null)
                context = m_Item.Context;

            return m_Core.GetData(m_UserId, m_Item, field, context);
        }

        public System.Collections.IComparer GetComparer(String field)
        {
            // The argument is a field's text form; ExpNode.Eval uses the returned comparer for
            // string comparisons and falls back to case-insensitive comparison when it gets null.
            return Cluster.SortItem.GetFieldComparer(field);
        }

    }


    [DataContract(Namespace = "")]
    public class Context : CoreStringObject
    {
        [DataMember]
        public System.Collections.Concurrent.ConcurrentDictionary<String, String> Values = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Context(String symbol) : base(symbol)
        {
            SetValuesFromSymbol();
        }
        /// <summary>
        /// Copies by reparsing the source's symbol, so the new instance gets its own dictionary.
        /// </summary>
        public Context(Context context)
           : this(context.m_Symbol)
        {
        }

        public String this[String key]
        {
            get
            {
                String value;
                if (!Values.TryGetValue(key, out value))
                    return null;
                return value;
            }
            set
            {
                if (key == null)
                    throw new AceException("Context [] -> key is null value="+value);
                Values[key] = value;
                // The symbol is rebuilt after every write so that it keeps matching the
                // dictionary.
                m_Symbol = GetSymbolFromValues();
            }
        }

        void SetValuesFromSymbol()
        {
            Values.Clear();
            if (String.IsNullOrEmpty(m_Symbol))
                return;

            // Strips one pair of enclosing braces, so " {a:1, b:2}" becomes "a:1, b:2".
            m_Symbol = m_Symbol.ReplaceRx(@"^\s*\{(.*)\s*\}$", "$1");

            // A symbol with no colon is a bare value stored under "account": "X1" gives
            // Values["account"] = "X1", and the symbol becomes "account:X1".
            if (!m_Symbol.Contains(":"))
            {
                Values["account"] = m_Symbol;
                m_Symbol = GetSymbolFromValues();
                return;
            }

            // Each comma part must be a single key:value with no inner spaces. A malformed part
            // such as "a:b:c" is logged and skipped, and the rest are kept. On this path the
            // symbol keeps its brace-stripped text and is not rebuilt.
            foreach (string part in m_Symbol.Split(','))
            {
                if (!Ext.Like(part, @"^\s*([^\s:]+)\s*:\s*([^\s:]+)\s*$"))
                {
                    Logger.WriteWarning("bad context {0} part {1}", m_Symbol, part);
                    continue;
                }
                String key = Ext.D1;
                String value = Ext.D2;
                Values[key] = value;
            }
        }

        String GetSymbolFromValues()
        {
            if (Values == null)
                return null;

            StringBuilder b = new StringBuilder();
            foreach (var kv in Values)
            {
                // Pairs with an empty key or value stay in the dictionary but are left out of the
                // symbol. Pair order follows the dictionary's enumeration order.
                if (kv.Key == "" || kv.Value == "")
                    continue;
                if (b.Length > 0)
                    b.Append(",");
                b.Append(kv.Key + ":" + kv.Value);
            }
            return b.ToString();
        }

        /// <summary>
        /// Pairs of c2 override those of c1 with the same key, compared case-insensitively, so
        /// "a:1,b:2" merged with "B:3" gives a=1 and b=3. A null side counts as empty, and null is
        /// returned only when both are null.
        /// </summary>
        public static Context MergeContexts(String c1, String c2)
        {
            if (c1 == null && c2 == null)
                return null;
            Context f = new Context(c1 ?? "");
            foreach (var kv in new Context(c2 ?? "").Values)
                f[kv.Key] = kv.Value;
            return f;
        }

        public static Context MergeContexts(Context c1, Context c2)
        {
            return MergeContexts(c1 != null ? c1.ToString() : null, c2 != null ? c2.ToString() : null);
        }

        /// <summary>
        /// Two contexts are equal when they hold the same keys, matched case-insensitively through
        /// the dictionary, with values equal by ordinal comparison. Symbol text and pair order
        /// don't matter.
        /// </summary>
        public override bool Equals(object obj)
        {
            Context x = obj as Context;
            if (x == null)
                return false;
            if (Values.Count != x.Values.Count)
                return false;
            foreach (var kv in Values)
            {
                String v2;
                if (!x.Values.TryGetValue(kv.Key, out v2))
                    return false;
                if (v2 != kv.Value)
                    return false;
            }
            return true;
        }
        public override int GetHashCode()
        {
            // XOR of the per-pair hashes gives the same result whatever the enumeration order.
            int h = 0;
            foreach (var kv in Values)
                h ^= kv.Key.GetHashCode() ^ kv.Value.GetHashCode();
            return h;
        }
    }
}
