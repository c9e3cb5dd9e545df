using System;
using System.Text;
using Lanralin;

namespace Solvelin.Ace.UI {
    /// <summary>
    /// Represents a collection of tab headers used for example by the MziControl.
    /// </summary>
    [SaveAsElementAttribute]
    public class MziControlTabDataCollection : AceCollectionWithEvents<MziControlTabData> {

        /// <summary>
        /// -1 means no selection; the first inserted tab becomes selected.
        /// </summary>
        private int m_SelectedIndex = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        public MziControlTabDataCollection()
            : base() {
            // Item change events are forwarded as collection property changes and unhooked on
            // removal.
            AfterInsert += new EventHandler<CollectionEventArgs<MziControlTabData>>(
                HandleAfterInsert);

            AfterRemove += new EventHandler<CollectionEventArgs<MziControlTabData>>(HandleAfterRemove);
        }

        void HandleAfterRemove(object sender, CollectionEventArgs<MziControlTabData> e) {
            e.Item.PropertyChanged -= new EventHandler(HandleItemPropertyChanged);
        }

        private void HandleAfterInsert(object sender, CollectionEventArgs<MziControlTabData> e) {
            e.Item.PropertyChanged += new EventHandler(HandleItemPropertyChanged);
            if (this.Count == 1) {
                // The first tab is selected directly without raising SelectedIndexChanging or
                // SelectedIndexChanged.
                m_SelectedIndex = 0;
            }
        }

        private void HandleItemPropertyChanged(object sender, EventArgs e) {
            OnPropertyChanged();
        }

        /// <summary>
        /// Returns "tabs" string.
        /// </summary>
        /// <returns>tabs</returns>
        public override string ToString() {
            return Util.Locale.GetString("לשוניות");
        }

        /// <summary>
        /// Gets or sets the index of the selected tab.
        /// </summary>
        public int SelectedIndex {
            get { 
                if (this.Count == 0) {
                    // Emptying the collection resets the selection silently without raising
                    // events.
                    m_SelectedIndex = -1;
                }
                return m_SelectedIndex; 
            }
            set {
                // Setting the same index raises no events. The value is not range-checked.
                if (m_SelectedIndex == value)
                    return;

                OnSelectedIndexChanging();
                m_SelectedIndex = value;
                OnSelectedIndexChanged();
            }
        }

        public void Add(MziControlTabData tabData, bool selectNewTab) {
            // Duplicates are not added, but an existing tab can still be selected.
            if (this.IndexOf(tabData) < 0) {
                this.Add(tabData);
            }
            if (selectNewTab) {
                SelectedTabData = tabData;
            }
        }
        protected override void RemoveItem(int index) {
            base.RemoveItem(index);
            // Removing the last tab moves selection to the new last one; removing an earlier tab
            // keeps the index, so the selection shifts to the next tab.
            if (m_SelectedIndex >= this.Count)
                m_SelectedIndex = this.Count - 1;
            // Raised on every removal even when the index stayed the same, and without a Changing
            // event.
            OnSelectedIndexChanged();
        }
        /// <summary>
        /// Gets or sets the currently selected tab data.
        /// </summary>
        public MziControlTabData SelectedTabData {
            get { return SelectedIndex < 0 ? null : this[SelectedIndex]; }
            set {
                // Selecting null returns early when nothing is selected; otherwise it is logged as
                // not in the collection.
                if (value == this.SelectedTabData)
                    return;
                int index = this.IndexOf(value);
                if (index < 0) {
                    // Error
                    Logger.WriteInfo("Given MziControlTabData is not part of this collection");
                    return;
                }
                SelectedIndex = index;
            }
        }
        /// <summary>
        /// Occurs after the selected index has changed.
        /// </summary>
        public event EventHandler SelectedIndexChanged;
        /// <summary>
        /// Raises the SelectedIndexChanged when the selected index changed.
        /// </summary>
        protected void OnSelectedIndexChanged() {
            if (SelectedIndexChanged != null)
                SelectedIndexChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs before the selected index is changing.
        /// </summary>
        public event EventHandler SelectedIndexChanging;
        /// <summary>
        /// Raises the SelectedIndexChanging event, when the selected index is changing
        /// </summary>
        protected void OnSelectedIndexChanging() {
            if (SelectedIndexChanging != null)
                SelectedIndexChanging(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns an empty string.
        /// </summary>
        public override string Id {
            get { return string.Empty; }
            protected set { ;}
        }
    }
}
