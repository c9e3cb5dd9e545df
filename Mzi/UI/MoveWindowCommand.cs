/*
 * An undoable window move: Execute applies the new bounds and UnExecute the original bounds, both
 * through MziNotebookView.Move. The application is marked dirty once, when the command is
 * constructed, not on each Execute or UnExecute.
 */
using System.Drawing;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;

    public class MoveWindowCommand: BasicCommand
    {
        MziNotebookView m_MziNotebookView;
        Rectangle m_OriginalBounds;
        Rectangle m_NewBounds;

        public MoveWindowCommand(MziNotebookView aceWindowView, System.Drawing.Rectangle originalBounds, System.Drawing.Rectangle newBounds): base(Locale.GetString("הזז חלון"))
        {
            MziGui.Application.Dirty = true;
            this.m_MziNotebookView = aceWindowView;
            this.m_OriginalBounds = originalBounds;
            this.m_NewBounds = newBounds;
        }

        public override void Execute()
        {
            this.m_MziNotebookView.Move(this.m_NewBounds);
        }

        public override void UnExecute()
        {
            this.m_MziNotebookView.Move(this.m_OriginalBounds);
        }
    }
}
