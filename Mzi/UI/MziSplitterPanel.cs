/*
 * Implements a WinForms panel that holds one article, is split into child panels by a
 * MultiSplitter, or stays empty and shows a shared clue panel on hover. Drag and drop, menu clicks
 * and split requests are wrapped as commands and passed to the application's undo list, whose
 * commands call back into the Internal* methods here to change the panel. Static state is shared
 * by every instance: one clue panel with its mouse dispatcher, the clue switch and the menu limit.
 * Status is not stored but is derived on each read from the type and the first child control, so
 * Controls order matters. Static helpers build template menus, parse open-command strings and
 * create new controls, either inside a panel or floating.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Lanralin;
using System.Windows.Forms;
using System.Xml;
using Solvelin.Ace.Util;
using Infragistics.Win;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Represents a SplitterPanel, which is an area that can be split into smaller panels. The SplitterPanel flexibility
    /// is the main concept for articles rendering in Ace.
    /// </summary>
    ///<exclude />
    [AceObjectImage("Solvelin.Ace.UI.Resources.panel.png;Mzi"), SaveAsElement]
    [ToolboxItem(false), DisplayName("פנל לכתבה")]
    public class MziSplitterPanel : Panel, IMziGuiObject, IMziObject, ISaveable, ICloneable
    {
        /// <summary>
        /// Possible types of SplitterPanel.
        /// </summary>
        internal enum PanelMode
        {
            /// <summary>
            /// Standard mode.
            /// </summary>
            Standard,
            /// <summary>
            /// Panel behaves as drawing panel, in other words clues are not displayed when the mouse hovers over a panel.
            /// </summary>
            DrawnPanel
        }

        /// <summary>
        /// Shared by all panels, like the clue panel it serves; it is stopped and cleared whenever
        /// the clue panel moves to another host or is hidden.
        /// </summary>
        private static MouseEventsDispatcher m_NewControlsPanelDispatcher;
        /// <summary>
        /// Read by the hover, article mouse-down and Active paths; DrawnPanel suppresses clues and
        /// forces Active to stay true.
        /// </summary>
        private PanelMode m_Mode;
        /// <summary>
        /// The single clue panel instance for the whole application; read it through the
        /// NewControlsPanel property, which rebuilds it when it is missing or disposed.
        /// </summary>
        private static NewControlsPanel m_NewControlsPanel;
        /// <summary>
        /// Only written by the Active setter, after the contained article has been activated or
        /// deactivated.
        /// </summary>
        private bool m_Active;
        /// <summary>
        /// Empty until the Id getter first builds a value or a loader sets one.
        /// </summary>
        private string m_Id;
        /// <summary>
        /// Controls whether OnPaint draws anything at all; it starts false.
        /// </summary>
        private bool m_DisplayBackText;

        /// <summary>
        /// Get/Set to show clues to user in empty panels. Will not show if the panel is in DrawPanel mode.
        /// </summary>
        public static bool CluesInEmptyPanels
        {
            get
            {
                // The value is static, so turning clues off affects every panel at once, not just
                // this instance.
                return m_CluesInEmptyPanels;
            }
            set
            {
                m_CluesInEmptyPanels = value;
            }
        }
        /// <summary>
        /// C'tor.
        /// </summary>
        public MziSplitterPanel()
        {
            // UserPaint with AllPaintingInWmPaint and double buffering hands all background
            // drawing to OnPaint; ResizeRedraw repaints the whole client area on every resize.
            SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Skin color is applied first, then the panel listens for skin changes; Dispose
            // removes that subscription so the application does not keep the panel alive.
            ApplySkin();
            MziGui.Application.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);

            AllowDrop = true;
            MouseDown += new MouseEventHandler(HandleMouseDown);
            MouseClick += new MouseEventHandler(HandleMouseClick);
            DragEnter += (HandleDragEnter);
            DragLeave += (HandleDragLeave);
            DragDrop += (HandleDragDrop);
            Resize += new EventHandler(HandleResize);
            // Setting Mode also runs SetBackColor, so the background is set again from the current
            // skin after ApplySkin.
            Mode = PanelMode.Standard;
            MouseHover += new EventHandler(HandleMouseHover);
        }

        void HandleCurrentSkinChanged(object sender, EventArgs e)
        {
            // Reapplies the skin color whenever the application's current skin changes.
            ApplySkin();
        }

        void ApplySkin()
        {
            // A MultiSplitter derives from this class but keeps its own background, so skinning is
            // skipped for it.
            if (this is MultiSplitter) return;

            // Reads the "SplitterPanel" draw style and repaints at once so the new color is
            // visible.
            DrawStyle style = MziGui.Application.GetDrawStyle("SplitterPanel");
            this.BackColor = style.BackColor;
            Refresh();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A new delegate instance still removes the earlier subscription, because delegate
                // equality compares the target object and the method.
                MziGui.Application.CurrentSkinChanged -= new SkinEventHandler(HandleCurrentSkinChanged);
                // These fields are static, so only the panel currently hosting the shared clue
                // panel releases them.
                if (m_NewControlsPanel != null && m_NewControlsPanel.Parent == this)
                {
                    m_NewControlsPanel.NewControlClick -= m_NewControlsPanel_NewControlClick;
                    if (m_NewControlsPanelDispatcher != null)
                        m_NewControlsPanelDispatcher.StopDispatch();
                }
            }
            // The base call runs whether or not disposing is true.
            base.Dispose(disposing);
        }
        internal PanelMode Mode
        {
            get { return m_Mode; }
            // Switching to DrawnPanel forces Active to true, which invalidates the panel and
            // activates any contained article; the background is then recomputed for the new mode.
            set { m_Mode = value; if (value == PanelMode.DrawnPanel) Active = true; SetBackColor(); }
        }

        void HandleMouseHover(object sender, EventArgs e)
        {
            // Clues appear only when all three hold: the panel is in Standard mode, the static
            // clue switch is on, and the panel holds no content.
            if (m_Mode == PanelMode.DrawnPanel) return;
            if (!m_CluesInEmptyPanels) return;
            if (Status != PanelStatus.Empty) return;
            ShowNewControlsPanel();
        }

        public static NewControlsPanel NewControlsPanel
        {
            get
            {
                // The shared panel is rebuilt if it was never created or if it was disposed along
                // with a previous host, and the static click handler is attached to each new
                // instance.
                if (m_NewControlsPanel == null || m_NewControlsPanel.IsDisposed)
                {
                    m_NewControlsPanel = new NewControlsPanel();
                    // Fill docking makes the clue panel cover the whole client area of whichever
                    // panel hosts it.
                    m_NewControlsPanel.Dock = DockStyle.Fill;
                    m_NewControlsPanel.NewControlClick += new NewControlClickEventHandler(m_NewControlsPanel_NewControlClick);
                }
                return m_NewControlsPanel;
            }
        }

        internal void ShowNewControlsPanel()
        {
            // A panel that is the only child of its splitter shows no clues; any clue panel it
            // already hosts is removed instead.
            MultiSplitter parentSplitter = this.Parent as MultiSplitter;
            if (parentSplitter != null && parentSplitter.MziPanelCollection.Count == 1)
            {
                HideNewControlsPanel();
                return;
            }

            // The one clue panel can live in only one host, so it is detached from the previous
            // host and that host's dispatcher is stopped before it moves here.
            if (NewControlsPanel.Parent != null)
            {
                if (m_NewControlsPanelDispatcher != null)
                    m_NewControlsPanelDispatcher.StopDispatch();
                m_NewControlsPanelDispatcher = null;
                NewControlsPanel.Parent.Controls.Remove(NewControlsPanel);
            }

            MziMesh mesh = MziMesh.GetMesh(this);
            if (mesh != null)
            {
                // While the mesh is in a splitting or other non-Normal mode, nothing is shown; the
                // clue panel has already been detached above.
                if (mesh.Mode != MziMesh.MeshMode.Normal)
                    return;
                // The dispatcher is built with Events.All for the clue panel and the mesh; with no
                // mesh the clue panel is added without any dispatcher.
                m_NewControlsPanelDispatcher = new MouseEventsDispatcher(NewControlsPanel, mesh, MouseEventsDispatcher.Events.All);
            }

            this.Controls.Add(NewControlsPanel);
            // Bringing it to the front keeps the clue panel above any other child until a control
            // is chosen.
            NewControlsPanel.BringToFront();
        }

        static void m_NewControlsPanel_NewControlClick(object sender, NewControlClickEventArgs e)
        {
            // This handler is static and shared, so the target panel is found from the sender's
            // current parent rather than from an instance.
            var panel = sender as NewControlsPanel;
            if (panel == null)
                return;
            var splitterPanel = panel.Parent as MziSplitterPanel;
            if (splitterPanel == null)
                return;

            // The clue panel is hidden, stopping its dispatcher, before the undoable
            // NewControlCommand runs for the chosen description.
            splitterPanel.HideNewControlsPanel();
            splitterPanel.AddNewControl(e.MziControlDescription);

            // Once added, the panel's article is activated so the new control is focused; nothing
            // happens if the panel holds no article.
            var article = splitterPanel.Control as MziArticle;
            if (article != null)
                article.Activate();
        }

        /// <summary>
        /// Open an Ace Link within the contained article.
        /// </summary>
        /// <param name="aceLink">The MziLink</param>
        public void NavigateTo(MziLink aceLink)
        {

        }

        internal void HideNewControlsPanel()
        {
            // Acts only when this panel is the current host; calls on other panels leave the
            // shared clue panel where it is.
            if (NewControlsPanel == null)
                return;
            if (NewControlsPanel.Parent == this)
            {
                if (m_NewControlsPanelDispatcher != null)
                    m_NewControlsPanelDispatcher.StopDispatch();
                m_NewControlsPanelDispatcher = null;
                NewControlsPanel.Parent.Controls.Remove(NewControlsPanel);
            }
        }

        void HandleResize(object sender, EventArgs e)
        {
            // Only empty, active panels repaint on resize, so their centered info text stays
            // centered.
            if (Status == PanelStatus.Empty && Active)
                Invalidate();
        }

        private void SetBackColor()
        {
            // Standard mode takes the skin's "SplitterPanel" background; DrawnPanel uses the light
            // system control color, the same color used to highlight a drag target.
            BackColor = m_Mode == PanelMode.Standard ? MziGui.Application.GetDrawStyle("SplitterPanel").BackColor : SystemColors.ControlLightLight;
        }

        private bool IsRootPanel()
        {
            // True only when the direct parent is the mesh itself, meaning the panel is the top of
            // the split hierarchy.
            if (Parent == null)
                return false;
            if (Parent is MziMesh)
                return true;
            return false;
        }

        internal void HandleDragDrop(object sender, DragEventArgs e)
        {
            // The highlight set by HandleDragEnter is cleared first, so it disappears even when
            // the drop is ignored.
            SetBackColor();
            IDataObject dataObject = e.Data;

            bool isMziArticleDrop = dataObject.GetDataPresent(typeof(MziArticle));
            bool isControlViewDrop = dataObject.GetDataPresent(typeof(MziControlView));
            bool isAceLinkDrop = dataObject.GetDataPresent(typeof(MziLink));

            // Only three payload types are handled: an article, a control view or a link; any
            // other drop does nothing.
            if (!isMziArticleDrop && !isControlViewDrop && !isAceLinkDrop)
                return;

            MziArticle articleDragged = dataObject.GetData(typeof(MziArticle)) as MziArticle;
            // An article dragged from another panel is moved through an undoable
            // MoveArticleCommand, and handling stops there; an article with no panel is ignored.
            if (articleDragged != null)
            {
                MziSplitterPanel oldPanel = articleDragged.MziSplitterPanel;
                if (oldPanel != null)
                {
                    MoveArticle(oldPanel);
                }
                return;
            }

            MziControlView controlView = dataObject.GetData(typeof(MziControlView)) as MziControlView;
            // A control view is moved from the panel of its current article into this panel as one
            // undoable command, executed at once.
            if (controlView != null)
            {
                MziArticle article = controlView.GetCurrentArticle();
                IApplication app = MziGui.Application;
                MziSplitterPanel oldPanel = article.MziSplitterPanel;
                MoveMziControlCommand cmd = new MoveMziControlCommand(controlView.MziControl, oldPanel, this);
                app.AceCommandManager.AddToUndoList(cmd, true/*execute*/);
            }

            // A link payload is checked even when a control view was also present, so one drop can
            // trigger both actions.
            MziLink aceLink = dataObject.GetData(typeof(MziLink)) as MziLink;
            if (aceLink != null)
            {
                NavigateTo(aceLink);
            }
        }

        internal void HandleDragLeave(object sender, EventArgs e)
        {
            // Restores the mode's background after the drag highlight.
            SetBackColor();
        }

        internal void HandleDragEnter(object sender, DragEventArgs e)
        {
            IDataObject dataObject = e.Data;

            bool isMziArticleDrag = dataObject.GetDataPresent(typeof(MziArticle));
            bool isControlViewDrag = dataObject.GetDataPresent(typeof(MziControlView));
            bool isAceLinkDrag = dataObject.GetDataPresent(typeof(MziLink));
            // Any drag that is not an article runs the hover logic, so an empty panel can show its
            // clue panel during the drag; passing null arguments is fine because the handler does
            // not read them.
            if (!isMziArticleDrag)
                HandleMouseHover(null, null);

            if (!isMziArticleDrag && !isControlViewDrag && !isAceLinkDrag)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            // A panel that is the only child of its splitter refuses every drop; unlike
            // ShowNewControlsPanel, this looks for the nearest MultiSplitter ancestor rather than
            // only the direct parent.
            MultiSplitter parent = Util.Window.GetParent<MultiSplitter>(this);
            if (parent != null && parent.MziPanelCollection.Count == 1)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            if (isControlViewDrag)
            {
                MziControlView mcv = dataObject.GetData(typeof(MziControlView)) as MziControlView;
                // Controls that disallow splitter placement are refused; a view with no control
                // passes this check.
                if (mcv != null && mcv.MziControl != null && !mcv.MziControl.AllowInSplitter)
                {
                    e.Effect = DragDropEffects.None;
                    return;
                }
            }

            e.Effect = DragDropEffects.Move;
            // Accepted drags get the Move effect and a highlight color; HandleDragLeave and
            // HandleDragDrop undo the highlight through SetBackColor.
            BackColor = SystemColors.ControlLightLight;
        }

        public void ClearAll()
        {
            string message = "האם אתה בטוח שברצונך למחוק את כל התוכן של עמוד זה?";
            // The confirmation defaults to No, and answering No leaves the panel untouched.
            if (AceMessageBox.Show(this, AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, "אישור",
                message) == AceMessageBoxResult.No)
                return;

            var cmd = new ClearAllCommand(this);
            IApplication app = MziGui.Application;
            // The application is marked dirty before the ClearAll command runs, so the change is
            // recorded even when the command itself removes nothing.
            app.Dirty = true;
            app.AceCommandManager.AddToUndoList(cmd, true/*execute*/);
        }


        internal void InternalClearAll()
        {
            MziArticle article = Control as MziArticle;
            if (article != null)
            {               
                // The forwarding handler is detached first, so a removed article no longer routes
                // its mouse downs to this panel.
                article.MouseDown -= aceArticle_MouseDown;
            }

            if (Controls.Count > 0)
            {
                // Clear removes every child, including a hosted clue panel.
                Controls.Clear();

                MziMesh mesh = MziMesh.GetMesh(this);
                // The cleared panel becomes the mesh's active panel, and both change events fire
                // only when something was actually removed.
                if (mesh != null)
                    mesh.ActivePanel = this;

                OnPropertyChanged();
                OnStatusChanged();
            }
        }

        public override string ToString()
        {
            // Each status maps to a localized label; the default branch covers values outside the
            // three known states.
            switch (Status)
            {
                case PanelStatus.Empty:
                    return Locale.GetString("פאנל ריק");
                case PanelStatus.ContainsControl:
                    return Locale.GetString("פאנל מלא");
                case PanelStatus.Splitted:
                    return Locale.GetString("פאנל מפוצל");
                default:
                    return Locale.GetString("פאנל");
                    
            }
        }

        /// <summary>
        /// Possible directions for splitting the panel.
        /// </summary>
        public enum TopLevelSplitDirection
        {
            /// <summary>
            /// Top will be created from this panel.
            /// </summary>
            Top,
            /// <summary>
            /// Bottom will be created from this panel.
            /// </summary>
            Bottom,
            /// <summary>
            /// Left will be created from this panel.
            /// </summary>
            Left,
            /// <summary>
            /// Right will be created from this panel.
            /// </summary>
            Right,
        }

        /// <summary>
        /// Split this <see cref="MziSplitterPanel"/> to the specified direction.
        /// </summary>
        /// <param name="direction">split direction</param>
        public void TopLevelSplit(TopLevelSplitDirection direction)
        {
            // A third of the size along the split axis: with Height 300, a Top or Bottom split
            // gives distance 100.
            int distance = 0;
            if (direction == TopLevelSplitDirection.Top || direction == TopLevelSplitDirection.Bottom)
                distance = Height / 3;
            else
                distance = Width / 3;

            // The public path calls InternalTopLevelSplit directly, without wrapping it as an
            // undoable command.
            InternalTopLevelSplit(direction, distance);
        }

        /// <summary>
        /// Split this <see cref="MziSplitterPanel"/> to the specified direction and with the specified distance.
        /// </summary>
        /// <param name="direction">split direction</param>
        /// <param name="distance">distance of split</param>
        internal MziSplitterPanel InternalTopLevelSplit(TopLevelSplitDirection direction, int distance)
        {
            Point location;
            MziSplitterPanel newPanel = null;
            switch (direction)
            {
                case TopLevelSplitDirection.Top:
                    // The new border is placed distance pixels from the named edge; the coordinate
                    // of 1 on the other axis keeps the point inside the panel, so for Top with
                    // distance 100 the split point is (1, 100).
                    location = new Point(1, distance);
                    newPanel = InternalSplitAtPoint(location, Orientation.Horizontal);
                    break;

                case TopLevelSplitDirection.Bottom:
                    // Measured from the bottom edge: Height 300 and distance 100 give the point
                    // (1, 200).
                    location = new Point(1, Height - distance);
                    newPanel = InternalSplitAtPoint(location, Orientation.Horizontal);
                    break;

                case TopLevelSplitDirection.Left:
                    location = new Point(distance, 1);
                    newPanel = InternalSplitAtPoint(location, Orientation.Vertical);
                    break;

                case TopLevelSplitDirection.Right:
                    // Measured from the right edge: Width 600 and distance 150 give the point
                    // (450, 1).
                    location = new Point(Width - distance, 1);
                    newPanel = InternalSplitAtPoint(location, Orientation.Vertical);
                    break;
            }

            // StatusChanged fires even when InternalSplitAtPoint refused and returned null.
            OnStatusChanged();
            return newPanel;
        }

        internal MziSplitterPanel InternalTopLevelSplit(TopLevelSplitDirection direction)
        {
            // This overload uses a quarter of the size instead of the public third: with Width
            // 400, a Left or Right split gives distance 100.
            int distance = 0;
            switch (direction)
            {
                case TopLevelSplitDirection.Top:
                case TopLevelSplitDirection.Bottom:
                    distance = Height / 4;
                    break;

                case TopLevelSplitDirection.Left:
                case TopLevelSplitDirection.Right:
                    distance = Width / 4;
                    break;
            }

            return InternalTopLevelSplit(direction, distance);
        }

        /// <summary>
        /// Get the next <see cref="MultiSplitter"/> in the hierarchy.
        /// </summary>
        public MultiSplitter ParentSplitter
        {
            get
            {
                // A MultiSplitter counts as its own splitter; any other panel returns its direct
                // parent only when that parent is a MultiSplitter, otherwise null.
                if (this is MultiSplitter)
                    return this as MultiSplitter;
                return Parent as MultiSplitter;
            }
        }

        /// <summary>
        /// Possible states of <see cref="MziSplitterPanel"/>.
        /// </summary>
        public enum PanelStatus
        {
            /// <summary>
            /// Displays info (transparent) will be drawed over panel client.
            /// </summary>
            Empty,
            /// <summary>
            /// Panel consists of child panels.
            /// </summary>
            Splitted,
            /// <summary>
            /// Panel contains the <see cref="Control"/>.
            /// </summary>
            ContainsControl
        }

        
        /// <summary>
        /// Default size of a floating control.
        /// </summary>
        public static Size DefaultFloatControlSize = new Size(605, 400);

        /// <summary>
        /// Get the current state of the panel.
        /// </summary>
        [GlobalizedDisplayName("מצב")]
        public PanelStatus Status
        {
            get
            {
                // The status is derived on each read: a MultiSplitter is always Splitted, whatever
                // its children are.
                if (this is MultiSplitter)
                    return PanelStatus.Splitted;
                // Only the first child is checked, so a panel whose first child is the clue panel
                // counts as Empty even if other children follow.
                if (Controls.Count == 0 || Controls[0] is NewControlsPanel)
                    return PanelStatus.Empty;
                return PanelStatus.ContainsControl;

            }
        }
        /// <summary>
        /// Raised when the <see cref="Status"/> of <see cref="MziSplitterPanel"/> is changed.
        /// </summary>
        public event EventHandler StatusChanged;

        /// <summary>
        /// Get/Set control of <see cref="MziSplitterPanel"/>.
        /// </summary>
        [AceObject, Saveable, SaveAsElement]
        [GlobalizedDisplayName("תוכן")]
        [GlobalizedCategory("Properties")]
        public IMziObject Control // getter
        {
            get
            {
                // Empty and split panels report no content; otherwise the first child is returned,
                // or null if it does not implement IMziObject.
                if (this is MultiSplitter || Status == PanelStatus.Empty)
                    return null;
                return Controls[0] as IMziObject;
            }
            internal set // Setter
            {
                // The forwarding handler is removed from the current article before anything
                // changes, so replacing an article never leaves two subscriptions behind.
                MziArticle article = Control as MziArticle;
                if (article != null)
                {
                    article.MouseDown -= new MouseEventHandler(aceArticle_MouseDown);
                }

                Control targetControl = value as Control;
                // Null, or a value that is not a WinForms control, clears the panel and raises no
                // events.
                if (targetControl == null)
                {
                    Controls.Clear();
                    return;
                }

                MziSplitterPanel targetPanel = value as MziSplitterPanel;
                MziArticle targetArticle = value as MziArticle;
                // Only a splitter panel or an article is accepted; any other control is logged and
                // the current children stay in place.
                if (targetPanel == null && targetArticle == null)
                {
                    Logger.WriteInfo("Only MziSplitter or AceArticle can be a Control");
                    return;
                }

                Controls.Clear();
                Controls.Add(targetControl);

                // Every assignment replaces all children, including any clue panel, then reports
                // ArticleAddedToPage for the new control and its page before raising
                // StatusChanged.
                MziGui.OnAceApplicationEvent(AceApplicationEventType.ArticleAddedToPage, targetControl, MziPage.GetPage(targetControl));
                OnStatusChanged();

                if (targetArticle != null)
                {
                    targetArticle.MouseDown += aceArticle_MouseDown;
                    // An article is docked unless this panel sits directly in a frame window, and
                    // its maximize button follows the mesh's rule for that article.
                    targetArticle.SetDockStatus(!IsInFrameWin, targetControl as IMziControl);
                
                    MziMesh mesh = MziMesh.GetMesh(this);
                    if(mesh != null)
                        targetArticle.EnableMaximizeButton(mesh.AllowMaximizeArticle(targetArticle));
                }
            }
        }

		private void aceArticle_MouseDown(object sender, MouseEventArgs e)
		{
			// Mouse downs inside the article are passed on to this panel, translated into its
			// coordinates, so HandleMouseDown also sees them; in DrawnPanel mode they stay with
			// the article.
			if (Mode == PanelMode.DrawnPanel)
				return;
			OnMouseDown(MouseLocation.Translate(sender as Control, this, e));
		}

        /// <summary>
        /// Get value indicating whether the panel is inside a <see cref="MziFrameWin"/>.
        /// </summary>
        public bool IsInFrameWin
        {
            // Only the direct parent is checked, so a panel nested deeper inside a frame window
            // returns false.
            get { return this.Parent is MziFrameWin; }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // The timer fires once: it stops and disposes itself on the first tick, then opens the
            // main menu at the cursor's current position in client coordinates.
            Timer timer = sender as Timer;
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }
            ShowMenu(this, PointToClient(Cursor.Position));
        }

        void HandleMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Right clicks open the menu only on empty panels, and through a 10 ms timer, so
                // the menu appears after the click event has finished rather than inside it.
                if (Status == PanelStatus.Empty)
                {
                    var showContextMenuTimer = new Timer();
                    showContextMenuTimer.Tick += Timer_Tick;
                    showContextMenuTimer.Interval = 10;
                    showContextMenuTimer.Start();
                }
            }            
        }

        void HandleMouseDown(object sender, MouseEventArgs e)
        {
            MziMesh mesh = MziMesh.GetMesh(this);
            if(mesh == null)
                return;

            // Event coordinates are translated from the sender into mesh coordinates so the mesh
            // can find the child under the mouse.
            MouseEventArgs m = MouseLocation.Translate(sender as Control, mesh, e);
            Control control = mesh.GetChildAtPoint(m.Location);
            MziFrameWin frameWin = control as MziFrameWin;
            // A press over a floating frame window puts the mesh back into Normal mode and is not
            // forwarded, which cancels any split mode in progress.
            if (frameWin != null)
            {
                mesh.Mode = MziMesh.MeshMode.Normal;
                mesh.RefreshCursor();
                return;
            }
            mesh.RefreshCursor();

            // Any other press is forwarded to the mesh after the cursor is refreshed.
            mesh.FireMouseDown(m);
        }



        internal MziSplitterPanel MziSplitterPanelAtPoint(Point pt)
        {
            // The point is in this panel's own coordinates; points outside its bounds return null.
            Rectangle r = new Rectangle(Point.Empty, new Size(Width, Height));

            if (!r.Contains(pt))
                return null;

            // An unsplit panel answers with itself; a splitter returns the direct child under the
            // point, not a deeper descendant.
            if (this.Status != PanelStatus.Splitted)
                return this;

            MultiSplitter mz = this as MultiSplitter;
            if (mz == null)
                return null;

            return mz.GetChildAtPoint(pt) as MziSplitterPanel;
        }

        /// <summary>
        /// Split the panel.
        /// </summary>
        /// <param name="pt">split point</param>
        /// <param name="orientation">split orientation</param>
        public void SplitAtPoint(Point pt, Orientation orientation)
        {
            // Points outside the client area are ignored, as are panels that are already split.
            if (!ClientRectangle.Contains(pt))
                return;

            if (this.Status == PanelStatus.Splitted)
            {
                Logger.WriteInfo("SplitAtPoint: Status is Splitted. Doing nothing");
                return;
            }

            // An empty panel is split at the exact point through an undoable SplitAtPointCommand.
            if (Status == PanelStatus.Empty)
            {
                SplitAtPointCommand cmd = new SplitAtPointCommand(this, pt, orientation);
                MziGui.Application.AceCommandManager.AddToUndoList(cmd, true/*execute*/);
            }
            else if (Status == PanelStatus.ContainsControl)
            {
                // A panel with content is split through TopLevelSplitCommand instead: a horizontal
                // split measures the distance up from the bottom, so Height 300 with pt.Y 120
                // gives Bottom and distance 180; a vertical split gives Left with distance pt.X.
                TopLevelSplitDirection direction;
                int distance;
                if (orientation == Orientation.Horizontal)
                {
                    direction = TopLevelSplitDirection.Bottom;
                    distance = ClientRectangle.Height - pt.Y;
                }
                else
                {
                    direction = TopLevelSplitDirection.Left;
                    distance = pt.X;
                }

                TopLevelSplitCommand cmd = new TopLevelSplitCommand(this, direction, distance);
                MziGui.Application.AceCommandManager.AddToUndoList(cmd, true/*execute*/);
            }
        }
        public MziSplitterPanel SplitAtPoint(Point pt, Orientation orientation, TopLevelSplitDirection direction)
        {
            // Unlike the overload above, this one does not check Status; it returns null only when
            // the point lies outside the client area.
            if (!ClientRectangle.Contains(pt))
                return null;

            // The distance is measured from the edge named by direction: for a horizontal split
            // with Height 300 and pt.Y 120, Top gives 120 and any other direction gives 180; for a
            // vertical split, Right gives Width minus pt.X and any other direction gives pt.X.
            int distance;
            if (orientation == Orientation.Horizontal)
            {
                if (direction == TopLevelSplitDirection.Top)
                    distance = pt.Y;
                else
                    distance = ClientRectangle.Height - pt.Y;
            }
            else
            {
                if (direction == TopLevelSplitDirection.Right)
                    distance = Width - pt.X;
                else
                    distance = pt.X;
            }

            TopLevelSplitCommand cmd = new TopLevelSplitCommand(this, direction, distance);
            MziGui.Application.AceCommandManager.AddToUndoList(cmd, true/*execute*/);

            // The new panel is read from the command after it has run, because AddToUndoList is
            // told to execute it.
            return cmd.NewPanel;
        }

        internal MziSplitterPanel InternalSplitAtPoint(Point pt, Orientation orientation)
        {
            // Only a leaf panel asks its parent splitter to split it, and not at all when
            // splitters are disabled application-wide.
            if (this is MultiSplitter)
                return null;

            if (!MziGui.AllowSplitters)
                return null;

            MultiSplitter parent = ParentSplitter;
            // The point is converted from this panel's coordinates through screen coordinates into
            // the parent splitter's client coordinates, which SplitChild expects.
            Point ptParent = PointToScreen(pt);
            Point ptParentClient = parent.PointToClient(ptParent);
            bool horizontal = true;
            if (orientation == Orientation.Vertical)
                horizontal = false;

            return parent.SplitChild(ptParentClient, horizontal) as MziSplitterPanel;
        }

        public void SplitAtCenter(Point mousePoint, MziArticle article, Orientation orientation)
        {
            // Empty panels are not split here; mousePoint is in screen coordinates and must fall
            // inside this panel.
            if (Status == PanelStatus.Empty)
                return;

            Point pt = PointToClient(mousePoint);
            if (!ClientRectangle.Contains(pt))
                return;

            TopLevelSplitDirection direction;
            if (orientation == Orientation.Horizontal)
            {
                // The point moves half the panel's size toward whichever side stays inside: with
                // Height 300, pt.Y 100 becomes 250 and the split is Top; pt.Y 200 would give 350,
                // outside, so it becomes 50 and the split is Bottom.
                int distance = Size.Height / 2;
                if (ClientRectangle.Contains(pt.X, pt.Y + distance))
                {
                    pt.Y += distance;
                    direction = TopLevelSplitDirection.Top;
                }
                else
                {
                    pt.Y -= distance;
                    direction = TopLevelSplitDirection.Bottom;
                }
            }
            else
            {
                int distance = Size.Width / 2;
                if (ClientRectangle.Contains(pt.X + distance, pt.Y))
                {
                    pt.X += distance;
                    direction = TopLevelSplitDirection.Left;
                }
                else
                {
                    pt.X -= distance;
                    direction = TopLevelSplitDirection.Right;
                }
            }

            var target = SplitAtPoint(pt, orientation, direction);
            // The article, with the original screen point attached, is delivered to the new panel
            // as a synthetic drop, which moves it there through HandleDragDrop.
            var data = new DataObject(article);
            data.SetData(typeof(Point), mousePoint);
            if (target != null)
                target.HandleDragDrop(this, new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.Move));
        }


        protected void OnPropertyChanged()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, EventArgs.Empty);
        }

        protected void OnStatusChanged()
        {
            if(StatusChanged != null)
                StatusChanged(this, EventArgs.Empty);
        }


        public bool Active
        {
            get { return m_Active; }
            internal set
            {
                // DrawnPanel mode forces every assignment to true, so such a panel cannot be
                // deactivated.
                if (m_Mode == PanelMode.DrawnPanel)
                    value = true;

                Invalidate();

                // A panel with content must hold an article here; the assertion fails for any
                // other content, and the article is activated or deactivated to match.
                if (Status == PanelStatus.ContainsControl)
                {
                    MziArticle aceArticle = Control as MziArticle;
                    Trace.Assert(aceArticle != null);
                    if (value)
                        aceArticle.Activate();
                    else
                        aceArticle.Deactivate();
                }

                // The field is written last, after the article has changed state.
                m_Active = value;
            }
        }

        [GlobalizedDisplayName("ניתן למחיקה")]
        [GlobalizedCategory("Properties")]
        public bool CanDelete
        {
            get
            {
                // Only an empty panel can be deleted.
                return Status == PanelStatus.Empty;
            }
        }

        public static MziSplitterPanel GetMziSplitterPanel(Control c)
        {
            // Looks up the enclosing splitter panel of any control through the Window helper.
            return Util.Window.GetParent<MziSplitterPanel>(c);
        }

        public string Id
        {
            get
            {
                // Built lazily from the type name and hash code, e.g.
                // "Solvelin.Ace.UI.MziSplitterPanel.46104728". Hash codes are not guaranteed
                // unique. Setting null or empty makes the next read build one again.
                if (string.IsNullOrEmpty(m_Id))
                {
                    m_Id = string.Format("{0}.{1}", GetType().FullName, GetHashCode());
                }
                return m_Id;
            }
            protected internal set
            {
                m_Id = value;
            }
        }

        public event EventHandler PropertyChanged;

        #region ISaveable members

        #region Overloaded members

        public List<ICommand> GetCurrentCommands(object caller)
        {
            // No commands are offered for this object; a new empty list is returned on each call.
            return new List<ICommand>();
        }

        #endregion

        public string Caption
        {
            // The caption is fixed, and assignments are ignored.
            get { return "פאנל מתפצל"; }
            set {}
        }

        public bool DoSave 
        {
            // Panels are always saved.
            get { return true; }
        }
        
        public XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            // Three property names are whitelisted for the helper before it builds the element.
            SaveableHelper sh = new SaveableHelper(this);
            sh.WhiteList.Add("Id");
            sh.WhiteList.Add("Location");
            sh.WhiteList.Add("Size");

            // Serializing fires before the element is built, so subscribers can update state that
            // the save will read.
            if (Serializing != null)
                Serializing(this, EventArgs.Empty);

            return sh.GetXmlElement(doc);
        }

        public XmlElement GetXmlElement(XmlDocument doc)
        {
            // Same as the overload above with the default save option.
            return GetXmlElement(doc, SaveableOption.Default);
        }

        public event EventHandler Serializing;

        public void LoadFromElement(XmlElement xmlElement)
        {
            // Restores saved properties onto this instance through the same helper used for
            // saving.
            new SaveableHelper(this).LoadProperties(xmlElement);
        }

        #endregion


		public MziSplitterPanel Clone()
		{
			// The copy gets the same bounds and mode; a DrawnPanel mode also makes the copy active
			// through the Mode setter.
			MziSplitterPanel clonedPanel = new MziSplitterPanel();
			clonedPanel.Bounds = Bounds;
			clonedPanel.Mode = m_Mode;

			if (Control != null)
			{
				// Only article content is copied, as a clone of the article; the copy is not added
				// to any parent.
				MziArticle articleControl = Control as MziArticle;
				if (articleControl != null)
				{
					MziArticle newArticle = articleControl.Clone();
					clonedPanel.InternalAddArticle(newArticle);
				}
			}
			return clonedPanel;
		}

		#region ICloneable Members

		object ICloneable.Clone()
		{
			// Explicit interface version that returns the typed clone.
			return this.Clone();
		}

        #endregion

        #region New controls management

        /// <summary>
        /// for empty panels
        /// </summary>
        /// <param name="aceControlDescription"></param>
        internal void AddNewControl(MziControlDescription aceControlDescription)
        {
            // Creates a control from a description on this panel as an undoable command, executed
            // at once.
            NewControlCommand cmd = new NewControlCommand(this, aceControlDescription);
            MziGui.Application.AceCommandManager.AddToUndoList(cmd, true/*execute*/);
        }

        public void AddNewControlFromTemplate(MziObjectTemplate template)
        {
            // Same as AddNewControl, but builds the control from a saved template.
            NewControlCommand cmd = new NewControlCommand(this, template);
            MziGui.Application.AceCommandManager.AddToUndoList(cmd, true/*execute*/);
        }

        public void AddControl(IMziControl c)
        {
            // Goes straight to the internal path, without building an undoable command.
            InternalAddControl(c);
        }
        /// <summary>
        /// Add a control to the panel
        /// </summary>
        /// <param name="c"></param>
        public void InternalAddControl(IMziControl c)
        {
            // An index of -1 appends to the end.
            InternalAddControl(c, -1);
        }

        /// <summary>
        /// Add a control to the panel, in specific index.
        /// </summary>
        /// <param name="c"></param>
        /// <param name="index"> if index = -1, the controls will be added to the end if the collection </param>
        public void InternalAddControl(IMziControl c, int index)
        {
            // Split panels cannot receive controls, so the call does nothing.
            if (Status == PanelStatus.Splitted)
                return;

            MziMesh mesh = MziMesh.GetMesh(this);
            // An empty panel first gets a new article, installed through the Control setter; the
            // control is then appended to it and the index argument is not used.
            if (Status == PanelStatus.Empty)
            {
                MziArticle article = new MziArticle();
                Control = article;
                article.AddMziControl(c, -1);

                if (mesh != null)
                    mesh.ActivePanel = this;

                return;
            }
            else
            {
                // A panel with content must hold an article; otherwise the control is dropped
                // without notice.
                if (!(Control is MziArticle))
                    return;

                MziArticle aceArticle = Control as MziArticle;
                
                aceArticle.AddMziControl(c, index);

                // In both branches the receiving panel becomes the mesh's active panel.
                if (mesh != null)
                    mesh.ActivePanel = this;

                return;
            }
        }

        /// <summary>
        /// Add a control to the panel,in specific index
        /// </summary>
        /// <param name="aceControlView"></param>
        /// <param name="index"> if index = -1, the controls will be added to the end if the collection </param>
        public void InternalAddControlView(MziControlView aceControlView, int index)
        {
            // Same flow as InternalAddControl, but for an existing control view: split panels
            // refuse it, an empty panel gets a new article first, and the index is used only when
            // an article already exists.
            if (Status == PanelStatus.Splitted)
                return;

            MziMesh mesh = MziMesh.GetMesh(this);
            if (Status == PanelStatus.Empty)
            {
                MziArticle article = new MziArticle();
                Control = article;
                article.InternalAddMziControlView(aceControlView, -1);

                if (mesh != null)
                    mesh.ActivePanel = this;

                return;
            }
            else
            {
                if (!(Control is MziArticle))
                    return;

                MziArticle aceArticle = Control as MziArticle;

                aceArticle.InternalAddMziControlView(aceControlView, index);

                if (mesh != null)
                    mesh.ActivePanel = this;

                return;
            }
        }

        /// <summary>
        /// Move article between the panels
        /// </summary>
        /// <param name="aceSplitterPanel">current panel</param>
        public void MoveArticle(MziSplitterPanel aceSplitterPanel)
        {
            // The argument is the panel the article comes from and this panel is the destination;
            // the command runs at once, then the application is marked dirty and StatusChanged is
            // raised.
            var cmd = new MoveArticleCommand(aceSplitterPanel, this);
            IApplication app = MziGui.Application;
            app.AceCommandManager.AddToUndoList(cmd, true/*execute*/);
            app.Dirty = true;
            OnStatusChanged();
        }

        /// <summary>
        /// Move article between the panels
        /// </summary>
        /// <param name="targetPanel">current panel</param>
        internal void InternalMoveArticle(MziSplitterPanel targetPanel)
        {
            // Despite its name, the argument is the source panel; its article is the one brought
            // into this panel, and a source with no article does nothing.
            MziArticle targetArticle = targetPanel.Control as MziArticle;
            if (targetArticle == null)
                return;

            if (Status == PanelStatus.Splitted)
                return;
            if (Status == PanelStatus.ContainsControl)
            {                
                MziArticle currentArticle = Control as MziArticle;
                if (currentArticle != null)
                {
                    // The incoming article is merged only when this panel's article has real
                    // content: more than one view, or a single view that is not the placeholder
                    // NewControlsControl. A lone placeholder counts as empty and is replaced
                    // instead.
                    if (currentArticle.ControlViewCollection.Count > 1 ||
                        (currentArticle.ControlViewCollection.Count == 1 &&
                        currentArticle.ControlViewCollection[0].MziControl != MziArticle.NewControlsControl))
                    {
                        // The source panel is cleared before the article is reused, which detaches
                        // the article's mouse forwarding from its old panel.
                        targetPanel.InternalClearAll();
                        currentArticle.ShowPin = Mode == PanelMode.DrawnPanel;
                        currentArticle.AddArticle(targetArticle);
                        Active = true;
                        OnStatusChanged();
                        return;
                    }
                }
            }

            targetPanel.InternalClearAll();
            targetArticle.ShowPin = Mode == PanelMode.DrawnPanel;
            // Otherwise the incoming article replaces this panel's content, with the pin shown
            // only in DrawnPanel mode.
            Control = targetArticle;
            Active = true;
            OnStatusChanged();
        }

        internal void InternalAddArticle(MziArticle aceArticle)
        {
            if (aceArticle == null)
                return;

            if (Status == PanelStatus.Splitted)
                return;

            if (Status == PanelStatus.ContainsControl)
            {
                MziArticle myArticle = Control as MziArticle;
                if (myArticle != null)
                {
                    // Both articles take the pin setting of this panel's mode, and the incoming
                    // one is merged into the existing article.
                    myArticle.ShowPin = Mode == PanelMode.DrawnPanel;
                    aceArticle.ShowPin = Mode == PanelMode.DrawnPanel;
                    myArticle.AddArticle(aceArticle);
                    Active = true;
                    OnStatusChanged();
                    return;
                }
            }


            // An empty panel, or one whose content is not an article, takes the article as its new
            // content.
            Control = aceArticle;
            Active = true;
            OnStatusChanged();
        }
        #endregion

        public static MziSplitterPanel GetMziSplitterPanel(Point p)
		{
			// pick between pages if more than one present
			if (MziGui.Application.ZoneCollection.SelectedZone == null)
				return null;

			// p is a screen point; without a selected zone or a notebook at that point there is no
			// panel.
			MziNotebook notebook = MziControlHelper.GetNotebook(p);
			if (notebook == null)
				return null;

			MziPage page;
			// With a single page that page is used, otherwise the selected page, and the point is
			// converted to that page's mesh coordinates before the lookup.
			if (notebook.PageViewCollection.Count == 1)
                page = notebook.PageViewCollection[0].MziPage;
            else
                page = notebook.PageViewCollection.SelectedPageView.MziPage;

			MziMesh mziMesh = page.MziMesh;
			Point mziMeshPoint = mziMesh.PointToClient(p);
			return mziMesh.MziSplitterPanelAtPoint(mziMeshPoint);
		}

		#region Drawing
        public bool DisplayBackText {
            // Read by OnPaint; when false nothing is painted, including the background fill.
            get { return m_DisplayBackText; }
            set { m_DisplayBackText = value; }
        }

        /// <summary>
        /// Returns an enumerator for iterating all the panels that currently exist in panel('s hierarchy). 
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            // A leaf panel yields only itself; a MultiSplitter yields each panel in its Children
            // collection instead of itself.
            if (this.Status != PanelStatus.Splitted)
                yield return this;

            MultiSplitter curSplitter = this as MultiSplitter;
            if (curSplitter == null)
                yield break;
            foreach (MziSplitterPanel panel in curSplitter.Children)
                {
                    yield return panel;
            }
        }

        void DrawInfoText(Graphics g, string infoText, Font f)
        {
            // Centers the text in the client area and picks black on light backgrounds (brightness
            // above 0.5) and white on dark ones.
            SizeF size = g.MeasureString(infoText, f);
            float x = (ClientRectangle.Width - size.Width) / 2;
            float y = (ClientRectangle.Height - size.Height) / 2;
            using (Brush b = new SolidBrush(BackColor.GetBrightness() > .5f ? Color.Black : Color.White))
            {
                g.DrawString(infoText, f, b, new PointF(x, y));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Nothing is painted, not even the background, when splitters are disabled or
            // DisplayBackText is off; base painting is never called.
            if (!MziGui.AllowSplitters || !DisplayBackText)
                return;

            using (Brush backBrush = new SolidBrush(BackColor))
            {
                e.Graphics.FillRectangle(backBrush, ClientRectangle);

                MultiSplitter ms = Parent as MultiSplitter;
                // The info text is drawn only when this panel is the only one in its parent
                // splitter.
                if (ms != null && ms.MziPanelCollection.Count == 1)
                    DrawInfoText(e.Graphics, MziGui.SplitterPanelInfoText, SystemFonts.StatusFont);

            }
        }
        #endregion
		#region CMS
		private bool CanPaste
		{
			get
			{
                // Paste availability comes from the shared control helper.
                return MziControlHelper.CanPaste();
			}
		}

		private static LanralinMenuInfoList GetUserTemplatesMenuFromTemplatesPath(string path)
		{
			// Builds a path relative to the user templates folder; the empty string stands for the
			// templates root itself.
			string userTemplatesPath = "Templates";
			if (path != "")
				userTemplatesPath = Path.Combine(userTemplatesPath, path);

			LanralinMenuInfoList list = new LanralinMenuInfoList();
			var templateFiles = AceFile.Instance.GetUserFiles(null, true, userTemplatesPath, "*.template");
			// Files are read from last to first and capped at MaxMenuItems: with 12 files, indexes
			// 11 down to 2 are listed.
			for (int i = templateFiles.Count - 1, j = 0; i >= 0 && j < MaxMenuItems; i--, j++)
			{
				LanralinMenuInfo mi = new LanralinMenuInfo();
				string name = templateFiles[i].Name;

				mi.Text = Path.GetFileNameWithoutExtension(name);
				// The file index is appended to the item name so that entries with the same text
				// keep distinct names.
				mi.Name = mi.Text + i.ToString();
				// Each entry's command opens the template by its path relative to the templates
				// root.
				mi.Command = string.Format("OpenTemplate({0})", Path.Combine(path, name));
				list.Add(mi);
			}
			return list;
		}
		
		public static LanralinMenuInfoList GetUserTemplatesMenuInfo(string basedir = "")
		{
			// Returns null when the folder does not exist, which callers treat as having no menu.
			string templatesPath = Path.Combine(AceFile.Instance.UserAppData, "Templates");
			string loc = templatesPath;
			if (basedir != "")
				loc = Path.Combine(templatesPath, basedir);
			if (!Directory.Exists(loc))
				return null;

			string[] childs = Directory.GetDirectories(loc);
			var list = new LanralinMenuInfoList();

			for (int i = 0, j = 0; i < childs.Length && j < MaxMenuItems; i++)
			{
				// The full child path is cut down to its part below the templates root, with any
				// leading backslash removed; folders whose name starts with an underscore are
				// skipped.
				string dir = childs[i].Replace(templatesPath, "");
				dir = Regex.Replace(dir, @"^\\", "");
				if (dir == "" || dir.StartsWith("_"))
					continue;

				LanralinMenuInfo item = new LanralinMenuInfo();
				item.Name = dir + i.ToString();
				// Only the last path segment is shown, while Name keeps the full relative path
				// plus the loop index.
				item.Text = Regex.Replace(dir, @"^.*\\", "");
				item.Command = "";

				// Subfolders are walked recursively, and a folder with no templates anywhere below
				// it is left out; j counts only the folders added, so at most MaxMenuItems of them
				// appear.
				LanralinMenuInfoList subList = GetUserTemplatesMenuInfo(dir);
				if (subList == null || subList.Count == 0)
					continue;

				item.Items.AddRange(subList);
				list.Add(item);
				j++;
			}

			// The folder's own template files are listed after its subfolders.
			LanralinMenuInfoList files = GetUserTemplatesMenuFromTemplatesPath(basedir);
			list.AddRange(files);

			return list;
		}

		public static Dictionary<string, object> MenuInfoToDictionary(LanralinMenuInfo mi)
		{
			Dictionary<string, object> dic = new Dictionary<string, object>();
			// The name, text and command keys are always set; the other keys are added only when
			// their value is not empty.
			dic.Add("name", mi.Name);
			dic.Add("text", mi.Text);
			dic.Add("command", mi.Command);

			if (mi.Image != "")
				dic.Add("image", mi.Image);

			if (mi.Enabled != "")
				dic.Add("enabled", mi.Enabled);

			if (mi.Checked != "")
				dic.Add("checked", mi.Checked);

			if (mi.Available != "")
				dic.Add("available", mi.Available);

			// Child items are stored as the list itself, not converted to dictionaries.
			if (mi.Items.Count > 0)
				dic.Add("items", mi.Items);

			LanralinAutoMenuInfo ami = mi as LanralinAutoMenuInfo;
			if (ami != null && ami.Call != "")
				dic.Add("call", ami.Call);

			return dic;
		}

        public static LanralinAttribsList GetUserTemplateMenus()
        {
            var attrsList = new LanralinAttribsList();
			// Only the top-level entries are converted; with no templates folder an empty list is
			// returned.
			var list = GetUserTemplatesMenuInfo();
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Dictionary<string, object> dic = MenuInfoToDictionary(list[i]);
                    attrsList.Add(dic);
                }
            }
            return attrsList;
        }

        /// <summary>
        /// Display the context menu.
        /// </summary>
        /// <param name="c">control requesting the menu</param>
        /// <param name="at">client point in which the menu should be displayed at</param>
        public void ShowMenu(Control c, Point at)
        {
            // Opens the "Main" menu with this panel as the target object.
            ShowMenu(c, this, "Main", at);
        }

        public void MenuClick(string component, string cmd, string parm)
        {
            MziMesh mesh = MziMesh.GetMesh(this);
            switch (cmd)
            {
                case "OpenTemplate":
                case "NewControl":
                case "OpenFloatingTemplate":
                case "NewFloatingControl":
                    // The four commands are two flags combined: whether the source is a template,
                    // and whether it opens floating.
                    bool fromTemplate = cmd == "OpenTemplate" || cmd == "OpenFloatingTemplate";
                    bool openFloating = cmd == "OpenFloatingTemplate" || cmd == "NewFloatingControl";

                    // A template is first tried as an article template; if that fails, it is
                    // opened as a control template.
                    if (fromTemplate && TryOpenArticleTemplate(parm, openFloating))
                        return;

                    OpenNewControlFromMenu(this, parm, null, fromTemplate, openFloating);
                    break;

                case "BrowseTemplate":
                    // Opens a file dialog to choose a template.
                    BrowseForTemplate(this);
                    break;

                case "PasteControl":
                    MziControlHelper.PasteControl(this);
                    break;

                case "SplitHorizontal":
                    if (mesh != null)
                        mesh.StartHorizontalSplitting();
                    break;

                case "SplitVertical":
                    if (mesh != null)
                        mesh.StartVerticalSplitting();
                    break;

                case "OpenFrameWindow":
                    if (mesh != null)
                        mesh.OpenNewFrameWindow();
                    break;

                case "ArrangeFrameWindow":
                    if (mesh != null)
                        mesh.ArrangeFrameWindows();
                    break;

                case "TileFrameWindows":
                    TileDirection tileDirection;
                    // The direction must parse as a TileDirection name or value; otherwise the
                    // command is ignored.
                    if (Enum.TryParse(parm, out tileDirection))
                    {
                        if (mesh != null)
                            mesh.TileFrameWindows(tileDirection);
                    }
                    break;
                
                case "Style":
					MziGui.Application.ShowStyleDialog(this);
					break;

				case "Properties":
					MziGui.Application.ShowPropertiesForObject(this);
					break;

                default:
                    // Any command not handled here is passed on to the application.
                    MziGui.Application.MenuCommand(this, cmd, parm);
                    break;
            }
        }

        private bool TryOpenArticleTemplate(string parm, bool openFloating)
        {
            string controlSrc;
            string userCaption;
            string tabCaption;
            IDataObject data = null;
            ParseOpenCommandParameters(parm, out controlSrc, out userCaption, out tabCaption, ref data);
            MziArticle myArticle;
            // A floating open loads into a fresh article; otherwise the template loads into this
            // panel's article, so an empty or split panel returns false.
            if (openFloating)
                myArticle = new MziArticle();
            else
                myArticle = Control as MziArticle;
            if (myArticle == null || !myArticle.LoadArticleTemplate(controlSrc, openFloating))
                return false;

            if (openFloating)
            {
                // have to insert article to window prior setting captions
                MziMesh mesh = MziMesh.GetMesh(this);
                if (mesh == null)
                    return false;
                MziNotebook.OpenFloatingArticle(mesh, myArticle, true);
            }

            // Captions and data are applied last, after the article has been placed.
            myArticle.SetOpenCommandProperties(userCaption, tabCaption, data);
            return true;
        }

        /// <summary>
        /// Display a context menu for this object
        /// </summary>
        public virtual void ShowMenu(string component, Point at)
        {
			LanralinMenuManager.Instance.ShowMenu(this, component, at, MenuClick);
        }

		public virtual void ShowMenu(Control c, object obj, string component, Point at)
		{
			LanralinMenuManager.Instance.ShowMenu(c, obj, component, at, MenuClick);
		}
