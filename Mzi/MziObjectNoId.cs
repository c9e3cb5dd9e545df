/*
 * Object whose saveable identifier is always empty and ignores assignment.
 */
using System;

namespace Solvelin.Ace
{
  [Serializable()]
  public class MziObjectNoId : MziObject
  {
    public MziObjectNoId()
    {
    }

    [Saveable()]
    public override string Id
    {
      get { return String.Empty; }
      protected set
      {
      }
    }
  }
}
