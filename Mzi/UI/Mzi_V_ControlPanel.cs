/*
 * Hosts a view's control in a ToolStripContainer. Build wraps the control in an MTContentPanel in
 * the content area and sets up a toolbar collection, its manager and a mouse dispatcher, while the
 * four edge panels carry the toolbars. The edge panels start hidden; ToolsVisible shows them,
 * refreshing and laying out the toolbars on first show, and a short timer does this after
 * construction when the application options ask for tools on creation. Colors and font from the
 * "ArticleToolBar/" draw style are pushed by reflection into every panel, strip and item, after
 * each layout and on each skin change. The renderer and color table draw from static brushes, pens
 * and draw styles that MziToolStripRenderer.OnSkinChanged rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Solvelin.Ace;
using Solvelin.Ace.Util;
using Lanralin;
using System.Drawing;
using System.Reflection;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Hosts a view control and its toolbars.
    /// </summary>
    public class MziControlPanel : ToolStripContainer
    {
        #region Privates
        /// <summary>
        /// Created in Build and replaced whenever ToolBarCollection is set; it arranges and
        /// refreshes the toolbars of the current collection.
        /// </summary>
        private ToolBarsManager  m_ToolbarsManager;
        private MouseEventsDispatcher m_Dispatcher;
        /// <summary>
        /// Holds the view's control; stays null when the view had no Control at Build time, and
        /// Dispose sets it back to null.
        /// </summary>
        private MTContentPanel m_RealContentPanel;
        /// <summary>
        /// Set once a layout has placed at least one toolbar; while it is false, resize and
        /// visibility changes call LayoutToolbars again.
        /// </summary>
        private bool m_ToolBarsLayoutDone = false;
        private AceToolBarCollection m_ToolBarCollection = null;
        private MziControlView m_MziControlView;
        private bool m_CanDispose = true;
        /// <summary>
        /// Written only at the end of the ToolsVisible setter, so the getter still returns the old
        /// value while that setter runs.
        /// </summary>
        private bool m_ToolsVisible = false;
        #endregion Privates

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal MziControlPanel(MziControlView aceControlView)
        {
            if (aceControlView == null)
                throw new AceNullParameterException("aceControlView");

            // Starts the container at the control's size before fill docking takes over.
            if (aceControlView.MziControl != null)
                this.Size = ((Control)aceControlView.MziControl).Size;

            this.Dock = DockStyle.Fill;

            // All four edge panels share one handler, which builds their toolbars context menu on
            // demand.
            this.TopToolStripPanel.MouseDown += new MouseEventHandler(HandlePanelMouseDown);
            this.LeftToolStripPanel.MouseDown += new MouseEventHandler(HandlePanelMouseDown);
            this.RightToolStripPanel.MouseDown += new MouseEventHandler(HandlePanelMouseDown);
            this.BottomToolStripPanel.MouseDown += new MouseEventHandler(HandlePanelMouseDown);

            //Store the control view for later use
            m_MziControlView = aceControlView;

            // Build needs m_MziControlView, so the view is stored first.
            Build();

            // The option is read here, but the panels are hidden unconditionally below; showing
            // them is left to t_Tick.
            bool toolsVisible = MziGui.Application.Options.ToolsOpenUponCreation;
            this.SetPanelsVisibility(false);

            // Applied once now, then on every application skin change until Dispose unsubscribes.
            this.OnSkinChanged();
            MziGui.Application.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);

            if (toolsVisible)
            {
                // Timer ticks arrive through the UI message loop, so the tools are shown only
                // after the constructor has returned and the message loop runs again.
                Timer t = new Timer() { Interval = 10 };
                t.Tick += new EventHandler(t_Tick);
                t.Start();
            }

            this.HandleCreated += new EventHandler(HandleHandleCreated);

            // A view without a control gets no content panel from Build.
            if (m_RealContentPanel != null)
                m_RealContentPanel.MouseHover += new EventHandler(HandleMouseHover);
        }

        /// <summary>
        /// When the handle is created while the owning page is still loading, the toolbars are laid
        /// out and the skin is applied again.
        /// </summary>
        private void HandleHandleCreated(object sender, EventArgs e)
        {
            var p = MziPage.GetPage(this);
            if (p != null && p.IsLoading)
            {
                this.LayoutToolbars();
                this.OnSkinChanged();
            }
        }
        /// <summary>
        /// One-shot: the timer is stopped and disposed on its first tick, so it sets ToolsVisible
        /// to true once.
        /// </summary>
        private void t_Tick(object sender, EventArgs e)
        {
            Timer t = sender as Timer;
            t.Stop();
            t.Dispose();

            this.ToolsVisible = true;
        }
        void HandleCurrentSkinChanged(object sender, EventArgs e)
        {
            OnSkinChanged();
        }

        /// <summary>
        /// Reads the base toolbar draw style and pushes its back color, fore color and font down
        /// through each edge panel, its tool strips, their items and their drop-down items.
        /// </summary>
        internal void OnSkinChanged()
        {
            DrawStyle ds = MziGui.Application.GetDrawStyle("ArticleToolBar/");
            SetPropertyRecursive(this.BottomToolStripPanel, "BackColor", ds.BackColor);
            SetPropertyRecursive(this.TopToolStripPanel, "BackColor", ds.BackColor);
            SetPropertyRecursive(this.LeftToolStripPanel, "BackColor", ds.BackColor);
            SetPropertyRecursive(this.RightToolStripPanel, "BackColor", ds.BackColor);
            SetPropertyRecursive(this.BottomToolStripPanel, "ForeColor", ds.ForeColor);
            SetPropertyRecursive(this.TopToolStripPanel, "ForeColor", ds.ForeColor);
            SetPropertyRecursive(this.LeftToolStripPanel, "ForeColor", ds.ForeColor);
            SetPropertyRecursive(this.RightToolStripPanel, "ForeColor", ds.ForeColor);

            SetPropertyRecursive(this.BottomToolStripPanel, "Font", ds.Font);
            SetPropertyRecursive(this.TopToolStripPanel, "Font", ds.Font);
            SetPropertyRecursive(this.LeftToolStripPanel, "Font", ds.Font);
            SetPropertyRecursive(this.RightToolStripPanel, "Font", ds.Font);
        }

        /// <summary>
        /// Sets the named public property by reflection wherever the object has one and recurses
        /// regardless, so a panel without the property still passes the value to its children; for
        /// example a ToolStripPanel reaches each ToolStrip, then each button, then each drop-down
        /// menu entry.
        /// </summary>
        private void SetPropertyRecursive(object o, string propName, object value)
        {
            Control c = o as Control;
            ToolStripDropDownItem item = o as ToolStripDropDownItem;

            PropertyInfo pi = o.GetType().GetProperty(propName);
            if (pi != null)
                pi.SetValue(o, value, null);

            // A ToolStrip is also a Control, so its items are walked here and its child controls
            // in the next block.
            ToolStrip ts = c as ToolStrip;

            if (ts != null)
            {
                foreach (ToolStripItem tsi in ts.Items)
                {
                    this.SetPropertyRecursive(tsi, propName, value);
                }
            }

            if (c != null)
            {
                foreach (Control cc in c.Controls)
                {
                    this.SetPropertyRecursive(cc, propName, value);
                }
            }

            if (item != null)
            {
                foreach (ToolStripItem tsi in item.DropDownItems)
                {
                    this.SetPropertyRecursive(tsi, propName, value);
                }
            }
        }
        #endregion Constructor

        #region Dispose
        // Set this to a property, as we sometimes needs to dispose our MziNewWidget (e.g. MenuPanel.Dispose when restarting the application)
        // but we don't want to dispose the panel as well, as we are re-using the panel for the edit widget!
        internal bool CanDispose
        {
            get { return m_CanDispose; }
            set { m_CanDispose = value; }
        }

        /// <summary>
        /// Dispose()
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // This cleanup runs even when CanDispose is false; only base.Dispose is skipped.
            if (disposing)
            {
                // The application-wide event would otherwise keep a reference to this panel and
                // keep calling OnSkinChanged on it.
                MziGui.Application.CurrentSkinChanged -= HandleCurrentSkinChanged;

                if (m_Dispatcher != null)
                {
                    m_Dispatcher.StopDispatch();
                    m_Dispatcher = null;
                }

                if (m_RealContentPanel != null)
                {
                    // The control is made inactive while it is whole, as an article does before it
                    // lets a control go: its own Dispose frees what its deactivation uses.
                    if (MziControl != null)
                        MziControl.ActiveStatus = false;
                    // A new delegate to the same method and target compares equal, so this removes
                    // the handler the constructor added.
                    m_RealContentPanel.MouseHover -= new EventHandler(HandleMouseHover);
                    m_RealContentPanel.Dispose();
                }
                m_RealContentPanel = null;

                if (m_ToolbarsManager != null)
                {
                    m_ToolbarsManager.ToolBars.Clear();

                }
                m_ToolbarsManager = null;
            }

            // Only dispose if necessary - see comment further above
            if (CanDispose)
            {
                base.Dispose(disposing);
            }
            // Reset after every call, so setting CanDispose to false suppresses base disposal for
            // the next Dispose only.
            CanDispose = true;
        }
        #endregion Dispose

        #region Dispatcher
        /// <summary>
        /// Build creates it to forward Down mouse events from the control to this panel; Dispose
        /// stops it.
        /// </summary>
        public MouseEventsDispatcher Dispatcher
        {
            get { return m_Dispatcher; }
            set { m_Dispatcher = value; }
        }
        #endregion

        #region Mouse Events
        void HandleMouseHover(object sender, EventArgs e)
        {
            ShowNewControlsControl();
        }

        /// <summary>
        /// Moves the view's control into the content panel when it is a NewControlsControl and is
        /// not already there, detaching it from any previous parent first; other controls are left
        /// alone.
        /// </summary>
        public void ShowNewControlsControl()
        {
            Solvelin.Ace.UI.NewControlsControl ncc = m_MziControlView.MziControl as NewControlsControl;
            if (ncc == null)
                return;

            if (ncc.Parent == m_RealContentPanel)
                return;

            if (ncc.Parent != null)
                ncc.Parent.Controls.Remove(ncc);

            // Clearing first leaves the NewControlsControl as the content panel's only child.
            m_RealContentPanel.Controls.Clear();
            m_RealContentPanel.Controls.Add(ncc);
        }

        /// <summary>
        /// Right-click menu of the edge panels: lists every toolbar as a checkable entry, then
        /// forwards the mouse down to the mesh of the view's control.
        /// </summary>
        private void HandlePanelMouseDown(object sender, MouseEventArgs e)
        {
            ToolStripPanel tsp = sender as ToolStripPanel;

            if (tsp == null)
                return;

            // The menu is created before the visibility check, so a panel with hidden tools still
            // gets an empty menu.
            if (tsp.ContextMenuStrip == null)
                tsp.ContextMenuStrip = new ContextMenuStrip();

            ContextMenuStrip cms = tsp.ContextMenuStrip;

            // No toolbars context menu while the tools are hidden.
            if (!ToolsVisible)
                return;
            /*
            Define the ToolBars PopupMenu
            */
            cms.Items.Clear();
            foreach (var tb in this.ToolBarCollection)
            {
                ToolStripMenuItem item = new ToolStripMenuItem();
                item.Checked = tb.ToolBarVisible;
                // A toolbar with an empty Text is listed by its Name.
                item.Text = tb.Text != "" ? tb.Text : tb.Name;
                item.Tag = tb;
                // Only the EventArgs overload matches EventHandler, so menu clicks go to the
                // toggle handler below.
                item.Click += new EventHandler(HandlePanelMouseDown);
                cms.Items.Add(item);
            }

            // The mouse down is forwarded after the menu is built.
            MziMesh mesh = MziMesh.GetMesh(this.m_MziControlView.MziControl as Control);
            if (mesh != null)
                mesh.FireMouseDown(e);
        }

        /// <summary>
        /// Toggles one toolbar from its menu entry, copies the new visibility into the layout's
        /// toolbar collection under the same name so it can be persisted, then re-adjusts the
        /// view's toolbars.
        /// </summary>
        private void HandlePanelMouseDown(object sender, EventArgs e)
        {
            ToolStripMenuItem tsmi = sender as ToolStripMenuItem;

            if (tsmi == null)
                return;

            //Get the ToolBar from the ContextMenuStrip
            AceToolBar tb = tsmi.Tag as AceToolBar;
            if (tb == null)
                return;

            //Don't allow, that every toolbar is hidden
            if (tsmi.Checked)
            {
                // Counts visible toolbars; with three toolbars of which only the clicked one is
                // visible, visible is 1 and hiding it is refused.
                int visible = 0;
                foreach (var d in this.ToolBarCollection)
                {
                    if (d.ToolBarVisible)
                        visible++;
                }

                if (visible == 1)
                    return;
            }

            //Set the visibility from the ContextMenu to the Toolbar
            tsmi.Checked = !tsmi.Checked;
            tb.ToolBarVisible = tsmi.Checked;

            //Get the ToolBarCollection from the LayoutProperties
            AceToolBarCollection tbs = m_MziControlView.ToolBarsFromLayout;


            //Set the visibility from the Toolbar to the ToolbarCollection, so the Layout can get Persisted by MZI
            if (tbs != null && tbs.ContainsKey(tb.Name))
            {
                tbs[tb.Name].ToolBarVisible = tb.ToolBarVisible;
            }

            // Reapplying the skin colors whatever controls the adjustment has added.
            m_MziControlView.AdjustToolbars();
            OnSkinChanged();
        }

        #endregion Events

        #region Controlling of IMziControl 
        /// <summary>
        /// The getter asks the content panel; the setter removes the control the content panel
        /// reports and adds the new value as its child, skipping a value that is not a Control.
        /// </summary>
        public IMziControl MziControl
        {
            get { return m_RealContentPanel.MziControl; }
            set
            {
                Control c = m_RealContentPanel.MziControl as Control;
                if (c != null)
                    this.m_RealContentPanel.Controls.Remove(c);

                c = value as Control;
                if (c != null)
                    this.m_RealContentPanel.Controls.Add(c);
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds all four edge panels from scratch in the order the manager returns, flowing
        /// toolbars with a 3-pixel gap and wrapping to a new row or column when the next one would
        /// not fit the client area; does nothing before the control is created.
        /// </summary>
        public void LayoutToolbars()
        {
            if (!this.Created)
                return;

            this.TopToolStripPanel.Controls.Clear();
            this.LeftToolStripPanel.Controls.Clear();
            this.BottomToolStripPanel.Controls.Clear();
            this.RightToolStripPanel.Controls.Clear();

            if (m_ToolbarsManager != null)
            {
                var list = m_ToolbarsManager.ArrangeToolbars(this.ToolBarCollection);
                foreach (AceToolBar tb in list)
                {
                    // A disposed toolbar is logged and skipped rather than added to a panel.
                    if (tb.IsDisposed)
                    {
                        Logger.WriteError("MziControlPanel.LayoutToolbars() - toolbar is disposed!!");
                        continue;
                    }

                    System.Drawing.Size s = tb.PreferredSize;
                    ToolStripPanel tsp = AceToolBar.InternalPanelFromEdge(this, tb.Edge);
                    if (IsHorizontal(tsp))
                    {
                        int count = tsp.Controls.Count;
                        if (count == 0)
                            tb.SetBounds(0, 0, s.Width, s.Height);
                        else
                        {
                            Control pred = tsp.Controls[count - 1];

                            int w = this.ClientRectangle.Width;

                            // Only the last placed toolbar is compared: with width 500, pred.Right
                            // 400 and s.Width 120, 3 + 400 + 120 = 523 > 500, so the toolbar
                            // starts a new row at x 0, one pixel below pred.
                            if ((3 + pred.Right + s.Width) > w)
                            {
                                tb.SetBounds(0, pred.Bottom + 1, s.Width, s.Height);
                            }
                            else
                                tb.SetBounds(pred.Right + 3, pred.Top, s.Width, s.Height);
                        }
                    }
                    else
                    {
                        int count = tsp.Controls.Count;
                        if (count == 0)
                            tb.SetBounds(0, 0, s.Width, s.Height);
                        else
                        {
                            Control pred = tsp.Controls[count - 1];

                            int h = this.ClientRectangle.Height;

                            // Vertical panels stack downwards; when the next toolbar would pass
                            // the client height it starts a new column at the top, one pixel right
                            // of pred.
                            if ((3 + pred.Bottom + s.Height) > h)
                            {
                                tb.SetBounds(pred.Right + 1, 0, s.Width, s.Height);
                            }
                            else
                                tb.SetBounds(pred.Left, pred.Bottom + 3, s.Width, s.Height);
                        }
                        // The first toolbar of a vertical panel is moved to the left margin and 3
                        // pixels down, replacing the 0, 0 bounds set above.
                        if (count == 0)
                            tb.SetBounds(this.Margin.Left, 3, s.Width, s.Height);
                    }
                    tsp.Controls.Add(tb);

                    // Called after the toolbar is in its panel.
                    tb.SetLayoutLocation();
                }

                // An empty arrangement leaves the flag false, so the next resize or visibility
                // change tries the layout again.
                if (list.Count > 0)
                    m_ToolBarsLayoutDone = true;
            }

            // Newly added toolbars pick up the current skin colors and font.
            OnSkinChanged();
        }

        private bool IsHorizontal(ToolStripPanel tsp)
        {
            if (tsp == this.TopToolStripPanel || tsp == this.BottomToolStripPanel)
                return true;
            else
                return false;
        }

        public bool ToolBarsLayoutDone
        {
            get { return m_ToolBarsLayoutDone; }
            set { m_ToolBarsLayoutDone = value; }
        }

        /// <summary>
        /// Hooked to Resize and VisibleChanged by InitToolBars; lays out only while visible and
        /// until one layout has placed a toolbar.
        /// </summary>
        private void HandleResize(object sender, EventArgs e)
        {
            if (!Visible)
                return;

            if (m_ToolBarsLayoutDone)
                return;

            LayoutToolbars();
        }

        /// <summary>
        /// Empties the edge panels, refreshes the manager without laying out, and hooks the
        /// handlers that run the first layout.
        /// </summary>
        private void InitToolBars()
        {
            this.TopToolStripPanel.Controls.Clear();
            this.LeftToolStripPanel.Controls.Clear();
            this.RightToolStripPanel.Controls.Clear();
            this.BottomToolStripPanel.Controls.Clear();

            if (m_ToolbarsManager != null)
                m_ToolbarsManager.Refresh(false);

            this.Resize += new EventHandler(HandleResize);
            this.VisibleChanged += new EventHandler(HandleResize);
        }

        #region Class Methods
        /// <summary>
        /// Visible
        /// </summary>
        new public bool Visible
        {
            get { return base.Visible; }

            set { base.Visible = value; }
        }

        #endregion Class Methods

        #region Properties
        /// <summary>
        /// GetMziControlPanel()
        /// </summary>
        public static MziControlPanel GetMziControlPanel(Control c)
        {
            // A null control yields null; otherwise the search is left to Util.Window.GetParent.
            if (c == null)
                return null;
            return Util.Window.GetParent<MziControlPanel>(c);
        }

        public AceToolBarCollection ToolBarCollection
        {
            get { return m_ToolBarCollection; }
            internal set
            {
                // Replacing the collection also builds a new manager and reinitialises the panels,
                // but m_ToolBarsLayoutDone keeps its value.
                m_ToolBarCollection = value;
                m_ToolbarsManager = new ToolBarsManager(m_MziControlView, m_ToolBarCollection);
                InitToolBars();

            }
        }

        public MziControlView MziControlView
        {
            get { return m_MziControlView; }
        }
        #endregion Properties

        #region Building
        /// <summary>
        /// Does nothing, leaving no content panel, dispatcher or toolbar manager, unless the view's
        /// control exists and is a Control.
        /// </summary>
        internal void Build()
        {
            // Content
            IMziControl c = m_MziControlView.MziControl;
            if (c == null)
                return;

            Control ic = c as Control;
            if (ic == null)
                return;

            // Our content panel is embedded into MTContentPanel.
            m_RealContentPanel = new MTContentPanel(c);
            m_RealContentPanel.Dock = DockStyle.Fill;
            this.ContentPanel.Controls.Add(m_RealContentPanel);

            m_Dispatcher = new MouseEventsDispatcher(ic, this, MouseEventsDispatcher.Events.Down);

            // Starts with an empty collection and clears the layout flag so the first resize or
            // show lays out.
            m_ToolBarCollection = new AceToolBarCollection();
            m_ToolBarsLayoutDone = false;
            m_ToolbarsManager = new ToolBarsManager(m_MziControlView, m_ToolBarCollection);

            InitToolBars();

        }
        #endregion Building

        public ToolBarsManager ToolBarsManager
        {
            get { return m_ToolbarsManager; }
        }

        /// <summary>
        /// Showing applies the skin before the toolbars are refreshed and laid out; hiding asks
        /// each toolbar to update its location first. In both cases the article's tools button is
        /// synced and the panels are switched before the field is stored.
        /// </summary>
        public bool ToolsVisible
        {
            get { return m_ToolsVisible; }
            set
            {
                // This must be done so that DrawStyles are properly applied to the ToolStripDropDownMenus e.g. for printing
                if (value)
                    this.OnSkinChanged();

                if (!value)
                {
                    foreach (var tb in this.ToolBarCollection)
                    {
                        tb.UpdateLocation();
                    }
                }
                // Only when the panel sits inside an article.
                MziArticle article = MziArticle.GetArticle(this);
                if (article != null)
                    article.SetToolsButton(value);

                // The toolbars, left empty while the control was inactive at the build, are made when shown.
                if (value && m_ToolbarsManager != null)
                {
                    // The refresh is repeated on every show; the layout runs only until it has
                    // placed a toolbar.
                    m_ToolbarsManager.Refresh(false);
                    if (!m_ToolBarsLayoutDone)
                        LayoutToolbars();
                }
                this.SetPanelsVisibility(value);

                m_ToolsVisible = value;
            }
        }

        private void SetPanelsVisibility(bool value)
        {
            this.TopToolStripPanelVisible = value;
            this.LeftToolStripPanelVisible = value;
            this.RightToolStripPanelVisible = value;
            this.BottomToolStripPanelVisible = value;
        }
    }

    /// <summary>
    /// Renders toolbars without borders or image margins, painting selected, checked and separator
    /// items with brushes and pens shared by all instances and built by the static OnSkinChanged.
    /// </summary>
    public class MziToolStripRenderer : ToolStripProfessionalRenderer
    {
        public MziToolStripRenderer()
            : base(new MziToolStripColorTable())
        {
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // We don't want a border for the toolstrip, to make it more beautiful.
            return;
        }

        /// <summary>
        /// Null until OnSkinChanged has run; each pair stays null when its draw style is missing.
        /// </summary>
        private static System.Drawing.Brush m_Brush = null;
        private static System.Drawing.Pen m_Pen = null;
        private static System.Drawing.Brush m_SelectedBrush = null;
        private static System.Drawing.Pen m_SelectedPen = null;
        private static System.Drawing.Brush m_CheckedBrush = null;
        private static System.Drawing.Pen m_CheckedPen = null;

        /// <summary>
        /// Start as new objects so the color table has something to read before the first skin
        /// change.
        /// </summary>
        internal static DrawStyle DrawStyle = new DrawStyle();
        internal static DrawStyle SelectedDrawStyle = new DrawStyle();
        internal static DrawStyle CheckedDrawStyle = new DrawStyle();

        /// <summary>
        /// A selected button gets the highlight, an unselected CheckOnClick button that is checked
        /// gets the checked fill and border, and any other button gets no background.
        /// </summary>
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            ToolStripButton tsb = e.Item as ToolStripButton;
            if (tsb.Selected)
            {
                DrawSelectedItem(e.Item, e.Graphics);
            }
            else
            {
                if (tsb.CheckOnClick && tsb.Checked)
                {
                    if (m_CheckedBrush == null || m_CheckedPen == null)
                        return;

                    // Size minus one keeps the one-pixel border inside the item: a 24 by 22 item
                    // gives a 23 by 21 rectangle whose outline covers pixels 0 to 23 and 0 to 21.
                    Rectangle r = new Rectangle(0, 0, e.Item.Size.Width - 1, e.Item.Size.Height - 1);
                    e.Graphics.FillRectangle(m_CheckedBrush, r);
                    e.Graphics.DrawRectangle(m_CheckedPen, r);
                }
            }
        }

        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected)
            {
                DrawSelectedItem(e.Item, e.Graphics);
            }
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            if (e.Item is ToolStripSplitButton && e.Item.Selected)
                DrawSelectedItem(e.Item, e.Graphics);

            // The arrow follows the item's ForeColor, which the panel's OnSkinChanged sets from
            // the skin.
            e.ArrowColor = e.Item.ForeColor;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected)
            {
                DrawSelectedItem(e.Item, e.Graphics);
            }
        }

        /// <summary>
        /// Relies on m_Brush and m_Pen having been built by OnSkinChanged; other separator item
        /// types are drawn by the base renderer.
        /// </summary>
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            if (!(e.Item is ToolStripSeparator))
            {
                base.OnRenderSeparator(e);
                return;
            }

            int width = e.Item.Width;
            int height = e.Item.Height;

            e.Graphics.FillRectangle(m_Brush, 0, 0, width, height);

            // A horizontal separator 30 wide and 6 high gets a line from 4, 3 to 26, 3; a vertical
            // one is inset 2 pixels at top and bottom instead.
            if (!e.Vertical)
                e.Graphics.DrawLine(m_Pen, 4, height / 2, width - 4, height / 2);
            else
                e.Graphics.DrawLine(m_Pen, width / 2, 2, width / 2, height - 2);
        }

        /// <summary>
        /// Only drop-downs get a background from the renderer; other tool strips get none here.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            if (!(e.ToolStrip is ToolStripDropDown))
                return;

            Rectangle rect = new Rectangle(
                e.AffectedBounds.X,
                e.AffectedBounds.Y,
                e.AffectedBounds.Width,
                e.AffectedBounds.Height);

            e.Graphics.FillRectangle(m_Brush, rect);
        }

        /// <summary>
        /// Leaves the image margin unpainted.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            return;
        }

        /// <summary>
        /// Fills the check area with the selected brush while the item is selected or pressed,
        /// otherwise with the checked brush, and draws the check image only for checked menu items
        /// and buttons.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Brush brush = m_CheckedBrush;
            if (e.Item.Selected || e.Item.Pressed)
            {
                brush = m_SelectedBrush;
            }

            if (brush != null)
                e.Graphics.FillRectangle(brush, e.ImageRectangle);

            bool isChecked = false;

            ToolStripMenuItem tsmi = e.Item as ToolStripMenuItem;
            ToolStripButton tsb = e.Item as ToolStripButton;

            if ((tsmi != null && tsmi.Checked) || (tsb != null && tsb.Checked))
                isChecked = true;

            if (isChecked)
            {
                Image img = ImageLoader.Load("__checkedmenu.png", true);
                e.Graphics.DrawImage(img, e.ImageRectangle.Location);
            }
        }

        /// <summary>
        /// Draws nothing unless the item is selected and the selected brush and pen exist.
        /// </summary>
        private void DrawSelectedItem(ToolStripItem item, Graphics g)
        {
            if (!item.Selected)
                return;

            if (m_SelectedBrush == null || m_SelectedPen == null)
                return;

            Rectangle r = new Rectangle(0, 0, item.Size.Width - 1, item.Size.Height - 1);
            g.FillRectangle(m_SelectedBrush, r);
            g.DrawRectangle(m_SelectedPen, r);
        }

        /// <summary>
        /// Disposes and nulls every brush and pen before rebuilding them from the base, selected
        /// and checked toolbar styles; a missing style leaves its pair null, which turns off the
        /// matching highlight, and keeps that style's previous static value.
        /// </summary>
        public static void OnSkinChanged()
        {
            if (m_Brush != null)
                m_Brush.Dispose();
            m_Brush = null;

            if (m_Pen != null)
                m_Pen.Dispose();
            m_Pen = null;

            if (m_SelectedBrush != null)
                m_SelectedBrush.Dispose();
            m_SelectedBrush = null;

            if (m_SelectedPen != null)
                m_SelectedPen.Dispose();
            m_SelectedPen = null;

            if (m_CheckedBrush != null)
                m_CheckedBrush.Dispose();
            m_CheckedBrush = null;

            if (m_CheckedPen != null)
                m_CheckedPen.Dispose();
            m_CheckedPen = null;

            DrawStyle ds = MziGui.Application.GetDrawStyle("ArticleToolBar/");
            if (ds != null)
            {
                DrawStyle = ds;
                m_Brush = new SolidBrush(ds.BackColor);
                m_Pen = new Pen(ds.ForeColor);
            }

            ds = MziGui.Application.GetDrawStyle("ArticleToolBar/Selected");
            if (ds != null)
            {
                SelectedDrawStyle = ds;
                m_SelectedBrush = new SolidBrush(ds.BackColor);
                m_SelectedPen = new Pen(ds.ForeColor);
            }

            ds = MziGui.Application.GetDrawStyle("ArticleToolBar/Checked");
            if (ds != null)
            {
                CheckedDrawStyle = ds;
                m_CheckedBrush = new SolidBrush(ds.BackColor);
                m_CheckedPen = new Pen(ds.ForeColor);
            }
        }
    }

    /// <summary>
    /// Feeds ProfessionalColorTable from the renderer's static draw styles, so colors follow the
    /// last skin change.
    /// </summary>
    public class MziToolStripColorTable : ProfessionalColorTable
    {
        public override Color CheckBackground
        {
            get { return MziToolStripRenderer.CheckedDrawStyle.BackColor; }
        }

        public override Color MenuItemSelected
        {
            get { return MziToolStripRenderer.SelectedDrawStyle.BackColor; }
        }

        /// <summary>
        /// Begin, middle and end of each pressed and selected gradient all return the same color,
        /// giving a flat fill.
        /// </summary>
        public override Color MenuItemPressedGradientBegin
        {
            get { return MziToolStripRenderer.SelectedDrawStyle.BackColor; }
        }
        public override Color MenuItemPressedGradientEnd
        {
            get { return MziToolStripRenderer.SelectedDrawStyle.BackColor; }
        }

        public override Color MenuItemPressedGradientMiddle
        {
            get { return MziToolStripRenderer.SelectedDrawStyle.BackColor; }
        }

        public override Color MenuItemSelectedGradientBegin
        {
            get { return MziToolStripRenderer.SelectedDrawStyle.BackColor; }
        }
        public override Color MenuItemSelectedGradientEnd
        {
            get { return MziToolStripRenderer.SelectedDrawStyle.BackColor; }
        }

        public override Color MenuItemBorder
        {
            get { return MziToolStripRenderer.SelectedDrawStyle.ForeColor; }
        }
    }

}
