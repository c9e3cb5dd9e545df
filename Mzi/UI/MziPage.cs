/*
 * Implements a workspace page control: a ToolStripContainer whose content area holds a splittable
 * mesh of panels, with a command strip on top and a strip of pop-out drawn panels on one edge.
 * Activation drives most of the work. An inactive page keeps its saved XML unparsed, and
 * SetActiveStatus parses it, passes the status to the articles in the mesh and in open drawn
 * panels, and builds the command strip. Mouse-down handlers hooked across the whole control tree
 * close auto-hide panels and pick the active splitter panel. Changes of active panel or selected
 * view flow through OnActiveControlChanged into ShowNeededTools, which decides which drawn-panel
 * tool items are visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using Solvelin.Ace;
using Solvelin.Ace.Util;
using System.Xml;
using Lanralin;
using FensaVio;


namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The page implements IMziObject, ISaveable and ICloneable; these attributes give it a type
    /// converter, an image resource, a display name and three needed tool declarations.
    /// </summary>
    [TypeConverter(typeof(MziPageTypeConverter))]
    [AceObjectImage("Solvelin.Ace.UI.Resources.page.png;Mzi")]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [NeededTool("Solvelin.Ace.UI.FieldChooser")]
    [NeededTool("Solvelin.Ace.UI.ParamChooser")]
    [DisplayName("דף")]
    public class MziPage : System.Windows.Forms.UserControl, Solvelin.Ace.IMziObject, Solvelin.Ace.ISaveable, ICloneable
    {
        //////////////////////////////////////////////////////////////////////////
        // Fields

        static readonly Random m_Random = new Random(DateTime.Now.GetHashCode());

        // m_MainPanel is a container and in it are (clockwise from Top):
        // 1. A Panel for the DrawnPanels
        // 2. The mesh
        // 3. The commands panel
        // 4. A panel for some extra 'commands'

        protected ToolStripContainer m_MainPanel = new ToolStripContainer();
        /// <summary>
        /// Command strip docked in the top tool strip panel; BuildCommandStrip fills it from the
        /// current commands, and Dispose empties and disposes it.
        /// </summary>
        AceToolBar m_CommandStrip = new AceToolBar();
        /// <summary>
        /// Mesh of splitter panels that fills the content panel; Clone supplies a cloned one,
        /// otherwise the constructor creates an empty one.
        /// </summary>
        MziMesh m_MziMesh;
        /// <summary>
        /// Created anew on every strip rebuild and appended as the last button.
        /// </summary>
        AceSimpleCommand m_ShowPropertiesCommand;
        DrawnPanelCollection m_DrawnPanelCollection = new DrawnPanelCollection();
        /// <summary>
        /// Strip listing the drawn panels; it starts on the left edge and moves when DrawnPanelEdge
        /// is set.
        /// </summary>
        DrawnPanelsToolStrip m_DrawnPanelsToolStrip;

        /// <summary>
        /// Article in the active panel whose SelectedIndexChanged is currently hooked; it is kept
        /// so the handler can be detached when the active panel changes.
        /// </summary>
        MziArticle m_Article = null;
        
        /// <summary>
        /// Starts true so the first BuildCommandStrip call fills the strip; a skin change on an
        /// inactive page sets it again, and each completed build clears it.
        /// </summary>
        private bool m_NeedRebuildStrip = true;
        int m_ImageIndex = 0;
        string m_Caption;
        System.Drawing.Image m_Image;
        /// <summary>
        /// Saved state not yet parsed: LoadFromElement stores it while the page is inactive, and
        /// InternalLoadFromElement consumes it on activation and then nulls it; GetXmlElement and
        /// Clone copy it while it is pending.
        /// </summary>
        System.Xml.XmlElement m_XmlElement;

        // Used for flashing a button
        System.Windows.Forms.Timer m_FlashButtonTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// State for one flash run, kept in the timer's Tag; a new flash reuses the same instance
        /// after restoring the previous button's image.
        /// </summary>
        class FlashSupp
        {
            internal Image NormalImage = null;
            /// <summary>
            /// Image currently shown on the button; comparing it with NormalImage decides the next
            /// toggle.
            /// </summary>
            internal Image CurrentImage = null;
            /// <summary>
            /// Bitmap the size of the button image, filled with the strip's back color and
            /// alternated with the normal image.
            /// </summary>
            internal Image InvertedImage = null;
            /// <summary>
            /// Once the clock passes this time, the next tick stops flashing and restores the
            /// button and the label.
            /// </summary>
            internal DateTime endTime = DateTime.MinValue;
            internal System.Windows.Forms.ToolStripButton Button = null;

            internal Font NormalFont = null; // Normal font of info bar
            internal Font BigFont = null; // Big font of info bar

            internal LinkLabel InfoLabel = null; // LinkLabel of info bar.
        }

        /// <summary>
        /// Mirrors the visibility of all four tool strip panels; see ShowCommands.
        /// </summary>
        bool m_ShowCommands = true;

        /// <summary>
        /// Set by SetActiveStatus, or directly through ActiveStatus; it decides whether loading
        /// happens at once or is deferred, and whether a skin change rebuilds the strip now.
        /// </summary>
        bool m_ActiveStatus = false;
        /// <summary>
        /// While set, ShowNeededTools does nothing; InternalLoadFromElement raises it around
        /// parsing.
        /// </summary>
        bool m_IsLoading = false;

        /// <summary>
        /// The Id getter generates this lazily when it is empty.
        /// </summary>
        string m_Id;

        /// <summary>
        /// One image list shared by every page.
        /// </summary>
        static System.Windows.Forms.ImageList m_ImageList = new System.Windows.Forms.ImageList();

        /// <summary>
        /// When false, the next disposing call is absorbed and the flag is reset; see Dispose.
        /// </summary>
        bool m_CanDispose = true;

        /// <summary>
        /// Created on the first GetCurrentCommands call and reused after that.
        /// </summary>
        AceSimpleCommand m_PrintCommand;

        public DrawnPanelsToolStrip DrawnPanelsToolStrip { get { return m_DrawnPanelsToolStrip; } }

        //////////////////////////////////////////////////////////////////////////
        // Constructor

        public MziPage() :
            this(null)
        {
        }

        /// <summary>
        /// A null mesh is replaced by a new empty one; Clone passes a cloned mesh instead.
        /// </summary>
        internal MziPage(MziMesh mesh)
        {
            // Hooked before any child exists, so every control added later, including the main
            // panel with the mesh inside it, is caught through ControlAdded and hooked
            // recursively.
            AddMouseDispatchers(this);
            if (mesh == null)
            {
                mesh = new MziMesh();
            }
            m_MziMesh = mesh;
       
            this.SetStyle( // the control is double buffered 
                ControlStyles.ContainerControl
                | ControlStyles.ResizeRedraw // and rendered when the size changes 
                | ControlStyles.AllPaintingInWmPaint // and that all painting is done in the WmPaint.
                | ControlStyles.OptimizedDoubleBuffer,
                true);
            this.Size = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size;
            this.Image = ImageLoader.GetImageForType(this.GetType());
            // Caption comes from the application's page collection; Clone and LoadFromElement can
            // overwrite it.
            this.Caption = MziGui.Application.PageCollection.GetProposedCaption();

            // Created early because the left tool strip panel joins it below and ApplySkin styles
            // it.
            m_DrawnPanelsToolStrip = new DrawnPanelsToolStrip(this);
     
            m_MziMesh.Dock = System.Windows.Forms.DockStyle.Fill;
            m_MziMesh.ActivePanelChanged += new EventHandler(HandleMziMeshActivePanelChanged);
            m_MainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            m_MainPanel.BackColor = System.Drawing.Color.WhiteSmoke;

            m_MainPanel.TopToolStripPanel.RightToLeft = System.Windows.Forms.RightToLeft.No;

            m_MainPanel.TopToolStripPanelVisible = true; 
            m_MainPanel.BottomToolStripPanelVisible = true;
            m_MainPanel.LeftToolStripPanelVisible = true;
            m_MainPanel.RightToolStripPanelVisible = true;

            m_MainPanel.TopToolStripPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(TopToolStripPanel_MouseDown);
            m_MainPanel.BottomToolStripPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(TopToolStripPanel_MouseDown);
            m_MainPanel.LeftToolStripPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(TopToolStripPanel_MouseDown);
            m_MainPanel.RightToolStripPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(TopToolStripPanel_MouseDown);

            // The drawn panel strip starts on the left edge and the command strip on the top;
            // DrawnPanelEdge can later move the drawn panel strip.
            m_MainPanel.LeftToolStripPanel.Join(m_DrawnPanelsToolStrip);
            m_MainPanel.TopToolStripPanel.Join(m_CommandStrip);

            // IgnoreResize is raised only while the mesh is inserted and the page takes in the
            // main panel, so the root panel does not respond to the resizes these steps cause.
            m_MziMesh.RootPanel.IgnoreResize = true;
            m_MainPanel.ContentPanel.Controls.Add(m_MziMesh);
            this.Controls.Add(m_MainPanel);
            m_MziMesh.RootPanel.IgnoreResize = false;
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;


            // Runs after both strips exist, because it styles them.
            ApplySkin();


            // Manage events
            MziGui.Application.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);
            // MziGui.Application.AceApplicationEvent will forward any events to this object
            MziGui.OnAceApplicationEvent(AceApplicationEventType.PageCreated, this);
            // The PageCreated event above is raised before this handler is attached.
            MziGui.Application.AceApplicationEvent += new AceApplicationEventHandler(Application_AceApplicationEvent);


            // Flash supp
            m_FlashButtonTimer.Tick += new EventHandler(m_FlashButtonTimer_Tick);
            // One FlashSupp instance per page, stored in the timer's Tag and read back on each
            // tick.
            m_FlashButtonTimer.Tag = new FlashSupp();
        }

        /// <summary>
        /// Make sure any mouse down would be 'captured' and sent to the application.
        /// </summary>
        /// <param name="src"></param>
        void AddMouseDispatchers(object src)
        {
            // A ToolStrip is also a Control, so a tool strip passes through both branches: its
            // items get handlers in the first, and its child controls in the second.
            Control src2 = src as Control;
            ToolStrip tStrip = src2 as ToolStrip;
            if (tStrip != null)
            {
                tStrip.MouseDown += new System.Windows.Forms.MouseEventHandler(HandleMouseDown);
                tStrip.ItemAdded += new ToolStripItemEventHandler(HandleItemAdded);
                tStrip.ItemRemoved += new ToolStripItemEventHandler(HandleItemRemoved);
                // Items present now get the handler directly; ItemAdded and ItemRemoved cover
                // later changes to the strip.
                foreach (object o in tStrip.Items)
                {
                    ToolStripItem item = (ToolStripItem)o;
                    item.MouseDown += new MouseEventHandler(HandleMouseDown);
                }
            }
            if (src2 != null)
            {
                src2.MouseDown += new System.Windows.Forms.MouseEventHandler(HandleMouseDown);
                src2.ControlAdded += new ControlEventHandler(HandleControlAdded);
                src2.ControlRemoved += new ControlEventHandler(HandleControlRemoved);
                
                // Recursion covers the whole subtree, and the ControlAdded hook keeps descendants
                // added later hooked as well.
                foreach (Control c in src2.Controls)
                {
                    AddMouseDispatchers(c);
                }
            }
        }


        void HandleControlAdded(object sender, System.Windows.Forms.ControlEventArgs e)
        {
            AddMouseDispatchers(e.Control);
        }

        void HandleControlRemoved(object sender, System.Windows.Forms.ControlEventArgs e)
        {
            RemoveMouseDispatchers(e.Control);
        }

        void HandleItemRemoved(object sender, ToolStripItemEventArgs e)
        {
            RemoveMouseDispatchers(e.Item);
        }


        void HandleItemAdded(object sender, ToolStripItemEventArgs e)
        {
            AddMouseDispatchers(e.Item);
        }

        /// <summary>
        /// Mirrors AddMouseDispatchers. Detaching with a fresh delegate works because delegates
        /// compare equal by target and method. Dispose calls it on the page to unhook the whole
        /// tree.
        /// </summary>
        void RemoveMouseDispatchers(object src)
        {
            Control src2 = src as Control;
            ToolStrip tStrip = src2 as ToolStrip;
            if (tStrip != null)
            {
                tStrip.MouseDown -= new System.Windows.Forms.MouseEventHandler(HandleMouseDown);
                tStrip.ItemAdded -= new ToolStripItemEventHandler(HandleItemAdded);
                tStrip.ItemRemoved -= new ToolStripItemEventHandler(HandleItemRemoved);
                foreach (object o in tStrip.Items)
                {
                    ToolStripItem item = (ToolStripItem)o;
                    item.MouseDown -= new MouseEventHandler(HandleMouseDown);
                }
            }
            if (src2 != null)
            {
                src2.MouseDown -= new System.Windows.Forms.MouseEventHandler(HandleMouseDown);
                src2.ControlAdded -= new ControlEventHandler(HandleControlAdded);
                src2.ControlRemoved -= new ControlEventHandler(HandleControlRemoved);

                foreach (Control c in src2.Controls)
                {
                    RemoveMouseDispatchers(c);
                }
            }
        }
        /// <summary>
        /// A click inside a drawn panel in Open status is ignored, so using an open pop-out
        /// does not close it. Any other click closes auto-hide panels and makes the splitter panel
        /// under the pointer the active one.
        /// </summary>
        protected virtual void HandleMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Uses the pointer's screen position rather than e.Location, because the sender can be
            // any control in the tree and the point must be mapped into each drawn panel and into
            // the mesh.
            Point mousePos = Control.MousePosition;
            foreach (DrawnPanel dp in DrawnPanelCollection)
            {
                if (dp.Status == DrawnPanelStatus.Open)
                {
                    if (dp.ClientRectangle.Contains(dp.PointToClient(mousePos)))
                    {
                        return;
                    }
                }
            }
            CloseAutoHidePanels();

            // Activate subpanel below if there was one.
            Point p = MziMesh.PointToClient(mousePos);
            // The lookup runs in mesh coordinates; a null result leaves the active panel
            // unchanged.
            MziSplitterPanel msp = MziMesh.MziSplitterPanelAtPoint(p);
            if (msp != null)
            {
                MziMesh.ActivePanel = msp;
            }
        }
        void Application_AceApplicationEvent(object sender, AceApplicationEventArgs e)
        {
            // Only these two event types are handled; all others are ignored.
            switch (e.EventType)
            {
                case AceApplicationEventType.Started:
                    ShowNeededTools();
                    break;
                case AceApplicationEventType.ControlAddedToPage:
                    // ControlAddedToPage events reach every page, and the page carried in
                    // EventData1 selects which one reacts. Adds that come from a
                    // NewControlsControl do not trigger the active-control notification.
                    MziPage page = e.EventData1 as MziPage;
                    if (this != page)
                    {
                        return;
                    }
                    NewControlsControl sourceControl = e.EventData as NewControlsControl;
                    
                    if (sourceControl == null)
                    {
                        OnActiveControlChanged();
                    }
                    break;
            }
        }

        /// <summary>
        /// Listeners are notified first. The SelectedIndexChanged subscription then moves from the
        /// previous article to the one in the new active panel, so only that article's view changes
        /// raise ActiveControlChanged. If the new panel holds no article, m_Article stays null.
        /// </summary>
        void HandleMziMeshActivePanelChanged(object sender, EventArgs e)
        {
            OnActiveControlChanged();
            
            if (m_Article != null)
            {
                m_Article.ControlViewCollection.SelectedIndexChanged -= new EventHandler(this.HandleSelectedIndexChanged);
            }
            m_Article = null;
            m_Article = MziMesh.ActivePanel.Control as MziArticle;
            if (m_Article != null)
            {
                m_Article.ControlViewCollection.SelectedIndexChanged += new EventHandler(this.HandleSelectedIndexChanged);
            }
        }

        void HandleSelectedIndexChanged(object sender, EventArgs e)
        {
            OnActiveControlChanged();
        }

        /// <summary>
        /// Forwards right clicks on any of the four tool strip panels to the notebook form that
        /// hosts the page. The event is passed through MouseLocation.Translate from the clicked
        /// panel to the notebook. Other buttons are ignored.
        /// </summary>
        void TopToolStripPanel_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Right)
            {
                return;
            }
            // The parent form is cast directly, so whenever a form exists it is expected to be a
            // MziNotebook; a page without a form stops at the null check.
            MziNotebook nb = (MziNotebook)this.ParentForm;
            if (nb == null)
            {
                return;
            }
            MouseEventArgs mea = MouseLocation.Translate(sender as Control, nb, e);
            nb.HandleMouseDown(sender, mea);
        }

        /// <summary>
        /// An active page restyles and rebuilds at once. An inactive one only marks the strip for a
        /// rebuild, which SetActiveStatus performs on the next activation.
        /// </summary>
        void HandleCurrentSkinChanged(object sender, EventArgs e)
        {
            ApplySkin();
            if (m_ActiveStatus)
            {
                BuildCommandStrip();
                m_DrawnPanelsToolStrip.OnSkinChanged();
            }
            else
            {
                m_NeedRebuildStrip = true;
            }
        }

        /// <summary>
        /// Reads two draw styles from the application. "Page" sets the page's own colors, and
        /// "PageToolbars" sets colors and font on all four tool strip panels and on both strips.
        /// </summary>
        void ApplySkin()
        {
            IApplication app = MziGui.Application;
            DrawStyle ds;

            ds = app.GetDrawStyle("Page");
            this.BackColor = ds.BackColor;
            this.ForeColor = ds.ForeColor;

            ds = app.GetDrawStyle("PageToolbars");

            m_MainPanel.TopToolStripPanel.BackColor = ds.BackColor;
            m_MainPanel.TopToolStripPanel.ForeColor = ds.ForeColor;
            m_MainPanel.TopToolStripPanel.Font = ds.Font;

            m_MainPanel.LeftToolStripPanel.BackColor = ds.BackColor;
            m_MainPanel.LeftToolStripPanel.ForeColor = ds.ForeColor;
            m_MainPanel.LeftToolStripPanel.Font = ds.Font;

            m_MainPanel.RightToolStripPanel.BackColor = ds.BackColor;
            m_MainPanel.RightToolStripPanel.ForeColor = ds.ForeColor;
            m_MainPanel.RightToolStripPanel.Font = ds.Font;

            m_MainPanel.BottomToolStripPanel.BackColor = ds.BackColor;
            m_MainPanel.BottomToolStripPanel.ForeColor = ds.ForeColor;
            m_MainPanel.BottomToolStripPanel.Font = ds.Font;

            m_CommandStrip.BackColor = ds.BackColor;
            m_CommandStrip.ForeColor = ds.ForeColor;
            m_CommandStrip.Font = ds.Font;

            m_DrawnPanelsToolStrip.BackColor = ds.BackColor;
            m_DrawnPanelsToolStrip.ForeColor = ds.ForeColor;
            m_DrawnPanelsToolStrip.Font = ds.Font;
        }

        /// <summary>
        /// Display the properties of the models of the control inside the active panel in a property grid.
        /// </summary>
        public void ShowActiveControlProperties()
        {
            // Defaults to the page itself, so the grid shows page properties when the active panel
            // holds no article.
            object selectedObject = this;
            MziSplitterPanel active = MziMesh.ActivePanel;
            if (active != null && active.Status == MziSplitterPanel.PanelStatus.ContainsControl)
            {
                MziArticle article = active.Control as MziArticle;
                if (article != null)
                {
                    MziControlView view = article.ControlViewCollection.SelectedView;
                    // When no view is selected, the article's first view is used.
                    if (view == null)
                    {
                        view = article.ControlViewCollection[0];
                    }
                    selectedObject = view.MziControl;
                }
            }
            MziGui.Application.ShowPropertiesForObject(selectedObject);
        }

        /// <summary>
        /// Will split this page in two (at the point corresponding to half way 
        /// </summary>
        public void SplitNewPage()
        {
            // Example: width 1000 and height 800 split vertically at x = 500. The left half is
            // then split horizontally at y = 9*800/20 = 360 and the right half at y = 11*800/20 =
            // 440, giving four panels with offset horizontal splits. The integer math multiplies
            // before it divides.
            this.MziMesh.SplitterPanel.InternalSplitAtPoint(new Point(this.Width / 2, 0), System.Windows.Forms.Orientation.Vertical);
            // The second pair of splits runs only if the first split left exactly two controls
            // under the root, and both must be splitter panels.
            if (this.MziMesh.RootPanel.Controls.Count != 2)
            {
                return;
            }

            MziSplitterPanel panel0 = this.MziMesh.RootPanel.Controls[0] as MziSplitterPanel;
            MziSplitterPanel panel1 = this.MziMesh.RootPanel.Controls[1] as MziSplitterPanel;
            if (panel0 == null || panel1 == null)
            {
                return;
            }
            panel0.InternalSplitAtPoint(new Point(0, 9 * this.Height / 20), System.Windows.Forms.Orientation.Horizontal);
            panel1.InternalSplitAtPoint(new Point(0, 11 * this.Height / 20), System.Windows.Forms.Orientation.Horizontal);
        }

        internal void SetDisplayStyle(ToolStripItemDisplayStyle displayStyle)
        {
            if (m_CommandStrip != null)
            {
                m_CommandStrip.SetDisplayStyle(displayStyle);
            }
        }

        /// <summary>
        /// Becoming visible is a rebuild point, but BuildCommandStrip returns at once unless
        /// m_NeedRebuildStrip is set.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (this.Visible)
            {
                BuildCommandStrip();
            }
        }

        /// <summary>
        /// Linear search of the command strip for the first CommandToolStripButton whose Text
        /// equals caption exactly. Separators, drop-down buttons and other items are skipped, and
        /// null means no match.
        /// </summary>
        public CommandToolStripButton FindToolStripButton(string caption)
        {
            foreach (object o in m_CommandStrip.Items)
            {
                CommandToolStripButton ctsb = o as CommandToolStripButton;
                if (ctsb != null)
                {
                    if (ctsb.Text == caption)
                    {
                        return ctsb;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Alternates the button's image with a blank image in the strip's back color, and enlarges
        /// the mesh's info label font by half, until msecs have passed. Example with msecs 1000:
        /// the first tick comes at about 300 ms and later ones every 200 ms. The button goes blank
        /// at 300, returns at 500, goes blank at 700 and returns at 900. The tick near 1100 finds
        /// the end time passed and restores everything.
        /// </summary>
        public void FlashToolStripButtonAndText(ToolStripButton button, int msecs)
        {
            if (button == null)
            {
                return;
            }

            // A button that is not placed on a strip has no back color to blank against, so
            // nothing happens.
            ToolStrip tStrip = button.GetCurrentParent();
            if(tStrip == null)
            { return; }

            Lanralin.Logger.WriteVerbose("Will flush {0} for {1}", button.Text, msecs);

            m_FlashButtonTimer.Interval = 300;
            FlashSupp flashSupp = m_FlashButtonTimer.Tag as FlashSupp;
            // A flash still running on another button is ended by restoring that button's image
            // before its state is overwritten.
            if (flashSupp.Button != null)
            {
                flashSupp.Button.Image = flashSupp.NormalImage;
            }
            flashSupp.endTime = DateTime.Now.AddMilliseconds(msecs);
            flashSupp.NormalImage = button.Image;
            flashSupp.Button = button;

            flashSupp.InfoLabel = this.MziMesh.GetInfoLinkLabel();
            if (flashSupp.InfoLabel != null)
            {
                flashSupp.NormalFont = flashSupp.InfoLabel.Font;
                // Example: a 9 pt label font becomes 13.5 pt for the duration of the flash.
                flashSupp.BigFont = new Font(flashSupp.NormalFont.FontFamily, flashSupp.NormalFont.Size * 1.5f);
                flashSupp.InfoLabel.Font = flashSupp.BigFont;
            }

            // Copies the normal image only for its size, then paints it over with the strip's back
            // color, so the alternate frame shows an empty button face.
            Bitmap bgn = new Bitmap(flashSupp.NormalImage);
            using (Graphics g = Graphics.FromImage(bgn))
            {
                using (SolidBrush b = new SolidBrush(tStrip.BackColor))
                {
                    g.FillRectangle(b, new Rectangle(0, 0, bgn.Width, bgn.Height));
                }
                g.Flush();
            }

            flashSupp.InvertedImage = bgn;
            flashSupp.CurrentImage = flashSupp.NormalImage;
            m_FlashButtonTimer.Start();
        }

        /// <summary>
        /// Each tick either ends the flash, restoring the button image and label font and clearing
        /// the button reference, or swaps between the normal and blank images. After the first tick
        /// the interval drops from 300 to 200 ms.
        /// </summary>
        void m_FlashButtonTimer_Tick(object sender, EventArgs e)
        {
            FlashSupp flashSupp = m_FlashButtonTimer.Tag as FlashSupp;
            if (DateTime.Now >= flashSupp.endTime)
            {
                m_FlashButtonTimer.Stop();
                flashSupp.Button.Image = flashSupp.NormalImage;
                flashSupp.Button = null;
                flashSupp.NormalImage = flashSupp.CurrentImage = null;
                if (flashSupp.InfoLabel != null)
                {
                    flashSupp.InfoLabel.Font = flashSupp.NormalFont;
                }
            }
            else
            {
                m_FlashButtonTimer.Interval = 200;
                Image newImage = null;
                if (flashSupp.CurrentImage == flashSupp.NormalImage)
                {
                    newImage = flashSupp.InvertedImage;
                }
                else
                {
                    newImage = flashSupp.NormalImage;
                }
                flashSupp.Button.Image = newImage;
                flashSupp.CurrentImage = newImage;
            }
        }
        /// <summary>
        /// Rebuilds the strip from GetCurrentCommands. Separators become ToolStripSeparator items,
        /// commands with at least one sub-command become drop-down buttons, and the rest become
        /// plain buttons; a properties button comes last. The m_NeedRebuildStrip guard makes
        /// repeated calls after a build do nothing until the flag is set again.
        /// </summary>
        void BuildCommandStrip()
        {
            if (!m_NeedRebuildStrip)
            {
                return;
            }
            // Clearing first keeps a rebuild from duplicating items.
            m_CommandStrip.Items.Clear();
            // Use the command property of the active view
            List<ICommand> commands = GetCurrentCommands(this);
            // The list holds the mesh's commands followed by the page's print command.
            foreach (ICommand icommand in commands)
            {
                if (icommand is AceSeparatorCommand)
                {
                    m_CommandStrip.Items.Add(new ToolStripSeparator());
                }
                else if (icommand.SubCommands != null && icommand.SubCommands.Count > 0)
                {
                    m_CommandStrip.Items.Add(new CommandToolStripDropDownButton(icommand));
                }
                else
                {
                    m_CommandStrip.Items.Add(new CommandToolStripButton(icommand));
                }
            }

            // Also attach the command to view properties
            m_ShowPropertiesCommand = new AceSimpleCommand(Locale.GetString("מאפיינים"),
                ImageLoader.Load("Solvelin.Ace.UI.Resources.properties.png;Mzi"),
                this, "ShowActiveControlProperties");
            m_CommandStrip.Items.Add(new CommandToolStripButton(m_ShowPropertiesCommand));
            // Cleared only after a full build, so the flag stays set if any step above throws.
            m_NeedRebuildStrip = false;
        }

        /// <summary>
        /// Setting the current edge is a no-op. After moving the strip the dirty flag is set.
        /// </summary>
        [Saveable]
        [GlobalizedDisplayName("צד מאמרים נשלפים")]
        [GlobalizedCategory("Properties")]
        public Edge DrawnPanelEdge
        {
            get
            {
                return m_DrawnPanelsToolStrip.Edge;
            }
            set
            {
                if ( DrawnPanelEdge == value)
                {
                    return;
                }

                // The drawn panel strip is told its new edge before it is joined to the matching
                // panel of the main container.
                m_DrawnPanelsToolStrip.SetDrawnPanelsLocation(value);

                // An Edge value outside these four moves nothing but still sets the dirty flag.
                switch (value)
                {
                    case Edge.Top:
                        m_MainPanel.TopToolStripPanel.Join(m_DrawnPanelsToolStrip);
                        break;
                    case Edge.Bottom:
                        m_MainPanel.BottomToolStripPanel.Join(m_DrawnPanelsToolStrip);
                        break;
                    case Edge.Left:
                        m_MainPanel.LeftToolStripPanel.Join(m_DrawnPanelsToolStrip);
                        break;
                    case Edge.Right:
                        m_MainPanel.RightToolStripPanel.Join(m_DrawnPanelsToolStrip);
                        break;
                }
                // Edge is a saveable property, so a change sets the global dirty flag.
                MziGui.Dirty = true;
            }
        }

        /// <summary>
        /// Walks the root panel's contents and asks each splitter panel to hide its new-controls
        /// panel; other contents are skipped.
        /// </summary>
        public void HideNewControlsPanel()
        {
            foreach (var root in MziMesh.RootPanel)
            {
                MziSplitterPanel msp = root as MziSplitterPanel;
                if (msp != null)
                {
                    msp.HideNewControlsPanel();
                }
            }
        }

        /// <summary>
        /// The getter reports the strip's Location, while the internal setter writes
        /// ToolBarLocation, so loading saved state can restore it.
        /// </summary>
        [Saveable]
        [GlobalizedDisplayName("מיקום מאמרים נשלפים")]
        [GlobalizedCategory("Properties")]
        public System.Drawing.Point DrawnPanelLocation
        {
            get
            {
                return m_DrawnPanelsToolStrip.Location;
            }
            internal set
            {
                m_DrawnPanelsToolStrip.ToolBarLocation = value;
            }
        }

        internal int ImageIndex
        {
            get
            {
                return m_ImageIndex;
            }
        }

        /// <summary>
        /// Toggles all four tool strip panels together, which hides or shows both the command strip
        /// and the drawn panel strip. Setting the current value does nothing.
        /// </summary>
        [GlobalizedDisplayName("הראה לוח פקודות")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(true)]
        public virtual bool ShowCommands
        {
            get
            {
                return m_ShowCommands;
            }
            set
            {
                if (value == m_ShowCommands)
                {
                    return;
                }
                m_ShowCommands = value;
                m_MainPanel.TopToolStripPanelVisible = value;
                m_MainPanel.BottomToolStripPanelVisible = value;
                m_MainPanel.LeftToolStripPanelVisible = value;
                m_MainPanel.RightToolStripPanelVisible = value;
            }
        }


        public static ImageList ImageList { get { return m_ImageList; } }

        public override string ToString()
        {
            return Caption;
        }

        /// <summary>
        /// Returns the control itself when it is a page; otherwise returns the MziPage that
        /// Window.GetParent finds for it.
        /// </summary>
        public static MziPage GetPage(System.Windows.Forms.Control c)
        {
            MziPage page = c as MziPage;
            if (page != null)
            {
                return page;
            }
            return Window.GetParent<MziPage>(c);
        }
        //////////////////////////////////////////////////////////////////////////
        // Properties which can be saved/loaded to/from Xml

        [AceObject]
        [Saveable]
        public MziMesh MziMesh
        {
            get { return m_MziMesh; }
        }

        [GlobalizedDisplayName("כותרת")]
        [GlobalizedCategory("Properties")]
        public string Caption
        {
            get
            {
                return m_Caption;
            }
            set
            {
                // Repeating the current non-null caption returns early without raising
                // PropertyChanged; any real change raises it.
                if (m_Caption != null && m_Caption == value)
                {
                    return;
                }
                m_Caption = value;
                OnPropertyChanged();
            }
        }

        [GlobalizedDisplayName("תמונה")]
        [GlobalizedCategory("Properties")]
        public Image Image
        {
            get { return m_Image; }
            set
            {
            }
        }
        public DrawnPanelCollection DrawnPanelCollection
        {
            get { return m_DrawnPanelCollection; }
            internal set
            {
            }
        }
        /// <summary>
        /// Only panels that are both auto-hide and Open are hidden; pinned or non-open panels are
        /// left alone.
        /// </summary>
        public void CloseAutoHidePanels()
        {
            foreach (DrawnPanel dp in DrawnPanelCollection)
            {
                if (dp.AutoHide && (dp.Status == DrawnPanelStatus.Open))
                {
                    dp.Hide();
                }
            }
        }
        /// <summary>
        /// An existing drawn panel for the description is reused and shown if it is not in
        /// Open status. Otherwise a new article holding the new control is wrapped in a
        /// drawn panel, added, and shown. Returns null for a null description.
        /// </summary>
        public IMziControl OpenTool(MziControlDescription aceControlDescription)
        {
            if (aceControlDescription == null)
            {
                return null;
            }

            // GetDrawnPanel searches this page's drawn panels for one matching the description and
            // returns the matching control through the ref parameter.
            DrawnPanelCollection col = this.DrawnPanelCollection;

            IMziControl control = null;
            DrawnPanel tool = AceControlsManager.GetDrawnPanel(col, aceControlDescription, ref control);

            if(tool != null)
            {
                if(tool.Status != DrawnPanelStatus.Open)
                {
                    // Selection is cleared before showing, both here and in the new-panel path
                    // below.
                    col.SelectedIndex = -1;
                    tool.Show(false);
                }
                return control;
            }

            // When no panel exists, the new control goes at index 0 of a new article, and that
            // article becomes the content of a new drawn panel added to this page.
            MziArticle article = new MziArticle();
            IMziControl newControl = aceControlDescription.CreateControl();
            article.AddMziControl(newControl, 0);
            tool = new DrawnPanel();
            tool.AceArticle = article;
            col.Add(tool);
            col.SelectedIndex = -1;
            tool.Show(false);
            return newControl;
        }


        /// <summary>
        /// Lookup only: returns the control of an existing drawn panel for the description, or
        /// null, without creating or showing anything.
        /// </summary>
        public IMziControl GetTool(MziControlDescription aceControlDescription)
        {
            if(aceControlDescription == null)
            {
                return null;
            }

            // This page can have a drawn pane already indicating such a control.
            DrawnPanelCollection col = this.DrawnPanelCollection;
            IMziControl retVal = null;
            AceControlsManager.GetDrawnPanel(col, aceControlDescription, ref retVal);
            return retVal;
        }

        /// <summary>
        /// Scans every notebook in the application and includes it if any of its page views shows
        /// this page. The break stops at the first match, so a notebook that shows the page twice
        /// is listed once.
        /// </summary>
        public ReadOnlyCollection<MziNotebook> Windows
        {
            get
            {
                IApplication app = MziGui.Application;
                Collection<MziNotebook> lst = new Collection<MziNotebook>();
                foreach(MziNotebook nb in app.WindowCollection)
                {
                    foreach(MziPageView view in nb.PageViewCollection)
                    {
                        if(view.MziPage == this)
                        {
                            lst.Add(nb);
                            break;
                        }
                    }
                }
                return new ReadOnlyCollection<MziNotebook>(lst);
            }
        }

        [GlobalizedDisplayName("דפדפות")]
        [GlobalizedCategory("Properties")]
        public string WindowNames
        {
            // Joins the captions of those notebooks, each followed by a semicolon; for example,
            // notebooks A and B give "A;B;". With no notebooks, a localized message is returned
            // instead.
            get
            {
                ReadOnlyCollection<MziNotebook> windows = Windows;
                if(windows.Count == 0)
                {
                    return Locale.GetString("לא שייך לאף דפדפת");
                }
                StringBuilder sb = new StringBuilder();
                foreach(MziNotebook nb in windows)
                {
                    sb.Append(nb.Caption);
                    sb.Append(';');
                }
                return sb.ToString();
            }
        }

        
        internal bool CanDispose
        {
            get
            {
                return m_CanDispose;
            }
            set
            {
                m_CanDispose = value;
            }
        }

        /// <summary>
        /// Writes only the flag. Unlike SetActiveStatus, it neither loads pending XML nor passes
        /// the status down nor rebuilds the strip.
        /// </summary>
        public bool ActiveStatus
        {
            get { return m_ActiveStatus; }
            set
            {
                m_ActiveStatus = value;
            }
        }
        /// <summary>
        /// On activation, pending XML is parsed first, so the articles it creates exist before the
        /// status is passed to mesh articles and open drawn panels. A page with no drawn panels
        /// then asks the manager for its needed tools, and a pending strip rebuild runs last.
        /// Deactivation skips loading and the rebuild and only passes the status down. Setting the
        /// current status does nothing.
        /// </summary>
        internal void SetActiveStatus(bool status)
        {
            if (m_ActiveStatus == status)
            {
                return;
            }

            m_ActiveStatus = status;

            AceControlsManager manager = AceControlsManager.Instance;

            if (status)
            {
                // We were asked to activate:
                if (m_XmlElement != null)
                {
                    InternalLoadFromElement();
                }
            }

            // Propagate this call to all children

            // First, Mesh:
            foreach (object o in MziMesh)
            {
                // Enumerating the mesh yields its contents; only splitter panels that hold an
                // article are told.
                MziSplitterPanel ap = o as MziSplitterPanel;
                if (ap != null && ap.Status == MziSplitterPanel.PanelStatus.ContainsControl)
                {
                    MziArticle article = ap.Control as MziArticle;
                    if (article != null)
                    {
                        article.SetActiveStatus(status);
                    }
                }
            }
            // With no drawn panels yet, the manager gets the page both as the object whose tools
            // are needed and as the owning page.
            if (status == true && DrawnPanelCollection.Count == 0)
            {
                manager.ShowNeededTools(this, this);
            }

            foreach (DrawnPanel dp in DrawnPanelCollection)
            {
                MziArticle article = dp.AceArticle;
                // Only drawn panels in Open status receive the status change; other drawn
                // panels are left as they are.
                if (article != null && dp.Status == DrawnPanelStatus.Open)
                {
                    article.SetActiveStatus(status);
                }
            }

            // The single & evaluates both operands; the rebuild runs only on activation with a
            // rebuild pending.
            if (m_NeedRebuildStrip & status )
            {
                BuildCommandStrip();
            }
        }


        /// <summary>
        /// Cleanup runs only for a disposing call while the application's AceBar still exists;
        /// otherwise only the base disposal runs. When CanDispose is false, the call is absorbed:
        /// the flag is reset to true and even the base disposal is skipped, so the next disposing
        /// call goes through.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing == true && !MziGui.Application.AceBar.IsDisposed)
            {
                if (!CanDispose)
                {
                       CanDispose = true;  
                       return;
                }

                // Unhooks the mouse dispatchers across the tree and detaches from application
                // events, so the application no longer holds handlers pointing at this page.
                RemoveMouseDispatchers(this);

                MziGui.Application.CurrentSkinChanged -= new SkinEventHandler(HandleCurrentSkinChanged);
                MziGui.Application.AceApplicationEvent -= new AceApplicationEventHandler(Application_AceApplicationEvent);

                // From the MziGui.Application.PageCollection as well (the collection is also disposing these pages, but if it 
                // isn't still in the collection we may have a problem...
                if (MziGui.Application.PageCollection.Contains(this))
                {
                    MziGui.Application.PageCollection.Remove(this);
                }

                if (m_MziMesh != null)
                {
                    // The mesh handler is detached before the mesh is closed.
                    m_MziMesh.ActivePanelChanged -= new EventHandler(this.HandleMziMeshActivePanelChanged);
                    m_MziMesh.Close();
                }
		
		        if (m_CommandStrip != null)
		        {
                    // Dispose all sub commands as well
                    List<ToolStripButton> itemsToDispose = new List<ToolStripButton>();
                    // Buttons are gathered into a separate list first, because disposing a
                    // ToolStripItem removes it from its owner's Items and would break this
                    // enumeration. Only ToolStripButton items are disposed one by one; the strip's
                    // own Dispose follows.
                    foreach (object o in m_CommandStrip.Items)
                    {
                        ToolStripButton t = o as ToolStripButton;

                        if (t != null)
                        {
                            itemsToDispose.Add(t);
                        }
                    }

                    foreach (ToolStripButton t in itemsToDispose)
                    {
                        t.Dispose();
                    }

                    m_CommandStrip.Items.Clear();
                    m_CommandStrip.Dispose();
		        }
			
		        m_CommandStrip = null;
                if (m_MainPanel != null)
                {
                    m_MainPanel.Dispose();
                }
                m_MainPanel = null;
                m_XmlElement = null;
            }
            base.Dispose(disposing);
        }

        #region ISaveable Members

        public bool DoSave
        {
            get { return true; }
        }

        /// <summary>
        /// A page whose saved XML is still pending returns a copy of that XML imported into doc, so
        /// an inactive page saves exactly what it loaded without parsing it. Otherwise,
        /// SaveableHelper writes the properties with Id, Image and Caption white-listed, and
        /// Serializing is raised first so handlers can adjust state before it is written.
        /// </summary>
        public XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            // If the active state of this page is true, our current set of
            // properties may not be identical to those in the original
            // Xml element (the m_XmlElement member).
            // When in active state all permanent properties (Caption, 
            // Position, etc..., as well as temporary properties (Active,
            // PageView, #Controls etc..).
            // Since in the CAOT compiler, the context is active - we will
            // need to use this set only, and ignore the original xml element).

            if (m_XmlElement != null)
            {
                return FensaVio.Misc.CopyXmlElement(m_XmlElement, doc);
            }

            SaveableHelper helper = new SaveableHelper(this);
            // The saveable ID is not part of this object's properties
            // we add it exlicitly 
            helper.WhiteList.Add("Id");
            helper.WhiteList.Add("Image");
            helper.WhiteList.Add("Caption");

            if (Serializing != null)
            {
                Serializing(this, EventArgs.Empty);
            }

            return helper.GetXmlElement(doc);
        }

        /// <summary>
        /// Same as the two-argument overload with the default option.
        /// </summary>
        public XmlElement GetXmlElement(XmlDocument doc)
        {
            return this.GetXmlElement(doc, default(SaveableOption));
        }

        public event EventHandler Serializing;

        /// <summary>
        /// Caption is written straight to the field on the inactive path, so PropertyChanged is not
        /// raised there. An active page drops any pending element because its properties are now
        /// loaded.
        /// </summary>
        public void LoadFromElement(System.Xml.XmlElement xmlElement)
        {
            // Active status means that we do not save the xml but attempt to load properties
            // On the spot. If we are not in active-state, only the caption is
            // In this case, Id and Caption are loaded explictly (in order to support the 'explorer' style view saveas settings xml
            // we need these two.

            if (m_ActiveStatus)
            {
                SaveableHelper helper = new SaveableHelper(this);
                helper.LoadProperties(xmlElement);
                m_XmlElement = null;
            }
            else
            {
                m_XmlElement = xmlElement;
                m_Id = xmlElement.GetAttribute("Id");
                m_Caption = xmlElement.GetAttribute("Caption");
            }
        }

        /// <summary>
        /// OnPageLoaded runs only on the change from true to false; setting the same value again
        /// does nothing.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return m_IsLoading;
            }
            set
            {
                if (m_IsLoading == value)
                {
                    return;
                }
                m_IsLoading = value;
                if (m_IsLoading == false)
                {
                    // We only do this when transitioning to live from pending live
                    OnPageLoaded();
                }
            }
        }

        /// <summary>
        /// Refreshes the needed tools, then raises ArticleAddedToPage for each article held by a
        /// splitter panel in the mesh, passing the article and this page.
        /// </summary>
        private void OnPageLoaded()
        {
            ShowNeededTools();

            // Fire an event for all articles in panels of this
            // page - they have been loaded.

            foreach (object content in m_MziMesh)
            {
                MziSplitterPanel panel = content as MziSplitterPanel;
                if (panel != null)
                {
                    if ( panel.Status == MziSplitterPanel.PanelStatus.ContainsControl)
                    {
                        MziArticle article = panel.Control as MziArticle;
                        if (article != null)
                        {
                            MziGui.OnAceApplicationEvent(AceApplicationEventType.ArticleAddedToPage, article, this);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// IsLoading brackets the parse, so ShowNeededTools stays quiet while properties arrive,
        /// and its reset to false fires OnPageLoaded once everything is in. Drawn panels are
        /// cleared first so the loaded ones replace the current set rather than add to it. The
        /// element is dropped afterwards so later activations do not load it again.
        /// </summary>
        private void InternalLoadFromElement()
        {
            if (m_XmlElement == null)
            {
                return;
            }

            // We are getting  activated and our Xml element was not loaded yet, we need to parse it.
            SaveableHelper helper = new SaveableHelper(this);
            
            IsLoading = true;
            DrawnPanelCollection.Clear();

            helper.LoadProperties(m_XmlElement);
            IsLoading = false;
            m_XmlElement = null;
        }
        #endregion

        #region IAceObject Members

        public string Id
        {
            // Generated on first read when empty, from the type's full name and hash code, e.g.
            // "Solvelin.Ace.UI.MziPage.12345678"; after that it stays fixed unless set.
            get 
            {
                if (string.IsNullOrEmpty(m_Id))
                {
                    m_Id = string.Format("{0}.{1}", GetType().FullName, GetHashCode());
                }
                return m_Id;
            }
            protected internal set { m_Id = value; }
        }

        #endregion

        public event EventHandler PropertyChanged;

        protected void OnPropertyChanged()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler ActiveControlChanged;

        /// <summary>
        /// Every active-control change refreshes the needed tools before listeners hear of it.
        /// </summary>
        protected void OnActiveControlChanged()
        {
            ShowNeededTools();
            if (ActiveControlChanged != null)
            {
                ActiveControlChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// A child control 'Panel' informs us that it needs different
        /// tools in the 'NeededTools' collection
        /// </summary>
        /// <param name="control"></param>
        internal void NeededToolsChanged(IMziControl control)
        {
            ShowNeededTools();
        }

        /// <summary>
        /// Uses the page itself when the active panel holds no article, and otherwise the control
        /// of the article's current view. Returns early while loading, when there is no active
        /// panel, for an article inside a drawn panel, or when the current view or its control is
        /// missing. After the manager is told, each drawn-panel item is made visible exactly when
        /// its ToString matches that of a tool needed by the object or by the page.
        /// </summary>
        internal void ShowNeededTools()
        {
            if (IsLoading)
            {
                return;
            }
            if (this.MziMesh == null || this.MziMesh.ActivePanel == null)
            {
                return;
            }

            IMziObject aceObject;

            MziArticle aceArticle = this.MziMesh.ActivePanel.Control as MziArticle;
            if (aceArticle == null)
            {
                aceObject = this;
            }
            else
            {
                DrawnPanel dp = DrawnPanel.GetDrawnPanel(aceArticle);
                if (dp!= null)
                {
                    // This shouldn't happen, but in case it does, we won't change any tools.
                    return;
                }

                if (aceArticle.CurrentControlView == null || aceArticle.CurrentControlView.MziControl == null)
                {
                    return;
                }
                aceObject = aceArticle.CurrentControlView.MziControl;
            }
            AceControlsManager manager = AceControlsManager.Instance;
            manager.ShowNeededTools(aceObject, this);

            MziControlDescription[] objectTools = NeededToolAttribute.GetNeededTools(aceObject);
            MziControlDescription[] pageTools = NeededToolAttribute.GetNeededTools(this);

            // When the object needs no tools, every drawn-panel item is hidden first; the loop
            // below can still show the ones the page needs.
            if (objectTools == null || objectTools.Length == 0)
            {
                foreach(Object o in this.DrawnPanelsToolStrip.Items)
                {
                    DrawnPanelToolStripItem ti = o as DrawnPanelToolStripItem;
                    if (ti != null)
                    {
                        ti.Visible = false;
                    }
                }
            }

            foreach (Object o in this.DrawnPanelsToolStrip.Items)
            {
                DrawnPanelToolStripItem ti = o as DrawnPanelToolStripItem;
                if (ti != null)
                {
                    // Example: with object tools {A} and page tools {B}, items A and B end up
                    // visible and item C hidden.
                    bool visible = false;
                    if (objectTools != null)
                    {
                        foreach (MziControlDescription needed in objectTools)
                        {
                            if (ti.ToString().Equals(needed.ToString()))
                            {
                                ti.Visible = true;
                                visible = true;
                            }
                        }
                    }
                    foreach (MziControlDescription needed in pageTools)
                    {
                        if (ti.ToString().Equals(needed.ToString()))
                        {
                            ti.Visible = true;
                            visible = true;
                        }
                    }
                    if (!visible)
                    {
                        ti.Visible = false;
                    }
                }
            }
        }   
        
        public void Print()
        {
            // Print all open MziControls in the page.
            AcePrint p = new AcePrint();
            p.Print(this.MziMesh.RootPanel);
        }

        /// <summary>
        /// Returns the mesh's commands for caller with the page's print command appended. A null
        /// list from the mesh becomes an empty one, so the print command is present either way. The
        /// command is created once, and later calls only refresh its image.
        /// </summary>
        public List<ICommand> GetCurrentCommands(object caller)
        {
            List<ICommand> francis = m_MziMesh.GetCurrentCommands(caller);
            if (francis == null)
            {
                francis = new List<ICommand>();
            }
            if (m_PrintCommand == null)
            {
                m_PrintCommand = new AceSimpleCommand(Locale.GetString("הדפס"), "Solvelin.Ace.UI.Resources.print.png;Mzi", this, "Print", null);
            }
            else
            {
                m_PrintCommand.RefreshImage();
            }
            francis.Add(m_PrintCommand);

            return francis;
        }





        #region Cloning -- page cannot be copied or moved from one Xml document to another. Only cloned
        // In fact this method does will not even load any property that doesnt need to be processed during design-time
        // if algorithms need to be edited in real-time, this issue should be revised.

        private string GetUniquePageId()
        {
            // Collects the Id of every page in the application, so the generated id differs from
            // all of them.
            HashSet<String> ids = new HashSet<string>();
            foreach (MziPage page in MziGui.Application.PageCollection)
            {
                ids.Add(page.Id);
            }

            return GetUniqueId(new Random(), this.GetType().FullName, ids);
        }

        /// <summary>
        /// Draws ids of the form prefix_n, with n from 0 to 99999, and retries while the id is
        /// taken. Example: NextDouble 0.123456 gives (int)12345.6 = 12345 and
        /// "Solvelin.Ace.UI.MziPage_12345". After 10000 tries it logs and throws AceException.
        /// </summary>
        private static string GetUniqueId(Random rand, string prefix, HashSet<String> allids)
        {
            int tries = 0;
            int id;
            string newId;
            do
            {
                tries++;
                if (tries > 10000)
                {
                    AceLogger.WriteCriticalError("Something very wrong! - Unable to find unique id");
                    throw new AceException("Impossible to find unique Id");
                }
                id = (int)(rand.NextDouble() * 100000);
                newId = prefix + "_" + id;
            }
            while (allids.Contains(newId));

            return newId;

        }

        /// <summary>
        /// The copy gets a cloned mesh and the same active flag, written to the field so nothing is
        /// passed down. Pending XML is copied into a new XmlDocument with a fresh unique Id
        /// attribute, so the copy does not load the source's Id. Caption and ShowCommands are
        /// copied, and the strip is built at once.
        /// </summary>
        public MziPage Clone()
        {
            MziPage copy = new MziPage(this.MziMesh.Clone());

            copy.m_ActiveStatus = this.m_ActiveStatus;
            if (m_XmlElement != null)
            {
                // Xml element that would be loaded into this page is the one from the clipboard.
                // We need a copy of this - copied with the proper Xml document.
                XmlDocument doc = new XmlDocument();
                XmlElement xmlElement = FensaVio.Misc.CopyXmlElement(m_XmlElement, doc);

                xmlElement.SetAttribute("Id", GetUniquePageId());

                copy.m_XmlElement = xmlElement;
            }
            copy.Caption = this.Caption;
            copy.ShowCommands = this.ShowCommands;

            copy.BuildCommandStrip();

            return copy;
        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// Count is read once at the start, and removing index 0 that many times empties the given
        /// page's drawn panel collection.
        /// </summary>
        private void ClearDrawnPanel(MziPage newAcePage)
        {
            for (int idx = newAcePage.DrawnPanelCollection.Count; idx > 0; idx--)
            {
                newAcePage.DrawnPanelCollection.RemoveAt(0);
            }
        }

        #endregion

    }
}
