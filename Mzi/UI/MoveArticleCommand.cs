/*
 * Undoable command that moves an article between two splitter panels by calling
 * InternalMoveArticle on the panel that receives it.
 */
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;

    public class MoveArticleCommand: BasicCommand
    {
        MziSplitterPanel m_Source;
        MziSplitterPanel m_Destination;
        
        /// <summary>
        /// Either panel may be null here; the null checks happen only when the command runs.
        /// </summary>
        public MoveArticleCommand(MziSplitterPanel source, MziSplitterPanel destination):base(Locale.GetString("העבר מאמר"))
        {
            this.m_Source = source;
            this.m_Destination = destination;
        }

        /// <summary>
        /// Moves the source article into the destination; undo reverses the direction.
        /// </summary>
        public override void Execute()
        {
            // A null destination is logged at info level and the call returns without moving
            // anything.
            if (m_Destination == null)
            {
                Lanralin.Logger.WriteInfo("Cannot execute MoveArticleCommand. m_Destination is null");
                return;
            }

            m_Destination.InternalMoveArticle(m_Source);
        }

        public override void UnExecute()
        {
            if (this.m_Source == null)
            {
                Lanralin.Logger.WriteInfo("Cannot unexecute MoveArticleCommand. m_Source is null");
                return;
            }

            // With the roles swapped, the source panel takes the article back from the
            // destination.
            this.m_Source.InternalMoveArticle(m_Destination);
        }
    }
}
