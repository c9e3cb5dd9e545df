/*
 * An undoable move of a control view from one splitter panel's article to another's, or within one
 * article. Execute records the view's index in the source article, removes the view, and inserts
 * it at destinationIndex in the destination. UnExecute removes it from the destination article and
 * reinserts it at the recorded source index. The view is looked up from the control on each call
 * rather than stored.
 */
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    public class MoveMziControlCommand:BasicCommand
    {
        IMziControl m_Control;
        MziSplitterPanel m_Source;
        int m_SourceIndex;
        int destinationIndex;
        MziSplitterPanel m_Destination;

        /// <summary>
        /// The three-argument constructor leaves destinationIndex at 0, so the view is inserted at
        /// the first position.
        /// </summary>
        public MoveMziControlCommand(IMziControl control, MziSplitterPanel source, MziSplitterPanel destination, int destinationIndex) : 
            this(control, source, destination)
        {
            this.destinationIndex = destinationIndex;
        }

        public MoveMziControlCommand(IMziControl control, MziSplitterPanel source, MziSplitterPanel destination)
        {
            this.m_Control = control;
            this.m_Source = source;
            this.m_Destination = destination;
        }

        public override void Execute()
        {
            MziArticle sourceArticl = this.m_Source.Control as MziArticle;
            MziArticle destinationArticle = this.m_Destination.Control as MziArticle;

            if (sourceArticl == null)
                return;

            MziControlView view = MziControlView.GetMziControlView(this.m_Control);
            if (view == null)
                return;

            // A move inside an article that holds exactly two views does nothing, and no source
            // index is recorded.
            if (sourceArticl == destinationArticle && sourceArticl.ControlViewCollection.Count == 2)
                return;

            this.m_SourceIndex = sourceArticl.ControlViewCollection.IndexOf(view);

            // CanDispose is held false while the view is between the two collections and set true
            // again once the destination holds it, so its panel is not disposed during the move.
            view.MziControlPanel.CanDispose = false;
            sourceArticl.ControlViewCollection.Remove(view);
            this.m_Destination.InternalAddControlView(view, this.destinationIndex);
            view.MziControlPanel.CanDispose = true;
        }
        
        public override void UnExecute()
        {
            MziArticle sourceArticle = this.m_Source.Control as MziArticle;
            MziArticle destinationArticle = this.m_Destination.Control as MziArticle;

            // Undo does nothing unless the destination panel now holds an article.
            if (destinationArticle == null)
                return;

            MziControlView view = MziControlView.GetMziControlView(this.m_Control);
            if (view == null)
                return;

            destinationArticle.ControlViewCollection.Remove(view);
            // Undo inserts at the recorded source index.
            this.m_Source.InternalAddControlView(view, this.m_SourceIndex);
        }
    }
}
