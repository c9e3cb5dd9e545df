using System;

namespace Solvelin.Ace.UI {

    /// <summary>
    /// Event argument class for the TitleBarCaptionEvent.
    /// </summary>
    public class TitleBarCaptionEventArgs : EventArgs {

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">The id as given by the Markup or null if none</param>
        /// <param name="text">The text or null if none</param>
        /// <param name="drag_args">Drag-State args or null if button is not down or drag is not active</param>
        public TitleBarCaptionEventArgs(string id, string text, DragSourceHelperEventArgs drag_args) {
            // Values are stored as given, so null replaces the empty-string defaults.
            m_Id = id;
            m_Text = text;
            m_DragEventArgs = drag_args;
        }

        /// <summary>
        /// Used when no drag is in progress; DragEventArgs is null then.
        /// </summary>
        public TitleBarCaptionEventArgs(string id, string text)
            :this(id, text, null){ }
        /// <summary>
        /// Id of the associated button.
        /// </summary>
        public string Id { get { return m_Id; } }
        /// <summary>
        /// Text of the associated button.
        /// </summary>
        public string Text { get { return m_Text; } }
        /// <summary>
        /// The Drag-Event-Args in case an button is down or the drag-state is active.
        /// </summary>
        public DragSourceHelperEventArgs DragEventArgs { get { return m_DragEventArgs; } set { m_DragEventArgs = value; } }
        /// <summary>
        /// Settable so a handler can attach drag state after the event object was created.
        /// </summary>
        private DragSourceHelperEventArgs m_DragEventArgs;
        private string m_Id = string.Empty;
        private string m_Text = string.Empty;
    }
}
