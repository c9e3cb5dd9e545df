/*
 * Holds per-item values for one outer field and resolves them on request. The base class answers
 * from a dictionary keyed by item symbol, which the manager fills through AddValue while reading
 * data files. The derived class instead keeps translation tables read from the field's XML
 * definition. At lookup it asks the core server for the item's values of one or two other fields,
 * forms a string pair from them, and returns the output value mapped to that pair. Both classes
 * report failure through the out CoreError rather than by throwing.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.ComponentModel;
using Lanralin;
using Lanralin.Core;
using FensaVio;

namespace Lanralin.Core.OuterFields
{
    class OField
    {
        private FieldInfo m_Field;
        /// <summary>
        /// Maps an item's key symbol to this field's value for that item. It is filled only through
        /// AddValue, where a repeated key overwrites the earlier value.
        /// </summary>
        private Dictionary<string, object> m_Values = new Dictionary<string, object>();
        /// <summary>
        /// Factor the provider applies to Double results before returning them. It stays 1 unless
        /// the definition's Multiplier attribute sets it.
        /// </summary>
        private double m_Multiplier = 1;

        internal OField(FieldInfo fi)
        {
            m_Field = fi;
        }
        internal FieldInfo Field
        {
            get { return m_Field; }
        }

        internal double Multiplier
        {
            get { return m_Multiplier; }
            set { m_Multiplier = value; }
        }

        internal void AddValue(string keysymb, object v)
        {
            // Entries with a null or empty key are dropped, since lookups key by item symbol.
            if (string.IsNullOrEmpty(keysymb))
                return;

            m_Values[keysymb] = v;
        }       

        /// <summary>
        /// Looks the item up by its Symbol. On a miss val is left null and error becomes NotFound,
        /// which the provider returns as the data result.
        /// </summary>
        internal virtual bool TryGetValue(string userId, Item item, Context ctx, out Object val, out CoreError error)
        {
            val = null;
            error = CoreResult.NoError;

            if (m_Values.TryGetValue(item.Symbol, out val))
                return true;

            error = CoreResult.NotFound;
            return false;
        }
    }

    class OuterField : OField
    {
        /// <summary>
        /// One translation table. Symbol and Symbol2 name the source fields whose values form the
        /// key, and each entry maps an (InValue, InValue2) string pair to the converted output
        /// value. Tuple equality compares the strings by value, so keys built from fresh strings at
        /// lookup still match.
        /// </summary>
        private class ORow : Dictionary<Tuple<string, string>, object>
        {
            internal string Symbol;
            internal string Symbol2;

            internal ORow(string s, string s2)
            {
                Symbol = s;
                Symbol2 = s2;
            }
        }

        private List<ORow> m_InFieldsList = new List<ORow>(); 
        internal string InSymbol = string.Empty;
        internal string InSymbol2 = string.Empty;

        internal OuterField(FieldInfo fi) : base(fi) {}

        /// <summary>
        /// Reads each InField child of the field's definition element into a table. A missing
        /// attribute reads as an empty string, so a row without InValue2 gets the key (InValue,
        /// ""). That is the same key TryGetValue builds when the table has no Symbol2.
        /// </summary>
        internal void Load(XmlElement root)
        {
            if (root == null)
                return;

            // OutValue strings are converted to the field's DataType; if conversion throws, the
            // raw string is kept as the value.
            TypeConverter tc = TypeDescriptor.GetConverter(this.Field.DataType);
            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.Name != "InField")
                    continue;

                var el = node as XmlElement;
                if (el == null)
                    continue;

                var symbol = el.GetAttribute("Symbol");
                var symbol2 = el.GetAttribute("Symbol2");
                var orow = new ORow(symbol, symbol2);

                var rows = el.SelectNodes("Row");
                if (rows == null)
                    continue;

                foreach (XmlNode rowNode in rows)
                {
                    var rowElement = rowNode as XmlElement;
                    if (rowElement == null)
                        continue;

                    var inValue = rowElement.GetAttribute("InValue");
                    var inValue2 = rowElement.GetAttribute("InValue2");
                    var outValue = rowElement.GetAttribute("OutValue");
                    object outValObj = outValue;
                    if (tc != null)
                    {
                        try
                        {
                            outValObj = tc.ConvertFromString(outValue);
                        }
                        catch { }
                    }

                    var key = new Tuple<string, string>(inValue, inValue2);
                    // A repeated (InValue, InValue2) pair is logged and then overwritten, so the
                    // last row wins.
                    if (orow.ContainsKey(key))
                        AceLogger.WriteError("OuterField: Field {0} already contains row ({1},{2})", Field.Symbol, inValue, inValue2);
                    orow[key] = outValObj;

                    m_InFieldsList.Add(orow);
                }
            }
        }

        /// <summary>
        /// Tries each table in order and returns the first hit. Example: a table with Symbol rating
        /// and a row InValue A, OutValue 1 makes an item whose rating is A resolve to 1, through
        /// the key (A, "").
        /// </summary>
        internal override bool TryGetValue(string userId, Item item, Context ctx, out Object val, out CoreError error)
        {
            val = null;
            // This stays the result when no table yields a match.
            error = CoreResult.NotAvailable;
            if (item == null)
                return false;

            foreach (var orow in m_InFieldsList)
            {
                if (string.IsNullOrEmpty(orow.Symbol))
                    continue;

                string ctxSymb = ctx == null ? null : ctx.Symbol;

                var odata1 = OuterFieldsProvider.CoreServer.GetData(userId, item.Symbol, orow.Symbol, ctxSymb);
                // The item or source field being unknown to the core server ends the whole lookup
                // with NotFound rather than moving on to the next table.
                if (odata1 == CoreResult.NoItemFound || odata1 == CoreResult.NotFound)
                {
                    error = CoreResult.NotFound;
                    return false;
                }

                Tuple<string, string> key;

                // A null source value cannot form a key, so this table is skipped.
                if (odata1 == null)
                    continue;

                if (!string.IsNullOrEmpty(orow.Symbol2))
                {
                    var odata2 = OuterFieldsProvider.CoreServer.GetData(userId, item.Symbol, orow.Symbol2, ctxSymb);
                    if (odata2 == CoreResult.NoItemFound || odata2 == CoreResult.NotFound)
                    {
                        error = CoreResult.NotFound;
                        return false;
                    }
                    // For the second source, any core error or null skips the table; only the two
                    // not-found results stop the lookup.
                    if (CoreResult.IsCoreError(odata2) || odata2 == null)
                        continue;

                    key = new Tuple<string, string>(odata1.ToString(), odata2.ToString());
                }
                else
                    key = new Tuple<string, string>(odata1.ToString(), string.Empty);

                var retVal = (object)null;
                if (orow.TryGetValue(key, out retVal))
                {
                    val = retVal;
                    error = CoreResult.NoError;
                    return true;
                }


            }

            return false; 
        }
    }
}
