/*
 * An undoable clearing of a splitter panel. Execute saves the panel's current control before
 * calling InternalClearAll, and UnExecute puts that control back, so UnExecute only has something
 * to restore after Execute has run.
 */
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace.Util;

    public class ClearAllCommand: BasicCommand
    {
        MziSplitterPanel m_MziSplitterPanel;
        Solvelin.Ace.IMziObject m_InnerControl;

        public ClearAllCommand(MziSplitterPanel aceSplitterPanel):base(Locale.GetString("מחק הכל"))
        {
            this.m_MziSplitterPanel = aceSplitterPanel;
        }

        public override void Execute()
        {
            this.m_InnerControl = this.m_MziSplitterPanel.Control;
            this.m_MziSplitterPanel.InternalClearAll();
        }
        
        public override void UnExecute()
        {
            this.m_MziSplitterPanel.Control = m_InnerControl;
        }
    }
}
