/*
 * Hosts a root MultiSplitter docked to fill the panel and any number of floating MziFrameWin
 * windows added directly as child controls, and tracks which splitter panel is active. Clicks
 * arrive through MouseDown or, for clicks on child controls, through WM_PARENTNOTIFY; both find
 * the splitter panel under the point and make it ActivePanel, which also updates the hot article.
 * A Mode set by the splitting commands and reset by Escape turns the next left click into a split
 * of the panel under the cursor. Control add and remove events show a centered info link only
 * while the mesh is empty, and recompute which articles may maximize. Other members cascade, tile
 * and open floating windows, turn the splitter layout into floating windows, and save, load or
 * clone the layout.
 */
namespace Solvelin.Ace.UI
{
	using Solvelin.Ace;
	using Solvelin.Ace.Util;

	using Lanralin;

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

    [AceObjectImage("Solvelin.Ace.UI.Resources.mesh.png;Mzi")]
	[ToolboxItem(false)]
    [SaveAsElement]
    public class MziMesh : Panel, IMziObject, ISaveable, ICloneable
    {
        /// <summary>
        /// Static, so all meshes share them; every mesh reloads them in ApplySkin, at construction
        /// and on each skin change. GetCursor, RefreshCursor and the Mode setter read them.
        /// </summary>
        private static Cursor m_SplitVertically;
        private static Cursor m_SplitHorizontally;

        # region constants
        /// <summary>
        /// Win32 message ids: WM_PARENTNOTIFY is 0x0210 and WM_LBUTTONDOWN is 0x0201. WndProc
        /// compares the notification's WParam with the second.
        /// </summary>
        private const int WM_PARENTNOTIFY = 528;
        private const int WM_LBUTTONDOWN = 513;
        #endregion

        #region Commands
        /// <summary>
        /// Built by CreateCommands and handed out by GetCurrentCommands. The tile command is
        /// created only when a single notebook is allowed, so it can stay null. Close sets all of
        /// these to null.
        /// </summary>
        private ICommand startHorizontalSplittingCommand = null;
        private ICommand startVerticalSplittingCommand = null;
        private ICommand openFrameWindowCommand = null;
        private ICommand tileFrameWindowsCommand = null;
        private ICommand cascadeFrameWindowsCommand = null;
        private ICommand transformSplittersCommand = null; 
        private AceSimpleCommand m_NewMziControlCommand;
        #endregion

        #region fields
        private LinkLabel m_InfoLink;
        private MeshMode m_Mode;
        /// <summary>
        /// Position of the next window from OpenNewFrameWindow. It moves CascadeDelta further per
        /// window, and goes back to the initial value when no windows remain or the next window
        /// would pass the mesh edge.
        /// </summary>
        private int m_LastLeft = InitialWindowLeft;
        private int m_LastTop = InitialWindowTop;
        /// <summary>
        /// Cache of the floating windows. Each read of AceFrameWinCollection rebuilds it from
        /// Controls. LoadFromElement and Clone iterate whatever it holds at that moment.
        /// </summary>
        private MziFrameWinCollection m_AceFrameWinCollection = new MziFrameWinCollection();

        //
        // root panel
        // Root panel may be not attached to the mesh, or disatatched from it.
        // If m_RootPanel is null, it means that it is detached from mesh and had been cleared.
        // In order to check te root panel always use RootPanel property.
        //
        private MultiSplitter m_RootPanel = null;
        /// <summary>
        /// Filled lazily by the Id getter unless a value is assigned first.
        /// </summary>
        private string m_Id;
        /// <summary>
        /// Changed only through the ActivePanel setter, which turns off the Active flag of the
        /// previous panel before setting it on the new one.
        /// </summary>
        private MziSplitterPanel m_ActivePanel = null;
        /// <summary>
        /// Set by SetHotArticle, and only to articles that are not inside a DrawnPanel.
        /// </summary>
        private MziArticle m_HotArticle = null;
        #endregion

        #region constants
        /// <summary>
        /// The first floating window opens at (350, 30). Each later one is offset by 48 on both
        /// axes, so the second opens at (398, 78).
        /// </summary>
        private const int InitialWindowLeft = 350;
        private const int InitialWindowTop = 30;
        private const int CascadeDelta = 48;
        #endregion

        #region ctors
        /// <summary>
        /// Passing null makes the internal constructor build a fresh MultiSplitter root.
        /// </summary>
        public MziMesh() : this(null) { }

        /// <summary>
        /// Takes an existing splitter as the root; Clone passes a cloned root here. The root is
        /// created, styled and added before any handlers are attached.
        /// </summary>
        internal MziMesh(MultiSplitter sp)
            : base()
        {
            SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            
            this.BorderStyle = BorderStyle.None;
            // The mesh starts at the size of the primary screen's working area, until its
            // container lays it out.
            this.Size = Screen.PrimaryScreen.WorkingArea.Size;

            m_RootPanel = (sp == null) ? new MultiSplitter() : sp;
            // Leaves a 3-pixel margin between the mesh edge and the splitter content.
            m_RootPanel.DockPadding.All = 3;
            m_RootPanel.Location = new Point(0, 0);
            m_RootPanel.Dock = DockStyle.Fill;
            m_RootPanel.DisplayBackText = false;
            this.Controls.Add(m_RootPanel);

            // These publishers are application-wide and keep the mesh reachable. Close removes
            // these same three subscriptions.
            InterceptKeys.EscapeKeyDown += new EventHandler(InterceptKeys_EscapeKeyDown);
            MziGui.Application.AceApplicationEvent += new AceApplicationEventHandler(Application_AceApplicationEvent);
            MziGui.Application.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);

            ApplySkin();

            this.MouseDown += new MouseEventHandler(HandleMouseDown);
            Refresh();

            ContextMenuStrip = new ContextMenuStripExt();
            AddLinkLabel(MziGui.SplitterPanelInfoText);
            // Subscribed only after the root panel and the info link have been added, so adding
            // them does not run OnControlAdded.
            this.ControlRemoved += new ControlEventHandler(MziMesh_ControlRemoved);
            this.ControlAdded += new ControlEventHandler(MziMesh_ControlAdded);
            m_RootPanel.ControlAdded += new ControlEventHandler(m_RootPanel_ControlAdded);
            m_RootPanel.ControlRemoved += new ControlEventHandler(m_RootPanel_ControlRemoved);            
        }
        /// <summary>
        /// Escape cancels splitting mode. The Mode setter then restores the default cursor and
        /// removes the glass overlays.
        /// </summary>
        void InterceptKeys_EscapeKeyDown(object sender, EventArgs e)
        {
            Mode = MeshMode.Normal;
        }
        /// <summary>
        /// Returns the label only while it is actually shown in the mesh, not just created.
        /// </summary>
        internal LinkLabel GetInfoLinkLabel()
        {
            if (m_InfoLink != null && this.Controls.Contains(m_InfoLink))
                return m_InfoLink;
            else
                return null;
        }
        #endregion

