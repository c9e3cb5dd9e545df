/*
 * An undoable switch of the application's current zone through ZoneCollection.InternalSetZone,
 * which restores the original zone on undo. Either zone may be null, but not both. The application
 * is captured at construction, and each direction marks it dirty.
 */
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;

    public class ChangeZoneCommand: BasicCommand
    {
        MziZone m_OriginalZone;
        MziZone m_NewZone;
        IApplication m_Application;

        public ChangeZoneCommand(MziZone originalZone, MziZone newZone)
        {
            this.m_OriginalZone = originalZone;
            this.m_NewZone = newZone;
            this.m_Application = MziGui.Application;

            if (originalZone == null && newZone == null)
                throw new Lanralin.AceException("Cannot have both zones equal to null");

            // The caption names the new zone whenever one is given. With only an original zone,
            // neither branch runs and the caption is left unchanged.
            if (originalZone == null)
                this.Caption = string.Format("עבור ל-{0}", newZone.Caption);
            else if (newZone != null)
                this.Caption = string.Format("עבור ל-{0}", newZone.Caption);
            
        }


        public override void Execute()
        {
            this.m_Application.Dirty = true;
            this.m_Application.ZoneCollection.InternalSetZone(m_NewZone);
        }

        public override void UnExecute()
        {
            this.m_Application.Dirty = true;
            this.m_Application.ZoneCollection.InternalSetZone(m_OriginalZone);
        }
    }
}
