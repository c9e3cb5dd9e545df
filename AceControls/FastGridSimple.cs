/*
 * Turns the base FastGrid into a plain grid. Sorting, grouping, totals, row headers and the grid's
 * own horizontal scrollbar are switched off. A separate HScrollBar docked under the grid sets the
 * grid's horizontal offset. Column, size and visibility events all lead to AdjustHScroller, which
 * sizes that scrollbar to the width of the non-frozen columns. Drag events are rebuilt with only
 * known data formats before the base handlers see them, and item changes are moved to the
 * application bar's UI thread before ItemsChanged is raised.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using Lanralin.Core;
using Janus.Windows.GridEX;

namespace Solvelin.Ace.UI
{
    [MziControl(false)]
    public class FastGridSimple : FastGrid
    {
        /// <summary>
        /// Takes the place of the grid's horizontal scrollbar; its Value is a pixel offset that is
        /// copied into DataGrid.HorizontalScrollingOffset.
        /// </summary>
        private System.Windows.Forms.HScrollBar m_HScrollBar;

        public FastGridSimple()
        {

            // Layout is suspended while the grid and scrollbar are set up and added;
            // ResumeLayout(false) at the end does not force an immediate layout pass.
            SuspendLayout();

            DataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            DataGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            DataGrid.ColumnHeadersHeight = 30;

            DataGrid.RowHeadersVisible = false;
            DataGrid.ScrollBars = ScrollBars.Vertical;

            AllowSort = false;
            Grouping = GridGrouping.None;
            ShowTotals = GrandTotal = false;

            // The grid docks at the top and the scrollbar at the bottom, so the grid's width
            // follows the control and only its height is set by hand, here and in
            // FastGridSimple_SizeChanged.
            DataGrid.Dock = DockStyle.Top;

            m_HScrollBar = new HScrollBar();
            m_HScrollBar.Dock = System.Windows.Forms.DockStyle.Bottom;
            m_HScrollBar.Size = new System.Drawing.Size(Width, 21);
            m_HScrollBar.RightToLeft = DataGrid.RightToLeft;

            Controls.Add(m_HScrollBar);

            DataGrid.Width = Width;
            // The grid's height leaves room for the 21-pixel scrollbar; for example, a 300-pixel
            // control gives the grid 279.
            DataGrid.Height = Height - m_HScrollBar.Height;

            this.SizeChanged += new EventHandler(FastGridSimple_SizeChanged);
            m_HScrollBar.ValueChanged += new EventHandler(HScrollBar_ValueChanged);
            DataGrid.Columns.CollectionChanged += new CollectionChangeEventHandler(Columns_CollectionChanged);
            DataGrid.ColumnWidthChanged += new System.Windows.Forms.DataGridViewColumnEventHandler(DataGrid_ColumnWidthChanged);
            DataGrid.ColumnStateChanged += new DataGridViewColumnStateChangedEventHandler(DataGrid_ColumnStateChanged);
            DataGrid.RightToLeftChanged += new EventHandler(DataGrid_RightToLeftChanged);
            DataGrid.VisibleChanged += new EventHandler(DataGrid_VisibleChanged);

            ResumeLayout(false);
        }
        
        protected override void SetClusterUpdatesBounds()
        {
            // do nothing
        }

        /// <summary>
        /// Builds a new DataObject that holds only FieldInfoList, FieldInfo, Field, Context and
        /// this control's own type, then wraps it in new DragEventArgs with the original key state,
        /// position and effects. Field and the control's own type are stored under an explicit type
        /// key; the others are keyed by the runtime type of the stored object.
        /// </summary>
        private DragEventArgs ConvertDragArgs(DragEventArgs e)
        {
            DataObject dataObject = new DataObject();

            if (e.Data.GetDataPresent(typeof(FieldInfoList)))
                dataObject.SetData(e.Data.GetData(typeof(FieldInfoList)) as FieldInfoList);

            if (e.Data.GetDataPresent(typeof(FieldInfo)))
                dataObject.SetData(e.Data.GetData(typeof(FieldInfo)) as FieldInfo);

            if (e.Data.GetDataPresent(typeof(Field)))
                dataObject.SetData(typeof(Field), e.Data.GetData(typeof(Field)));

            if (e.Data.GetDataPresent(typeof(Lanralin.Core.Context)))
                dataObject.SetData(e.Data.GetData(typeof(Lanralin.Core.Context)) as Lanralin.Core.Context);

            if (e.Data.GetDataPresent(this.GetType()))
                dataObject.SetData(this.GetType(), e.Data.GetData(this.GetType()));

            return new DragEventArgs(dataObject, e.KeyState, e.X, e.Y, e.AllowedEffect, e.Effect);
        }

        protected override void HandleDoubleClick(object sender, System.EventArgs e)
        {
            // do not handle double click = let's members get this handled
            // this prevents heavy CPU calcualtions created by our base class
        }

        /// <summary>
        /// Runs the base double-click handling that HandleDoubleClick skips, with this control as
        /// sender and empty event args.
        /// </summary>
        public void DefaultHandleDoubleClick()
        {
            base.HandleDoubleClick(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// The base handler works on the converted args, and its chosen Effect is copied back to
        /// the caller's args, because the caller's object is the one the drag operation reads.
        /// </summary>
        protected override void HandleDragOver(object sender, DragEventArgs e)
        {
            DragEventArgs myEventArgs = ConvertDragArgs(e);
            base.HandleDragOver(sender, myEventArgs);
            e.Effect = myEventArgs.Effect;
        }

        protected override void HandleDragDrop(object sender, DragEventArgs e)
        {
            DragEventArgs myEventArgs = ConvertDragArgs(e);
            base.HandleDragDrop(sender, myEventArgs);
            e.Effect = myEventArgs.Effect;
        }

        internal void InternalHandleDragOver(object sender, DragEventArgs e)
        {
            HandleDragOver(sender, e);
        }

        internal void InternalHandleDragDrop(object sender, DragEventArgs e)
        {
            HandleDragDrop(sender, e);
        }

        void DataGrid_ColumnStateChanged(object sender, System.Windows.Forms.DataGridViewColumnStateChangedEventArgs e)
        {
            AdjustHScroller();
        }

        /// <summary>
        /// Recalculation is skipped while the grid is hidden and done again once it becomes
        /// visible.
        /// </summary>
        void DataGrid_VisibleChanged(object sender, EventArgs e)
        {
            if (!DataGrid.Visible) return;
            
            AdjustHScroller();
        }

        void DataGrid_RightToLeftChanged(object sender, EventArgs e)
        {
            m_HScrollBar.RightToLeft = DataGrid.RightToLeft;
        }

        void DataGrid_ColumnWidthChanged(object sender, System.Windows.Forms.DataGridViewColumnEventArgs e)
        {
            AdjustHScroller();
        }

        void Columns_CollectionChanged(object sender, CollectionChangeEventArgs e)
        {
            AdjustHScroller();
        }

        void HScrollBar_ValueChanged(object sender, EventArgs e)
        {
            DataGrid.HorizontalScrollingOffset = m_HScrollBar.Value;
        }

        /// <summary>
        /// Width follows the top dock, so only the height is recomputed before the scrollbar range
        /// is refreshed.
        /// </summary>
        void FastGridSimple_SizeChanged(object sender, EventArgs e)
        {
            DataGrid.Height = Height - m_HScrollBar.Height;
            AdjustHScroller();
        }

        /// <summary>
        /// Maximum is the width of the visible non-frozen columns. LargeChange is the width left to
        /// show them: display width minus frozen columns, minus a 3-pixel margin, minus row
        /// headers, with a floor of 5. Example: visible columns 800 and frozen 100 give Maximum
        /// 700; a display of 500 gives LargeChange 397, so Value can reach 700 - 397 + 1 = 304.
        /// With a display of 900 the space (797) is more than 700, so LargeChange becomes 700 and
        /// the bar is disabled.
        /// </summary>
        void AdjustHScroller()
        {
            m_HScrollBar.Minimum = 0;
            m_HScrollBar.SmallChange = 1;

            int frozenWidth = DataGrid.Columns.GetColumnsWidth(DataGridViewElementStates.Frozen);
            int mainWidth = DataGrid.Columns.GetColumnsWidth(DataGridViewElementStates.Visible) - frozenWidth;

            m_HScrollBar.Maximum = mainWidth;
            int lc = DataGrid.DisplayRectangle.Width - frozenWidth - 3;

            if (DataGrid.RowHeadersVisible) lc -= DataGrid.RowHeadersWidth;
            if (lc < 5) lc = 5;

            if (lc > mainWidth)
            {
                lc = mainWidth;
                m_HScrollBar.Enabled = false;
            }
            else
                if (!m_HScrollBar.Enabled)
                    m_HScrollBar.Enabled = true;            
            m_HScrollBar.LargeChange = lc;
        }

        // called only when control is active and here is the place to load the control from
        protected override bool InternalLoadFromElement()
        {
            return ActiveStatus;
        }

        protected override void OnControlActivate(bool firstTime)
        {
            // Base activation runs first; on the first activation only, row headers, grouping and
            // frozen columns are then reset, which overrides whatever the base set.
            base.OnControlActivate(firstTime);

            if (firstTime)
            {                
                DataGrid.RowHeadersVisible = false;
                Grouping = GridGrouping.None;
                FrozenColumnsCount = 0;
            }
        }

        /// <summary>
        /// A drop is accepted only when Field, FieldInfo, FieldInfoList or Context is present; any
        /// other data is refused.
        /// </summary>
        public override bool CanAcceptDragDrop(IDataObject data)
        {
            if (data.GetDataPresent(typeof(Field)))
                return true;
            if (data.GetDataPresent(typeof(FieldInfo)))
                return true;
            if (data.GetDataPresent(typeof(FieldInfoList)))
                return true;
            if (data.GetDataPresent(typeof(Lanralin.Core.Context)))
                return true;
            return false;
        }

        public event EventHandler ContextChanged;
        public override Lanralin.Core.Context Context
        {
            get
            {
                return base.Context;
            }
            set
            {
                // ContextChanged fires after every set, whether or not the value changed.
                base.Context = value;
                if (ContextChanged != null)
                    ContextChanged(this, EventArgs.Empty);
            }
        }

        public override String Caption
        {
            get
            {
                return Text;
            }
        }

        /// <summary>
        /// When the application bar exists and the call is not on its UI thread, the method queues
        /// itself there with BeginInvoke and returns at once. The queued call then runs the base
        /// handling and raises ItemsChanged on that thread. If the bar is null, everything runs on
        /// the calling thread.
        /// </summary>
        public override void OnClusterItemsChanged()
        {
            XMziBar aceBar = MziGui.Application.AceBar;
            if (aceBar != null && aceBar.InvokeRequired)
            {
                Action action = () => OnClusterItemsChanged();
                aceBar.BeginInvoke(action);
                return;
            }
            
            base.OnClusterItemsChanged();
            if (ItemsChanged != null)
                ItemsChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised after the base item-change handling; it is a public delegate field, so outside
        /// code can also assign or invoke it directly.
        /// </summary>
        public System.EventHandler ItemsChanged;

        protected override void HandleKeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            //do nothing
        }
    }
}
