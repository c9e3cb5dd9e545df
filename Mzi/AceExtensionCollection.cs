/*
 * Collection of extension objects tagged with an embedded image resource, whose display text is a
 * localized string looked up by a fixed key.
 */
using System.Text;

using Solvelin.Ace.Util;

namespace Solvelin.Ace
{
  /// <summary>
  /// A collection of ace extensions
  /// </summary>
  [Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.extension.png;Mzi")]
  public class AceExtensionCollection : Solvelin.Ace.AceCollection<IAceExtension>
  {
    public override string ToString()
    {
      return Locale.GetString("הרחבות");
    }


  }
}
