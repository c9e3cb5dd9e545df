/*
 * Holds two values as one immutable key whose equality and hash code combine the default comparer
 * of each part, so two pairs with equal parts match as dictionary keys or set members.
 */
using System.Collections.Generic;

namespace Solvelin.Ace
{
  /// <summary>
  /// Two values compared and hashed together, so a pair can be a dictionary key.
  /// </summary>
  public struct Pair<TFirst, TSecond>
  {
    private readonly TFirst m_First;
    private readonly TSecond m_Second;

    public Pair(TFirst first, TSecond second)
    {
      m_First = first;
      m_Second = second;
    }

    public TFirst First
    {
      get { return m_First; }
    }

    public TSecond Second
    {
      get { return m_Second; }
    }

    public override bool Equals(object obj)
    {
      if (!(obj is Pair<TFirst, TSecond>))
        return false;
      Pair<TFirst, TSecond> p = (Pair<TFirst, TSecond>)obj;
      return EqualityComparer<TFirst>.Default.Equals(m_First, p.m_First)
        && EqualityComparer<TSecond>.Default.Equals(m_Second, p.m_Second);
    }

    public override int GetHashCode()
    {
      // Multiplying the first hash by 31 makes swapped pairs usually hash apart: part hashes 2 and
      // 5 give 2*31+5 = 67, while 5 and 2 give 157.
      return EqualityComparer<TFirst>.Default.GetHashCode(m_First) * 31
        + EqualityComparer<TSecond>.Default.GetHashCode(m_Second);
    }
  }
}