        #region on WndProc()
        /// <summary>
        /// p is in mesh client coordinates. A frame window yields the article in its own panel and
        /// is raised gently. A splitter yields the article in the panel under p. Any other child,
        /// or a panel without an article, leaves the active panel unchanged.
        /// </summary>
        private void ProcessParentNotifyMessage(Point p)
        {
            Control ctrl = GetChildAtPoint(p);
            if (ctrl == null)
                return;
            MziArticle article = null;
            MziFrameWin win = ctrl as MziFrameWin;
            if (win != null)
            {
                article = win.MziSplitterPanel.Control as MziArticle;
                win.BringToFrontGently();
            }
            else
            {
                MultiSplitter sp = ctrl as MultiSplitter;
                if (sp != null)
                {
                    MziSplitterPanel panel = sp.MziSplitterPanelAtPoint(p);
                    if(panel != null)
                        article = panel.Control as MziArticle;
                }

            }
            if (article != null)
            {
                // The panel is found again from the article, so it is the panel that directly
                // holds the article.
                MziSplitterPanel panel = MziSplitterPanel.GetMziSplitterPanel(article);
                article.Activate();
                ActivePanel = panel;
            }
        }

        /// <summary>
        /// Windows sends WM_PARENTNOTIFY to the parent when a child gets a button press. This lets
        /// clicks on child controls that handle the mouse themselves still activate their panel.
        /// The message always goes on to base.WndProc afterward.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_PARENTNOTIFY)
            {
                if(m.WParam == (IntPtr)WM_LBUTTONDOWN)
                {
                    // LParam packs x in the low word and y in the high word. For example,
                    // 0x00C80064 gives the point (100, 200) in this mesh's client coordinates.
                    Point point = new Point(m.LParam.ToInt32() & 0xffff, (int)((m.LParam.ToInt32() & 0xffff0000) >> 16));

                    ProcessParentNotifyMessage(point);
                }

            }

