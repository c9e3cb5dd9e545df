using System;
using Solvelin.Ace;

namespace Solvelin.Ace.UI {

    /// <summary>
    /// Event argument class for the event raised when a otherwise hidden tab is selected.
    /// </summary>
    public class TabChangeEventArgs : EventArgs {

        public TabChangeEventArgs(int index, MziControlTabData tabData) {
            // The index is stored as given and not checked against the tab data.
            m_TabIndex = index;
            m_TabData = tabData;
        }

        public int TabIndex {
            get { return m_TabIndex; }
        }

        public MziControlTabData TabData {
            get { return m_TabData; }
        }

        private int m_TabIndex;
        private MziControlTabData m_TabData;
    }
}
