/*
 * Toolbar text box bound as its base class does, with its inner text box forced to left-to-right.
 */
using System.Reflection;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public class ToolStripRangeTextBox : AceToolStripTextBox
    {
        public ToolStripRangeTextBox(IMziControl c, PropertyInfo pi)
            : base(c, pi)
        {
            TextBox.RightToLeft = RightToLeft.No;
        }
    }
}