            base.WndProc(ref m);
        }
        #endregion

        #region public properties
        
        /// <summary>
        /// True when any floating window exists, or when the splitter root holds content.
        /// </summary>
        internal bool AnyAceControl
        {
            get
            {
                foreach (Control ctrl in this.Controls)
                {
                    if (ctrl is MziFrameWin)
                        return true;
                }

                return this.AnyControlInSplitterPanel;
            }
        }

        /// <summary>
        /// More than one panel counts as content even if all are empty. A single panel counts only
        /// when its status is not Empty. A detached root counts as no content.
        /// </summary>
        internal bool AnyControlInSplitterPanel
        {
            get
            {
                if (m_RootPanel == null || m_RootPanel.MziPanelCollection == null)
                    return false;

                return m_RootPanel.MziPanelCollection.Count > 1 ||
                    m_RootPanel.MziPanelCollection.Count == 1 && m_RootPanel.MziPanelCollection[0].Status != MziSplitterPanel.PanelStatus.Empty;
            }
        }
        #endregion
        
        #region overriden functions

        /// <summary>
        /// Hides the info link once any content exists, then refreshes every article's maximize
        /// button, since the permission depends on the layout.
        /// </summary>
        private void OnControlAdded()
        {
            if (this.AnyAceControl && m_InfoLink != null)
                this.Controls.Remove(m_InfoLink);

            this.SetArticlesMaximizeDockEnabled();
        }

        /// <summary>
        /// Shows the info link again when nothing is left, and refreshes the maximize buttons.
        /// </summary>
        private void OnControlRemoved()
        {
            if(this.AnyAceControl == false)
                this.AddLinkLabel(MziGui.SplitterPanelInfoText);

            this.SetArticlesMaximizeDockEnabled();
        }

        private void m_RootPanel_ControlAdded(object sender, ControlEventArgs e)
        {
            this.OnControlAdded();
        }

        private void m_RootPanel_ControlRemoved(object sender, ControlEventArgs e)
        {
            this.OnControlRemoved();
        }

        private void MziMesh_ControlAdded(object sender, ControlEventArgs e)
        {
            this.OnControlAdded();
        }
        
        /// <summary>
        /// Only frame window removals matter here. Removing the info link or the root panel reaches
        /// this handler and is ignored.
        /// </summary>
        private void MziMesh_ControlRemoved(object sender, ControlEventArgs e)
        {
            MziFrameWin win = e.Control as MziFrameWin;
            if (win == null)
                return;

            // Keeps the cached collection in step with Controls.
            if (m_AceFrameWinCollection != null && m_AceFrameWinCollection.Contains(win))
                m_AceFrameWinCollection.Remove(win);

            this.OnControlRemoved();
        }

        #endregion

        /// <summary>
        /// The event is raised application-wide, so only articles whose enclosing mesh is this one
        /// are handled.
        /// </summary>
        void Application_AceApplicationEvent(object sender, AceApplicationEventArgs e)
        {
            MziArticle article = e.EventData1 as MziArticle;
            if (article == null || GetMesh(article) != this)
                return;

            switch (e.EventType)
            {
                case AceApplicationEventType.ControlAddedToArticle:
                    this.OnControlAdded();
                    break;

                case AceApplicationEventType.ControlRemovedFromArticle:
                    this.OnControlRemoved();
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Raises the first open DrawnPanel found in Controls. Callers run this after bringing
        /// frame windows forward, so the open drawn panel ends up above them.
        /// </summary>
        public void AssureZOrder()
        {
            foreach (Control control in this.Controls)
            {
                DrawnPanel drawnPanel = control as DrawnPanel;
                if (drawnPanel != null && drawnPanel.Status == DrawnPanelStatus.Open)
                {
                    drawnPanel.BringToFront();
                    return;
                }
            }
        }

        /// <summary>
        /// The label is created once and reused. Colors come from the "SplitterPanel" draw style on
        /// every call, so they follow the current skin. The text is centered and added at child
        /// index 0, which puts it on top of the z-order.
        /// </summary>
        internal void AddLinkLabel(string text)
        {
            if (m_InfoLink == null)
            {
                m_InfoLink = new LinkLabel();
                m_InfoLink.LinkBehavior = LinkBehavior.AlwaysUnderline;
                m_InfoLink.AutoSize = true;
                m_InfoLink.RightToLeft = RightToLeft.No;
                m_InfoLink.Size = new Size(100, 13);
                m_InfoLink.LinkClicked += new LinkLabelLinkClickedEventHandler(m_InfoLink_LinkClicked);
            }

            m_InfoLink.Font = SystemFonts.StatusFont;
            m_InfoLink.BackColor = MziGui.Application.GetDrawStyle("SplitterPanel").BackColor;
            m_InfoLink.LinkColor = MziGui.Application.GetDrawStyle("SplitterPanel").ForeColor;

            m_InfoLink.Text = text;
            // Integer division centers the label. For example, an 800×600 mesh and a 100×13 label
            // give the location (350, 293).
            int left = (this.Width - m_InfoLink.Width) / 2;
            int top = (this.Height - m_InfoLink.Height) / 2;
            m_InfoLink.Location = new Point(left, top);

            if (!this.Controls.Contains(m_InfoLink))
            {
                this.Controls.Add(m_InfoLink);
                this.Controls.SetChildIndex(m_InfoLink, 0);
            }
        }

        /// <summary>
        /// Clicking the empty-mesh link opens a floating window, which in turn hides the link
        /// through OnControlAdded.
        /// </summary>
        private void m_InfoLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.OpenNewFrameWindow();
        }

        /// <summary>
        /// Keeps the info link centered when the mesh is resized.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (m_InfoLink != null && this.Controls.Contains(m_InfoLink))
            {
                m_InfoLink.Location = new Point(
                    (this.Width - m_InfoLink.Width) / 2,
                    (this.Height - m_InfoLink.Height) / 2);
            }
        }

        #region Command Handlers
        
        /// <summary>
        /// Has a side effect: when the limit is reached it shows a message box, if a notebook
        /// window is found, and returns false. A limit of 0 uses a separate message. Reading
        /// AceFrameWinCollection also refreshes the cache.
        /// </summary>
        public bool IsFrameWindowsAllowed
        {
            get
            {
                int nWins = AceFrameWinCollection.Count;
                int maxWins = MziGui.Application.Options.MaxFrameWindows;
                if (nWins >= maxWins)
                {
                    string msg = " לא ניתן לפתוח יותר מ";
                    msg = msg + " " + maxWins.ToString() + "  חלונות צפים";
                    if (maxWins == 0)
                        msg = "לא ניתן לפתוח חלונות צפים";

                    MziNotebook nb = MziNotebook.GetWindow(this);
                    if (nb != null)
                        AceMessageBox.Show(nb, "הודעת מערכת", msg);

                    return false;
                }
                else
                    return true;
            }
        }

        /// <summary>
        /// true returns the horizontal-split cursor, false the vertical one. The value is null
        /// until some mesh has run ApplySkin.
        /// </summary>
        public static Cursor GetCursor(bool horiz)
        {
            if (horiz)
                return m_SplitHorizontally;
            else
                return m_SplitVertically;
        }

        private void HandleCurrentSkinChanged(object sender, EventArgs e)
        {
            ApplySkin();
        }

        /// <summary>
        /// Reloads the cursors and rebuilds the commands so their images follow the new skin.
        /// </summary>
        private void ApplySkin()
        {
            m_SplitVertically = ImageLoader.LoadCursor("__CutVertically.cur");
            m_SplitHorizontally = ImageLoader.LoadCursor("__CutHorizontally.cur");

            this.CreateCommands();
        }

        /// <summary>
        /// The strings passed with this are public method names of this class, such as
        /// StartHorizontalSplitting and OpenNewFrameWindow. The open-window caption comes from the
        /// static NewFrameWindowCaption, which this method overwrites for every mesh when only one
        /// notebook is allowed.
        /// </summary>
        private void CreateCommands()
        {
            m_NewMziControlCommand = new AceSimpleCommand("חדש", ImageLoader.Load("Solvelin.Ace.UI.Resources.new.png;Mzi"), null, null, null);
            this.startHorizontalSplittingCommand = new AceSimpleCommand("חתוך אפקית", ImageLoader.Load("Solvelin.Ace.UI.Resources.cuthorizontally.png;Mzi"), this, "StartHorizontalSplitting");
            this.startVerticalSplittingCommand = new AceSimpleCommand("חתוך אנכית", ImageLoader.Load("Solvelin.Ace.UI.Resources.cutvertically.png;Mzi"), this, "StartVerticalSplitting");

            bool singleNotebook = (MziGui.Application.MaxAllowedNotebooks == 1);
            if (singleNotebook)
                NewFrameWindowCaption = "הוסף חלון";

            this.openFrameWindowCommand = new AceSimpleCommand(NewFrameWindowCaption, ImageLoader.Load("Solvelin.Ace.UI.Resources.openframe.png;Mzi"), this, "OpenNewFrameWindow");
            
            if (singleNotebook)
            {
                // With a single notebook, both tile and cascade commands exist. Tiling starts
                // horizontally, and InternalTileFrameWindows may switch direction to fit the
                // area's shape.
                this.tileFrameWindowsCommand = new AceSimpleCommand("סדר חלונות", ImageLoader.Load("Solvelin.Ace.UI.Resources.TileWindowsHorizontal.png;Mzi"), this, "TileFrameWindows", new object[] { TileDirection.Horizontal });
                this.cascadeFrameWindowsCommand = new AceSimpleCommand("מדרג חלונות", ImageLoader.Load("Solvelin.Ace.UI.Resources.controls.png;Mzi"), this, "ArrangeFrameWindows");
            }
            else
                this.cascadeFrameWindowsCommand = new AceSimpleCommand("מדרג חלונות צפים", ImageLoader.Load("Solvelin.Ace.UI.Resources.controls.png;Mzi"), this, "ArrangeFrameWindows");
        }
        #endregion

        /// <summary>
        /// For Top and Bottom, width is applied as the height. DockStyle.None leaves the root panel
        /// unchanged.
        /// </summary>
        internal void RedockRootPanel(DockStyle dockStyle, int width)
        {
            if(m_RootPanel == null)
                return;
            

            if (dockStyle == DockStyle.Fill)
            {
                m_RootPanel.Dock = DockStyle.Fill;
            }
            else if (dockStyle == DockStyle.Top || dockStyle == DockStyle.Bottom)
            {
                m_RootPanel.Height = width;
                m_RootPanel.Dock = dockStyle;
            }
            else if (dockStyle == DockStyle.Left || dockStyle == DockStyle.Right)
            {
                m_RootPanel.Width = width;
                m_RootPanel.Dock = dockStyle;
            }
        }

        #region mouse events
        /// <summary>
        /// The panel under the click is activated in every mode. Only in a splitting mode is it
        /// also split. Holding Shift keeps the mode so several splits can be made in a row.
        /// </summary>
        private void HandleMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            // Uses the current screen mouse position rather than e.Location, so the point is in
            // mesh coordinates whichever control raised the event.
            Point meshPoint = PointToClient(Control.MousePosition);
            MziSplitterPanel panel = MziSplitterPanelAtPoint(meshPoint);
            if (panel != null)
                ActivePanel = panel;

            if (Mode == MeshMode.Normal)
                return;

            if (panel == null)
                return;

            // SplitAtPoint expects the point in the panel's own coordinates.
            meshPoint = MouseLocation.Translate(this, panel, meshPoint);

            // SplittingVertically maps to Orientation.Vertical; any other splitting mode maps to
            // Horizontal.
            panel.SplitAtPoint(meshPoint, (Mode == MeshMode.SplittingVertically) ?
                 Orientation.Vertical : Orientation.Horizontal);

            if ((ModifierKeys & Keys.Shift) != 0)
                return;

            this.Mode = MziMesh.MeshMode.Normal;
        }

        /// <summary>
        /// Children are checked in Controls order, and the first hit wins. Open drawn panels and
        /// floating windows therefore take precedence over the splitter root, which is checked
        /// last. All comparisons are made in screen coordinates.
        /// </summary>
        public MziSplitterPanel MziSplitterPanelAtPoint(Point pt)
        {
            Point screenPoint = this.PointToScreen(pt);
            foreach (Control c in this.Controls)
            {
                DrawnPanel drawnPanel = c as DrawnPanel;
                if (drawnPanel != null && drawnPanel.Status == DrawnPanelStatus.Open)
                {
                    // The bounds are built from Location, which is in the mesh's coordinates, so
                    // the mesh maps them to the screen.
                    Rectangle rectClient = new Rectangle(drawnPanel.Location, drawnPanel.Size);
                    if (!this.RectangleToScreen(rectClient).Contains(screenPoint))
                        continue;

                    // A hit inside an open drawn panel returns its content panel, not the drawn
                    // panel itself.
                    return drawnPanel.ContentPanel;
                }

                MziFrameWin frameWin = c as MziFrameWin;
                if (frameWin != null)
                {
                    MziSplitterPanel panel = frameWin.MziSplitterPanel;
                    if (panel == null)
                        continue;

                    // A floating window counts only inside its splitter panel's client area, so
                    // its frame and caption do not match.
                    if (panel.RectangleToScreen(panel.ClientRectangle).Contains(screenPoint))
                        return panel;
                }
            }

            // Falls back to the splitter root, with the point translated into the root's
            // coordinates. Returns null once the root has been detached.
            if (m_RootPanel != null)
                return m_RootPanel.MziSplitterPanelAtPoint(MouseLocation.Translate(this, m_RootPanel, pt));

            return null;
        }

        #endregion
        #region cursor
        /// <summary>
        /// Removes only the first TransparentPanel found among the control's children.
        /// </summary>
        private void RemoveTransparentPanel(Control ctrl)
        {
            if (ctrl == null)
                return;

            TransparentPanel panel = null;
            foreach (Control child in ctrl.Controls)
            {
                if(child is TransparentPanel)
                {
                    panel = child as TransparentPanel;
                    break;
                }
            }
            
            if (panel == null)
                return;

            ctrl.Controls.Remove(panel);
        }

        /// <summary>
        /// Lays a filled, transparent overlay on top of the control. The overlay forwards all its
        /// mouse events to the mesh, so a split click over a glass control reaches the mesh instead
        /// of the control.
        /// </summary>
        private void SetTransparentPanel(Control ctrl)
        {
            if (ctrl == null)
                return;

            TransparentPanel panel = new TransparentPanel();
            panel.Dock = DockStyle.Fill;
            new MouseEventsDispatcher(panel, this, MouseEventsDispatcher.Events.All);

            ctrl.Controls.Add(panel);
            panel.BringToFront();
        }

        /// <summary>
        /// Covers only panels enumerated from the splitter root, not floating windows. It acts only
        /// where the current control's type carries GlassPanelAttribute. The overlay is always
        /// removed first and re-added only outside Normal mode, so each control keeps at most one.
        /// </summary>
        private void DoTransparentPanels()
        {
            if (RootPanel == null)
                return;

            foreach (MziSplitterPanel panel in RootPanel)
            {
                if (panel.Status != MziSplitterPanel.PanelStatus.ContainsControl)
                    continue;

                MziArticle article = panel.Control as MziArticle;
                if (article == null)
                    continue;

                MziControlView view = article.CurrentControlView;
                if (view == null)
                    continue;

                IMziControl control = view.MziControl;
                if (control == null)
                    continue;
                
                if (Reflection.GetAttribute(typeof(GlassPanelAttribute), control.GetType()) == null)
                    continue;

                RemoveTransparentPanel(control as Control);
                if(Mode != MeshMode.Normal)
                    SetTransparentPanel(control as Control);
            }            
        }

        /// <summary>
        /// Applies the same mode-to-cursor mapping as the Mode setter without changing the mode.
        /// </summary>
        public void RefreshCursor()
        {
            switch (this.m_Mode)
            {
                case MeshMode.SplittingVertically:
                    this.Cursor = MziMesh.m_SplitVertically;
                    break;

                case MeshMode.SplittingHorizontally:
                    this.Cursor = MziMesh.m_SplitHorizontally;
                    break;

                default:
                    this.Cursor = Cursors.Default;
                    break;
            }
        }

        /// <summary>
        /// Assigning the current value does nothing. Any change updates the cursor and adds or
        /// removes the glass overlays.
        /// </summary>
        public MeshMode Mode
        {
            get
            {
                return m_Mode;
            }

            set
            {
                if (m_Mode == value)
                    return;

                m_Mode = value;

                switch (m_Mode)
                {
                    case MeshMode.SplittingVertically:
                        this.Cursor = MziMesh.m_SplitVertically;
                        break;

                    case MeshMode.SplittingHorizontally:
                        this.Cursor = MziMesh.m_SplitHorizontally;
                        break;

                    default:
                        this.Cursor = Cursors.Default;
                        break;
                }
                DoTransparentPanels();
            }
        }

        /// <summary>
        /// Sets the mode first, then tells the root splitter which split orientation to show: true
        /// for horizontal, false for vertical.
        /// </summary>
        public void StartHorizontalSplitting()
        {
            this.Mode = MeshMode.SplittingHorizontally;
            if (RootPanel != null)
                RootPanel.SetSplitMode(true);
        }

        public void StartVerticalSplitting()
        {
            this.Mode = MeshMode.SplittingVertically;
            if (RootPanel != null)
                RootPanel.SetSplitMode(false);
        }
        #endregion
        
        /// <summary>
        /// The limit check comes first and shows its own message. Trace with a 1000-wide mesh and
        /// 600-wide windows: window 1 opens at left 350 and the next left becomes 398. Window 2
        /// opens at 398; the next left would be 446, and 446+600 &gt; 1000, so it resets to 350.
        /// Top keeps growing until it would pass the bottom edge.
        /// </summary>
        public void OpenNewFrameWindow()
        {
            if (!this.IsFrameWindowsAllowed)
                return;

            MziFrameWin win = new MziFrameWin();

            if (AceFrameWinCollection.Count == 0)
            {
                m_LastLeft = InitialWindowLeft;
                m_LastTop = InitialWindowTop;
            }

            win.Left = m_LastLeft;
            win.Top = m_LastTop;
            m_LastLeft += CascadeDelta;
            m_LastTop += CascadeDelta;

            if (m_LastLeft + win.Width > this.Width)
                m_LastLeft = InitialWindowLeft;

            if (m_LastTop + win.Height > this.Height)
                m_LastTop = InitialWindowTop;

            // Adding the window fires ControlAdded, which hides the info link. Only then is the
            // new-controls content placed in its panel.
            this.Controls.Add(win);

            IMziControl control = MziArticle.NewControlsControl;
            win.MziSplitterPanel.InternalAddControl(control);

            // Raises the new window, then lets an open drawn panel stay above it.
            win.BringToFront();
            this.AssureZOrder();
        }

        /// <summary>
        /// Restores a maximized window first, then cascades. Trace with a 1200-wide mesh: right
        /// edges start from 1000 and go to 950, 900 and so on, with tops at 50, 100 and so on. A
        /// right edge that leaves under 300 pixels wraps to width − 50. A top that would leave
        /// under 50 pixels wraps to 0.
        /// </summary>
        public void ArrangeFrameWindows()
        {
            if (this.HasMaximizedWindow())
                MziGui.RestoreMaximizedMziControl();

            int stepTop = 0;
            int stepLeft = this.Width * 5 / 6;
            // Refreshes the cache so the loop sees the current windows in Controls order.
            m_AceFrameWinCollection = AceFrameWinCollection;

            // going backwards to preserve the windows order
            for (int i = m_AceFrameWinCollection.Count - 1; i >= 0; i--)
            {
                MziFrameWin win = m_AceFrameWinCollection[i];
                stepTop += 50;
                stepLeft = stepLeft - 50;

                if (stepLeft - 300 < 0)
                    stepLeft = this.Width - 50;

                if(stepTop + 50 > this.Height)
                    stepTop = 0;

                win.Location = new Point(stepLeft - win.Width, stepTop);
                // Windows are raised from last to first, so the window at index 0 ends up on top,
                // as it was.
                win.BringToFront();
            }

            AssureZOrder();
        }

        /// <summary>
        /// Runs only after the user confirms; the dialog defaults to No. Windows are grouped by
        /// TilePosition. Bottom windows form a full-width band at the bottom, others are tiled
        /// above that band, and on-top windows are tiled inside a smaller inset area while keeping
        /// their size.
        /// </summary>
        public void TileFrameWindows(TileDirection direction)
        {
            if (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, Locale.GetString("סידור חלונות"),
                Locale.GetString("שים לב! סידור החלונות ישנה את מקומם וגודלם.\nהאם אתה בטוח שברצונך לבצע סידור מחדש?")) != AceMessageBoxResult.Yes)
                return;

            if (this.HasMaximizedWindow())
                MziGui.RestoreMaximizedMziControl();

            MziFrameWinCollection bottomWins = new MziFrameWinCollection();
            MziFrameWinCollection topWins = new MziFrameWinCollection();
            MziFrameWinCollection otherWins = new MziFrameWinCollection();

            m_AceFrameWinCollection = AceFrameWinCollection;

            for (int i = 0; i < m_AceFrameWinCollection.Count; i++)
            {
                MziFrameWin win = m_AceFrameWinCollection[i];
                if (win != null)
                {
                    switch (win.TilePosition)
                    {
                        case FrameWinTilePos.Bottom:
                            bottomWins.Add(win);
                            break;

                        case FrameWinTilePos.OnTop:
                            topWins.Add(win);
                            break;

                        default:
                            otherWins.Add(win);
                            break;
                    }
                }
            }

            // The bottom band takes a quarter of the client height, kept between 40 and 250. For
            // example, an 800-high client gives 200.
            int bottomHeight = ClientSize.Height / 4;
            if (bottomHeight < 40)
                bottomHeight = 40;

            if (bottomHeight > 250)
                bottomHeight = 250;

            int y = this.ClientRectangle.Bottom; ;

            for (int i = 0; i < bottomWins.Count; i++)
            {
                // Windows stack upward from the bottom, but never higher than the band. With the
                // band at 200 in an 800-high client, a 150-high window goes to 650. A second
                // 150-high window would go to 500, but is clamped to 600. Only the width is
                // changed.
                int ypos = y - bottomWins[i].Height;
                if (this.ClientRectangle.Height - ypos > bottomHeight)
                    ypos = this.ClientRectangle.Height - bottomHeight;

                int xpos = 0;
                int width = this.ClientRectangle.Width;

                bottomWins[i].Left = xpos;
                bottomWins[i].Top = ypos;
                bottomWins[i].Width = width;
                y = ypos;
            }

            // Everything above the highest bottom window is left for the other windows.
            Rectangle r = new Rectangle(0, 0, this.ClientSize.Width, y);

            InternalTileFrameWindows(otherWins, r, direction);

            // Shrinks the area by 80 pixels on every side, so its width and height each lose 160.
            r.Inflate(-80, -80);
            InternalTileFrameWindows(topWins, r, direction, true);
        }

        /// <summary>
        /// Recursive. A single window fills the area, or is only moved when keepSize is set. Larger
        /// sets are cut into two groups, or three when the count is a multiple of 3 or above 10,
        /// and each group gets an equal slice. Trace for 5 windows: two groups, indexes 0–1 and
        /// 2–4. The 2 split into halves, and the 3 into thirds of one each.
        /// </summary>
        private void InternalTileFrameWindows(MziFrameWinCollection wins, Rectangle r, TileDirection direction, bool keepSize = false)
        {
            if (wins.Count == 0)
                return;

            if (wins.Count == 1)
            {
                wins[0].Left = r.Left;
                wins[0].Top = r.Top;

                if (!keepSize)
                {
                    wins[0].Width = r.Width;
                    wins[0].Height = r.Height;
                }

                wins[0].BringToFront();
                return;
            }

            int nGroups = 2;

            if (wins.Count % 3 == 0 || wins.Count > 10)
                nGroups = 3;

            // The area's shape can override the requested direction. A very wide area, over 1.8
            // times its height, switches Horizontal to Vertical. A tall area switches Vertical to
            // Horizontal. Horizontal slices are rows stacked top to bottom; Vertical slices are
            // columns.
            if (r.Width > 1.8 * r.Height && direction == TileDirection.Horizontal)
                direction = TileDirection.Vertical;

            if (r.Height > r.Width && direction == TileDirection.Vertical)
                direction = TileDirection.Horizontal;

            if (nGroups == 3)
            {
                Rectangle r1, r2, r3;
                if (direction == TileDirection.Horizontal)
                {
                    r1 = new Rectangle(r.Left, r.Top, r.Width, r.Height / 3);
                    r2 = new Rectangle(r.Left, r.Top + r.Height / 3, r.Width, r.Height / 3);
                    // The third slice is aligned to the far edge. With a height of 100, the rows
                    // are 0–33, 33–66 and 67–100, and the rounding remainder lies between the
                    // second and third.
                    r3 = new Rectangle(r.Left, r.Bottom - r.Height / 3, r.Width, r.Height / 3);
                }
                else
                {
                    r1 = new Rectangle(r.Left, r.Top, r.Width / 3, r.Height);
                    r2 = new Rectangle(r.Left + r.Width / 3, r.Top, r.Width / 3, r.Height);
                    r3 = new Rectangle(r.Right - r.Width / 3, r.Top, r.Width / 3, r.Height);
                }

                MziFrameWinCollection wins1 = new MziFrameWinCollection();
                MziFrameWinCollection wins2 = new MziFrameWinCollection();
                MziFrameWinCollection wins3 = new MziFrameWinCollection();

                // Indexes are split by integer thirds. With 6 windows, indexes 0–1, 2–3 and 4–5 go
                // to the three groups.
                for (int i = 0; i < wins.Count; i++)
                {
                    if (i < wins.Count / 3)
                        wins1.Add(wins[i]);
                    else if (i < 2 * wins.Count / 3)
                        wins2.Add(wins[i]);
                    else
                        wins3.Add(wins[i]);
                }

                this.InternalTileFrameWindows(wins1, r1, direction, keepSize);
                this.InternalTileFrameWindows(wins2, r2, direction, keepSize);
                this.InternalTileFrameWindows(wins3, r3, direction, keepSize);
            }
            else if (nGroups == 2)
            {
                Rectangle r1, r2;
                if (direction == TileDirection.Horizontal)
                {
                    r1 = new Rectangle(r.Left, r.Top, r.Width, r.Height / 2);
                    r2 = new Rectangle(r.Left, r.Top + r.Height / 2, r.Width, r.Height / 2);
                }
                else
                {
                    r1 = new Rectangle(r.Left, r.Top, r.Width / 2, r.Height);
                    r2 = new Rectangle(r.Left + r.Width / 2, r.Top, r.Width / 2, r.Height);
                }

                MziFrameWinCollection wins1 = new MziFrameWinCollection();
                MziFrameWinCollection wins2 = new MziFrameWinCollection();
                for (int i = 0; i < wins.Count; i++)
                {
                    if (i < wins.Count / 2)
                        wins1.Add(wins[i]);
                    else
                        wins2.Add(wins[i]);
                }

                this.InternalTileFrameWindows(wins1, r1, direction, keepSize);
                this.InternalTileFrameWindows(wins2, r2, direction, keepSize);
            }
            else
            {
                throw new AceException("Tile Frame Windows: unexepcted number of windows to tile ({0} from {1})", nGroups, wins.Count);
            }
        }

        /// <summary>
        /// True only when a control is maximized in MaximizeToParent mode and sits inside a
        /// floating window of this mesh.
        /// </summary>
        private bool HasMaximizedWindow()
        {
            if (MziGui.MaximizedControl == null)
                return false;
            if (MziGui.MaximizeMode != MaximizeType.MaximizeToParent)
                return false;

            MziFrameWin win = MziFrameWin.GetAceFrameWin(MziGui.MaximizedControl as Control);
            if (win == null)
                return false;

            return GetMesh(win) == this;
        }

        /// <summary>
        /// Maximizing is allowed when the root is split into more than one panel, or into one child
        /// that is itself split. With an unsplit root, an article may maximize when it is already
        /// maximized, or is the maximized control. An article in a floating window may also
        /// maximize unless that window is the only one. Any other article, including one in the
        /// root, may not.
        /// </summary>
        public bool AllowMaximizeArticle(MziArticle article)
        {
            MultiSplitter sp = m_RootPanel;
            bool splitted = (sp != null && sp.Status == MziSplitterPanel.PanelStatus.Splitted);
            if (splitted)
            {
                MziPanelCollection children = sp.MziPanelCollection;
                splitted = (children != null && (children.Count == 1 && children[0] != null && children[0].Status == MziSplitterPanel.PanelStatus.Splitted ||
                    children.Count > 1));
            }
            
            if (splitted)
                return true;

            if (article == null)
                return false;

            if (article.IsMaximized)
                return true;

            if (article == MziArticle.GetArticle(MziGui.MaximizedControl as Control))
                return true;
                
            if (MziFrameWin.GetAceFrameWin(article) == null)
                return false;
            
            return this.AceFrameWinCollection.Count != 1;
        }

        /// <summary>
        /// Docking is allowed for an article already docked, or one outside any floating window. A
        /// floating article may dock only when it finds a landing panel.
        /// </summary>
        public bool AllowDockArticle(MziArticle article)
        {
            if (article == null)
                return false;

            if (article.IsDocked)
                return true;

            MziFrameWin win = MziFrameWin.GetAceFrameWin(article);
            if (win == null)
                return true;
            
            MziSplitterPanel sp = article.GetLandingPanel(win);

            return (sp != null);
        }

        /// <summary>
        /// Walks every panel of this mesh and enables each article's maximize button according to
        /// AllowMaximizeArticle.
        /// </summary>
        private void SetArticlesMaximizeDockEnabled()
        {
            IEnumerator enumerator = this.GetEnumerator();
            while (enumerator.MoveNext())
            {
                MziSplitterPanel panel = enumerator.Current as MziSplitterPanel;
                if (panel != null && panel.Status == MziSplitterPanel.PanelStatus.ContainsControl)
                {
                    MziArticle article = panel.Control as MziArticle;
                    if (article != null)
                        article.EnableMaximizeButton(this.AllowMaximizeArticle(article));
                }
            }
        }

        /// <summary>
        /// Loads the file with the "Templates/Details" template. On failure, the half-built article
        /// is closed and a warning is logged, and the method returns null instead of a window.
        /// </summary>
        public MziFrameWin OpenDetailsArticle(string fileName)
        {
            MziArticle article = new MziArticle();
            if (article.LoadArticleFromFile(fileName, "Templates/Details", true) == false)
            {
                article.Close();
                Logger.WriteWarning("OpenDetailsArticle() - cant load file {0}", fileName);
                return null;
            }

            return MziNotebook.OpenFloatingArticle(this, article, false);
        }

        /// <summary>
        /// An iterator, so nothing is read until enumeration starts. Order: the root itself when it
        /// is not split, then the panels in its Children, then the panel of each floating window in
        /// Controls order. With a detached root, only floating windows are yielded.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (m_RootPanel != null)
            {
                MziSplitterPanel rootPanel = m_RootPanel;
                if (rootPanel.Status != MziSplitterPanel.PanelStatus.Splitted)
                    yield return rootPanel;

                MultiSplitter sp = m_RootPanel;
                foreach (MziSplitterPanel panel in sp.Children)
                {
                    yield return panel;
                }
            }

            foreach (Control ctrl in this.Controls)
            {
                if (ctrl is MziFrameWin)
                {
                    MziSplitterPanel panel = (ctrl as MziFrameWin).MziSplitterPanel;
                    yield return panel;
                }
            }
        }

        /// <summary>
        /// Collects the control of each article's selected view, skipping any panel or article
        /// where some link in that chain is null.
        /// </summary>
        public List<IMziControl> GetMziControls()
        {
            List<IMziControl> controls = new List<IMziControl>();

            IEnumerator enumerator = this.GetEnumerator();
            while (enumerator.MoveNext())
            {
                MziSplitterPanel panel = enumerator.Current as MziSplitterPanel;
                if (panel != null && panel.Status == MziSplitterPanel.PanelStatus.ContainsControl)
                {
                    MziArticle article = panel.Control as MziArticle;
                    if (article != null && article.ControlViewCollection != null && article.ControlViewCollection.SelectedView != null && article.ControlViewCollection.SelectedView.MziControl != null)
                    {
                        controls.Add(article.ControlViewCollection.SelectedView.MziControl);
                    }
                }
            }

            return controls;
        }

        /// <summary>
        /// Turns each content-holding direct child of the root into a floating window over the same
        /// spot. The window is grown by one bar width so its edges cover the splitter bars. With a
        /// bar width of 6, a 300×200 panel at (100, 50) becomes a 306×206 window at (97, 47).
        /// </summary>
        public void TransformSplitters()
        {
            MultiSplitter rootPanel = m_RootPanel;
            if (rootPanel == null)
                return;

            foreach (Control ctrl in rootPanel.Controls)
            {
                MziSplitterPanel panel = ctrl as MziSplitterPanel;
                if (panel == null)
                    continue;
                if (panel.Status != MziSplitterPanel.PanelStatus.ContainsControl)
                continue;
                
                MziFrameWin win = new MziFrameWin();
                Point loc = panel.Location;
                loc.X -= rootPanel.BarWidth / 2;
                loc.Y -= rootPanel.BarWidth / 2;
                win.Location = loc;

                Size sz = panel.Size;
                sz.Width += rootPanel.BarWidth;
                sz.Height += rootPanel.BarWidth;
                win.Size = sz;
                // Moves the panel's content into the new window's panel before the window is added
                // to the mesh.
                win.MziSplitterPanel.InternalMoveArticle(panel);

                this.Controls.Add(win);
                win.BringToFront();
            }

            this.AssureZOrder();

            // The root's handlers are still attached here, so clearing it runs OnControlRemoved.
            // Removing the root from the mesh is ignored by MziMesh_ControlRemoved, since it is
            // not a frame window.
            rootPanel.Controls.Clear();
            this.Controls.Remove(rootPanel);

            this.ActivePanel = null;

            if (m_RootPanel != null)
            {
                m_RootPanel.ControlAdded -= new ControlEventHandler(m_RootPanel_ControlAdded);
                m_RootPanel.ControlRemoved -= new ControlEventHandler(m_RootPanel_ControlRemoved);
            }
            // From here on, RootPanel and SplitterPanel return null, and only floating windows
            // remain.
            m_RootPanel = null;

            // The local rootPanel still refers to the removed root, so the mesh takes over its
            // back color.
            this.BackColor = rootPanel.BackColor;
        }

        /// <summary>
        /// Clears the splitter content, then closes every floating window. The windows are gathered
        /// into a list first because removing them changes Controls during enumeration.
        /// </summary>
        public void ClearAll()
        {
            if(RootPanel != null)
                RootPanel.ClearAll();

            List<MziFrameWin> winsToClear = new List<MziFrameWin>();
            foreach (Control ctl in Controls)
            {
                if (ctl is MziFrameWin)
                    winsToClear.Add(ctl as MziFrameWin);
            }
            foreach (MziFrameWin win in winsToClear)
            {
                Controls.Remove(win);
                win.Close();
            }
        }

        #region Closing
        /// <summary>
        /// Undoes the constructor's subscriptions. Delegates built from the same method and target
        /// compare equal, so -= removes them. It then drops the commands and context menu, and
        /// closes every article in this mesh's panels and in the drawn panels of the page that
        /// holds the mesh.
        /// </summary>
        internal void Close()
        {
            MziGui.Application.CurrentSkinChanged -= new SkinEventHandler(HandleCurrentSkinChanged);
            MziGui.Application.AceApplicationEvent -= new AceApplicationEventHandler(Application_AceApplicationEvent);
            InterceptKeys.EscapeKeyDown -= new EventHandler(InterceptKeys_EscapeKeyDown);

            if (m_InfoLink != null)
                m_InfoLink.LinkClicked -= new LinkLabelLinkClickedEventHandler(m_InfoLink_LinkClicked);
            m_InfoLink = null;

            this.startHorizontalSplittingCommand = null;
            this.startVerticalSplittingCommand = null;
            this.openFrameWindowCommand = null;
            this.tileFrameWindowsCommand = null;
            this.cascadeFrameWindowsCommand = null;
            this.transformSplittersCommand = null;
            this.m_NewMziControlCommand = null;

            this.ContextMenuStrip = null;
            if (RootPanel != null)
            {
                m_RootPanel.ControlAdded -= new ControlEventHandler(m_RootPanel_ControlAdded);
                m_RootPanel.ControlRemoved -= new ControlEventHandler(m_RootPanel_ControlRemoved);
            }

            // Articles are gathered before any is closed, because closing one may change the
            // panels being enumerated.
            List<MziArticle> articlesToClose = new List<MziArticle>();

        IEnumerator enumerator = GetEnumerator();
            while (enumerator.MoveNext())
            {
                MziSplitterPanel panel = enumerator.Current as MziSplitterPanel;
                if (panel != null && panel.Status == MziSplitterPanel.PanelStatus.ContainsControl)
                {
                    MziArticle a = panel.Control as MziArticle;
                    if(a != null)
                        articlesToClose.Add(a);
                }
            }

            // Drawn panel articles are not reached through GetEnumerator, so they are gathered
            // from the enclosing page.
            MziPage page = MziPage.GetPage(this);
            if (page != null)
            {
                foreach (DrawnPanel dp in page.DrawnPanelCollection)
                {
                    MziArticle a = dp.AceArticle;
                    if (a != null)
                        articlesToClose.Add(a);
                }
            }

            foreach (MziArticle article in articlesToClose)
            {
                article.Close();
            }
        }
        #endregion

        #region public properties
        /// <summary>
        /// Saved with the layout. Null after TransformSplitters.
        /// </summary>
        [AceObject]
        [Saveable]
        public MultiSplitter RootPanel
        {
            get
            {
                return m_RootPanel;
            }
        }

        /// <summary>
        /// Each read builds a new collection from Controls order and also replaces the cache. A
        /// reference taken earlier is a snapshot that later changes do not update.
        /// </summary>
        [Saveable]
        public MziFrameWinCollection AceFrameWinCollection
        {
            get
            {
                MziFrameWinCollection col = new MziFrameWinCollection();
                foreach (Control ctrl in this.Controls)
                {
                    if (ctrl is MziFrameWin)
                        col.Add(ctrl as MziFrameWin);
                }

                m_AceFrameWinCollection = col;

                return m_AceFrameWinCollection;
            }
        }

        public MziSplitterPanel SplitterPanel
        {
            get
            {
                // Null once the root has been detached by TransformSplitters.
                return m_RootPanel == null ? null : m_RootPanel.Controls[0] as MziSplitterPanel;
            }
        }
        #endregion

        public override string ToString()
        {
            return Locale.GetString("אזור המאמרים");
        }

        /// <summary>
        /// Raises MouseDown from outside, which runs HandleMouseDown through the constructor's
        /// subscription.
        /// </summary>
        internal void FireMouseDown(MouseEventArgs e)
        {
            OnMouseDown(e);
        }

        /// <summary>
        /// This lookup is what filters out foreign articles in the application event handler, and
        /// foreign panels in the ActivePanel setter.
        /// </summary>
        public static MziMesh GetMesh(Control c)
        {
            return Window.GetParent<MziMesh>(c);
        }

        /// <summary>
        /// Fixed on first read from the full type name and the hash code, for example
        /// "Solvelin.Ace.UI.MziMesh.12345". Assigning it first, for example while loading, replaces
        /// that default.
        /// </summary>
        public string Id
        {
            get
            {
                if (string.IsNullOrEmpty(m_Id))
                    m_Id = string.Format("{0}.{1}", GetType().FullName, GetHashCode());

                return m_Id;
            }

            protected internal set
            {
                m_Id = value;
            }
        }
        public event EventHandler PropertyChanged;

        /// <summary>
        /// An ObjectBrowser caller gets an empty list. Otherwise, the split commands are added only
        /// when splitters are allowed, the open-window command always, then a separator with
        /// whichever of tile and cascade exist, and a final separator.
        /// </summary>
        public List<ICommand> GetCurrentCommands(object caller)
        {
            List<ICommand> commands = new List<ICommand>();

            if (caller.GetType() != typeof(ObjectBrowser))
            {
                if (MziGui.AllowSplitters)
                {
                    commands.Add(this.startHorizontalSplittingCommand);
                    commands.Add(this.startVerticalSplittingCommand);
                }
                commands.Add(this.openFrameWindowCommand);

                if (tileFrameWindowsCommand != null || cascadeFrameWindowsCommand != null)
                {
                    commands.Add(AceSeparatorCommand.Instance);

                    if (this.tileFrameWindowsCommand != null)
                        commands.Add(this.tileFrameWindowsCommand);

                    if (this.cascadeFrameWindowsCommand != null)
                        commands.Add(this.cascadeFrameWindowsCommand);
                }

                commands.Add(AceSeparatorCommand.Instance);
            }
            
            return commands;
        }

        public string Caption
        {

            get
            {
                return "רשת ה" + ((IMziObject)MziGui.Application).Caption;
            }
            set
            {
            }
        }

        /// <summary>
        /// Only the two split commands are handled here. Any other command goes to the root's first
        /// splitter panel, and is dropped once the root is detached.
        /// </summary>
        public void MenuClick(string component, string cmd, string parm)
        {
            switch (cmd)
            {
                case "SplitHorizontal":
                    StartHorizontalSplitting();
                    break;

                case "SplitVertical":
                    StartVerticalSplitting();
                    break;

                default:
                    MziSplitterPanel panel = SplitterPanel;
                    if (panel == null)
                        break;
                    panel.MenuClick(component, cmd, parm);
                    break;
            }
        }

        private void PasteControl()
        {
            MziControlHelper.PasteControl(ActivePanel);
        }
        /// <summary>
        /// Panels outside this mesh are ignored. Setting the current panel again only refreshes the
        /// hot article and tools. A new panel turns off the old one, is marked Active, updates the
        /// hot article, and then raises ActivePanelChanged.
        /// </summary>
        public MziSplitterPanel ActivePanel
        {
            get
            {
                return m_ActivePanel;
            }
            set
            {
                
                if (GetMesh(value) != this)
                    return;
                if (m_ActivePanel == value)
                {
                    SetHotArticle(m_ActivePanel);
                    return;
                }
                    
                if (m_ActivePanel != null)
                    m_ActivePanel.Active = false;

                if (value == null)
                    return;

                m_ActivePanel = value;
                m_ActivePanel.Active = true;

                SetHotArticle(m_ActivePanel);

                if (ActivePanelChanged != null)
                    ActivePanelChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Shows the page's needed tools on every call, even when the hot article does not change.
        /// A panel without an article, or an article inside a DrawnPanel, leaves the previous hot
        /// article in place.
        /// </summary>
        private void SetHotArticle(MziSplitterPanel activePanel)
        {
            if (activePanel == null)
                return;

            MziArticle article = activePanel.Control as MziArticle;

            MziPage page = MziPage.GetPage(this);
            if (page != null)
                page.ShowNeededTools();

            if (m_HotArticle == article)
                return;

            if (article != null && DrawnPanel.GetDrawnPanel(article) == null)
                m_HotArticle = article;
        }

        public event EventHandler ActivePanelChanged;

        private static void DeactivatePanels(MziSplitterPanel panel)
        {
            IEnumerable ctrls = panel.ParentSplitter.Children;
            foreach (Control ctrl in ctrls)
            {
                MziSplitterPanel p = (MziSplitterPanel)ctrl;
                p.Active = false;
            }
        }

        public MziArticle HotArticle
        {
            get
            {
                return m_HotArticle;
            }

            set
            {
                // The setter works through the article's panel, so the hot article changes only if
                // that panel is accepted as this mesh's active panel.
                MziSplitterPanel panel = MziSplitterPanel.GetMziSplitterPanel(value);
                ActivePanel = panel;
                SetHotArticle(panel);
            }
        }

        /// <summary>
        /// Compares ids only among the children of the given panel's parent splitter, not deeper in
        /// the tree.
        /// </summary>
        private static MziSplitterPanel FindPanelById(MziSplitterPanel panel, string id)
        {
            foreach (MziSplitterPanel c in panel.ParentSplitter.Children)
            {
                if (c.Id == id)
                    return c;
            }
            return null;
        }

        public MziSplitterPanel CreateExtraPanel(IMziControl control)
        {
            return null;
        }
        
        /// <summary>
        /// Saved with the layout. Reads as empty when no panel is active. Assigning an empty value,
        /// or an id with no matching panel, leaves the active panel as it is.
        /// </summary>
        [Saveable]
        public string ActivePanelId
        {
            get
            {
                if (m_ActivePanel == null)
                    return string.Empty;

                return m_ActivePanel.Id;
            }

            internal set
            {
                if (string.IsNullOrEmpty(value))
                    return;

                MziSplitterPanel panel = FindPanelById(m_RootPanel, value);
                if (panel != null)
                {
                    ActivePanel = panel;
                    return;
                }
            }
        }
        /// <summary>
        /// Always true, so the mesh is always written when saving.
        /// </summary>
        public bool DoSave
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Only the Id property is added to the helper's white list. Serializing is raised before
        /// the element is built, so listeners can update state that will be written.
        /// </summary>
        public System.Xml.XmlElement GetXmlElement(System.Xml.XmlDocument doc, SaveableOption saveableOption)
        {
            SaveableHelper helper = new SaveableHelper(this);
            helper.WhiteList.Add("Id");
            if (Serializing != null)
                Serializing(this, EventArgs.Empty);

            return helper.GetXmlElement(doc);
        }

        public System.Xml.XmlElement GetXmlElement(System.Xml.XmlDocument doc)
        {
            return GetXmlElement(doc, SaveableOption.Default);
        }

        public event EventHandler Serializing;

        /// <summary>
        /// After the properties are loaded, the cached windows are added to Controls in reverse so
        /// index 0 ends up on top. The loop runs over a copy because each add raises ControlAdded,
        /// whose handlers read AceFrameWinCollection and so replace the cached field mid-loop.
        /// </summary>
        public void LoadFromElement(System.Xml.XmlElement xmlElement)
        {
            SaveableHelper helper = new SaveableHelper(this);
            helper.LoadProperties(xmlElement);

            MziFrameWinCollection wins = m_AceFrameWinCollection.Clone() as MziFrameWinCollection;

            // Iterating backwards to preserv the winsoows order 
            for (int i = wins.Count - 1; i >= 0; i--)
            {
                MziFrameWin win = wins[i];
                this.Controls.Add(win);
                win.BringToFront();
            }

            AssureZOrder();
        }

        /// <summary>
        /// The root panel and every floating window are copied in depth; a mesh whose root was
        /// detached by TransformSplitters gives a clone without one. The copies go into the new
        /// mesh in reverse, so the stacking order matches this mesh.
        /// </summary>
        public MziMesh Clone()
        {
            // A detached source still gets a fresh root from the constructor. TransformSplitters
            // then detaches that root, which holds no content, so no windows are created from it.
            MziMesh mesh = new MziMesh(this.RootPanel == null ? null : this.RootPanel.Clone());
            if (this.RootPanel == null)
                mesh.TransformSplitters();

            // Refreshes the cache so it matches this mesh's current windows before they are
            // copied.
            m_AceFrameWinCollection = AceFrameWinCollection;
            // Iterating backwards to preserv the winsoows order 
            for (int i = m_AceFrameWinCollection.Count - 1; i >= 0; i--)
            {
                MziFrameWin win = m_AceFrameWinCollection[i].Clone();
                mesh.Controls.Add(win);
                win.BringToFront();
            }
            mesh.AssureZOrder();
            return mesh;
        }

        /// <summary>
        /// Explicit ICloneable implementation that returns the typed Clone.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Static, so it is shared by all meshes. CreateCommands overwrites it when only one
        /// notebook is allowed.
        /// </summary>
        internal static string NewFrameWindowCaption = "הוסף חלון צף";

		/// <summary>
		/// Extended style 0x20 is WS_EX_TRANSPARENT, and the background is not painted, so the
		/// control beneath stays visible while this panel still receives the mouse.
		/// </summary>
		private class TransparentPanel : Panel
		{
			protected override CreateParams CreateParams
			{
				get
				{
					CreateParams ret = base.CreateParams;
					ret.ExStyle |= 0x20;

					return ret;
				}
			}

			protected override void OnPaintBackground(PaintEventArgs e)
			{ }
		}

		/// <summary>
		/// Normal means clicks only activate panels. The two splitting modes make the next left
		/// click split the panel under it.
		/// </summary>
		public enum MeshMode
		{
			Normal,
			SplittingVertically,
			SplittingHorizontally
		};
	}
}
