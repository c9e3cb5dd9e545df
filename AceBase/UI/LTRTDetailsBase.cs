/*
 * Base for real-time details controls built from label panels. Each control keeps a flat list of
 * its real-time labels, rebuilt whenever the panel's child list changes. The label fields become
 * the cluster's columns. Cluster updates are matched to labels by item symbol and field. One
 * background thread ticks every active control every 200 ms, so highlights expire. Activation adds
 * a control to the ticked set and deactivation or disposal removes it. All access to that set goes
 * through SyncRoot.
 */
using Solvelin.Ace;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public partial class LTRTDetailsBase : AceRTControlBase
    {
        /// <summary>
        /// The controls the timer thread ticks. It is shared by all instances and guarded by
        /// SyncRoot.
        /// </summary>
        static Set<LTRTDetailsBase> m_DetailsBaseControls = new Set<LTRTDetailsBase>();
        static object SyncRoot = new object();
        protected ItemInfo m_Item;
        private ViewMode m_SelectedViewMode = ViewMode.Recent;
        List<LTRTLabel> m_LTRTLabels = new List<LTRTLabel>();
        /// <summary>
        /// One thread for every instance, started by the static constructor and running while the
        /// process lives.
        /// </summary>
        static Thread m_TimerThread = null;
        LTPanel m_LTPanel;
        DateTime m_LastItemUpdateTime = DateTime.MinValue;
        AceRTControlBase m_AceParent;
        private UpdateMode m_UpdateMode = UpdateMode.Smart;

        public const int TimerTimeout = 200;

        protected LTPanel LTPanel
        {
            get { return m_LTPanel; }
        }

        static LTRTDetailsBase()
        {
            m_TimerThread = new Thread(TimerThread);
            m_TimerThread.IsBackground = true;
            m_TimerThread.Name = "LTRTDetailsBase - TimerThread";
            m_TimerThread.Start(null);
        }

        public LTRTDetailsBase()
        {
            m_LTPanel = new LTPanel();
            m_LTPanel.Dock = DockStyle.Fill;
            Controls.Add(m_LTPanel);
        }

        /// <summary>
        /// Draw styles come from the parent control if one is set, otherwise from this control.
        /// Setting a different parent reapplies the skin.
        /// </summary>
        public AceRTControlBase AceParentControl
        {
            private get { return (m_AceParent == null ? this : m_AceParent); }
            set
            {
                if (m_AceParent == value) return;
                m_AceParent = value;
                OnSkinChanged();
            }
        }

        /// <summary>
        /// Each activation adds the control to the ticked set. The panel event hooks, the first
        /// label scan and the cluster setup happen only on the first activation.
        /// </summary>
        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);

            using (TimedLock.Lock(SyncRoot))
            {
                m_DetailsBaseControls.Add(this);
            }

            if (firstTime)
            {
                m_LTPanel.LTControls.ItemAdded += HandleControlsChange;
                m_LTPanel.LTControls.ItemRemoved += HandleControlsChange;
                m_LTPanel.LTControls.AfterClear += HandleControlsChange;

                GetLTRTLabels();
                // Comes after the label scan, because the cluster columns are taken from the
                // labels' fields.
                OnClusterChanged();
            }
        }

        protected override void OnControlDeactivated()
        {
            // Disables the cluster before leaving so no further updates arrive for a hidden
            // control (a disposed one has none).
            if (Cluster != null)
                Cluster.Enabled = false;
            base.OnControlDeactivated();

            using (TimedLock.Lock(SyncRoot))
            {
                m_DetailsBaseControls.Remove(this);
            }
        }

        public void ActivateControl()
        {
            OnControlActivate(ActiveStatus);
        }

        public void HideControl()
        {
            OnControlDeactivated();
        }

        public void SetID(string id)
        {
            Id = id;
        }

        /// <summary>
        /// The control takes the default draw style. Nested labels take the parent's Caption style.
        /// </summary>
        protected override void OnSkinChanged()
        {
            DrawStyle ds = null;
            AceRTControlBase par = AceParentControl;
            ds = par.GetDrawStyle();
            BackColor = ds.BackColor;
            ForeColor = ds.ForeColor;
            Font = ds.Font;

            ds = par.GetDrawStyle("Caption");
            ColorLTLabels(LTPanel, ds);

            Refresh();
        }

        /// <summary>
        /// Recurses into every child that is not an LTLabel. An LTRTLabel is an LTLabel, so it gets
        /// the Caption colours too, is not recursed into, and also has its repaint forced and its
        /// drawing parameters refreshed.
        /// </summary>
        private void ColorLTLabels(ILTControl c, DrawStyle lblDs)
        {
            foreach (ILTControl ctrl in c.LTControls)
            {
                LTLabel ltLabel;
                ltLabel = ctrl as LTLabel;
                if (ltLabel != null)
                {
                    ltLabel.BackColor = lblDs.BackColor;
                    ltLabel.ForeColor = lblDs.ForeColor;
                    ltLabel.Font = lblDs.Font;
                }
                else
                {
                    ColorLTLabels(ctrl, lblDs);
                }
                LTRTLabel lbl;
                lbl = ctrl as LTRTLabel;
                if (lbl != null)
                {
                    lbl.ForceNeedRepaint();
                    lbl.UpdateDrawingParams(AceParentControl);
                }
            }
        }

        void GetLTRTLabels()
        {
            m_LTRTLabels = ExtractLabels(m_LTPanel);
        }

        /// <summary>
        /// Depth first, with a control's nested labels added before the control itself. Example: a
        /// panel holding label A that holds label B gives [B, A].
        /// </summary>
        List<LTRTLabel> ExtractLabels(ILTControl ctrl)
        {
            List<LTRTLabel> labels = new List<LTRTLabel>();
            foreach (var c in ctrl.LTControls)
            {
                foreach (var l in ExtractLabels(c))
                {
                    labels.Add(l);
                }

                var tL = c as LTRTLabel;
                if (tL != null)
                {
                    labels.Add(tL);
                }
            }
            return labels;
        }

        /// <summary>
        /// Keeps the label list matched to the panel after any add, remove or clear.
        /// </summary>
        void HandleControlsChange(object sender, EventArgs e)
        {
            GetLTRTLabels();
        }

        /// <summary>
        /// Holds SyncRoot for the whole pass over the set, so activation, deactivation and disposal
        /// wait for a tick to finish.
        /// </summary>
        static void TimerThread(object state)
        {
            while (true)
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    foreach (var control in m_DetailsBaseControls)
                    {
                        // Critical note:  MAKE SURE not to make any call to GUI while in this TimedLock since it means a risk of deadlock!
                        control.HandleTimerTick();
                    }
                }

                Thread.Sleep(LTRTDetailsBase.TimerTimeout);
            }
        }

        /// <summary>
        /// Hidden or inactive controls are skipped. Otherwise each label may end its highlight, and
        /// a label that needs a repaint has its parent refreshed.
        /// </summary>
        internal void HandleTimerTick()
        {
            if (!Visible || !ActiveStatus)
                return;

            foreach (var ltLabel in m_LTRTLabels)
            {
                ltLabel.UpdateDrawingParams(AceParentControl);
                if (ltLabel.NeedRepaint)
                {
                    LTControl.UpdateParent(ltLabel);
                }
            }
        }

        /// <summary>
        /// Gives every label the active item's info and the cluster's last value for its field. No
        /// active item, or no info for it, leaves the labels unchanged.
        /// </summary>
        public override void OnClusterItemsChanged()
        {
            base.OnClusterItemsChanged();

            Item item = GetActiveItem();

            if (item == null)
            {
                return;
            }
            
            m_Item = CoreClient.GetItemInfo(item.Symbol, "");
            if (m_Item == null)
            {
                return;
            }

            foreach (var rt in m_LTRTLabels)
            {
                if (!(rt is LTRTLabel lbl)) continue;
                lbl.Item = m_Item;
                // The cluster tells of its items after their values (OnClusterUpdate came first and
                // found no label of the item), so the labels take the values it holds.
                var cu = Cluster.GetLastUpdatedCell(m_Item, lbl.Field);
                if (cu != null)
                    lbl.UpdateAndHighlight(AceParentControl, cu);
            }
        }

        /// <summary>Gives the labels their fields; a details control whose labels are set in code overrides it.</summary>
        public virtual void InitializeRTLables()
        {
        }

        /// <summary>
        /// Lets a subclass assign label fields first, then replaces the cluster's columns with
        /// every label field that has a non-empty symbol.
        /// </summary>
        protected override void OnClusterChanged()
        {
            InitializeRTLables();

            Cluster.Columns.Clear();
            FieldInfoList l = new FieldInfoList();
            
            foreach (var rt in from x in m_LTRTLabels where x.Field != null && x.Field.Symbol != "" select x.Field)
            {
                l.Add(rt);
            }

            Cluster.AddFields(l);

            base.OnClusterChanged();
        }

        /// <summary>
        /// Hidden or inactive controls ignore updates. A cell goes to each label whose item symbol
        /// and field full symbol match it, so duplicate labels all change.
        /// </summary>
        public override void OnClusterUpdate(ClusterUpdates updates)
        {
            base.OnClusterUpdate(updates);
            if (!Visible || !ActiveStatus)
                return;

            foreach (var cu in updates.Cells.Where(x => x.Item != null && x.Field != null))
            {
                foreach (var lbl in from x in m_LTRTLabels where x.Item != null && x.Field != null && x.Item.Symbol == cu.Item.Symbol && x.Field.FullSymbol == cu.Field.FullSymbol select x)
                {
                    lbl.UpdateAndHighlight(AceParentControl, cu);
                    LTControl.UpdateParent(lbl);
                }
            }
        }

        /// <summary>
        /// Removal under SyncRoot stops the timer thread from ticking this control once any running
        /// tick ends. The panel's handlers are detached before the panel is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    m_DetailsBaseControls.Remove(this);
                }

                OnControlDeactivated();

                m_LTPanel.LTControls.ItemAdded -= HandleControlsChange;
                m_LTPanel.LTControls.ItemRemoved -= HandleControlsChange;
                m_LTPanel.LTControls.AfterClear -= HandleControlsChange;
                m_LTPanel.Dispose();
            }
        }

        public LTControlsCollection LTControls
        {
            get { return m_LTPanel.LTControls; }
        }

        internal UpdateMode UpdateMode
        {
            get { return m_UpdateMode; }
            set { m_UpdateMode = value; }
        }

        public virtual ViewMode SelectedViewMode
        {
            get { return m_SelectedViewMode; }
            set { m_SelectedViewMode = value; }
        }
        /// <summary>
        /// Returns the first label in list order that is visible, has a visible parent and contains
        /// the point, or null.
        /// </summary>
        public LTRTLabel GetLabel(Point p)
        {
            foreach (var c in m_LTRTLabels)
            {
                if (c.Visible && c.LTParent != null && c.LTParent.Visible && c.Contains(p))
                {
                    return c;
                }
            }
            return null;
        }
    }
}
