/*
 * A dictionary keyed by a pair of values, stored as one Tuple key so lookups rely on Tuple's
 * structural equality of both parts. Each operation maps onto the inner Dictionary, plus SubSet,
 * which gathers every entry sharing a given first key.
 */
using System;
using System.Collections.Generic;

namespace Lanralin
{
    public class PairDict<TKey1, TKey2, TValue>
    {
        private Dictionary<Tuple<TKey1, TKey2>, TValue> m_BaseDictionary;

        public PairDict()
        {
            m_BaseDictionary = new Dictionary<Tuple<TKey1, TKey2>, TValue>();
        }

        public bool ContainsKey(TKey1 key1, TKey2 key2)
        {
            Tuple<TKey1, TKey2> key = new Tuple<TKey1, TKey2>(key1, key2);
            return m_BaseDictionary.ContainsKey(key);
        }

        public void Add(TKey1 key1, TKey2 key2, TValue value)
        {
            Tuple<TKey1, TKey2> key = new Tuple<TKey1, TKey2>(key1, key2);
            // Like Dictionary.Add, this throws on a pair that is already present; the indexer
            // setter overwrites instead.
            m_BaseDictionary.Add(key, value);
        }

        public void Clear()
        {
            if (m_BaseDictionary != null)
            {
                m_BaseDictionary.Clear();
            }
        }

        public TValue this[TKey1 key1, TKey2 key2]
        {
            get
            {
                // Throws KeyNotFoundException for a missing pair; TryGetValue is the lookup that
                // does not throw.
                return m_BaseDictionary[new Tuple<TKey1, TKey2>(key1, key2)];
            }
            set
            {
                TKey2 key = key2;
                m_BaseDictionary[new Tuple<TKey1, TKey2>(key1, key)] = value;
            }
        }

        /// <summary>
        /// Live views of the inner dictionary, with keys returned as Tuples.
        /// </summary>
        public Dictionary<Tuple<TKey1, TKey2>, TValue>.KeyCollection Keys => m_BaseDictionary.Keys;

        public Dictionary<Tuple<TKey1, TKey2>, TValue>.ValueCollection Values => m_BaseDictionary.Values;

        public bool Remove(TKey1 key1, TKey2 key2)
        {
            return m_BaseDictionary != null && m_BaseDictionary.Remove(new Tuple<TKey1, TKey2>(key1, key2));
        }

        public void Remove(Tuple<TKey1, TKey2> key)
        {
            if (m_BaseDictionary != null)
            {
                m_BaseDictionary.Remove(key);
            }
        }

        public bool TryGetValue(TKey1 key1, TKey2 key2, out TValue value)
        {
            return m_BaseDictionary.TryGetValue(new Tuple<TKey1, TKey2>(key1, key2), out value);
        }

        public Dictionary<TKey2, TValue> SubSet(TKey1 key1)
        {
            Dictionary<TKey2, TValue> dictionary = new Dictionary<TKey2, TValue>();
            // Scans every key, so the cost grows with the whole dictionary, not the subset; Equals
            // is called on key1, so key1 must not be null when TKey1 is a reference type.
            foreach (Tuple<TKey1, TKey2> key in this.Keys)
            {
                if (key1.Equals(key.Item1))
                {
                    // Pairs are unique, so each Item2 appears only once for a given Item1 and this
                    // Add cannot meet a duplicate.
                    dictionary.Add(key.Item2, m_BaseDictionary[key]);
                }
            }
            return dictionary;
        }
    }
}
