using System.Drawing;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;

    public class ArrangeWindowsCommand: BasicCommand
    {
        IxnelixZone m_IxnelixZone;
        Rectangle[] m_OriginalBounds;
        TileDirection m_TileDirection;

        /// <summary>
        /// Records each window's bounds now, in collection order, so undo can restore them by
        /// index.
        /// </summary>
        public ArrangeWindowsCommand(IxnelixZone aceZone, TileDirection direction)
        {
            this.Caption = "סדר ";
            this.Caption += (direction == TileDirection.Horizontal) ? Locale.GetString("אופקית") : Locale.GetString("אנכית");

            this.m_IxnelixZone = aceZone;
            this.m_TileDirection = direction;

            IApplication app = IxnelixGui.Application;

            this.m_OriginalBounds = new Rectangle[this.m_IxnelixZone.WindowViewCollection.Count];
            int i = 0;
            foreach (IxnelixNotebookView view in this.m_IxnelixZone.WindowViewCollection)
            {
                this.m_OriginalBounds[i] = view.Bounds;
                i++;
            }
        }

        public override void Execute()
        {
            IxnelixGui.Application.Dirty = true;
            this.m_IxnelixZone.Tile(this.m_TileDirection, false);
        }

        /// <summary>
        /// Assumes the zone still holds the same windows in the same order; a shorter collection
        /// throws.
        /// </summary>
        public override void UnExecute()
        {
            IxnelixGui.Application.Dirty = true;
            for (int i = 0; i < this.m_OriginalBounds.Length; i++)
            {
                IxnelixNotebookView view = this.m_IxnelixZone.WindowViewCollection[i];
                view.Bounds = this.m_OriginalBounds[i];
                view.Show(this.m_IxnelixZone);
            }                
        }
    }
}
