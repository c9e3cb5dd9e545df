/*
 * An undoable move of a toolbar between docking edges. Execute joins the toolbar to the panel for
 * the new edge at the new location, and UnExecute joins it back to the old edge and location. The
 * toolbar's current position is never read, so the caller must supply the old edge and location.
 */
using System.Drawing;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    public class ChangeToolStripEdgeCommand: BasicCommand
    {
        private AceToolBar m_AceToolStrip;
        private Edge m_OldEdge;
        private Point m_OldLocation;
        private Edge m_NewEdge;
        private Point m_NewLocation;

        public ChangeToolStripEdgeCommand(AceToolBar aceToolBar, Edge oldEdge, Point oldLocation, Edge newEdge, Point newLocation)
            :base("שנה מיקום סרגל כלים")
        {
            this.m_AceToolStrip = aceToolBar;

            this.m_OldEdge = oldEdge;
            this.m_OldLocation = oldLocation;
            
            this.m_NewEdge = newEdge;
            this.m_NewLocation = newLocation;
        }

        public override void Execute()
        {
            this.m_AceToolStrip.PanelFromEdge(this.m_NewEdge).Join(this.m_AceToolStrip, this.m_NewLocation);
        }
        
        public override void UnExecute()
        {
            this.m_AceToolStrip.PanelFromEdge(this.m_OldEdge).Join(this.m_AceToolStrip, this.m_OldLocation);
        }
    }
}
