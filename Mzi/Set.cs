using System.Collections.Generic;

namespace Solvelin.Ace
{
  /// <summary>
  /// A collection holding each value once.
  /// </summary>
  public class Set<T> : HashSet<T>
  {
  }
}
