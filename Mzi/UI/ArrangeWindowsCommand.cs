/*
 * An undoable command that tiles a zone's notebook views in one direction. The constructor
 * snapshots every view's bounds in collection order, and UnExecute restores them by position. Undo
 * therefore relies on WindowViewCollection holding the same views in the same order as at
 * construction. Both directions mark the application dirty.
 */
using System.Drawing;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;

    public class ArrangeWindowsCommand: BasicCommand
    {
        MziZone m_MziZone;
        Rectangle[] m_OriginalBounds;
        TileDirection m_TileDirection;

        public ArrangeWindowsCommand(MziZone aceZone, TileDirection direction)
        {
            this.Caption = "סדר ";
            // Horizontal gets one localized suffix; every other TileDirection value gets the other
            // one.
            this.Caption += (direction == TileDirection.Horizontal) ? Locale.GetString("אופקית") : Locale.GetString("אנכית");

            this.m_MziZone = aceZone;
            this.m_TileDirection = direction;

            IApplication app = MziGui.Application;

            this.m_OriginalBounds = new Rectangle[this.m_MziZone.WindowViewCollection.Count];
            int i = 0;
            foreach (MziNotebookView view in this.m_MziZone.WindowViewCollection)
            {
                this.m_OriginalBounds[i] = view.Bounds;
                i++;
            }
        }

        public override void Execute()
        {
            MziGui.Application.Dirty = true;
            this.m_MziZone.Tile(this.m_TileDirection, false);
        }

        public override void UnExecute()
        {
            MziGui.Application.Dirty = true;
            // After each view's bounds are restored, the view is also shown again in the zone.
            for (int i = 0; i < this.m_OriginalBounds.Length; i++)
            {
                MziNotebookView view = this.m_MziZone.WindowViewCollection[i];
                view.Bounds = this.m_OriginalBounds[i];
                view.Show(this.m_MziZone);
            }                
        }
    }
}
