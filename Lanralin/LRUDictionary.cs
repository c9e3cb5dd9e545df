/*
 * Caches key-value pairs up to a capacity and evicts the least recently used ones in batches.
 * Values live in m_CacheData. m_LRUList orders keys from most to least recently used, and
 * m_NodeToLRUList maps each key to its list node so a key can be moved without searching. Reads
 * and re-adds of an existing key move that key to the front, and eviction takes keys from the
 * back. A negative capacity turns off ordering and eviction, leaving a locked dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lanralin
{
    public class LRUDictionary<Tkey, TValue>
    {
        public int MaxCapacity { get; private set; }
        public int CapacityDiff { get; private set; }
        /// <summary>
        /// Receives the dictionary, key and value of each entry evicted by RemoveLast, but not of
        /// entries removed through Remove or Clear.
        /// </summary>
        protected LRUERemoveItemCallback AutoRemoveItemCallback;
        private bool m_UseLRU;

        public delegate void LRUERemoveItemCallback(object LRUDic, Tkey key,TValue value);
        public LRUDictionary()
            : this(1000, 100, null)
        {
        }
        public LRUDictionary(int maxCapacity, int capacityDiff)
            : this(maxCapacity, capacityDiff, null)
        {
        }

        private Dictionary<Tkey, TValue> m_CacheData = new Dictionary<Tkey, TValue>();
        private LinkedList<Tkey> m_LRUList = new LinkedList<Tkey>();
        private Dictionary<Tkey, LinkedListNode<Tkey>> m_NodeToLRUList = new Dictionary<Tkey, LinkedListNode<Tkey>>();
        /// <summary>
        /// A nonnegative capacity is raised to at least 10, so only a negative one disables LRU. A
        /// batch size above the capacity becomes a tenth of it, and the batch is at least 1: (5,
        /// 50) gives capacity 10 and batch 1, while the default (1000, 100) stays as is. The batch
        /// never exceeds the capacity, so an eviction pass cannot run out of entries.
        /// </summary>
        public LRUDictionary(int maxCapacity, int capacityDiff, LRUERemoveItemCallback callback)
        {
            AutoRemoveItemCallback = callback;

            if (maxCapacity < 0)
            {
                this.MaxCapacity = -1;
                this.CapacityDiff = -1;
            }
            else
            {
                this.MaxCapacity = Math.Max(10, maxCapacity);
                if (capacityDiff > MaxCapacity)
                    capacityDiff = MaxCapacity / 10;
                this.CapacityDiff = Math.Max(1, capacityDiff);
            }

            m_UseLRU = MaxCapacity > 0;
        }
        private void OnAutoItemRemove(Tkey key, TValue value)
        {
            if (AutoRemoveItemCallback != null)
                AutoRemoveItemCallback(this, key, value);
        }
        public TValue this[Tkey key]
        {
            get
            {
                // A missing key returns the default value without adding anything; a hit moves the
                // key to the front.
                TValue v;
                if (!TryGetValue(key, out v))
                    return default(TValue);

                return v;
            }
            set
            {
                lock (this)
                {
                    // Add keeps the old value for an existing key and only promotes it, so the
                    // assignment that follows replaces the value.
                    this.Add(key, value);
                    m_CacheData[key] = value;
                }
            }
        }
        public Dictionary<Tkey, TValue>.KeyCollection Keys
        {
            get
            {
                lock (this)
                {
                    // The returned collection is the inner dictionary's live view, so it reflects
                    // later changes.
                    return m_CacheData.Keys;
                }
            }
        }
        public Dictionary<Tkey, TValue>.ValueCollection Values
        {
            get
            {
                lock (this)
                {
                    return m_CacheData.Values;
                }
            }
        }
        public bool TryGetValue(Tkey key, out TValue value)
        {
            lock (this)
            {
                if (!m_CacheData.TryGetValue(key, out value))
                    return false;

                UpdateNodePriority(key);

                return true;
            }
        }
        public void Add(Tkey key, TValue value)
        {
            lock (this)
            {
                if (m_CacheData.ContainsKey(key))
                {
                    UpdateNodePriority(key);
                    return;
                }

                // At capacity, a whole batch is evicted before inserting. With capacity 10 and
                // batch 3, adding an eleventh key drops the 3 oldest entries and leaves 8.
                // Callbacks for these evictions run while this lock is still held.
                if (m_UseLRU && Count >= MaxCapacity)
                {
                    for (int i = 0; i < this.CapacityDiff; i++)
                        RemoveLast();
                }

                AddFirstNode(key);
                m_CacheData.Add(key, value);
            }
        }

        public void Remove(Tkey key)
        {
            lock (this)
            {
                // A missing key leaves both structures unchanged.
                m_CacheData.Remove(key);
                RemoveNode(key);
            }
        }

        public void Clear()
        {
            lock (this)
            {
                ClearNodes();
                m_CacheData.Clear();
            }
        }
        public void RemoveLast()
        {
            bool boRemove = false;
            Tkey key = default(Tkey);
            TValue value = default(TValue);
            lock (this)
            {
                if (!m_UseLRU)
                    return;

                key = RemoveLastNode();

                value = m_CacheData[key];
                boRemove = m_CacheData.Remove(key);
            }

            // When RemoveLast is called directly, the callback runs after the lock is released;
            // the cache must hold at least one entry.
            if (boRemove)
                OnAutoItemRemove(key, value);
        }

        private void AddFirstNode(Tkey key)
        {
            if (!m_UseLRU)
                return;

            m_NodeToLRUList.Add(key, m_LRUList.AddFirst(key));
        }

        private void RemoveNode(Tkey key)
        {
            if (!m_UseLRU)
                return;

            LinkedListNode<Tkey> node;
            if (m_NodeToLRUList.TryGetValue(key, out node))
            {
                m_LRUList.Remove(node);
                m_NodeToLRUList.Remove(key);
            }
            else
                m_LRUList.Remove(key);
        }

        private void UpdateNodePriority(Tkey key)
        {
            if (!m_UseLRU)
                return;

            // A lone entry is already first, so moving it is skipped.
            if (this.Count == 1)    //This is first node, Needn't update
                return;

            // The key is unlinked before being re-added, because AddFirstNode uses Dictionary.Add,
            // which throws for a key that is still mapped.
            RemoveNode(key);
            AddFirstNode(key);
        }

        private void ClearNodes()
        {
            m_LRUList.Clear();
            m_NodeToLRUList.Clear();
        }

        private Tkey RemoveLastNode()
        {
            Trace.Assert(m_UseLRU);

            // The last node is the least recently used key.
            Tkey key = m_LRUList.Last.Value;
            m_LRUList.RemoveLast();
            m_NodeToLRUList.Remove(key);

            return key;
        }

        public int Count
        {
            get
            {
                lock (this)
                {
                    return m_CacheData.Count;
                }
            }
        }
    }
}
