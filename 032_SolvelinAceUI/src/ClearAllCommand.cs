using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace.Util;

    public class ClearAllCommand: BasicCommand
    {
        IxnelixSplitterPanel m_IxnelixSplitterPanel;
        Solvelin.Ace.IIxnelixObject m_InnerControl;

        public ClearAllCommand(IxnelixSplitterPanel aceSplitterPanel):base(Locale.GetString("מחק הכל"))
        {
            this.m_IxnelixSplitterPanel = aceSplitterPanel;
        }

        /// <summary>
        /// The current control is taken at execution time, so undo restores whatever was there when
        /// it last ran.
        /// </summary>
        public override void Execute()
        {
            this.m_InnerControl = this.m_IxnelixSplitterPanel.Control;
            this.m_IxnelixSplitterPanel.InternalClearAll();
        }
        
        public override void UnExecute()
        {
            this.m_IxnelixSplitterPanel.Control = m_InnerControl;
        }
    }
}
