using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Hosts a WinForms NumericUpDown so it can be placed on a ToolStrip.
    /// </summary>
    public class ToolStripNumericUpDown : ToolStripControlHost
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripNumericUpDown"></see> class.
        /// </summary>
        public ToolStripNumericUpDown()
            : base(new NumericUpDown())
        {
        }

        public NumericUpDown NumericUpDown
        {
            // Returns null if the hosted control has been replaced by something that is not a
            // NumericUpDown.
            get { return Control as NumericUpDown; }
        }
    }
}