#endregion

		public static IMziControl OpenNewControlFromMenu(MziSplitterPanel panel, string parm, IDataObject data, bool fromTemplate, bool openFloating = false)
		{
			string src;
			string userCaption;
            string tabCaption;
			// Both branches share the parsed source, caption and data; data passed in by the
			// caller is kept, and is built from the command text only when null.
			ParseOpenCommandParameters(parm, out src, out userCaption, out tabCaption, ref data);

			IMziControl mziControl = null;
			if (fromTemplate)
			{
				// user template
                string templatePath = AceFile.Instance.FindFile(null, src, "Templates");

                // The template is searched for under "Templates"; a missing or unreadable file is
                // logged and gives null.
                if (templatePath == null)
				{
					Logger.WriteInfo("Template file {0} is not found", src);
					return null;
				}

				MziObjectTemplate template = null;
				try
				{
					template = MziObjectTemplate.Load(templatePath);
				}
				catch (Exception e)
				{
					Logger.WriteInfo("Failed to load template from {0}. {1}", templatePath, e.Message);
					return null;
				}

				mziControl = OpenNewTemplate(panel, template, data, userCaption, openFloating);
			}
			else
			{
				// new control command
				MziControlDescription desc = MziGui.Application.AceControlsManager.GetMziControlDescription(src);
				if (desc == null)
				{
					Logger.WriteInfo("Control {0} is not found", src);
					return null;
				}
				mziControl = OpenNewControl(panel, desc, data, userCaption, openFloating);
			}

            // A tab caption, when given, is set on the view holding the new control, if such a
            // view is found.
            if (!string.IsNullOrEmpty(tabCaption) && mziControl != null)
            {
                var view = MziControlView.GetMziControlView(mziControl);
                if (view != null)
                {
                    view.Caption = tabCaption;
                }
            }
			return mziControl;
		}

        /// <summary>
        /// Parse the parameters of an open command.
        /// </summary>
        /// <param name="parm">command parameters</param>
        /// <param name="controlSrc">source to the control</param>
        /// <param name="userCaption">user caption</param>
        /// <param name="tabCaption">tab caption</param>
        /// <param name="data">data for the control</param>
        public static void ParseOpenCommandParameters(string parm, out string controlSrc, out string userCaption, out string tabCaption, ref IDataObject data)
		{
			// Split always returns at least one element, so controlSrc is always the trimmed first
			// part.
			string[] arg = parm.Split(',');
			int n = arg.Length;
			controlSrc = parm;
			userCaption = null;
            tabCaption = null;
			string data1 = "";
			if (n > 0)
				controlSrc = arg[0].Trim();
			// Everything after the first comma becomes data1: "Chart,abc" gives controlSrc "Chart"
			// and data1 "abc".
			if (n > 1)
				data1 = parm.Remove(0, controlSrc.Length + 1);
			
            if (n > 2 && data1 == (rx)@",\s*('.*')$")
            {
				data1 = rx.Pre;
				userCaption = rx.D1;
                // The caption text may hold two comma-separated parts; the first stays the user
                // caption, the second becomes the tab caption, and single quotes are stripped from
                // both.
                string[] localCaptions = userCaption.Split(',');
                if (localCaptions.Length > 1)
                {
                    userCaption = localCaptions[0];
                    tabCaption = localCaptions[1];
                }
				userCaption = userCaption.Replace("'", "");
                if (!string.IsNullOrEmpty(tabCaption))
                {
                    tabCaption = tabCaption.Replace("'", "");
                }
            }
		
			// Any remaining text is wrapped in a new DataObject under the "Cluster" format, but
			// only when the caller supplied no data.
			if (data == null && !string.IsNullOrEmpty(data1))
			{
				data = new DataObject();
				data.SetData("Cluster", data1);
			}
		}

		public bool LoadArticleFromFile(string fileName, string directory)
		{
			// Loads into the existing article, or into a new one when the panel has none.
			MziArticle aceArticle = Control as MziArticle;
			if (aceArticle == null)
				aceArticle = new MziArticle();

			if (!aceArticle.LoadArticleFromFile(fileName, directory, false))
				return false;

			// A newly loaded article is installed only when the panel is empty; a split panel
			// keeps its layout and the loaded article is not placed.
			if (Status == PanelStatus.Empty)
			{
				Control = aceArticle;
				MziMesh mesh = MziMesh.GetMesh(this);
				if (mesh != null)
					mesh.ActivePanel = this;
			}
			return true;
		}

		public static void BrowseForTemplate(MziSplitterPanel panel)
		{
			// The user templates folder is created if needed, so the dialog can open in it.
			AceFile.Instance.CreateUserFolder(null, "Templates");
			OpenFileDialog openFile = new OpenFileDialog();
			openFile.Filter = "Template files (*.template)|*.template|All files (*.*)|*.*";
			openFile.InitialDirectory = Path.Combine(AceFile.Instance.UserAppData, "Templates");
			openFile.Title = "בחר קובץ";
			openFile.FilterIndex = 0;
			openFile.RestoreDirectory = true;

			if (openFile.ShowDialog() != DialogResult.OK)
				return;

			string srcTemplateFile = openFile.FileName;
			MziArticle article = null;
			if (panel != null)
				article = panel.Control as MziArticle;
			if (article == null)
				article = new MziArticle();

			// The chosen file is tried first as an article file; on success it fills an empty
			// panel or reloads the panel's article.
			if (article.LoadArticleFromFile(srcTemplateFile, null, false))
			{
				if (panel != null && panel.Status == PanelStatus.Empty)
				{
					panel.Control = article;
					MziMesh mesh = MziMesh.GetMesh(panel);
					if (mesh != null)
						mesh.ActivePanel = panel;
				}
				return;
			}

			MziObjectTemplate template = null;
			bool success = true;
			try
			{
				// Otherwise the file is tried as an object template; a load error or a null result
				// shows an error box.
				template = MziObjectTemplate.Load(srcTemplateFile);
				success = template != null;
			}
			catch (Exception e)
			{
				success = false;
				Logger.WriteInfo("Failed to load template from {0}. {1}", srcTemplateFile, e.Message);
			}
			if (!success)
			{
				AceMessageBox.Show("שגיאה", "לא ניתן לפתוח את הקובץ {0}", srcTemplateFile);
				return;
			}

			// A null panel makes OpenNewMziControl open the control floating.
			OpenNewTemplate(panel, template, null, null, false);
		}

		public static IMziControl OpenNewTemplate(MziSplitterPanel panel, MziObjectTemplate aceObjectTemplate, IDataObject data, string userCaption, bool openFloating = false)
		{
			// Rectangle.Empty lets the floating path fall back to the default floating size.
			return OpenNewTemplate(panel, aceObjectTemplate, data, userCaption, openFloating, Rectangle.Empty); 
		}

		public static IMziControl OpenNewTemplate(MziSplitterPanel panel, MziObjectTemplate aceObjectTemplate, IDataObject data, string userCaption, bool openFloating, Rectangle bounds)
		{
			if (aceObjectTemplate == null)
				return null;

			// The template builds the control; anything that is not an IMziControl is logged as an
			// error and gives null.
			IMziControl mziControl = aceObjectTemplate.CreateInstance(null) as IMziControl;
			
			if (mziControl == null)
			{
				AceLogger.WriteError("Failed to create control from template {0}", aceObjectTemplate.Name);
				return null;
			}
            if (!string.IsNullOrEmpty(userCaption))
                mziControl.UserCaption = userCaption;
			mziControl.TemplateFile = aceObjectTemplate.TemplateFileName;
			// Templates outside the system paths get a trailing "!" on the recorded template file
			// name.
			if (!AceFile.Instance.IsSysPath(aceObjectTemplate.TemplatePath))
				mziControl.TemplateFile += "!";
			if (File.Exists(aceObjectTemplate.TemplatePath))
				mziControl.TemplateTime = File.GetLastWriteTime(aceObjectTemplate.TemplatePath);
			// The control's modification time comes from the template file when it exists, and the
			// control is marked clean after setup so these assignments do not count as user
			// changes.
			mziControl.Dirty = false;
            return OpenNewMziControl(panel, mziControl, data, openFloating, bounds);
		}
		
		public static IMziControl OpenNewControl(MziSplitterPanel panel, MziControlDescription desc, IDataObject data, string userCaption, bool openFloating = false)
		{
            if (desc == null)
				return null;

			// The toolstrip setting is applied right after creation; a user caption is set only
			// when one is given.
			IMziControl mziControl = desc.CreateControl();
			if (desc.ToolStripVisible)
				MziControlHelper.SetToolStripVisible(mziControl);

			if (mziControl != null && userCaption != null)
				mziControl.UserCaption = userCaption; 

            return OpenNewMziControl(panel, mziControl, data, openFloating, Rectangle.Empty);
		}

		/// <summary>
		/// Static, so the clue setting is shared by all panels; clues are on by default.
		/// </summary>
		private static bool m_CluesInEmptyPanels = true;

		/// <summary>
		/// Caps both template folders and template files per menu level in the template menu
		/// builders.
		/// </summary>
		private static int MaxMenuItems = 10;

		public static IMziControl OpenNewMziControl(MziSplitterPanel panel, IMziControl mziControl, IDataObject data, bool openFloating, Rectangle bounds)
		{
			if (mziControl == null)
				return null;

			// Without a panel the control always opens floating; holding Shift over a panel with
			// content also opens it floating.
			openFloating |= panel == null;
			if (openFloating || (panel.Status == PanelStatus.ContainsControl && ModifierKeys.HasFlag(Keys.Shift)))
			{
				OpenFloatingControl(panel, mziControl, bounds);
			}
			else
			{
				// Otherwise the control is added to the panel's article and made active.
				panel.InternalAddControl(mziControl);
				mziControl.ActiveStatus = true;
			}

            // ControlCreatedByUser is sent in both cases.
            mziControl.NotifyEvent(new AceApplicationEventArgs(AceApplicationEventType.ControlCreatedByUser));

			if (data != null)
			{
				// Initial data is delivered by calling the control's non-public OnDragDrop through
				// reflection, as if it had been dropped on it; controls without that method ignore
				// the data.
				var method = mziControl.GetType().GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
				if (method != null)
				{
					DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
					method.Invoke(mziControl, new object[] { e });
				}
			}

			return mziControl;
		}

		private static void OpenFloatingControl(MziSplitterPanel panel, IMziControl mziControl, Rectangle bounds)
		{
			// An empty size becomes the 605 by 400 default; the location is kept as given, so
			// Rectangle.Empty opens at (0, 0).
			if (bounds.Size == Size.Empty)
				bounds.Size = DefaultFloatControlSize;
			MziControlHelper.OpenFloatingControl(mziControl, bounds);
		}
    }
}
