/*
 * Dictionary addressed by two keys. Each call wraps the two keys into a Pair used as the key of an
 * inner Dictionary, so lookups rely on Pair's equality and hashing. Keys and Values return the
 * inner collections as live views, not copies.
 */
using System.Collections.Generic;


namespace Solvelin.Ace
{
  public class PairDictionary<TKey1, TKey2, TValue>
  {
    #region Data Members

    Dictionary<Pair<TKey1, TKey2>, TValue>
      m_BaseDictionary;

    #endregion //--------------------- DATA MEMBERS


    #region Construction/Destruction

    public PairDictionary()
    {
      m_BaseDictionary = new Dictionary<Pair<TKey1, TKey2>, TValue>();
    }

    #endregion //------------CONSTRUCTION/DESTRUCTION

    #region Methods

    public bool ContainsKey(TKey1 key1, TKey2 key2)
    {
      return m_BaseDictionary.ContainsKey(new Pair<TKey1, TKey2>(key1, key2));
    }

    /// <summary>
    /// Throws on a duplicate pair, as Dictionary.Add does. The indexer setter overwrites instead.
    /// </summary>
    public void Add(TKey1 key1, TKey2 key2, TValue value)
    {
      Pair<TKey1, TKey2> p = new Pair<TKey1, TKey2>(key1, key2);

      m_BaseDictionary.Add(p, value);
    }

    public void Clear()
    {
      if (m_BaseDictionary != null)
      {
        m_BaseDictionary.Clear();
      }
    }

    #endregion  //------------------------- METHODS


    #region Indexers

    public TValue this[TKey1 key1, TKey2 key2]
    {
      get
      {
        // A missing pair throws KeyNotFoundException. TryGetValue avoids the exception.
        return m_BaseDictionary[new Pair<TKey1, TKey2>(key1, key2)];
      }
      set
      {
        m_BaseDictionary[new Pair<TKey1, TKey2>(key1, key2)] = value;
      }
    }

    #endregion

    public Dictionary<Pair<TKey1, TKey2>, TValue>.KeyCollection Keys
    {
      get
      {
        return m_BaseDictionary.Keys;
      }
    }

    public Dictionary<Pair<TKey1, TKey2>, TValue>.ValueCollection Values
    {
      get
      {
        return m_BaseDictionary.Values;
      }
    }

    /// <summary>
    /// Returns false when the pair was not present.
    /// </summary>
    public bool Remove(TKey1 key1, TKey2 key2)
    {
      if (m_BaseDictionary == null)
      {
        return false;
      }

      return m_BaseDictionary.Remove(new Pair<TKey1, TKey2>(key1, key2));
    }

    /// <summary>
    /// Takes an already built pair, such as one from Keys. Removing entries while enumerating Keys
    /// invalidates that enumeration.
    /// </summary>
    public void Remove(Pair<TKey1, TKey2> key)
    {
      if (m_BaseDictionary != null)
      {
        m_BaseDictionary.Remove(key);
      }
    }

    public bool TryGetValue(TKey1 key1, TKey2 key2, out TValue value)
    {
      return m_BaseDictionary.TryGetValue(new Pair<TKey1, TKey2>(key1, key2), out value);
    }

  }
}
