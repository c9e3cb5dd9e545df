using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Represents the method that will handle a skin event.
    /// </summary>
    public delegate void SkinEventHandler(object sender, SkinEventArgs e);
}
