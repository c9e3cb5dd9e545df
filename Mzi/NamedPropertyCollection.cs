/*
 * Ordered list of named properties with lookup by name and an item-by-item clone.
 */
using System;

namespace Solvelin.Ace
{
  public class NamedPropertyCollection : AnonymousAceCollection<NamedProperty>,
    ICloneable
  {
    public NamedPropertyCollection()
    {

    }


    /// <summary>
    /// Matching here is case-sensitive and stops at the first match. An unknown name is ignored and
    /// nothing is added.
    /// </summary>
    public void SetValue(string propertyName, object value)
    {
      foreach (NamedProperty np in this)
      {
        if (np.Name == propertyName)
        {
          np.Value = value;
          return;
        }
      }
    }

    /// <summary>
    /// Case-insensitive, unlike SetValue, so "Width" finds "width" here but not there. Returns null
    /// when no name matches.
    /// </summary>
    public object GetValue(string propertyName)
    {
      foreach (NamedProperty np in this)
      {
        if (String.Compare(np.Name, propertyName, true) == 0)
        {
          return np.Value;
        }
      }
      return null;
    }

    #region ICloneable Members

    public object Clone()
    {
      NamedPropertyCollection c = new NamedPropertyCollection();

      foreach (NamedProperty np in this)
      {
        c.Add(np.Clone() as NamedProperty);
      }

      return c;
    }

    #endregion
  }

}
