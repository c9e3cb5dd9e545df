/*
 * Keeps a collection of toolbars that can be looked up by name without regard to case and
 * re-sorted by their on-screen location. Name lookups go through a linear scan in GetIndexOf. Sort
 * copies the items out, orders them with a nested comparer, then clears the collection and adds
 * them back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using Lanralin;
using Solvelin.Ace;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
  [AceObjectImageAttribute("Solvelin.Ace.UI.Resources.toolbar.png;Mzi")]
  [SaveAsElement]
  public class AceToolBarCollection : AceCollection<AceToolBar>
  {
    public bool ContainsKey(string name)
    {
      return GetIndexOf(name) >= 0;
    }
    public override string ToString()
    {
      return Locale.GetString("סרגלי כלים");
    }

    #region private

    /// <summary>
    /// Returns the first index whose Name matches without regard to case, or -1; with duplicate
    /// names only the earliest one is ever found.
    /// </summary>
    private int GetIndexOf(string name)
    {
      for (int i = 0; i < Count; i++)
      {
        if (String.Compare(this[i].Name, name, true) == 0)
        {
          return i;
        }
      }
      return -1;
    }

    #endregion

    #region accessors

    /// <summary>
    /// Hides the base indexer with one keyed by name. Getting a missing name returns null; setting
    /// a missing name only logs, so this setter can replace a toolbar but never add one.
    /// </summary>
    new public AceToolBar this[string name]
    {
      get
      {
        int index = GetIndexOf(name);
        if (index == -1)
        {
          return null;
        }
        else
        {
          return this[index];
        }
      }
      set
      {
        int index = GetIndexOf(name);
        if (index == -1)
        {
          Logger.WriteInfo("Cannot find a toolbar {0}", name);
          return;
        }
        else
        {
          SetItem(index, value);
        }
      }
    }
    #endregion

    #region IComparer
    private class AceToolBarComparer : IComparer<AceToolBar>
    {
      /// <summary>
      /// Null toolbars sort before non-null ones, and the rest go by X and then Y. For example,
      /// (0,50) and (0,10) tie on X, so (0,10) comes first, and (5,0) follows both.
      /// </summary>
      public int Compare(AceToolBar x, AceToolBar y)
      {
        if (x == null)
        {
          if (y == null)
            return 0;
          return -1;
        }
        if (y == null)
          return 1;
        Point px = x.ToolBarLocation;
        Point py = y.ToolBarLocation;
        // X of x is different from X of y

        if (px.X != py.X)
          return px.X.CompareTo(py.X);

        // The X of both objects is the same, order them by their Y values	
        return px.Y.CompareTo(py.Y);
      }
    }

    #endregion

    public void Sort()
    {
      // The copy holds the items while Clear empties the collection and Add refills it in sorted
      // order.
      List<AceToolBar> l = new List<AceToolBar>(this);
      l.Sort(new AceToolBarComparer());

      Clear();
      foreach (AceToolBar el in l)
      {
        Add(el);
      }
    }
  }
}
