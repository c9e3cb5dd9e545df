using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    public class MoveIxnelixControlCommand:BasicCommand
    {
        IIxnelixControl m_Control;
        IxnelixSplitterPanel m_Source;
        int m_SourceIndex;
        /// <summary>
        /// Stays 0 when the three-argument constructor is used.
        /// </summary>
        int destinationIndex;
        IxnelixSplitterPanel m_Destination;

        public MoveIxnelixControlCommand(IIxnelixControl control, IxnelixSplitterPanel source, IxnelixSplitterPanel destination, int destinationIndex) : 
            this(control, source, destination)
        {
            this.destinationIndex = destinationIndex;
        }

        public MoveIxnelixControlCommand(IIxnelixControl control, IxnelixSplitterPanel source, IxnelixSplitterPanel destination)
        {
            this.m_Control = control;
            this.m_Source = source;
            this.m_Destination = destination;
        }

        public override void Execute()
        {
            IxnelixArticle sourceArticl = this.m_Source.Control as IxnelixArticle;
            IxnelixArticle destinationArticle = this.m_Destination.Control as IxnelixArticle;

            if (sourceArticl == null)
                return;

            IxnelixControlView view = IxnelixControlView.GetIxnelixControlView(this.m_Control);
            if (view == null)
                return;

            // Moving within one article with exactly two views does nothing.
            if (sourceArticl == destinationArticle && sourceArticl.ControlViewCollection.Count == 2)
                return;

            this.m_SourceIndex = sourceArticl.ControlViewCollection.IndexOf(view);

            // Stops the panel being disposed while its view is briefly out of any collection.
            view.IxnelixControlPanel.CanDispose = false;
            sourceArticl.ControlViewCollection.Remove(view);
            this.m_Destination.InternalAddControlView(view, this.destinationIndex);
            view.IxnelixControlPanel.CanDispose = true;
        }
        
        public override void UnExecute()
        {
            IxnelixArticle sourceArticle = this.m_Source.Control as IxnelixArticle;
            IxnelixArticle destinationArticle = this.m_Destination.Control as IxnelixArticle;

            if (destinationArticle == null)
                return;

            IxnelixControlView view = IxnelixControlView.GetIxnelixControlView(this.m_Control);
            if (view == null)
                return;

            destinationArticle.ControlViewCollection.Remove(view);
            // Undo inserts at the destination index, not at the recorded source index.
            this.m_Source.InternalAddControlView(view, destinationIndex);
        }
    }
}
