/*
 * Removes the view holding a control from the article shown in the control's splitter panel, and
 * can add that view back. The panel is resolved once at construction; Execute records the view's
 * index and removes it from the article's collection. UnExecute finds the same view again and
 * re-adds it through the panel.
 */
using System;
using System.Collections.Generic;

namespace Solvelin.Ace.UI {
    /// <summary>
    /// Removes a MziControl from a MziSplitterPanel
    /// </summary>
    public class RemoveMziControlCommand : BasicCommand {

        private IMziControl m_Control;
        private MziSplitterPanel m_Source;
        int m_SourceIndex;

        /// <summary>
        /// Initializes a new instance of the RemoveMziControlCommand class.
        /// </summary>
        /// <param name="control">MziControl to remove.</param>
        public RemoveMziControlCommand(IMziControl control) {
            m_Control = control;
            // Resolved here and reused by UnExecute, which runs after the view has been removed.
            m_Source = MziSplitterPanel.GetMziSplitterPanel(control as System.Windows.Forms.Control);
        }

        public override void Execute() {
            MziArticle article = m_Source.Control as MziArticle;
            // If the panel shows no article, or no view is found, Execute changes nothing.
            if (article == null) return;

            MziControlView cv = MziControlView.GetMziControlView(m_Control);
            if (cv == null) return;

            // The index is taken before removal, while the view is still in the collection.
            m_SourceIndex = article.ControlViewCollection.IndexOf(cv);
            article.ControlViewCollection.Remove(cv);
        }


        public override bool CanUndo { get { return true; } }

        public override void UnExecute() {
            IMziObject uio = m_Source.Control;
            MziControlView cv = MziControlView.GetMziControlView(m_Control);
            if (cv == null) return;
            m_Source.InternalAddControlView(cv, -1);
        }
    }
}
