/*
 * Hosts one details layout for the active item and replaces it when the kind of item changes.
 * OnClusterChanged resolves the active item to an ItemInfo. When it is the first item, its
 * ItemType differs, or a stock's foreign status differs, CreateDetailsControl picks a layout class
 * by type and SetDetailsControl makes that layout the only child, with a fresh query cluster.
 * lastItem is the shared state: the resize handler rebuilds from it and Caption appends its name.
 * Activation and deactivation reach the hosted layout through ActiveStatus, and the stored view
 * mode is handed to each new layout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinTabControl;
using Lanralin.Core;
using System.ComponentModel;
using Lanralin.CoreClient;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
    // ********************************************************************
    /// <summary>
    /// Single Instrument Details Common
    /// </summary>
    public class LTRTDetailsBasic : AceRTControlBase
    {
        #region Public Members

        public enum FormSizeMode
        {
            Tiny,
            Small,
            Regular,
            Unselected
        }
        #endregion
        /// <summary>
        /// Null until the first item arrives; while it is null, the drop-hint label added in
        /// InitializeComponent is the visible child.
        /// </summary>
        private LTRTDetailsBase m_DetailsBase;
        private System.Windows.Forms.Label label1;
        private FormSizeMode currentSizeMode = FormSizeMode.Unselected;
        private Lanralin.Core.Field securityTypeIDField;
        /// <summary>
        /// Item last resolved in OnClusterChanged; compared by ItemType there and by reference in
        /// CreateDetailsControl.
        /// </summary>
        private ItemInfo lastItem;
        /// <summary>
        /// View mode handed to each layout that SetDetailsControl installs.
        /// </summary>
        private ViewMode m_SelectedViewMode = ViewMode.ViewWithGraph;

        public LTRTDetailsBasic()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            IsSingleItem = true;
            AutoScroll = true;
            Resize += new EventHandler(HandleResize);
        }

        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);
            // With no layout yet there is nothing to activate; new layouts get ActiveStatus true
            // in CreateDetailsControl.
            if (m_DetailsBase != null)
            {
                m_DetailsBase.ActiveStatus = true;
            }
        }

        /// <summary>
        /// An item set while the control is active is known once the core answers with it: the
        /// layout of its type is made then (on the UI thread).
        /// </summary>
        public override void OnClusterItemsChanged()
        {
            var bar = MziGui.Application.AceBar;
            // A call from another thread is re-posted to the AceBar's thread with BeginInvoke and
            // returns; the posted call passes this check and runs the rest.
            if (bar != null && bar.InvokeRequired)
            {
                bar.BeginInvoke(new Action(OnClusterItemsChanged));
                return;
            }
            base.OnClusterItemsChanged();
            // The control can be disposed before a posted call runs, so the layout is rebuilt only
            // while it is alive.
            if (!IsDisposed)
                OnClusterChanged();
        }

        protected override void OnControlDeactivated()
        {
            base.OnControlDeactivated();
            if (m_DetailsBase != null)
            {
                m_DetailsBase.ActiveStatus = false;
            }
        }
        private bool CreateDetailsControl(Lanralin.Core.ItemInfo item)
        {
            // A null item builds nothing, and callers then skip SetDetailsControl.
            if (item == null)
            {
                return false;
            }
            LTRTDetailsBase d = null;

            Lanralin.Core.ItemType type = item.ItemType;

            // Any of the bond, note, index or dual-security flags collapses the type to the full
            // four-flag value, so a single case catches all of them; for example, a Note gets
            // LTRTDetailsContinuous.
            if ((type & (ItemType.Bond | ItemType.Note | ItemType.Index | ItemType.DualSecurity)) != 0)
            {
                type = ItemType.Bond | ItemType.Note | ItemType.Index | ItemType.DualSecurity;
            }

            switch (type)
            {
                default:
                    d = new LTRTDetailsContinuous();
                    break;
                case ItemType.Stock:
                case ItemType.Warrant:
                    // Only an item whose type is exactly Stock is tested for being foreign; a
                    // Warrant or a domestic stock gets the continuous layout.
                    if (item.ItemType == Lanralin.Core.ItemType.Stock && CoreClient.isStockForeign(item))
                    {
                        d = new LTRTDetailsForeign();
                        break;
                    }
                    d = new LTRTDetailsContinuous();
                    break;
                case ItemType.Option:
                case ItemType.Future:
                    d = new LTRTDetailsOptions();
                    break;
                case ItemType.Bond | ItemType.Note | ItemType.Index | ItemType.DualSecurity:
                    d = new LTRTDetailsContinuous();
                    break;
                case ItemType.Index:
                    d = new LTRTDetailsIndexes();
                    break;
                case ItemType.MutualFund:
                    d = new LTRTDetailsMutualFunds();
                    break;
                case ItemType.ForeignBondStockIndex:
                    d = new LTRTDetailsForeign();
                    break;
                case ItemType.Currency:
                    d = new LTRTDetailsCurrencies();
                    break;
            }

            // Reference comparison, so an equal item returned by a fresh lookup still counts as
            // changed.
            bool changedItem = !ReferenceEquals(lastItem, item);
            // The same layout class for the same item object means nothing is replaced, and false
            // tells callers not to install anything.
            if (m_DetailsBase != null && d.GetType().Equals(m_DetailsBase.GetType()) && !changedItem)
            {
                return false;
            }
            
            // The old layout is disposed before the new one is stored; SetDetailsControl then
            // clears it from Controls.
            if(m_DetailsBase != null)
                m_DetailsBase.Dispose();

            d.AceParentControl = this;
            d.IsSingleItem = true;
            d.SetID(Id);
            m_DetailsBase = d;
            // New layouts start active; SetDetailsControl copies this flag to the new cluster's
            // Enabled.
            m_DetailsBase.ActiveStatus = true;
            return true;
        }

        private void HandleResize(object sender, EventArgs e)
        {
            // SmartResize always reads true, so every resize goes on to CreateDetailsControl,
            // which returns false for a null lastItem or for an unchanged layout class and item.
            if (m_DetailsBase != null && SmartResize == false)
                return;

            if (!CreateDetailsControl(lastItem))
                return;
            
            SetDetailsControl(lastItem);
            ChangeFloatingArticleSize();
        }

        // ********************************************************************
        [GlobalizedCategory("Properties"), GlobalizedDisplayName("שנה גודל בחוכמה"), DefaultValue(true)]
        public bool SmartResize
        {
            get { return true; }
        }

        private void SetDetailsControl(Lanralin.Core.Item item)
        {
            // Must follow a successful CreateDetailsControl; calling it with no layout throws.
            if (m_DetailsBase == null)
            {
                throw new Lanralin.AceException("SetDetailsControl() m_DetailsBase=null");
            }

            if (IsDisposed)
                return;
            // Clearing removes the drop-hint label or the old layout, so the new layout becomes
            // the only child and fills the control.
            Controls.Clear();
            Controls.Add(m_DetailsBase);
            m_DetailsBase.AutoScaleMode = AutoScaleMode.Font;
            // Each install gets a new cluster built from this control's Cluster.Query and the
            // layout.
            m_DetailsBase.Cluster = CoreClient.CreateCluster(Cluster.Query, m_DetailsBase);
            // the layout was activated with the cluster it was made with: its new one serves it as active
            m_DetailsBase.Cluster.Enabled = m_DetailsBase.ActiveStatus;
            m_DetailsBase.Dock = DockStyle.Fill;
            m_DetailsBase.SelectedViewMode = this.m_SelectedViewMode;
        }
        protected override void OnSkinChanged()
        {
            // Base skin handling runs only while no layout is hosted.
            if (m_DetailsBase != null)
                return;
            base.OnSkinChanged();
        }
        private void ChangeFloatingArticleSize()
        {
        }

        protected override void OnClusterChanged()
        {
            // The item is looked up through the core by Symbol; a missing active item or an
            // unknown symbol leaves everything unchanged, including lastItem.
            Lanralin.Core.Item currItem = GetActiveItem();
            if (currItem == null)
                return;

            Lanralin.Core.ItemInfo item = CoreClient.GetItemInfo(currItem.Symbol, "");
            if (item == null)
                return;

            // The && binds tighter than ||, so the foreign check applies only when the new item is
            // a Stock. For example, a stock following a stock rebuilds only if one of them is
            // foreign and the other is not.
            if (lastItem == null // first item
                || lastItem.ItemType != item.ItemType
                || item.ItemType == Lanralin.Core.ItemType.Stock
                    && CoreClient.isStockForeign(lastItem) != CoreClient.isStockForeign(item))
            {
                if (CreateDetailsControl(item)) // create a new control
                {
                    SetDetailsControl(item); // set it
                    ChangeFloatingArticleSize();
                }
            }
            // Updated even when no layout was built, so the next comparison is made against this
            // item.
            lastItem = item;
            base.OnClusterChanged();
            // Raised after lastItem changes because Caption appends lastItem.Name.
            OnCaptionChanged();
        }

        public override string Caption
        {
                get
                {
                    // The base caption followed directly by the last item's name, with no
                    // separator; nothing is added before the first item.
                    string text = base.Caption;
                    if (lastItem != null)
                    {
                        text += lastItem.Name;
                    }
                    return text;
                }
        }



        // ********************************************************************
        private void InitializeComponent()
        {
            label1 = new System.Windows.Forms.Label();
            SuspendLayout();
            label1.Dock = System.Windows.Forms.DockStyle.Fill;
            label1.Location = new System.Drawing.Point(0, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(600, 390);
            label1.TabIndex = 0;
            label1.Text = "גרור נייר לכאן";
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            Controls.Add(label1);
            Name = "LTRTDetails";
            Size = new System.Drawing.Size(600, 390);
            ResumeLayout(false);
        }

        // ********************************************************************
        [Saveable]
        public ViewMode SelectedViewMode
        {
            get
            {
                // get from the real control
                if (m_DetailsBase != null)
                {
                    // With a layout present its own mode is returned; the setter only stores a
                    // value for the next layout that is installed.
                    return m_DetailsBase.SelectedViewMode;
                }
                // get from the member variable
                return this.m_SelectedViewMode;
            }
            set
            {
                this.m_SelectedViewMode = value;
            }
        }

        public LTRTLabel GetLabel(Point pos)
        {
            if (m_DetailsBase == null)
                return null;

            // Delegates to the hosted layout and returns null before one exists.
            return m_DetailsBase.GetLabel(pos);
        }

    }


    /// <summary>
    /// Carries a view mode and a flag saying whether receivers should take it into account; both
    /// are fixed at construction.
    /// </summary>
    public class LTRTDetailsEventArgs : EventArgs
    {
        private ViewMode currentViewMode;
        private bool considerViewMode;
        

        public LTRTDetailsEventArgs(ViewMode currentViewMode, bool considerViewMode)
        {
            this.currentViewMode = currentViewMode;
            this.considerViewMode = considerViewMode;
        }


        public ViewMode CurrentViewMode
        {
            get
            {
                return currentViewMode;
            }
        }

        public bool ConsiderViewMode
        {
            get
            {
                return considerViewMode;
            }
        }
    }
}
