using System.Collections.Generic;

namespace Solvelin.Ace.UI
{
    /// <summary>
    ///     For internal use.  Encapsulete AceControlPanel "History" facility.
    /// </summary>
    public class ControlHistory
    {
        /// <summary>
        ///     true if there is a previous panel
        /// </summary>
        internal bool CanGoBack
        {
            get
            {
                // m_Location is -1 when empty and otherwise indexes the current panel, so going
                // back needs at least one panel before it.
                return m_Location > 0;
            }
        }

        /// <summary>
        ///     true if there is a next panel
        /// </summary>
        internal bool CanGoForward
        {
            get
            {
                return m_Location < m_List.Count - 1;
            }
        }

        /// <summary>
        ///     moves to the previous panel and returns it
        /// </summary>
        /// <returns></returns>
        internal MziControlPanel GoBack()
        {
            if (!CanGoBack)
            {
                return null;
            }

            return m_List[--m_Location];
        }

        /// <summary>
        ///     moves to the next panel and returns it
        /// </summary>
        /// <returns></returns>
        internal MziControlPanel GoForward()
        {
            if (!CanGoForward)
            {
                return null;
            }

            return m_List[++m_Location];
        }

        /// <summary>
        ///     adds a panel after the current one, dropping the forward history
        /// </summary>
        /// <param name="aceControlPanel"></param>
        internal void Add(MziControlPanel aceControlPanel)
        {
            // Everything after the current position is dropped before adding; when empty,
            // m_Location is -1, so the range starts at 0 and covers the whole list.
            m_List.RemoveRange(m_Location + 1, m_List.Count - m_Location - 1);
            m_List.Add(aceControlPanel);
            // The new panel always becomes current, so after Add, CanGoForward is false.
            m_Location = m_List.Count - 1;

        }

        /// <summary>
        ///     clears the history
        /// </summary>
        internal void Clear()
        {
            m_List.Clear();
            m_Location = -1;
        }

        #region Members

        private List<MziControlPanel> m_List = new List<MziControlPanel>();

        private int m_Location = -1;

        #endregion
    }
}
