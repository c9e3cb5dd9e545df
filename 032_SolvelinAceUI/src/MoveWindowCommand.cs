using System.Drawing;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;

    public class MoveWindowCommand: BasicCommand
    {
        IxnelixNotebookView m_IxnelixNotebookView;
        Rectangle m_OriginalBounds;
        Rectangle m_NewBounds;

        public MoveWindowCommand(IxnelixNotebookView aceWindowView, System.Drawing.Rectangle originalBounds, System.Drawing.Rectangle newBounds): base(Locale.GetString("הזז חלון"))
        {
            // Marks the application dirty at construction, even if Execute never runs.
            IxnelixGui.Application.Dirty = true;
            this.m_IxnelixNotebookView = aceWindowView;
            this.m_OriginalBounds = originalBounds;
            this.m_NewBounds = newBounds;
        }

        /// <summary>
        /// Uses the bounds given to the constructor, not the window's bounds at execution time.
        /// </summary>
        public override void Execute()
        {
            this.m_IxnelixNotebookView.Move(this.m_NewBounds);
        }

        public override void UnExecute()
        {
            this.m_IxnelixNotebookView.Move(this.m_OriginalBounds);
        }
    }
}
