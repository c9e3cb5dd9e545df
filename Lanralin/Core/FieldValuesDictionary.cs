/*
 * Stores values in three levels: field symbol, then context id, then item. Field symbols are kept
 * lowercased so lookups ignore their case, while context ids and items match exactly. Each
 * overload builds on the previous one and returns false or null when any level is missing.
 */
using System;
using System.Collections.Generic;

namespace Lanralin.Core
{
    public class FieldValuesDictionary : Dictionary<string, Dictionary<string, Dictionary<Item, object>>>
    {
        public bool TryGetValue(string fieldSymbol, out Dictionary<string, Dictionary<Item, object>> values)
        {
            // Lowercasing here matches how SetValue stores keys; a null symbol throws instead of
            // returning false.
            return base.TryGetValue(fieldSymbol.ToLower(), out values);
        }
        public bool TryGetValue(string fieldSymbol, string contextId, out Dictionary<Item, object> values)
        {
            values = null;
            if (!TryGetValue(fieldSymbol, out var fieldValues) || fieldValues == null) { return false; }
            if (!fieldValues.TryGetValue(contextId, out values) || values == null) { return false; }
            return true;
        }
        public ICollection<Item> GetItems(string fieldSymbol, string contextId)
        {
            if (!TryGetValue(fieldSymbol, contextId, out var values) || values == null) { return null; }
            // Returns the live key collection, so later SetValue or Remove calls for this field
            // and context show through it.
            return values.Keys;
        }
        public bool TryGetValue(string fieldSymbol, string contextId, Item item, out object value)
        {
            value = null;
            if (!TryGetValue(fieldSymbol, contextId, out var values) || values == null) { return false; }
            return values.TryGetValue(item, out value);
        }
        public void SetValue(string fieldSymbol, string contextId, Item item, object value)
        {
            fieldSymbol = fieldSymbol.ToLower();
            // Missing levels are created on demand, so a value can be set without prior setup.
            if (!ContainsKey(fieldSymbol)) { this[fieldSymbol] = new Dictionary<string, Dictionary<Item, object>>(); }
            if (!this[fieldSymbol].ContainsKey(contextId)) { this[fieldSymbol][contextId] = new Dictionary<Item, object>(); }
            this[fieldSymbol][contextId][item] = value;
        }
        public bool Remove(string fieldSymbol, string contextId, Item item)
        {
            // Only the item entry is removed; emptied inner dictionaries stay in place.
            if (!TryGetValue(fieldSymbol, contextId, out var values) || values == null) { return false; }
            return values.Remove(item);
        }
    }
}
