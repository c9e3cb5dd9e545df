/*
 * Ordered list of views with a selected index that raises SelectedIndexChanged when it changes; it
 * saves as one element holding each view's XML.
 */
using System;
using System.Xml;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    [SaveAsElement]
    public class MziControlViewCollection : AceCollectionWithEvents<MziControlView> 
    {
        public MziControlViewCollection()
        {
        }
        private int m_SelectedIndex = 0;

        public override string ToString()
        {
            return Locale.GetString("אוסף כתבות");
        }

        public event EventHandler SelectedIndexChanged;

        public int SelectedIndex
        {
            get { return m_SelectedIndex; }
            set
            {
                // Values past the end are clamped to the last index: with Count 3, setting 5
                // stores 2. On an empty list any value becomes -1, and negative values are kept as
                // given.
                if (value >= Count) value = Count - 1;
                if (m_SelectedIndex == value) return;
                m_SelectedIndex = value;
                if (SelectedIndexChanged != null)
                    SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public MziControlView SelectedView
        {
            get
            {
                // A lone view is returned whatever the index holds.
                if (Count == 1) return this[0];
                if (m_SelectedIndex < 0 || Count == 0 || m_SelectedIndex >= Count) return null;
                return this[m_SelectedIndex];
            }
        }

        public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            XmlElement collectionElement = doc.CreateElement(GetType().FullName);
            collectionElement.SetAttribute("Id", Id);

            foreach (MziControlView view in this)
            {
                // Views showing a NewControlsControl are left out of the saved XML.
                if (view.MziControl is NewControlsControl) continue;
                XmlElement elem = view.GetXmlElement(doc, saveableOption);
                collectionElement.AppendChild(elem);
            }
            return collectionElement;
        }
    }
}
